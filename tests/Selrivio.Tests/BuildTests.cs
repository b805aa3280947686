/*
 * Checks that AvcSps rewrites an H.264 SPS so it carries a VUI with no frame reordering, that Nals
 * splits an access unit at its start codes, and that ThaiWrap.Prepare leaves text unchanged
 * without a segmenter.
 */
using Selrivio.Core;

namespace Selrivio.Tests;

public class AvcSpsTests
{
    /// <summary>
    /// Unsigned Exp-Golomb: v+1 in binary after one zero per extra bit, so Ue(2) is 3 = "11",
    /// giving "011".
    /// </summary>
    private static string Ue(int v) => new string('0', Convert.ToString(v + 1, 2).Length - 1) + Convert.ToString(v + 1, 2);

    /// <summary>An SPS NAL from its RBSP bits: baseline 1280x720, one reference frame, then the VUI bits.</summary>
    private static byte[] Sps(string vui)
    {
        // Baseline profile 66, level 30, POC type 2; width 79 and height 44 give 80×16 = 1280 and
        // 45×16 = 720; the final 1 is the stop bit.
        var bits = "01000010" + "11000000" + "00011110" + Ue(0) + Ue(0) + Ue(2) + Ue(1) + "0" + Ue(79) + Ue(44) + "110" + vui + "1";
        bits = bits.PadRight((bits.Length + 7) / 8 * 8, '0');
        return [0x67, .. Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2))];
    }

    [Theory]
    [InlineData(false, -1)]
    [InlineData(true, -1)]
    [InlineData(true, 2)]
    [InlineData(true, 0)]
    public void LowLatencyVuiLeavesNoReordering(bool hasVui, int reorder)
    {
        // VUI: eight flags off up to pic_struct_present, then bitstream_restriction when reorder >= 0.
        var sps = Sps(!hasVui ? "0" : "1" + "00000000"
            + (reorder < 0 ? "0" : "11" + Ue(0) + Ue(0) + Ue(16) + Ue(16) + Ue(reorder) + Ue(3)));
        var rewritten = AvcSps.EnsureLowLatencyVui(sps, 30, out var change);
        var info = AvcSps.Parse(rewritten)!;
        Assert.Equal((true, true, 0u, 1280u, 720u), (info.Vui, info.BitstreamRestriction, info.Reorder, info.Width, info.Height));
        // Only reorder 0 already needs nothing, so it returns the same array and no change.
        Assert.Equal(reorder == 0, change is null && ReferenceEquals(sps, rewritten));
        if (!hasVui) Assert.Equal((true, 1u, 60u), (info.Timing, info.NumUnitsInTick, info.TimeScale));
    }

    [Fact]
    public void NalsSplitsOnBothStartCodes()
    {
        byte[] au = [0, 0, 0, 1, 0x67, 0xAA, 0, 0, 1, 0x68, 0xBB, 0, 0, 0, 1, 0x65, 0xCC, 0xDD, 0];
        Assert.Equal([(7, "67AA"), (8, "68BB"), (5, "65CCDD")], AvcSps.Nals(au).Select(n => (n.Type, Convert.ToHexString(n.Body))));
    }
}

public class ThaiWrapTests
{
    [Theory]
    [InlineData("Start 3D", "Start 3D")]
    [InlineData("เริ่มแปลงภาพสามมิติ", "เริ่มแปลงภาพสามมิติ")]
    public void WithoutASegmenterTextIsLeftAsItIs(string? text, string expected) =>
        Assert.Equal(expected, ThaiWrap.Prepare(text!));
}
