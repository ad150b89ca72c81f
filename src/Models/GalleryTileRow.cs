/*
 * Holds the gallery items shown together in one row of tiles.
 */
namespace MediaBridge.Models;

public sealed class GalleryTileRow(IReadOnlyList<GalleryMediaItem> items)
{
    public IReadOnlyList<GalleryMediaItem> Items { get; } = items;
}
