/*
 * Declares the native glue for reading portable-device content: property keys as a GUID plus a
 * number, a 24-byte PROPVARIANT layout, hand-declared COM interfaces, and helpers that create and
 * release COM objects. Callers create objects with Create and open a device with a client-values
 * object. They then reach content, properties, bulk queries and resource streams through the
 * interface chain, passing Key values by reference into native calls. HasUsbParentSerial
 * separately uses Configuration Manager calls to walk a device interface's node and its ancestors,
 * testing each device ID against a udid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaBridge.Services;

internal static class WpdThumbnailInterop
{
    /// <summary>
    /// These six keys share one format GUID through ObjectKey and differ only in their id.
    /// </summary>
    internal static readonly Key ObjectId = ObjectKey(2), Name = ObjectKey(4), Size = ObjectKey(11);
    internal static readonly Key FileName = ObjectKey(12), Created = ObjectKey(18), Modified = ObjectKey(19);
    internal static readonly Key Serial = new(new("26d4979a-e643-4626-9e2b-736dc0c92fdc"), 9);
    internal static readonly Key Thumbnail = new(new("c7c407ba-98fa-46b5-9960-23fec124cfde"), 0);
    internal static readonly Key ClientName = ClientKey(2), ClientAccess = ClientKey(9);
    internal static readonly Key ResourceSize = new(new("1eb6f604-9278-429f-93cc-5bb8c06656b6"), 2);

    /// <summary>
    /// A Guid followed by a uint gives the 20-byte layout that native calls read through the in Key
    /// parameters. As a record struct, two keys with equal fields compare equal.
    /// </summary>
    internal readonly record struct Key(Guid Format, uint Id);

    /// <summary>
    /// Releases whatever memory a PropVariant owns and resets it, so a value filled by GetValue
    /// should be passed here once it has been read.
    /// </summary>
    [DllImport("ole32.dll")] internal static extern int PropVariantClear(ref PropVariant value);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_Interface_PropertyW(string path, in Key key, out uint type, [Out] byte[] buffer, ref uint length, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint CM_Get_Device_IDW(uint node, StringBuilder id, uint length, uint flags);
    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);

    private static Key ObjectKey(uint id) => new(new("ef6b490d-5cd8-437a-affc-da8b60ee4a3c"), id);
    private static Key ClientKey(uint id) => new(new("204d9f0c-2292-4080-9f42-40664e70f859"), id);
    /// <summary>
    /// With throwOnError set to true, GetTypeFromCLSID throws if the CLSID is not registered. The
    /// cast to T then throws if the new object lacks that interface.
    /// </summary>
    internal static T Create<T>(string clsid) => (T)Activator.CreateInstance(Type.GetTypeFromCLSID(new(clsid), true))!;

    internal static void Release(object? value)
    {
        // Only runtime-callable wrappers are released; null and plain managed objects are ignored.
        // ReleaseComObject decrements the wrapper's count, so releasing one object twice can break
        // other holders of it.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    internal static bool HasUsbParentSerial(string interfacePath, string udid)
    {
        Key key = new(new("78c34fc8-104a-4aca-9ea4-524d52996e57"), 256);
        byte[] raw = new byte[2048];
        // length goes in as the buffer size and comes back as the number of bytes written.
        uint length = (uint)raw.Length;
        // Any nonzero return, any type other than 18, an empty result, or a reported length beyond
        // the buffer ends the check with false.
        if (CM_Get_Device_Interface_PropertyW(interfacePath, key, out uint type, raw, ref length, 0) != 0 ||
            type != 18 || length == 0 || length > raw.Length) return false;
        // The bytes are decoded as UTF-16 and trailing NULs are trimmed before the ID is used to
        // locate its device node.
        string instanceId = Encoding.Unicode.GetString(raw, 0, (int)length).TrimEnd('\0');
        if (CM_Locate_DevNodeW(out uint node, instanceId, 0) != 0) return false;
        // Checks the starting node and at most seven ancestors, stopping early if reading an ID or
        // finding a parent fails, as happens at the tree root.
        for (int depth = 0; depth < 8; depth++)
        {
            StringBuilder id = new(512);
            if (CM_Get_Device_IDW(node, id, (uint)id.Capacity, 0) != 0) break;
            string[] parts = id.ToString().Split('\\');
            // For example, "USB\VID_05AC&PID_1234\ABC123" splits into three parts. It matches only
            // if the vendor prefix agrees and "ABC123" passes SameDevice with the udid.
            if (parts.Length == 3 && parts[0].Equals("USB", StringComparison.OrdinalIgnoreCase) &&
                parts[1].StartsWith("VID_05AC&", StringComparison.OrdinalIgnoreCase) &&
                WpdVideoThumbnailReader.SameDevice(parts[2], udid)) return true;
            if (CM_Get_Parent(out uint parentNode, node, 0) != 0) break;
            node = parentNode;
        }
        return false;
    }

    /// <summary>
    /// All three value fields overlap at offset 8 after the 2-byte type tag, so the tag decides
    /// which field is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant
    {
        [FieldOffset(0)] internal ushort Type;
        [FieldOffset(8)] internal double Date;
        [FieldOffset(8)] internal long FileTime;
        [FieldOffset(8)] internal nint Pointer;
    }

    [ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IManager
    {
        /// <summary>
        /// count is passed by reference, so the call can read it and write it back alongside the
        /// ids buffer.
        /// </summary>
        void GetDevices(nint ids, ref uint count);
    }

    [ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDevice
    {
        void Open([MarshalAs(UnmanagedType.LPWStr)] string id, IValues client);
        /// <summary>
        /// Placeholder members like this keep later methods in their vtable slots. Removing or
        /// reordering any of them would make every following call hit the wrong native method.
        /// </summary>
        void UnusedSendCommand();
        void Content(out IContent content);
    }

    [ComImport, Guid("6a96ed84-7c73-4480-9938-bf5af477d426"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContent
    {
        void EnumObjects(uint flags, [MarshalAs(UnmanagedType.LPWStr)] string parent, nint filter, out IObjectIds ids);
        void Properties(out IProperties properties);
        void Transfer(out IResources resources);
    }

    [ComImport, Guid("7f6d695c-03df-4439-a809-59266beee3a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IProperties
    {
        void UnusedSupportedProperties();
        void UnusedAttributes();
        void GetValues([MarshalAs(UnmanagedType.LPWStr)] string id, IKeys keys, out IValues values);
    }

    [ComImport, Guid("482b05c0-4056-44ed-9e0f-5e23b009da93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertiesBulk
    {
        /// <summary>
        /// The context Guid returned here identifies the queued request for the later Start or
        /// Cancel calls.
        /// </summary>
        void QueueGetValuesByObjectList(IPropVariants ids, IKeys keys, IPortableDevicePropertiesBulkCallback callback, out Guid context);
        void UnusedQueueByFormat();
        void UnusedQueueWrite();
        void Start(in Guid context);
        void Cancel(in Guid context);
    }

    [ComImport, Guid("fd8878ac-d841-4d17-891c-e6829cdb6934"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IResources
    {
        void GetSupportedResources([MarshalAs(UnmanagedType.LPWStr)] string id, out IKeys keys);
        void GetResourceAttributes([MarshalAs(UnmanagedType.LPWStr)] string id, in Key key, out IValues values);
        void GetStream([MarshalAs(UnmanagedType.LPWStr)] string id, in Key key, uint mode, ref uint buffer, out System.Runtime.InteropServices.ComTypes.IStream stream);
    }

    [ComImport, Guid("10ece955-cf41-4728-bfa0-41eedf1bbf19"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IObjectIds { void Next(uint count, nint ids, out uint fetched); }

    [ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropVariants
    {
        void UnusedCount();
        void UnusedGetAt();
        void Add(in PropVariant value);
    }

    [ComImport, Guid("dada2357-e0ad-492e-98db-dd61c53ba353"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IKeys
    {
        void GetCount(out uint count);
        void GetAt(uint index, out Key key);
        void Add(in Key key);
    }

    [ComImport, Guid("6e3f2d79-4e07-48c4-8208-d8c2e5af4a99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IValuesCollection
    {
        void GetCount(out uint count);
        void GetAt(uint index, out IValues values);
    }

    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IValues
    {
        void UnusedCount();
        void UnusedGetAt();
        void UnusedSetValue();
        /// <summary>
        /// PreserveSig makes this return the HRESULT instead of throwing, so callers must check it
        /// before trusting value.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetValue(in Key key, out PropVariant value);
        void SetStringValue(in Key key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        /// <summary>
        /// The string comes back as a raw native pointer, leaving conversion to a managed string to
        /// the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetStringValue(in Key key, out nint value);
        void SetUnsignedIntegerValue(in Key key, uint value);
        void UnusedGetUnsignedInteger();
        void UnusedSetSignedInteger();
        void UnusedGetSignedInteger();
        void UnusedSetUnsignedLargeInteger();
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetUnsignedLargeIntegerValue(in Key key, out ulong value);
    }
}
