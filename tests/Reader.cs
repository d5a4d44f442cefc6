using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

// NFC_READER, the settings and the log are the whole process's, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A reader folder of the test's own for the winscard stand-in, and the sticker on it.</summary>
class Reader : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "nfc-reader-" + Guid.NewGuid().ToString("N"));
    string Sticker => Path.Combine(Folder, "sticker");
    string Lifted => Path.Combine(Folder, "lifted");

    public Reader(bool plugged = true)
    {
        if (plugged) Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("NFC_READER", Folder);
    }

    /// <summary>A blank NTAG213, or a chip of another data size: an id, the capability container
    /// and an empty NDEF message.</summary>
    public static byte[] Blank(byte size = 0x12)
    {
        var memory = new byte[16 + size * 8 + 20];
        new byte[] { 0x04, 0x12, 0x34, 0x00, 0x56, 0x78, 0x9A, 0xBC }.CopyTo(memory, 0);
        new byte[] { 0xE1, 0x10, size, 0x00, 0x03, 0x00, 0xFE, 0x00 }.CopyTo(memory, 12);
        return memory;
    }

    public static byte[] Holding(string url)
    {
        var memory = Blank();
        NfcEngine.BuildNdef(url).CopyTo(memory, 16);
        return memory;
    }

    // Written aside first, then renamed, so the reader never sees half a sticker.
    public void Lay(byte[] memory)
    {
        File.WriteAllBytes(Lifted, memory);
        File.Move(Lifted, Sticker);
    }

    /// <summary>Lifts the sticker and lays it, or another one, on again after the given seconds.</summary>
    public void Relay(double seconds, byte[] another = null)
    {
        File.Move(Sticker, Lifted);
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        if (another != null) File.WriteAllBytes(Lifted, another);
        File.Move(Lifted, Sticker);
    }

    public byte[] Memory => File.ReadAllBytes(Sticker);

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

/// <summary>The engine on a worker thread, as MainForm.Begin runs it.</summary>
class EngineRun : IDisposable
{
    readonly BlockingCollection<Report> reports = new BlockingCollection<Report>();
    readonly Thread worker;
    public readonly NfcEngine Engine;

    public EngineRun(string template, Mode mode)
    {
        Engine = new NfcEngine(reports.Add);
        worker = new Thread(() => Engine.Run(template, mode)) { IsBackground = true };
        worker.Start();
    }

    /// <summary>The next report that is more than a reader line or a prompt.</summary>
    public Report Next()
    {
        Report r;
        do Assert.True(reports.TryTake(out r, 10000), "The engine reported nothing.");
        while (r.Outcome == Outcome.Info || r.Outcome == Outcome.Ready);
        return r;
    }

    public void Dispose()
    {
        Engine.Stop();
        worker.Join(5000);
    }
}
