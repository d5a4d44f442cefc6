using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>MainForm as Program builds it, shown, with no saved addresses and no log.</summary>
class Window : IDisposable
{
    public static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NFC Writer");
    public static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NFC Writer");
    public readonly MainForm Form;

    public Window()
    {
        foreach (var folder in new[] { Settings, LogFolder })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Form = new MainForm();
        Form.Show();
        Application.DoEvents();
    }

    public T Get<T>(string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);

    public ComboBox Address => Get<ComboBox>("address");
    public Label Status => Get<Label>("status");
    public string[] Log => File.ReadAllLines(Path.Combine(LogFolder, "nfc-writer-log.csv"));

    /// <summary>Pumps the window's messages, where the engine's reports arrive, until done.</summary>
    public void Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The window did not get there.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public void Start(string address = null)
    {
        if (address != null) Address.Text = address;
        Get<Button>("start").PerformClick();
    }

    public void Press(Control control, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) });

    public void Dispose()
    {
        // Waits for the engine's Stopped, so that it never reaches the next test's sticker. A closed
        // window has waited for it already.
        if (Get<bool>("running") && !Form.IsDisposed)
        {
            Get<NfcEngine>("engine").Stop();
            Until(() => !Get<bool>("running"));
        }
        Form.Dispose();
    }
}

public class WindowTests
{
    const string Diy = "https://gartetor.com/t/diy/{UUID}";

    [Fact]
    public void StartsWithTheDiyTemplateAndItsExample()
    {
        using (var w = new Window())
        {
            Assert.Equal(Diy, w.Address.Text);
            Assert.Equal("Each sticker gets its own code, for example: https://gartetor.com/t/diy/3f2a9c1e-…", w.Get<Label>("example").Text);
            Assert.Equal("Type the address, then press Start.", w.Status.Text);
        }
    }

    [Fact]
    public void StartPutsTheAddressAtTheTopOfTheHistory()
    {
        const string first = "https://example.com/a/{UUID}", second = "https://example.com/b/{UUID}";
        using (new Reader(plugged: false))
        using (var w = new Window())
        {
            string[] History() => File.ReadAllLines(Path.Combine(Window.Settings, "addresses.txt"));
            bool Stopped() => !w.Get<bool>("running");

            w.Start("https://example.com/a/{uuid}");
            Assert.Equal(first, w.Address.Text);
            Assert.Equal(new[] { first }, History());
            w.Until(Stopped);

            w.Start(second);
            w.Until(Stopped);
            Assert.Equal(new[] { second, first }, History());

            w.Start(first);
            w.Until(Stopped);
            Assert.Equal(new[] { first, second }, History());
            Assert.Equal(new object[] { first, second, Diy }, w.Address.Items.Cast<object>().ToArray());
        }
    }

    [Fact]
    public void ScanModeTakesOnlyAPassAddress()
    {
        using (new Reader())
        using (var w = new Window())
        {
            w.Get<ComboBox>("modeBox").SelectedIndex = 4;
            w.Start();
            var engine = w.Get<NfcEngine>("engine");

            w.Address.Text = "https://example.com/t/abc/abcdef12";
            w.Press(w.Address, Keys.Return);
            Assert.Equal(Color.FromArgb(198, 40, 40), w.Status.BackColor);
            Assert.Null(engine.Pending);
            Assert.Contains(",scan-refused,,\"https://example.com/t/abc/abcdef12\",", w.Log[1]);

            w.Address.Text = "HTTPS://GARTETOR.COM/T/ABC/ABCDEF12-3456/";
            w.Press(w.Address, Keys.Return);
            Assert.Equal("https://gartetor.com/t/abc/abcdef12-3456", engine.Pending);
            Assert.Contains(",scanned,,\"https://gartetor.com/t/abc/abcdef12-3456\",", w.Log[2]);

            // Closing the window mid-session waits for the worker, so it never reports to a window
            // that is gone: that throws on the worker and ends the program.
            w.Form.Close();
            Assert.False(w.Get<Thread>("worker").IsAlive);
        }
    }

    [Fact]
    public void EveryResultIsLoggedAndCounted()
    {
        using (var reader = new Reader())
        using (var w = new Window())
        {
            reader.Lay(Reader.Blank());
            w.Start("https://example.com/\"q\"/{UUID}");
            w.Until(() => w.Get<int>("written") == 1);
            Assert.Equal("1\r\nwritten", w.Get<Label>("count").Text);

            reader.Relay(0.5);
            w.Until(() => w.Log.Length == 3);
            Assert.Equal("when,result,tag_id,address,previous,message", w.Log[0]);
            Assert.Matches("^[0-9-]{10} [0-9:]{8},written,04123456789ABC,\"https://example.com/\"\"q\"\"/[0-9a-f-]{36}\",\"\",\"Written \\(NTAG213, ", w.Log[1]);
            Assert.Contains(",shown,04123456789ABC,\"\",\"https://example.com/\"\"q\"\"/", w.Log[2]);
        }
    }

    [Fact]
    public void OpenLogFolderShowsItInExplorer()
    {
        var bin = Path.Combine(Path.GetTempPath(), "nfc-explorer-" + Guid.NewGuid().ToString("N"));
        var shown = Path.Combine(bin, "shown");
        Directory.CreateDirectory(bin);
        var explorer = Path.Combine(bin, "explorer.exe");
        File.WriteAllText(explorer, "#!/bin/sh\necho \"$1\" > \"" + shown + "\"\n");
        Process.Start("chmod", "+x \"" + explorer + "\"").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using (var w = new Window())
            {
                var link = w.Form.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<LinkLabel>().Single();
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                w.Until(() => File.Exists(shown) && File.ReadAllText(shown).Length > 0);
                Assert.Equal(Window.LogFolder + "\n", File.ReadAllText(shown));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
    }
}
