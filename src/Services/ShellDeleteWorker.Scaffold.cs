// SCAFFOLD: replaced by the real implementation.
namespace MediaBridge.Services;
internal static partial class ShellDeleteWorker
{
    private static IReadOnlyList<ShellTarget> ResolveCatalogTargets(ShellLookupContext lookup, ShellDeleteWorkerItemRequest request, ICollection<string> trace) => throw new NotImplementedException();
    private static IReadOnlyList<ShellTarget>? FindTargetsByContentIdentity(ShellLookupContext lookup, IReadOnlyList<ShellFolder> candidateFolders, ShellDeleteWorkerItemRequest request, ICollection<string> trace) => throw new NotImplementedException();
    private static bool TryGetFileSize(object item, out ulong size) => throw new NotImplementedException();
}
internal static class ShellFileOperation
{
    internal static ShellFileOperationBatchResult Delete(IReadOnlyList<ShellFileOperationItem> items, Func<bool> targetsAbsent, bool complex, Action<string, string?> reportProgress) => throw new NotImplementedException();
}
