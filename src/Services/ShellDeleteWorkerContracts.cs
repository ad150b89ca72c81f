using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// One request covers a single device; results are matched back to items by Id.
/// </summary>
internal sealed record ShellDeleteWorkerRequest(
    string DeviceUdid,
    string DeviceName,
    IReadOnlyList<ShellDeleteWorkerItemRequest> Items,
    bool AllowComplexTargets = true);

internal sealed record ShellDeleteWorkerItemRequest(
    string Id,
    string Name,
    DateTimeOffset Date,
    ulong SizeInBytes,
    IReadOnlyList<string> RelatedNames,
    GallerySourceIdentity? SourceIdentity = null);

internal sealed record ShellDeleteWorkerBatchResponse(
    IReadOnlyList<ShellDeleteWorkerItemResponse> Results,
    string Diagnostic,
    bool WasCanceled = false);

/// <summary>
/// Error, Stage, Code and Diagnostic are nullable, so a successful deletion can leave them empty.
/// </summary>
internal sealed record ShellDeleteWorkerItemResponse(
    string Id,
    bool Deleted,
    string? Error = null,
    string? Stage = null,
    string? Code = null,
    string? Diagnostic = null);

/// <summary>
/// One progress line of the worker: the stage reached and, while items are handled, the item's id.
/// </summary>
internal sealed record ShellDeleteWorkerProgress(string Stage, string? ItemId);
