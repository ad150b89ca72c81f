/*
 * Opens one portable device matched to a given UDID and reads the thumbnail of a single video that
 * fits a caller-supplied identity. Open lists device ids, opens each candidate and keeps it only
 * when exactly one verifies. Read lists candidate folders once, then builds a per-folder object
 * index a slice at a time. Callers repeat Read while it answers "index-pending"; once the folders
 * are indexed, it matches videos by folder, name, size and dates and streams that object's
 * thumbnail resource. Folder indexes stay cached between calls, and Dispose releases the COM
 * objects held in fields.
 */
using System.IO;
using System.Runtime.InteropServices;
using static MediaBridge.Services.WpdThumbnailInterop;

namespace MediaBridge.Services;

internal sealed class WpdVideoThumbnailReader : IDisposable
{
    private const string DeviceObject = "DEVICE";
    /// <summary>
    /// A folder with more than this many children gets a null index, and Read answers
    /// "metadata-budget" for it.
    /// </summary>
    private const int MaxFolderObjects = 512;
    /// <summary>
    /// When this many folders are cached, the first entry the dictionary enumerates is removed
    /// before another folder is indexed.
    /// </summary>
    private const int MaxCachedFolders = 24;
    /// <summary>
    /// BulkSlice and SequentialSlice are the most objects one AdvanceIndex call indexes on the bulk
    /// and per-object paths.
    /// </summary>
    private const int BulkSlice = 128;
    private const int SequentialSlice = 24;
    private readonly IDevice _device;
    private IContent? _content;
    private IProperties? _properties;
    private IResources? _resources;
    private IPropertiesBulk? _bulk;
    private IKeys? _nameKeys, _fileKeys, _bulkKeys;
    private List<Folder>? _folders;
    /// <summary>
    /// A null value records that the folder went over budget, so later Reads answer at once without
    /// enumerating it again.
    /// </summary>
    private readonly Dictionary<string, FolderIndex?> _folderIndex = new(StringComparer.Ordinal);

    private WpdVideoThumbnailReader(string id)
    {
        _device = Create<IDevice>("728a21c5-3d9e-48d7-9810-864848f0f404");
        IValues? access = null;
        try
        {
            access = Create<IValues>("0c15d503-d017-47ce-9016-7b3f978721cc");
            access.SetStringValue(ClientName, "MediaBridge video thumbnails");
            access.SetUnsignedIntegerValue(ClientAccess, 0x8000_0000u);
            _device.Open(id, access);
            _device.Content(out _content);
            _content.Properties(out _properties);
            _nameKeys = Keys(Name, FileName);
            _fileKeys = Keys(Name, FileName, Size, Created, Modified);
            // The bulk interface is optional; when the properties object does not implement it,
            // indexing uses per-object reads only.
            if (_properties is IPropertiesBulk bulk)
            {
                _bulk = bulk;
                _bulkKeys = Keys(ObjectId, Name, FileName, Size, Created, Modified);
            }
        }
        catch
        {
            // Dispose releases whatever fields were assigned before the failure; the exception is
            // then rethrown.
            Dispose();
            throw;
        }
        finally
        {
            Release(access);
        }
    }
    internal static WpdVideoThumbnailReader? Open(string udid, out string status)
    {
        // Status keeps the last failure seen, and null is returned when no candidate or more than
        // one candidate verifies.
        status = "device-not-found";
        if (string.IsNullOrWhiteSpace(udid)) return null;
        WpdVideoThumbnailReader? found = null;
        try
        {
            foreach (var id in ListDeviceIds().Where(id => id.Contains("VID_05AC", StringComparison.OrdinalIgnoreCase)))
            {
                WpdVideoThumbnailReader? candidate = null;
                try
                {
                    candidate = new(id);
                    // A candidate verifies by its serial property, by any '#' or '\' separated
                    // segment of its id, or by the HasUsbParentSerial check.
                    if (!SameDevice(candidate.ReadSerial(), udid) &&
                        !id.Split('#', '\\').Any(part => SameDevice(part, udid)) &&
                        !HasUsbParentSerial(id, udid))
                    {
                        status = "device-identity-unverified";
                        continue;
                    }
                    // A second verified device makes the match ambiguous; the finally blocks
                    // dispose both the candidate and the earlier match.
                    if (found != null)
                    {
                        status = "device-ambiguous";
                        return null;
                    }
                    found = candidate;
                    // Clearing the local moves ownership to found, so the inner finally does not
                    // dispose it.
                    candidate = null;
                }
                catch (COMException)
                {
                    status = "device-open-error";
                }
                finally
                {
                    candidate?.Dispose();
                }
            }
            var result = found;
            // Ownership moves to the caller, so the outer finally, which disposes found on any
            // exception, leaves the result alone.
            found = null;
            return result;
        }
        finally
        {
            found?.Dispose();
        }
    }
    /// <summary>
    /// Hyphens are ignored and case is not significant, so "00008030-001A" matches "00008030001a";
    /// an empty serial never matches.
    /// </summary>
    internal static bool SameDevice(string serial, string udid) =>
        serial.Length > 0 && serial.Replace("-", "").Equals(udid.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
    private string ReadSerial()
    {
        var keys = Keys(Serial);
        IValues? values = null;
        try
        {
            _properties!.GetValues(DeviceObject, keys, out values);
            return ReadString(values, Serial);
        }
        catch (COMException) { return ""; }
        finally
        {
            Release(values);
            Release(keys);
        }
    }

    internal VideoThumbnailReply Read(int index, VideoThumbnailIdentity identity)
    {
        // The identity is checked before any device I/O is done.
        if (identity.Names.Length == 0 || identity.Sizes.Length == 0)
            return new(index, null, "unverified-identity");
        try
        {
            // Folders are listed once for each reader and reused by every later Read.
            _folders ??= ReadFolders();
            var indexed = 0; var usedBulk = false;
            string? found = null;
            foreach (var folder in _folders.Where(folder => identity.MayUseFolder(folder.Name)))
            {
                if (!_folderIndex.TryGetValue(folder.Id, out var folderIndex))
                {
                    if (_folderIndex.Count >= MaxCachedFolders) _folderIndex.Remove(_folderIndex.Keys.First());
                    var ids = ReadIds(folder.Id, MaxFolderObjects);
                    folderIndex = ids is null ? null : new(ids);
                    _folderIndex[folder.Id] = folderIndex;
                }
                if (folderIndex is null) return new(index, null, "metadata-budget");
                if (!folderIndex.Complete)
                {
                    // At most one folder is advanced per call: if an earlier folder already
                    // indexed objects this call, the caller must call again.
                    if (indexed > 0) return new(index, null, "index-pending", indexed, usedBulk);
                    // A 300-object folder on the bulk path indexes 128, then 128, then 44 objects
                    // over three calls; matching in that folder starts only on the third call.
                    var step = AdvanceIndex(folderIndex);
                    indexed = step.Count;
                    usedBulk = step.UsedBulk;
                    if (!folderIndex.Complete) return new(index, null, "index-pending", indexed, usedBulk);
                }
                foreach (var file in folderIndex.Videos.Where(file => identity.Matches(folder.Name, file.Name, file.Size, file.Dates)))
                {
                    // The same object matched twice is allowed, but two different ids answer
                    // "ambiguous-object".
                    if (found != null && found != file.Id) return new(index, null, "ambiguous-object", indexed, usedBulk);
                    found = file.Id;
                }
            }
            // The counters from this call overwrite those in the resource reply.
            return found is null ? new(index, null, "object-not-found", indexed, usedBulk) :
                ReadResource(index, found) with { IndexedObjects = indexed, UsedBulk = usedBulk };
        }
        catch (COMException) { return new(index, null, "device-error"); }
    }
    private List<Folder> ReadFolders()
    {
        var result = new List<Folder>();
        // Storages are capped at 24 and their children at 96; a level that goes over its cap
        // counts as empty.
        foreach (var storage in ReadIds(DeviceObject, 24) ?? [])
            foreach (var child in ReadIds(storage, 96) ?? [])
            {
                var name = ReadFolderName(child);
                // A DCIM folder is replaced by its subfolders, which are added even when their
                // name is empty; other children need a name.
                if (name.Equals("DCIM", StringComparison.OrdinalIgnoreCase))
                    foreach (var subfolder in ReadIds(child, 96) ?? [])
                        result.Add(new(subfolder, ReadFolderName(subfolder)));
                else if (name.Length > 0)
                    result.Add(new(child, name));
            }
        return result;
    }
    private string ReadFolderName(string id)
    {
        IValues? values = null;
        try
        {
            _properties!.GetValues(id, _nameKeys!, out values);
            var fileName = ReadString(values, FileName);
            // FileName is preferred, and Name is the fallback when FileName is empty or
            // unreadable.
            return fileName.Length > 0 ? fileName : ReadString(values, Name);
        }
        catch (COMException) { return ""; }
        finally
        {
            Release(values);
        }
    }
    private (int Count, bool UsedBulk) AdvanceIndex(FolderIndex folder)
    {
        var bulk = _bulk;
        if (bulk != null)
        {
            var batch = folder.Ids.Skip(folder.Next).Take(BulkSlice).ToArray();
            var result = WpdBulkThumbnailMetadata.Read(bulk, _bulkKeys!, batch);
            // A bulk batch is accepted only if every id came back with a display name and, for
            // video names, a size plus at least one date.
            if (result != null && batch.All(id => result.TryGetValue(id, out var value) &&
                value.DisplayFileName.Length > 0 && (!VideoThumbnailIdentity.IsVideoName(value.DisplayFileName) ||
                (value.Size.HasValue && (value.Created.HasValue || value.Modified.HasValue)))))
            {
                foreach (var id in batch) AddVideo(folder, id, result[id]);
                folder.Next += batch.Length;
                return (batch.Length, true);
            }
            // A failed or partial bulk read turns bulk off for the rest of this reader's life;
            // this call indexes nothing, and the next call takes the per-object path.
            _bulk = null;
            return (0, false);
        }
        var limit = Math.Min(folder.Ids.Count - folder.Next, SequentialSlice);
        for (var item = 0; item < limit; item++)
        {
            var id = folder.Ids[folder.Next];
            IValues? values = null;
            try
            {
                _properties!.GetValues(id, _fileKeys!, out values);
                AddVideo(folder, id, WpdThumbnailMetadata.Read(values));
                // Next advances only after a successful read, so a COMException leaves the
                // position in place; Read then answers "device-error", and a later call retries
                // the same object.
                folder.Next++;
            }
            finally
            {
                Release(values);
            }
        }
        return (limit, false);
    }
    private static void AddVideo(FolderIndex folder, string id, WpdThumbnailMetadata metadata)
    {
        // Entries that are not videos, or have no size, are dropped here, yet still count as
        // indexed through Next.
        if (VideoThumbnailIdentity.IsVideoName(metadata.DisplayFileName) &&
            metadata.Size is { } size)
            folder.Videos.Add(new(id, metadata.DisplayFileName, size, metadata.Dates));
    }

    private VideoThumbnailReply ReadResource(int index, string id)
    {
        // The transfer object is fetched on first use and kept for later thumbnails.
        if (_resources == null) _content!.Transfer(out _resources);
        IKeys? resources = null;
        IValues? attributes = null;
        System.Runtime.InteropServices.ComTypes.IStream? output = null;
        try
        {
            _resources.GetSupportedResources(id, out resources);
            resources.GetCount(out var count);
            var found = false;
            // At most 64 resource keys are scanned for the thumbnail.
            for (uint item = 0; item < count && item < 64; item++)
            {
                resources.GetAt(item, out var key);
                if (key == Thumbnail) { found = true; break; }
            }
            if (!found) return new(index, null, "no-thumbnail-resource");
            // The declared-size check runs only when the attribute can be read; a COMException
            // here is ignored, since the streaming loop still enforces the cap.
            try
            {
                _resources.GetResourceAttributes(id, Thumbnail, out attributes);
                if (attributes.GetUnsignedLargeIntegerValue(ResourceSize, out var declared) >= 0 &&
                    declared > 512UL * 1024)
                    return new(index, null, "image-too-large");
            }
            catch (COMException) { }
            uint optimalTransfer = 0;
            _resources.GetStream(id, Thumbnail, 0, ref optimalTransfer, out output);
            using var pixels = new MemoryStream();
            var buffer = new byte[32 * 1024];
            var readBytes = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                while (true)
                {
                    // At most one byte past 512 KiB is requested, so an oversized image is caught
                    // without reading further; with 524,280 bytes held, want is min(32768, 9) = 9.
                    var want = Math.Min(buffer.Length, 512 * 1024 + 1 - (int)pixels.Length);
                    // The count is zeroed first so a Read that does not write it is seen as end of
                    // stream.
                    Marshal.WriteInt32(readBytes, 0);
                    output.Read(buffer, want, readBytes);
                    var read = Marshal.ReadInt32(readBytes);
                    if (read < 0 || read > want)
                        return new(index, null, "invalid-stream");
                    if (read == 0) break;
                    pixels.Write(buffer, 0, read);
                    if (pixels.Length > 512 * 1024) return new(index, null, "image-too-large");
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(readBytes);
            }
            return pixels.Length == 0 ? new(index, null, "empty-image") : new(index, pixels.ToArray(), "ready");
        }
        finally
        {
            Release(output);
            Release(attributes);
            Release(resources);
        }
    }
    private static string[] ListDeviceIds()
    {
        var manager = Create<IManager>("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
        try
        {
            var count = 0u;
            // The first call, with a null buffer, only fetches the count; zero or more than 64
            // devices yields no ids.
            manager.GetDevices(0, ref count);
            if (count == 0 || count > 64) return [];
            using var pointers = new PointerBuffer((int)count);
            manager.GetDevices(pointers.Pointer, ref count);
            // Take throws InvalidDataException if the second call reports more ids than the buffer
            // holds, and Open does not catch that.
            return pointers.Take((int)count);
        }
        finally
        {
            Release(manager);
        }
    }
    private List<string>? ReadIds(string parent, int limit)
    {
        if (limit <= 0) return null;
        _content!.EnumObjects(0, parent, 0, out var ids);
        try
        {
            using var buffer = new PointerBuffer(32);
            var result = new List<string>();
            uint count;
            do
            {
                ids.Next(32, buffer.Pointer, out count);
                result.AddRange(buffer.Take((int)count));
                // Exactly limit ids are allowed; one more returns null.
                if (result.Count > limit) return null;
            } while (count >= 32);
            return result;
        }
        finally
        {
            Release(ids);
        }
    }
    private static IKeys Keys(params Key[] keys)
    {
        var result = Create<IKeys>("de2d022d-2480-43be-97f0-d1fa2cf98f4f");
        try
        {
            foreach (var key in keys) result.Add(key);
            return result;
        }
        catch
        {
            // A partly filled key collection is released before the exception goes on.
            Release(result);
            throw;
        }
    }
    internal static string ReadString(IValues values, Key key)
    {
        var hr = values.GetStringValue(key, out var value);
        // The buffer is freed even when the call failed.
        try { return hr < 0 ? "" : Marshal.PtrToStringUni(value) ?? ""; }
        finally { Marshal.FreeCoTaskMem(value); }
    }
    internal static DateTime? ReadDate(IValues values, Key key)
    {
        var hr = values.GetValue(key, out var value);
        try
        {
            if (hr < 0) return null;
            // Type 7 is read as an OLE Automation date and type 64 as a UTC file time; an
            // out-of-range value raises ArgumentException and gives null.
            return value.Type switch
            {
                7 => DateTime.FromOADate(value.Date),
                64 => DateTime.FromFileTimeUtc(value.FileTime),
                _ => null
            };
        }
        catch (ArgumentException) { return null; }
        finally { PropVariantClear(ref value); }
    }
    /// <summary>
    /// _bulk is not released separately because it is the same object as _properties, only cast.
    /// </summary>
    public void Dispose()
    {
        Release(_resources);
        Release(_nameKeys);
        Release(_fileKeys);
        Release(_bulkKeys);
        Release(_properties);
        Release(_content);
        Release(_device);
    }
    private sealed record Folder(string Id, string Name);
    /// <summary>
    /// Next is the position of the first id not yet indexed; an empty folder is complete from the
    /// start.
    /// </summary>
    private sealed class FolderIndex(List<string> ids)
    {
        internal List<string> Ids { get; } = ids;
        internal int Next { get; set; }
        internal List<Media> Videos { get; } = [];
        internal bool Complete => Next == Ids.Count;
    }
    private sealed record Media(string Id, string Name, ulong Size, DateTime[] Dates);
    private sealed class PointerBuffer : IDisposable
    {
        private readonly int _capacity;
        internal nint Pointer { get; }
        internal PointerBuffer(int capacity)
        {
            _capacity = capacity;
            Pointer = Marshal.AllocCoTaskMem(capacity * IntPtr.Size);
            // Every slot starts as zero so Dispose can free all slots whether or not the device
            // filled them.
            for (var item = 0; item < capacity; item++)
                Marshal.WriteIntPtr(Pointer, item * IntPtr.Size, 0);
        }
        internal string[] Take(int count)
        {
            if (count > _capacity) throw new InvalidDataException("WPD returned too many identifiers.");
            var result = new string[count];
            for (var item = 0; item < count; item++)
            {
                var pointer = Marshal.ReadIntPtr(Pointer, item * IntPtr.Size);
                result[item] = Marshal.PtrToStringUni(pointer) ?? "";
                Marshal.FreeCoTaskMem(pointer);
                // Taken slots are zeroed after being freed so a later Take or Dispose does not
                // free them twice.
                Marshal.WriteIntPtr(Pointer, item * IntPtr.Size, 0);
            }
            // Empty ids are dropped, so the array can be shorter than count.
            return result.Where(id => id.Length > 0).ToArray();
        }
        public void Dispose()
        {
            for (var item = 0; item < _capacity; item++)
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(Pointer, item * IntPtr.Size));
            Marshal.FreeCoTaskMem(Pointer);
        }
    }
}
