/*
 * Tests keyboard navigation, selection toggling, index ranges and tri-state month selection in the
 * gallery. Items inside a collapsed month are hidden from the list view but still reachable in the
 * tile view.
 */
using MediaBridge.Models;
using Xunit;

namespace MediaBridge.Tests;

public sealed class GalleryBrowsingTests
{
    /// <summary>
    /// Every item shares one folder, size 1 and the Unix epoch date, so only the name tells them
    /// apart.
    /// </summary>
    private static GalleryMediaItem Item(string name) => new("/DCIM/100APPLE/" + name, 1, DateTimeOffset.UnixEpoch);

    private static GalleryMediaItem[] ThreeMonthsWithMiddleCollapsed()
    {
        GalleryMediaItem[] items = [Item("A.JPG"), Item("B.JPG"), Item("C.JPG")];
        // The groups are discarded: the tests rely on each item staying tied to the month built
        // around it, which is how the collapsed April hides B.
        _ = new GalleryMonthGroup(2024, 5, [items[0]]);
        _ = new GalleryMonthGroup(2024, 4, [items[1]]) { IsExpanded = false };
        _ = new GalleryMonthGroup(2024, 3, [items[2]]);
        return items;
    }

    [Fact]
    public void MoveInListStepsOverCollapsedMonth()
    {
        var items = ThreeMonthsWithMiddleCollapsed();
        var cursor = new GalleryKeyboardCursor();

        // Moving down from A skips the hidden B and lands on C; moving up from C skips it the same
        // way.
        Assert.Same(items[2], cursor.MoveInList(items, items[0], down: true));
        Assert.Same(items[0], cursor.MoveInList(items, items[2], down: false));
        // Nothing visible above the first item: the cursor stays where it is.
        Assert.Same(items[0], cursor.MoveInList(items, items[0], down: false));
        // Only the item the cursor last rested on is marked current.
        Assert.Equal([true, false, false], items.Select(item => item.IsGalleryKeyboardCurrent));
    }

    [Fact]
    public void ToggleSkipsItemsOfCollapsedMonthOnlyInList()
    {
        var hidden = ThreeMonthsWithMiddleCollapsed()[1];
        var cursor = new GalleryKeyboardCursor();

        // In the list view a hidden item cannot be toggled and the call returns false; in tiles it
        // toggles both ways and becomes current.
        Assert.False(cursor.Toggle(hidden));
        Assert.False(hidden.IsSelected);
        Assert.True(cursor.Toggle(hidden, tiles: true));
        Assert.True(hidden.IsSelected);
        Assert.Same(hidden, cursor.Current);
        Assert.True(cursor.Toggle(hidden, tiles: true));
        Assert.False(hidden.IsSelected);
    }

    [Theory]
    [InlineData(1, 3, new[] { 1, 2, 3 })]
    [InlineData(3, 1, new[] { 1, 2, 3 })]
    [InlineData(1, 5, new int[0])]
    [InlineData(-1, 2, new int[0])]
    public void SelectionRangeCoversBothDirectionsAndNothingOutOfRange(int first, int second, int[] expected)
    {
        // Indexes point into the list and the range includes both ends whatever their order, so 3
        // and 1 give 1, 2, 3; an end outside 0..4 gives nothing.
        Assert.Equal(expected, SelectionRange.Create([0, 1, 2, 3, 4], first, second).Order());
    }

    [Fact]
    public void MonthSelectionFollowsItsItems()
    {
        GalleryMediaItem first = Item("A.JPG"), second = Item("B.JPG");
        var month = new GalleryMonthGroup(2024, 5, [first, second]);

        first.IsSelected = true;
        // A month with some but not all items selected reports null, and setting the month sets
        // every item.
        Assert.Null(month.IsSelected);
        second.IsSelected = true;
        Assert.True(month.IsSelected);
        month.IsSelected = false;
        Assert.Equal([false, false], new[] { first.IsSelected, second.IsSelected });
        Assert.False(month.IsSelected);
    }
}
