using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// Completion evidence as a value type. DeleteRequested, Deleted*,
/// DeleteFailed*, DeleteSkipped* and Remaining* are computed read models,
/// not storeable fields.
/// </summary>
public sealed record GalleryTransferReport(
    GalleryTransferOperation Operation,
    AppleDeviceInfo Device,
    int SelectedFiles,
    ulong SelectedBytes,
    GalleryExportResult ExportResult,
    bool DeleteConfirmed,
    GalleryDeleteResult? DeleteResult,
    DateTimeOffset StartedAt,
    TimeSpan TotalDuration,
    IReadOnlyList<string> Warnings,
    string LogText,
    string LogFilePath)
{
    /// <summary>
    /// Export never deletes, so only Move and Delete ask for a deletion.
    /// </summary>
    public bool DeleteRequested => Operation is GalleryTransferOperation.Move or GalleryTransferOperation.Delete;
    public int DeletedFiles => DeleteResult?.DeletedFiles ?? 0;
    public ulong DeletedBytes => DeleteResult?.DeletedBytes ?? 0;
    public int DeleteFailedFiles => DeleteResult?.FailedFiles ?? 0;
    public ulong DeleteFailedBytes => DeleteResult?.FailedBytes ?? 0;
    /// <summary>
    /// A requested delete that was not confirmed and has no result counts the
    /// whole selection as skipped.
    /// </summary>
    public int DeleteSkippedFiles => DeleteResult?.SkippedFiles ?? (DeleteRequested && !DeleteConfirmed ? SelectedFiles : 0);
    /// <summary>
    /// With no result, a confirmed delete reports zero skipped rather than the selection.
    /// </summary>
    public ulong DeleteSkippedBytes => DeleteResult?.SkippedBytes ?? (DeleteRequested && !DeleteConfirmed ? SelectedBytes : 0);
    /// <summary>
    /// Already-deleted files also leave the remainder; clamped at zero, e.g. 5 selected, 4 deleted,
    /// 2 already gone gives 0, not -1.
    /// </summary>
    public int RemainingFiles => Math.Max(0, SelectedFiles - DeletedFiles - (DeleteResult?.AlreadyDeletedFiles ?? 0));
    /// <summary>
    /// Compares first because ulong subtraction would wrap: 10 selected minus 12 gone yields 0.
    /// </summary>
    public ulong RemainingBytes => SelectedBytes < DeletedBytes + (DeleteResult?.AlreadyDeletedBytes ?? 0)
        ? 0
        : SelectedBytes - DeletedBytes - (DeleteResult?.AlreadyDeletedBytes ?? 0);
}
