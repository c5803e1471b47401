/*
 * Modal confirmation dialog whose OK and Annulla buttons set the DialogResult returned to the
 * caller; step 1 shows the jumper-and-power-on instruction, and any other step leaves the message
 * blank.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MicroUpgrade
{
    /// <summary>
    /// Conferma con l'istruzione del passo di aggiornamento indicato.
    /// </summary>
    public class frmMessage : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label lblMsg;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        public frmMessage(int iStep)
        {
            lblMsg = new Label();
            btnOk = new Button();
            btnCancel = new Button();

            // The controls are created first because InitializeComponent only configures and
            // places them.
            InitializeComponent();

            if (iStep == 1)
                lblMsg.Text = "Inserire il ponticello sul connettore a pettine FPE, accendere la scheda e premere OK per avviare l'aggiornamento.";
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            lblMsg.Size = new Size(330, 60);
            lblMsg.Location = new Point(10, 10);
            lblMsg.TextAlign = ContentAlignment.MiddleLeft;

            btnOk.Size = new Size(95, 25);
            btnOk.Location = new Point(70, 80);
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;

            btnCancel.Size = new Size(95, 25);
            btnCancel.Location = new Point(185, 80);
            btnCancel.Text = "Annulla";
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lblMsg);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(350, 115);
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Aggiornamento";
            this.ResumeLayout(true);
        }
    }
}
