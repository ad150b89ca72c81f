using System.Diagnostics;
using System.Runtime.InteropServices;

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
/// True when the Shell called StartOperations.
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
/// True when the Shell called FinishOperations.
/// </param>
/// <param name="FinishHResult">
/// Last HRESULT captured in FinishOperations.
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

/// <summary>
/// Deletes shell items with the Windows Shell's IFileOperation, showing no confirmation, progress
/// or error UI. IFileOperation works only in a single-threaded apartment; the worker calls this on
/// the program's main (WPF, STA) thread, where the callbacks also arrive.
/// </summary>
internal static class ShellFileOperation
{
    /// <summary>
    /// FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOCONFIRMMKDIR | FOF_NOERRORUI. FOF_ALLOWUNDO is left
    /// out: the device has no Recycle Bin.
    /// </summary>
    private const uint NoUserInterface = 0x0614;

    /// <summary>
    /// Deletes the items in one operation, then waits DeletionSettlePolicy.Wait(targetsAbsent,
    /// complex). Results come back one per item in input order only when the operation did not go
    /// through for every item (a failed HRESULT or an abort); when every item was deleted the list
    /// is empty. Failures before the operation runs (no shell item, no IFileOperation) throw.
    /// </summary>
    internal static ShellFileOperationBatchResult Delete(
        IReadOnlyList<ShellFileOperationItem> items,
        Func<bool> targetsAbsent,
        bool complex,
        Action<string, string?> reportProgress)
    {
        // The advised sink hears the start and finish of the whole operation; each item has its own
        // sink, so its pre- and post-delete calls land on its own result.
        var operationSink = new ProgressSink(reportProgress, null);
        var itemSinks = items.Select(item => new ProgressSink(reportProgress, item.Id)).ToArray();
        var shellItems = new List<IShellItem>();
        IFileOperation? operation = null;
        var stopwatch = Stopwatch.StartNew();
        int operationResult;
        bool aborted;
        try
        {
            operation = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(new("3ad05575-8857-4850-9277-11b85bdb8e09"), true)!)!;
            operation.SetOperationFlags(NoUserInterface);
            operation.Advise(operationSink, out _);
            for (var index = 0; index < items.Count; index++)
            {
                var shellItem = CreateShellItem(items[index].FolderItem);
                shellItems.Add(shellItem);
                operation.DeleteItem(shellItem, itemSinks[index]);
            }

            operationResult = operation.PerformOperations();
            operation.GetAnyOperationsAborted(out aborted);
        }
        finally
        {
            foreach (var shellItem in shellItems)
            {
                Marshal.ReleaseComObject(shellItem);
            }

            if (operation is not null)
            {
                Marshal.ReleaseComObject(operation);
            }
        }

        var commandDuration = stopwatch.Elapsed;
        var settleDuration = DeletionSettlePolicy.Wait(targetsAbsent, complex);
        // Only a post-delete call with a success HRESULT shows that an item went through.
        var completed = operationResult >= 0 && !aborted && operationSink.FinishHResult >= 0 &&
            itemSinks.All(static sink => sink.PostDeleteCalled && sink.PostDeleteHResult >= 0);
        return new ShellFileOperationBatchResult(
            completed
                ? []
                : items.Select((item, index) => new ShellFileOperationResult(
                    item.FileName,
                    operationSink.StartCalled,
                    itemSinks[index].PreDeleteCalled,
                    itemSinks[index].PostDeleteCalled,
                    itemSinks[index].PostDeleteHResult,
                    operationSink.FinishCalled,
                    operationSink.FinishHResult,
                    aborted)).ToArray(),
            commandDuration,
            settleDuration);
    }

    private static IShellItem CreateShellItem(object folderItem)
    {
        // The Shell.Application folder item gives its absolute ID list, and the shell item is made
        // from that list, so it is the very item that was resolved, not a name parsed again.
        Marshal.ThrowExceptionForHR(SHGetIDListFromObject(folderItem, out var idList));
        try
        {
            Marshal.ThrowExceptionForHR(SHCreateItemFromIDList(idList, typeof(IShellItem).GUID, out var shellItem));
            return shellItem;
        }
        finally
        {
            Marshal.FreeCoTaskMem(idList);
        }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetIDListFromObject([MarshalAs(UnmanagedType.IUnknown)] object unknown, out nint idList);
    [DllImport("shell32.dll")]
    private static extern int SHCreateItemFromIDList(nint idList, in Guid interfaceId, out IShellItem item);

    /// <summary>
    /// Records the calls it hears and reports each one as progress with its item id (none for the
    /// advised sink), so the transport's silence timer sees activity while items go. Every method
    /// returns S_OK: an error from a sink would cancel the rest of the operation.
    /// </summary>
    [ComVisible(true)]
    private sealed class ProgressSink(Action<string, string?> reportProgress, string? itemId) : IFileOperationProgressSink
    {
        internal bool StartCalled, PreDeleteCalled, PostDeleteCalled, FinishCalled;
        internal int PostDeleteHResult, FinishHResult;

        public int StartOperations()
        {
            StartCalled = true;
            reportProgress("delete-start", itemId);
            return 0;
        }

        public int FinishOperations(int result)
        {
            FinishCalled = true;
            FinishHResult = result;
            reportProgress("delete-finish", itemId);
            return 0;
        }

        public int PreDeleteItem(uint flags, nint item)
        {
            PreDeleteCalled = true;
            reportProgress("pre-delete", itemId);
            return 0;
        }

        public int PostDeleteItem(uint flags, nint item, int result, nint newlyCreated)
        {
            PostDeleteCalled = true;
            PostDeleteHResult = result;
            reportProgress("post-delete", itemId);
            return 0;
        }

        public int PreRenameItem(uint flags, nint item, nint newName) => 0;
        public int PostRenameItem(uint flags, nint item, nint newName, int result, nint newlyCreated) => 0;
        public int PreMoveItem(uint flags, nint item, nint destinationFolder, nint newName) => 0;
        public int PostMoveItem(uint flags, nint item, nint destinationFolder, nint newName, int result, nint newlyCreated) => 0;
        public int PreCopyItem(uint flags, nint item, nint destinationFolder, nint newName) => 0;
        public int PostCopyItem(uint flags, nint item, nint destinationFolder, nint newName, int result, nint newlyCreated) => 0;
        public int PreNewItem(uint flags, nint destinationFolder, nint newName) => 0;
        public int PostNewItem(uint flags, nint destinationFolder, nint newName, nint templateName, uint fileAttributes, int result, nint newItem) => 0;
        public int UpdateProgress(uint workTotal, uint workSoFar) => 0;
        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }

    /// <summary>
    /// Only passed along, never called, so no methods are declared.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem { }

    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        void Advise(IFileOperationProgressSink sink, out uint cookie);
        /// <summary>
        /// Placeholder members hold vtable slots so later methods land on the right native entries.
        /// Never remove or reorder them, or calls will hit the wrong function.
        /// </summary>
        void UnusedUnadvise();
        void SetOperationFlags(uint flags);
        void UnusedSetProgressMessage();
        void UnusedSetProgressDialog();
        void UnusedSetProperties();
        void UnusedSetOwnerWindow();
        void UnusedApplyPropertiesToItem();
        void UnusedApplyPropertiesToItems();
        void UnusedRenameItem();
        void UnusedRenameItems();
        void UnusedMoveItem();
        void UnusedMoveItems();
        void UnusedCopyItem();
        void UnusedCopyItems();
        void DeleteItem(IShellItem item, IFileOperationProgressSink sink);
        void UnusedDeleteItems();
        void UnusedNewItem();
        /// <summary>
        /// PreserveSig returns the operation's HRESULT instead of throwing, so a failed or canceled
        /// operation still reports its per-item results.
        /// </summary>
        [PreserveSig] int PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    /// <summary>
    /// Native method order; item and name arguments stay raw pointers since only the calls and
    /// HRESULTs are recorded.
    /// </summary>
    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int result);
        [PreserveSig] int PreRenameItem(uint flags, nint item, nint newName);
        [PreserveSig] int PostRenameItem(uint flags, nint item, nint newName, int result, nint newlyCreated);
        [PreserveSig] int PreMoveItem(uint flags, nint item, nint destinationFolder, nint newName);
        [PreserveSig] int PostMoveItem(uint flags, nint item, nint destinationFolder, nint newName, int result, nint newlyCreated);
        [PreserveSig] int PreCopyItem(uint flags, nint item, nint destinationFolder, nint newName);
        [PreserveSig] int PostCopyItem(uint flags, nint item, nint destinationFolder, nint newName, int result, nint newlyCreated);
        [PreserveSig] int PreDeleteItem(uint flags, nint item);
        [PreserveSig] int PostDeleteItem(uint flags, nint item, int result, nint newlyCreated);
        [PreserveSig] int PreNewItem(uint flags, nint destinationFolder, nint newName);
        [PreserveSig] int PostNewItem(uint flags, nint destinationFolder, nint newName, nint templateName, uint fileAttributes, int result, nint newItem);
        [PreserveSig] int UpdateProgress(uint workTotal, uint workSoFar);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }
}
