/*
 * Runs an NFC sticker-writing session from one Windows Forms window. The user picks an address
 * template and a mode, and Start hands both to an NfcEngine running on a background thread. The
 * engine's reports come back through BeginInvoke to OnReport on the UI thread, which colours the
 * status panel, counts writes, prepends to the on-screen history and appends a CSV row to the log.
 * In scan mode the address box instead takes QR scanner input: TakeScan checks that it is a pass
 * address and hands it to the engine as Pending. The last ten templates are kept in a settings
 * file and offered in the address dropdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// One window = one job. No header, no hero, no wizard: so the person on a till or
// in a warehouse can see the whole thing without scrolling.
class MainForm : Form
{
    /// <summary>
    /// Status panel backgrounds. SetStatus compares against these by value to pick dark ink for
    /// Neutral, Warn and Reading. OnReport reads status.BackColor back against Bad, Warn and
    /// Reading to decide whether a result stays on screen.
    /// </summary>
    static readonly Color Neutral = Color.FromArgb(236, 239, 241);
    static readonly Color Good = Color.FromArgb(30, 142, 62);
    static readonly Color Warn = Color.FromArgb(242, 169, 0);
    static readonly Color Bad = Color.FromArgb(198, 40, 40);
    static readonly Color Overwriting = Color.FromArgb(230, 81, 0);
    static readonly Color Reading = Color.FromArgb(227, 242, 253);

    /// <summary>
    /// Default template, offered in the dropdown and used when no saved address is found; {UUID} is
    /// the placeholder that StartWriting and ShowExample treat as the per-sticker code.
    /// </summary>
    const string DiyAddress = "https://gartetor.com/t/diy/{UUID}";

    static readonly string settingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NFC Writer");
    /// <summary>
    /// One template per line, newest first, at most ten, as written by SaveAddress.
    /// </summary>
    readonly string historyFile = Path.Combine(settingsDir, "addresses.txt");
    /// <summary>
    /// Single-address file, read only when historyFile does not exist.
    /// </summary>
    readonly string oldSettingsFile = Path.Combine(settingsDir, "address.txt");
    /// <summary>
    /// Kept under the Documents folder rather than settingsDir; the "Open log folder" link opens
    /// this folder.
    /// </summary>
    readonly string logFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NFC Writer", "nfc-writer-log.csv");

    readonly ComboBox address;
    readonly Label example = new Label();
    readonly Button start = new Button();
    readonly ComboBox modeBox = new ComboBox();
    readonly Panel statusPanel = new Panel();
    readonly Label status = new Label();
    readonly Label count = new Label();
    readonly Label readerLine = new Label();
    readonly ListBox history = new ListBox();

    /// <summary>
    /// Engine and worker are replaced on every Begin; running stays true from Begin until the
    /// engine's Stopped report arrives.
    /// </summary>
    NfcEngine engine;
    Thread worker;
    bool running;
    /// <summary>
    /// Counts Written and Rewritten reports for the life of the window; Begin does not reset it.
    /// </summary>
    int written;

    // ---- scan mode ------------------------------------------------------
    // Scan needs two phases: the QR URL first, the NFC sticker second. This
    // app only pairs them, it never makes anything up: the URL came off the
    // pass's own QR code, the tag id comes off the pass's own sticker.
    static readonly Regex PassAddress = new Regex(
        @"^https://((?:preview\.)?gartetor\.com)/t/([a-z0-9]{1,8}/[a-z0-9-]{8,36})/?$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Normalised URLs written in scan mode, used only to add the "also written earlier" note when
    /// the same pass is scanned again.
    /// </summary>
    readonly HashSet<string> scannedDone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Address box text saved when a scan session starts and put back on Stopped.
    /// </summary>
    string beforeScan = "";
    /// <summary>
    /// Restarted by every text change, so it only fires after the box has been quiet for its
    /// interval.
    /// </summary>
    readonly System.Windows.Forms.Timer scanPause = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer keepFocus = new System.Windows.Forms.Timer();

    public MainForm()
    {
        // Declare the base size the layout below assumes.
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Dpi scaling against the 96 dpi base above keeps the pixel sizes and paddings below
        // proportional on high-dpi screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "NFC Writer";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(760, 640);
        MinimumSize = new Size(560, 520);
        BackColor = Color.White;

        var rows = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 7,
        };
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The first six rows size to their content and the seventh takes the remaining height, so
        // only the history list grows with the window.
        for (int i = 0; i < 6; i++) rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rows.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(rows);

        // -- row 1: the address --------------------------------------------
        rows.Controls.Add(new Label { Text = "Address to write on each sticker", AutoSize = true,
            Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) });

        address = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDown,
            MaxDropDownItems = 10,
            Font = new Font("Consolas", 12f),
        };
        // Every keystroke stops the pause, and it restarts only when the whole trimmed text
        // matches a pass address. A scanner still typing after a valid-looking prefix keeps
        // resetting the 400 ms wait.
        address.TextChanged += delegate { ShowExample(); scanPause.Stop();
            if (running && SelectedMode == Mode.Scan && PassAddress.IsMatch(address.Text.Trim())) scanPause.Start(); };

        // Nothing fires when a scanner finishes typing, so wait briefly with no
        // further keys before taking what it sent: otherwise this would read a
        // prefix that just happens to be a valid address.
        scanPause.Interval = 400;
        // Only reached after matching text has sat unchanged for 400 ms; the length check guards
        // against the box having been cleared meanwhile.
        scanPause.Tick += delegate { scanPause.Stop();
            if (running && SelectedMode == Mode.Scan && address.Text.Trim().Length > 0) TakeScan(address.Text); };

        // Returning to the window puts the cursor back in the box so the next scan lands there.
        Activated += delegate { if (running && SelectedMode == Mode.Scan) address.Focus(); };

        // Keep the box focused through the whole of a scan session, so scanning a
        // code never needs a mouse click. Only while a scan session is running,
        // and never while the mode dropdown is open.
        keepFocus.Interval = 500;
        keepFocus.Tick += delegate
        {
            // ContainsFocus keeps this from pulling focus back while another application is in
            // front.
            if (running && SelectedMode == Mode.Scan && ContainsFocus
                && !address.Focused && !modeBox.DroppedDown) address.Focus();
        };
        keepFocus.Start();

        // Scanners that end with Enter are taken at once, valid or not, so a wrong code is refused
        // with a message. Suppressing the key keeps Enter out of the combo box, and stopping the
        // pause prevents a second TakeScan from the timer.
        address.KeyDown += delegate (object s, KeyEventArgs e)
        {
            if (!running || SelectedMode != Mode.Scan || e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            scanPause.Stop();
            TakeScan(address.Text);
        };
        rows.Controls.Add(address);

        example.AutoSize = true;
        example.ForeColor = Color.FromArgb(0x5A, 0x5A, 0x5A);
        example.Margin = new Padding(0, 4, 0, 10);
        rows.Controls.Add(example);

        // -- row 2: the buttons side by side -------------------------------
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 10) };

        start.Text = "Start";
        start.AutoSize = true;
        start.Padding = new Padding(16, 4, 16, 4);
        start.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
        // While a stop is pending the button is disabled, so this toggle cannot start a second
        // session early.
        start.Click += delegate { if (running) StopWriting(); else StartWriting(); };
        buttons.Controls.Add(start);

        modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
        modeBox.Items.AddRange(new object[] {
            "Auto: tap twice to rewrite",
            "Overwrite every sticker",
            "Read only",
            "Blank every sticker",
            "Scan a QR code, write it to NFC",
            "Scan a QR code, overwrite NFC",
        });
        // The order of these items matters: SelectedMode and ScanOverwrites map them by index.
        modeBox.SelectedIndex = 0;
        modeBox.Width = 280;
        modeBox.SelectedIndexChanged += delegate { ShowExample(); };
        modeBox.Margin = new Padding(16, 8, 0, 0);
        buttons.Controls.Add(modeBox);

        var log = new LinkLabel { Text = "Open log folder", AutoSize = true, Margin = new Padding(16, 12, 0, 0) };
        log.LinkClicked += delegate {
            // The folder is created first so that Explorer opens it even before any row has been
            // logged.
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(logFile) + "\"");
        };
        buttons.Controls.Add(log);

        rows.Controls.Add(buttons);

        // -- row 3: what is happening, in words no one has to decode -------
        statusPanel.Dock = DockStyle.Fill;
        statusPanel.Height = 170;
        statusPanel.Padding = new Padding(16);

        status.Dock = DockStyle.Fill;
        status.Font = new Font(Font.FontFamily, 15f, FontStyle.Bold);
        status.AutoEllipsis = true;

        count.Dock = DockStyle.Right;
        count.Width = 170;
        count.TextAlign = ContentAlignment.MiddleRight;
        count.Font = new Font(Font.FontFamily, 20f, FontStyle.Bold);

        statusPanel.Controls.Add(status);
        statusPanel.Controls.Add(count);
        rows.Controls.Add(statusPanel);

        // -- row 4: the one status readers need to glance at ---------------
        readerLine.AutoSize = true;
        readerLine.ForeColor = Color.FromArgb(0x5A, 0x5A, 0x5A);
        readerLine.Margin = new Padding(0, 6, 0, 6);
        rows.Controls.Add(readerLine);

        // -- last row: everything tapped, newest first ----------------------
        history.Dock = DockStyle.Fill;
        history.Font = new Font("Consolas", 9.5f);
        history.IntegralHeight = false;
        history.HorizontalScrollbar = true;
        rows.Controls.Add(history);

        // On start the box holds the most recent saved template, or the default one when none is
        // found.
        var past = LoadAddresses();
        FillList(past);

        address.Text = past.Count > 0 ? past[0] : DiyAddress;
        ShowExample();
        SetStatus(Neutral, "Type the address, then press Start.");
        UpdateCount();

        // Tells the worker to stop when the window closes, and waits for it, so it never reports
        // to a window that is gone.
        FormClosing += delegate { if (engine != null) { engine.Stop(); worker.Join(); } };
    }

    /// <summary>
    /// Indices 4 and 5 both map to Scan and differ only through ScanOverwrites; any other index,
    /// including -1, falls back to Auto.
    /// </summary>
    Mode SelectedMode
    {
        get
        {
            switch (modeBox.SelectedIndex)
            {
                case 1: return Mode.Overwrite;
                case 2: return Mode.Read;
                case 3: return Mode.Blank;
                case 4:
                case 5: return Mode.Scan;
                default: return Mode.Auto;
            }
        }
    }

    bool ScanOverwrites { get { return modeBox.SelectedIndex == 5; } }

    // One address seen, one way or another. Takes what is in the box, clears
    // it, and says what is being asked for next.
    void TakeScan(string typed)
    {
        // Cleared first so the next scan starts from an empty box; the resulting TextChanged also
        // stops any pending pause.
        address.Text = "";

        // PassAddress requires https, the pass host optionally prefixed by "preview.", then "/t/",
        // a 1 to 8 character alphanumeric segment, a slash and an 8 to 36 character id of letters,
        // digits and hyphens, with an optional trailing slash; the match ignores case.
        var m = PassAddress.Match(typed.Trim());
        if (!m.Success)
        {
            LogScan("scan-refused", typed.Trim(), "Not a Gartetor pass address");
            SetStatus(Bad, "✖ That isn't a Gartetor pass address:\r\n" + typed.Trim()
                + "\r\n\r\nScan the QR code on the pass.");
            SystemSounds.Hand.Play();
            return;
        }

        // Rebuilt from the two groups and lowercased, so case variants and a trailing slash give
        // one URL. For example, an upper-case scheme and host with "/t/AB/Cd-12345/" become the
        // all-lowercase form ending in "/t/ab/cd-12345".
        string url = "https://" + m.Groups[1].Value.ToLowerInvariant()
                   + "/t/" + m.Groups[2].Value.ToLowerInvariant();
        bool again = scannedDone.Contains(url);

        // Hands the URL to the worker. OnReport's Ready branch reads Pending == null as still
        // waiting for a scan.
        engine.Pending = url;
        LogScan("scanned", url, again ? "Waiting for its NFC sticker (also written earlier today)"
                                      : "Waiting for its NFC sticker");
        SetStatus(Reading, "Scanned:\r\n" + url + "\r\n\r\nNow lay this pass's NFC sticker on the reader."
            + (again ? "\r\n(This pass was also written earlier today.)" : ""));
    }

    void StartWriting()
    {
        Mode chosen = SelectedMode;
        // These modes need no template, so the address box is neither checked nor saved and the
        // engine gets an empty string.
        if (chosen == Mode.Read || chosen == Mode.Blank || chosen == Mode.Scan)
        {
            Begin("", chosen);
            return;
        }

        // Any casing of the placeholder is normalised to {UUID}, which every later Contains and
        // Replace call relies on.
        string template = Regex.Replace(address.Text.Trim(), @"\{uuid\}", "{UUID}", RegexOptions.IgnoreCase);
        address.Text = template;

        Uri parsed;
        // The placeholder is replaced by a GUID-shaped string before parsing, so only the rest of
        // the template is checked for being an absolute URI.
        if (template.Length == 0
            || !Uri.TryCreate(template.Replace("{UUID}", Guid.Empty.ToString()), UriKind.Absolute, out parsed))
        {
            MessageBox.Show(this, "That isn't a complete address. It should start with https://",
                "NFC Writer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (template.Contains("{UUID}") == false)
        {
            var go = MessageBox.Show(this,
                "This address has no {UUID}, so every sticker will get exactly the same address.\r\n\r\n"
                + "Write it anyway?", "NFC Writer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
        }

        // Saving moves this template to the top of the history file, and the dropdown is refilled
        // from the file so it shows the same order.
        SaveAddress(template);
        var past = LoadAddresses();
        FillList(past);
        address.Text = template;

        Begin(template, chosen);
    }

    void Begin(string template, Mode mode)
    {
        running = true;
        // Only scan mode leaves the box enabled, because scanner input arrives there as typing.
        address.Enabled = mode == Mode.Scan;   // scan mode reads QR codes, not typing
        if (mode == Mode.Scan)
        {
            // Restored when scanning is put down, so turning it on and off
            // never leaves someone retyping the address they had been typing.
            beforeScan = address.Text;
            address.Text = "";
            address.Focus();
        }
        // The mode is locked for the session, so every later SelectedMode read in OnReport matches
        // the mode the engine was started with.
        modeBox.Enabled = false;
        start.Text = "Stop";

        // The engine reports on the worker thread. BeginInvoke queues OnReport on the UI thread
        // without waiting, so the worker never blocks on the window, and Join in FormClosing
        // cannot deadlock on it.
        engine = new NfcEngine(r => BeginInvoke(new Action(() => OnReport(r))));
        // Set before the thread starts so that the engine sees it from its first tag.
        engine.ScanOverwrite = mode == Mode.Scan && ScanOverwrites;
        worker = new Thread(() => engine.Run(template, mode));
        // A background thread does not keep the process alive if the window goes away without
        // stopping it.
        worker.IsBackground = true;
        worker.Start();
    }

    void StopWriting()
    {
        // Only a request: the controls are reset when the engine's Stopped report arrives in
        // OnReport.
        start.Enabled = false;
        start.Text = "Stopping…";
        engine.Stop();
    }

    void OnReport(Report r)
    {
        // Info and Ready reports return early, so they never reach the history list or the log.
        switch (r.Outcome)
        {
            case Outcome.Info:
                readerLine.Text = r.Message;
                return;

            case Outcome.Ready:
                // Say first what is about to happen to every sticker, so no one
                // is surprised by what that runs off.
                if (SelectedMode == Mode.Overwrite)
                    SetStatus(Overwriting, "OVERWRITE: every sticker laid on is rewritten.\r\n" + r.Message);
                else if (SelectedMode == Mode.Blank)
                    SetStatus(Overwriting, "BLANK: every sticker laid on is emptied.\r\n" + r.Message);
                else if (SelectedMode == Mode.Read)
                {
                    // A tag's contents shown in Reading colour stay on screen until another tag is
                    // read.
                    if (status.BackColor != Reading)
                        SetStatus(Reading, "READ ONLY: nothing is written.\r\n" + r.Message);
                }
                else if (SelectedMode == Mode.Scan)
                {
                    // While waiting for a scan, keep the last result on screen:
                    // the success line is what tells a stock keeper it worked.
                    if (engine.Pending == null && status.BackColor != Bad && status.BackColor != Warn)
                        SetStatus(ScanOverwrites ? Overwriting : Neutral,
                            ScanOverwrites
                                ? "OVERWRITE: a sticker that already holds an address is rewritten.\r\n" + r.Message
                                : r.Message);
                    // Runs even when the status is kept, because the box may have lost focus to a
                    // dialog or another control.
                    address.Focus();   // each scan starts from an empty box
                }
                else if (status.BackColor != Bad && status.BackColor != Warn)
                    SetStatus(Neutral, r.Message);
                return;

            case Outcome.Read:
                SetStatus(Reading, r.Message);
                break;

            case Outcome.Blanked:
                SetStatus(Good, "✔ " + r.Message + "\r\n\r\nLift it off. Next sticker.");
                break;

            case Outcome.Written:
            case Outcome.Rewritten:
                // Both first writes and rewrites count toward the total shown beside the status.
                written++;
                UpdateCount();
                // Uses the URL the report carries, so the "written earlier" note follows what was
                // actually written.
                if (SelectedMode == Mode.Scan) scannedDone.Add(r.Url);
                SetStatus(Good, "✔ " + r.Message + (SelectedMode == Mode.Scan
                    ? "\r\n\r\nLift it off. Scan the next pass." : "\r\n\r\nLift it off. Next sticker."));
                break;

            case Outcome.Shown:
                SetStatus(Warn, r.Message);
                break;

            case Outcome.Failed:
                SetStatus(Bad, "✖ " + r.Message);
                break;

            case Outcome.Stopped:
                running = false;
                // Puts back what was in the box before scanning, since scanning replaced it with
                // an empty box.
                if (SelectedMode == Mode.Scan) address.Text = beforeScan;
                address.Enabled = true;
                modeBox.Enabled = true;
                start.Enabled = true;
                start.Text = "Start";
                // Only the exact message "Stopped." counts as a normal stop; any other text is
                // shown in red as the reason the session ended.
                SetStatus(r.Message == "Stopped." ? Neutral : Bad,
                    r.Message == "Stopped." ? "Stopped. Press Start to carry on." : r.Message);
                break;
        }

        // Everything tapped, newest first, so a long shift is still auditable.
        string line = DateTime.Now.ToString("HH:mm:ss") + "  " + r.Message.Replace("\r\n", "  ");
        history.Items.Insert(0, line);
        // Capped at 500 lines, scan lines included. The oldest are at the bottom and are dropped.
        while (history.Items.Count > 500) history.Items.RemoveAt(history.Items.Count - 1);

        // Stopped reports are not logged; Log also drops any outcome outside its own list.
        if (r.Outcome != Outcome.Stopped) Log(r);
    }

    void SetStatus(Color colour, string text)
    {
        statusPanel.BackColor = colour;
        status.BackColor = colour;
        count.BackColor = colour;
        // Dark ink on the three light backgrounds and white on Good, Bad and Overwriting.
        Color ink = colour == Neutral || colour == Warn || colour == Reading ? Color.FromArgb(20, 20, 20) : Color.White;
        status.ForeColor = ink;
        count.ForeColor = ink;
        status.Text = text;
    }

    void UpdateCount()
    {
        // Two lines, such as "12" over "written", in the right-docked count label.
        count.Text = written + "\r\nwritten";
    }

    void ShowExample()
    {
        if (SelectedMode == Mode.Scan)
        {
            example.Text = ScanOverwrites
                ? "Scan and overwrite: press Start, scan the QR code on a pass, then lay its NFC sticker on the reader. Whatever the sticker holds is replaced. Only gartetor.com pass addresses are taken."
                : "Scan mode: press Start, scan the QR code on a pass, then lay its blank NFC sticker on the reader. Only gartetor.com pass addresses are taken.";
            return;
        }
        // Normalised the same way as in StartWriting, so a lower-case {uuid} still shows a
        // per-sticker example.
        string t = Regex.Replace(address.Text.Trim(), @"\{uuid\}", "{UUID}", RegexOptions.IgnoreCase);
        example.Text = t.Contains("{UUID}")
            ? "Each sticker gets its own code, for example: " + t.Replace("{UUID}", "3f2a9c1e-…")
            : "Put {UUID} where each sticker should get its own random code. Without it, every sticker gets the same address.";
    }

    List<string> LoadAddresses()
    {
        var found = new List<string>();
        try
        {
            // The history file wins; the old single-address file is read only without it, and the
            // file next to the executable only when both gave nothing. Only IOException is caught.
            if (File.Exists(historyFile)) found.AddRange(File.ReadAllLines(historyFile));
            else if (File.Exists(oldSettingsFile)) found.Add(File.ReadAllText(oldSettingsFile));
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "address.txt");
            if (found.Count == 0 && File.Exists(beside)) found.Add(File.ReadAllText(beside));
        }
        catch (IOException) { }
        // Blank lines are dropped, repeats keep their first (newest) position, and the list is cut
        // to ten.
        return found.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().Take(10).ToList();
    }

    void FillList(List<string> past)
    {
        address.Items.Clear();
        address.Items.AddRange(past.ToArray());
        // The default template is always offered, last, unless it is already in the saved list.
        if (past.Contains(DiyAddress) == false) address.Items.Add(DiyAddress);
    }

    void SaveAddress(string text)
    {
        var past = LoadAddresses();
        // Move to front: saving B over [A, B, C] gives [B, A, C]; a new D over ten entries pushes
        // out the oldest.
        past.Remove(text);
        past.Insert(0, text);
        Directory.CreateDirectory(settingsDir);
        File.WriteAllLines(historyFile, past.Take(10).ToArray());
    }

    // A permanent record in the documents folder. No internet, no account, no computer
    // id; says what was done, to which sticker and to which address.
    void Log(Report r)
    {
        // Only outcomes that describe something done to a tag are logged.
        if (r.Outcome != Outcome.Written && r.Outcome != Outcome.Rewritten
            && r.Outcome != Outcome.Shown && r.Outcome != Outcome.Read
            && r.Outcome != Outcome.Blanked && r.Outcome != Outcome.Failed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            // The header row is written only when the file does not exist yet, so appends never
            // repeat it.
            if (File.Exists(logFile) == false)
                File.AppendAllText(logFile, "when,result,tag_id,address,previous,message\r\n");
            // The tag id goes in unquoted; the address, previous content and message go through
            // Csv because they may contain commas or quotes.
            string row = string.Join(",",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                r.Outcome.ToString().ToLowerInvariant(),
                r.TagUid,
                Csv(r.Url),
                Csv(r.Previous),
                Csv(r.Message.Replace("\r\n", " "))) + "\r\n";
            File.AppendAllText(logFile, row);
        }
        catch (IOException) { }
    }

    void LogScan(string result, string address, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            if (File.Exists(logFile) == false)
                File.AppendAllText(logFile, "when,result,tag_id,address,previous,message\r\n");
            // Scan rows share the tag-write columns, with an empty tag id and previous value, so
            // one CSV holds both kinds of row.
            File.AppendAllText(logFile, string.Join(",",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), result, "", Csv(address), Csv(""), Csv(message)) + "\r\n");
        }
        catch (IOException) { }
        // Added straight to the on-screen history; trimming to 500 happens on the next OnReport.
        history.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + message + ": " + address);
    }

    /// <summary>
    /// Always quotes and doubles embedded quotes, so a"b becomes "a""b" and null becomes "".
    /// </summary>
    static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
}
