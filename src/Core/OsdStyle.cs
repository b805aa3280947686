namespace Selrivio.Core
{
    /// <summary>Visual style of the fading 3D OSD.</summary>
    public enum OsdStyle
    {
        /// <summary>
        /// Implicit values 0 to 2; add new styles at the end to keep existing values.
        /// </summary>
        Status,
        Locked,
        Hint,
    }
}
