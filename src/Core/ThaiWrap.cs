using System.Collections.Generic;
using System.Text;

namespace Selrivio.Core;

public static class ThaiWrap
{
    private const char Zwsp = '\u200B';

    /// <summary>Insert a zero-width break after every Thai word. No-op without Windows.
    /// Cached: the same chat text gets asked for a dozen times by a repaint.</summary>
    public static string Prepare(string s)
    {
        // Text without Thai is returned as is and never cached, and null becomes an empty string.
        if (string.IsNullOrEmpty(s) || !HasThai(s)) return s ?? "";
        if (Cache.TryGetValue(s, out var hit)) return hit;

        string result;
        try { result = Build(s); }
        catch (System.Exception ex)
        {
            AppState.Log("thai-wrap failed: " + ex.Message);
            // On failure the unchanged text is cached, so the same string is not retried or logged
            // again.
            result = s;
        }
        Cache[s] = result;
        return result;
    }

    /// <summary>
    /// Entries are never removed, so each distinct Thai string is segmented once per process.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(System.StringComparer.Ordinal);

    private static bool IsThai(char c) => c >= '\u0E00' && c <= '\u0E7F';
    private static bool HasThai(string s) { foreach (var c in s) if (IsThai(c)) return true; return false; }

    private static object? _segmenter;
    private static bool _segmenterTried;

    /// <summary>
    /// Creation is tried only once, and a failure is remembered so later calls return null without
    /// logging again.
    /// </summary>
    private static Windows.Data.Text.WordsSegmenter? Segmenter()
    {
        if (_segmenterTried) return _segmenter as Windows.Data.Text.WordsSegmenter;
        _segmenterTried = true;
        try
        {
            _segmenter = new Windows.Data.Text.WordsSegmenter("th-TH");
            return (Windows.Data.Text.WordsSegmenter)_segmenter;
        }
        catch (System.Exception ex)
        {
            AppState.Log("thai-wrap: no segmenter (" + ex.Message + ")");
            _segmenter = null;
            return null;
        }
    }

    private static string Build(string s)
    {
        var segmenter = Segmenter();
        if (segmenter == null) return s;

        var sb = new StringBuilder(s.Length + 24);
        int cursor = 0;
        foreach (Windows.Data.Text.WordSegment tok in segmenter.GetTokens(s))
        {
            int start = (int)tok.SourceTextSegment.StartPosition;
            int len = (int)tok.SourceTextSegment.Length;
            // Tokens that overlap text already written, are empty or run past
            // the end of the string are skipped.
            if (start < cursor || len <= 0 || start + len > s.Length) continue;

            // Gap text such as spaces is copied as is, and a break goes in only where a Thai token
            // directly follows Thai text.
            if (start > cursor)
                sb.Append(s, cursor, start - cursor);
            else if (sb.Length > 0 && IsThai(sb[sb.Length - 1]) && IsThai(s[start]))
                // No separator between two Thai words: add a zero-width break.
                sb.Append(Zwsp);

            sb.Append(s, start, len);
            cursor = start + len;
        }
        // Text after the last token is appended unchanged.
        if (cursor < s.Length) sb.Append(s, cursor, s.Length - cursor);
        return sb.ToString();
    }
}
