using Selrivio.Core;

namespace Selrivio.Tests;

// Direct3D, DXGI and Windows.Graphics.Capture are absent here, so these run the code's own
// no-device paths.
public class GpuPathTests
{
    [Fact]
    public void Capture_test_reports_failure_when_the_device_cannot_be_made()
    {
        Assert.False(CaptureCursorTest.Run());
        Assert.Contains("capturetest: failed", File.ReadAllText(AppLog.FilePath));
    }
}
