/*
 * Appends timestamped lines to a log file under local application data, rotates it once it passes
 * 5 MB, and returns the newest bytes of the log, either raw or gzip-compressed. Every public
 * method takes the same lock, which guards a lazily opened writer and a running byte count. Write
 * gets the writer through OpenWriter, adds each line's size to the count, and calls Rotate once
 * the limit is crossed. Rotate replaces the older file with the active one, reopens the active
 * file and writes a marker line. Whenever a step fails, the writer is set to null so that the next
 * Write tries to open it again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Selrivio.Core;

public static class AppLog
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrivio", "logs");
    /// <summary>
    /// 5 MiB (5,242,880 bytes), compared against _bytes rather than the size on disk.
    /// </summary>
    private const long MaxBytes = 5L * 1024 * 1024;
    public static readonly string FilePath = Path.Combine(Dir, "selrivio.log");
    public static readonly string RotatedPath = Path.Combine(Dir, "selrivio.sub.log");

    private static readonly object Lock = new();
    private static StreamWriter _writer;
    /// <summary>
    /// Seeded from the file length when the file is opened and then raised by each line written, so
    /// writes by any other process are not counted.
    /// </summary>
    private static long _bytes;

    // Identical fps lines are written at most once per 5 s.
    private static string _lastFpsLine;
    private static DateTime _lastFpsWriteUtc;

    public static void Write(string message)
    {
        lock (Lock)
        {
            // Only lines starting with "fps " are deduplicated: "fps 60" at 0 s is written, the
            // same line at 3 s is dropped, and at 6 s it is written again; any different fps line
            // is written and restarts the window.
            if (message.StartsWith("fps ", StringComparison.Ordinal))
            {
                var nowUtc = DateTime.UtcNow;
                if (message == _lastFpsLine && (nowUtc - _lastFpsWriteUtc).TotalSeconds < 5)
                    return;
                _lastFpsLine = message;
                _lastFpsWriteUtc = nowUtc;
            }
            try
            {
                var writer = OpenWriter();
                if (writer == null) return;
                // Only the local time of day is stamped, with no date.
                var line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
                writer.WriteLine(line);
                // The +2 counts the "\r\n" newline; UTF-8 matches the writer's BOM-less encoding,
                // so the count tracks the file size.
                _bytes += Encoding.UTF8.GetByteCount(line) + 2;
                // The check runs after the write, so the active file can exceed MaxBytes by one
                // line before it rotates.
                if (_bytes > MaxBytes) Rotate();
            }
            catch
            {
                // Logging must never take the app down
                // (read-only profile, disk full, etc.).
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }
    }

    // Last 256 KB across the rotation boundary, read shared so open writer
    // handles don't block it.
    public static byte[] Tail(int maxBytes = 256 * 1024)
    {
        lock (Lock)
        {
            try
            {
                var cur = ReadShared(FilePath);
                // The just-rotated file holds the older part of the tail —
                // splice it in front when the active file is short.
                if (cur.Length < maxBytes)
                {
                    var old = ReadShared(RotatedPath);
                    if (old.Length > 0)
                    {
                        // With maxBytes 262,144 and cur at 100,000 bytes, up to 162,144 bytes are
                        // taken from the end of the older file.
                        var take = Math.Min(old.Length, maxBytes - cur.Length);
                        var combined = new byte[take + cur.Length];
                        Buffer.BlockCopy(old, old.Length - take, combined, 0, take);
                        Buffer.BlockCopy(cur, 0, combined, take, cur.Length);
                        cur = combined;
                    }
                }

                // Returns null when both files are missing or empty, or when any read throws.
                if (cur.Length == 0) return null;
                if (cur.Length <= maxBytes) return cur;
                var result = new byte[maxBytes];
                // Keeps only the newest maxBytes, so the first line may be cut partway through,
                // even inside a multi-byte UTF-8 character.
                Buffer.BlockCopy(cur, cur.Length - maxBytes, result, 0, maxBytes);
                return result;
            }
            catch { return null; }
        }
    }

    public static byte[] GzippedTail(int maxBytes = 256 * 1024)
    {
        var raw = Tail(maxBytes);
        if (raw == null || raw.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream();
            // The GZipStream is disposed before ToArray so the compressed footer is flushed;
            // leaveOpen keeps ms usable afterwards.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }
        catch { return null; }
    }

    private static byte[] ReadShared(string path)
    {
        if (!File.Exists(path)) return Array.Empty<byte>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    private static StreamWriter OpenWriter()
    {
        // Callers hold Lock, so the check and the assignment below cannot interleave with another
        // thread.
        if (_writer != null) return _writer;
        try
        {
            Directory.CreateDirectory(Dir);
            var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            _bytes = fs.Length;
            // UTF-8 without a byte order mark.
            _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            // A file left over size by an earlier run is rotated as soon as it is opened.
            if (_bytes > MaxBytes) Rotate();
            return _writer;
        }
        catch { return null; }
    }

    private static void Rotate()
    {
        try { _writer?.Dispose(); } catch { }
        _writer = null;
        try
        {
            // File.Move will not overwrite an existing destination, so the older rotated file is
            // deleted first.
            if (File.Exists(RotatedPath)) File.Delete(RotatedPath);
            File.Move(FilePath, RotatedPath);
        }
        catch { }
        try
        {
            var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            // After a successful move this is 0; if the move failed, it is the old length, so the
            // next write rotates again.
            _bytes = fs.Length;
            var marker = $"{DateTime.Now:HH:mm:ss.fff} (log rotated — older history in selrivio.sub.log)";
            _writer.WriteLine(marker);
            _bytes += Encoding.UTF8.GetByteCount(marker) + 2;
        }
        catch { _writer = null; }
    }
}
