namespace Selrivio.Core;

/// <summary>Timing contract for the OSD (fade-in / hold / fade-out, seconds).</summary>
public static class OsdStyles
{
    /// <summary>
    /// Status and Locked fade in quickly; every other style gets the slower toast timing.
    /// </summary>
    public static (double Fade, double Hold, double FadeOut) Timing(this OsdStyle s) => s switch
    {
        OsdStyle.Status => (0.15, 1.5, 0.30),
        OsdStyle.Locked => (0.15, 2.5, 0.30),
        _ => (0.30, 3.0, 0.50),   // toast
    };
}
