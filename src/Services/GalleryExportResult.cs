using System;
using System.Collections.Generic;
using System.Linq;
using MediaBridge.Models;

namespace MediaBridge.Services;

public sealed record GalleryExportResult(
    IReadOnlyList<GalleryExportedItem> ExportedItems,
    IReadOnlyList<GalleryOperationFailure> FailedItems,
    IReadOnlyList<GalleryMediaItem> SkippedItems,
    TimeSpan Duration,
    string DestinationDirectory,
    bool WasCanceled)
{
    public int ExportedFiles => ExportedItems.Count;

    public ulong ExportedBytes => ExportedItems.Aggregate(0UL, (sum, item) => sum + item.ExportedBytes);

    /// <summary>Files newly written to disk (excludes files already present in the destination).</summary>
    public int NewlyExportedFiles => ExportedItems.Count(item => !item.WasAlreadyPresent);

    public ulong NewlyExportedBytes => ExportedItems.Where(item => !item.WasAlreadyPresent).Aggregate(0UL, (sum, item) => sum + item.ExportedBytes);

    /// <summary>Files that the task found already in the destination and were not re-exported.</summary>
    public int AlreadyPresentFiles => ExportedItems.Count(item => item.WasAlreadyPresent);

    public ulong AlreadyPresentBytes => ExportedItems.Where(item => item.WasAlreadyPresent).Aggregate(0UL, (sum, item) => sum + item.ExportedBytes);

    public int FailedFiles => FailedItems.Count;

    public ulong FailedBytes => FailedItems.Aggregate(0UL, (sum, failure) => sum + failure.Item.SizeInBytes);

    public int SkippedFiles => SkippedItems.Count;

    public ulong SkippedBytes => SkippedItems.Aggregate(0UL, (sum, item) => sum + item.SizeInBytes);
}

public sealed record GalleryExportedItem(GalleryMediaItem Item, string DestinationPath, ulong ExportedBytes, bool WasAlreadyPresent = false);

public sealed record GalleryOperationFailure(GalleryMediaItem Item, string Message, string? Diagnostic = null);

public sealed record GalleryDeleteProgress(int ProcessedFiles, int TotalFiles, ulong ProcessedBytes, ulong TotalBytes, string CurrentFileName)
{
    public double Percentage => TotalBytes > 0
        ? ProcessedBytes * 100d / TotalBytes
        : TotalFiles != 0
            ? ProcessedFiles * 100d / TotalFiles
            : 100d;
}
