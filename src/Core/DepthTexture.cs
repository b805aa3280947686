using System;
using Vortice.Direct3D11;

namespace Selrivio.Core;

/// <summary>
/// A depth texture with its shader resource view and dimensions.
/// </summary>
public sealed class DepthTexture : IDisposable
{
    public required ID3D11Texture2D Texture { get; init; }
    public required ID3D11ShaderResourceView Srv { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Generation tag of the depth content.</summary>
    public long Generation;

    /// <summary>
    /// Both objects are owned here. The view is released before the texture it refers to.
    /// </summary>
    public void Dispose()
    {
        Srv.Dispose();
        Texture.Dispose();
    }
}
