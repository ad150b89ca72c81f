/*
 * Tests exporting gallery assets from a fake device into a temporary folder. A file already there
 * with the same name and size is kept, and a name clash gets a numbered suffix. A failed or
 * canceled copy leaves no partial file. The result sorts every item into exported, failed or
 * skipped and reports progress in files and bytes.
 */
using System.IO;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public sealed class GalleryExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, deleted
    /// with its contents in Dispose.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("MediaBridgeTests").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private string Local(string name) => Path.Combine(directory, name);

    [Fact]
    public async Task ExportCopiesKeepsPresentRenamesClashesAndFailsWithoutPartialFile()
    {
        // IMG_0001 matches the device file's 10 bytes in size though not in content, and is
        // reported present and left untouched; IMG_0002 has 5 bytes against 20, so the copy goes
        // to IMG_0002_2.
        File.WriteAllBytes(Local("IMG_0001.JPG"), new byte[10]);
        File.WriteAllBytes(Local("IMG_0002.JPG"), new byte[5]);
        var source = new FakeGallerySource { FailingPath = "/DCIM/100APPLE/IMG_0004.JPG" }
            .Add("/DCIM/100APPLE/IMG_0001.JPG", 10)
            .Add("/DCIM/100APPLE/IMG_0002.JPG", 20)
            .Add("/DCIM/100APPLE/IMG_0003.HEIC", 30)
            .Add("/DCIM/100APPLE/IMG_0003.MOV", 40)
            .Add("/DCIM/100APPLE/IMG_0004.JPG", 50)
            // iOS reuses names in a later folder: the copy this run wrote is not that file.
            .Add("/DCIM/110APPLE/IMG_0003.HEIC", 30);
        var progress = new Recorder<GalleryDeleteProgress>();

        var result = await GalleryExportService.ExportAsync(source, source.Assets, directory, progress, default);

        Assert.Equal(
            [("IMG_0001.JPG", "IMG_0001.JPG", true), ("IMG_0002.JPG", "IMG_0002_2.JPG", false),
             ("IMG_0003.HEIC", "IMG_0003.HEIC", false), ("IMG_0003.MOV", "IMG_0003.MOV", false),
             ("IMG_0003.HEIC", "IMG_0003_2.HEIC", false)],
            result.ExportedItems.Select(item => (item.Item.Name, Path.GetFileName(item.DestinationPath), item.WasAlreadyPresent)));
        Assert.Equal(new byte[10], File.ReadAllBytes(Local("IMG_0001.JPG")));
        Assert.Equal(5, new FileInfo(Local("IMG_0002.JPG")).Length);
        // Device file bytes count up from 0, so these checks prove each whole file was copied.
        Assert.Equal(Enumerable.Range(0, 20).Select(index => (byte)index), File.ReadAllBytes(Local("IMG_0002_2.JPG")));
        // The second folder's HEIC clashes with the file this run just wrote, so it also takes the
        // _2 suffix.
        Assert.Equal(Enumerable.Range(0, 30).Select(index => (byte)index), File.ReadAllBytes(Local("IMG_0003_2.HEIC")));
        var failure = Assert.Single(result.FailedItems);
        Assert.Equal(("IMG_0004.JPG", "ExportCopyFailed", "read failed"), (failure.Item.Name, failure.Message, failure.Diagnostic));
        // The fake writes half of IMG_0004 before failing, yet no file of that name remains.
        Assert.False(File.Exists(Local("IMG_0004.JPG")));
        Assert.Empty(result.SkippedItems);
        Assert.False(result.WasCanceled);
        Assert.Equal(directory, result.DestinationDirectory);
        // Half of the video is copied after 10 + 20 + 30 bytes of the files before it.
        Assert.Contains(progress.Items, item => item is { CurrentFileName: "IMG_0003.MOV", ProcessedFiles: 3, TotalFiles: 6, ProcessedBytes: 80, TotalBytes: 180 });
    }

    [Fact]
    public async Task CancelRemovesTheFileBeingCopiedAndSkipsTheRest()
    {
        using var cancellation = new CancellationTokenSource();
        // Cancellation fires as B starts copying; the fake writes B's first half before the token
        // is checked, and that partial file must be removed.
        var source = new FakeGallerySource { OnCopy = path => { if (path.EndsWith("B.JPG")) cancellation.Cancel(); } }
            .Add("/DCIM/100APPLE/A.JPG", 10)
            .Add("/DCIM/100APPLE/B.JPG", 20)
            .Add("/DCIM/100APPLE/C.JPG", 30);

        var result = await GalleryExportService.ExportAsync(source, source.Assets, directory, null, cancellation.Token);

        Assert.True(result.WasCanceled);
        Assert.Equal(["A.JPG"], result.ExportedItems.Select(item => item.Item.Name));
        // B counts as skipped rather than failed, and C is never started.
        Assert.Equal(["B.JPG", "C.JPG"], result.SkippedItems.Select(item => item.Name));
        Assert.Empty(result.FailedItems);
        Assert.Equal([Local("A.JPG")], Directory.GetFiles(directory));
    }
}
