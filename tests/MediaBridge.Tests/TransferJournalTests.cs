/*
 * Checks two parts of transfer bookkeeping: the policy that decides which assets a move may delete
 * after export, and the journal that writes a run's report to a log file. The journal theory
 * passes four-item export and delete results through OperationJournalService.Create for each
 * operation kind. It then checks where the log lands, that the report text matches the file, and
 * the counts.
 */
using System.IO;
using MediaBridge.Models;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public class TransferJournalTests
{
    private static readonly AppleDeviceInfo Device = new("udid-1", "iPhone14,2", "Phone");
    private static readonly DateTimeOffset StartedAt = new(2024, 3, 5, 14, 7, 9, TimeSpan.Zero);

    private static GalleryMediaItem Item(string name, ulong size) =>
        new("/DCIM/100APPLE/" + name, size, StartedAt);

    [Fact]
    public void MoveDeletionPolicyKeepsAssetWithUnexportedFile()
    {
        var live = Item("IMG_0001.HEIC", 100);
        var video = Item("IMG_0001.MOV", 50);
        live.AssetFiles = [live, video];
        var photo = Item("IMG_0002.JPG", 10);
        var export = new GalleryExportResult(
            [new(live, "/out/IMG_0001.HEIC", 100), new(photo, "/out/IMG_0002.JPG", 10)],
            [new(video, "copy failed")], [], TimeSpan.Zero, "/out", false);

        // live is kept because its companion video failed to export, while photo had its only file
        // exported, so photo alone may be deleted.
        Assert.Equal([photo], MoveDeletionPolicy.GetDeletableAssets(
            GalleryTransferOperation.Move, [live, photo], export, CancellationToken.None));
    }

    /// <summary>
    /// Without confirmation a move skips deleting all four; with confirmation a and c count as
    /// deleted, b was already gone and d failed, which leaves one file remaining.
    /// </summary>
    [Theory]
    [InlineData(GalleryTransferOperation.Export, false, 0, 0, 4, 1)]
    [InlineData(GalleryTransferOperation.Move, false, 0, 4, 4, 1)]
    [InlineData(GalleryTransferOperation.Move, true, 2, 0, 1, 3)]
    [InlineData(GalleryTransferOperation.Delete, true, 2, 0, 1, 3)]
    public void JournalIsWrittenWithTheReportsCounts(
        GalleryTransferOperation operation, bool deleteConfirmed,
        int deleted, int skipped, int remaining, int warnings)
    {
        GalleryMediaItem a = Item("IMG_0001.JPG", 10), b = Item("IMG_0002.JPG", 20),
            c = Item("IMG_0003.JPG", 30), d = Item("IMG_0004.JPG", 40);
        bool isDelete = operation == GalleryTransferOperation.Delete;
        // Delete runs have no export folder, so the log is expected under the local application
        // data folder instead.
        var destination = isDelete ? string.Empty : Directory.CreateTempSubdirectory().FullName;
        var export = isDelete
            ? new GalleryExportResult([], [], [], TimeSpan.Zero, destination, false)
            : new GalleryExportResult(
                [new(a, Path.Combine(destination, a.Name), 10), new(b, Path.Combine(destination, b.Name), 20, true),
                 new(c, Path.Combine(destination, c.Name), 30), new(d, Path.Combine(destination, d.Name), 40)],
                [], [], TimeSpan.Zero, destination, false);
        // c went to Recently Deleted and stayed there; b was there before the run.
        var deleteResult = deleteConfirmed
            ? new GalleryDeleteResult([a, c], [new(d, "failed")], [], TimeSpan.Zero, false, "", [b], [c])
            : null;
        if (!isDelete)
        {
            // An existing log whose name is built from StartedAt makes the report take the _2
            // suffix instead of reusing that name.
            File.WriteAllText(Path.Combine(destination, "MediaBridge_20240305_140709.log"), "earlier run");
        }

        var report = OperationJournalService.Create(
            operation, Device, 4, 100, export, deleteConfirmed, deleteResult,
            StartedAt, TimeSpan.FromSeconds(3), ["caller warning"]);
        try
        {
            var expectedDirectory = isDelete
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaBridge", "Logs")
                : destination;
            Assert.Equal(expectedDirectory, Path.GetDirectoryName(report.LogFilePath));
            if (!isDelete)
            {
                Assert.Equal("MediaBridge_20240305_140709_2.log", Path.GetFileName(report.LogFilePath));
            }

            Assert.Equal(report.LogText, File.ReadAllText(report.LogFilePath));
            Assert.Equal(deleted, report.DeletedFiles);
            Assert.Equal(skipped, report.DeleteSkippedFiles);
            Assert.Equal(remaining, report.RemainingFiles);
            Assert.Equal(warnings, report.Warnings.Count);
        }
        finally
        {
            // Delete runs write into the shared application log folder, so only their file is
            // removed there, while other runs remove their whole temporary folder.
            if (isDelete)
            {
                File.Delete(report.LogFilePath);
            }
            else
            {
                Directory.Delete(destination, true);
            }
        }
    }
}
