/*
 * Tests the worker that deletes device files through the Windows shell. TryRun takes only its own
 * command line and answers each request file with one response file. ResolveTargets maps a
 * requested item to shell items, searching the capture month's folder first. It matches by name,
 * catalog identity or size and date, and adds edit and related files. It throws rather than
 * guesses when no file or more than one fits. Fakes shaped like shell objects stand in for the
 * shell.
 */
using System.IO;
using System.Text.Json;
using MediaBridge.Models;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public sealed class ShellDeleteWorkerTests
{
    /// <summary>
    /// Capture date of every request and default date of fake files; folder names begin with the
    /// year and month.
    /// </summary>
    private static readonly DateTime March = new(2024, 3, 15, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TryRun_LeavesOtherArgumentShapesToNormalStartup()
    {
        // Anything but the switch followed by a request path and a response path is left to normal
        // startup.
        Assert.False(ShellDeleteWorker.TryRun([], out _));
        Assert.False(ShellDeleteWorker.TryRun(["--other", "request.json", "response.json"], out _));
        Assert.False(ShellDeleteWorker.TryRun([ShellDeleteWorker.CommandLineSwitch, "request.json"], out _));
    }

    /// <summary>
    /// Even an unparsable request gets a response: an empty item list ends as a no-op, bad JSON
    /// exits with 2, and items reach the shell stage.
    /// </summary>
    [Theory]
    [InlineData("empty", 0, "worker-noop=true")]
    [InlineData("unreadable", 2, "worker-startup=")]
    [InlineData("items", 0, "worker-pid=")]
    public void TryRun_WritesOneResponseForEveryRequest(string request, int expectedExitCode, string diagnosticStart)
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var requestPath = Path.Combine(directory.FullName, "request.json");
            var responsePath = Path.Combine(directory.FullName, "response.json");
            ShellDeleteWorkerItemRequest[] items = request == "items"
                ? [Request("IMG_0001.JPG", 10), Request("IMG_0002.JPG", 20)]
                : [];
            File.WriteAllText(requestPath, request == "unreadable"
                ? "{ not json"
                : JsonSerializer.Serialize(new ShellDeleteWorkerRequest("udid", "iPhone", items)));

            Assert.True(ShellDeleteWorker.TryRun([ShellDeleteWorker.CommandLineSwitch, requestPath, responsePath], out var exitCode));

            var response = JsonSerializer.Deserialize<ShellDeleteWorkerBatchResponse>(File.ReadAllText(responsePath))!;
            Assert.Equal(expectedExitCode, exitCode);
            Assert.StartsWith(diagnosticStart, response.Diagnostic);
            // Without a shell (as on Linux) every item fails where the batch stopped.
            Assert.Equal(items.Select(item => item.Id), response.Results.Select(result => result.Id));
            Assert.All(response.Results, result =>
            {
                Assert.False(result.Deleted);
                Assert.Equal("create-shell", result.Stage);
            });
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    /// <summary>
    /// The request is from March 15: a file in both March and February resolves to March, and one
    /// only in February or only in April is found there.
    /// </summary>
    [Theory]
    [InlineData(new[] { "202403__", "202402__" }, "202403__")]
    [InlineData(new[] { "202402__" }, "202402__")]
    [InlineData(new[] { "202404__" }, "202404__")]
    public void ResolveTargets_SearchesTheCaptureMonthFirstThenTheMonthsAround(string[] foldersWithFile, string expectedFolder)
    {
        var lookup = Lookup(["202402__", "202403__", "202404__"], folder =>
            foldersWithFile.Contains(folder) ? [new FakeItem("IMG_0001.JPG", 10, March)] : []);

        var target = Assert.Single(ShellDeleteWorker.ResolveTargets(lookup, Request("IMG_0001.JPG", 10), []));

        Assert.Equal(expectedFolder, target.FolderName);
        Assert.Equal("IMG_0001.JPG", target.Name);
    }

    [Theory]
    [InlineData(null, ".HEIC", ".HEIC", "IMG_0002.HEIC")]
    [InlineData("IMG_0002.HEIC", ".JPG", ".JPG", "IMG_0002.HEIC")]
    [InlineData("IMG_0002.PNG", ".PNG", ".JPG", "IMG_E0002.JPG")]
    public void ResolveTargets_TakesTheWholeEditFamily(string? catalogName, string shownExtension, string renderExtension, string requestName)
    {
        // The catalog path also finds a HEIC asset that the shell shows converted to JPG, and an
        // edited PNG asset named by its JPG render; all bring the asset's other files, such as a
        // Live Photo's video.
        var lookup = Lookup(["202403__"], _ =>
        [
            new FakeItem("IMG_0002" + shownExtension, 10, March),
            new FakeItem("IMG_E0002" + renderExtension, 30, March.AddDays(2)),
            new FakeItem("IMG_0002.AAE", 1, March),
            new FakeItem("IMG_O0002.AAE", 1, March),
            new FakeItem("IMG_0002.MOV", 20, March),
            new FakeItem("IMG_0003" + shownExtension, 10, March)
        ]);
        // The request may name the edit's JPG render, and the related names add the video; the
        // catalog identity, when given, names the original.
        var request = Request(requestName, 10, catalogName is null ? null : Identity(catalogName, 10, March)) with { RelatedNames = ["IMG_0002.MOV"] };

        var targets = ShellDeleteWorker.ResolveTargets(lookup, request, []);

        // The whole IMG_0002 family comes back with both sidecars and IMG_0003 is left out;
        // ordinal sorting makes the check ignore the order found.
        Assert.Equal(
            new[] { "IMG_0002.AAE", "IMG_0002" + shownExtension, "IMG_0002.MOV", "IMG_E0002" + renderExtension, "IMG_O0002.AAE" }.Order(StringComparer.Ordinal),
            targets.Select(target => target.Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void ResolveTargets_CatalogIdentityPicksOneOfTwoSameNamedFiles()
    {
        // The capture month's folder is searched first but holds the other asset's file.
        var lookup = Lookup(["202402__", "202403__"], folder =>
            [new FakeItem("IMG_0003.JPG", folder == "202402__" ? 200UL : 100UL, March)]);
        List<string> trace = [];

        // March's file has 100 bytes and February's 200; the identity's 200 picks February though
        // March is searched first, and the trace names the rule used.
        var target = Assert.Single(ShellDeleteWorker.ResolveTargets(lookup, Request("IMG_0003.JPG", 200, Identity("IMG_0003.JPG", 200, March)), trace));

        Assert.Equal("202402__", target.FolderName);
        Assert.Contains("resolved-by=catalog-identity", trace);
    }

    [Fact]
    public void ResolveTargets_FallsBackToSizeAndDateWithItsTraceEntry()
    {
        // No file is named IMG_0004.JPG, so size and date decide: IMG_9997 has the wrong size and
        // IMG_9998 is an hour off, leaving IMG_9999, followed by the related video.
        var lookup = Lookup(["202403__"], _ =>
        [
            new FakeItem("IMG_9997.JPG", 400, March),
            new FakeItem("IMG_9998.JPG", 500, March.AddHours(1)),
            new FakeItem("IMG_9999.JPG", 500, March),
            new FakeItem("IMG_0004.MOV", 20, March)
        ]);
        List<string> trace = [];

        var targets = ShellDeleteWorker.ResolveTargets(lookup, Request("IMG_0004.JPG", 500) with { RelatedNames = ["IMG_0004.MOV"] }, trace);

        Assert.Equal(["IMG_9999.JPG", "IMG_0004.MOV"], targets.Select(target => target.Name));
        Assert.Contains("resolved-by=size-date", trace);
    }

    /// <summary>
    /// Both folders get the same items. missing: nothing fits by name or by size and date.
    /// two-size-date: two 50-byte March files. catalog-missing: the identity's file is nowhere.
    /// catalog-ambiguous-identity: the identity is flagged ambiguous. catalog-two-unmatched:
    /// IMG_0005.JPG is in both folders at 99 bytes against 50. catalog-two-size-date: two size-date
    /// candidates.
    /// </summary>
    [Theory]
    [InlineData("missing", typeof(FileNotFoundException))]
    [InlineData("two-size-date", typeof(InvalidOperationException))]
    [InlineData("catalog-missing", typeof(FileNotFoundException))]
    [InlineData("catalog-ambiguous-identity", typeof(InvalidOperationException))]
    [InlineData("catalog-two-unmatched", typeof(InvalidOperationException))]
    [InlineData("catalog-two-size-date", typeof(InvalidOperationException))]
    public void ResolveTargets_NeverGuesses(string scenario, Type expected)
    {
        var lookup = Lookup(["202402__", "202403__"], _ => scenario switch
        {
            "missing" or "catalog-missing" => [new FakeItem("IMG_0006.JPG", 77, March)],
            "catalog-two-unmatched" => [new FakeItem("IMG_0005.JPG", 99, March)],
            _ => [new FakeItem("IMG_0007.JPG", 50, March), new FakeItem("IMG_0008.JPG", 50, March)]
        });
        var identity = scenario.StartsWith("catalog", StringComparison.Ordinal)
            ? Identity("IMG_0005.JPG", 50, March) with { IsAmbiguous = scenario == "catalog-ambiguous-identity" }
            : null;
        List<string> trace = [];

        var exception = Assert.Throws(expected, () => ShellDeleteWorker.ResolveTargets(lookup, Request("IMG_0005.JPG", 50, identity), trace));

        // The message is a fixed key: ShellFileNotFound when nothing fits, ShellFileAmbiguous
        // otherwise.
        Assert.Equal(expected == typeof(FileNotFoundException) ? "ShellFileNotFound" : "ShellFileAmbiguous", exception.Message);
    }

    /// <summary>
    /// Every request lies under 100APPLE and dates from March; the catalog identity is optional.
    /// </summary>
    private static ShellDeleteWorkerItemRequest Request(string name, ulong size, GallerySourceIdentity? identity = null) =>
        new("/DCIM/100APPLE/" + name, name, March, size, [], identity);

    /// <summary>
    /// An identity giving the name twice, the size and a single capture date.
    /// </summary>
    private static GallerySourceIdentity Identity(string name, ulong size, DateTime captured) =>
        new(name, name, size, [captured]);

    /// <summary>
    /// Wraps each folder name around a fake folder holding the items itemsOf returns for that name.
    /// </summary>
    private static ShellDeleteWorker.ShellLookupContext Lookup(string[] folderNames, Func<string, FakeItem[]> itemsOf) =>
        new(folderNames.Select(name => new ShellDeleteWorker.ShellFolder(name, new FakeFolder(itemsOf(name)))).ToArray());

    /// <summary>Stands in for a Shell.Application FolderItem; the worker reaches it through dynamic.</summary>
    public sealed class FakeItem(string name, ulong size, DateTime modifiedUtc)
    {
        public string Name => name;
        public bool IsFolder => false;
        /// <summary>
        /// Answers three property keys; any other key gives null.
        /// </summary>
        public object? ExtendedProperty(string key) => key switch
        {
            "System.FileName" => name,
            "System.Size" => size,
            "System.DateModified" => modifiedUtc,
            _ => null
        };
    }

    /// <summary>Stands in for a shell Folder and its FolderItems collection.</summary>
    public sealed class FakeFolder(FakeItem[] items)
    {
        /// <summary>
        /// Items returns the folder itself so folder.Items() chains work on one object; Item takes
        /// an index or a name, and a name lookup ignores case and gives null when absent.
        /// </summary>
        public FakeFolder Items() => this;
        public int Count => items.Length;
        public FakeItem? Item(object key) => key is int index
            ? items[index]
            : ParseName((string)key);
        public FakeItem? ParseName(string name) =>
            items.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
