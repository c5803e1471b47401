/*
 * Runs the program's main form inside the test process and drives it from test code. The
 * constructor can first store a COM port in the registry. It then starts frmMain.Main on a
 * background STA thread and polls Application.OpenForms until that form has a handle and is
 * visible. Helpers marshal reads and actions onto the UI thread with Invoke or BeginInvoke, poll
 * conditions, find menu items by caption and dialogs by type, and wait for the UI thread to end.
 * Tests run one at a time, per the assembly attribute.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MicroUpgrade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the program as Main starts it, on a UI thread of its own; the test acts on it through Invoke.
public class App
{
    public static readonly string Root = FindRoot();
    public frmMain Form;
    private Thread ui;

    public App(string sPort = null)
    {
        // Relative paths used by the program then resolve against the test binaries' folder.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (sPort != null)
            Registry.CurrentUser.CreateSubKey(@"Software\Dalvidor\Upgrade").SetValue("ComPort", sPort);
        // Background, so a form that never closes cannot keep the test process alive; WinForms
        // needs the STA apartment.
        ui = new Thread(frmMain.Main) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Up to 200 polls at 50 ms, about 10 seconds; if no form turns up, Form stays null and the
        // Until below fails.
        for (int i = 0; i < 200 && Form == null; i++)
        {
            Thread.Sleep(50);
            foreach (Form f in Application.OpenForms)
                if (f is frmMain && f.IsHandleCreated)
                    Form = (frmMain)f;
        }
        Until(() => Form.Visible);
    }

    public T On<T>(Func<T> f)
    {
        return (T)Form.Invoke(f);
    }

    public void Do(Action a)
    {
        Form.Invoke(a);
    }

    public void Post(Action a)
    {
        Form.BeginInvoke(a);
    }

    public void Until(Func<bool> cond, int ms = 10000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // The condition runs on the UI thread; the assert fails once ms has passed.
        while (!On(cond))
        {
            Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
            Thread.Sleep(50);
        }
    }

    public T Field<T>(string name)
    {
        return (T)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public MenuItem Menu(params string[] path)
    {
        // Each caption picks a child of the current level; an unmatched caption leaves m where it
        // was, so the final check fails.
        Menu m = Form.Menu;
        foreach (string s in path)
            foreach (MenuItem item in m.MenuItems)
                if (item.Text == s)
                {
                    m = item;
                    break;
                }
        Assert.Equal(path[path.Length - 1], ((MenuItem)m).Text);
        return (MenuItem)m;
    }

    // Clicks a menu item that may open a modal dialog, without waiting for the dialog.
    public void Click(MenuItem item)
    {
        // BeginInvoke returns at once, leaving the test thread free while a modal dialog blocks
        // the UI thread.
        Post(item.PerformClick);
    }

    // The visible modal dialog of type T (a MessageBox for Form), once it is shown.
    public T Dialog<T>() where T : Form
    {
        T dlg = null;
        Until(() =>
        {
            foreach (Form f in Application.OpenForms)
                if (f is T && f != Form && f.Visible)
                    dlg = (T)f;
            return dlg != null;
        });
        return dlg;
    }

    // Presses a dialog's button and waits until its modal loop has returned.
    public void Press(Form dlg, string sButton)
    {
        dlg.Invoke(new Action(() =>
        {
            foreach (Control c in dlg.Controls)
                if (c is Button && c.Text == sButton)
                    ((Button)c).PerformClick();
        }));
        // Modal becomes false once ShowDialog's loop has returned.
        Until(() => !dlg.Modal);
    }

    public bool Ended(int ms = 10000)
    {
        // False if the UI thread is still running after ms.
        return ui.Join(ms);
    }

    public void Close()
    {
        Post(Form.Close);
        Assert.True(Ended());
    }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up parent folders until one holds stubs/board.py.
        while (!File.Exists(Path.Combine(dir, "stubs", "board.py")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
