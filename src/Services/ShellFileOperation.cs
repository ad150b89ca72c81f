namespace MediaBridge.Services;

/// <summary>
/// Represents one item in a Shell file operation batch.
/// </summary>
/// <param name="FolderItem">
/// The Shell item to delete.
/// </param>
/// <param name="FileName">
/// The file name reported by the Shell item.
/// </param>
/// <param name="Id">
/// Application defined identifier used to correlate returned diagnostics.
/// </param>
internal sealed record ShellFileOperationItem(
    object FolderItem,
    string FileName,
    string Id);

/// <summary>
/// Represents the per-item diagnostics returned by the COM callback sink.
/// </summary>
/// <param name="FileName">
/// The file name reported by the Shell item.
/// </param>
/// <param name="StartCalled">
/// True when the Shell called OnOperationStarted.
/// </param>
/// <param name="PreDeleteCalled">
/// True when the Shell called PreDeleteItem.
/// </param>
/// <param name="PostDeleteCalled">
/// True when the Shell called PostDeleteItem.
/// </param>
/// <param name="PostDeleteHResult">
/// Last HRESULT captured in PostDeleteItem.
/// </param>
/// <param name="FinishCalled">
/// True when the Shell called OnOperationFinished.
/// </param>
/// <param name="FinishHResult">
/// Last HRESULT captured in OnOperationFinished.
/// </param>
/// <param name="WasAborted">
/// True when the operation was aborted.
/// </param>
internal sealed record ShellFileOperationResult(
    string FileName,
    bool StartCalled,
    bool PreDeleteCalled,
    bool PostDeleteCalled,
    int PostDeleteHResult,
    bool FinishCalled,
    int FinishHResult,
    bool WasAborted);

/// <summary>
/// Represents the result of one complete Shell file operation batch.
/// </summary>
/// <param name="Results">
/// Per-item diagnostics.
/// </param>
/// <param name="CommandDuration">
/// Time spent running the operation.
/// </param>
/// <param name="SettleDuration">
/// Additional time allowed for callbacks and Shell settling.
/// </param>
internal sealed record ShellFileOperationBatchResult(
    IReadOnlyList<ShellFileOperationResult> Results,
    TimeSpan CommandDuration,
    TimeSpan SettleDuration);
