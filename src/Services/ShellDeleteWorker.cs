/*
 * Runs as a separate worker process that deletes files from the internal storage of a connected
 * iPhone or iPad through the Windows Shell, reading a JSON request file and writing a JSON
 * response file. TryRun handles the command-line contract, and DeleteBatch does the work in four
 * steps: it creates a Shell.Application COM object, locates the device storage with
 * FindInternalStorage, resolves each requested item to shell targets, and passes the surviving
 * targets to ShellFileOperation.Delete in one batch. Every item always gets a per-item response. A
 * batch-level trace string records timings and stages for diagnostics.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using MediaBridge.Localization;
using MediaBridge.Models;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    /// <summary>
    /// The first argument must match this value exactly, using ordinal comparison, or the process
    /// is not treated as a worker launch.
    /// </summary>
    internal const string CommandLineSwitch = "--mediabridge-shell-delete-worker";

    /// <summary>
    /// Returns false only when the arguments do not form a worker launch, so the caller can
    /// continue with normal startup. Once it returns true, exitCode is 0 on success, 2 when the
    /// request could not be read or processed, and 3 when the response file could not be written.
    /// </summary>
    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The expected arguments are exactly three: the switch, the request file path and the
        // response file path.
        if (args.Length != 3 || !args[0].Equals(CommandLineSwitch, StringComparison.Ordinal))
        {
            return false;
        }

        ShellDeleteWorkerBatchResponse response;
        try
        {
            var requestJson = File.ReadAllText(args[1]);
            // A JSON literal null deserializes to null and is turned into an exception here, so it
            // follows the same failure path as malformed JSON.
            var request = JsonSerializer.Deserialize<ShellDeleteWorkerRequest>(requestJson)
                ?? throw new InvalidDataException(LocalizationService.Get("ShellWorkerInvalidRequest"));
            response = DeleteBatch(request);
        }
        catch (Exception exception)
        {
            // The startup failure response has no item entries, so the reader of the response file
            // learns of the failure only from the trace text and exit code 2.
            response = new ShellDeleteWorkerBatchResponse(
                [],
                "worker-startup=" + exception.GetBaseException().Message,
                WasCanceled: false);
            exitCode = 2;
        }

        try
        {
            // This write is attempted even after a startup failure, so the caller can still
            // receive the error trace.
            File.WriteAllText(args[2], JsonSerializer.Serialize(response));
        }
        catch
        {
            exitCode = 3;
        }

        return true;
    }

    /// <summary>
    /// The stage variable records which step was running, so CreateFailure can tag any exception
    /// with it. Failures tied to one item are stored per item and do not stop the batch. A failure
    /// outside the per-item loops ends in the outer catch, which marks every item as failed at that
    /// stage.
    /// </summary>
    private static ShellDeleteWorkerBatchResponse DeleteBatch(ShellDeleteWorkerRequest request)
    {
        // An empty request returns before any COM object is created.
        if (request.Items.Count == 0)
        {
            ReportProgress("no-items");
            return new ShellDeleteWorkerBatchResponse(
                [],
                "worker-noop=true",
                WasCanceled: false);
        }

        var stopwatch = Stopwatch.StartNew();
        List<string> trace =
        [
            $"worker-pid={Environment.ProcessId}",
            $"apartment={Thread.CurrentThread.GetApartmentState()}"
        ];

        string stage = "create-shell";
        object? shell = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application", throwOnError: false)
                ?? throw new InvalidOperationException(LocalizationService.Get("ShellComponentsUnavailable"));
            shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException(LocalizationService.Get("ShellComponentsUnavailable"));
            trace.Add("shell-application=created");
            ReportProgress("create-shell");
            stage = "find-storage";
            var stageStopwatch = Stopwatch.StartNew();
            // The folder listing is read once, and the lookup context built from it is shared by
            // every item in the loop below.
            var foldersBeforeResolution = ReadStorageFoldersWithRetry(FindInternalStorage(shell, request, trace));
            trace.Add($"month-folders={foldersBeforeResolution.Count}");
            trace.Add($"storage-ms={stageStopwatch.Elapsed.TotalMilliseconds:F0}");
            var shellLookupContext = new ShellLookupContext(foldersBeforeResolution);

            // Responses are keyed by item Id without regard to case, so two items whose Ids differ
            // only in case share one entry.
            var responses = new Dictionary<string, ShellDeleteWorkerItemResponse>(StringComparer.OrdinalIgnoreCase);
            var resolved = new List<ResolvedTarget>();
            stage = "resolve-target";
            stageStopwatch.Restart();
            foreach (var item in request.Items)
            {
                ReportProgress(stage, item.Id);
                List<string> itemTrace = [];
                try
                {
                    var targets = ResolveTargets(shellLookupContext, item, itemTrace);
                    // Without AllowComplexTargets, an item is refused if any of its targets is not
                    // a plain file or if it was matched only by size and date. The refusal uses
                    // the code requires-individual-delete and puts nothing in the delete batch.
                    if (!request.AllowComplexTargets)
                    {
                        if (targets.Any(static target => target.Kind != ShellTargetKind.File) ||
                            itemTrace.Contains("resolved-by=size-date"))
                        {
                            responses[item.Id] = new ShellDeleteWorkerItemResponse(
                                item.Id,
                                false,
                                string.Empty,
                                "resolve-target",
                                "requires-individual-delete",
                                string.Join("; ", itemTrace));
                            continue;
                        }
                    }
                    trace.Add($"target[{item.Name}]={string.Join(',', targets.Select(static target => target.Kind.ToString()))}");
                    // Each resolved target gets its own copy of the item's trace, and one item can
                    // add several targets.
                    resolved.AddRange(targets.Select(target => new ResolvedTarget(item, target, itemTrace.ToArray())));
                }
                catch (Exception exception)
                {
                    responses[item.Id] = CreateFailure(item, stage, exception, itemTrace);
                    // After a COM failure, the cached folder lookup is cleared, so the following
                    // items do not reuse possibly stale shell objects.
                    if (exception.GetBaseException() is COMException)
                    {
                        shellLookupContext.Clear();
                    }
                }
            }

            trace.Add($"resolve-ms={stageStopwatch.Elapsed.TotalMilliseconds:F0}");
            // An item is ambiguous when its resolved targets report more than one distinct Kind.
            // For example, two targets with Kinds File and any other value give Distinct().Count()
            // = 2. Targets that share one Kind do not count as a collision.
            var collisions = resolved
                .GroupBy(static target => target.Item.Id, StringComparer.OrdinalIgnoreCase)
                .Where(static group => group.Select(static target => target.Kind).Distinct().Count() > 1)
                .SelectMany(static group => group.Select(target => target.Item.Id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Items that already have a response, such as a refusal or a resolve failure, keep it
            // instead of being overwritten as ambiguous.
            foreach (var item in request.Items.Where(item => responses.ContainsKey(item.Id) == false && collisions.Contains(item.Id)))
            {
                responses[item.Id] = new ShellDeleteWorkerItemResponse(
                    item.Id,
                    false,
                    LocalizationService.Format("ShellFileAmbiguous", item.Name),
                    "resolve-target",
                    "ambiguous-target",
                    "shared-shell-target");
            }

            resolved.RemoveAll(target => collisions.Contains(target.Item.Id));
            if (resolved.Count > 0)
            {
                IReadOnlyList<ShellFileOperationResult> operationResults = [];
                stage = "delete-command";
                ReportProgress(stage);
                try
                {
                    // The cancellation callback always returns false, so this batch cannot be
                    // canceled from inside the worker.
                    var batch = ShellFileOperation.Delete(
                        resolved.Select(static target => new ShellFileOperationItem(target.Target.Item, target.Target.Name, target.Item.Id)).ToArray(),
                        static () => false,
                        request.AllowComplexTargets,
                        ReportProgress);
                    operationResults = batch.Results;
                    trace.Add($"command-ms={batch.CommandDuration.TotalMilliseconds:F0}");
                    trace.Add($"settle-ms={batch.SettleDuration.TotalMilliseconds:F0}");
                }
                catch (Exception exception)
                {
                    // If the whole batch call throws, every item that had a target gets the same
                    // failure with the last eight batch trace entries. operationResults then stays
                    // empty.
                    foreach (var item in resolved.Select(static target => target.Item).DistinctBy(static item => item.Id))
                    {
                        responses[item.Id] = CreateFailure(item, stage, exception, trace.TakeLast(8));
                    }
                }

                // Results are paired with resolved targets by position, so the per-target
                // diagnostics and verdicts below run only when the counts match.
                if (operationResults.Count == resolved.Count)
                {
                    for (var index = 0; index < resolved.Count; index++)
                    {
                        var operationResult = operationResults[index];
                        trace.Add(
                            $"sink[{operationResult.FileName}]=" +
                            $"start:{operationResult.StartCalled}," +
                            $"pre-delete:{operationResult.PreDeleteCalled}," +
                            $"post-delete:{operationResult.PostDeleteCalled}," +
                            $"post-hr=0x{(uint)operationResult.PostDeleteHResult:X8}," +
                            $"finish:{operationResult.FinishCalled}," +
                            $"finish-hr=0x{(uint)operationResult.FinishHResult:X8}," +
                            $"aborted:{operationResult.WasAborted}");
                    }

                    foreach (var targetGroup in resolved
                        .Select((target, index) => new
                        {
                            Target = target,
                            Status = index < operationResults.Count ? operationResults[index] : null
                        })
                        .ToArray()
                        .GroupBy(static target => target.Target.Item.Id, StringComparer.OrdinalIgnoreCase))
                    {
                        var targets = targetGroup.Select(static target => target.Target).ToArray();
                        // An item with several targets is judged by the first target that has a
                        // result entry; a success HRESULT from its post-delete callback counts as
                        // deleted.
                        var operationResult = targetGroup.Select(static target => target.Status).FirstOrDefault(static status => status is not null);
                        if (operationResult is null || operationResult.PostDeleteCalled && operationResult.PostDeleteHResult >= 0)
                        {
                            responses[targetGroup.Key] = new ShellDeleteWorkerItemResponse(
                                targetGroup.Key,
                                true,
                                string.Empty,
                                "completed",
                                string.Empty,
                                string.Join("; ", targets[0].Trace));
                            continue;
                        }

                        // When the post-delete callback never ran, the generic E_FAIL code
                        // 0x80004005 is reported. The signed HRESULT is cast to uint so it prints
                        // as hex; for example, -2147024891 shows as 0x80070005.
                        var result = operationResult.PostDeleteCalled
                            ? operationResult.PostDeleteHResult
                            : unchecked((int)0x80004005);
                        responses[targetGroup.Key] = new ShellDeleteWorkerItemResponse(
                            targetGroup.Key,
                            false,
                            LocalizationService.Format("ShellDeleteError", operationResult.FileName, unchecked((uint)result)),
                            "delete-command",
                            "com-error",
                            string.Join("; ", targets[0].Trace));
                    }
                }
            }

            stopwatch.Stop();
            trace.Add("ifileoperation=completed");
            trace.Add($"worker-ms={stopwatch.Elapsed.TotalMilliseconds:F0}");
            // The response keeps the request order. An item with no stored response gets the
            // two-argument constructor, which is created with true.
            return new ShellDeleteWorkerBatchResponse(
                request.Items.Select(item => responses.TryGetValue(item.Id, out var response)
                    ? response
                    : new ShellDeleteWorkerItemResponse(item.Id, true)).ToArray(),
                string.Join("; ", trace),
                WasCanceled: false);
        }
        catch (Exception exception)
        {
            // An exception that escapes the per-item handling marks every requested item as failed
            // at the current stage, including items that had already been judged.
            stopwatch.Stop();
            trace.Add("exception=" + exception.GetType().Name);
            trace.Add($"worker-ms={stopwatch.Elapsed.TotalMilliseconds:F0}");
            return new ShellDeleteWorkerBatchResponse(
                request.Items.Select(item => CreateFailure(item, stage, exception, trace.TakeLast(8))).ToArray(),
                string.Join("; ", trace),
                WasCanceled: false);
        }
        finally
        {
            // The shell object is released on every path, including early throws, where it may
            // still be null.
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Walks This PC, picks one folder whose name contains iPhone or iPad, and opens its unique
    /// Internal Storage child. It returns the storage folder object and throws if any step finds
    /// nothing.
    /// </summary>
    private static object FindInternalStorage(
        object shell,
        ShellDeleteWorkerRequest request,
        ICollection<string> trace)
    {
        dynamic dynamicShell = shell;
        object pc = dynamicShell.NameSpace(17) // ssfDRIVES
            ?? throw new InvalidOperationException(LocalizationService.Get("ShellThisPcUnavailable"));
        // Device matching is a case-insensitive substring test on the display name, and only
        // folders count.
        var devices = FindChildren(pc, static (name, isFolder) =>
            isFolder && (name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("iPad", StringComparison.OrdinalIgnoreCase)));
        trace.Add($"apple-devices={devices.Count}");
        if (devices.Count == 0)
        {
            throw new InvalidOperationException(LocalizationService.Get("ShellDeviceNotFound"));
        }

        // SelectDevice makes the choice even when just one device matched, and the request and
        // trace are passed along to it.
        var device = SelectDevice(devices, request, trace);
        dynamic dynamicDevice = device;
        trace.Add($"device={GetItemName(dynamicDevice)}");
        object deviceFolder = dynamicDevice.GetFolder
            ?? throw new InvalidOperationException(LocalizationService.Get("ShellDeviceUnavailable"));
        // The name Internal Storage is matched literally, and only a folder qualifies.
        var storage = FindUniqueChild(deviceFolder, "Internal Storage", requireFolder: true)
            ?? throw new DirectoryNotFoundException(LocalizationService.Get("ShellStorageNotFound"));
        trace.Add("internal-storage=found");
        // The returned value is the folder object, not the item, which is the form the storage
        // folder reader receives.
        return storage.GetFolder
            ?? throw new DirectoryNotFoundException(LocalizationService.Get("ShellStorageNotFound"));
    }
}
