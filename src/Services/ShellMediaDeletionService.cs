/*
 * Deletes a selection of gallery items from a device through an injected shell worker. Each item
 * is checked by an AFC probe before and after the worker runs. A Photos catalog snapshot decides
 * whether a file that is still present sits in Recently Deleted. Ordinary items go first in one
 * batch that disallows complex targets; edited items follow, the non-PNG ones together and the PNG
 * ones one at a time. Items the worker may have missed get one final pass after a delay. A shared
 * case-insensitive set of completed device paths gives each item a single outcome, and anything
 * unsettled at the end is reported as skipped.
 */
using System.Diagnostics;
using MediaBridge.Localization;
using MediaBridge.Models;

namespace MediaBridge.Services;

public sealed class ShellMediaDeletionService
{
    /// <summary>
    /// Runs one worker batch; the callback receives the device path of the item the worker is
    /// handling, which drives progress reports.
    /// </summary>
    private readonly Func<ShellDeleteWorkerRequest, Action<string>, CancellationToken, Task<ShellDeleteWorkerBatchResponse>> _runWorker;
    private readonly DeletionFileVerifier _verifier;
    /// <summary>
    /// How long the after-probe may wait for files to disappear on first passes (default 2 s);
    /// _finalVerification (default 8 s) applies to retry passes.
    /// </summary>
    private readonly TimeSpan _initialVerification;
    private readonly TimeSpan _finalVerification;
    /// <summary>
    /// Pause before the retry passes begin, default 750 ms.
    /// </summary>
    private readonly TimeSpan _retryDelay;
    private readonly Func<string, CancellationToken, Task<PhotosCatalogSnapshot>> _readCatalog;

    internal ShellMediaDeletionService(
        Func<ShellDeleteWorkerRequest, Action<string>, CancellationToken, Task<ShellDeleteWorkerBatchResponse>> runWorker,
        DeletionFileVerifier verifier,
        TimeSpan? initialVerification = null,
        TimeSpan? finalVerification = null,
        TimeSpan? retryDelay = null,
        Func<string, CancellationToken, Task<PhotosCatalogSnapshot>>? readCatalog = null)
    {
        _runWorker = runWorker;
        _verifier = verifier;
        _initialVerification = initialVerification ?? TimeSpan.FromSeconds(2);
        _finalVerification = finalVerification ?? TimeSpan.FromSeconds(8);
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(750);
        // Without a catalog reader, every read yields an Unavailable snapshot tagged
        // "catalog-not-provided" and nothing is read from the device.
        _readCatalog = readCatalog ?? ((_, _) => Task.FromResult(PhotosCatalogSnapshot.Unavailable("catalog-not-provided")));
    }

    /// <summary>
    /// Throws only for null arguments; cancellation through the token is caught and returned as a
    /// result with WasCanceled set and unfinished items skipped.
    /// </summary>
    public async Task<GalleryDeleteResult> DeleteMediaAsync(
        AppleDeviceInfo device,
        IReadOnlyList<GalleryMediaItem> items,
        IProgress<GalleryDeleteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(items);

        DeletionPlan plan = DeletionPlan.Create(items);
        // Ordinary items come before known edited ones; byId serves only the worker's progress
        // callback, keyed case-insensitively like the completed set.
        var allItems = plan.Ordinary.Concat(plan.Edited).ToArray();
        var byId = allItems.ToDictionary(item => item.DevicePath, StringComparer.OrdinalIgnoreCase);

        // Starts with the known edited items and grows when the ordinary pass reports an item that
        // needs an individual delete.
        var editedItems = new List<GalleryMediaItem>(plan.Edited);
        // Items queued during non-final passes for one more attempt after _retryDelay; final
        // passes never add to it.
        var retries = new List<GalleryMediaItem>();
        // Device paths that already have an outcome; the first outcome recorded for a path wins.
        var completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deleted = new List<GalleryMediaItem>();
        var alreadyDeleted = new List<GalleryMediaItem>();
        var recentlyDeleted = new List<GalleryMediaItem>();
        var failed = new List<GalleryOperationFailure>();
        var skipped = new List<GalleryMediaItem>();
        var diagnostic = new List<string>();
        var timer = Stopwatch.StartNew();
        // Starting at -100 lets the first report at 0 ms pass the 100 ms throttle, since 0 -
        // (-100) is not below 100.
        long lastProgressMs = -100;
        ulong totalBytes = allItems.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);
        ulong processedBytes = 0;
        bool wasCanceled = false;
        bool stopRetries = false;

        // Reports at most once per 100 ms, but always once every item is complete, so the final
        // count is never dropped. Example: after a report at 250 ms, a call at 320 ms is skipped
        // and one at 350 ms goes out.
        void ReportProgress(GalleryMediaItem item)
        {
            long now = timer.ElapsedMilliseconds;
            if (completed.Count < allItems.Length &&
                now - Interlocked.Read(ref lastProgressMs) < 100)
            {
                return;
            }

            Interlocked.Exchange(ref lastProgressMs, now);
            progress?.Report(new GalleryDeleteProgress(
                completed.Count,
                allItems.Length,
                processedBytes,
                totalBytes,
                item.Name));
        }

        // Records a non-failure outcome and counts the item's bytes as processed; later calls for
        // the same path do nothing.
        void MarkSettled(GalleryMediaItem item, ICollection<GalleryMediaItem> destination)
        {
            if (!completed.Add(item.DevicePath))
            {
                return;
            }

            destination.Add(item);
            processedBytes += item.TotalSizeInBytes;
            ReportProgress(item);
        }

        // Same bookkeeping as MarkSettled, but adds a failure with a user message and a diagnostic
        // detail.
        void MarkFailed(GalleryMediaItem item, string message, string detail)
        {
            if (!completed.Add(item.DevicePath))
            {
                return;
            }

            failed.Add(new GalleryOperationFailure(item, message, detail));
            processedBytes += item.TotalSizeInBytes;
            ReportProgress(item);
        }

        bool IsIncomplete(GalleryMediaItem item) => !completed.Contains(item.DevicePath);

        // Runs one pass over a batch: probe, worker, probe again, then sort each item into an
        // outcome or a later queue. allowComplex is passed to the worker, and finalAttempt picks
        // the longer wait and stops further retry queuing.
        async Task DeleteBatchAsync(
            IReadOnlyList<GalleryMediaItem> batch,
            bool allowComplex,
            bool finalAttempt)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Drops items settled by the preflight or by an earlier pass.
            batch = batch.Where(item => !completed.Contains(item.DevicePath)).ToArray();
            if (batch.Count == 0)
            {
                return;
            }

            ReportProgress(batch[0]);
            var phase = Stopwatch.StartNew();
            // A zero-wait probe records which files exist before the worker runs; the indexer
            // below expects an entry for every item path.
            IReadOnlyDictionary<string, AfcProbeResult> before = await _verifier.ProbeAsync(
                device.Udid,
                batch,
                TimeSpan.Zero,
                cancellationToken: cancellationToken);
            double beforeMs = phase.Elapsed.TotalMilliseconds;

            var eligible = new List<GalleryMediaItem>(batch.Count);
            foreach (GalleryMediaItem item in batch)
            {
                AfcProbeResult state = before[item.DevicePath];
                // An unknown state fails the item at once; a file already absent counts as deleted
                // without calling the worker.
                if (!state.IsKnown)
                {
                    MarkFailed(item,
                        LocalizationService.Format("ShellWorkerFailed", item.Name),
                        "afc-before=unknown; " + state.Error);
                }
                else if (!state.Exists)
                {
                    MarkSettled(item, deleted);
                }
                else
                {
                    eligible.Add(item);
                }
            }

            if (eligible.Count == 0)
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            ShellDeleteWorkerBatchResponse response;
            try
            {
                // Progress ids the lookup does not know are ignored.
                response = await _runWorker(
                    CreateRequest(device, eligible, allowComplex),
                    id =>
                    {
                        if (byId.TryGetValue(id, out GalleryMediaItem? active))
                        {
                            ReportProgress(active);
                        }
                    },
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation from the caller's token lands here; any other
                // OperationCanceledException is treated as a worker error below.
                response = CreateWorkerFailure(eligible, "canceled", string.Empty, canceled: true);
            }
            catch (Exception exception)
            {
                // Every eligible item gets a "worker-transport" failure; a TimeoutException
                // selects the timeout message, and any other exception the generic one.
                response = CreateWorkerFailure(
                    eligible,
                    exception is TimeoutException ? "timeout" : "worker-error",
                    exception.GetBaseException().Message,
                    canceled: false);
            }
            // wasCanceled stays set across batches, so later passes see it.
            wasCanceled |= response.WasCanceled || cancellationToken.IsCancellationRequested;
            // If the worker returns several results for one id, the first one is used.
            var responses = response.Results
                .GroupBy(result => result.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Items to wait on in the after-probe: those with no result, those the worker reports
            // as deleted, and those that stopped at the delete command or the transport.
            var waitForItems = eligible
                .Where(item => !responses.TryGetValue(item.DevicePath, out ShellDeleteWorkerItemResponse? result) ||
                               result.Deleted ||
                               result.Stage is "delete-command" or "worker-transport")
                .Select(item => item.DevicePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            phase.Restart();
            // The probe runs with no cancellation so that it finishes; the token is passed only as
            // stopWaiting. Waits are 0 when canceled, _finalVerification on final attempts, and
            // _initialVerification otherwise.
            IReadOnlyDictionary<string, AfcProbeResult> after = await _verifier.ProbeAsync(
                device.Udid,
                eligible,
                wasCanceled
                    ? TimeSpan.Zero
                    : finalAttempt ? _finalVerification : _initialVerification,
                cancellationToken: CancellationToken.None,
                stopWaiting: cancellationToken,
                waitForItems: waitForItems);
            wasCanceled |= cancellationToken.IsCancellationRequested;
            diagnostic.Add(
                $"selection={eligible.Count}; complex={allowComplex}; final={finalAttempt}; " +
                $"afc-before-ms={beforeMs:F0}; afc-verify-ms={phase.Elapsed.TotalMilliseconds:F0}; " +
                response.Diagnostic);

            PhotosCatalogSnapshot catalog = PhotosCatalogSnapshot.Unavailable("catalog-not-needed");
            // The catalog is read only when not canceled and some waited-on file is still present,
            // to learn whether it moved to Recently Deleted.
            if (!wasCanceled && eligible.Any(item => waitForItems.Contains(item.DevicePath) &&
                                                     after[item.DevicePath].IsKnown && after[item.DevicePath].Exists))
            {
                catalog = await _readCatalog(device.Udid, CancellationToken.None);
                diagnostic.Add("after-" + catalog.Diagnostic);
            }

            wasCanceled |= cancellationToken.IsCancellationRequested;

            foreach (GalleryMediaItem item in eligible)
            {
                AfcProbeResult state = after[item.DevicePath];
                // A missing worker result becomes a failure with stage "read-response" and code
                // "missing-response".
                ShellDeleteWorkerItemResponse itemResponse = responses.GetValueOrDefault(item.DevicePath) ??
                    new ShellDeleteWorkerItemResponse(
                        item.DevicePath,
                        false,
                        LocalizationService.Format("ShellWorkerFailed", item.Name),
                        "read-response",
                        "missing-response",
                        string.Empty);
                // The order matters: a confirmed absence or a Recently Deleted state counts as
                // deleted even after cancellation, and only then does cancellation turn the rest
                // into skipped.
                if (state.IsKnown && !state.Exists)
                {
                    MarkSettled(item, deleted);
                }
                else if (state.IsKnown && catalog.GetState(item) == PhotosAssetState.RecentlyDeleted)
                {
                    // Kept in Recently Deleted, but still reported among the deleted items.
                    recentlyDeleted.Add(item);
                    MarkSettled(item, deleted);
                }
                else if (wasCanceled)
                {
                    MarkSettled(item, skipped);
                }
                else if (!state.IsKnown)
                {
                    MarkFailed(item,
                        LocalizationService.Format("ShellWorkerFailed", item.Name),
                        "afc-after=unknown; " + state.Error);
                }
                else if (!allowComplex && itemResponse.Code == "requires-individual-delete")
                {
                    // The item stays incomplete and is handled in the edited passes, which allow
                    // complex targets, so this branch can only fire in the ordinary pass.
                    editedItems.Add(item);
                    diagnostic.Add(
                        "isolated-edit=" + item.Name + "; " + itemResponse.Diagnostic);
                }
                else if (!finalAttempt && ShouldRetry(itemResponse))
                {
                    // Queued without marking the item complete; the retry pass picks it up.
                    retries.Add(item);
                }
                else
                {
                    string itemError;
                    // The worker claimed success but the file is still present, so the deletion is
                    // reported as unconfirmed.
                    if (itemResponse.Deleted)
                    {
                        itemError = LocalizationService.Format("ShellDeleteNotConfirmed", item.Name);
                    }
                    else if (before[item.DevicePath].Exists && itemResponse.Code == "shell-file-not-found")
                    {
                        itemError = LocalizationService.Format("ShellAfcShellMismatch", item.Name);
                    }
                    else
                    {
                        itemError = string.IsNullOrWhiteSpace(itemResponse.Error)
                            ? LocalizationService.Format("ShellWorkerFailed", item.Name)
                            : itemResponse.Error;
                    }
                    MarkFailed(item, itemError,
                               $"shell-stage={itemResponse.Stage}; shell-code={itemResponse.Code}; " +
                               $"afc-after=present; afc-remaining={state.RemainingPaths}; " +
                               $"afc-primary-size={state.Size}; final-attempt={finalAttempt}; " +
                               itemResponse.Diagnostic);
                    // A final attempt that the worker reported as successful but that left the
                    // file in place stops any remaining one-by-one PNG retries.
                    if (finalAttempt && itemResponse.Deleted)
                    {
                        stopRetries = true;
                    }
                }
            }
        }

        try
        {
            if (allItems.Length > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The preflight read uses the caller's token, unlike the reads after deletion.
                PhotosCatalogSnapshot catalog = await _readCatalog(device.Udid, cancellationToken);
                diagnostic.Add("preflight-" + catalog.Diagnostic);
                foreach (GalleryMediaItem item in allItems)
                {
                    // The catalog identity is stored on the item so that CreateRequest can send it
                    // to the worker.
                    item.SourceIdentity = catalog.GetIdentity(item);
                }

                foreach (GalleryMediaItem item in allItems.Where(item =>
                    catalog.GetState(item) == PhotosAssetState.RecentlyDeleted))
                {
                    // Items already in Recently Deleted go to alreadyDeleted, not deleted, and are
                    // never sent to the worker.
                    MarkSettled(item, alreadyDeleted);
                }
            }

            if (plan.Ordinary.Count > 0)
            {
                // One targeted post-delete reconciliation is more complete than per-file waiting:
                // it also treats an already-missing file as deleted instead of dragging the batch.
                await DeleteBatchAsync(plan.Ordinary, allowComplex: false, finalAttempt: false);
            }

            // Read after the ordinary pass, so it includes items that pass moved into editedItems;
            // non-PNG edits go in one date-ordered batch.
            GalleryMediaItem[] nonPngEdited = editedItems
                .Where(item => !DeletionPlan.ContainsPng(item))
                .OrderBy(item => item.Date)
                .ToArray();
            if (nonPngEdited.Length > 0 && !wasCanceled)
            {
                await DeleteBatchAsync(nonPngEdited, allowComplex: true, finalAttempt: false);
            }

            // PNG edits are sent one per worker call, oldest first, and the loop stops once
            // cancellation is seen.
            foreach (GalleryMediaItem item in editedItems
                         .Where(DeletionPlan.ContainsPng)
                         .OrderBy(item => item.Date))
            {
                if (wasCanceled)
                {
                    break;
                }
                cancellationToken.ThrowIfCancellationRequested();
                await DeleteBatchAsync([item], allowComplex: true, finalAttempt: false);
            }

            if (retries.Count > 0 && !wasCanceled)
            {
                // A cancellation during this delay throws and is caught below.
                await Task.Delay(_retryDelay, cancellationToken);
                GalleryMediaItem[] retryOrdinary = retries
                    .Where(item => !DeletionPlan.ContainsPng(item))
                    .OrderBy(item => item.Date)
                    .ToArray();
                if (retryOrdinary.Length > 0)
                {
                    // Final attempt: the wait is longer and failures are not queued again.
                    await DeleteBatchAsync(retryOrdinary, allowComplex: true, finalAttempt: true);
                }
                foreach (GalleryMediaItem item in retries
                             .Where(DeletionPlan.ContainsPng)
                             .OrderBy(item => item.Date))
                {
                    // stopRetries may already be set by the non-PNG retry batch just above.
                    if (wasCanceled || stopRetries)
                    {
                        break;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    await DeleteBatchAsync([item], allowComplex: true, finalAttempt: true);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation after the worker stage ends processing here; the result is still built
            // below.
            wasCanceled = true;
        }

        // Anything never reached, such as items left after a cancellation or a stopped retry loop,
        // is reported as skipped.
        foreach (GalleryMediaItem item in allItems.Where(IsIncomplete))
        {
            MarkSettled(item, skipped);
        }

        timer.Stop();
        // The retries figure counts items queued for the final pass, not passes run.
        diagnostic.Add(
            $"total-ms={timer.Elapsed.TotalMilliseconds:F0}; ordinary={plan.Ordinary.Count}; " +
            $"known-edited={plan.Edited.Count}; already-deleted={alreadyDeleted.Count}; " +
            $"retained-in-trash={recentlyDeleted.Count}; retries={retries.Count}; canceled={wasCanceled}");

        return new GalleryDeleteResult(
            deleted,
            failed,
            skipped,
            timer.Elapsed,
            wasCanceled,
            string.Join(Environment.NewLine, diagnostic),
            alreadyDeleted,
            recentlyDeleted);
    }

    /// <summary>
    /// Sends each item's other asset file names, excluding the primary path and deduplicated
    /// case-insensitively, along with the SourceIdentity set during the preflight.
    /// </summary>
    internal static ShellDeleteWorkerRequest CreateRequest(
        AppleDeviceInfo device,
        IReadOnlyList<GalleryMediaItem> items,
        bool allowComplexTargets = true) =>
        new(device.Udid,
            device.DisplayName,
            items.Select(item => new ShellDeleteWorkerItemRequest(
                item.DevicePath,
                item.Name,
                item.Date,
                item.SizeInBytes,
                item.AssetFiles
                    .Where(file => !file.DevicePath.Equals(item.DevicePath, StringComparison.OrdinalIgnoreCase))
                    .Select(file => file.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                item.SourceIdentity)).ToArray(),
            allowComplexTargets);

    /// <summary>
    /// Builds one failure per item, all at the "worker-transport" stage, so DeleteBatchAsync still
    /// waits on each of them in the after-probe.
    /// </summary>
    private static ShellDeleteWorkerBatchResponse CreateWorkerFailure(
        IReadOnlyList<GalleryMediaItem> items,
        string code,
        string detail,
        bool canceled = false) =>
        new(items.Select(item => new ShellDeleteWorkerItemResponse(
                item.DevicePath,
                false,
                code == "timeout"
                    ? LocalizationService.Format("ShellDeleteTimeout", item.Name)
                    : LocalizationService.Format("ShellWorkerFailed", item.Name),
                "worker-transport",
                code,
                detail)).ToArray(),
            "worker-code=" + code + "; " + detail,
            canceled);

    /// <summary>
    /// Retries items the worker reported as deleted although they are still present, and shell
    /// "file not found" and COM errors.
    /// </summary>
    private static bool ShouldRetry(ShellDeleteWorkerItemResponse response) =>
        response.Deleted || response.Code is "shell-file-not-found" or "com-error";
}
