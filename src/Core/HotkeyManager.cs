using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>
/// The global Ctrl+Alt hotkeys of <see cref="HotkeyActions"/>. They are registered on a dedicated
/// thread (RegisterHotKey with no window posts WM_HOTKEY to the registering thread), whose message
/// loop calls OnPress on that thread.
/// </summary>
public sealed class HotkeyManager
{
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_HOTKEY = 0x0312;

    public Action<HotkeyAction>? OnPress;

    private Thread? _thread;
    private uint _threadId;

    /// <summary>Registers every action (again) and returns the ones the OS refused, e.g. combinations another program holds.</summary>
    public IEnumerable<HotkeyAction> Register()
    {
        Unregister();
        var failed = new List<HotkeyAction>();
        using var registered = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            // The hotkey id is the action's value, which WM_HOTKEY returns in wParam.
            foreach (var a in HotkeyActions.All)
                if (!RegisterHotKey(nint.Zero, (int)a, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, a.VirtualKey()))
                    failed.Add(a);
            registered.Set();
            while (GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
                if (msg.message == WM_HOTKEY) OnPress?.Invoke((HotkeyAction)(int)msg.wParam);
            foreach (var a in HotkeyActions.All) UnregisterHotKey(nint.Zero, (int)a);
        })
        { IsBackground = true, Name = "selrivio.hotkeys" };
        _thread.Start();
        registered.Wait();
        return failed;
    }

    /// <summary>Ends the hotkey thread, which unregisters its hotkeys before it exits.</summary>
    public void Unregister()
    {
        if (_thread == null) return;
        PostThreadMessageW(_threadId, WM_QUIT, 0, 0);
        _thread.Join();
        _thread = null;
    }

    [DllImport("user32.dll")]
    public static extern bool MessageBeep(uint type);

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX, ptY;
    }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] internal static extern int GetMessageW(out MSG msg, nint hwnd, uint filterMin, uint filterMax);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
