/*
 * Locates files on a phone's internal storage through Shell folder objects so that a deletion can
 * be aimed at the right items. The storage folders are first read with retries, and then each
 * folder is searched for the requested name. When that name is found, its edit companions in the
 * same folder are gathered with it. When it is missing, a single folder holding an edited family
 * is accepted in its place. Names found in more than one folder raise an ambiguity error rather
 * than picking one. The retained modified times are compared with a one-second tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Text.Json;
using MediaBridge.Localization;
using MediaBridge.ViewModels;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    /// <summary>
    /// Returns false only for COM, format and cast failures, and any other exception propagates. A
    /// Local timestamp is shifted to UTC. An Unspecified or Utc one keeps its clock reading and is
    /// labelled UTC.
    /// </summary>
    private static bool TryGetModifiedUtc(
        dynamic itemObject,
        out DateTimeOffset modifiedUtc)
    {
        try
        {
            // MTP/Apple/phone Shell providers expose the library's modified time
            // with locale-dependent text.
            dynamic modifiedValue = itemObject.ExtendedProperty("System.DateModified");
            DateTime localTimestamp = Convert.ToDateTime(modifiedValue, System.Globalization.CultureInfo.CurrentCulture);
            modifiedUtc = localTimestamp.Kind == DateTimeKind.Local
                ? new DateTimeOffset(localTimestamp).ToUniversalTime()
                : new DateTimeOffset(DateTime.SpecifyKind(localTimestamp, DateTimeKind.Utc));
            return true;
        }
        catch (Exception exception) when (
            exception is COMException ||
            exception is FormatException ||
            exception is InvalidCastException)
        {
            modifiedUtc = default;
            return false;
        }
    }

    /// <summary>
    /// The tolerance is inclusive. For example, 10:00:00.4 and 10:00:01.3 differ by 0.9 s and
    /// match, while a 1.2 s gap does not.
    /// </summary>
    private static bool DatesMatch(DateTimeOffset first, DateTimeOffset second)
    {
        return Math.Abs((first - second).TotalSeconds) <= 1;
    }

    /// <summary>
    /// An empty folder list is treated as storage that is not ready yet. The do-while makes at
    /// least one read even if the timeout is zero, and it polls every 250 ms until the deadline.
    /// </summary>
    private static List<ShellFolder> ReadStorageFoldersWithRetry(dynamic internalStorage)
    {
        // iOS can report the DCIM library slightly before Shell enumeration can
        // provide its folders after wake/disconnect or rename churn.
        DateTime deadline = DateTime.UtcNow.Add(StorageAvailabilityTimeout);
        do
        {
            List<ShellFolder> folders = ReadStorageFolders(internalStorage);
            if (folders.Count > 0)
            {
                return folders;
            }

            Thread.Sleep(250);
        }
        while (DateTime.UtcNow < deadline);

        throw new DirectoryNotFoundException(LocalizationService.Get("ShellStorageNotFound"));
    }

    private static IReadOnlyList<ShellTarget> FindTargetFamilyInFolders(
        ShellLookupContext lookup,
        IReadOnlyList<ShellFolder> folders,
        string primaryName,
        ICollection<string> trace)
    {
        // A deletion of IMG_5816.PNG can travel as IMG_E5816.JPG alone.
        // The edit family also contains IMG_5816.AAE and IMG_O5816.AAE, so
        // locate the whole set and submit one storage verb for that iPhone.
        ShellTarget primaryTarget = FindInFolders(lookup, folders, primaryName);
        // When the requested name exists, only exact-extension companions from that item's own
        // folder are added.
        if (primaryTarget is not null)
        {
            return AddRelatedTargets(lookup, primaryTarget, primaryName, trace);
        }

        // Each folder is searched independently with alternative render extensions. A folder
        // counts only if its matches include an IMG_E render or an IMG_O .AAE, because a lone
        // plain .AAE is not enough evidence.
        var candidates = new List<IReadOnlyList<ShellTarget>>();
        foreach (ShellFolder folder in folders)
        {
            IReadOnlyList<ShellTarget> family = FindRelatedTargets(
                lookup,
                folder,
                primaryName,
                includeAlternativeExtensions: true,
                trace);
            if (family.Any(target => IsRenderedEdit(target.Name) || IsOriginalAdjustment(target.Name)))
            {
                candidates.Add(family);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Families found in two folders make the target ambiguous.
        if (candidates.Count > 1)
        {
            // Never choose among multiple renders/manifests silently.
            throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", primaryName));
        }

        trace.Add("primary-missing=" + primaryName);
        trace.Add("resolved-by=edited-family");
        return candidates[0];
    }

    /// <summary>
    /// The primary name can also appear among the related names; for example, IMG_5816.AAE produces
    /// IMG_5816.AAE again. It is removed and then appended, so the primary appears exactly once and
    /// always last.
    /// </summary>
    private static IReadOnlyList<ShellTarget> AddRelatedTargets(
        ShellLookupContext lookup,
        ShellTarget primaryTarget,
        string primaryName,
        ICollection<string> trace)
    {
        List<ShellTarget> related = FindRelatedTargets(
            lookup,
            new ShellFolder(primaryTarget.FolderName, primaryTarget.Folder),
            primaryName,
            includeAlternativeExtensions: false,
            trace).ToList();
        related.RemoveAll(target => target.Name.Equals(
            primaryTarget.Name,
            StringComparison.OrdinalIgnoreCase));
        related.Add(primaryTarget);
        return related;
    }

    private static IReadOnlyList<ShellTarget> FindRelatedTargets(
        ShellLookupContext lookup,
        ShellFolder folder,
        string primaryName,
        bool includeAlternativeExtensions,
        ICollection<string> trace)
    {
        var targets = new List<ShellTarget>();
        foreach (string relatedName in GetRelatedNames(primaryName, includeAlternativeExtensions))
        {
            // Names that are not found are skipped silently. Only hits are traced and kept.
            object item = lookup.Find(folder.Folder, relatedName);
            if (item is not null)
            {
                trace.Add("related-found=" + relatedName);
                targets.Add(new ShellTarget(item, relatedName, folder.Name, folder.Folder));
            }
        }

        return targets;
    }

    /// <summary>
    /// Names that start with neither IMG_E nor IMG_ yield nothing.
    /// </summary>
    private static IEnumerable<string> GetRelatedNames(string primaryName, bool includeAlternativeExtensions)
    {
        string extension = Path.GetExtension(primaryName);
        string stem = Path.GetFileNameWithoutExtension(primaryName);
        // An edited render maps back to its two adjustment files. For example, IMG_E5816.JPG
        // yields IMG_5816.AAE and IMG_O5816.AAE.
        if (stem.StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase))
        {
            yield return "IMG_" + stem.Substring(5) + ".AAE";
            yield return "IMG_O" + stem.Substring(5) + ".AAE";
            yield break;
        }

        if (stem.StartsWith("IMG_", StringComparison.OrdinalIgnoreCase))
        {
            // With alternatives enabled, IMG_5816.PNG yields IMG_E5816.PNG, .JPG, .JPEG and .HEIC,
            // then IMG_5816.AAE and IMG_O5816.AAE. Distinct drops the repeated .PNG without regard
            // to case.
            string[] extensions = includeAlternativeExtensions
                ? new[] { extension, ".JPG", ".JPEG", ".HEIC", ".PNG" }
                : new[] { extension };
            foreach (string editedExtension in extensions.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                yield return "IMG_E" + stem.Substring(4) + editedExtension;
            }
            yield return stem + ".AAE";
            yield return "IMG_O" + stem.Substring(4) + ".AAE";
        }
    }

    /// <summary>
    /// For example, IMG_5816.PNG gives IMG_E5816.JPG. A non-PNG name, a name without the IMG_
    /// prefix, or a name that is already an IMG_E render gives null.
    /// </summary>
    private static string GetPreferredRenderedName(string primaryName)
    {
        // iOS pairs a straight IMG_XXXX.PNG original with an IMG_EXXXX.JPG
        // render.
        if (!Path.GetExtension(primaryName).Equals(".PNG", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string stem = Path.GetFileNameWithoutExtension(primaryName);
        if (!stem.StartsWith("IMG_", StringComparison.OrdinalIgnoreCase) ||
            stem.StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return "IMG_E" + stem.Substring(4) + ".JPG";
    }

    private static bool IsRenderedEdit(string fileName)
    {
        return Path.GetFileNameWithoutExtension(fileName)
            .StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOriginalAdjustment(string fileName)
    {
        // The .AAE check keeps an IMG_O image of another type from counting as an adjustment.
        string stem = Path.GetFileNameWithoutExtension(fileName);
        return stem.StartsWith("IMG_O", StringComparison.OrdinalIgnoreCase) &&
               Path.GetExtension(fileName).Equals(".AAE", StringComparison.OrdinalIgnoreCase);
    }

    private static List<ShellFolder> ReadStorageFolders(dynamic internalStorage)
    {
        var result = new List<ShellFolder>();
        foreach (object folderObject in EnumerateItems(internalStorage))
        {
            // Progress is reported for every enumerated item, including those that are not
            // folders.
            ReportProgress("read-storage");
            dynamic folder = folderObject;
            if (GetIsFolder(folder))
            {
                // Folder items whose GetFolder is null are left out, so the result can be empty
                // even when the storage has entries.
                object childFolder = folder.GetFolder;
                if (childFolder is not null)
                {
                    result.Add(new ShellFolder(
                        GetItemName(folder),
                        childFolder));
                }
            }
        }

        return result;
    }

    private static ShellTarget FindInFolders(
        ShellLookupContext lookup,
        IReadOnlyList<ShellFolder> folders,
        string expectedName)
    {
        var candidates = new List<ShellTarget>();

        foreach (ShellFolder folder in folders)
        {
            object item = lookup.Find(folder.Folder, expectedName);
            if (item is not null)
            {
                candidates.Add(new ShellTarget(
                    item,
                    expectedName,
                    folder.Name,
                    folder.Folder));
            }
        }

        // More than one exact match throws instead of choosing a folder. No match returns null so
        // that callers can fall back to the edited-family search.
        return candidates.Count switch
        {
            0 => null,
            1 => candidates[0],
            _ => throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", expectedName))
        };
    }
}
