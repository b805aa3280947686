using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Selrivio.Core;

namespace Selrivio;

public partial class MainWindow : Window
{
    // ── Dev hooks ─────────────────────────────────────────────────
    //  Each hook either renders one popup or overlay to an image or runs
    //  a test, then closes the window.

    private static void SavePopupSnapshot(Window? popup, string path, string what)
    {
        // With no popup open nothing is saved, but the caller still closes the window.
        if (popup == null) return;
        // Bounds are truncated to whole pixels. At 96 DPI one unit is one pixel.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)popup.Bounds.Width, (int)popup.Bounds.Height),
            new Vector(96, 96));
        bitmap.Render(popup);
        bitmap.Save(path);
        AppState.Log($"dumped {what} popup → {path}");
        popup.Close();
    }

    private async void RunVddPopupDump(string path, bool updateVariant, bool failVariant)
    {
        await Task.Delay(800);
        if (updateVariant)
            VddSetupPopup.ShowUpdate(_state, this, "11.30.4.434", "12.0.0.100");
        else if (failVariant)
            VddSetupPopup.ShowFailed(_state, this);
        else
            VddSetupPopup.Show(_state, this);
        // The snapshot reads popup.Bounds, so the popup gets time to open and lay out first.
        await Task.Delay(1000);
        SavePopupSnapshot(VddSetupPopup.Current, path, "vdd");
        Close();
    }

    private async void RunLaunchPopupDump(string path)
    {
        await Task.Delay(800);
        Glasses3DCheckPopup.ShowLaunch(_state, this);
        await Task.Delay(1000);
        SavePopupSnapshot(Glasses3DCheckPopup.Current, path, "launch");
        Close();
    }

    private async void RunUpdateTest(string[] parts)
    {
        await Task.Delay(500);
        var payload = new AppUpdatePayload
        {
            Url = parts[0],
            Sha256 = parts.Length > 1 ? parts[1] : "",
        };
        try
        {
            await Updater.Perform(payload, (ph, f) => AppState.Log($"update-test: {ph} {f:0.00}"));
            AppState.Log("update-test: hand-off OK — exiting");
        }
        catch (Exception e)
        {
            AppState.Log($"update-test: refused/failed ({e.Message})");
        }
        Close();
    }

    private async void RunUpdatePopupDump(string updArg, string path)
    {
        await Task.Delay(800);
        AppUpdatePayload? payload = updArg.EndsWith(",auto")
            ? new AppUpdatePayload { Url = "https://example.invalid/x.exe", Sha256 = "0" }
            : null;
        if (payload != null)
            path = path.Substring(0, path.Length - 5);
        UpdatePopup.Show(_state, "9.9.9", this, payload);
        await Task.Delay(1000);
        SavePopupSnapshot(UpdatePopup.Current, path, "update");
        Close();
    }

    private async void RunOsdTest(string dir)
    {
        await Task.Delay(800);
        Directory.CreateDirectory(dir);
        var samples = new (string Name, string Text, OsdStyle Style, double? Level)[]
        {
            ("status-en", "Depth 1.5", OsdStyle.Status, 0.3),
            ("status-th", "ความลึก 1.5", OsdStyle.Status, 0.3),
            ("edge-th", "ความลึก 5.0", OsdStyle.Status, 1.0),
            ("lower-th", "ปักหมุดบนสุด: ปิด", OsdStyle.Status, null),
            ("locked-th", "ปรับความลึกไม่ได้ในโหมดฟรี", OsdStyle.Locked, null),
            ("locked-en", "Depth is locked in Free mode", OsdStyle.Locked, null),
            ("hint-en", "Press Ctrl + Alt + S to stop", OsdStyle.Hint, null),
            ("hint-th", "กด Ctrl + Alt + S เพื่อหยุดแปลง", OsdStyle.Hint, null),
            ("pin-th", "ปักหมุดบนสุด: เปิด", OsdStyle.Status, null),
        };
        foreach (var sample in samples)
        {
            var img = OsdRaster.Make(sample.Text, sample.Style, sample.Level, 1080);
            // A null image produces no file for that sample.
            if (img == null) continue;

            // Adds a 40 px margin on each side, so a 200×50 image becomes a 280×130 canvas.
            int width = img.Width + 80;
            int height = img.Height + 80;
            // Four bytes per pixel, filled with an opaque backdrop so translucent overlay edges
            // show against it.
            var buffer = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                buffer[i * 4] = 140;
                buffer[i * 4 + 1] = 128;
                buffer[i * 4 + 2] = 115;
                buffer[i * 4 + 3] = 255;
            }
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    int src = (y * img.Width + x) * 4;
                    // Shifts each source pixel 40 px right and down into the margin.
                    int dst = ((y + 40) * width + x + 40) * 4;
                    float alpha = img.Pixels[src + 3] / 255f;
                    for (int c = 0; c < 3; c++)
                        buffer[dst + c] = (byte)Math.Clamp(img.Pixels[src + c] + buffer[dst + c] * (1f - alpha), 0f, 255f);
                }
            }
            string file = Path.Combine(dir, $"osd-{sample.Name}.png");
            AppState.SavePngPublic(file, buffer, width, height);
            AppState.Log($"osd TEST: {sample.Name} {img.Width}×{img.Height} → {file}");
        }
        Close();
    }
}
