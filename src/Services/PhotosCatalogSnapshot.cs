/*
 * Builds a lookup of a Photos catalog keyed by a DCIM directory plus a normalized file stem, so
 * that an image and its edited or sidecar files share one key. Create folds catalog rows into a
 * state per key, then attaches optional source identities, blanking duplicated keys and flagging
 * ambiguous ones. GetState, FilterActive and GetIdentity look up an item's DevicePath through the
 * same GetKey normalization. An Unavailable snapshot has no states, so every lookup yields Unknown
 * and FilterActive keeps every item.
 */
using System.IO;
using MediaBridge.Models;

namespace MediaBridge.Services;

internal sealed class PhotosCatalogSnapshot
{
    /// <summary>
    /// A null value marks a key mapped more than once, which GetIdentity treats as having no
    /// identity.
    /// </summary>
    private readonly Dictionary<string, GallerySourceIdentity?> identities = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<string, PhotosAssetState> states;

    internal bool IsAvailable { get; }
    internal string Diagnostic { get; }

    private PhotosCatalogSnapshot(IReadOnlyDictionary<string, PhotosAssetState> states, bool available, string diagnostic)
    {
        this.states = states;
        IsAvailable = available;
        Diagnostic = diagnostic;
    }

    internal static PhotosCatalogSnapshot Unavailable(string reason) => new(new Dictionary<string, PhotosAssetState>(), false, reason);

    internal static PhotosCatalogSnapshot Create(IEnumerable<(string Path, int? Value)> rows, IEnumerable<(string Path, GallerySourceIdentity Identity)>? identities = null)
    {
        var states = new Dictionary<string, PhotosAssetState>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, value) in rows)
        {
            var key = GetKey(path);
            if (key is null)
            {
                continue;
            }

            // A null value or any number other than 0 or 1 becomes Unknown.
            var state = value switch
            {
                0 => PhotosAssetState.Active,
                1 => PhotosAssetState.RecentlyDeleted,
                _ => PhotosAssetState.Unknown,
            };

            // AAE is merged with its image, so conflicting companion rows cannot be attributed safely.
            if (states.TryGetValue(key, out var existing) && existing != state)
            {
                // Unknown sticks: once set, any later row for the key differs from it or equals
                // it, and either way the key stays Unknown.
                state = PhotosAssetState.Unknown;
            }

            states[key] = state;
        }

        // The count is of distinct keys, not rows, since merged rows share one entry.
        var snapshot = new PhotosCatalogSnapshot(states, true, $"catalog-assets={states.Count}");
        foreach (var (path, identity) in identities ?? [])
        {
            if (GetKey(path) is { } key && !snapshot.identities.TryAdd(key, identity))
            {
                snapshot.identities[key] = null; // Duplicate mappings cannot prove an AFC leaf's original content.
            }
        }

        // Reject only competing active leaves whose library dates match; similar names alone can be distinct photos.
        foreach (var group in snapshot.identities
            .Where(entry => entry.Value is not null && states.GetValueOrDefault(entry.Key) == PhotosAssetState.Active)
            .GroupBy(entry => entry.Value!.OriginalFileName.ToUpperInvariant() + "/" + entry.Value.OriginalFileSize))
        {
            // Groups hold active, non-null identities with the same upper-cased original name and
            // size; an owner is flagged when another key in its group has a capture date within
            // one second of one of its own, so both sides of a match get flagged.
            var candidates = group.ToArray();
            foreach (var owner in candidates)
            {
                if (candidates.Any(other => other.Key != owner.Key
                    && owner.Value!.CaptureDates.Any(date => other.Value!.CaptureDates.Any(otherDate => Math.Abs((date - otherDate).TotalSeconds) <= 1))))
                {
                    snapshot.identities[owner.Key] = owner.Value! with { IsAmbiguous = true };
                }
            }
        }

        return snapshot;
    }

    /// <summary>Returns library dates only when the exact AFC leaf matches the unique Photos identity.</summary>
    internal GallerySourceIdentity? GetIdentity(GalleryMediaItem item)
    {
        // Needs an Active state, a non-null identity, a nonzero original size and at least one
        // capture date.
        if (GetState(item) != PhotosAssetState.Active || !identities.TryGetValue(GetKey(item.DevicePath) ?? "", out var identity)
            || identity is null || identity.OriginalFileSize == 0 || identity.CaptureDates.Length == 0)
        {
            return null;
        }

        // Also needs one of the item's asset files to match the source name, ignoring case, and
        // the exact original size.
        return item.AssetFiles.Any(file => file.Name.Equals(identity.SourceFileName, StringComparison.OrdinalIgnoreCase)
            && file.SizeInBytes == identity.OriginalFileSize)
            ? identity
            : null;
    }

    internal PhotosAssetState GetState(GalleryMediaItem item) => states.GetValueOrDefault(GetKey(item.DevicePath) ?? "", PhotosAssetState.Unknown);

    /// <summary>
    /// Only RecentlyDeleted items are dropped; Unknown items are kept.
    /// </summary>
    internal IReadOnlyList<GalleryMediaItem> FilterActive(IReadOnlyList<GalleryMediaItem> items) =>
        items.Where(item => GetState(item) != PhotosAssetState.RecentlyDeleted).ToArray();

    private static string? GetKey(string path)
    {
        // Example: "DCIM\100APPLE\IMG_E0001.JPG" becomes "/DCIM/100APPLE/IMG_E0001.JPG", giving
        // the key "/DCIM/100APPLE/IMG_0001"; paths outside DCIM or with "." or ".." segments give
        // null.
        var normalized = "/" + path.Replace('\\', '/').Trim('/');
        if (!normalized.StartsWith("/DCIM/", StringComparison.OrdinalIgnoreCase)
            || normalized.Split('/').Any(part => part is "." or ".."))
        {
            return null;
        }

        var directory = normalized[..normalized.LastIndexOf('/')];
        var stem = Path.GetFileNameWithoutExtension(normalized);
        if (stem.StartsWith("IMG_E", StringComparison.OrdinalIgnoreCase) ||
            (stem.StartsWith("IMG_O", StringComparison.OrdinalIgnoreCase) &&
             Path.GetExtension(normalized).Equals(".AAE", StringComparison.OrdinalIgnoreCase)))
        {
            // Drops the five-character prefix, so "IMG_O0001.AAE" also maps to stem "IMG_0001",
            // but "IMG_O0001.JPG" keeps its stem.
            stem = "IMG_" + stem[5..];
        }

        return directory + "/" + stem;
    }
}
