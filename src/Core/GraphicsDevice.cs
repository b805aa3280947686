using Vortice.Direct3D11;
namespace Selrivio.Core;
// SKELETON (issue 5)
public static class GraphicsDevice
{
    public static readonly object Lock = new();
    public static ID3D11Device Device => throw new NotImplementedException();
    public static ID3D11DeviceContext Context => throw new NotImplementedException();
    public static int AdapterIndex => 0;
    public static Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice WinRtDevice => throw new NotImplementedException();
    public static void EnsureInitialized() => throw new NotImplementedException();
    public static string ProbeAdapterName() => "unknown";
}
