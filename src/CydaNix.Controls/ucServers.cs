/*
 * Keeps a list of nodes in three places at once: the lvServers rows, the tbServer table and the
 * store reached through app, with each node's files in a folder under .\nodes named by its id and
 * first filled from .\Server.zip. The toolbar, drag-and-drop and pipe messages all change those
 * places together and create or delete the folder. Run and Stop act on the selected row, reading
 * its port from the third column. Init loads the rows and starts a background worker that hosts
 * the pipe server, whose add messages write to disk and the store and then reload the list on the
 * UI thread through InitLocal; Stop cancels that worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltetixDmgr.Common;
using CydaNix.Forms;
using Ionic.Zip;

namespace CydaNix.Controls
{
    public partial class ucServers : UserControl
    {
        /// <summary>
        /// Set once in the constructor; if the constructor of Appserver throws, the exception is
        /// swallowed and app stays null.
        /// </summary>
        private Appserver app;
        public ucServers()
        {
            InitializeComponent();

            try
            {
                app = new Appserver(@"Data Source=.\data\zesbdb.db;Version=3;");
            }
            catch 
            {

            }
        }

        /// <summary>
        /// On OK the new node is added to the list view, the table and app, then its folder is
        /// unpacked from the archive; Cancel changes nothing.
        /// </summary>
        private void toolStripServerAdd_Click(object sender, EventArgs e)
        {
            var frm = new ServerAddFrm();

            if(frm.ShowDialog()==System.Windows.Forms.DialogResult.OK)
            {
                var data = frm.GetData();

                lvServers.BeginUpdate();

                AddListServers(data.id, data.name,string.Format("{0}",data.port));

                AddServer(data.id, data.name, string.Format("{0}", data.port));

                // deploy
                DeployServer(data.id);

                lvServers.EndUpdate();
            }
        }

        /// <summary>
        /// Takes the first selected row; the index is read before removal and the Tag holds the
        /// node id set in AddListServers, so the row, the table row, the stored entry and the whole
        /// node folder go together. With no selection nothing happens.
        /// </summary>
        private void toolStripServerDel_Click(object sender, EventArgs e)
        {
            if (lvServers.SelectedItems.Count>0)
            {
                var i = lvServers.Items.IndexOf(lvServers.SelectedItems[0]);
                
                var id = lvServers.SelectedItems[0].Tag;
                
                lvServers.BeginUpdate();

                DelListServers(i);

                DelServer(id.ToString());

                DeployRemove(id.ToString());

                lvServers.EndUpdate();
            }
        }        

        /// <summary>
        /// RunWorkerAsync throws InvalidOperationException while the worker is still busy, so Init
        /// is meant to run once per start; InitLocal is the same reload without the worker.
        /// </summary>
        public void Init()
        {
            lvServers.Items.Clear();

            lvServers.BeginUpdate();

            FillServer();

            lvServers.EndUpdate();


            backgroundPipeServer.WorkerSupportsCancellation = true;

            backgroundPipeServer.RunWorkerAsync();
        }

        public void InitLocal()
        {
            lvServers.Items.Clear();

            lvServers.BeginUpdate();

            FillServer();

            lvServers.EndUpdate();
        }


        /// <summary>
        /// CancelAsync only sets CancellationPending; the DoWork loop notices it within about 100
        /// ms and then disposes the pipe server.
        /// </summary>
        public void Stop()
        {
            backgroundPipeServer.CancelAsync();
        }

        /// <summary>
        /// Column order is fixed: name, status at SubItems[1], port at SubItems[2], which the Run
        /// and Stop handlers rely on. Any status other than "stopped" gets image 0, matching
        /// ilStatus order running(0), stopped(1).
        /// </summary>
        private void AddListServers(string id,string name, string port,string status= "stopped")
        {
            var item = lvServers.Items.Add(name);

            item.Tag = id;

            item.SubItems.Add(status);
            item.SubItems.Add(port);

            item.StateImageIndex = status.Equals("stopped") ? 1 : 0;
        }

        /// <summary>
        /// Only guards against an empty list; i must still be a valid index.
        /// </summary>
        private void DelListServers(int i)
        {
            if(lvServers.Items.Count>0)
            {
                lvServers.Items.RemoveAt(i);
            }
        }


        /// <summary>
        /// The status goes only into the table; app.add receives id, name and port.
        /// </summary>
        private void AddServer(string id, string name, string port, string status = "stopped")
        {
                var table= dsServers.Tables["Server"];

                DataRow row = table.NewRow();
                         
                row["id"] = id;
                row["name"] = name;
                row["port"] = port;
                row["status"] = status;

            table.Rows.Add(row);
            
            app.add(id, name, port);
        }

        private void DelServer(string id)
        {
            var table = dsServers.Tables["Server"];
            
            // Single quotes are doubled for the filter syntax, so id a'b becomes id = 'a''b'.
            // app.del runs only when the table holds the row, and only the first match is removed.
            var rows = table.Select(string.Format("id = '{0}'", id.Replace("'", "''")));

            if (rows.Length>0)
            {
                app.del(id);

                table.Rows.Remove(rows[0]);
            }
        }

        /// <summary>
        /// The archive is unpacked only when the folder does not exist, so an existing node's
        /// files, including copied configuration, are never overwritten.
        /// </summary>
        private void DeployServer(string id)
        {
            var pathdist = ".\\nodes\\" + id;

            if(!System.IO.Directory.Exists(pathdist))
            {
                System.IO.Directory.CreateDirectory(pathdist);

                using (var zip = ZipFile.Read(".\\Server.zip"))
                {
                    zip.Name = "";
                    zip.ExtractAll(pathdist);
                }
            }
        }

        /// <summary>
        /// Deletes the node folder and everything in it; a missing folder is ignored.
        /// </summary>
        private void DeployRemove(string id)
        {
            var pathdist = ".\\nodes\\" + id;

            if (System.IO.Directory.Exists(pathdist))
                System.IO.Directory.Delete(pathdist,true);
        }

        /// <summary>
        /// Rows are cleared first so repeated reloads do not duplicate them. string.Format turns
        /// DBNull into an empty string, and an empty status is not "stopped", so such a row shows
        /// the running image.
        /// </summary>
        private void FillServer()
        {
            var table = dsServers.Tables["Server"];

            table.Rows.Clear();

            app.FillData(table);

            foreach (DataRow item in table.Rows)
            {
                AddListServers(string.Format("{0}", item["id"]), string.Format("{0}", item["name"]), string.Format("{0}", item["port"]),string.Format("{0}",item["status"]));
            }
        }

        /// <summary>
        /// Uses the application base directory, while the other paths here start with .\ and
        /// resolve against the current directory; both must point to the same nodes folder.
        /// </summary>
        private string GetFullPathServer(string id)
        {
            // A process's working directory is not mapped by MONO_IOMAP, so this path is built with
            // the platform's separator.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nodes", id) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The HTTPS port is the given port plus one, e.g. "5000" gives http on 5000 and https on
        /// 5001; a non-numeric port makes int.Parse throw. After a five-second wait on the calling
        /// thread, it returns 0 if the process has already exited and 1 if it is still alive.
        /// </summary>
        private int ServerStart(string id, string port)
        {
            ProcessStartInfo si = null;

            var fullpath = GetFullPathServer(id);

            var httpsPort=string.Format("{0}", (int.Parse(port) + 1));

            var arguments = "ZingySrv.dll --urls \"http://*:" + port +";https://*:" + httpsPort + "\"";

             si = new ProcessStartInfo();
            
            si.WorkingDirectory = fullpath;
            si.Domain = "dotnet " + id;
            si.FileName = "dotnet";
            si.Arguments = arguments;
            si.WindowStyle = ProcessWindowStyle.Minimized;

            using (var p = new Process
            {
                StartInfo = si
            })
            {
                p.Start();

                Thread.Sleep(5000);

                return p.HasExited ? 0 : 1;
            }
        }

        

        /// <summary>
        /// Returns the first process whose StartInfo.WorkingDirectory contains id as a substring,
        /// or null when none matches.
        /// </summary>
        private Process FindProcess(string id)
        {
            Process result = null;

            var ps = Process.GetProcesses();

            var zesbdmgr_processId = Process.GetProcessesByName("dotnet")[0].Id;

            var zesbdmgr = Process.GetProcessById(zesbdmgr_processId);


            foreach (var p in ps)
            {
                if(p.StartInfo.WorkingDirectory.Contains(id))
                {
                    result= p;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// If nodeutil.Ping returns true the row is just marked running; otherwise ServerStart's 0
        /// maps to stopped with image 1 and 1 to running with image 0.
        /// </summary>
        private void toolStripServerRun_Click(object sender, EventArgs e)
        {
            if(lvServers.SelectedItems.Count>0)
            {
                var i = lvServers.Items.IndexOf(lvServers.SelectedItems[0]);
                
                var id = lvServers.Items[i].Tag;

                var port = lvServers.Items[i].SubItems[2].Text;

                if (nodeutil.Ping("localhost", port))
                {
                    lvServers.Items[i].SubItems[1].Text = "running";

                }
                else
                {
                    var rc = ServerStart(id.ToString(), port);

                    lvServers.Items[i].SubItems[1].Text = rc == 0 ? "stopped" : "running";

                    lvServers.Items[i].StateImageIndex = rc == 0 ? 1 : 0;
                }
            }
            else
            {
                MessageBox.Show("Не выбрано ни одного сервера!!!");
            }
            
        }

        /// <summary>
        /// Shutdown is sent only when nodeutil.Ping returns true, but the row is marked stopped in
        /// either case.
        /// </summary>
        private void toolStripServerStop_Click(object sender, EventArgs e)
        {
            if (lvServers.SelectedItems.Count > 0)
            {
                var i = lvServers.Items.IndexOf(lvServers.SelectedItems[0]);
                
                var id = lvServers.Items[i].Tag;

                var port = lvServers.Items[i].SubItems[2].Text;

                if (nodeutil.Ping("localhost", port))
                {

                    nodeutil.Shutdown("localhost",port);
                }

                lvServers.Items[i].SubItems[1].Text = "stopped";

                lvServers.Items[i].StateImageIndex = 1;

            }
            else
            {
                MessageBox.Show("Не выбрано ни одного сервера!!!");
            }

        }

        /// <summary>
        /// Only file drops are accepted, shown as a copy; DragEnter does the same, and both
        /// handlers are attached to the list and to the control itself.
        /// </summary>
        private void lvServers_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Exactly two files are required, one whose lower-cased path contains appsettings.json and
        /// one containing .dat; for example settings plus a.dat passes, a third file is rejected.
        /// Dropping on a row copies into that node, elsewhere a new node is made.
        /// </summary>
        private void lvServers_DragDrop(object sender, DragEventArgs e)
        {
            string fname = string.Empty;

            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Any())
            {
                if (files.Length != 2)
                {
                    MessageBox.Show("Необходимо передать appsettings.json и файл расширением *.dat !!!");
                    return;
                }
                else
                {
                    if (!files.Any(s => s.ToLower().Contains("appsettings.json")) || !files.Any(s => s.ToLower().Contains(".dat")))
                    {
                        MessageBox.Show("Необходимо передать appsettings.json и файл расширением *.dat !!!");
                        return;
                    }
                }

                // Drop coordinates are in screen space and must be converted before hit-testing
                // the list.
                System.Drawing.Point point = lvServers.PointToClient(new System.Drawing.Point(e.X, e.Y));

                ListViewItem lvi = lvServers.GetItemAt(point.X, point.Y);

                // Read before branching but used only for a new node, as its port.
                int max=app.max();

                if (lvi != null)
                {
                    foreach (var u in files)
                    {
                        fname = ".\\nodes\\" + lvi.Tag.ToString()+ "\\"+ System.IO.Path.GetFileName(u);

                        File.Copy(u, fname, true);
                    }

                    // Only the list text changes here; the table and app keep the old name until
                    // the next reload.
                    lvi.Text = System.IO.Path.GetFileName(files.Where(s => s.ToLower().Contains(".dat")).First());
                    
                }
                else
                {
                    // Upper-case "D" GUIDs match the upper-cased ids ServerFromPipeAdd uses for
                    // folder paths.
                    var id= Guid.NewGuid().ToString("D").ToUpper();
                    
                    var name = System.IO.Path.GetFileName(files.Where(s => s.ToLower().Contains(".dat")).First());

                    AddServer(id, name,string.Format("{0}", (max)));

                     // deploy
                     DeployServer(id);

                     lvServers.BeginUpdate();

                     AddListServers(id, name, string.Format("{0}", (max)));

                     lvServers.EndUpdate();

                     foreach (var u in files)
                     {
                         fname = ".\\nodes\\" + id + "\\" + System.IO.Path.GetFileName(u);

                         File.Copy(u, fname, true);
                     }

                 }
            }
        }

        

        private void lvServers_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Runs on a worker thread and blocks until the pipe server is initialised, then polls for
        /// cancellation every 100 ms.
        /// </summary>
        private void backgroundPipeServer_DoWork(object sender, DoWorkEventArgs e)
        {
            var server = new NamedPipesServerDmgr();

            server.onMessage += OnMessageDmgr;

            server.InitializeAsync().GetAwaiter().GetResult();

            while (!backgroundPipeServer.CancellationPending)
                Task.Delay(100).GetAwaiter().GetResult();

            server.Dispose();
            server = null;
        }

        /// <summary>
        /// outMsg stays null for Status and GetInfo, so those send no reply. Add replies with one
        /// header per table row mapping id to name[port], e.g. N1 to alpha[5000].
        /// </summary>
        private void OnMessageDmgr(MessageDmgr msg, out MessageDmgr outMsg)
        {
            outMsg = null;

            switch (msg.Action)
            {
                case ActionType.Status:
                    Console.WriteLine(msg.Body);
                    break;
                case ActionType.Add:
                    outMsg = new MessageDmgr() { Id = msg.Id, Action = msg.Action };

                    foreach (DataRow item in dsServers.Tables[0].Rows)
                    {
                        outMsg.Headers.Add(string.Format("{0}", item["id"]), string.Format("{0}[{1}]", item["name"], item["port"]));
                    }

                    outMsg.Body = "success";

                    break;
                case ActionType.ServerAdd:
                    ServerFromPipeAdd(msg);

                    outMsg = new MessageDmgr() { Id = msg.Id, Action = msg.Action };

                    outMsg.Body = "success";
                    break;
                case ActionType.GetInfo:
                    break;

                default:
                    System.Windows.Forms.MessageBox.Show(string.Format("Method {0} not implemented", msg.Action));
                    break;
            }
        }

        /// <summary>
        /// The node name is the first file key containing .dat; without one, First throws before
        /// anything is written.
        /// </summary>
        private void ServerFromPipeAdd(MessageDmgr msg)
        {
            var name = msg.Files.Keys.Where(s => s.ToLower().Contains(".dat")).First();

            var nodeDir = ".\\nodes\\" + msg.Id.ToUpper();

            // Rejects ids that resolve outside .\nodes, such as ..\x.
            if (!IsInsideFolder(".\\nodes", nodeDir))
                return;

            // A new id gets the next port from app.max() and a fresh folder; a known id only has
            // its name updated.
            if (!app.find(msg.Id))
            {
                app.add(msg.Id, name, app.max().ToString());

                DeployServer(msg.Id.ToString());
            }
            else
            {
                app.update(msg.Id, name);
            }       
            
            foreach (var file in msg.Files.Keys)
            {
                var target = nodeDir + "\\" + file;

                // Each file key is resolved against the node folder and skipped if it points
                // outside it.
                if (!IsInsideFolder(nodeDir, target))
                    continue;

                WriteFile(target, msg.Files[file]);
            }

            // Marshals the reload to the UI thread; the table itself is refreshed from app by
            // InitLocal.
            this.BeginInvoke((Action)(() => { InitLocal(); }));
        }

        /// <summary>
        /// The base gets exactly one trailing separator so nodesX does not pass as inside nodes,
        /// and the length check rejects the base itself. With current directory C:\app,
        /// .\nodes\..\x resolves to C:\app\x and fails; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);

            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// File.CreateText creates or truncates the file and writes the string as UTF-8 text.
        /// </summary>
        private void WriteFile(string path, string data)
        {
            using (StreamWriter writer = File.CreateText(path))
            {
                writer.Write(data);
                
                writer.Flush();
            }
        }
        
            

    }
}
