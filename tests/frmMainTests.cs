/*
 * Tests the main window's start-up text, help box, port selection dialog, stop-bit menu and exit.
 * They check the settings that land in the current user's registry key and in the Programmer held
 * by the form. Several tests read or preset that key, so results can depend on what earlier runs
 * stored there.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;
using MicroUpgrade;
using Xunit;

public class frmMainTests
{
    private const string Key = @"Software\Dalvidor\Upgrade";

    /// <summary>
    /// Builds the expected image summary: the name without its first three letters, in upper case,
    /// then the file length and the byte sum in hex. For example, BinMaster holding bytes 0x10 and
    /// 0x20 gives "MASTER: dim 2 bytes - cks 30".
    /// </summary>
    private static string Status(string sName)
    {
        byte[] data = File.ReadAllBytes(Path.Combine(App.Root, "src", sName + ".bin"));
        // The bytes are summed into an int, so unlike the per-block checksum sent to the board,
        // this total does not wrap at 256.
        int cks = 0;
        foreach (byte b in data)
            cks += b;
        return string.Format("{0}: dim {1} bytes - cks {2:X}", sName.Substring(3).ToUpper(), data.Length, cks);
    }

    [Fact]
    public void StartShowsImagesAndWritesDefaultSettings()
    {
        // Deleting the key first makes the form write its defaults, COM1 and two stop bits.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        App app = new App();

        Assert.Equal("Aggiornamento << Prova ver. 1.0 >>", app.On(() => app.Form.Text));
        Assert.Equal(Status("BinMaster") + "  |  " + Status("BinSlave"), app.On(() => app.Field<Label>("lblProgram").Text));
        Assert.Equal("Porta COM1", app.On(() => app.Field<Label>("lblPort").Text));
        RegistryKey rk = Registry.CurrentUser.OpenSubKey(Key);
        Assert.Equal("COM1", rk.GetValue("ComPort"));
        Assert.Equal("2", rk.GetValue("StopBits"));
        Assert.True(app.Menu("Opzioni", "Porta COM", "Bit di stop", "2").Checked);
        app.Close();
    }

    [Fact]
    public void HelpShowsInstructions()
    {
        App app = new App();
        app.Click(app.Menu("Aiuto"));
        Form box = app.Dialog<Form>();
        Assert.Equal("Istruzioni preliminari per l'aggiornamento", app.On(() => box.Text));
        app.Press(box, "OK");
        app.Close();
    }

    [Fact]
    public void SelectPortStoresTypedNameAndCancelKeepsIt()
    {
        App app = new App("COM1");
        MenuItem mnu = app.Menu("Opzioni", "Porta COM", "Seleziona porta");

        app.Click(mnu);
        frmSetting dlg = app.Dialog<frmSetting>();
        Assert.Equal("COM1", app.On(() => dlg.PortName));
        // Controls[0] is the combo box, the first control frmSetting adds, and this name is not in
        // its port list.
        dlg.Invoke(new Action(() => dlg.Controls[0].Text = "/dev/ttyPROVA"));
        app.Press(dlg, "OK");
        app.Until(() => app.Field<Label>("lblPort").Text == "Porta /dev/ttyPROVA");
        Assert.Equal("/dev/ttyPROVA", Registry.CurrentUser.OpenSubKey(Key).GetValue("ComPort"));
        Assert.Equal("/dev/ttyPROVA", app.Field<Programmer>("prog").PortName);

        app.Click(mnu);
        dlg = app.Dialog<frmSetting>();
        dlg.Invoke(new Action(() => dlg.Controls[0].Text = "COM9"));
        // Cancelling must leave the label, the registry and the Programmer on the name chosen
        // before.
        app.Press(dlg, "Annulla");
        Assert.Equal("Porta /dev/ttyPROVA", app.On(() => app.Field<Label>("lblPort").Text));
        Assert.Equal("/dev/ttyPROVA", Registry.CurrentUser.OpenSubKey(Key).GetValue("ComPort"));
        Assert.Equal("/dev/ttyPROVA", app.Field<Programmer>("prog").PortName);
        app.Close();
    }

    [Fact]
    public void StopBitsMenuChecksStoresAndSetsProgrammer()
    {
        // Storing 2 first makes the click on 1 an actual change.
        Registry.CurrentUser.CreateSubKey(Key).SetValue("StopBits", "2");
        App app = new App();
        MenuItem one = app.Menu("Opzioni", "Porta COM", "Bit di stop", "1");
        MenuItem two = app.Menu("Opzioni", "Porta COM", "Bit di stop", "2");

        app.Do(one.PerformClick);
        Assert.True(one.Checked && !two.Checked);
        Assert.Equal("1", Registry.CurrentUser.OpenSubKey(Key).GetValue("StopBits"));
        Assert.Equal(StopBits.One, app.Field<Programmer>("prog").StopBits);

        app.Do(two.PerformClick);
        Assert.True(two.Checked && !one.Checked);
        Assert.Equal("2", Registry.CurrentUser.OpenSubKey(Key).GetValue("StopBits"));
        Assert.Equal(StopBits.Two, app.Field<Programmer>("prog").StopBits);
        app.Close();
    }

    [Fact]
    public void ExitEndsTheProgram()
    {
        App app = new App();
        app.Click(app.Menu("Opzioni", "Esci"));
        Assert.True(app.Ended());
    }
}
