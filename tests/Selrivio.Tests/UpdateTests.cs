/*
 * Checks UpdateCheck.IsNewer's version comparison and that Updater.Perform refuses a download that
 * fails or does not match its checksum.
 */
using Selrivio.Core;

namespace Selrivio.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.3", "1.3.0", false)]
    [InlineData("1.3.1", "1.3", true)]
    [InlineData("1.2.9", "1.3.0", false)]
    [InlineData("1.x.1", "1.0.0", true)]
    public void IsNewerComparesPartsAsNumbers(string remote, string local, bool newer) =>
        Assert.Equal(newer, UpdateCheck.IsNewer(remote, local));

    [Theory]
    [InlineData(200, "checksum")]
    [InlineData(404, "download")]
    public async Task DownloadThatIsNotTheReleasedFileIsRefused(int status, string step)
    {
        var port = TestEnvironment.FreePort();
        // Every request gets the same short text, which is not the file that the Sha256 field
        // describes.
        using var server = new Loopback(port, (_, _, _) => (status, "not the installer"));
        var update = new AppUpdatePayload { Url = $"http://127.0.0.1:{port}/Selrivio-Setup.exe", Sha256 = new string('0', 64) };
        var e = await Assert.ThrowsAsync<UpdaterException>(() => Updater.Perform(update, (_, _) => { }));
        // The exception message names the failing step: a 200 reply fails at the checksum step and
        // a 404 at the download step.
        Assert.Equal(step, e.Message);
    }
}
