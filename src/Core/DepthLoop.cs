using System.Threading;

namespace Selrivio.Core;

/// <summary>
/// Background loop that drives depth inference through the estimator: start/stop by toggling,
/// the thread body calls <see cref="DepthEstimator.ProcessLatestIfNew"/> and otherwise waits for a frame.
/// </summary>
public sealed class DepthLoop
{
    private readonly DepthEstimator _estimator;
    private readonly Action _onProcessed;

    private bool _running;
    private int _generation;

    private readonly object _stateLock = new();

    public DepthLoop(DepthEstimator estimator, Action onProcessed)
    {
        _estimator = estimator;
        _onProcessed = onProcessed;
    }

    public bool IsRunning
    {
        get
        {
            lock (_stateLock)
                return _running;
        }
    }

    public void Start()
    {
        int generation;
        lock (_stateLock)
        {
            // A second Start while running does nothing, so it never adds another loop thread.
            if (_running)
                return;
            _running = true;
            generation = ++_generation;
        }
        // The thread is not kept. Stop only clears the flag, and the loop ends at its next check;
        // a thread from before a Stop sees the new generation there and ends too.
        new Thread(() => Loop(generation))
        {
            Name = "selrivio.depth",
            IsBackground = true, // don't keep process alive after main exits
            Priority = ThreadPriority.Highest,
        }.Start();
    }

    public void Stop()
    {
        lock (_stateLock)
        {
            _running = false;
        }
    }

    private void Loop(int generation)
    {
        // After Stop, the current inference or wait finishes before the thread exits.
        while (IsRunning && Volatile.Read(ref _generation) == generation)
        {
            if (_estimator.ProcessLatestIfNew())
            {
                // The callback runs on the depth thread.
                _onProcessed();
            }
            else
            {
                // Nothing new was processed; wait up to the remaining cadence window
                // (or 0.25 s) for the next frame.
                double remaining = _estimator.CadenceRemainingSeconds;
                // A non-positive remaining cadence falls back to 0.25 s. A remaining 0.1 s waits
                // 0.1 s.
                _estimator.WaitForFrame(remaining > 0 ? remaining : 0.25);
            }
        }
    }
}
