using System.Windows.Forms;
namespace CydaNix.Controls
{
    partial class ucServers
    {
        /// <summary> 
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код компонентов

        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucServers));
            this.toolStripServers = new System.Windows.Forms.ToolStrip();
            this.toolStripServerAdd = new System.Windows.Forms.ToolStripButton();
            this.toolStripServerDel = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripServerRun = new System.Windows.Forms.ToolStripButton();
            this.toolStripServerStop = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lvServers = new System.Windows.Forms.ListView();
            this.name = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.state = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.port = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.ilStatus = new System.Windows.Forms.ImageList(this.components);
            this.ilMenu = new System.Windows.Forms.ImageList(this.components);
            this.backgroundPipeServer = new System.ComponentModel.BackgroundWorker();
            this.dsServers = new System.Data.DataSet();
            this.tbServer = new System.Data.DataTable();
            this.dataColumn1 = new System.Data.DataColumn();
            this.dataColumn2 = new System.Data.DataColumn();
            this.dataColumn3 = new System.Data.DataColumn();
            this.dataColumn4 = new System.Data.DataColumn();
            this.toolStripServers.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dsServers)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbServer)).BeginInit();
            this.SuspendLayout();
            // 
            // toolStripServers
            // 
            this.toolStripServers.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.toolStripServers.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripServerAdd,
            this.toolStripServerDel,
            this.toolStripSeparator1,
            this.toolStripServerRun,
            this.toolStripServerStop});
            resources.ApplyResources(this.toolStripServers, "toolStripServers");
            this.toolStripServers.Name = "toolStripServers";
            // 
            // toolStripServerAdd
            // 
            this.toolStripServerAdd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.toolStripServerAdd, "toolStripServerAdd");
            this.toolStripServerAdd.Name = "toolStripServerAdd";
            this.toolStripServerAdd.Click += new System.EventHandler(this.toolStripServerAdd_Click);
            // 
            // toolStripServerDel
            // 
            this.toolStripServerDel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.toolStripServerDel, "toolStripServerDel");
            this.toolStripServerDel.Name = "toolStripServerDel";
            this.toolStripServerDel.Click += new System.EventHandler(this.toolStripServerDel_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // toolStripServerRun
            // 
            this.toolStripServerRun.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.toolStripServerRun, "toolStripServerRun");
            this.toolStripServerRun.Name = "toolStripServerRun";
            this.toolStripServerRun.Click += new System.EventHandler(this.toolStripServerRun_Click);
            // 
            // toolStripServerStop
            // 
            this.toolStripServerStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.toolStripServerStop, "toolStripServerStop");
            this.toolStripServerStop.Name = "toolStripServerStop";
            this.toolStripServerStop.Click += new System.EventHandler(this.toolStripServerStop_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lvServers);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // lvServers
            // 
            this.lvServers.AllowDrop = true;
            this.lvServers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.name,
            this.state,
            this.port});
            resources.ApplyResources(this.lvServers, "lvServers");
            this.lvServers.FullRowSelect = true;
            this.lvServers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvServers.HideSelection = false;
            this.lvServers.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("lvServers.Items")))});
            this.lvServers.Name = "lvServers";
            this.lvServers.SmallImageList = this.ilStatus;
            this.lvServers.StateImageList = this.ilStatus;
            this.lvServers.UseCompatibleStateImageBehavior = false;
            this.lvServers.View = System.Windows.Forms.View.Details;
            this.lvServers.DragDrop += new System.Windows.Forms.DragEventHandler(this.lvServers_DragDrop);
            this.lvServers.DragEnter += new System.Windows.Forms.DragEventHandler(this.lvServers_DragEnter);
            this.lvServers.DragOver += new System.Windows.Forms.DragEventHandler(this.lvServers_DragOver);
            // 
            // name
            // 
            resources.ApplyResources(this.name, "name");
            // 
            // state
            // 
            resources.ApplyResources(this.state, "state");
            // 
            // port
            // 
            resources.ApplyResources(this.port, "port");
            // 
            // ilStatus
            // 
            this.ilStatus.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilStatus.ImageStream")));
            this.ilStatus.TransparentColor = System.Drawing.Color.Transparent;
            this.ilStatus.Images.SetKeyName(0, "icons8-server-running-16.png");
            this.ilStatus.Images.SetKeyName(1, "icons8-server-stopped-16.png");
            // 
            // ilMenu
            // 
            this.ilMenu.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilMenu.ImageStream")));
            this.ilMenu.TransparentColor = System.Drawing.Color.Transparent;
            this.ilMenu.Images.SetKeyName(0, "icons8-server-add-48.png");
            this.ilMenu.Images.SetKeyName(1, "icons8-server-del-48.png");
            this.ilMenu.Images.SetKeyName(2, "icons8-server-run-48.png");
            this.ilMenu.Images.SetKeyName(3, "icons8-server-stop-48.png");
            // 
            // backgroundPipeServer
            // 
            this.backgroundPipeServer.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundPipeServer_DoWork);
            // 
            // dsServers
            // 
            this.dsServers.DataSetName = "Servers";
            this.dsServers.Tables.AddRange(new System.Data.DataTable[] {
            this.tbServer});
            // 
            // tbServer
            // 
            this.tbServer.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn1,
            this.dataColumn2,
            this.dataColumn3,
            this.dataColumn4});
            this.tbServer.TableName = "Server";
            // 
            // dataColumn1
            // 
            this.dataColumn1.AllowDBNull = false;
            this.dataColumn1.ColumnName = "id";
            // 
            // dataColumn2
            // 
            this.dataColumn2.ColumnName = "name";
            // 
            // dataColumn3
            // 
            this.dataColumn3.ColumnName = "port";
            // 
            // dataColumn4
            // 
            this.dataColumn4.ColumnName = "status";
            // 
            // ucServers
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStripServers);
            this.Name = "ucServers";
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.lvServers_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.lvServers_DragEnter);
            this.DragOver += new System.Windows.Forms.DragEventHandler(this.lvServers_DragOver);
            this.toolStripServers.ResumeLayout(false);
            this.toolStripServers.PerformLayout();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dsServers)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbServer)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ToolStrip toolStripServers;
        private ToolStripButton toolStripServerAdd;
        private ToolStripButton toolStripServerDel;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton toolStripServerRun;
        private ToolStripButton toolStripServerStop;
        private Panel panel1;
        private ListView lvServers;
        private ImageList ilStatus;
        private ImageList ilMenu;
        private ColumnHeader state;
        private ColumnHeader name;
        private ColumnHeader port;
        private System.ComponentModel.BackgroundWorker backgroundPipeServer;
        private System.Data.DataSet dsServers;
        private System.Data.DataTable tbServer;
        private System.Data.DataColumn dataColumn1;
        private System.Data.DataColumn dataColumn2;
        private System.Data.DataColumn dataColumn3;
        private System.Data.DataColumn dataColumn4;

    }
}
