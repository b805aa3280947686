using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace Selrivio.Core;

/// <summary>
/// The process's one D3D11 device (BGRA support, multithread protected), shared by capture,
/// depth, rendering and output, plus its WinRT wrapper for Windows.Graphics.Capture. Every use of
/// the immediate context is inside lock (Lock).
/// </summary>
public static class GraphicsDevice
{
    public static readonly object Lock = new();

    private static ID3D11Device? _device;
    private static ID3D11DeviceContext? _context;
    private static IDirect3DDevice? _winRtDevice;

    public static ID3D11Device Device => _device ?? throw new InvalidOperationException("graphics device not initialized");
    public static ID3D11DeviceContext Context => _context ?? throw new InvalidOperationException("graphics device not initialized");
    public static IDirect3DDevice WinRtDevice => _winRtDevice ?? throw new InvalidOperationException("graphics device not initialized");

    /// <summary>The IDXGIFactory::EnumAdapters index of the adapter the device runs on (DirectML takes it).</summary>
    public static int AdapterIndex { get; private set; }

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>Creates the device on the first call; later calls return at once.</summary>
    public static void EnsureInitialized()
    {
        lock (Lock)
        {
            if (_device != null) return;
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            int index = ChooseAdapter(factory);
            if (index < 0) throw new InvalidOperationException("no graphics adapter");
            factory.EnumAdapters1((uint)index, out var adapter).CheckError();
            using (adapter)
            {
                // An explicit adapter requires DriverType.Unknown.
                D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                    [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out var device, out _, out var context).CheckError();
                using (var mt = device!.QueryInterface<ID3D11Multithread>())
                    mt.SetMultithreadProtected(true);
                using (var dxgi = device.QueryInterface<IDXGIDevice>())
                {
                    Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint raw));
                    // FromAbi takes its own reference, so ours is released.
                    try { _winRtDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(raw); }
                    finally { Marshal.Release(raw); }
                }
                _context = context;
                AdapterIndex = index;
                _device = device;
            }
        }
    }

    /// <summary>For the launch log: the name of the adapter the device would use, without creating it.</summary>
    public static string ProbeAdapterName()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            int index = ChooseAdapter(factory);
            if (index < 0) return "none";
            factory.EnumAdapters1((uint)index, out var adapter).CheckError();
            using (adapter) return adapter.Description1.Description;
        }
        catch { return "unknown"; }
    }

    // The hardware adapter with the most dedicated video memory (the discrete GPU on a hybrid
    // laptop); adapter 0 when only software adapters exist; -1 when there is none at all.
    private static int ChooseAdapter(IDXGIFactory1 factory)
    {
        int best = -1;
        ulong bestMemory = 0;
        for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
        {
            var desc = adapter.Description1;
            adapter.Dispose();
            if (best < 0) best = 0;
            if ((desc.Flags & AdapterFlags.Software) == 0 && (ulong)desc.DedicatedVideoMemory > bestMemory)
            {
                best = (int)i;
                bestMemory = (ulong)desc.DedicatedVideoMemory;
            }
        }
        return best;
    }
}
