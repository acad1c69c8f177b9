using System;
using System.Windows.Forms;

namespace CydaNix.Forms
{
    /// <summary>
    /// What ServerAddFrm gives for a new node.
    /// </summary>
    public class ServerAddData
    {
        public string id;
        public string name;
        public int port;
    }

    /// <summary>
    /// Asks for a new node's name and port; OK and Cancel close it with that DialogResult.
    /// </summary>
    public class ServerAddFrm : Form
    {
        private readonly TextBox tbName = new TextBox { Name = "tbName", Left = 80, Top = 12, Width = 180 };
        private readonly NumericUpDown nudPort = new NumericUpDown { Name = "nudPort", Left = 80, Top = 42, Width = 100, Minimum = 1, Maximum = 65534, Value = 5000 };

        public ServerAddFrm()
        {
            Text = "Server";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(280, 110);
            var ok = new Button { Name = "btnOk", Text = "OK", DialogResult = DialogResult.OK, Left = 104, Top = 76 };
            var cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 188, Top = 76 };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Name", Left = 12, Top = 15, Width = 60 }, tbName,
                new Label { Text = "Port", Left = 12, Top = 45, Width = 60 }, nudPort, ok, cancel
            });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public ServerAddData GetData()
        {
            return new ServerAddData { id = Guid.NewGuid().ToString("D").ToUpper(), name = tbName.Text, port = (int)nudPort.Value };
        }
    }
}
