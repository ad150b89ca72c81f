/*
 * Tracks which gallery item has keyboard focus and moves that focus through a flat list or a tile
 * grid. SetCurrent is the single place that changes Current, clearing the flag on the old item and
 * setting it on the new one, and every move method ends by calling it. List moves skip items whose
 * month group is collapsed, while tile moves ignore groups and only clamp to the grid.
 */
using System.Windows.Input;

namespace MediaBridge.Models;

internal sealed class GalleryKeyboardCursor
{
    internal GalleryMediaItem? Current { get; private set; }

    internal void SetCurrent(GalleryMediaItem? item)
    {
        // Same item, including null to null, returns early so no flag is toggled and no change
        // notification is raised.
        if (ReferenceEquals(Current, item))
        {
            return;
        }

        if (Current is { } oldItem)
        {
            oldItem.IsGalleryKeyboardCurrent = false;
        }

        Current = item;
        if (item is not null)
        {
            item.IsGalleryKeyboardCurrent = true;
        }
    }

    internal GalleryMediaItem? MoveInList(
        IList<GalleryMediaItem> items,
        GalleryMediaItem? origin,
        bool down)
    {
        var originIndex = origin is null ? -1 : items.IndexOf(origin);
        var step = down ? 1 : -1;
        // With no usable origin the search starts just outside the list, so moving down begins at
        // index 0 and moving up begins at the last index.
        var candidateIndex = (originIndex >= 0 ? originIndex : (down ? -1 : items.Count)) + step;

        while (candidateIndex >= 0 && candidateIndex < items.Count)
        {
            var candidate = items[candidateIndex];
            if (IsInExpandedGroup(candidate))
            {
                SetCurrent(candidate);
                return Current;
            }

            candidateIndex += step;
        }

        // No visible item was found in that direction, so focus stays on the origin if its group
        // is still expanded and is cleared otherwise.
        SetCurrent(originIndex >= 0 && IsInExpandedGroup(items[originIndex])
            ? items[originIndex]
            : null);
        return Current;
    }

    internal GalleryMediaItem? MoveInTiles(
        IList<GalleryMediaItem> items,
        GalleryMediaItem? origin,
        int columns,
        Key key)
    {
        if (items.Count == 0)
        {
            SetCurrent(null);
            return null;
        }

        var originIndex = origin is null ? -1 : items.IndexOf(origin);
        if (originIndex < 0)
        {
            // Without an origin, Left and Up jump to the last tile and the other keys jump to the
            // first.
            SetCurrent(key is Key.Left or Key.Up ? items[^1] : items[0]);
            return Current;
        }

        var column = originIndex % columns;
        var candidateIndex = key switch
        {
            Key.Left when column > 0 => originIndex - 1,
            Key.Right when column < columns - 1 && originIndex < items.Count - 1 => originIndex + 1,
            Key.Up when originIndex >= columns => originIndex - columns,
            Key.Down when originIndex - column + columns < items.Count => Math.Min(originIndex + columns, items.Count - 1),
            _ => originIndex
        };

        SetCurrent(items[candidateIndex]);
        return Current;
    }

    internal bool Toggle(GalleryMediaItem? item, bool tiles = false)
    {
        // Tile mode skips the group check, so a selection can be toggled even when its group is
        // collapsed.
        if (item is null || (!tiles && !IsInExpandedGroup(item)))
        {
            return false;
        }

        SetCurrent(item);
        item.IsSelected = !item.IsSelected;
        return true;
    }

    internal static bool IsInExpandedGroup(GalleryMediaItem item)
    {
        // Items without a month group count as visible.
        return item.MonthGroup?.IsExpanded ?? true;
    }
}
