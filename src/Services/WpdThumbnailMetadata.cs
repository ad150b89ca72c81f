using System.Runtime.InteropServices;
using static MediaBridge.Services.WpdThumbnailInterop;

namespace MediaBridge.Services;

/// <summary>
/// The few WPD properties the thumbnail reader indexes per object. Missing values stay null, and a
/// missing name leaves DisplayFileName empty.
/// </summary>
internal sealed record WpdThumbnailMetadata(string DisplayFileName, ulong? Size, DateTime? Created, DateTime? Modified)
{
    /// <summary>
    /// The created and modified dates that are present, in that order.
    /// </summary>
    internal DateTime[] Dates => new[] { Created, Modified }.OfType<DateTime>().ToArray();

    internal static WpdThumbnailMetadata Read(IValues values)
    {
        // The file name is preferred, with the plain name used when the file name is empty.
        var fileName = WpdVideoThumbnailReader.ReadString(values, FileName);
        var displayName = fileName.Length > 0 ? fileName : WpdVideoThumbnailReader.ReadString(values, Name);
        ulong? size = values.GetUnsignedLargeIntegerValue(WpdThumbnailInterop.Size, out var value) >= 0 ? value : null;
        return new(displayName, size,
            WpdVideoThumbnailReader.ReadDate(values, WpdThumbnailInterop.Created),
            WpdVideoThumbnailReader.ReadDate(values, WpdThumbnailInterop.Modified));
    }
}

internal static class WpdBulkThumbnailMetadata
{
    private static readonly TimeSpan BulkTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reads the metadata of every id in one bulk request. Returns null when the request fails,
    /// ends with a failure status or takes longer than BulkTimeout; the caller then reads one
    /// object at a time. Ids the device did not answer are simply absent from the result.
    /// </summary>
    internal static Dictionary<string, WpdThumbnailMetadata>? Read(IPropertiesBulk bulk, IKeys keys, string[] ids)
    {
        IPropVariants? objects = null;
        var callback = new Callback();
        try
        {
            objects = Create<IPropVariants>("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");
            foreach (var id in ids)
            {
                // Type 31 is a wide string. Add copies the value, so it is cleared right after.
                var value = new PropVariant { Type = 31, Pointer = Marshal.StringToCoTaskMemUni(id) };
                try { objects.Add(value); }
                finally { PropVariantClear(ref value); }
            }
            bulk.QueueGetValuesByObjectList(objects, keys, callback, out var context);
            bulk.Start(context);
            // The wait on this STA thread keeps pumping COM calls, so callbacks marshalled here are
            // still delivered.
            if (callback.Ended.WaitOne(BulkTimeout))
            {
                using (callback.Ended)
                    return callback.Status < 0 ? null : callback.Results;
            }
            // After a timeout the event is left undisposed, because a late callback may still set
            // it.
            bulk.Cancel(context);
            return null;
        }
        catch (COMException) { return null; }
        finally
        {
            Release(objects);
        }
    }

    private sealed class Callback : IPortableDevicePropertiesBulkCallback
    {
        internal ManualResetEvent Ended { get; } = new(false);
        internal Dictionary<string, WpdThumbnailMetadata> Results { get; } = new(StringComparer.Ordinal);
        internal int Status { get; private set; }

        public int OnStart(in Guid context) => 0;

        public int OnProgress(in Guid context, nint values)
        {
            // The collection pointer is only borrowed for this call; the wrapper and every item
            // read from it are released before returning.
            IValuesCollection? collection = null;
            try
            {
                collection = (IValuesCollection)Marshal.GetObjectForIUnknown(values);
                collection.GetCount(out var count);
                for (uint item = 0; item < count; item++)
                {
                    collection.GetAt(item, out var properties);
                    try
                    {
                        var id = WpdVideoThumbnailReader.ReadString(properties, ObjectId);
                        if (id.Length > 0) Results[id] = WpdThumbnailMetadata.Read(properties);
                    }
                    finally
                    {
                        Release(properties);
                    }
                }
                return 0;
            }
            catch (COMException exception) { return exception.HResult; }
            finally
            {
                Release(collection);
            }
        }

        public int OnEnd(in Guid context, int status)
        {
            Status = status;
            Ended.Set();
            return 0;
        }
    }
}
