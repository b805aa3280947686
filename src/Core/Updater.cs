/*
 * Downloads a release installer into a new temp folder, checks its SHA-256 against the expected
 * hex digest, then starts it with silent-install switches. Perform reports progress through
 * onPhase: Downloading with a 0–1 fraction, or -1 when the size is unknown, then Installing with
 * -1. Handled failures are logged and throw UpdaterException naming the step: "download",
 * "checksum" or "install". Once the work folder exists, it is deleted before that throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Selrivio.Core;

/// <summary>
/// The step name becomes the exception message.
/// </summary>
public sealed class UpdaterException(string step) : Exception(step);

public static class Updater
{
    public enum Phase { Downloading, Installing }

    public static async Task Perform(AppUpdatePayload update, Action<Phase, double> onPhase)
    {
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var url))
        {
            AppState.Log("update: FAILED — bad url");
            throw new UpdaterException("download");
        }

        // A new GUID-named folder per attempt keeps this download from clashing with files from
        // any other attempt.
        var work = Path.Combine(Path.GetTempPath(), $"selrivio-update-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var setupPath = Path.Combine(work, "Selrivio-Setup.exe");

        AppState.Log("update: downloading " + update.Url);
        onPhase(Phase.Downloading, 0);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 64 KiB chunks instead of being buffered in memory.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) throw new UpdaterException("download");
            var total = resp.Content.Headers.ContentLength ?? -1L;

            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(setupPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                var buf = new byte[65536];
                long got = 0;
                int n;
                var lastReport = Stopwatch.StartNew();

                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Reports at most about every 100 ms. For example, 3,000,000 of 12,000,000
                    // bytes reports 0.25.
                    if (lastReport.ElapsedMilliseconds > 100)
                    {
                        lastReport.Restart();
                        onPhase(Phase.Downloading, total > 0 ? got / (double)total : -1);
                    }
                }
            }
        }
        catch (UpdaterException)
        {
            // Rethrown unchanged after cleanup so the general catch below does not wrap it a
            // second time.
            Cleanup(work);
            throw;
        }
        catch (Exception ex)
        {
            AppState.Log("update: FAILED — download error: " + ex.Message);
            Cleanup(work);
            throw new UpdaterException("download");
        }

        // CheckSum, hex, compared case-insensitively.
        string digest;
        try
        {
            await using var fs = File.OpenRead(setupPath);
            var hash = await SHA256.HashDataAsync(fs);
            digest = Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            AppState.Log("update: FAILED — could not hash the download: " + ex.Message);
            Cleanup(work);
            throw new UpdaterException("checksum");
        }
        // The expected value is trimmed and lowercased to match the lowercase digest, so case and
        // surrounding spaces are ignored.
        var expected = update.Sha256.Trim().ToLowerInvariant();
        if (digest != expected)
        {
            // The digest is always 64 hex characters, but the expected string may be shorter, so
            // its slice is clamped.
            AppState.Log($"update: FAILED — sha256 mismatch (got {digest[..12]}…, want {expected[..Math.Min(12, expected.Length)]}…)");
            Cleanup(work);
            throw new UpdaterException("checksum");
        }
        AppState.Log("update: sha256 ok");

        onPhase(Phase.Installing, -1);
        try
        {
            // On success the work folder is left in place because the installer runs from it.
            Process.Start(new ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
                UseShellExecute = true,
                WorkingDirectory = work,
            });
            AppState.Log("update: handing off to installer — app exits");
        }
        catch (Exception ex)
        {
            AppState.Log("update: FAILED — installer launch: " + ex.Message);
            Cleanup(work);
            throw new UpdaterException("install");
        }
    }

    private static void Cleanup(string dir)
    {
        // Errors are swallowed so a failed delete cannot replace the UpdaterException the caller
        // is about to get.
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
}
