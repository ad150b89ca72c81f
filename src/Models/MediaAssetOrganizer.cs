/*
 * Groups device files that share a folder and normalized base name into one asset, represented by
 * a chosen primary item whose AssetFiles lists every member. GroupRelatedFiles keys files with
 * GetAssetKey and picks the representative with ChoosePrimary; ExpandFiles flattens assets back
 * into distinct files by device path.
 */
using System.IO;

namespace MediaBridge.Models;

internal static class MediaAssetOrganizer
{
    internal static IReadOnlyList<GalleryMediaItem> GroupRelatedFiles(IReadOnlyList<GalleryMediaItem> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        List<GalleryMediaItem> assets = new(files.Count);

        // Items that are neither photo, video nor sidecar are dropped before grouping, and groups
        // holding only sidecars are skipped below.
        foreach (IGrouping<string, GalleryMediaItem> group in files
                     .Where(file => file.IsPhoto || file.IsVideo || file.IsSidecar)
                     .GroupBy(GetAssetKey, StringComparer.OrdinalIgnoreCase))
        {
            List<GalleryMediaItem> members = group.ToList();
            if (!members.Any(file => file.IsPhoto || file.IsVideo))
                continue;

            GalleryMediaItem primary = ChoosePrimary(members);
            // Export order is photos, videos, sidecars, then anything else, with ties broken by
            // name.
            primary.AssetFiles = members
                .OrderBy(GetExportOrder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            assets.Add(primary);
        }

        // Newest first; equal dates sort by name.
        return assets
            .OrderByDescending(item => item.Date)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    internal static IReadOnlyList<GalleryMediaItem> ExpandFiles(IEnumerable<GalleryMediaItem> assets) =>
        assets.SelectMany(asset => asset.AssetFiles)
            .DistinctBy(item => item.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    internal static string GetAssetKey(GalleryMediaItem item)
    {
        // Backslashes become slashes so keys compare alike for either separator; a path with no
        // folder gives a key like "/IMG_0001".
        string folder = Path.GetDirectoryName(item.DevicePath)?.Replace('\\', '/') ?? string.Empty;
        string basename = Path.GetFileNameWithoutExtension(item.Name);
        // Both prefixes are five characters and collapse to IMG_, so IMG_E0001.JPG and a sidecar
        // IMG_O0001 join IMG_0001.HEIC under one key.
        if (basename.StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase) ||
            (item.IsSidecar && basename.StartsWith("IMG_O", StringComparison.OrdinalIgnoreCase)))
        {
            basename = "IMG_" + basename[5..];
        }
        return folder + "/" + basename;
    }

    private static GalleryMediaItem ChoosePrimary(IReadOnlyList<GalleryMediaItem> members) =>
        members.OrderBy(GetPrimaryOrder).ThenByDescending(item => item.Date).First();

    private static int GetPrimaryOrder(GalleryMediaItem item)
    {
        string basename = Path.GetFileNameWithoutExtension(item.Name);
        if (item.IsPhoto && basename.StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (item.IsPhoto)
            return 1;
        if (item.IsVideo)
            return 2;
        return item.IsSidecar ? 4 : 3;
    }

    private static int GetExportOrder(GalleryMediaItem item) =>
        item.IsPhoto ? 0 : item.IsVideo ? 1 : item.IsSidecar ? 2 : 3;
}
