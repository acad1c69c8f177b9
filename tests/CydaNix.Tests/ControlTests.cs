using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CydaNix.Controls;
using CydaNix.Forms;
using MeltetixDmgr.Common;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaNix.Tests
{
    /// <summary>
    /// A form with ucServers docked, on its own UI thread, in the test's folder: data/zesbdb.db made
    /// from the control's schema with one node already in it, and Server.zip beside it (test.sh).
    /// </summary>
    public class ControlHost : IDisposable
    {
        public const string Seeded = "SEEDED-NODE";
        public Form Form;
        public ucServers Servers;
        private readonly Thread ui;

        public ControlHost()
        {
            if (Directory.Exists("nodes")) Directory.Delete("nodes", true);
            Directory.CreateDirectory("data");
            File.Delete(Path.Combine("data", "zesbdb.db"));
            Sql(File.ReadAllText("zesbdb.sql") + $"INSERT INTO appserver VALUES ('{Seeded}', 'seeded.dat', 6001);");
            var ready = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                Form = new Form { Width = 700, Height = 400 };
                Servers = new ucServers { Dock = DockStyle.Fill };
                Form.Controls.Add(Servers);
                Form.Load += (s, e) => { Servers.Init(); ready.Set(); };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
        }

        public static object Sql(string sql)
        {
            using (var cn = new SQLiteConnection("Data Source=data/zesbdb.db;Version=3;"))
            {
                cn.Open();
                return new SQLiteCommand(sql, cn).ExecuteScalar();
            }
        }

        public T On<T>(Func<T> action) => (T)Form.Invoke(action);

        public T Field<T>(string name) => (T)typeof(ucServers).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Servers);

        public ListView List => Field<ListView>("lvServers");

        public string[][] Rows() => On(() => List.Items.Cast<ListViewItem>()
            .Select(i => new[] { (string)i.Tag, i.Text, i.SubItems[1].Text, i.SubItems[2].Text }).ToArray());

        public void Select(string id) => On(() =>
        {
            foreach (ListViewItem item in List.Items) item.Selected = (string)item.Tag == id;
            return 0;
        });

        public void Click(string button) => On(() => { Field<ToolStripButton>(button).PerformClick(); return 0; });

        public void Dispose()
        {
            On(() => { Servers.Stop(); Form.Close(); return 0; });
            ui.Join();
        }
    }

    public class ControlTests : IClassFixture<ControlHost>
    {
        private readonly ControlHost host;

        public ControlTests(ControlHost host)
        {
            this.host = host;
        }

        private static int FreePortPair()
        {
            for (int port = 21000 + new Random().Next(2000) * 2; ; port += 2)
            {
                try
                {
                    var a = new TcpListener(System.Net.IPAddress.Any, port); a.Start();
                    var b = new TcpListener(System.Net.IPAddress.Any, port + 1); b.Start();
                    a.Stop(); b.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        /// <summary>Adds a node through the toolbar's dialog, as its user does.</summary>
        private string AddThroughDialog(string name, int port)
        {
            host.Form.BeginInvoke((Action)(() => host.Field<ToolStripButton>("toolStripServerAdd").PerformClick()));
            ServerAddFrm dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++, Thread.Sleep(100))
                dialog = host.On(() => Application.OpenForms.OfType<ServerAddFrm>().FirstOrDefault());
            var before = host.Rows().Select(r => r[0]).ToArray();
            host.On(() =>
            {
                dialog.Controls["tbName"].Text = name;
                ((NumericUpDown)dialog.Controls["nudPort"]).Value = port;
                ((Button)dialog.Controls["btnOk"]).PerformClick();
                return 0;
            });
            for (int i = 0; i < 100 && host.Rows().Length == before.Length; i++) Thread.Sleep(100);
            return host.Rows().Select(r => r[0]).Except(before).Single();
        }

        private static bool Ping(int port)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
            {
                try { return client.GetAsync("http://127.0.0.1:" + port + "/api/system/ping").Result.IsSuccessStatusCode; }
                catch { return false; }
            }
        }

        private static MessageDmgr Send(MessageDmgr message)
        {
            using (var pipe = new NamedPipeClientStream(".", NamedPipesServerDmgr.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                var line = message.Action == ActionType.Status ? null : new StreamReader(pipe).ReadLine();
                return line == null ? null : JsonConvert.DeserializeObject<MessageDmgr>(line);
            }
        }

        [Fact]
        public void InitListsTheNodesOfTheDatabase()
        {
            Assert.Contains(host.Rows(), r => r.SequenceEqual(new[] { ControlHost.Seeded, "seeded.dat", "stopped", "6001" }));
        }

        [Fact]
        public void AddThroughTheDialogStoresTheNodeAndUnpacksServerZip()
        {
            var id = AddThroughDialog("alpha", 7100);
            Assert.Matches("^[0-9A-F-]{36}$", id);
            Assert.Equal(new[] { id, "alpha", "stopped", "7100" }, host.Rows().Single(r => r[0] == id));
            Assert.Equal("alpha", ControlHost.Sql($"SELECT name FROM appserver WHERE id = '{id}' AND port = 7100"));
            Assert.True(File.Exists(Path.Combine("nodes", id, "ZingySrv.dll")));
        }

        [Fact]
        public void DeleteRemovesTheRowTheDatabaseRowAndTheFolder()
        {
            var id = AddThroughDialog("doomed", 7200);
            host.Select(id);
            host.Click("toolStripServerDel");
            Assert.DoesNotContain(host.Rows(), r => r[0] == id);
            Assert.Equal(0L, ControlHost.Sql($"SELECT COUNT(*) FROM appserver WHERE id = '{id}'"));
            Assert.False(Directory.Exists(Path.Combine("nodes", id)));
        }

        [Fact]
        public void RunStartsTheNodeAndStopShutsItDown()
        {
            var port = FreePortPair();
            var id = AddThroughDialog("runner", port);
            host.Select(id);
            host.Click("toolStripServerRun");
            Assert.Equal("running", host.Rows().Single(r => r[0] == id)[2]);
            Assert.True(Ping(port));

            host.Click("toolStripServerStop");
            Assert.Equal("stopped", host.Rows().Single(r => r[0] == id)[2]);
            for (int i = 0; i < 50 && Ping(port); i++) Thread.Sleep(200);
            Assert.False(Ping(port));
        }

        [Fact]
        public void DroppedSettingsAndBinMakeANodeOrUpdateTheRowDroppedOn()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var files = new[] { Path.Combine(folder, "appsettings.json"), Path.Combine(folder, "flows.dat") };
            File.WriteAllText(files[0], "{\"dropped\":true}");
            File.WriteAllText(files[1], "{}");
            Action<System.Drawing.Point> drop = point => host.On(() =>
            {
                var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, point.X, point.Y, DragDropEffects.Copy, DragDropEffects.Copy);
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.List, new object[] { args });
                return 0;
            });

            var before = host.Rows().Select(r => r[0]).ToArray();
            drop(host.On(() => host.List.PointToScreen(new System.Drawing.Point(5, host.List.ClientSize.Height - 5))));
            var added = host.Rows().Single(r => !before.Contains(r[0]));
            Assert.Equal("flows.dat", added[1]);
            Assert.Equal("{\"dropped\":true}", File.ReadAllText(Path.Combine("nodes", added[0], "appsettings.json")));
            Assert.True(File.Exists(Path.Combine("nodes", added[0], "ZingySrv.dll")));

            var target = AddThroughDialog("target", 7300);
            File.WriteAllText(files[0], "{\"second\":true}");
            drop(host.On(() =>
            {
                var item = host.List.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == target);
                return host.List.PointToScreen(new System.Drawing.Point(item.Bounds.X + 5, item.Bounds.Y + item.Bounds.Height / 2));
            }));
            Assert.Equal("flows.dat", host.Rows().Single(r => r[0] == target)[1]);
            Assert.Equal("{\"second\":true}", File.ReadAllText(Path.Combine("nodes", target, "appsettings.json")));
        }

        [Fact]
        public void PipeMessagesReportListAndAddOrRenameNodes()
        {
            Assert.Null(Send(new MessageDmgr { Id = "1", Action = ActionType.Status, Body = "hello" }));

            var list = Send(new MessageDmgr { Id = "2", Action = ActionType.Add });
            Assert.Equal("success", list.Body);
            Assert.Equal("seeded.dat[6001]", list.Headers[ControlHost.Seeded]);

            var id = Guid.NewGuid().ToString("D").ToUpper();
            var add = new MessageDmgr { Id = id, Action = ActionType.ServerAdd };
            add.Files["appsettings.json"] = "{\"piped\":1}";
            add.Files["piped.dat"] = "{}";
            Assert.Equal("success", Send(add).Body);
            Assert.Equal("{\"piped\":1}", File.ReadAllText(Path.Combine("nodes", id, "appsettings.json")));
            for (int i = 0; i < 50 && !host.Rows().Any(r => r[0] == id); i++) Thread.Sleep(100);
            Assert.Equal("piped.dat", host.Rows().Single(r => r[0] == id)[1]);

            add.Files.Remove("piped.dat");
            add.Files["renamed.dat"] = "{}";
            Send(add);
            for (int i = 0; i < 50 && host.Rows().Single(r => r[0] == id)[1] != "renamed.dat"; i++) Thread.Sleep(100);
            Assert.Equal("renamed.dat", host.Rows().Single(r => r[0] == id)[1]);
        }
    }
}
