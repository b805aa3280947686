using System;
using System.Collections.Generic;

namespace Selrivio.Core;

/// <summary>
/// Parses an H.264 SPS and edits its VUI for low latency on the decoder side.
/// If the VUI has a bitstream_restriction with max_num_reorder_frames != 0, it is set to 0.
/// If there is a VUI but no restriction in it, a restriction with reorder = 0 is appended.
/// If there is no VUI at all, one is added: timing from fps plus a restriction with reorder = 0.
/// Without these fields the decoder takes the default reorder depth and buffers extra frames.
///
/// Everything before the edit is carried over bit for bit through Cursor, and the
/// emulation-prevention bytes are placed anew after the rewrite.
/// </summary>
public static class AvcSps
{
    /// <summary>NAL unit type (<c>nal_unit_type</c>): 5 — IDR, 1 — non-IDR, 7 — SPS, 8 — PPS.</summary>
    public static int NalType(byte b) => b & 0x1F;

    public static IEnumerable<(int Type, byte[] Body)> Nals(byte[] au)
    {
        var starts = new List<int>();
        for (var i = 0; i + 3 < au.Length; i++)
        {
            // The 4-byte form 00 00 00 01 is matched only when at least one byte follows it.
            if (au[i] == 0 && au[i + 1] == 0 && (au[i + 2] == 1 || (au[i + 2] == 0 && i + 4 < au.Length && au[i + 3] == 1)))
            {
                starts.Add(i + (au[i + 2] == 1 ? 3 : 4));
                i += 2;
            }
        }
        for (var s = 0; s < starts.Count; s++)
        {
            var st = starts[s];
            // Stepping back 3 bytes leaves the extra zero of a 4-byte start code; the trim below
            // removes it.
            var end = s + 1 < starts.Count ? starts[s + 1] - 3 : au.Length;
            while (end > st && au[end - 1] == 0) end--;         // trailing zeros are not part of the NAL body
            // Zero-length bodies are skipped.
            if (end - st >= 1) yield return (NalType(au[st]), au[st..end]);
        }
    }

    /// <summary>slice_type of the first slice (0 — P, 1 — B, 2 — I), or -1 if it could not be parsed.</summary>
    public static int SliceType(byte[] nal)
    {
        // The first ue is first_mb_in_slice. Slice types 5..9 fold onto 0..4.
        try { var r = new Reader(Unescape(nal)); r.Ue(); return (int)(r.Ue() % 5); }
        catch { return -1; }
    }

    public sealed record Info(int Profile, int Level, uint NumRef,
        uint Width, uint Height,
        bool Vui, bool BitstreamRestriction, uint Reorder, uint MaxDecBuf,
        bool Timing, uint NumUnitsInTick, uint TimeScale);

    public static Info? Parse(byte[] spsNal)
    {
        try { return Walk(spsNal, null, 0, out _); } catch { return null; }
    }

    /// <summary>
    /// Returns the SPS with max_num_reorder_frames = 0, appending a VUI or bitstream_restriction
    /// if they are missing. <paramref name="change"/> is what was changed, or null if the SPS is
    /// already fine or could not be parsed (then the original SPS is returned).
    /// </summary>
    public static byte[] EnsureLowLatencyVui(byte[] spsNal, int fps, out string? change)
    {
        change = null;
        try
        {
            var w = new Writer();
            // The writer receives every bit Walk reads. A null change means nothing needs
            // patching, and the buffer is dropped.
            _ = Walk(spsNal, w, fps, out var walked);
            if (walked is null) return spsNal;
            change = walked;
            // The original NAL header byte is reused; only the RBSP is re-escaped.
            return Escape(spsNal[0], w.Bytes);
        }
        catch { return spsNal; }
    }

    private static Info Walk(byte[] nal, Writer? w, int fps, out string? change)
    {
        change = null;
        var r = new Cursor(new Reader(Unescape(nal)), w);
        var profile = (int)r.Bits(8);
        r.Bits(8);                                              // constraint_set_flags + reserved
        var level = (int)r.Bits(8);
        r.Ue();                                                 // sps_id
        uint chroma = 1;
        // Only these profiles carry chroma_format_idc and bit depths. All others are implied
        // 4:2:0, hence the default chroma = 1.
        if (profile is 44 or 83 or 86 or 100 or 110 or 118 or 122 or 128 or 134 or 135 or 138 or 139 or 244)
        {
            chroma = (uint)r.Ue();
            if (chroma == 3) r.Bits(1);
            r.Ue(); r.Ue();                                     // bit depth luma/chroma
            r.Bits(1);                                          // qpprime
            if (r.Bits(1) == 1)                                 // seq_scaling_matrix_present_flag
                for (var i = 0; i < (chroma != 3 ? 8 : 12); i++)
                    if (r.Bits(1) == 1) SkipScalingList(r, i < 6 ? 16 : 64);
        }
        r.Ue();                                                 // log2_max_frame_num_minus4
        var pocType = r.Ue();
        if (pocType == 0) r.Ue();
        else if (pocType == 1) { r.Bits(1); r.Se(); r.Se(); var cycle = r.Ue(); for (ulong i = 0; i < cycle; i++) r.Se(); }
        var numRef = (uint)r.Ue();
        r.Bits(1);                                              // gaps_in_frame_num
        var mbsW = r.Ue() + 1;
        var mbsH = r.Ue() + 1;
        var frameOnly = r.Bits(1);
        if (frameOnly == 0) r.Bits(1);
        r.Bits(1);                                              // direct_8x8
        ulong cropL = 0, cropR = 0, cropT = 0, cropB = 0;
        if (r.Bits(1) == 1)                                    // frame_cropping
        {
            cropL = r.Ue(); cropR = r.Ue(); cropT = r.Ue(); cropB = r.Ue();
        }
        // See the 14496-10 spec: CropUnitX = chromaArrayType==0 ? 1 : SubWidthC, CropUnitY =
        // chromaArrayType==0 ? (2 − frame_only) : SubHeightC * (2 − frame_only).
        uint subWidthC = chroma is 1 or 2 ? 2u : 1u;
        uint subHeightC = chroma == 1 ? 2u : 1u;
        var cropUnitX = chroma == 0 ? 1u : subWidthC;
        // Example for 1920x1080 4:2:0 progressive: mbsW=120, mbsH=68, cropB=4, cropUnitY=2, so ch
        // = 68*16 - 2*4 = 1080.
        var cropUnitY = (chroma == 0 ? 1u : subHeightC) * (2u - frameOnly);
        var cw = (uint)(mbsW * 16 - cropUnitX * (cropL + cropR));
        var ch = (uint)((2u - frameOnly) * mbsH * 16 - cropUnitY * (cropT + cropB));
        // below is the VUI (or one is appended). The vui_parameters_present flag is always written as 1.
        var vuiPresent = r.Reader.Bit();
        w?.Bit(true);
        var hasRestriction = false;
        var timingPresent = false;
        uint reorder = 0, maxDec = 0, numUnitsInTick = 0, timeScale = 0;
        if (vuiPresent)
        {
            // Only aspect_ratio_idc 255 (Extended_SAR) is followed by 16-bit sar_width and
            // sar_height.
            if (r.Bits(1) == 1 && r.Bits(8) == 255) r.Bits(32);          // aspect_ratio_idc==EXT + sar
            if (r.Bits(1) == 1) r.Bits(1);                               // overscan_info
            // Four bits hold video_format and full_range. The colour description is three 8-bit
            // fields.
            if (r.Bits(1) == 1) { r.Bits(4); if (r.Bits(1) == 1) r.Bits(24); }  // color_specification
            if (r.Bits(1) == 1) { r.Ue(); r.Ue(); }                      // chroma_info
            timingPresent = r.Bits(1) == 1;
            if (timingPresent) { numUnitsInTick = r.Bits(32); timeScale = r.Bits(32); r.Bits(1); }  // fixed_frame_rate
            var nalHrd = r.Bits(1) == 1;                          // nal_hrd_parameters
            if (nalHrd) SkipHrd(r);
            var vclHrd = r.Bits(1) == 1;                          // vcl_hrd_parameters
            if (vclHrd) SkipHrd(r);
            if (nalHrd || vclHrd) r.Bits(1);                             // low_delay_hrd
            r.Bits(1);                                          // pic_struct_present
            // The flag is read past the Cursor like vui_parameters_present: the output always
            // carries 1, and a missing restriction is written in below.
            hasRestriction = r.Reader.Bit();
            w?.Bit(true);
            if (hasRestriction)
            {
                r.Bits(1);                                       // motion_vectors_over_pic_boundaries
                r.Ue(); r.Ue(); r.Ue(); r.Ue();                  // max_bytes/bits_per_mb_denom, log2_mv_h/v
                // Both values bypass the Cursor, so the writer gets the replacements below rather
                // than the originals.
                reorder = (uint)r.Reader.Ue(); maxDec = (uint)r.Reader.Ue();
                // reorder and dec buffering are not copied but written anew: reorder = 0,
                // the buffer no smaller than the number of reference frames.
                if (w != null)
                {
                    // max_dec_frame_buffering is never smaller than the number of reference
                    // frames.
                    w.Ue(0); w.Ue(Math.Max(maxDec, numRef));
                    // If reorder is already 0, change stays null and EnsureLowLatencyVui discards
                    // the rewritten bits, returning the input SPS.
                    if (reorder != 0) change = $"max_num_reorder_frames {reorder} -> 0";
                }
            }
            else if (w != null)
            { WriteRestriction(w, numRef); change = "added bitstream_restriction (reorder=0) to the existing VUI"; }
        }
        else if (w != null)
        {
            // No VUI at all — write our own: timing (1 / 2·fps) and bitstream_restriction with reorder = 0.
            w.Bit(false); w.Bit(false); w.Bit(false); w.Bit(false);   // ar/overscan/colour/chroma
            w.Bit(true);                                              // timing_info_present
            w.Bits(1, 32);                                            // num_units_in_tick
            // With num_units_in_tick = 1, frame rate = time_scale / 2, e.g. fps 30 gives
            // time_scale 60. Max guards against a zero time_scale.
            w.Bits((uint)(Math.Max(fps, 1) * 2), 32);                 // time_scale
            w.Bit(true);                                              // fixed_frame_rate
            w.Bit(false); w.Bit(false); w.Bit(false);                 // nal_hrd/vcl_hrd/pic_struct_present
            w.Bit(true);                                              // bitstream_restriction
            WriteRestriction(w, numRef);
            change = $"no VUI in the encoder's SPS -> injected one (timing {fps} fps + bitstream_restriction reorder=0)";
        }
        // rbsp_stop_one_bit and then zero padding to a byte boundary. They are written only when
        // the rewrite is kept.
        if (w != null && change != null) { w.Bit(true); w.Align(); }
        return new(profile, level, numRef, cw, ch, vuiPresent, hasRestriction, reorder, maxDec, timingPresent, numUnitsInTick, timeScale);
    }

    private static void WriteRestriction(Writer w, uint numRef)
    {
        w.Bit(true);                                           // motion_vectors_over_pic_boundaries
        w.Ue(0); w.Ue(0);                                      // max_bytes_per_pic_denom / max_bits_per_mb_denom
        w.Ue(16); w.Ue(16);                                    // log2_max_mv_length horizontal / vertical
        w.Ue(0);                                               // reorder = 0
        // At least 1 even when the SPS declares zero reference frames.
        w.Ue(Math.Max(numRef, 1));                             // dec buffering: no smaller than the DPB
    }

    private static void SkipHrd(Cursor c)
    {
        var cpbCnt = c.Ue() + 1;
        c.Bits(4); c.Bits(4);
        for (ulong i = 0; i < cpbCnt; i++) { c.Ue(); c.Ue(); c.Bits(1); }
        // These are four 5-bit length fields.
        c.Bits(20);                                             // delay_length_minus1*2 + length_minus1
    }

    private static void SkipScalingList(Cursor c, int size)
    {
        long last = 8, next = 8;
        for (var j = 0; j < size; j++)
        {
            // A next of 0 ends delta coding; the remaining entries repeat the last value.
            if (next != 0)
            {
                var delta = c.Se();
                next = (last + delta + 256) % 256;
            }
            last = next == 0 ? last : next;
        }
    }

    /// <summary>NAL without start code → RBSP (removes the emulation-prevention bytes).</summary>
    private static List<byte> Unescape(byte[] nal)
    {
        var rbsp = new List<byte>(nal.Length);
        var zeros = 0;
        // Index 0 is the one-byte NAL header, which is not part of the RBSP.
        for (var i = 1; i < nal.Length; i++)
        {
            // In 00 00 03 the 03 is dropped. The zero count restarts so the following bytes are
            // kept.
            if (zeros >= 2 && nal[i] == 3) { zeros = 0; continue; }
            zeros = nal[i] == 0 ? zeros + 1 : 0;
            rbsp.Add(nal[i]);
        }
        return rbsp;
    }

    /// <summary>RBSP → NAL with header and emulation-prevention bytes.</summary>
    private static byte[] Escape(byte header, List<byte> rbsp)
    {
        var b = new List<byte>(rbsp.Count + 8) { header };
        var zeros = 0;
        foreach (var v in rbsp)
        {
            // Example: 00 00 01 becomes 00 00 03 01, so no start code appears inside the NAL.
            if (zeros >= 2 && v <= 3) { b.Add(3); zeros = 0; }
            zeros = v == 0 ? zeros + 1 : 0;
            b.Add(v);
        }
        return b.ToArray();
    }

    private sealed class Reader(List<byte> d)
    {
        private int _byte, _bit;
        public bool Bit()
        {
            if (_byte >= d.Count) throw new InvalidOperationException("sps eof");
            var b = (d[_byte] >> (7 - _bit) & 1) != 0;
            if (++_bit == 8) { _bit = 0; _byte++; }
            return b;
        }
        public uint Bits(int n) { uint v = 0; for (var i = 0; i < n; i++) v = v << 1 | (Bit() ? 1u : 0u); return v; }
        public ulong Ue()
        {
            var zeros = 0;
            // More than 32 leading zeros is rejected as malformed.
            while (!Bit()) { if (++zeros > 32) throw new InvalidOperationException("bad ue"); }
            ulong v = 0;
            for (var i = 0; i < zeros; i++) v = v << 1 | (Bit() ? 1ul : 0);
            // Example: bits 00111 give zeros=2, v=3, result 3+3 = 6.
            return ((1UL << zeros) - 1) + v;
        }
        /// <summary>
        /// The mapping is 1→1, 2→−1, 3→2, 4→−2.
        /// </summary>
        public long Se() { var v = Ue(); return (v & 1) == 1 ? (long)((v + 1) / 2) : -(long)(v / 2); }
    }

    private sealed class Writer
    {
        public readonly List<byte> Bytes = [];
        private int _bit;
        public void Bit(bool v)
        {
            if (_bit == 0) Bytes.Add(0);
            if (v) Bytes[^1] |= (byte)(1 << (7 - _bit));
            _bit = (_bit + 1) % 8;
        }
        public void Bits(uint v, int n) { for (var i = n - 1; i >= 0; i--) Bit((v >> i & 1) != 0); }
        public void Ue(ulong v)
        {
            var x = v + 1;
            // len is the bit length of v+1. Example: v=6 → x=7, written as 00 111.
            var len = 64 - System.Numerics.BitOperations.LeadingZeroCount(x);
            for (var i = 0; i < len - 1; i++) Bit(false);
            for (var i = len - 1; i >= 0; i--) Bit((x >> i & 1) != 0);
        }
        /// <summary>
        /// Inverse of Reader.Se: positive v maps to odd codes, zero and negative v to even codes.
        /// </summary>
        public void Se(long v) => Ue(v > 0 ? (ulong)(2 * v - 1) : (ulong)(-2 * v));
        public void Align() { while (_bit != 0) Bit(false); }
    }

    /// <summary>Reads and at the same time rewrites what it read into the Writer — one code path, so the two never drift apart.</summary>
    private sealed class Cursor(Reader r, Writer? w)
    {
        public readonly Reader Reader = r;
        public uint Bits(int n) { var v = Reader.Bits(n); w?.Bits(v, n); return v; }
        public ulong Ue() { var v = Reader.Ue(); w?.Ue(v); return v; }
        public long Se() { var v = Reader.Se(); w?.Se(v); return v; }
    }
}
