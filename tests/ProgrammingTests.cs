/*
 * Drives the update button against a Python board stub listening on dir/tty inside a fresh temp
 * directory. Each test then checks the log, the final message box, the progress bar and the images
 * the stub wrote back. Each test instance gets its own directory, and Dispose kills any stub still
 * running and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ProgrammingTests : IDisposable
{
    private string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private Process board;

    // stubs/board.py on dir/tty as board sNumber; sPatch is Python run before it starts.
    private void Board(string sNumber, string sPatch)
    {
        string sArgs = string.Format("-c \"import board; {0}; board.main()\" \"{1}/tty\" \"{1}\" {2}", sPatch, dir, sNumber);
        ProcessStartInfo psi = new ProcessStartInfo("python3", sArgs);
        psi.WorkingDirectory = Path.Combine(App.Root, "stubs");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        board = Process.Start(psi);
        // Waits at most 100 × 50 ms = 5 s for the stub to create tty; the test goes on even if the
        // file never appears.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "tty")); i++)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        if (board != null && !board.HasExited)
            board.Kill();
        Directory.Delete(dir, true);
    }

    // Presses Aggiorna and OK, and returns the message box that ends the run with the log beside it.
    private static Form Update(App app, out string sLog)
    {
        app.Post(app.Field<Button>("btnProg").PerformClick);
        app.Press(app.Dialog<MicroUpgrade.frmMessage>(), "OK");
        Form box = app.Dialog<Form>();
        sLog = app.On(() => app.Field<Label>("lblLog").Text);
        return box;
    }

    [Fact]
    public void UpdateWritesBothImagesToTheBoard()
    {
        Board("1", "pass");
        App app = new App(Path.Combine(dir, "tty"));
        Button btn = app.Field<Button>("btnProg");

        app.Post(btn.PerformClick);
        app.Press(app.Dialog<MicroUpgrade.frmMessage>(), "Annulla");
        // Cancelling the confirmation must start no programming thread and must leave the button
        // enabled.
        Assert.Null(app.Field<Thread>("tr"));
        Assert.True(app.On(() => btn.Enabled));

        string sLog;
        Form box = Update(app, out sLog);
        // The empty caption is what tells the success box apart from the Attenzione! error box.
        Assert.Equal("", app.On(() => box.Text));
        Assert.Equal("Programmazione terminata", sLog);
        ProgressBar prg = app.Field<ProgressBar>("prgLog");
        Assert.True(app.On(() => prg.Visible && prg.Value == prg.Maximum));
        app.Press(box, "OK");
        Assert.True(app.On(() => btn.Enabled));
        app.Close();

        // The stub saves what it received as master.bin and slave.bin, which must match the source
        // images byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(App.Root, "src", "BinMaster.bin")), File.ReadAllBytes(Path.Combine(dir, "master.bin")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(App.Root, "src", "BinSlave.bin")), File.ReadAllBytes(Path.Combine(dir, "slave.bin")));
    }

    // A run ends in the error box, with the log telling why: no such port, no answer (frames for
    // another board), a block NAKed on each of its 3 tries.
    [Theory]
    [InlineData("", "", "Errore")]
    [InlineData("2", "pass", "Nessuna risposta dalla scheda")]
    [InlineData("1", "board.checksum = lambda block: -1", "Blocco 0 rifiutato dalla scheda")]
    public void FailedRunEndsInErrorBox(string sNumber, string sPatch, string sLog)
    {
        // An empty number starts no stub, so opening the missing tty fails and the log starts with
        // Errore. With stub 2, the expected log can only come from a read timeout after the
        // wake-up has been answered.
        if (sNumber != "")
            Board(sNumber, sPatch);
        App app = new App(Path.Combine(dir, "tty"));
        string sLogged;
        Form box = Update(app, out sLogged);

        Assert.Equal("Attenzione!", app.On(() => box.Text));
        // StartsWith is used because in the Errore case the exception message follows the prefix.
        Assert.StartsWith(sLog, sLogged);
        app.Press(box, "OK");
        app.Close();
        Assert.False(File.Exists(Path.Combine(dir, "master.bin")));
        if (board != null)
        {
            board.Kill();
            board.WaitForExit();
            string sOut = board.StandardOutput.ReadToEnd();
            // Counts the stub's NAK lines for block 0: there are none without a patch, and 3 when
            // the patched checksum rejects every try, matching SendImage's limit.
            Assert.Equal(sPatch == "pass" ? 0 : 3, sOut.Split(new string[] { "NAK blocco 0" }, StringSplitOptions.None).Length - 1);
        }
    }
}
