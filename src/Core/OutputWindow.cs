using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Selrivio.Core;

/// <summary>
/// Borderless topmost glasses target surface in the app's own process.
///
/// Pure Win32 (<c>RegisterClassExW</c>/<c>CreateWindowExW</c>, Unicode, default
/// <c>WndProc</c>) + a DXGI flip-model swap chain on the process's own D3D11 device.
///
/// Capture exclusion: <c>SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE)</c> makes
/// screen capture skip this window.
/// </summary>
public sealed class OutputWindow : IDisposable
{
    // Win32 style constants (winuser.h), named like the Win32 SDK identifiers.
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_CLOSE = 0x0010;

    private IDXGISwapChain1? _swapChain;
    private ID3D11Texture2D? _backBuffer;
    private ID3D11RenderTargetView? _rtv;

    // ---- Win32 window class plumbing ---------------------------------------------------
    private static ushort _classAtom;

    // Keeps the marshalled WNDPROC delegate alive for the process lifetime (registered with
    // the window class).
    private static WndProcDelegate? _wndProcKeepAlive;

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode)]
    internal static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
    internal static extern nint CreateWindowExW(int exStyle, string className, string windowName,
        int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hwnd, int cmdShow);

    [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    internal static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandleW(string? moduleName); // NULL = current process module.

    [DllImport("gdi32.dll", EntryPoint = "GetStockObject")]
    private static extern nint GetStockObject(int obj);

    public nint Hwnd { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Cover <paramref name="monitorBounds"/> with the target window: own D3D11
    /// flip-model swap chain, foreground-safe (never activates), click-through and
    /// non-capturable (<c>WDA_EXCLUDEFROMCAPTURE</c>).</summary>
    public void Show(RawRect monitorBounds)
    {
        // Any earlier window and swap chain are torn down first, so each call to Show replaces
        // rather than stacks outputs.
        Close();
        EnsureClass();

        Width = monitorBounds.Right - monitorBounds.Left;
        Height = monitorBounds.Bottom - monitorBounds.Top;
        // TRANSPARENT lets clicks fall through, TOOLWINDOW keeps the window off the taskbar, and
        // NOACTIVATE leaves focus with the foreground app.
        int exStyle = WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE; // no WS_CAPTION/THICKFRAME

        Hwnd = CreateWindowExW(
            exStyle,
            WindowClassName,
            "Selrivio 3D Output",
            WS_POPUP,
            monitorBounds.Left,
            monitorBounds.Top,
            Width,
            Height,
            nint.Zero,       // no parent
            nint.Zero,       // no menu
            GetModuleHandleW(null),
            nint.Zero);
        if (Hwnd == nint.Zero)
            throw new InvalidOperationException("failed to create output window");

        // The affinity is set before the window is first shown, so no visible frame precedes the
        // capture exclusion.
        SetWindowDisplayAffinity(Hwnd, WDA_EXCLUDEFROMCAPTURE);
        ShowWindow(Hwnd, SW_SHOWNOACTIVATE);

        // Swap chain on the shared root device. Format B8G8R8A8_UNorm; FLIP_DISCARD;
        // alpha = Ignore.
        using (var dxgi = GraphicsDevice.Device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgi.GetAdapter())
        using (var factory = adapter.GetParent<IDXGIFactory2>())
        {
            // Flip-model swap chains need at least two buffers and no multisampling. The waitable
            // flag must be set here for FrameLatencyWaitableObject to be readable below.
            var desc = new SwapChainDescription1
            {
                Width = (uint)Width,
                Height = (uint)Height,
                Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SwapEffect = SwapEffect.FlipDiscard,
                SampleDescription = new SampleDescription(1, 0),
                Scaling = Scaling.Stretch,
                AlphaMode = AlphaMode.Ignore,
                Flags = SwapChainFlags.FrameLatencyWaitableObject,
            };
            _swapChain = factory.CreateSwapChainForHwnd(GraphicsDevice.Device, Hwnd, desc);
            // Stops DXGI from acting on this window's keystrokes, such as Alt+Enter fullscreen
            // switching.
            factory.MakeWindowAssociation(Hwnd, WindowAssociationFlags.IgnoreAll);

            using (var swapChain2 = _swapChain.QueryInterface<IDXGISwapChain2>())
            {
                // Allowing at most one queued frame keeps the presented image close to the newest
                // capture.
                swapChain2.MaximumFrameLatency = 1;
                FrameLatencyWaitable = swapChain2.FrameLatencyWaitableObject;
            }

            // In D3D11, buffer 0 always refers to the current back buffer, so one view stays valid
            // across presents.
            _backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            _rtv = GraphicsDevice.Device.CreateRenderTargetView(_backBuffer);
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    private static extern uint WaitForSingleObject(nint handle, uint timeoutMs);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    public nint FrameLatencyWaitable { get; private set; }

    /// <summary>Wait until the swap chain's frame-latency waitable signals or the timeout
    /// elapses; returns at once when no swap chain is open.</summary>
    public void WaitForNextFrameSlot(int timeoutMs = 1000)
    {
        // The timeout bounds the wait. A timed-out wait returns just like a signalled one.
        if (FrameLatencyWaitable != nint.Zero) WaitForSingleObject(FrameLatencyWaitable, (uint)timeoutMs);
    }

    public ID3D11RenderTargetView? Rtv => _rtv;

    /// <summary>Present with the given sync interval, clamped to 0..4.</summary>
    public void Present(int syncInterval)
    {
        // DXGI accepts sync intervals 0..4, and 0 presents without waiting for vblank.
        _swapChain?.Present((uint)Math.Clamp(syncInterval, 0, 4), PresentFlags.None);
    }

    /// <summary>The presented plane as tightly packed BGRA (B8G8R8A8_UNorm). Copies the
    /// backbuffer through a throwaway staging texture.</summary>
    public unsafe byte[]? ReadBackbuffer()
    {
        var back = _backBuffer;
        if (back is null) return null;
        var device = GraphicsDevice.Device;
        var ctx = GraphicsDevice.Context;

        // Only a staging texture with CPU read access can be mapped. It matches the back buffer's
        // size and format so CopyResource is valid.
        var desc = new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        };
        using var staging = device.CreateTexture2D(desc);
        ctx.CopyResource(staging, back);
        // Mapping for read waits until the preceding copy has finished on the GPU.
        var mapped = ctx.Map(staging, 0, MapMode.Read, MapFlags.None);
        var bytes = new byte[Width * Height * 4];
        fixed (byte* dst = bytes)
        {
            byte* src = (byte*)mapped.DataPointer;
            // RowPitch may exceed Width * 4 because of driver padding, so rows are copied one by
            // one into a packed buffer. At a width of 1920, that is 7680 bytes per row.
            int rowBytes = Width * 4;
            for (int y = 0; y < Height; y++)
                Buffer.MemoryCopy(src + y * mapped.RowPitch, dst + y * rowBytes, rowBytes, rowBytes);
        }
        ctx.Unmap(staging, 0);
        return bytes; // `staging` disposed here (GPU work is sequenced; the copy completed).
    }

    public void Close()
    {
        // The swap chain dispose below does not close the waitable handle it handed out.
        if (FrameLatencyWaitable != nint.Zero) CloseHandle(FrameLatencyWaitable);
        FrameLatencyWaitable = nint.Zero;
        _rtv?.Dispose();
        _backBuffer?.Dispose();
        _swapChain?.Dispose();
        _rtv = null;
        _backBuffer = null;
        _swapChain = null;
        if (Hwnd != nint.Zero)
        {
            DestroyWindow(Hwnd);
            Hwnd = nint.Zero;
        }
    }

    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// DestroyWindow only succeeds on the window's own thread. The finalizer therefore posts
    /// WM_CLOSE, and the default WndProc destroys the window there.
    /// </summary>
    ~OutputWindow()
    {
        _rtv?.Dispose();
        _backBuffer?.Dispose();
        _swapChain?.Dispose();
        if (Hwnd != nint.Zero)
            PostMessageW(Hwnd, WM_CLOSE, nint.Zero, nint.Zero);
    }

    // ---- Win32 window class (Unicode semantics, default WndProc) ----------------------
    private const string WindowClassName = "SelrivioOutput";

    private static void EnsureClass()
    {
        // The class is registered once per process, and later windows reuse the atom.
        if (_classAtom != 0)
            return;

        // Keep the marshalled delegate rooted for the whole process so the WNDCLASSEXW's
        // lpfnWndProc pointer never dangles.
        _wndProcKeepAlive = WndProc;

        var wc = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcKeepAlive),
            hInstance = GetModuleHandleW(null),
            lpszClassName = WindowClassName,
            hbrBackground = GetStockObject(4 /*BLACK_BRUSH*/),
        };

        _classAtom = RegisterClassExW(ref wc);
        if (_classAtom == 0)
            throw new InvalidOperationException("failed to register output window class");
    }

    /// <summary>
    /// Every message gets default handling, including WM_CLOSE destroying the window.
    /// </summary>
    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
        => DefWindowProcW(hwnd, msg, wParam, lParam);

    /// <summary>
    /// The field order and types must match the native WNDCLASSEXW layout, because cbSize is taken
    /// from this marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
        public nint hIconSm;
    }

    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);
}
