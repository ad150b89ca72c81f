using System.Globalization;
using System.IO;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// The device files the gallery reads; stands in front of AFC so a test can feed it.
/// </summary>
internal interface IGalleryFileSource
{
    IReadOnlyList<string> ReadDirectory(string path);
    IReadOnlyDictionary<string, string> GetFileInfo(string path);
    ulong CopyFileTo(string devicePath, Stream destination, Action<ulong>? progress, CancellationToken cancellationToken);
}

internal sealed class AfcGalleryFileSource(AfcNative.AfcSession session) : IGalleryFileSource
{
    public IReadOnlyList<string> ReadDirectory(string path) => session.ReadDirectory(path);

    public IReadOnlyDictionary<string, string> GetFileInfo(string path) => session.GetFileInfo(path);

    public ulong CopyFileTo(string devicePath, Stream destination, Action<ulong>? progress, CancellationToken cancellationToken) =>
        session.CopyFileTo(devicePath, destination, progress, cancellationToken);
}

/// <summary>
/// Lists the device's /DCIM folders into gallery assets, without the ones Photos keeps in Recently
/// Deleted, each joined to its month group.
/// </summary>
internal static class GalleryScanService
{
    private const string MediaRoot = "/DCIM";

    internal static async Task<IReadOnlyList<GalleryMediaItem>> ScanAsync(string udid, IProgress<GalleryScanProgress>? progress, CancellationToken cancellationToken)
    {
        using var session = await Task.Run(() => AfcNative.OpenSession(udid), cancellationToken);
        return await ScanAsync(new AfcGalleryFileSource(session), token => PhotosCatalogReader.ReadAsync(udid, token), progress, cancellationToken);
    }

    internal static Task<IReadOnlyList<GalleryMediaItem>> ScanAsync(
        IGalleryFileSource source,
        Func<CancellationToken, Task<PhotosCatalogSnapshot>> readCatalog,
        IProgress<GalleryScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var assets = MediaAssetOrganizer.GroupRelatedFiles(ReadFiles(source, progress, cancellationToken));
            // An unavailable catalog has no states, so it keeps every asset.
            var snapshot = await readCatalog(cancellationToken);
            var active = snapshot.FilterActive(assets);
            // The assets are already newest first, so the months come out newest first too; each
            // group sets its items' MonthGroup, which is what the view groups by.
            foreach (var month in active.GroupBy(item => (item.Date.Year, item.Date.Month)))
                _ = new GalleryMonthGroup(month.Key.Year, month.Key.Month, month.ToArray());
            return active;
        }, cancellationToken);
    }

    private static List<GalleryMediaItem> ReadFiles(IGalleryFileSource source, IProgress<GalleryScanProgress>? progress, CancellationToken cancellationToken)
    {
        List<GalleryMediaItem> files = [];
        foreach (var folder in ReadEntries(source, MediaRoot))
        {
            var folderPath = MediaRoot + "/" + folder;
            // Loose files in /DCIM are not camera folders and are passed over.
            if (source.GetFileInfo(folderPath).GetValueOrDefault("st_ifmt") != "S_IFDIR")
                continue;

            foreach (var name in ReadEntries(source, folderPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!GalleryMediaItem.IsSupportedAssetFile(name))
                    continue;

                var path = folderPath + "/" + name;
                var info = source.GetFileInfo(path);
                ulong.TryParse(info.GetValueOrDefault("st_size"), NumberStyles.None, CultureInfo.InvariantCulture, out var size);
                files.Add(new GalleryMediaItem(path, size, ReadDate(info)));
                progress?.Report(new GalleryScanProgress((uint)files.Count));
            }
        }
        return files;
    }

    private static IEnumerable<string> ReadEntries(IGalleryFileSource source, string path) =>
        source.ReadDirectory(path).Where(name => name is not ("." or ".."));

    /// <summary>
    /// AFC gives times as nanoseconds since the Unix epoch, e.g. 1700000000000000000 is
    /// 2023-11-14 22:13:20 UTC; the creation time wins over the modification time. With neither,
    /// the date is the epoch itself, which the month groups show as "no date".
    /// </summary>
    private static DateTimeOffset ReadDate(IReadOnlyDictionary<string, string> info)
    {
        foreach (var key in (string[])["st_birthtime", "st_mtime"])
        {
            // Without a sign the value is at most year 2262 in ticks, so AddTicks cannot overflow.
            if (long.TryParse(info.GetValueOrDefault(key), NumberStyles.None, CultureInfo.InvariantCulture, out var nanoseconds) && nanoseconds > 0)
                return DateTimeOffset.UnixEpoch.AddTicks(nanoseconds / 100).ToLocalTime();
        }
        return DateTimeOffset.UnixEpoch;
    }
}
