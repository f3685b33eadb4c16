/*
 * Tests the update check and download through AppUpdater against the service stand-in, which
 * offers the test assembly as a newer release.
 */
using System.IO;

namespace Jalvavel.Subtitle.Tests;

[Collection("Service")]
public class AppUpdaterTests
{
    /// <summary>
    /// Keeps every reported fraction in order, so the test can read the last one after the
    /// download.
    /// </summary>
    private sealed class Fractions : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task ANewerReleaseIsDownloadedIntoItsOwnFolderUnderTheUpdateRoot()
    {
        var updater = new AppUpdater();
        var release = await updater.CheckAsync("en", default);
        Assert.Equal(new Version(1, 0, 0), release!.Version);

        var progress = new Fractions();
        var update = await updater.DownloadAsync(release, progress, default);
        try
        {
            // Two GetDirectoryName steps from the file must land on UpdateRoot, so the file sits
            // in exactly one subfolder of it, as in UpdateRoot/x/Jalvavel.Subtitle.exe.
            Assert.Equal(AppUpdater.UpdateRoot, Path.GetDirectoryName(Path.GetDirectoryName(update.Path)));
            Assert.Equal(File.ReadAllBytes(ServiceFixture.Release), File.ReadAllBytes(update.Path));
            Assert.Equal(1, progress[^1]);
        }
        finally
        {
            // Removes that per-download folder with its contents, even when an assertion above
            // fails.
            Directory.Delete(Path.GetDirectoryName(update.Path)!, true);
        }
    }

    [Fact]
    public async Task NoContentMeansNoUpdateAndAWrongHashLeavesNoFile()
    {
        var updater = new AppUpdater();
        // The next check must still return a release, so the scripted 204 is expected to answer a
        // single request only.
        ServiceFixture.Scripted = 204;
        Assert.Null(await updater.CheckAsync("en", default));

        // The record is copied with a Sha256 of "00", which cannot equal the real hash of the
        // file.
        var release = (await updater.CheckAsync("en", default))! with { Sha256 = "00" };
        // The root is created first so that the GetFiles snapshot does not throw when no update
        // has been downloaded yet.
        Directory.CreateDirectory(AppUpdater.UpdateRoot);
        string[] Downloads() => Directory.GetFiles(AppUpdater.UpdateRoot, "Jalvavel.Subtitle.exe", SearchOption.AllDirectories);
        var before = Downloads();
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(release, new Fractions(), default));
        // The same set of files before and after the failing download shows that the mismatched
        // download was not left behind.
        Assert.Equal(before, Downloads());
    }
}
