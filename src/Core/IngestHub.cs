using Vortice.Direct3D11;

namespace Selrivio.Core;

/// <summary>
/// Fans each captured frame to BOTH
///   (a) the stereo renderer (<see cref="StereoRenderer.Ingest"/>), and
///   (b) the depth estimator (<see cref="DepthEstimator.NoteFrame"/>).
///
/// <para>
/// Both consumers are read under a lock and called outside it, so neither can hold up
/// the other's registration.
/// </para>
/// </summary>
public sealed class IngestHub
{
    private readonly object _lock = new();
    private StereoRenderer? _renderer;
    private DepthEstimator? _estimator;
    private ulong _frameCounter;

    public void Configure(StereoRenderer? renderer)
    {
        lock (_lock) { _renderer = renderer; }
    }

    public void Attach(DepthEstimator? estimator)
    {
        lock (_lock) { _estimator = estimator; }
    }

    /// <summary>The generation counter stamps the frame at call time, so it counts
    /// captured frames.</summary>
    public void Ingest(ID3D11Texture2D texture, int w, int h)
    {
        StereoRenderer? renderer;
        DepthEstimator? estimator;
        ulong gen;
        // The counter advances under the same lock as the consumer snapshot, so every frame gets a
        // distinct, increasing generation, starting at 1.
        lock (_lock)
        {
            renderer = _renderer;
            estimator = _estimator;
            _frameCounter++;
            gen = _frameCounter;
        }
        // The calls happen outside the lock, so a consumer swapped out mid-frame may still receive
        // this frame. The renderer always sees it before the estimator.
        renderer?.Ingest(texture, w, h, gen);
        estimator?.NoteFrame(texture, w, h, gen);
    }

    /// <summary>Monotone count of captured frames fanned.</summary>
    public ulong FramesIngested { get { lock (_lock) return _frameCounter; } }
}
