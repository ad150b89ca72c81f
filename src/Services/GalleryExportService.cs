using System.Diagnostics;
using System.IO;
using MediaBridge.Localization;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// Copies every file of the chosen assets into a local folder. It never throws for a failed or
/// canceled file: each one ends as exported, failed or skipped in the result.
/// </summary>
internal static class GalleryExportService
{
    internal static Task<GalleryExportResult> ExportAsync(string udid, IReadOnlyList<GalleryMediaItem> assets, string destinationDirectory, IProgress<GalleryDeleteProgress>? progress, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var session = AfcNative.OpenSession(udid);
            return Export(new AfcGalleryFileSource(session), assets, destinationDirectory, progress, cancellationToken);
        });
    }

    internal static Task<GalleryExportResult> ExportAsync(IGalleryFileSource source, IReadOnlyList<GalleryMediaItem> assets, string destinationDirectory, IProgress<GalleryDeleteProgress>? progress, CancellationToken cancellationToken)
    {
        return Task.Run(() => Export(source, assets, destinationDirectory, progress, cancellationToken));
    }

    private static GalleryExportResult Export(IGalleryFileSource source, IReadOnlyList<GalleryMediaItem> assets, string destinationDirectory, IProgress<GalleryDeleteProgress>? progress, CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        var files = MediaAssetOrganizer.ExpandFiles(assets);
        var totalBytes = files.Aggregate(0UL, (sum, file) => sum + file.SizeInBytes);
        List<GalleryExportedItem> exported = [];
        List<GalleryOperationFailure> failed = [];
        List<GalleryMediaItem> skipped = [];
        ulong processedBytes = 0;
        var wasCanceled = false;
        HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            if (wasCanceled || cancellationToken.IsCancellationRequested)
            {
                wasCanceled = true;
                skipped.Add(file);
                continue;
            }

            progress?.Report(new GalleryDeleteProgress(index, files.Count, processedBytes, totalBytes, file.Name));
            var (path, isPresent) = GetDestination(destinationDirectory, file, taken);
            taken.Add(path);
            if (isPresent)
            {
                exported.Add(new GalleryExportedItem(file, path, file.SizeInBytes, WasAlreadyPresent: true));
                processedBytes += file.SizeInBytes;
                continue;
            }

            var created = false;
            try
            {
                ulong copiedBytes;
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    copiedBytes = source.CopyFileTo(
                        file.DevicePath,
                        output,
                        // The copy reports its running total, added to the bytes of the files before it.
                        bytes => progress?.Report(new GalleryDeleteProgress(index, files.Count, processedBytes + bytes, totalBytes, file.Name)),
                        cancellationToken);
                }
                exported.Add(new GalleryExportedItem(file, path, copiedBytes));
            }
            catch (Exception exception)
            {
                // Only a file this run created is removed, so no partial copy stays behind and a
                // file that appeared under the same name meanwhile is left alone.
                if (created)
                    DeletePartialFile(path);
                if (exception is OperationCanceledException)
                {
                    wasCanceled = true;
                    skipped.Add(file);
                    continue;
                }
                failed.Add(new GalleryOperationFailure(file, LocalizationService.Format("ExportCopyFailed", file.Name), exception.GetBaseException().Message));
            }
            processedBytes += file.SizeInBytes;
        }

        return new GalleryExportResult(exported, failed, skipped, timer.Elapsed, destinationDirectory, wasCanceled);
    }

    /// <summary>
    /// A same-named file of the same size counts as this file already exported; one of another
    /// size moves the copy to the next free name, e.g. IMG_0001.JPG, then IMG_0001_2.JPG, then
    /// _3. Those numbered names are checked for the same size too, so a second export of a clashing
    /// file finds its earlier copy. A path this run already wrote or matched is never a match: iOS
    /// reuses names across DCIM folders, so that file belongs to another device file.
    /// </summary>
    private static (string Path, bool IsPresent) GetDestination(string destinationDirectory, GalleryMediaItem file, IReadOnlySet<string> taken)
    {
        var baseName = Path.GetFileNameWithoutExtension(file.Name);
        var extension = Path.GetExtension(file.Name);
        var path = Path.Combine(destinationDirectory, file.Name);
        var suffix = 2;
        while (File.Exists(path))
        {
            if (!taken.Contains(path) && new FileInfo(path).Length == (long)file.SizeInBytes)
                return (path, true);
            path = Path.Combine(destinationDirectory, $"{baseName}_{suffix}{extension}");
            suffix++;
        }
        return (path, false);
    }

    private static void DeletePartialFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A cleanup failure must not replace the result of the whole export.
        }
    }
}
