/*
 * Starts the Windows Forms app once per session: a second launch finds the named mutex already
 * taken, shows a message and exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")] static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main()
    {
        bool first;
        // The using block keeps the mutex held while Application.Run shows the main window.
        using (new Mutex(true, @"Local\NfcWriterOneCopy", out first))
        {
            if (!first)
            {
                MessageBox.Show("NFC Writer is already open. Use that window.", "NFC Writer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Start();
        }
    }

    static void Start()
    {
        // Called before any window is created, so every form is laid out with the DPI already set.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
