/*
 * Modal dialog for the serial port name. The drop-down lists the ports found when the dialog is
 * built, but PortName returns the combo text, so a typed name missing from the list, such as a
 * device path, is accepted too.
 */
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace MicroUpgrade
{
    /// <summary>
    /// Scelta della porta seriale: un nome dall'elenco o un percorso digitato.
    /// </summary>
    public class frmSetting : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ComboBox cmbPort;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        public frmSetting()
        {
            cmbPort = new ComboBox();
            btnOk = new Button();
            btnCancel = new Button();

            InitializeComponent();
        }

        public string PortName
        {
            get { return cmbPort.Text; }
            set { cmbPort.Text = value; }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            cmbPort.Size = new Size(200, 21);
            cmbPort.Location = new Point(10, 15);
            cmbPort.DropDownStyle = ComboBoxStyle.DropDown;
            cmbPort.Items.AddRange(SerialPort.GetPortNames());

            btnOk.Size = new Size(95, 25);
            btnOk.Location = new Point(10, 50);
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;

            btnCancel.Size = new Size(95, 25);
            btnCancel.Location = new Point(115, 50);
            btnCancel.Text = "Annulla";
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(cmbPort);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(220, 85);
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Porta COM";
            this.ResumeLayout(true);
        }
    }
}
