/*
 * Drives the shell deletion service against an in-memory phone that serves as the file probe, the
 * Photos catalog snapshot and the default batch worker. Each test builds assets through FakePhone
 * and marks per-path behavior in its sets. It then runs DeleteMediaAsync and checks how the result
 * sorts the items and which requests reached the worker, in order.
 */
using MediaBridge.Models;
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public class ShellMediaDeletionServiceTests
{
    private static readonly AppleDeviceInfo Device = new("udid-1", "iPhone14,2", "Phone");

    [Fact]
    public async Task DeleteSettlesEachItemByWhatTheDeviceShows()
    {
        var phone = new FakePhone();
        var deleted = phone.Asset("IMG_0001.JPG");
        var trashedBefore = phone.Asset("IMG_0002.JPG");
        // Catalog value 1 marks an asset already in Recently Deleted before the run, while Asset
        // sets 0 for a live one.
        phone.Catalog[trashedBefore.DevicePath] = 1;
        var retained = phone.Asset("IMG_0003.JPG");
        phone.ToTrash.Add(retained.DevicePath);
        var individual = phone.Asset("IMG_0004.HEIC", "IMG_0004.MOV");
        // The worker refuses this asset unless the batch allows complex targets, so it can only
        // succeed on a second request.
        phone.NeedsComplex.Add(individual.DevicePath);
        var unknown = phone.Asset("IMG_0005.JPG");
        phone.Unknown.Add(unknown.DevicePath);

        var result = await phone.Service().DeleteMediaAsync(
            Device, [deleted, trashedBefore, retained, individual, unknown]);

        // retained counts as deleted and also as recently deleted, because the worker set its
        // catalog value to 1 while its file stayed on the device.
        Assert.Equal([deleted, retained, individual], result.DeletedItems);
        Assert.Equal([trashedBefore], result.AlreadyDeletedItems!);
        Assert.Equal([retained], result.RecentlyDeletedItems!);
        Assert.Same(unknown, Assert.Single(result.FailedItems).Item);
        Assert.StartsWith("afc-before=unknown", result.FailedItems[0].Diagnostic);
        Assert.Empty(result.SkippedItems);
        Assert.False(result.WasCanceled);
        // The trashed and unknown items never reach the worker; the refused one goes again alone
        // in the complex batch.
        Assert.Collection(phone.Requests,
            first =>
            {
                Assert.False(first.AllowComplexTargets);
                Assert.Equal([deleted.DevicePath, retained.DevicePath, individual.DevicePath], first.Items.Select(item => item.Id));
            },
            second =>
            {
                Assert.True(second.AllowComplexTargets);
                Assert.Equal(individual.DevicePath, Assert.Single(second.Items).Id);
            });
    }

    [Fact]
    public async Task CancellationLeavesItemsSkipped()
    {
        var phone = new FakePhone();
        var ordinary = phone.Asset("IMG_0001.JPG");
        var edited = phone.Asset("IMG_0002.HEIC", "IMG_O0002.AAE");
        using var cancellation = new CancellationTokenSource();

        var result = await phone.Service((request, _, token) =>
        {
            phone.Requests.Add(request);
            // Cancelling inside the worker makes ThrowIfCancellationRequested throw, so the
            // InvalidOperationException line is not reached.
            cancellation.Cancel();
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("not canceled");
        }).DeleteMediaAsync(Device, [ordinary, edited], cancellationToken: cancellation.Token);

        Assert.True(result.WasCanceled);
        // One request reached the worker, yet both items come back skipped rather than failed, and
        // no second request follows.
        Assert.Equal([ordinary, edited], result.SkippedItems);
        Assert.Empty(result.DeletedItems);
        Assert.Empty(result.FailedItems);
        Assert.Single(phone.Requests);
    }

    /// <summary>
    /// A device whose files the fake worker removes, moves to Recently Deleted (ToTrash), or
    /// refuses outside a complex batch (NeedsComplex).
    /// </summary>
    private sealed class FakePhone : IDeletionFileProbe
    {
        internal readonly HashSet<string> Unknown = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> ToTrash = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> NeedsComplex = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Catalog state per main asset path, where 0 is live and 1 is in Recently Deleted; each
        /// snapshot is rebuilt from it, so changes made by the worker show up.
        /// </summary>
        internal readonly Dictionary<string, int?> Catalog = new(StringComparer.OrdinalIgnoreCase);
        internal readonly List<ShellDeleteWorkerRequest> Requests = [];
        private readonly HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GalleryMediaItem> assets = new(StringComparer.OrdinalIgnoreCase);

        internal GalleryMediaItem Asset(string name, params string[] companions)
        {
            // The minute is the number of assets added so far, so the first asset gets minute 0
            // and the third gets minute 2, which keeps the dates distinct.
            var date = new DateTimeOffset(2024, 3, 5, 10, assets.Count, 0, TimeSpan.Zero);
            var item = new GalleryMediaItem("/DCIM/100APPLE/" + name, 100, date);
            // AssetFiles starts with the item itself, followed by each companion at size 10 with
            // the same folder and date.
            item.AssetFiles = [item, .. companions.Select(companion => new GalleryMediaItem("/DCIM/100APPLE/" + companion, 10, date))];
            files.UnionWith(item.AssetFiles.Select(file => file.DevicePath));
            Catalog[item.DevicePath] = 0;
            assets[item.DevicePath] = item;
            return item;
        }

        /// <summary>
        /// Without a worker argument, RunWorker answers requests; the verifier's factory returns
        /// this phone as its probe, and the catalog delegate reads Catalog again on each call.
        /// </summary>
        internal ShellMediaDeletionService Service(
            Func<ShellDeleteWorkerRequest, Action<string>, CancellationToken, Task<ShellDeleteWorkerBatchResponse>>? worker = null) =>
            new(worker ?? RunWorker, new DeletionFileVerifier(_ => this), TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero,
                (_, _) => Task.FromResult(PhotosCatalogSnapshot.Create(Catalog.Select(entry => (entry.Key, entry.Value)))));

        /// <summary>
        /// Unknown paths report presence with "?" and an error text, and other paths exist only
        /// while they remain in files.
        /// </summary>
        public AfcProbeResult Probe(string path) =>
            Unknown.Contains(path) ? new AfcProbeResult(true, "?", "afc-error") : new AfcProbeResult(files.Contains(path), "100");

        public void Dispose()
        {
        }

        private Task<ShellDeleteWorkerBatchResponse> RunWorker(ShellDeleteWorkerRequest request, Action<string> progress, CancellationToken token)
        {
            Requests.Add(request);
            return Task.FromResult(new ShellDeleteWorkerBatchResponse(
                request.Items.Select(item => Delete(item.Id, request.AllowComplexTargets)).ToArray(), "fake-worker"));
        }

        private ShellDeleteWorkerItemResponse Delete(string id, bool allowComplex)
        {
            // The refusal comes before any change, so a refused asset keeps its files and its
            // catalog value for the complex retry.
            if (NeedsComplex.Contains(id) && !allowComplex)
            {
                return new(id, false, "refused", "select", "requires-individual-delete");
            }

            // A trashed asset keeps its files and shows its removal only through its catalog
            // value, while other assets lose the main file and every companion.
            if (ToTrash.Contains(id))
            {
                Catalog[id] = 1;
            }
            else
            {
                files.ExceptWith(assets[id].AssetFiles.Select(file => file.DevicePath));
            }

            return new(id, true);
        }
    }
}
