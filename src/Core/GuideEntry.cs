/*
 * Immutable value record for one guide item; the four trailing text fields default to null when
 * omitted.
 */
using Avalonia.Media;

namespace Selrivio.Core;

public sealed record GuideEntry(string Glyph, Color Accent, string Title, string Desc,
    string? Recommend = null, string? High = null, string? Low = null, string? Shortcut = null);
