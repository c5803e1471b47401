/*
 * Uploads firmware through a serial bootloader at 19200 baud: Run sends 'U' until the board
 * answers ACK, then sends the MASTER and then the SLAVE image, each as a header command followed
 * by checksummed blocks, and may finish with the 'E' command. A refused step returns false and
 * stops the sequence, while read timeouts escape to Run and are logged there. Log text and
 * progress go through Invoke onto lblLog's thread, where OnProg also reports the result after the
 * port is closed. ProgressBar must be set before an upload.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace MicroUpgrade
{
    public delegate void ProgEventHandler(object sender, bool bState);

    /// <summary>
    /// Programmazione del firmware MASTER e SLAVE tramite il bootloader della scheda sulla porta seriale.
    /// </summary>
    public class Programmer
    {
        private const byte ACK = 0x06;
        private const byte BLOCK = 128;

        private byte[] binfile;
        private byte[] binfileS;
        private Label lblLog;
        private SerialPort port;

        public string PortName { get; set; }
        public StopBits StopBits { get; set; }
        public int Index { get; set; }
        public ProgressBar ProgressBar { get; set; }
        public bool StartSlave { get; set; }

        public event ProgEventHandler OnProg;

        public Programmer(string sPortName, byte[] master, byte[] slave, Label lblLog)
        {
            PortName = sPortName;
            binfile = master;
            binfileS = slave;
            this.lblLog = lblLog;
        }

        /// <summary>
        /// Aggiorna MASTER e SLAVE; con StartSlave termina con il comando di fine programmazione.
        /// </summary>
        public void AutoProgramming()
        {
            Run(true);
        }

        /// <summary>
        /// Chiede alla scheda di uscire dalla programmazione e avviare il programma.
        /// </summary>
        public void SendEndProgramming()
        {
            Run(false);
        }

        private void Run(bool bProgram)
        {
            bool bState = false;
            port = null;
            try
            {
                port = new SerialPort(PortName, 19200, Parity.None, 8, StopBits);
                port.Open();
                bool bOk = WakeUp();
                if (bOk && bProgram)
                    bOk = SendImage('M', binfile, "Programmazione MASTER...") && SendImage('S', binfileS, "Programmazione SLAVE...");
                // Without bProgram only the end command is sent; after an upload it is sent only
                // when StartSlave is set.
                if (bOk && (!bProgram || StartSlave))
                    bOk = Command(new byte[] { (byte)'E', (byte)Index });
                if (bOk)
                    Log("Programmazione terminata");
                bState = bOk;
            }
            catch (TimeoutException)
            {
                Log("Nessuna risposta dalla scheda");
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                // Any other exception, such as a port that cannot be opened, is logged with its
                // message. ThreadAbortException is excluded, so an aborted run still closes the
                // port in finally but never raises OnProg.
                Log("Errore: " + ex.Message);
            }
            finally
            {
                if (port != null)
                    port.Close();
            }
            if (OnProg != null)
                lblLog.Invoke(OnProg, this, bState);
        }

        private bool WakeUp()
        {
            Log("Attesa della scheda...");
            port.ReadTimeout = 1000;
            // Up to 30 tries with a 1 s read timeout each, so about 30 s before giving up; any
            // byte other than ACK is ignored and another 'U' is sent.
            for (int i = 0; i < 30; i++)
            {
                port.Write("U");
                try
                {
                    if (port.ReadByte() == ACK)
                    {
                        // Later reads in Command and SendImage wait 2 s; a timeout there is not
                        // caught locally and ends the run in Run's TimeoutException handler.
                        port.ReadTimeout = 2000;
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            Log("Scheda non trovata");
            return false;
        }

        // Invia un comando e attende l'ACK della scheda
        private bool Command(byte[] cmd)
        {
            port.Write(cmd, 0, cmd.Length);
            if (port.ReadByte() == ACK)
                return true;
            Log("Comando rifiutato dalla scheda");
            return false;
        }

        private bool SendImage(char cCmd, byte[] data, string sMsg)
        {
            int iLen = data.Length;
            Log(sMsg);
            // The header is the command letter, the board index, then the length big-endian: 70000
            // bytes (0x11170) go out as 00 01 11 70.
            if (!Command(new byte[] { (byte)cCmd, (byte)Index, (byte)(iLen >> 24), (byte)(iLen >> 16), (byte)(iLen >> 8), (byte)iLen }))
                return false;
            Progress(0, iLen);
            for (int iPos = 0; iPos < iLen; iPos += BLOCK)
            {
                // The last block can be shorter: 300 bytes go as 128, 128 and 44.
                int iBlock = Math.Min(BLOCK, iLen - iPos);
                byte[] cks = new byte[1];
                // The checksum is the byte sum modulo 256, since byte addition wraps.
                for (int i = 0; i < iBlock; i++)
                    cks[0] += data[iPos + i];

                // Un blocco rifiutato (NAK) viene ripetuto, al massimo 3 invii in tutto
                int iTry = 0;
                do
                {
                    if (++iTry > 3)
                    {
                        Log(string.Format("Blocco {0} rifiutato dalla scheda", iPos / BLOCK));
                        return false;
                    }
                    port.Write(data, iPos, iBlock);
                    port.Write(cks, 0, 1);
                }
                while (port.ReadByte() != ACK);
                Progress(iPos + iBlock, iLen);
            }
            return true;
        }

        private void Log(string sMsg)
        {
            lblLog.Invoke(new Action<string>(ShowLog), sMsg);
        }

        private void ShowLog(string sMsg)
        {
            lblLog.Text = sMsg;
        }

        private void Progress(int iDone, int iTot)
        {
            lblLog.Invoke(new Action<int, int>(ShowProgress), iDone, iTot);
        }

        private void ShowProgress(int iDone, int iTot)
        {
            ProgressBar.Visible = true;
            // The value is scaled to the bar's Maximum, e.g. 64 of 256 bytes on a 0–100 bar gives
            // 25; Math.Max avoids dividing by zero for an empty image.
            ProgressBar.Value = iDone * ProgressBar.Maximum / Math.Max(iTot, 1);
        }
    }
}
