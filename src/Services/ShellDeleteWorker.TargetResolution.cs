using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using MediaBridge.Localization;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    /// <summary>
    /// Picks the shell device to delete from, trying in turn a lone device, a unique identity
    /// match, then a unique name match; any step that matches zero or several devices falls
    /// through, and the last one throws.
    /// </summary>
    private static object SelectDevice(IReadOnlyList<object> devices, ShellDeleteWorkerRequest request, ICollection<string> trace)
    {
        if (devices.Count == 1)
        {
            trace.Add("device-match=single");
            return devices[0];
        }

        // Identities are compared with everything but letters and digits stripped, so separators
        // and braces in instance ids or parsing paths don't block a match. A partial match counts
        // because the UDID only has to appear inside an identity.
        var normalizedUdid = NormalizeIdentity(request.DeviceUdid);
        var byUdid = devices.Where(device => GetDeviceIdentities(device).Any(identity => NormalizeIdentity(identity).Contains(normalizedUdid, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (byUdid.Length == 1)
        {
            trace.Add("device-match=udid");
            return byUdid[0];
        }

        var byName = devices.Where((dynamic device) => GetItemName(device).Equals(request.DeviceName, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        if (byName.Length == 1)
        {
            trace.Add("device-match=name");
            return byName[0];
        }

        throw new InvalidOperationException(LocalizationService.Get("ShellDeviceAmbiguous"));
    }

    private static IReadOnlyList<string> GetDeviceIdentities(object device)
    {
        var identities = new List<string>();
        dynamic rawDevice = device;
        foreach (var key in new[] { "System.Devices.DeviceInstanceId", "System.Devices.ContainerId", "System.ParsingPath", "System.ItemPathDisplay" })
        {
            string? value = null;
            // Devices may lack any of these properties; a COM failure just skips that key, so the
            // list can come back empty.
            try { value = Convert.ToString(rawDevice.ExtendedProperty(key)); } catch (COMException) { }
            if (!string.IsNullOrWhiteSpace(value)) identities.Add(value);
        }
        try
        {
            var path = Convert.ToString(rawDevice.Path);
            if (!string.IsNullOrWhiteSpace(path)) identities.Add(path);
        }
        catch (COMException) { }
        return identities;
    }

    private static string NormalizeIdentity(string value) => new(value.Where(char.IsLetterOrDigit).ToArray());

    private static ShellDeleteWorkerItemResponse CreateFailure(ShellDeleteWorkerItemRequest item, string stage, Exception exception, IEnumerable<string> trace)
    {
        // Callers may wrap the shell error, so the innermost exception decides the failure kind
        // and message.
        var root = exception.GetBaseException();
        var failureKind = root is FileNotFoundException ? "shell-file-not-found" : root is COMException ? "com-error" : "worker-error";
        // The HRESULT is cast to uint so it reads as an unsigned code, not a negative number.
        var message = root is COMException com ? LocalizationService.Format("ShellDeleteError", item.Name, (uint)com.HResult) : root.Message;
        return new ShellDeleteWorkerItemResponse(item.Id, false, message, stage, failureKind, string.Join("; ", trace));
    }

    internal static IReadOnlyList<ShellTarget> ResolveTargets(ShellLookupContext lookup, ShellDeleteWorkerItemRequest request, ICollection<string> trace)
    {
        if (request.SourceIdentity != null)
        {
            return ResolveCatalogTargets(lookup, request, trace);
        }

        // Files are looked up in the capture month first, then the month before and the month
        // after. For March 2024 the order is 202403, 202402, 202404.
        var anchor = new DateTime(request.Date.Year, request.Date.Month, 1);
        var monthIds = new[]
        {
            anchor.ToString("yyyyMM", CultureInfo.InvariantCulture),
            anchor.AddMonths(-1).ToString("yyyyMM", CultureInfo.InvariantCulture),
            anchor.AddMonths(1).ToString("yyyyMM", CultureInfo.InvariantCulture)
        };
        var probedFolders = new List<string>();
        foreach (var monthId in monthIds)
        {
            var candidateFolders = lookup.GetMonth(monthId);
            probedFolders.AddRange(candidateFolders.Select(folder => folder.Name));

            // An edited render of the primary name is tried before the primary itself in each
            // month.
            var preferredRenderedName = GetPreferredRenderedName(request.Name);
            if (preferredRenderedName is not null)
            {
                var preferredRenderedTarget = FindInFolders(lookup, candidateFolders, preferredRenderedName);
                if (preferredRenderedTarget is not null)
                {
                    trace.Add("primary-missing=" + request.Name);
                    trace.Add("related-found=" + preferredRenderedName);
                    trace.Add("resolved-by=edited-png-fast-path");
                    // Drops the first four characters of the base name and prefixes "IMG_O". Only
                    // when that edit file is present are the related targets added; otherwise just
                    // the render is returned.
                    var preferredAaeName = "IMG_O" + Path.GetFileNameWithoutExtension(request.Name)[4..] + ".AAE";
                    return FindInFolders(lookup, candidateFolders, preferredAaeName) is null
                        ? new[] { preferredRenderedTarget }
                        : AddRelatedTargets(lookup, preferredRenderedTarget, request.Name, trace);
                }
            }

            var targets = FindTargetFamilyInFolders(lookup, candidateFolders, request.Name, trace);
            if (targets is not null)
            {
                    var allTargets = targets.ToList();
                    // Related names are only looked for in folders where the main family was
                    // found, so a match in another month's folder isn't pulled in.
                    var searchedFolders = candidateFolders.Where(folder => targets.Any(target => target.Folder == folder.Folder)).ToArray();
                    foreach (var relatedName in request.RelatedNames)
                    {
                        var relatedTarget = FindInFolders(lookup, searchedFolders, relatedName);
                        // A related file already in the list, matched by folder and name ignoring
                        // case, is not added twice.
                        if (relatedTarget is not null && !allTargets.Any(existing => existing.FolderName.Equals(relatedTarget.FolderName, StringComparison.OrdinalIgnoreCase) && existing.Name.Equals(relatedTarget.Name, StringComparison.OrdinalIgnoreCase)))
                            allTargets.Add(relatedTarget);
                    }
                    return allTargets;
            }

            var contentIdentityTargets = FindTargetsByContentIdentity(lookup, candidateFolders, request, trace);
            if (contentIdentityTargets is not null)
            {
                return contentIdentityTargets;
            }
        }

        // The trace lists every folder searched across all three months before the not-found
        // error.
        trace.Add("probed-folders=" + string.Join(',', probedFolders));
        throw new FileNotFoundException(LocalizationService.Format("ShellFileNotFound", request.Name));
    }

    /// <summary>
    /// Finds the one shell item of a Photos catalog asset in the month folders around its capture
    /// dates, by the names the shell may show for it first and by its size and modified time where
    /// the names leave several candidates or none. It never guesses: an ambiguous identity or more
    /// than one candidate throws, and so does finding nothing.
    /// </summary>
    private static IReadOnlyList<ShellTarget> ResolveCatalogTargets(ShellLookupContext lookup, ShellDeleteWorkerItemRequest request, ICollection<string> trace)
    {
        var identity = request.SourceIdentity!;
        if (identity.IsAmbiguous)
        {
            trace.Add("catalog-identity=ambiguous");
            throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", request.Name));
        }

        // Every capture date brings its month, the month before and the month after, as in
        // ResolveTargets; a folder reached from two dates is searched once.
        var candidateFolders = identity.CaptureDates
            .Select(date => new DateTime(date.Year, date.Month, 1))
            .SelectMany(anchor => new[] { anchor, anchor.AddMonths(-1), anchor.AddMonths(1) })
            .Select(month => month.ToString("yyyyMM", CultureInfo.InvariantCulture))
            .Distinct()
            .SelectMany(lookup.GetMonth)
            .Distinct()
            .ToArray();
        bool matchesIdentity(ShellTarget target) =>
            TryGetFileSize(target.Item, out var size) && size == identity.OriginalFileSize &&
            TryGetModifiedUtc(target.Item, out var modified) && identity.CaptureDates.Any(date => DatesMatch(modified, date));
        // The found file brings its edit family and, as in ResolveTargets, the asset's other files
        // (a Live Photo's video) from its own folder. The item's own file comes too: an edited
        // asset's is its render, which the catalog's original name does not find when the two
        // extensions differ (a PNG original with a JPG render).
        IReadOnlyList<ShellTarget> withRelated(ShellTarget target)
        {
            var targets = AddRelatedTargets(lookup, target, target.Name, trace).ToList();
            var folder = candidateFolders.Where(candidate => candidate.Folder == target.Folder).ToArray();
            foreach (var relatedName in request.RelatedNames.Prepend(request.Name))
            {
                if (FindInFolders(lookup, folder, relatedName) is { } related &&
                    !targets.Any(existing => existing.Name.Equals(related.Name, StringComparison.OrdinalIgnoreCase)))
                    targets.Add(related);
            }
            return targets;
        }

        // Names are tried in GetInterchangeNames' order, so the file's own name wins over the name
        // the shell shows for a converted file, and both over an edited render.
        foreach (var name in GetInterchangeNames(identity.SourceFileName))
        {
            var candidates = candidateFolders
                .Select(folder => lookup.Find(folder.Folder, name) is { } item ? new ShellTarget(item, name, folder.Name, folder.Folder) : null)
                .OfType<ShellTarget>()
                .ToArray();
            if (candidates.Length == 0)
            {
                continue;
            }

            var target = candidates[0];
            if (candidates.Length > 1)
            {
                // Several files of that name: only the one with the catalog's size and a capture
                // date as its modified time is taken.
                var identified = candidates.Where(matchesIdentity).ToArray();
                if (identified.Length != 1)
                {
                    trace.Add($"catalog-candidates={candidates.Length}");
                    throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", request.Name));
                }

                target = identified[0];
            }

            trace.Add("catalog-name=" + name);
            trace.Add(candidates.Length > 1 ? "resolved-by=catalog-identity" : "resolved-by=catalog-name");
            return withRelated(target);
        }

        // No name matched: the catalog's size and capture dates alone, which DeleteBatch treats
        // like any other size-and-date match.
        var matches = candidateFolders
            .SelectMany(lookup.GetIdentityIndex)
            .Where(entry => entry.Size == identity.OriginalFileSize && identity.CaptureDates.Any(date => DatesMatch(entry.ModifiedUtc, date)))
            .ToArray();
        if (matches.Length > 1)
        {
            trace.Add($"catalog-candidates={matches.Length}");
            throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", request.Name));
        }

        if (matches.Length == 1)
        {
            trace.Add("content-match=" + matches[0].Name);
            trace.Add("resolved-by=size-date");
            return withRelated(new ShellTarget(matches[0].Item, matches[0].Name, matches[0].Folder.Name, matches[0].Folder.Folder));
        }

        trace.Add("probed-folders=" + string.Join(',', candidateFolders.Select(folder => folder.Name)));
        throw new FileNotFoundException(LocalizationService.Format("ShellFileNotFound", request.Name));
    }

    /// <summary>
    /// The last try in a month when no name matched: the one file of the folders whose size is the
    /// request's and whose modified time matches the request's date. Null when none matches; several
    /// matches throw instead of guessing.
    /// </summary>
    private static IReadOnlyList<ShellTarget>? FindTargetsByContentIdentity(ShellLookupContext lookup, IReadOnlyList<ShellFolder> candidateFolders, ShellDeleteWorkerItemRequest request, ICollection<string> trace)
    {
        var matches = candidateFolders
            .SelectMany(lookup.GetIdentityIndex)
            .Where(entry => entry.Size == request.SizeInBytes && DatesMatch(entry.ModifiedUtc, request.Date))
            .ToArray();
        if (matches.Length == 0)
        {
            return null;
        }

        if (matches.Length > 1)
        {
            trace.Add($"content-candidates={matches.Length}");
            throw new InvalidOperationException(LocalizationService.Format("ShellFileAmbiguous", request.Name));
        }

        // DeleteBatch refuses an item with exactly this entry unless complex targets are allowed.
        // As on the name path, the request's related files come from the matched file's folder.
        trace.Add("content-match=" + matches[0].Name);
        trace.Add("resolved-by=size-date");
        var folder = new[] { matches[0].Folder };
        return [new ShellTarget(matches[0].Item, matches[0].Name, matches[0].Folder.Name, matches[0].Folder.Folder),
            .. request.RelatedNames.Select(name => FindInFolders(lookup, folder, name)).OfType<ShellTarget>()
                .Where(related => !related.Name.Equals(matches[0].Name, StringComparison.OrdinalIgnoreCase))];
    }
}
