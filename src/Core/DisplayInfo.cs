namespace Selrivio.Core;

/// <summary>
/// UI-agnostic mirror of one Windows display, safe to hand to any render path.
/// </summary>
/// <param name="RefreshHz">Nominal refresh rate in Hz; <c>0</c> means unknown/unstable.</param>
/// <param name="Hmonitor">Live-only Win32 monitor handle. IntPtr.Zero for disconnected saved displays. NEVER persist.</param>
/// <param name="PersistentKey">Stable key derived from the monitor's device interface path (PnP instance). Use
/// this for profiles / last-good records — NOT the GDI device name \\.\DISPLAYn, which Windows reassigns
/// per session.</param>
/// <param name="Name">Human-friendly name (EDID monitor name via QueryDisplayConfig, fallback to device name).
/// Not used as an identifier elsewhere — can collide across same-model monitors.</param>
/// <param name="DeviceName">Win32 GDI device name e.g. <c>\\.\DISPLAY2</c> — diagnostic only. Can change across
/// sessions (hardware enumerates arbitrarily). Use <see cref="PersistentKey"/> for all logic.</param>
/// <param name="IsMirrored">True iff this display is a clone of another in its GDI adapter's display map.
/// Purely diagnostic — NEVER a gate.</param>
/// <param name="IsOwnVirtual">True iff the underlying adapter is a virtual display Selrivio owns.
/// Purely diagnostic — NEVER a gate.</param>
public sealed record DisplayInfo(
    nint Hmonitor, string PersistentKey, string Name, string DeviceName,
    int PixelWidth, int PixelHeight, int RefreshHz,
    bool IsPrimary, bool IsBuiltin, bool IsGlasses, bool IsMirrored, bool IsOwnVirtual,
    RawRect Bounds) {

    /// <summary>e.g. <c>5120×1440 px</c>.</summary>
    public string ResolutionText => $"{PixelWidth}×{PixelHeight} px";
    /// <summary>True when <see cref="PersistentKey"/> is not a gdi- key and its third '-' separator
    /// is its last character.</summary>
    public bool IsTransitional {
        get {
            // gdi- prefix = intentional fallback, not transitional.
            if (PersistentKey.StartsWith("gdi-", StringComparison.Ordinal)) return false;
            // Walk past the first three '-' separators.
            int searchFrom = 0;
            for (int i = 0; i < 3; i++) {
                // The search resumes just past the previous match, so adjacent dashes each count.
                // "---" is therefore transitional, and an empty key returns false here.
                int idx = PersistentKey.IndexOf('-', searchFrom);
                if (idx < 0) return false; // fewer than three separators → not transitional
                searchFrom = idx + 1;
            }
            // True only when the third separator ends the key. For example, "ab-cd-ef-" has its
            // third '-' at index 8, the position becomes 9, which equals the length, so it is
            // transitional. "ab-cd-ef-gh" stops at 9 with length 11, so it is not.
            return searchFrom >= PersistentKey.Length;
        }
    }
    /// <summary>Short role word for rows: Main / Extended / Mirror.</summary>
    public string RoleBadge => IsMirrored ? "Mirror" : (IsPrimary ? "Main" : "Extended");

    /// <summary>
    /// This is a display label only. The Glasses segment appears only when IsGlasses is set.
    /// </summary>
    public override string ToString() => $"{Name} — {ResolutionText} · {RoleBadge}{(IsGlasses ? " · Glasses" : "")}";
}
