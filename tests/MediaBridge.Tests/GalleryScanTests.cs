/*
 * Tests scanning a fake device's DCIM tree into gallery assets. The scan reports progress once per
 * supported file and drops other files. It folds an original with its edit and sidecar into one
 * asset named after the edit, and dates files by creation time, else modification time. Assets are
 * sorted newest first and each is given a month group. Assets the Photos catalog marks as recently
 * deleted are dropped.
 */
using System.IO;
using MediaBridge.Models;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public sealed class GalleryScanTests
{
    private static readonly DateTimeOffset March15 = new(2024, 3, 15, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset March16 = new(2024, 3, 16, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset May15 = new(2024, 5, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Gives whole nanoseconds since the Unix epoch as text, the form the fake's time fields use; a
    /// tick is 100 ns, so one second becomes 1000000000.
    /// </summary>
    private static string Nanoseconds(DateTimeOffset date) => ((date - DateTimeOffset.UnixEpoch).Ticks * 100).ToString();

    /// <summary>
    /// IMG_0001.JPG has a creation and a later modification time, its edit and sidecar carry March
    /// 16, the video has only a modification time, the PNG none, and notes.txt is unsupported.
    /// </summary>
    private static FakeGallerySource CreateSource() => new FakeGallerySource()
        .Add("/DCIM/100APPLE/IMG_0001.JPG", 100, Nanoseconds(March15), Nanoseconds(May15))
        .Add("/DCIM/100APPLE/IMG_E0001.JPG", 120, Nanoseconds(March16))
        .Add("/DCIM/100APPLE/IMG_O0001.AAE", 1, Nanoseconds(March16))
        .Add("/DCIM/100APPLE/IMG_0002.MOV", 500, modified: Nanoseconds(May15))
        .Add("/DCIM/101APPLE/IMG_0003.PNG", 7)
        .Add("/DCIM/101APPLE/notes.txt", 3);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ScanKeepsSupportedFilesFoldsEditsAndDropsRecentlyDeleted(bool recentlyDeleted)
    {
        // The catalog pairs a path with a number; 1 on IMG_0001.JPG removes its whole edit family
        // while the video marked 0 stays, and an unavailable catalog removes nothing.
        var catalog = recentlyDeleted
            ? PhotosCatalogSnapshot.Create([("/DCIM/100APPLE/IMG_0001.JPG", 1), ("/DCIM/100APPLE/IMG_0002.MOV", 0)])
            : PhotosCatalogSnapshot.Unavailable("catalog-missing");
        var progress = new Recorder<GalleryScanProgress>();

        var assets = await GalleryScanService.ScanAsync(CreateSource(), _ => Task.FromResult(catalog), progress, default);

        // One report per supported file: notes.txt is not counted, but all three files folded into
        // one asset are.
        Assert.Equal([1u, 2u, 3u, 4u, 5u], progress.Items.Select(item => item.FoundCount));
        // Newest first: the May video, the March edited asset, then the undated PNG.
        Assert.Equal(recentlyDeleted ? ["IMG_0002.MOV", "IMG_0003.PNG"] : ["IMG_0002.MOV", "IMG_E0001.JPG", "IMG_0003.PNG"],
            assets.Select(item => item.Name));
        Assert.Equal(500UL, assets[0].SizeInBytes);
        Assert.Equal(May15.ToLocalTime(), assets[0].Date);
        // A file with no times falls back to the Unix epoch and gets the NoDate group.
        Assert.Equal(DateTimeOffset.UnixEpoch, assets[^1].Date);
        Assert.Equal("NoDate", assets[^1].MonthGroup!.DisplayName);
        Assert.Equal(assets.Count, assets.Select(item => item.MonthGroup).Distinct().Count());
        if (!recentlyDeleted)
        {
            var edited = assets[1];
            Assert.Equal(["IMG_0001.JPG", "IMG_E0001.JPG", "IMG_O0001.AAE"], edited.AssetFiles.Select(file => file.Name).Order());
            // 221 = 100 + 120 + 1 bytes of the original, the edit and the sidecar.
            Assert.Equal(221UL, edited.TotalSizeInBytes);
            // The asset takes the edit's date, March 16, rather than the original's.
            Assert.Equal(March16.ToLocalTime(), edited.Date);
            // The creation time wins over the later modification time.
            Assert.Equal(March15.ToLocalTime(), edited.AssetFiles.Single(file => file.Name == "IMG_0001.JPG").Date);
        }
    }

    [Fact]
    public async Task ScanStopsWhenCanceled()
    {
        using var cancellation = new CancellationTokenSource();
        // Cancels inside the first progress report, so the scan must throw before reporting again.
        var progress = new Recorder<GalleryScanProgress>(_ => cancellation.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => GalleryScanService.ScanAsync(
            CreateSource(), _ => Task.FromResult(PhotosCatalogSnapshot.Unavailable("")), progress, cancellation.Token));
        Assert.Single(progress.Items);
    }
}

/// <summary>
/// Records reports inline on the reporting thread, unlike Progress&lt;T&gt;, which posts them, so
/// all reports are in Items when the awaited call returns; the callback lets a test act
/// mid-operation.
/// </summary>
internal sealed class Recorder<T>(Action<T>? onReport = null) : IProgress<T>
{
    internal List<T> Items { get; } = [];

    public void Report(T value)
    {
        Items.Add(value);
        onReport?.Invoke(value);
    }
}

/// <summary>
/// Device files in memory; a file's bytes are 0, 1, 2, … and a copy writes them in two halves.
/// </summary>
internal sealed class FakeGallerySource : IGalleryFileSource
{
    /// <summary>
    /// Maps each device path to its bytes and its stat-like info fields.
    /// </summary>
    private readonly Dictionary<string, (byte[] Data, Dictionary<string, string> Info)> files = [];

    internal string? FailingPath { get; init; }
    internal Action<string>? OnCopy { get; init; }

    /// <summary>
    /// Each file becomes one item of its own size dated at the epoch, grouped into assets by the
    /// organizer.
    /// </summary>
    internal IReadOnlyList<GalleryMediaItem> Assets => MediaAssetOrganizer.GroupRelatedFiles(
        files.Select(file => new GalleryMediaItem(file.Key, (ulong)file.Value.Data.Length, DateTimeOffset.UnixEpoch)).ToArray());

    /// <summary>
    /// Re-adding a path replaces it; bytes run 0, 1, 2 and wrap after 255, and times are stored
    /// only when given.
    /// </summary>
    internal FakeGallerySource Add(string path, int size, string? birth = null, string? modified = null)
    {
        Dictionary<string, string> info = new() { ["st_ifmt"] = "S_IFREG", ["st_size"] = size.ToString() };
        if (birth is not null) info["st_birthtime"] = birth;
        if (modified is not null) info["st_mtime"] = modified;
        files[path] = (Enumerable.Range(0, size).Select(index => (byte)index).ToArray(), info);
        return this;
    }

    /// <summary>
    /// Lists the immediate children of path once each, after . and ..; for /DCIM this gives
    /// 100APPLE and 101APPLE.
    /// </summary>
    public IReadOnlyList<string> ReadDirectory(string path) =>
        [".", "..", .. files.Keys.Where(key => key.StartsWith(path + "/")).Select(key => key[(path.Length + 1)..].Split('/')[0]).Distinct()];

    /// <summary>
    /// Any path not stored as a file reads as a directory, so every folder on the way to a file can
    /// be walked.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetFileInfo(string path) =>
        files.TryGetValue(path, out var file) ? file.Info : new Dictionary<string, string> { ["st_ifmt"] = "S_IFDIR" };

    public ulong CopyFileTo(string devicePath, Stream destination, Action<ulong>? progress, CancellationToken cancellationToken)
    {
        var data = files[devicePath].Data;
        OnCopy?.Invoke(devicePath);
        // The hook runs first, then half is written and reported before the token and failure
        // checks, so cancellation and failure both leave a partial file behind; progress is
        // cumulative, so 40 bytes report 20, then 40.
        var half = data.Length / 2;
        destination.Write(data, 0, half);
        progress?.Invoke((ulong)half);
        cancellationToken.ThrowIfCancellationRequested();
        if (devicePath == FailingPath)
            throw new IOException("read failed");
        destination.Write(data, half, data.Length - half);
        progress?.Invoke((ulong)data.Length);
        return (ulong)data.Length;
    }
}
