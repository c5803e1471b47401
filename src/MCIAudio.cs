/*
 * Plays a wave file by sending Windows MCI command strings that all address the alias Audio, so
 * every method acts on whatever Open last opened under that alias. Open must come before Play,
 * Status, Duration or Position. Callers poll Status both to read the playback mode and to trigger
 * OnMciEndPlay.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MicroUpgrade
{
    public delegate void MciEventHandler(object sender, string sState);

    /// <summary>
    /// Riproduzione dei file audio tramite i comandi MCI di Windows (winmm.dll).
    /// </summary>
    public class MCIAudio
    {
        [DllImport("winmm.dll")]
        private static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr hwndCallback);

        public event MciEventHandler OnMciEndPlay;

        private bool bPlaying;

        public void Open(string sFile)
        {
            Send(string.Format("open \"{0}\" type waveaudio alias Audio", sFile));
            // Lengths and positions are then reported in milliseconds, which is the unit Time
            // expects.
            Send("set Audio time format milliseconds");
        }

        public void Play()
        {
            bPlaying = true;
            Send("play Audio from 0");
        }

        public void Stop()
        {
            Send("stop Audio");
        }

        public void Close()
        {
            Send("close Audio");
        }

        public string Status()
        {
            string sMode = Send("status Audio mode");
            // La fine della riproduzione viene notificata una sola volta per ogni Play
            if (bPlaying && sMode == "stopped")
            {
                bPlaying = false;
                if (OnMciEndPlay != null)
                    OnMciEndPlay(this, sMode);
            }
            return sMode;
        }

        public string Duration
        {
            get { return Time(Send("status Audio length")); }
        }

        public string Position
        {
            get { return Time(Send("status Audio position")); }
        }

        private string Send(string sCmd)
        {
            StringBuilder sbRet = new StringBuilder(128);
            // The return code is not checked, so callers only see the reply text, which is limited
            // by the 128-character capacity.
            mciSendString(sCmd, sbRet, sbRet.Capacity, IntPtr.Zero);
            return sbRet.ToString();
        }

        // Millisecondi in formato mm:ss
        private static string Time(string sMs)
        {
            int iMs;
            int.TryParse(sMs, out iMs);
            // For example, 125000 ms gives 2 minutes and 125 s mod 60 = 5 seconds, so "02:05";
            // text that does not parse leaves iMs at 0 and gives "00:00".
            return string.Format("{0:00}:{1:00}", iMs / 60000, iMs / 1000 % 60);
        }
    }
}
