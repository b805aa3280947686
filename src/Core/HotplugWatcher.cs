using System.Runtime.InteropServices;
using Avalonia.Threading;
using static Selrivio.Core.OutputWindow;
using MSG = Selrivio.Core.HotkeyManager.MSG;

namespace Selrivio.Core;

/// <summary>
/// Raises <see cref="Changed"/> on the UI thread whenever Windows broadcasts a display change
/// (a screen added or removed, a mode or topology switch). A hidden top-level window on its own
/// thread receives the broadcast: message-only windows get none.
/// </summary>
public sealed class HotplugWatcher
{
    public event Action? Changed;

    private const uint WM_DISPLAYCHANGE = 0x007E;

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    // Held for the watcher's lifetime: the window calls back through it.
    private readonly WndProc _proc;

    public HotplugWatcher()
    {
        _proc = OnMessage;
        new Thread(Run) { IsBackground = true, Name = "selrivio.hotplug" }.Start();
    }

    private void Run()
    {
        // One class per watcher, so each window calls back into its own instance.
        string className = "Selrivio.Hotplug." + Environment.CurrentManagedThreadId;
        var windowClass = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandleW(null),
            lpszClassName = className,
        };
        RegisterClassExW(ref windowClass);
        // Style 0 without WS_VISIBLE: a top-level window that is never shown.
        nint hwnd = CreateWindowExW(0, className, "", 0, 0, 0, 0, 0, 0, 0, windowClass.hInstance, 0);
        if (hwnd == 0)
        {
            AppState.Log("hotplug watcher: window creation failed — display changes go unnoticed");
            return;
        }
        while (HotkeyManager.GetMessageW(out var msg, 0, 0, 0) > 0)
            DispatchMessageW(ref msg);
    }

    private nint OnMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_DISPLAYCHANGE)
            Dispatcher.UIThread.Post(() => Changed?.Invoke());
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref MSG msg);
}
