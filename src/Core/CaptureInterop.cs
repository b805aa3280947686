using Vortice.Direct3D11;
namespace Selrivio.Core;
// SKELETON (issue 5)
public static class CaptureInterop
{
    public static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForMonitor(IntPtr hmonitor) => throw new NotImplementedException();
    public static ID3D11Texture2D GetTexture(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface) => throw new NotImplementedException();
}
