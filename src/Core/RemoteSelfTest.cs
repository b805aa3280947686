using Vortice.Mathematics;

namespace Selrivio.Core;

/// <summary>
/// --remotetest: encode two seconds of 1080p colour frames with the encoder Remote Screen would
/// pick (after Program.cs applied --remoteenc=), and pass when access units and SPS/PPS come out.
/// </summary>
public static class RemoteSelfTest
{
    public static bool Run()
    {
        AppState.Log("=== remotetest begin ===");
        try
        {
            GraphicsDevice.EnsureInitialized();
            int units = 0, keyframes = 0;
            using var encoder = new RemoteEncoder(new RemoteEncoder.Config(1920, 1080, 30, 20000000));
            encoder.OnEncoded = (au, key, index, ms) =>
            {
                Interlocked.Increment(ref units);
                if (key) Interlocked.Increment(ref keyframes);
                AppState.Log($"remotetest: frame {index} {au.Length}B key={key} {ms:F1}ms");
            };
            for (ulong seq = 0; seq < 60; seq++)
            {
                // A frame the encoder cannot take yet is skipped, as the render loop does.
                if (encoder.TryAcquireFrame() is { } target)
                {
                    lock (GraphicsDevice.Lock)
                        GraphicsDevice.Context.ClearRenderTargetView(target.rtv, new Color4(seq / 60f, 0.4f, 0.8f, 1f));
                    encoder.SubmitFrame(seq);
                }
                Thread.Sleep(33);
            }
            // Async encoders deliver the last frames a little later.
            Thread.Sleep(500);
            AppState.Log($"remotetest: {units} access units, {keyframes} keyframes, csd {encoder.Csd.Length}B");
            return units > 0 && encoder.Csd.Length > 0;
        }
        catch (Exception ex)
        {
            AppState.Log("remotetest: failed — " + ex.Message);
            return false;
        }
    }
}
