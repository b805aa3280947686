using System.Diagnostics;

namespace Selrivio.Core;

/// <summary>Process-wide figures for the remote diagnostics log line.</summary>
public static class RemoteDiag
{
    private static TimeSpan _lastCpu;
    private static long _lastStamp;

    /// <summary>Committed private memory.</summary>
    public static string CommitLabel()
    {
        using var p = Process.GetCurrentProcess();
        return $"commit={p.PrivateMemorySize64 >> 20}MB";
    }

    /// <summary>Working set and managed heap.</summary>
    public static string MemoryLabel()
    {
        using var p = Process.GetCurrentProcess();
        return $"ws={p.WorkingSet64 >> 20}MB gc={GC.GetTotalMemory(false) >> 20}MB";
    }

    /// <summary>Share of all cores this process used since the previous call (0 on the first).</summary>
    public static string CpuLabel()
    {
        using var p = Process.GetCurrentProcess();
        TimeSpan cpu = p.TotalProcessorTime;
        long now = Stopwatch.GetTimestamp();
        double wallMs = _lastStamp == 0 ? 0 : (now - _lastStamp) * 1000.0 / Stopwatch.Frequency;
        double percent = wallMs > 0 ? (cpu - _lastCpu).TotalMilliseconds * 100 / (wallMs * Environment.ProcessorCount) : 0;
        _lastCpu = cpu;
        _lastStamp = now;
        return $"cpu={percent:F0}%";
    }
}
