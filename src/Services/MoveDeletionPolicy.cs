/*
 * Chooses which selected assets a Move may delete after export, and returns none for other
 * operations, a canceled export or a requested cancellation.
 */
using MediaBridge.Models;

namespace MediaBridge.Services;

internal static class MoveDeletionPolicy
{
    internal static IReadOnlyList<GalleryMediaItem> GetDeletableAssets(
        GalleryTransferOperation operation, IReadOnlyList<GalleryMediaItem> selectedItems, GalleryExportResult exportResult, CancellationToken cancellationToken)
    {
        if (operation != GalleryTransferOperation.Move || exportResult.WasCanceled || cancellationToken.IsCancellationRequested)
            return [];

        var exportedPaths = exportResult.ExportedItems.Select(item => item.Item.DevicePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An asset qualifies only when every one of its files was exported, with paths compared
        // case-insensitively; an asset with no files passes All and is included.
        return selectedItems.Where(asset => asset.AssetFiles.All(
                file => exportedPaths.Contains(file.DevicePath)))
            .DistinctBy(asset => asset.DevicePath, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
