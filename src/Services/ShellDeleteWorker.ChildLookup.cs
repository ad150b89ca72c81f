/*
 * Looks up children of a Shell folder object through late-bound COM calls, matching names
 * case-insensitively and filtering files from folders. FindNamedFile tries ParseName first, then
 * Items().Item, while FindUniqueChild scans every item through FindChildren and rejects
 * duplicates.
 */
using System.Runtime.InteropServices;
using MediaBridge.Localization;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    private static dynamic? FindNamedFile(dynamic folder, string expectedName, bool requireKnownState = false)
    {
        try
        {
            // A COMException here is swallowed so the Items().Item lookup below still runs.
            dynamic? parsed = folder.ParseName(expectedName);
            if (parsed is null)
            {
                return null;
            }

            // A hit that is a folder, or whose name differs beyond case, returns null without
            // trying the second lookup.
            return !GetIsFolder(parsed) && GetFileName(parsed).Equals(expectedName, StringComparison.OrdinalIgnoreCase)
                ? parsed
                : null;
        }
        catch (COMException)
        {
        }

        try
        {
            dynamic? items = folder.Items();
            dynamic? item = items.Item(expectedName);
            if (item is null)
            {
                return null;
            }

            return !GetIsFolder(item) && GetFileName(item).Equals(expectedName, StringComparison.OrdinalIgnoreCase)
                ? item
                : null;
        }
        catch (COMException)
        {
            // With requireKnownState, a failing second lookup is rethrown, so a failure is not
            // reported as a missing file.
            if (requireKnownState)
            {
                throw;
            }

            return null;
        }
    }

    private static dynamic? FindUniqueChild(object folder, string expectedName, bool requireFolder)
    {
        List<dynamic> matches = FindChildren(folder, (name, isFolder) => isFolder == requireFolder &&
            name.Equals(expectedName, StringComparison.OrdinalIgnoreCase));
        // Two matching children of the same kind, such as names differing only in case, raise an
        // error instead of picking one.
        if (matches.Count > 1)
        {
            throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", expectedName));
        }

        return matches.Count == 1 ? matches[0] : null;
    }

    private static List<dynamic> FindChildren(object folder, Func<string, bool, bool> predicate)
    {
        List<dynamic> matches = new();
        // Every item is visited, so the cost grows with the folder's size.
        foreach (dynamic item in EnumerateItems(folder))
        {
            dynamic itemName = GetItemName(item);
            dynamic isFolder = GetIsFolder(item);
            if (predicate(itemName, isFolder))
            {
                matches.Add(item);
            }
        }

        return matches;
    }
}
