using System;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using CydaNix.Controls;

namespace CydaNix.Example
{
    public class MainForm : Form
    {
        private readonly ucServers servers = new ucServers { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "ZingySrv nodes";
            Width = 640;
            Height = 400;
            Controls.Add(servers);
            Load += (s, e) => servers.Init();
            FormClosing += (s, e) => servers.Stop();
        }

        [STAThread]
        public static void Main()
        {
            // The control reads .\data\zesbdb.db; SQLite makes the file but not its folder.
            if (!File.Exists(Path.Combine("data", "zesbdb.db")))
            {
                Directory.CreateDirectory("data");
                using (var cn = new SQLiteConnection(@"Data Source=data/zesbdb.db;Version=3;"))
                {
                    cn.Open();
                    new SQLiteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zesbdb.sql")), cn).ExecuteNonQuery();
                }
            }
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
