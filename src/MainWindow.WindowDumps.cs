/*
 * Each dump routine puts the main window into one UI state, such as a popup or a settings page,
 * and waits fixed delays so it can lay out and render. It then writes an image of that state to
 * the given path, logs the outcome, and closes the popup and then the main window. Main-window and
 * confirm-popup images go through WindowDump.Save, which returns a success flag. Reboot and
 * 3D-glasses popups go through SaveSnapshot. The routines are async void, so callers cannot await
 * them.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Selrivio.Core;

namespace Selrivio;

public partial class MainWindow : Window
{
    private static class SpecialKeys
    {
        public static Action? ToggleDebugPanel;
        public static Action? SimulateCableWarning;
    }

    private struct GuiThreadInfo
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public int caretL;
        public int caretT;
        public int caretR;
        public int caretB;
    }

    /// <summary>
    /// Renders the popup at 96 DPI into a bitmap sized from its Bounds. The int cast truncates
    /// fractional sizes, so a width of 320.7 gives a 320-pixel-wide image.
    /// </summary>
    private static void SaveSnapshot(Window popup, string path)
    {
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)popup.Bounds.Width, (int)popup.Bounds.Height), new Vector(96, 96));
        bitmap.Render(popup);
        bitmap.Save(path);
    }

    private async void RunLoginDump(bool signout, string path)
    {
        // Gives the main window time to show before a popup opens over it.
        await Task.Delay(800);
        if (signout)
        {
            ConfirmPopup.Show(_state, this, "\uE4C2", "#E65259",
                _state.L["signout_title"], _state.L.Wrapped("signout_body"), _state.L["cancel"], _state.L["login_signout"],
                true, () => { });
        }
        else
        {
            WebConfirmPopup.Show(_state, this, _state.L["about_guide"], "/guide");
        }

        await Task.Delay(1000);
        // Both branches are read back through ConfirmPopup.Current. If it is null, nothing is
        // saved or logged, but the main window still closes.
        var popup = ConfirmPopup.Current;
        if (popup != null)
        {
            var ok = WindowDump.Save(popup, path);
            // FrameSize is nullable, so when there is no frame size its numbers print empty.
            AppState.Log($"dumped confirm popup ({(ok ? "ok" : "FAILED")}) client " +
                         $"{popup.ClientSize.Width:0}x{popup.ClientSize.Height:0} " +
                         $"frame {popup.FrameSize?.Width:0}x{popup.FrameSize?.Height:0} " +
                         $"bounds {popup.Bounds.Width:0}x{popup.Bounds.Height:0} → {path}");
            popup.Close();
        }
        Close();
    }

    private async void RunMainDump(string path)
    {
        await Task.Delay(2500);
        var ok = WindowDump.Save(this, path);
        AppState.Log("dumped ui (" + (ok ? "ok" : "FAILED") + ") → " + path);
        Close();
    }

    private void StopAndClose(DispatcherTimer timer)
    {
        // Stops the timer before stopping the state, so no further tick runs while the state shuts
        // down and the window closes.
        timer.Stop();
        _state.Stop();
        Close();
    }

    private async void RunSettingsDump(string dumpArg, int page, string path)
    {
        _state.OpenSettings(page);
        // For example, "--dumpshortcuts" selects tab 1 and "--dumpremotetab" selects tab 2. Any
        // other argument, including the report ones, leaves tab 0.
        _state.GeneralTab = dumpArg switch
        {
            "--dumpshortcuts" => 1,
            "--dumpremotetab" => 2,
            _ => 0
        };
        // Only page 3 gets a report preview, with true passed only for "--dumpreportfail".
        if (page == 3)
            SettingsHost.ReportPage.PreviewForDump(dumpArg == "--dumpreportfail");

        await Task.Delay(2000);
        var ok = WindowDump.Save(this, path);
        AppState.Log($"dumped settings page {page} ({(ok ? "ok" : "FAILED")}) → {path}");
        Close();
    }

    private async void DumpRebootPopup(string path)
    {
        await Task.Delay(800);
        ShowRebootPopup();
        await Task.Delay(1000);
        // Reads the dialog field after ShowRebootPopup. If the field is null, no image is written.
        var dialog = _rebootDialog;
        if (dialog != null)
        {
            SaveSnapshot(dialog, path);
            AppState.Log("dumped reboot popup → " + path);
            dialog.Close();
        }
        Close();
    }

    private async void DumpGlasses3DPopup(string path)
    {
        await Task.Delay(800);
        Glasses3DCheckPopup.Show(_state, this, _ => { });
        await Task.Delay(1000);
        var popup = Glasses3DCheckPopup.Current;
        if (popup != null)
        {
            SaveSnapshot(popup, path);
            AppState.Log("dumped g3d popup → " + path);
            popup.Close();
        }
        Close();
    }

    private async void RunCableDump(bool armed, string path)
    {
        await Task.Delay(800);
        if (armed)
        {
            // The stub callbacks keep the armed popup inert: the first returns false and the
            // others do nothing.
            Glasses3DCheckPopup.ShowArmed(_state, this, () => false, () => { }, () => { },
                Glasses3DCheckPopup.ArmedVariant.Glasses);
        }
        else
        {
            Glasses3DCheckPopup.Show(_state, this, _ => { });
        }

        await Task.Delay(400);
        // Forces the cable warning 400 ms after the popup opens, so it appears over a popup that
        // is already showing. The next wait lets it render.
        _state.DebugForceCableWarning(true);
        await Task.Delay(1000);
        var popup = Glasses3DCheckPopup.Current;
        if (popup != null)
        {
            SaveSnapshot(popup, path);
            AppState.Log("dumped cable popup (" + (armed ? "armed" : "normal") + ") → " + path);
            popup.Close();
        }
        Close();
    }

    private async void RunGlassesDump(Glasses3DCheckPopup.ArmedVariant variant, string path)
    {
        await Task.Delay(800);
        // The caller's variant decides which armed popup is captured.
        Glasses3DCheckPopup.ShowArmed(_state, this, () => false, () => { }, () => { }, variant);
        await Task.Delay(1000);
        var popup = Glasses3DCheckPopup.Current;
        if (popup != null)
        {
            SaveSnapshot(popup, path);
            AppState.Log("dumped g3d armed popup → " + path);
            popup.Close();
        }
        Close();
    }
}
