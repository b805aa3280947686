/*
 * Dev-only entry points on the main window that open one popup or run one test, save the result to
 * a PNG or the log, and then close the window. Most hooks wait for the window to settle, show a
 * popup, wait again for layout, then capture it through SavePopupSnapshot, which also closes the
 * popup. The update hook sends a URL argument to the real updater and any other argument to a
 * popup capture. The input hooks send real mouse clicks through user32, and the OSD test blends
 * rendered overlays onto a flat background.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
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
        // A null popup means there is nothing to capture; the caller still closes the main window
        // afterwards.
        if (popup == null) return;
        // The size comes from Bounds cut down to whole numbers at 96 DPI, so a popup 420.6 units
        // wide gives a 420-pixel image.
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
        // These hooks are async void, so the delays are the only ordering: 800 ms for the window
        // to come up, then 1000 ms for the popup to lay out before rendering.
        await Task.Delay(800);
        // If both flags are set, updateVariant wins and the failure variant is never shown.
        if (updateVariant)
            VddSetupPopup.ShowUpdate(_state, this, "11.30.4.434", "12.0.0.100");
        else if (failVariant)
            VddSetupPopup.ShowFailed(_state, this);
        else
            VddSetupPopup.Show(_state, this);
        await Task.Delay(1000);
        SavePopupSnapshot(VddSetupPopup.Current, path, "vdd");
        Close();
    }

    // --dumpresolution: the Settings screen, captured as --dumpsettings does.
    private void RunResolutionDump(string path) => RunSettingsDump("--dumpresolution", 1, path);

    private async void RunRemoteDump(string path)
    {
        await Task.Delay(800);
        RemoteScreenPopup.Show(_state, this);
        await Task.Delay(1000);
        SavePopupSnapshot(RemoteScreenPopup.Current, path, "remote");
        Close();
    }

    // The wizard's connected step as a phone reporting exactly-wide (3840×1080) glasses, saved to
    // paths[0], then half-wide (1920×1080) ones, saved to paths[1].
    private async void RunRemotePairsDump(string[] paths)
    {
        await Task.Delay(800);
        RemoteScreenPopup.Show(_state, this);
        for (int i = 0; i < paths.Length; i++)
        {
            // Only the first pass reports 3840 wide; every later pass reports 1920, so with three
            // paths both paths[1] and paths[2] get the half-wide layout.
            _state.Remote.DebugReportGlasses("Phone", i == 0 ? 3840 : 1920, 1080);
            await Task.Delay(1000);
            // If the popup has gone, the remaining paths are skipped and nothing more is saved.
            if (RemoteScreenPopup.Current is not { } popup) break;
            SaveSnapshot(popup, paths[i]);
            AppState.Log($"dumped remote pair {i} → {paths[i]}");
        }
        // This closes the popup directly, because SaveSnapshot does not close it the way
        // SavePopupSnapshot does.
        RemoteScreenPopup.CloseWindow();
        Close();
    }

    // Switches single-glasses mode on, so the driver check runs against the driver files staged
    // beside the app (the install offer when they are there, the failure note when not), saves the
    // prompt into dir and switches the mode off again.
    private async void RunVddDump(string dir)
    {
        await Task.Delay(800);
        Directory.CreateDirectory(dir);
        // Setting the mode is what triggers the driver check and its popup; no popup is opened
        // directly here.
        _state.SingleGlassesMode = true;
        await Task.Delay(1000);
        SavePopupSnapshot(VddSetupPopup.Current, Path.Combine(dir, "vdd-setup.png"), "vdd setup");
        _state.SingleGlassesMode = false;
        // Lets the debounced settings write keep the mode off.
        await Task.Delay(700);
        Close();
    }

    private async void RunEulaDump(string path)
    {
        await Task.Delay(800);
        EulaPopup.Show(_state, this);
        await Task.Delay(1000);
        SavePopupSnapshot(EulaPopup.Current, path, "eula");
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
        // The wait is shorter than the other hooks because no popup has to lay out.
        await Task.Delay(500);
        var payload = new AppUpdatePayload
        {
            Url = parts[0],
            Sha256 = parts.Length > 1 ? parts[1] : "",
        };
        try
        {
            // The progress callback logs each phase with its fraction to two decimals, for example
            // "download 0.42".
            await Updater.Perform(payload, (ph, f) => AppState.Log($"update-test: {ph} {f:0.00}"));
            AppState.Log("update-test: hand-off OK — exiting");
        }
        catch (Exception e)
        {
            AppState.Log($"update-test: refused/failed ({e.Message})");
        }
        Close();
    }

    // A URL (with its SHA-256 after '|') drives the updater; any other value is the popup's path.
    private void RunUpdateDump(string path)
    {
        if (path.Contains("://")) RunUpdateTest(path.Split('|'));
        else RunUpdatePopupDump(path, path);
    }

    private async void RunUpdatePopupDump(string updArg, string path)
    {
        await Task.Delay(800);
        // A ",auto" suffix passes a placeholder payload to the popup, and the 5-character suffix
        // is removed so "upd.png,auto" saves to "upd.png".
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

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, int data, nint extraInfo);

    // A genuine left-button press-release through the OS input queue at the centre of the control.
    private static void PressAt(Control control, string what)
    {
        // The centre of the control is converted to screen pixels, because SetCursorPos works in
        // screen coordinates.
        var at = control.PointToScreen(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2));
        SetCursorPos(at.X, at.Y);
        // With dx and dy at zero and no absolute flag, both events happen at the cursor position
        // set just above.
        mouse_event(0x0002 /*MOUSEEVENTF_LEFTDOWN*/, 0, 0, 0, 0);
        mouse_event(0x0004 /*MOUSEEVENTF_LEFTUP*/, 0, 0, 0, 0);
        AppState.Log($"{what}: pressed at {at.X},{at.Y}");
    }

    // The settle log of the compact test then shows whether the press collapsed the window.
    private void PressCompactTestClick()
    {
        PressAt(SideCompactButton, "autocompact");
        // The test handler runs straight after the press is queued, so its log shows how the
        // window settled after the click.
        OnAutoCompactTest(null, EventArgs.Empty);
    }

    private void AutoStartPressClick() => PressAt(SideStartButton, "autostart");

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
            // A sample that Make returns as null writes no file.
            if (img == null) continue;

            // This leaves a 40-pixel margin on every side, so a 200×50 overlay gives a 280×130
            // image.
            int width = img.Width + 80;
            int height = img.Height + 80;
            var buffer = new byte[width * height * 4];
            // Every pixel gets the same opaque colour before the overlay is drawn on top.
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
                    int dst = ((y + 40) * width + x + 40) * 4;
                    // Colour is combined as src + dst·(1−alpha), treating the overlay as
                    // premultiplied; at alpha 0.5 a channel of 100 over 140 gives 170, and the
                    // clamp keeps the result within a byte.
                    float alpha = img.Pixels[src + 3] / 255f;
                    for (int c = 0; c < 3; c++)
                        buffer[dst + c] = (byte)Math.Clamp(img.Pixels[src + c] + buffer[dst + c] * (1f - alpha), 0f, 255f);
                }
            }
            string file = Path.Combine(dir, $"osd-{sample.Name}.png");
            // The background's alpha of 255 is never changed, so every saved PNG is fully opaque.
            AppState.SavePngPublic(file, buffer, width, height);
            AppState.Log($"osd TEST: {sample.Name} {img.Width}×{img.Height} → {file}");
        }
        Close();
    }
}
