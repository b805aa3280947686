using System;
using System.Runtime.InteropServices;
using System.Text;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;

namespace Selrivio.Core;

// Compiles HLSL through Compiler.Compile and, on failure, logs a
// code-page diagnosis of the source.
internal static class ShaderCompile
{
    // WideCharToMultiByte with null out-buffer returns the ANSI byte count
    // the conversion would produce.
    [DllImport("kernel32.dll")]
    private static extern uint GetACP();

    /// <summary>
    /// Unicode marshalling passes the string as UTF-16, which is what WideCharToMultiByte expects
    /// as input.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WideCharToMultiByte(
        uint codePage, uint flags, string str, int cchWideChar,
        IntPtr dst, int cbMultiByte, IntPtr defaultChar, IntPtr usedDefaultChar);

    private const uint CP_ACP = 0; // "The system default Windows ANSI code page."

    public static uint AnsiCodePage
    {
        // 0 means the code page could not be read, and it shows as acp=0 in the log.
        get { try { return GetACP(); } catch { return 0; } }
    }

    // One-line summary of the runtime locale.
    public static string LocaleLine()
    {
        try
        {
            return $"locale: acp={AnsiCodePage} · culture={System.Globalization.CultureInfo.CurrentCulture.Name}" +
                   $" · ui={System.Globalization.CultureInfo.CurrentUICulture.Name}";
        }
        catch (Exception e) { return "locale: unavailable (" + e.GetType().Name + ")"; }
    }

    public static unsafe byte[] Compile(string source, string entry, string profile)
    {
        // The ASCII encoder replaces each non-ASCII char with '?', so src.Length is exactly the
        // byte count handed to the compiler.
        byte[] src = Encoding.ASCII.GetBytes(source);
        // The array stays pinned while the native compiler reads from the pointer.
        fixed (byte* p = src)
        {
            Result hr = Compiler.Compile(
                (void*)p, (PointerUSize)(nuint)src.Length,
                "selrivio", null, null, entry, profile,
                (Vortice.D3DCompiler.ShaderFlags)0, (Vortice.D3DCompiler.EffectFlags)0,
                out Blob code, out Blob errors);
            // A missing bytecode blob counts as failure even if the HRESULT says success.
            if (hr.Failure || code == null)
            {
                // The error blob is ANSI text. Without one, the HRESULT text is logged instead.
                string msg = errors != null
                    ? Marshal.PtrToStringAnsi(errors.BufferPointer)
                    : hr.ToString();
                AppState.Log($"shader compile failed ({entry}/{profile}): {msg?.Trim()}");
                // The diagnosis runs on the original UTF-16 string, not the ASCII bytes, so
                // non-ASCII chars can still be found.
                AppState.Log("shader diag (" + entry + "): " + Diagnose(source));
                // Dispose here because the throw skips the disposals below.
                errors?.Dispose();
                throw new InvalidOperationException("shader compile failed (" + entry + "): " + msg);
            }
            // Copy the bytecode out before the blob that owns it is disposed.
            byte[] bytes = code.AsBytes();
            code.Dispose();
            errors?.Dispose();
            return bytes;
        }
    }

    // When the source is converted with WideCharToMultiByte(CP_ACP) into a
    // buffer sized by the UTF-16 char count, a code page on which non-ASCII
    // chars take more than one byte makes the conversion stop before the end
    // of the source, and the compiler never sees the tail.
    //
    // Diagnostic only: log chars, byte count, ACP and the first non-ASCII
    // positions so the shape of the failure is visible in the session log.
    private static string Diagnose(string source)
    {
        try
        {
            int chars = source.Length;
            int lines = 1;
            foreach (char c in source) if (c == '\n') lines++;
            // Per-char scan: count non-ASCII + sample first 4 positions.
            uint acp = AnsiCodePage;
            // -1 means the byte count could not be queried, and the verdict below handles that
            // case.
            int ansiBytes = AnsiByteCount(source, 0, chars);
            int nonAscii = 0;
            var firstSamples = new StringBuilder();
            int ln = 1, col = 1;
            for (int i = 0; i < chars; i++)
            {
                char c = source[i];
                if (c >= 128)
                {
                    nonAscii++;
                    if (nonAscii <= 4)
                        firstSamples.Append(nonAscii == 1 ? "" : " ")
                                    .Append($"U+{(int)c:X4}@{ln}:{col}");
                }
                if (c == '\n') { ln++; col = 1; } else col++;
            }
            var sb = new StringBuilder();
            sb.Append($"chars={chars} ansiBytes={ansiBytes} acp={acp} lines={lines}");
            sb.Append($" nonAscii={nonAscii}");
            if (nonAscii > 0)
                sb.Append($" [{firstSamples}{(nonAscii > 4 ? " …" : "")}]");

            // If the ANSI byte count differs from the char count, log the
            // line:column where a char-count-sized buffer would end.
            if (ansiBytes < 0)
                sb.Append(" → byte count unavailable; verdict unknown");
            else if (ansiBytes == chars)
                sb.Append(" → 1 byte per char on this code page, source reached the compiler intact; genuine HLSL error");
            else
            {
                // Example: 100 chars with 3 that take 2 bytes each gives ansiBytes 103, so
                // byteBloat is 3.
                int byteBloat = ansiBytes - chars;
                // Find the cut-point for a byte budget equal to the char count.
                int cut = CutIndex(source, chars);
                (int cutLn, int cutCol) = LineCol(source, cut);
                // CR and LF are escaped so the log entry stays on one line, and the tail is capped
                // at 40 chars.
                string showTail = source.Substring(cut).Replace("\r", "\\r").Replace("\n", "\\n");
                if (showTail.Length > 40) showTail = showTail.Substring(0, 40) + "…";
                sb.Append($" → ANSI buffer is {byteBloat} byte(s) longer than the length" +
                          $" passed; the compiler's copy ended at {cutLn}:{cutCol} (never saw: \"{showTail}\")" +
                          " — LOCALE TRUNCATION, see ShaderCompile.cs header");
            }
            return sb.ToString();
        }
        catch (Exception e) { return "diagnose failed: " + e.GetType().Name + ": " + e.Message; }
    }

    // Number of ANSI bytes WideCharToMultiByte will produce for source[start..start+count]
    // with destination=null (a query, not a conversion). -1 on failure.
    private static int AnsiByteCount(string source, int start, int count)
    {
        // An empty range returns 0 without calling the API, whose 0 result would otherwise map to
        // -1.
        if (count <= 0) return 0;
        try
        {
            // Skip the copy when the range is the whole string.
            string sub = start == 0 && count == source.Length
                ? source
                : source.Substring(start, count);
            int n = WideCharToMultiByte(CP_ACP, 0, sub, sub.Length, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
            return n > 0 ? n : -1;
        }
        catch { return -1; }
    }

    // Smallest index in `source` at which the accumulated ANSI byte count
    // would exceed `budget`.
    private static int CutIndex(string source, int budget)
    {
        long total = 0;
        int i = 0;
        while (i < source.Length)
        {
            // Count how many ANSI bytes the next UTF-16 char costs.
            int advance = char.IsHighSurrogate(source[i]) && i + 1 < source.Length ? 2 : 1;
            int delta = source[i] < 128
                ? 1
                : AnsiByteCount(source, i, advance);
            // If the query fails, assume one byte per UTF-16 unit.
            if (delta < 0) delta = advance;

            // This returns the start of the first char that does not fit, so the cut never splits
            // a pair.
            if (total + delta > budget) return i;
            total += delta;
            i += advance;
        }
        // The whole source fits within the budget.
        return source.Length;
    }

    /// <summary>
    /// Line and column are 1-based and count UTF-16 units, so '\r' takes a column.
    /// </summary>
    private static (int ln, int col) LineCol(string source, int index)
    {
        int ln = 1, col = 1;
        for (int i = 0; i < index && i < source.Length; i++)
        {
            if (source[i] == '\n') { ln++; col = 1; } else col++;
        }
        return (ln, col);
    }
}
