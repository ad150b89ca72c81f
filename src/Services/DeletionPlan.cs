using System.IO;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// Splits a selection into ordinary assets and edited ones. Assets are
/// de-duplicated by device path and ordered by date; edited assets that
/// contain a PNG file come last.
/// </summary>
internal sealed record DeletionPlan(
    IReadOnlyList<GalleryMediaItem> Ordinary,
    IReadOnlyList<GalleryMediaItem> Edited)
{
    internal static DeletionPlan Create(IReadOnlyList<GalleryMediaItem> items)
    {
        // Duplicate paths differing only in case collapse to the first item, before ordering by
        // date.
        var assets = items
            .DistinctBy(item => item.DevicePath, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Date)
            .ToArray();
        return new DeletionPlan(
            assets.Where(item => !IsEdited(item)).ToArray(),
            assets.Where(IsEdited).OrderBy(ContainsPng).ToArray());
    }

    /// <summary>
    /// An asset counts as edited when it has a sidecar or an IMG_E file, or
    /// otherwise when it holds more than one photo file.
    /// </summary>
    internal static bool IsEdited(GalleryMediaItem item) =>
        !item.AssetFiles.Any(file => file.IsSidecar || Path.GetFileNameWithoutExtension(file.Name).StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase))
            ? item.AssetFiles.Count(file => file.IsPhoto) > 1
            : true;

    /// <summary>
    /// Matches the extension regardless of case, so "IMG_1.PNG" counts.
    /// </summary>
    internal static bool ContainsPng(GalleryMediaItem item) =>
        item.AssetFiles.Any(file => Path.GetExtension(file.Name).Equals(".png", StringComparison.OrdinalIgnoreCase));
}
