/*
 * Declares a COM callback with start, progress and end notifications keyed by a context GUID. It
 * also holds internal contracts for transfer operations, disposable path probing, stamping and
 * copying named catalog files, and asset states.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MediaBridge.Services;

[ComVisible(true)]
[Guid("9deacb80-11e8-40e3-a9f3-f557986a7845")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPortableDevicePropertiesBulkCallback
{
    /// <summary>
    /// PreserveSig passes the int back as a raw HRESULT instead of turning failures into
    /// exceptions.
    /// </summary>
    [PreserveSig]
    int OnStart(in Guid context);
    [PreserveSig]
    int OnProgress(in Guid context, nint values);
    [PreserveSig]
    int OnEnd(in Guid context, int status);
}

public enum GalleryTransferOperation
{
    Export,
    Move,
    Delete
}

internal interface IDeletionFileProbe : IDisposable
{
    AfcProbeResult Probe(string path);
}

internal interface IPhotosCatalogSource
{
    PhotosCatalogFileStamp GetStamp(string name);
    void CopyTo(string name, Stream destination, CancellationToken token);
}
internal enum PhotosAssetState
{
    Unknown,
    Active,
    RecentlyDeleted
}
