/*
 * Builds the set of items between two indexes, inclusive, given in either order.
 */
namespace MediaBridge.Models;

internal static class SelectionRange
{
    internal static HashSet<T> Create<T>(IReadOnlyList<T> items, int firstIndex, int secondIndex)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The unsigned cast rejects negative indexes too; any index out of range yields an empty
        // set.
        if ((uint)firstIndex >= items.Count || (uint)secondIndex >= items.Count)
            return [];

        int start = Math.Min(firstIndex, secondIndex);
        int end = Math.Max(firstIndex, secondIndex);
        HashSet<T> result = [];
        for (int index = start; index <= end; index++)
            result.Add(items[index]);
        return result;
    }
}
