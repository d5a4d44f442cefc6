/*
 * Drives a PC/SC reader in a loop: it waits for a sticker, connects to it exclusively, runs the
 * action for the chosen mode, then waits for the sticker to be lifted before starting over. Every
 * action begins with Inspect, which reads the id, the capability bytes and just enough of the user
 * area to hold the NDEF TLV. NdefUrl decodes those bytes into an address or a description, and
 * BuildNdef with WriteUrl encodes and writes a new one. All results reach the caller as whole
 * Report objects through the constructor's callback. Pending and ScanOverwrite may be set from
 * outside while Run loops, and Stop ends the loop the next time the flag is checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public enum Outcome { Info, Ready, Written, Rewritten, Read, Blanked, Shown, Failed, Stopped }

/// <summary>Something the engine wants shown. Built whole, so it arrives whole.</summary>
public class Report
{
    public Outcome Outcome;
    public string Message;
    /// <summary>
    /// These default to empty strings, so a receiver can use them without null checks when a report
    /// leaves them unset.
    /// </summary>
    public string TagUid = "";
    public string Url = "";
    public string Previous = "";
}

/// <summary>
/// Reads and writes NTAG stickers through the PC/SC reader.
///
/// A page is read and written with the ACR122's own commands, FF B0 and FF D6.
///
/// What a sticker holds is checked at each layer:
/// Capability Container byte: E1 = NDEF;
/// TLV type 03 = the NDEF message;
/// a record type "U" = URI, the address with its http:// or https:// prefix taken off.
/// </summary>
public class NfcEngine
{
    const int Present = SCARD_STATE_PRESENT;
    const int Changed = SCARD_STATE_CHANGED;
    /// <summary>
    /// Return codes from winscard. Timeout is the normal result of the 500 ms status poll and is
    /// not treated as an error.
    /// </summary>
    const int Timeout = unchecked((int)0x8010000A);
    const int NoReaders = unchecked((int)0x8010002E);
    const int SharingViolation = unchecked((int)0x8010000B);
    const int Exclusive = SCARD_SHARE_EXCLUSIVE;

    static readonly string[] UriPrefixes =
    {
        "", "http://www.", "https://www.", "http://", "https://",
    };

    /// <summary>
    /// Owned by Run: it is opened at the start of Run and released and zeroed in Run's finally
    /// block.
    /// </summary>
    IntPtr ctx;
    string reader;
    readonly Action<Report> report;
    /// <summary>
    /// Set by Stop and read by Run and WaitFor; volatile so a change made on another thread is seen
    /// by the loop.
    /// </summary>
    volatile bool stopping;
    /// <summary>In scan mode: the address, or null while no QR code has been scanned yet.</summary>
    public volatile string Pending;
    /// <summary>In scan mode: a sticker that is already written is overwritten.</summary>
    public volatile bool ScanOverwrite;
    /// <summary>
    /// Id of the written sticker last shown in Auto mode. A second placement of the same id soon
    /// after its lift rewrites it.
    /// </summary>
    string shownUid;
    /// <summary>
    /// Set each time a sticker is lifted. WriteOne uses it to time the lift-and-replace gesture.
    /// </summary>
    DateTime liftedAt;
    /// <summary>
    /// Restarted at each placement, so the seconds shown in a report cover the connect and every
    /// command that followed.
    /// </summary>
    readonly Stopwatch clock = new Stopwatch();

    public NfcEngine(Action<Report> report) { this.report = report; }

    public void Stop() { stopping = true; }

    /// <summary>
    /// Blocks until Stop is called or a reader error occurs. Every ending, fatal ones included,
    /// arrives as a Stopped report.
    /// </summary>
    public void Run(string urlTemplate, Mode mode)
    {
        // Cleared so that an engine stopped earlier can Run again.
        stopping = false;
        try
        {
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx),
                  "open Windows' smart card service");

            // Two calls are needed: the first, with a null buffer, returns the length in
            // characters, and the second fills the buffer.
            int len = 0;
            int rc = SCardListReadersW(ctx, null, null, ref len);
            if (rc == NoReaders) throw new Exception("No NFC reader found. Plug it in, then press Start.");
            Check(rc, "find a reader");
            var buf = new char[len];
            Check(SCardListReadersW(ctx, null, buf, ref len), "list readers");

            // The buffer holds the names separated by NUL characters. RemoveEmptyEntries drops the
            // empty entries that the trailing NULs would leave.
            var names = new string(buf).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            // A reader with "ACR122" in its name is preferred; otherwise the first one is used.
            // The result is null only when the list is empty.
            reader = Array.Find(names, r => r.IndexOf("ACR122", StringComparison.OrdinalIgnoreCase) >= 0)
                  ?? Array.Find(names, _ => true);
            if (reader == null) throw new Exception("No NFC reader found. Plug it in, then press Start.");
            Say(Outcome.Info, "Reader: " + reader);

            while (!stopping)
            {
                Say(Outcome.Ready, mode == Mode.Scan
                    ? "Scan the QR code on a pass, then lay its NFC sticker on the reader."
                    : "Lay a sticker on the reader.");
                // WaitFor returns false only when stopping is set, so break means Stop was called.
                if (!WaitFor(true)) break;
                clock.Restart();

                IntPtr card = IntPtr.Zero;
                try
                {
                    // Exclusive sharing keeps other programs from sending commands between pages
                    // of a write. A sharing violation gets its own message.
                    int rc2 = SCardConnectW(ctx, reader, Exclusive, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out card, out int active);
                    if (rc2 == SharingViolation)
                        throw new TagError("Another program is using the reader, so nothing was written. Close it, then lay the sticker on again.");
                    Check(rc2, "connect to the sticker");

                    // Auto and Overwrite both go to WriteOne, which checks the mode itself.
                    if (mode == Mode.Read) ReadOne(card);
                    else if (mode == Mode.Blank) BlankOne(card);
                    else if (mode == Mode.Scan) ScanOne(card);
                    else WriteOne(card, urlTemplate, mode);
                }
                catch (Exception e) { Fail(e.Message); }
                finally { if (card != IntPtr.Zero) SCardDisconnect(card, SCARD_LEAVE_CARD); }

                // The loop waits for the lift even after a failure, so the same sticker is not
                // processed again at once.
                if (!WaitFor(false)) break;
                liftedAt = DateTime.UtcNow;
            }
            Say(Outcome.Stopped, "Stopped.");
        }
        catch (Exception e) { report(new Report { Outcome = Outcome.Stopped, Message = e.Message }); }
        finally
        {
            if (ctx != IntPtr.Zero) SCardReleaseContext(ctx);
            ctx = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Polls the reader in 500 ms steps until presence matches the wanted value. The first call
    /// uses UNAWARE, so it returns at once with the current state. After that, EventState is fed
    /// back with CHANGED cleared, so the next call blocks until something differs or the timeout
    /// passes.
    /// </summary>
    bool WaitFor(bool present)
    {
        // The 36-byte Atr matches the SizeConst in ReaderState's marshalling.
        var states = new[] { new ReaderState { Reader = reader, CurrentState = SCARD_STATE_UNAWARE, Atr = new byte[36] } };
        while (!stopping)
        {
            int rc = SCardGetStatusChangeW(ctx, 500, states, 1);
            // Any code other than success or timeout throws, and that ends Run.
            if (rc != 0 && rc != Timeout) Check(rc, "watch the reader (was it unplugged?)");
            bool there = (states[0].EventState & Present) != 0;
            if (there == present) return true;
            states[0].CurrentState = states[0].EventState & ~Changed;
        }
        return false;
    }

    // ---------------------------------------------------------------- tool actions

    class TagError : Exception { public TagError(string m) : base(m) { } }
    /// <summary>
    /// DataBytes comes from the capability container. Data holds only the bytes Inspect actually
    /// read.
    /// </summary>
    class Tag { public string Uid, Type; public int DataBytes; public bool Locked; public byte[] Data; }

    /// <summary>Reads the id and page 0 onwards, then the user area 16 bytes (4 pages)
    /// at a time, stopping as soon as the NDEF message is complete.
    /// READ BINARY on the ACR122 returns 16 bytes.</summary>
    Tag Inspect(IntPtr card)
    {
        // The get-data command to the reader; its reply, as hex, identifies the sticker from one
        // placement to the next.
        var t = new Tag { Uid = Hex(Apdu(card, new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 }, "read the sticker's id")) };
        // A read at page 0 returns pages 0 to 3. The capability container is page 3, which is
        // bytes 12 to 15.
        var head = Read4(card, 0);
        if (head[12] != 0xE1) throw new TagError("This sticker isn't formatted for NFC addresses (NDEF). Not written: formatting is permanent.");
        // Byte 14 gives the data area in units of 8 bytes: 0x12 is 18, so 144 bytes.
        t.DataBytes = head[14] * 8;
        t.Type = head[14] == 0x12 ? "NTAG213" : head[14] == 0x3E ? "NTAG215" : head[14] == 0x6D ? "NTAG216" : "an unknown chip (" + t.DataBytes + " bytes)";
        // A nonzero byte 10 or 11 (page 2) or 15 (the capability container's last byte) counts as
        // locked, and then blanking and writing are refused.
        t.Locked = head[10] != 0 || head[11] != 0 || head[15] != 0;
        var data = new List<byte>();
        // The loop reads from page 4 in steps of 4 pages and never goes past page 67. For 144
        // bytes the limit is 4 + 36 = 40, so at most nine reads, at pages 4, 8 … 36.
        for (int p = 4; p < 4 + t.DataBytes / 4 && p < 68; p += 4)
        {
            data.AddRange(Read4(card, p));
            if (!NeedsMore(data)) break;
        }
        t.Data = data.ToArray();
        return t;
    }

    /// <summary>
    /// Returns true while the bytes read so far could still end inside a TLV. 00 is padding and FE
    /// ends the walk. Other TLVs that fit are skipped. The walk stops at the first 03 TLV that fits
    /// completely.
    /// </summary>
    static bool NeedsMore(List<byte> data)
    {
        // If the first 16 bytes are all zero, the sticker is taken as blank and no more is read.
        if (Array.TrueForAll(data.GetRange(0, Math.Min(16, data.Count)).ToArray(), b => b == 0)) return false;
        int i = 0;
        while (i < data.Count)
        {
            byte t = data[i];
            if (t == 0) { i++; continue; }
            if (t == 0xFE) return false;
            if (i + 1 >= data.Count) return true;
            int len = data[i + 1], p = i + 2;
            // This is the three-byte length form: 03 FF 01 2C gives a length of 300, with the
            // value starting at i + 4.
            if (len == 0xFF) { if (i + 3 >= data.Count) return true; len = (data[i + 2] << 8) | data[i + 3]; p = i + 4; }
            if (p + len > data.Count) return true;
            if (t == 0x03) return false;
            i = p + len;
        }
        return true;
    }

    void ReadOne(IntPtr card)
    {
        var t = Inspect(card);
        // Previous gets the address, or the description when there is no address.
        var url = NdefUrl(t.Data, out var content);
        report(new Report { Outcome = Outcome.Read, TagUid = t.Uid, Previous = url ?? content,
            Message = (url != null ? url : (content == "blank" ? "Blank" : "Holds " + content)) + "\r\n" + t.Type + (t.Locked ? ", locked" : "") });
        Beep(1200, 80);
    }

    /// <summary>Erases a sticker: an empty NDEF message, then every data page that
    /// isn't already zero.</summary>
    void BlankOne(IntPtr card)
    {
        var t = Inspect(card);
        if (t.Locked) throw new TagError("This sticker is locked: it can't be blanked.");
        // An empty NDEF TLV followed by the terminator. NdefUrl reports this layout as "blank".
        byte[] already = { 0x03, 0x00, 0xFE, 0x00 };
        // Data holds only what Inspect read. For an already-blank sticker that is the first 16
        // bytes, so only those are compared.
        if (Take(t.Data, 4).SequenceEqual(already) && Skip(t.Data, 4).All(b => b == 0))
        {
            report(new Report { Outcome = Outcome.Blanked, TagUid = t.Uid, Message = "Already blank (" + t.Type + ")" });
            Beep(1800, 120);
            return;
        }
        // The length goes first: a write that stops part-way through otherwise leaves
        // what the sticker held. If a later write fails, the tag is partly erased: lay it on again.
        var was = NdefUrl(t.Data, out var raw) ?? raw;
        WritePage(card, 4, already);
        // Only pages inside Data are zeroed, and only those with a nonzero byte. With 48 bytes
        // read, that covers pages 5 to 15.
        for (int p = 5; p < 4 + t.Data.Length / 4; p++)
            if (Array.Exists(Take(Skip(t.Data, (p - 4) * 4), 4), b => b != 0))
                WritePage(card, p, new byte[4]);
        // Only page 4 is checked, because it alone decides whether a reader sees a message.
        if (!Take(Read4(card, 4), 4).SequenceEqual(already))
            throw new TagError("It didn't read back as blank. Lay it on again.");
        report(new Report { Outcome = Outcome.Blanked, TagUid = t.Uid, Previous = was,
            Message = "Blanked (" + t.Type + ", " + (clock.ElapsedMilliseconds / 1000.0).ToString("0.0") + " s)\r\nIt held " + was });
        Beep(1800, 120);
    }

    void WriteOne(IntPtr card, string urlTemplate, Mode mode)
    {
        var t = Inspect(card);
        if (t.Locked) throw new TagError("This sticker is locked: it can't be written.");
        var url = NdefUrl(t.Data, out var content);

        // A sticker that already holds something is shown rather than rewritten. Lifting it
        // off and laying it on again shortly after rewrites it.
        var holds = url ?? content;
        // Only Auto mode holds back. Overwrite writes over any content.
        if (content != "blank" && mode == Mode.Auto)
        {
            double away = (DateTime.UtcNow - liftedAt).TotalSeconds;
            // A rewrite happens only for the same id lifted between 0.3 and 30 seconds earlier. A
            // quicker return, such as a bounce after 0.1 s, a later one, or a different sticker is
            // shown again and becomes the new shownUid.
            if (shownUid != t.Uid || away < 0.3 || away > 30.0)
            {
                shownUid = t.Uid;
                report(new Report { Outcome = Outcome.Shown, TagUid = t.Uid, Previous = holds,
                    Message = "Already written: " + holds + "\r\nLift it off and lay it on again to rewrite it." });
                Beep(800, 120, 800, 120);
                return;
            }
        }
        // Cleared so that after this write the next placement of the sticker is shown, not
        // rewritten.
        shownUid = null;

        // string.Replace puts the same new GUID in place of every {UUID} in the template.
        WriteUrl(card, t, content, holds, urlTemplate.Replace("{UUID}", Guid.NewGuid().ToString()));
    }

    /// <summary>Writes the address scanned from a pass's QR code onto the sticker.</summary>
    void ScanOne(IntPtr card)
    {
        var t = Inspect(card);
        if (t.Locked) throw new TagError("This sticker is locked: it can't be written.");
        // Read once, so a scan that arrives during the write does not change the address part-way
        // through.
        var address = Pending;
        if (address == null)
        {
            report(new Report { Outcome = Outcome.Shown, TagUid = t.Uid,
                Message = "Scan the pass's QR code first.\r\nLift this sticker off, scan, then lay it on again." });
            Beep(800, 120, 800, 120);
            return;
        }
        var held = NdefUrl(t.Data, out var was);
        // Already the address just scanned: shown rather than rewritten.
        if (held != null && string.Equals(held, address, StringComparison.OrdinalIgnoreCase))
        {
            // The scanned address is used up, so the next sticker needs a fresh scan. A pass scanned
            // since then stays pending.
            Interlocked.CompareExchange(ref Pending, null, address);
            report(new Report { Outcome = Outcome.Written, TagUid = t.Uid, Url = address,
                Message = "Already holds this address (" + t.Type + ")\r\n" + address });
            Beep(1800, 120);
            return;
        }
        // Writing goes ahead only on a blank sticker, or when ScanOverwrite allows replacing
        // content.
        if (was != "blank" && !ScanOverwrite)
            throw new TagError("This sticker already holds " + (held ?? was) + ".\r\nNothing was written. Use a blank sticker, or choose \"Scan a QR code, overwrite NFC\".");

        WriteUrl(card, t, was, held ?? was, address);
    }

    /// <summary>Fills the data area, then the length that says it is there, and reads it back.</summary>
    void WriteUrl(IntPtr card, Tag t, string content, string holds, string url)
    {
        var bytes = BuildNdef(url);
        // DataBytes comes from the capability container, so an address too long for the chip is
        // refused before any page is touched.
        if (bytes.Length > t.DataBytes)
            throw new TagError("This sticker (" + t.Type + ") is too small for the address.");
        try
        {
            // A sticker that is already written gets an empty length first, so its old
            // message is never read together with parts of the new one.
            if (content != "blank") WritePage(card, 4, new byte[] { 0x03, 0x00, 0xFE, 0x00 });
            // Pages 5 onward are written first, and page 4, which holds the TLV's type and length,
            // is written last. For 12 bytes the order is page 5, page 6, then page 4.
            for (int p = 4; p < bytes.Length; p += 4)
                WritePage(card, 4 + p / 4, Take(Skip(bytes, p), 4));
            WritePage(card, 4, Take(bytes, 4));
        }
        catch (TagError e) { throw new TagError(e.Message + " It is left blank: lay it on again."); }
        var check = new List<byte>();
        // Reads back in 16-byte steps from page 4 until at least as many bytes as were written
        // have arrived.
        for (int p = 4; check.Count < bytes.Length; p += 4) check.AddRange(Read4(card, p));
        if (!Take(check, bytes.Length).SequenceEqual(bytes))
            throw new TagError("It didn't read back what was written. Lay it on again.");

        bool replaced = content != "blank";
        // Only the address written is used up; a pass scanned while writing stays pending.
        Interlocked.CompareExchange(ref Pending, null, url);
        report(new Report { Outcome = replaced ? Outcome.Rewritten : Outcome.Written, TagUid = t.Uid, Url = url, Previous = replaced ? holds : "",
            Message = (replaced ? "Rewritten (" : "Written (") + t.Type + ", " + (clock.ElapsedMilliseconds / 1000.0).ToString("0.0") + " s)\r\n" + url });
        Beep(1800, 120);
    }

    /// <summary>The NDEF TLV holding one URI record, padded to whole pages.</summary>
    public static byte[] BuildNdef(string url)
    {
        // No matching prefix leaves code 0 and the whole address as the body.
        byte prefix = 0;
        string body = url;
        for (byte i = 4; i >= 1; i--)
            if (url.StartsWith(UriPrefixes[i], StringComparison.Ordinal)) { prefix = i; body = url.Substring(UriPrefixes[i].Length); break; }

        var rec = new List<byte> { prefix };
        rec.AddRange(Encoding.UTF8.GetBytes(body));
        // At most 250 bytes keeps the record's payload length and the TLV length in one byte each:
        // 4 + 250 = 254, below the FF that marks the long form.
        if (rec.Count > 250) throw new TagError("The address is too long.");

        // D1 marks a single short well-known record; it is followed by the type length 1, the
        // payload length and the type 'U'.
        var msg = new List<byte> { 0xD1, 0x01, (byte)rec.Count, (byte)'U' };
        msg.AddRange(rec);
        var tlv = new List<byte> { 0x03, (byte)msg.Count };
        tlv.AddRange(msg);
        tlv.Add(0xFE);
        while (tlv.Count % 4 != 0) tlv.Add(0x00);
        return tlv.ToArray();
    }

    static string NdefUrl(byte[] data, out string content)
    {
        int i = 0;
        while (i < data.Length)
        {
            byte t = data[i];
            if (t == 0x00) { i++; continue; }
            // The walk ends at the terminator, or when there is no room left for a length byte.
            if (t == 0xFE || i + 1 >= data.Length) break;
            int len = data[i + 1], p = i + 2;
            if (len == 0xFF) { len = (data[i + 2] << 8) | data[i + 3]; p = i + 4; }
            // TLVs that are not NDEF are skipped over by their length.
            if (t != 0x03) { i = p + len; continue; }

            // An NDEF TLV of length 0 is the empty message that BlankOne and WriteUrl write.
            if (len == 0) { content = "blank"; return null; }
            // Accepts only a record with type length 1, type 'U' and the short-record flag 0x10.
            // Byte p is the header, p+1 the type length, p+2 the payload length and p+3 the type.
            if (p + 4 <= data.Length && data[p + 1] == 0x01 && data[p + 3] == (byte)'U'
                && (data[p] & 0x10) != 0)
            {
                int plen = data[p + 2];
                if (p + 4 + plen <= data.Length)
                {
                    byte pre = data[p + 4];
                    content = "a URL";
                    // Codes beyond the table give no prefix. The decoded payload leaves out the
                    // code byte, hence plen - 1.
                    return (pre < UriPrefixes.Length ? UriPrefixes[pre] : "") + Encoding.UTF8.GetString(data, p + 5, plen - 1);
                }
            }
            content = "something other than one address";
            return null;
        }
        // No NDEF TLV was found, so the sticker is "blank" only if its first 16 bytes are zero.
        content = Array.TrueForAll(Take(data, 16), b => b == 0) ? "blank" : "something other than one address";
        return null;
    }

    // ---------------------------------------------------------------- low-level

    void WritePage(IntPtr card, int page, byte[] four) =>
        Apdu(card, new byte[] { 0xFF, 0xD6, 0x00, (byte)page, 0x04, four[0], four[1], four[2], four[3] }, "write page " + page);

    byte[] Read4(IntPtr card, int page)
    {
        // The command asks for 16 bytes starting at the page. Fewer than 16 counts as a failed
        // read.
        var resp = Apdu(card, new byte[] { 0xFF, 0xB0, 0x00, (byte)page, 0x10 }, "read page " + page);
        if (resp.Length < 16) throw new TagError("Short read at page " + page + ". Hold the sticker still and lay it on again.");
        return resp;
    }

    /// <summary>Sends one command and returns its data without the 90 00 status.
    /// A failed command is tried up to three times, 80 ms apart.</summary>
    static byte[] Apdu(IntPtr card, byte[] cmd, string what)
    {
        // Success returns at once. After a third failure, the error is thrown.
        for (int attempt = 1; ; attempt++)
        {
            var pci = new IoRequest { Protocol = SCARD_PROTOCOL_T1, PciLength = 8 };
            // Room for 256 data bytes plus the two status bytes.
            var resp = new byte[258];
            int len = resp.Length;
            int rc = SCardTransmit(card, ref pci, cmd, cmd.Length, IntPtr.Zero, resp, ref len);
            // A command counts as done only when the transmit succeeded and the reply ends with 90
            // 00.
            if (rc == 0 && len >= 2 && resp[len - 2] == 0x90 && resp[len - 1] == 0x00)
                return Take(resp, len - 2);
            if (attempt >= 3)
            {
                // A transport error shows the winscard code; otherwise the reader's reply is shown
                // as hex.
                if (rc != 0) throw new TagError("Couldn't " + what + " (0x" + rc.ToString("X8") + "). Hold the sticker still and lay it on again.");
                throw new TagError("Couldn't " + what + " (reader said " + Hex(Take(resp, len)) + "). If this sticker fails every time, it isn't an NTAG chip.");
            }
            Thread.Sleep(80);
        }
    }

    void Say(Outcome o, string message) => report(new Report { Outcome = o, Message = message });

    /// <summary>
    /// The low, long tone sets failures apart from the shorter success beeps.
    /// </summary>
    void Fail(string message)
    {
        report(new Report { Outcome = Outcome.Failed, Message = message });
        Beep(300, 400);
    }

    /// <summary>
    /// Notes are pairs of frequency and duration: (800, 120, 800, 120) plays two short tones. They
    /// play on the thread pool, so the reader loop does not wait for them.
    /// </summary>
    static void Beep(params int[] notes) =>
        ThreadPool.QueueUserWorkItem(_ => { for (int i = 0; i + 1 < notes.Length; i += 2) Console.Beep(notes[i], notes[i + 1]); });

    /// <summary>
    /// Used for context-level calls; the plain Exception it throws ends Run, whereas TagError from
    /// a single sticker is reported and the loop goes on.
    /// </summary>
    static void Check(int rc, string what) { if (rc != 0) throw new Exception("Couldn't " + what + " (0x" + rc.ToString("X8") + ")."); }
    /// <summary>
    /// Turns "01-A2" into "01A2".
    /// </summary>
    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

    // ---------------------------------------------------------------------- winscard

    const uint SCARD_SCOPE_USER = 2;
    const int SCARD_SHARE_EXCLUSIVE = 1;
    const int SCARD_PROTOCOL_T0 = 1, SCARD_PROTOCOL_T1 = 2;
    const int SCARD_LEAVE_CARD = 0;
    const int SCARD_STATE_UNAWARE = 0x0000, SCARD_STATE_CHANGED = 0x0002, SCARD_STATE_PRESENT = 0x0020;

    [DllImport("winscard.dll")] static extern int SCardEstablishContext(uint scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
    [DllImport("winscard.dll")] static extern int SCardReleaseContext(IntPtr ctx);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardListReadersW(IntPtr ctx, string groups, [Out] char[] readers, ref int len);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardGetStatusChangeW(IntPtr ctx, int timeout, [In, Out] ReaderState[] states, int count);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] static extern int SCardConnectW(IntPtr ctx, string reader, int share, int protocols, out IntPtr card, out int active);
    [DllImport("winscard.dll")] static extern int SCardDisconnect(IntPtr card, int disposition);
    [DllImport("winscard.dll")] static extern int SCardTransmit(IntPtr card, ref IoRequest send, byte[] sendBuf, int sendLen, IntPtr recvPci, byte[] recv, ref int recvLen);

    [StructLayout(LayoutKind.Sequential)]
    struct IoRequest { public uint Protocol; public uint PciLength; }

    /// <summary>
    /// The field order and the 36-byte Atr give the layout that SCardGetStatusChangeW fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ReaderState
    {
        public string Reader;
        public IntPtr UserData;
        public int CurrentState;
        public int EventState;
        public int AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] Atr;
    }

    /// <summary>
    /// Zero-pads when the source has fewer than n bytes, so the result is always n long.
    /// </summary>
    static byte[] Take(IEnumerable<byte> a, int n) { var r = new byte[n]; var i = 0; foreach (var b in a) { if (i >= n) break; r[i++] = b; } return r; }
    /// <summary>
    /// Yields lazily from index n; an n past the end gives an empty sequence.
    /// </summary>
    static IEnumerable<byte> Skip(byte[] a, int n) { for (; n < a.Length; n++) yield return a[n]; }
}
