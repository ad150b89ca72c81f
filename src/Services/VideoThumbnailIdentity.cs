// SCAFFOLD: replaced by the real implementation.
namespace MediaBridge.Services;
internal sealed class VideoThumbnailIdentity
{
    internal string[] Names => throw new NotImplementedException();
    internal ulong[] Sizes => throw new NotImplementedException();
    internal bool MayUseFolder(string folderName) => throw new NotImplementedException();
    internal bool Matches(string folderName, string fileName, ulong size, DateTime[] dates) => throw new NotImplementedException();
    internal static bool IsVideoName(string name) => throw new NotImplementedException();
}
internal sealed record VideoThumbnailReply(int Index, byte[]? Image, string Status, int IndexedObjects = 0, bool UsedBulk = false);
internal sealed record WpdThumbnailMetadata(string DisplayFileName, ulong? Size, DateTime? Created, DateTime? Modified)
{
    internal DateTime[] Dates => throw new NotImplementedException();
    internal static WpdThumbnailMetadata Read(WpdThumbnailInterop.IValues values) => throw new NotImplementedException();
}
internal static class WpdBulkThumbnailMetadata
{
    internal static Dictionary<string, WpdThumbnailMetadata>? Read(WpdThumbnailInterop.IPropertiesBulk bulk, WpdThumbnailInterop.IKeys keys, string[] ids) => throw new NotImplementedException();
}
internal static class VideoThumbnailWorker
{
    internal static bool TryRun(string[] args, out int exitCode) => throw new NotImplementedException();
}
