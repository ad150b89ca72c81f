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

    internal static IReadOnlyList<ShellDeleteWorker.ShellTarget> ResolveTargets(ShellDeleteWorker.ShellLookupContext lookup, ShellDeleteWorkerItemRequest request, ICollection<string> trace)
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
            var preferredRelatedName = GetPreferredRenderedName(request.Name);
            if (preferredRelatedName is not null)
            {
                var preferredRenderedTarget = FindInFolders(lookup, candidateFolders, preferredRelatedName);
                if (preferredRenderedTarget is not null)
                {
                    trace.Add("primary-missing=" + request.Name);
                    trace.Add("related-found=" + preferredRelatedName);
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
}
