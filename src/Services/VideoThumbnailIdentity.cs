using System.Globalization;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// What the app knows of one gallery video, sent to the thumbnail worker so it can pick the same
/// file among WPD's objects: the names, byte sizes and dates it may carry there.
/// </summary>
internal sealed record VideoThumbnailIdentity(string[] Names, ulong[] Sizes, DateTimeOffset[] Dates)
{
    internal static VideoThumbnailIdentity From(GalleryMediaItem item)
    {
        // A catalog identity adds the asset's file and original names, its original size and its
        // capture dates to the item's own name, size and date. Empty names, zero sizes and unset
        // dates are left out.
        var source = item.SourceIdentity;
        string[] names = source is null ? [item.Name] : [item.Name, source.SourceFileName, source.OriginalFileName];
        ulong[] sizes = source is null ? [item.SizeInBytes] : [item.SizeInBytes, source.OriginalFileSize];
        DateTimeOffset[] dates = source is null ? [item.Date] : [item.Date, .. source.CaptureDates];
        return new(
            names.Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            sizes.Where(size => size > 0).Distinct().ToArray(),
            dates.Where(date => date != default).Distinct().ToArray());
    }

    /// <summary>
    /// WPD shows DCIM as month folders named yyyyMM_…; a folder of the month of any identity date,
    /// the month before or the month after is accepted. For March 2024 that is 202402_, 202403_
    /// and 202404_.
    /// </summary>
    internal bool MayUseFolder(string folderName) =>
        Dates.Any(date =>
        {
            var anchor = new DateTime(date.Year, date.Month, 1);
            return new[] { anchor.AddMonths(-1), anchor, anchor.AddMonths(1) }.Any(month =>
                folderName.StartsWith(month.ToString("yyyyMM", CultureInfo.InvariantCulture) + "_", StringComparison.OrdinalIgnoreCase));
        });

    /// <summary>
    /// The object must sit in an accepted folder, carry one of the names (ignoring case) and one of
    /// the sizes, and have a date within one second of one of the identity's dates. An identity
    /// without dates accepts no folder, so it never matches. WPD dates without a kind are local time.
    /// </summary>
    internal bool Matches(string folderName, string fileName, ulong size, DateTime[] dates) =>
        MayUseFolder(folderName) &&
        Names.Contains(fileName, StringComparer.OrdinalIgnoreCase) &&
        Sizes.Contains(size) &&
        dates.Any(date => Dates.Any(known => Math.Abs((new DateTimeOffset(date) - known).TotalSeconds) <= 1));

    /// <summary>
    /// Uses the gallery's own kind rule, so a name counts as a video exactly when its tile does.
    /// </summary>
    internal static bool IsVideoName(string name) => new GalleryMediaItem(name, 0, default).IsVideo;
}

/// <summary>
/// The worker's answer to one request: the thumbnail bytes when Status is "ready", otherwise null
/// and a status code. IndexedObjects and UsedBulk describe the indexing done during the call.
/// </summary>
internal sealed record VideoThumbnailReply(int Index, byte[]? Image, string Status, int IndexedObjects = 0, bool UsedBulk = false);
