using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Selrivio.Core;

/// <summary>
/// Headless self-test for the session log: exercises fps dedupe, 5MB rotation and the gzip tail
/// without starting the GUI. Prints PASS/FAIL lines and ALL PASS/SOME FAILED;
/// returns true when everything passed.
/// </summary>
public static class AppLogSelfTest
{
    public static bool Run()
    {
        bool ok = true;
        void Check(string what, bool cond) { Console.WriteLine((cond ? "PASS" : "FAIL") + ": " + what); ok &= cond; }

        // A missing or unreadable file counts as 0 bytes, so the size differences below still
        // compute.
        long BytesOf(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }

        // 1) fps dedupe: 20 identical fps lines add about one line on disk,
        //    then one CHANGED line adds another.
        long sizeBefore = BytesOf(AppLog.FilePath);
        for (int i = 0; i < 20; i++)
            AppLog.Write("fps capture=30 shown=30 present=30 depth=30");
        long sizeAfterRepeats = BytesOf(AppLog.FilePath);
        AppLog.Write("fps capture=31 shown=30 present=30 depth=30");
        long sizeAfterChange = BytesOf(AppLog.FilePath);
        // "HH:mm:ss.fff" is as long as a formatted time, so this is the expected length of one
        // written fps line with CRLF.
        int line = "HH:mm:ss.fff fps capture=30 shown=30 present=30 depth=30\r\n".Length;
        // Two bytes of slack over one line; zero growth would mean nothing reached disk.
        Check($"fps dedupe (20 same → {sizeAfterRepeats - sizeBefore} bytes ≈ 1 line of {line})", (sizeAfterRepeats - sizeBefore) <= line + 2 && (sizeAfterRepeats - sizeBefore) > 0);
        Check("fps changed line written", sizeAfterChange > sizeAfterRepeats);

        // 2) rotation at 5MB: write enough unique lines so at least one rename fires;
        //    live < 5MB, rotated file > 5MB, and the marker is the first line of the fresh live file.
        string pad = new string('x', 200);
        // About 219 characters per line times 30000 is roughly 6.5 MB, above the 5,242,880-byte
        // limit.
        for (int i = 0; i < 30000; i++)
            AppLog.Write($"logtest line {i} {pad}");
        long live = BytesOf(AppLog.FilePath), sub = BytesOf(AppLog.RotatedPath);
        Check($"rotation happened (live {live} B, sub {sub} B)", sub > 5242880 && live < 5242880);
        string firstLine = "";
        // FileShare.ReadWrite keeps this open from conflicting with a writer that still holds the
        // file.
        try { using var sr = new StreamReader(new FileStream(AppLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); firstLine = sr.ReadLine() ?? ""; }
        catch { }
        Check("rotation marker is the fresh file's first line (" + firstLine + ")", firstLine.Contains("(log rotated"));

        // 3) gzip tail: magic + decode with GZipStream,
        //    and the tail ends with the last line actually written.
        byte[]? gz = AppLog.GzippedTail(256 * 1024);
        Check("gzip tail present", gz != null && gz.Length > 0);
        if (gz != null)
        {
            Check("gzip magic 1f 8b", gz[0] == 0x1f && gz[1] == 0x8b);
            using var ms = new MemoryStream(gz);
            using var gs = new GZipStream(ms, CompressionMode.Decompress);
            using var outMs = new MemoryStream();
            gs.CopyTo(outMs);
            string txt = Encoding.UTF8.GetString(outMs.ToArray());
            Check($"gunzip ok ({gz.Length} → {outMs.Length} B, ≤ 262144)", outMs.Length > 0 && outMs.Length <= 256 * 1024);
            // TrimEnd drops the trailing line break before comparing.
            Check("tail ends with the last written line", txt.TrimEnd().EndsWith("logtest line 29999 " + pad));
        }

        AppLog.Write("logtest: " + (ok ? "PASS" : "FAIL"));
        Console.WriteLine(ok ? "ALL PASS" : "SOME FAILED");
        return ok;
    }
}
