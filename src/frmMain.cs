/*
 * Runs a Windows Forms upgrade tool that loads two firmware images from embedded resources and
 * shows their sizes and additive checksums. It then hands the images, with the chosen serial port
 * and stop bits, to a Programmer that runs the upload on a background thread. The port and
 * stop-bit choices persist under a per-user registry key; they are read at load and rewritten
 * whenever the menus change them. The single button starts programming, or, while an audio loop is
 * running, asks that loop to stop through the bStopPlay flag. Calibrate and RecAudio play wave
 * files through MCIAudio in loops that pump messages with Application.DoEvents on the UI thread,
 * so a close request made during playback waits until the loop ends.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace MicroUpgrade
{
    public class frmMain : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnProg;
        private System.Windows.Forms.Label lblLog;
        private System.Windows.Forms.Label lblProgram;
        private System.Windows.Forms.Label lblPort;
        private LabelRaised lblRecInfo;
        private System.Windows.Forms.ProgressBar prgLog;
        private System.Windows.Forms.MainMenu mnuMain;
        private System.Windows.Forms.MenuItem mnuOption;
        private System.Windows.Forms.MenuItem mnuRecAudio;
        private System.Windows.Forms.MenuItem mnuFlashProgram;
        private System.Windows.Forms.MenuItem mnuComSetting;
        private System.Windows.Forms.MenuItem mnuComName;
        private System.Windows.Forms.MenuItem mnuStopBits;
        private System.Windows.Forms.MenuItem mnuStopBit1;
        private System.Windows.Forms.MenuItem mnuStopBit2;
        private System.Windows.Forms.MenuItem mnuSep;
        private System.Windows.Forms.MenuItem mnuCalibrate;
        private System.Windows.Forms.MenuItem mnuExit;
        private System.Windows.Forms.MenuItem mnuHelp;

        /// <summary>
        /// Serial port name, read from the registry in frmMain_Load with COM1 as the default, and
        /// pushed to prog whenever the user changes it.
        /// </summary>
        private String _PortName;

        /// <summary>
        /// Master image from the BinMaster resource, filled by LoadMaster; it must be set before
        /// prog is constructed, because the constructor receives it.
        /// </summary>
        private byte[] binfile;
        /// <summary>
        /// Slave image from the BinSlave resource, loaded and passed to prog the same way as
        /// binfile.
        /// </summary>
        private byte[] binfileS;
        private Programmer prog;
        /// <summary>
        /// Thread running the current Programmer job; Closing aborts it if one was ever started.
        /// </summary>
        private System.Threading.Thread tr;
        private bool bStart;
        /// <summary>
        /// Copied into prog.StartSlave before each flash run; when flash mode is off, it selects
        /// the SendEndProgramming path in btnProg_Click.
        /// </summary>
        private bool bRecAudio;
        /// <summary>
        /// Decides what the button does when no audio is playing, and which caption the button gets
        /// back after playback.
        /// </summary>
        private bool bProgramFlash;
        /// <summary>
        /// True while Calibrate or RecAudio is looping; it turns the button into a stop request,
        /// blocks re-entering calibration and defers closing the form.
        /// </summary>
        private bool bRecInProgress;
        /// <summary>
        /// Set when a programmer job starts; prog_OnProg clears it and drops any result that
        /// arrives while it is already false, so each job is reported once.
        /// </summary>
        private bool bProgramInProgress;
        /// <summary>
        /// Stop request polled by the playback loops; the button sets it and the loops reset it.
        /// </summary>
        private bool bStopPlay;
        /// <summary>
        /// Set when a close was cancelled during playback, so the playback loop calls Close itself
        /// once it finishes.
        /// </summary>
        private bool bCloseAfterPlay;
        private MCIAudio mciplayer;
        /// <summary>
        /// Registry key kept open for the life of the form, used by the stop-bits handler to save
        /// the choice.
        /// </summary>
        private RegistryKey rk;
        public frmMain()
        {
            // Controls are created before InitializeComponent, which only sets their properties
            // and adds them; creating them afterward would leave null references there.
            mnuMain = new MainMenu();
            mnuOption = new MenuItem();
            mnuRecAudio = new MenuItem();
            mnuFlashProgram = new MenuItem();
            mnuComSetting = new MenuItem();
            mnuComName = new MenuItem();
            mnuStopBits = new MenuItem();
            mnuStopBit1 = new MenuItem();
            mnuStopBit2 = new MenuItem();
            mnuExit = new MenuItem();
            mnuSep = new MenuItem();
            mnuCalibrate = new MenuItem();
            mnuHelp = new MenuItem();

            btnProg = new System.Windows.Forms.Button();
            lblLog = new Label();
            lblProgram = new Label();
            lblPort = new Label();
            lblRecInfo = new LabelRaised();
            prgLog = new ProgressBar();

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            //
            // Funzioni de gestione degli eventi sui comandi
            //
            mnuHelp.Click += new EventHandler(mnuHelp_Click);
            mnuExit.Click += new EventHandler(mnuExit_Click);
            mnuComName.Click += new EventHandler(mnuComName_Click);
            // Both stop-bit items share one handler, which tells them apart by the sender.
            mnuStopBit1.Click += new EventHandler(mnuStopBits_Click);
            mnuStopBit2.Click += new EventHandler(mnuStopBits_Click);
            mnuRecAudio.Click += new EventHandler(mnuOptions_Click);
            mnuFlashProgram.Click += new EventHandler(mnuOptions_Click);
            mnuCalibrate.Click += new EventHandler(mnuCalibrate_Click);
            btnProg.Click += new EventHandler(btnProg_Click);
            // Registry, resource and programmer setup waits for the Load event rather than running
            // in the constructor.
            Load += new EventHandler(frmMain_Load);
            Closing += new System.ComponentModel.CancelEventHandler(frmMain_Close);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Definizione del menu principale
            mnuOption.Text = "Opzioni";
            mnuFlashProgram.Text = "Programmazione Flash";
            mnuRecAudio.Text = "Rec Audio";
            mnuComSetting.Text = "Porta COM";
            mnuComName.Text = "Seleziona porta";
            mnuStopBits.Text = "Bit di stop";
            mnuStopBit1.Text = "1";
            mnuStopBit2.Text = "2";
            mnuStopBits.MenuItems.Add(mnuStopBit1);
            mnuStopBits.MenuItems.Add(mnuStopBit2);
            mnuComSetting.MenuItems.Add(mnuComName);
            mnuComSetting.MenuItems.Add(mnuStopBits);
            mnuSep.Text = "-";
            mnuExit.Text = "Esci";
            mnuCalibrate.Text = "Calibrazione audio";
            mnuOption.MenuItems.Add(mnuComSetting);
            mnuOption.MenuItems.Add(mnuCalibrate);
            mnuOption.MenuItems.Add(mnuSep);
            mnuOption.MenuItems.Add(mnuExit);
            mnuHelp.Text = "Aiuto";
            mnuMain.MenuItems.Add(mnuOption);
            mnuMain.MenuItems.Add(mnuHelp);

            // Definizione dele label di stato
            lblProgram.Size = new Size(450, 20);
            lblProgram.Location = new Point(3, 272);
            lblProgram.BorderStyle = BorderStyle.Fixed3D;
            lblProgram.TextAlign = ContentAlignment.MiddleLeft;
            lblProgram.Text = "";

            lblPort.Size = new Size(85, 20);
            lblPort.Location = new Point(455, 272);
            lblPort.BorderStyle = BorderStyle.Fixed3D;
            lblPort.TextAlign = ContentAlignment.MiddleLeft;
            lblPort.Text = "";

            // Definizione della label per il log delle operazioni
            lblLog.Size = new Size(525, 25);
            lblLog.Location = new Point(10, 50);
            lblLog.Font = new Font(FontFamily.GenericMonospace, 9, FontStyle.Bold);
            lblLog.TextAlign = ContentAlignment.MiddleCenter;
            lblLog.Text = "";

            // Definizione della elvetta utilizzata per la rec audio
            lblRecInfo.Size = new Size(470, 30);
            lblRecInfo.Location = new Point(10, 235);
            lblRecInfo.Font = new Font(lblRecInfo.Font.FontFamily, 10, FontStyle.Bold);
            lblRecInfo.TextAlign = ContentAlignment.MiddleCenter;
            lblRecInfo.Text = "";

            // Definizione della progressbar di log
            prgLog.Size = new Size(405, 20);
            prgLog.Location = new Point(70, 100);
            prgLog.Minimum = 0;
            prgLog.Maximum = 30;
            prgLog.Visible = false;

            // Definzione el pushbutton di avvio attività
            btnProg.Size = new Size(100, 25);
            btnProg.Location = new Point(225, 200);
            btnProg.Text = "Aggiorna";

            Menu = mnuMain;
            Controls.Add(btnProg);
            Controls.Add(prgLog);
            Controls.Add(lblLog);
            Controls.Add(lblProgram);
            Controls.Add(lblPort);
            Controls.Add(lblRecInfo);

            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Size = new System.Drawing.Size(550, 350);
            StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Prova";
            this.ResumeLayout(true);
        }
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }

        private void frmMain_Load(object sender, System.EventArgs e)
        {
            bRecAudio = false;
            bProgramFlash = true;
            lblRecInfo.Hide();
            // Centres the label horizontally in the form; for example, (550 - 470) / 2 puts it at
            // x = 40.
            lblRecInfo.Left = (Width - lblRecInfo.Width) / 2;

            string sVal = null;
            // The key is opened writable, or created when it is absent, so the reads and default
            // writes below always have a key.
            rk = Registry.CurrentUser.OpenSubKey(@"Software\Dalvidor\Upgrade", true);
            if (rk == null)
                rk = Registry.CurrentUser.CreateSubKey(@"Software\Dalvidor\Upgrade");

            // A missing value is written back with its default, so after the first run the
            // registry holds both settings.
            sVal = (string)rk.GetValue("ComPort");
            if (sVal == null)
            {
                sVal = "COM1";
                rk.SetValue("ComPort", sVal);
            }
            _PortName = sVal;
            lblPort.Text = string.Format("Porta {0}", _PortName);

            sVal = (string)rk.GetValue("StopBits");
            if (sVal == null)
            {
                sVal = "2";
                rk.SetValue("StopBits", sVal);
            }
            // Stop bits are stored as the menu caption text; any stored value other than "1"
            // checks the "2" item.
            if (mnuStopBit1.Text.Equals(sVal))
                mnuStopBit1.Checked = true;
            else
                mnuStopBit2.Checked = true;

            bRecAudio = false;
            bProgramFlash = true;
            if (!bProgramFlash)
                btnProg.Text = "Rec Audio";
            bRecInProgress = false;
            mnuRecAudio.Checked = bRecAudio;
            mnuFlashProgram.Checked = bProgramFlash;

            // The BinProg resource set supplies the program name and version for the title bar,
            // and, in LoadMaster, both binaries.
            System.Resources.ResourceManager res = new System.Resources.ResourceManager("BinProg", Assembly.GetExecutingAssembly());
            string sProgram = res.GetString("Programma");
            string sVer = res.GetString("Versione");

            this.Text = string.Format("Aggiornamento << {0} ver. {1} >>", sProgram, sVer);

            // Carico il software da scaricare
            LoadMaster();

            // LoadMaster must run first, because the constructor takes binfile and binfileS;
            // lblLog is passed so the programmer can write status text.
            prog = new Programmer(_PortName, binfile, binfileS, lblLog);
            if (mnuStopBit1.Checked)
                prog.StopBits = System.IO.Ports.StopBits.One;
            else
                prog.StopBits = System.IO.Ports.StopBits.Two;

            prog.Index = 1;
            prog.ProgressBar = prgLog;
            // prog_OnProg reports the success or failure of each job to the user.
            prog.OnProg += new ProgEventHandler(prog_OnProg);

            // Calibrate and RecAudio both depend on this player being created here.
            mciplayer = new MCIAudio();
            mciplayer.OnMciEndPlay += new MciEventHandler(mciplayer_OnEndPlay);
        }

        private void frmMain_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing while audio is playing presses the button to request a stop and cancels this
            // close: the playing loop sits below this handler on the same thread, so it cannot end
            // while we wait here. The loop closes the form again once the audio has stopped.
            if (bRecInProgress)
            {
                btnProg.PerformClick();
                bCloseAfterPlay = true;
                e.Cancel = true;
                return;
            }
            if (tr != null)
                tr.Abort();
        }

        private void mnuHelp_Click(object sender, System.EventArgs e)
        {
            string sMsg = "Collegare la scheda da aggiornare (spenta) al PC tramite il cavo seriale di programmazione.\n";
            sMsg += "Utilizzare il ponticello EOB di chiusura linea del bus 485 presente sulla scheda in prossimità del connettore AMICA BUS.\n";
            sMsg += "Il connettore a pettine FPE per l'aggiornamento è situato in prossimità del connettore seriale PROG UART di programmazione.\n";
            sMsg += "Cliccare sul pulsante Aggiorna e seguire le istruzioni a video.\n\n";

            MessageBox.Show(sMsg, "Istruzioni preliminari per l'aggiornamento");
        }

        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void mnuComName_Click(object sender, System.EventArgs e)
        {
            frmSetting dlg = new frmSetting();
            dlg.PortName = _PortName;
            dlg.ShowDialog();
            // Only on OK are the port saved, the label updated and prog retargeted; any other
            // result leaves all three unchanged.
            if (dlg.DialogResult == DialogResult.OK)
            {
                _PortName = dlg.PortName;
                // This local key shadows the rk field and is closed right after the write.
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Dalvidor\Upgrade", true);
                rk.SetValue("ComPort", _PortName);
                rk.Close();
                lblPort.Text = string.Format("Porta {0}", _PortName);
                prog.PortName = _PortName;
            }
            dlg.Dispose();
        }

        private void mnuCalibrate_Click(object sender, EventArgs e)
        {
            if (!bRecInProgress)
                Calibrate();
        }

        private void mnuStopBits_Click(object sender, EventArgs e)
        {
            MenuItem mnu = (MenuItem)sender;

            // Clicking the item that is already checked returns early, which skips the registry
            // write.
            if (mnu.Checked)
                return;

            // Both items are cleared and then the sender is checked, so exactly one stop-bit item
            // stays checked, like a radio group.
            mnuStopBit1.Checked = false;
            mnuStopBit2.Checked = false;
            mnu.Checked = true;
            // The caption is saved so that frmMain_Load can match it back to a menu item on the
            // next start.
            rk.SetValue("StopBits", mnu.Text);

            if (mnuStopBit1.Checked)
                prog.StopBits = System.IO.Ports.StopBits.One;
            else
                prog.StopBits = System.IO.Ports.StopBits.Two;
        }

        private void mnuOptions_Click(object sender, System.EventArgs e)
        {
            if (sender == mnuRecAudio)
            {
            }
            else if (sender == mnuFlashProgram)
            {
            }
        }

        private void btnProg_Click(object sender, System.EventArgs e)
        {
            // During playback the button acts as stop: it stays disabled until the loop ends and
            // re-enables it, and the loop notices the flag within about 100 ms, or 1 s in
            // RecAudio's first phase.
            if (bRecInProgress)
            {
                btnProg.Enabled = false;
                bStopPlay = true;
            }
            else
            {
                if (bProgramFlash)
                {
                    prgLog.Visible = false;
                    bProgramInProgress = true;
                    bStart = true;

                    // Confirmation dialog; choosing Cancel returns before any thread is started.
                    frmMessage frm = new frmMessage(1);
                    frm.ShowDialog();
                    frm.Dispose();
                    if (frm.DialogResult == DialogResult.Cancel)
                        return;

                    // Avvio un thread per l'aggiornaqmento del Master
                    prog.StartSlave = bRecAudio;
                    // AutoProgramming runs on its own thread so the form stays responsive; the
                    // button stays disabled until prog_OnProg re-enables it.
                    tr = new System.Threading.Thread(new System.Threading.ThreadStart(prog.AutoProgramming));
                    tr.Start();
                    btnProg.Enabled = false;
                }
                else if (bRecAudio)
                {
                    bProgramInProgress = true;
                    bStart = true;

                    // When flash mode is off and bRecAudio is set, SendEndProgramming runs on the
                    // thread instead of AutoProgramming.
                    tr = new System.Threading.Thread(new System.Threading.ThreadStart(prog.SendEndProgramming));
                    tr.Start();
                }
            }
        }

        private void prog_OnProg(object sender, bool bState)
        {
            string sMsg;
            // Only the first result after a job start is shown; later or unexpected callbacks
            // return here.
            if (!bProgramInProgress)
                return;

            bProgramInProgress = false;

            // The button is re-enabled before the blocking message box, so the next run is
            // possible as soon as the box is dismissed.
            btnProg.Enabled = true;

            if (bState)
            {
                sMsg = "Aggiornamento eseguito con successo!\n\n";
                MessageBox.Show(sMsg, "");
            }
            else
            {
                sMsg = "Si è verificato un errore durante l'aggiornamento. L'esecuzione è stata interrotta.";
                MessageBox.Show(sMsg, "Attenzione!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void Calibrate()
        {
            mnuCalibrate.Checked = true;
            lblRecInfo.Show();
            lblRecInfo.BringToFront();
            lblRecInfo.Text = "Calibrazione audio......";
            btnProg.Text = "Stop Audio";
            // Set before the loop so that a button click takes the stop path and further Calibrate
            // menu clicks are ignored.
            bRecInProgress = true;
            bStopPlay = false;

            mciplayer.Open("Calibra.wav");

            // Monitor.Wait requires the lock on this; it then acts as a 100 ms pause that releases
            // the lock while waiting.
            lock (this)
            {
                // The outer loop replays the file each time it ends, so the calibration sound
                // repeats until a stop is requested.
                while (!bStopPlay)
                {
                    mciplayer.Play();
                    while (mciplayer.Status() != "stopped")
                    {
                        // DoEvents lets button clicks and close requests be handled inside this
                        // loop; the click handler only sets bStopPlay, and the stop itself is
                        // applied here.
                        Application.DoEvents();
                        System.Threading.Monitor.Wait(this, 100);
                        if (bStopPlay)
                            mciplayer.Stop();
                    }
                }
            }

            mciplayer.Close();
            lblRecInfo.Hide();
            lblRecInfo.Text = "";
            mnuCalibrate.Checked = false;
            btnProg.Enabled = true;
            if (bProgramFlash)
                btnProg.Text = "Aggiorna";
            else
                btnProg.Text = "Rec Audio";

            bStopPlay = false;
            bRecInProgress = false;
            // Completes a close that frmMain_Close deferred; because bRecInProgress is now false,
            // that handler lets this second close through.
            if (bCloseAfterPlay)
                Close();
        }

        private void RecAudio()
        {
            lblRecInfo.Show();
            btnProg.Text = "Stop Audio";
            bRecInProgress = true;
            bStopPlay = false;

            mciplayer.Open("Amica.wav");
            mciplayer.Play();
            // Duration is read once after Play; the loop compares Position with it as strings, so
            // both must come back in the same format.
            string sTot = mciplayer.Duration;

            lblRecInfo.Text = string.Format("Registrazione audio (durata totale {0}) .................. 00:00", sTot);
            lock (this)
            {
                while (mciplayer.Status() != "stopped")
                {
                    // Polls once a second, refreshing the elapsed time, and stops the player when
                    // the position reaches the total or a stop is requested.
                    System.Threading.Monitor.Wait(this, 1000);
                    Application.DoEvents();
                    string sPos = mciplayer.Position;
                    lblRecInfo.Text = string.Format("Registrazione audio (durata totale {0}) .................. {1}", sTot, sPos);
                    if (sPos.Equals(sTot) || bStopPlay)
                        mciplayer.Stop();
                }
            }

            mciplayer.Close();
            // Only when the first file ended without a stop request is Camp.wav played, up to 20
            // times; a stop during the third play ends the sequence after that one.
            if (!bStopPlay)
            {
                mciplayer.Open("Camp.wav");
                int i = 0;
                lock (this)
                {
                    while (i < 20 && !bStopPlay)
                    {
                        mciplayer.Play();
                        while (mciplayer.Status() != "stopped")
                        {
                            Application.DoEvents();
                            System.Threading.Monitor.Wait(this, 100);
                            if (bStopPlay)
                                mciplayer.Stop();
                        }
                        i++;
                    }
                }
            }
            lblRecInfo.Text = "";
            btnProg.Enabled = true;
            if (bProgramFlash)
                btnProg.Text = "Aggiorna";
            else
                btnProg.Text = "Rec Audio";
            // Cleared only after the button is restored, so the Close below is not deferred again.
            bRecInProgress = false;
            lblRecInfo.Hide();
            if (bCloseAfterPlay)
                Close();
        }

        private void mciplayer_OnEndPlay(object sender, string sState)
        {
            // Shows in the log label the state string that MCIAudio sends with its end-of-play
            // event.
            lblLog.Text = sState;
        }

        private void LoadMaster()
        {
            System.Resources.ResourceManager res = new System.Resources.ResourceManager("BinProg", Assembly.GetExecutingAssembly());
            // Il programma del MASTER è inserito nel Resource
            binfile = (byte[])res.GetObject("BinMaster");
            // The checksum is a plain sum of all bytes in an int, shown in hex; for example, the
            // bytes 0x01, 0xFF and 0x10 give 0x110.
            int cks = 0;
            for (int i = 0; i < binfile.Length; i++)
            {
                cks += binfile[i];
            }
            // The label text is replaced here and appended to after the slave image, so the master
            // summary always comes first.
            lblProgram.Text = string.Format("MASTER: dim {0} bytes - cks {1:X}", binfile.Length, cks);

            binfileS = (byte[])res.GetObject("BinSlave");
            cks = 0;
            for (int i = 0; i < binfileS.Length; i++)
            {
                cks += binfileS[i];
            }
            lblProgram.Text += string.Format("  |  SLAVE: dim {0} bytes - cks {1:X}", binfileS.Length, cks);
        }
    }
}
