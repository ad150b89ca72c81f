/*
 * Wraps the native libimobiledevice and libplist libraries through P/Invoke to list USB-connected
 * Apple devices, read their product type and name over lockdown, and open AFC sessions that list
 * directories, read file attributes and stream files into a .NET Stream. The static constructor
 * registers a DllImport resolver, so the two libraries are loaded from the Components folder next
 * to the application, and the main library is loaded only once, under a lock. AfcSession owns the
 * device and AFC client handles that OpenSession creates, and it frees both on Dispose. Native
 * failures become AfcException, with the AFC error code and the library's error text where one is
 * available. GalleryDeleteResult is a separate record that summarizes a delete run and derives its
 * counts and byte totals from its lists.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using MediaBridge.Models;

namespace MediaBridge.Services;
/// <summary>
/// Содержит итоговый статус и категоризированные результаты удаления файлов в iPhone:
/// успешно удаленные элементы, категоризированные неудачи, пропущенные элементы, продолжительность, статус отмены и диагностику.
/// Дополнительно: элементы, уже отсутствовавшие на устройстве, и недавно удалённые элементы.
/// </summary>
public sealed record GalleryDeleteResult(
    IReadOnlyList<GalleryMediaItem> DeletedItems,
    IReadOnlyList<GalleryOperationFailure> FailedItems,
    IReadOnlyList<GalleryMediaItem> SkippedItems,
    TimeSpan Duration,
    bool WasCanceled,
    string Diagnostic = "",
    IReadOnlyList<GalleryMediaItem>? AlreadyDeletedItems = null,
    IReadOnlyList<GalleryMediaItem>? RecentlyDeletedItems = null)
{
    /// <summary>Количество файлов, которые уже отсутствовали на устройстве.</summary>
    public int AlreadyDeletedFiles => AlreadyDeletedItems?.Count ?? 0;
    /// <summary>Суммарный размер уже удалённых.</summary>
    public ulong AlreadyDeletedBytes => AlreadyDeletedItems?.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes) ?? 0;
    /// <summary>Количество файлов, которые iPhone подтвердил как удаленные.</summary>
    public int DeletedFiles => DeletedItems.Count;

    /// <summary>Суммарный размер файлов, удаленных iPhone; не прогноз места, который будет освобожден после Photos purge.</summary>
    public ulong DeletedBytes => DeletedItems.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);

    /// <summary>
    /// The counts are the list sizes, and each byte total sums TotalSizeInBytes starting from 0UL,
    /// so an empty list gives 0. For failures, the size is taken from the item wrapped in each
    /// failure.
    /// </summary>
    public int FailedFiles => FailedItems.Count;
    public ulong FailedBytes => FailedItems.Aggregate(0UL, (sum, failure) => sum + failure.Item.TotalSizeInBytes);
    public int SkippedFiles => SkippedItems.Count;
    public ulong SkippedBytes => SkippedItems.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);
}

internal static class AfcNative
{
    /// <summary>
    /// These names have no extension, and ResolveNativeLibrary matches requested library names
    /// against them case-insensitively.
    /// </summary>
    private const string LibraryName = "libimobiledevice-1.0";
    private const string PlistLibraryName = "libplist-2.0";
    /// <summary>
    /// These are the LoadLibraryEx search flags combined in LoadNativeLibrary, so that dependencies
    /// are resolved from the library's own folder plus the default directories.
    /// </summary>
    private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
    private const uint LoadLibrarySearchDefaultDirs = 0x00001000;
    private static readonly object LibrarySync = new();
    /// <summary>
    /// The handle is cached and guarded by LibrarySync. Zero means the library is not loaded yet,
    /// and a failed load leaves it at zero, so the next call tries again.
    /// </summary>
    private static IntPtr _libraryHandle;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryEx")]
    private static extern IntPtr LoadLibraryEx(string fileName, IntPtr fileHandle, uint flags);
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int idevice_get_device_list(out IntPtr devices, out int count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int idevice_device_list_free(IntPtr devices);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int idevice_get_device_list_extended(out IntPtr devices, out int count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int idevice_device_list_extended_free(IntPtr devices);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int idevice_new(out IntPtr device, [MarshalAs(UnmanagedType.LPUTF8Str)] string udid);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int idevice_free(IntPtr device);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int afc_client_start_service(IntPtr device, out IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_client_free(IntPtr client);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int afc_read_directory(
        IntPtr client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out IntPtr directoryInformation);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int afc_get_file_info(
        IntPtr client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out IntPtr fileInformation);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_dictionary_free(IntPtr dictionary);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int afc_file_open(IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int fileMode, out ulong handle);

    /// <summary>
    /// The native side fills the managed array, and the length passed must not exceed that array's
    /// size.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_file_read(IntPtr client, ulong handle, [Out] byte[] data, uint length, out uint bytesRead);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_file_close(IntPtr client, ulong handle);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr afc_strerror(int error);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int lockdownd_client_new(IntPtr device, out IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int lockdownd_client_free(IntPtr client);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int lockdownd_get_value(
        IntPtr client,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? domain,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        out IntPtr value);

    [DllImport(PlistLibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr plist_get_string_ptr(IntPtr node, IntPtr length);

    [DllImport(PlistLibraryName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void plist_free(IntPtr node);

    /// <summary>
    /// This runs once, before any static member is used, so the resolver is in place before the
    /// first DllImport in this assembly is bound.
    /// </summary>
    static AfcNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(AfcNative).Assembly, ResolveNativeLibrary);
    }

    internal static string ComponentFolderPath => Path.Combine(AppContext.BaseDirectory, "Components", "libimobiledevice-x64");

    /// <summary>
    /// Public entry points call this first, so a missing or unloadable library throws its own
    /// exception before any native call is attempted.
    /// </summary>
    internal static void EnsureAvailable() => LoadNativeLibrary();

    /// <summary>
    /// The extended list is preferred because it reports the connection type. If the loaded library
    /// lacks that export, the legacy list is used instead, and it applies no USB-only filter.
    /// </summary>
    internal static IReadOnlyList<string> GetUsbDeviceUdids()
    {
        EnsureAvailable();
        try
        {
            return GetUsbDeviceUdidsExtended();
        }
        catch (EntryPointNotFoundException)
        {
            return GetDeviceUdidsLegacy();
        }
    }

    private static IReadOnlyList<string> GetUsbDeviceUdidsExtended()
    {
        var result = idevice_get_device_list_extended(out var devices, out var count);
        if (result != 0)
            throw new AfcException(Localization.LocalizationService.Format("UsbDeviceListFailed", result));

        // Math.Max keeps the capacity non-negative in case the native count is negative.
        List<string> udids = new(Math.Max(count, 0));
        try
        {
            for (var index = 0; index < count; index++)
            {
                // The native result is an array of pointers to info structs, so entry i sits at
                // byte offset i * IntPtr.Size.
                var entry = Marshal.ReadIntPtr(devices, index * IntPtr.Size);
                if (entry == IntPtr.Zero)
                    continue;

                // The struct is copied into managed memory here, and the UDID string is copied
                // below, before the finally block frees the native list.
                var info = Marshal.PtrToStructure<IdeviceInfo>(entry);
                // Network-attached devices and any other non-USB types are skipped.
                if (info.ConnectionType != IdeviceConnectionType.UsbMuxd)
                    continue;

                var udid = Marshal.PtrToStringUTF8(info.Udid);
                if (!string.IsNullOrWhiteSpace(udid))
                    udids.Add(udid);
            }
        }
        finally
        {
            if (devices != IntPtr.Zero)
                idevice_device_list_extended_free(devices);
        }

        return udids;
    }

    private static IReadOnlyList<string> GetDeviceUdidsLegacy()
    {
        var result = idevice_get_device_list(out var devices, out var count);
        if (result != 0)
            throw new AfcException(Localization.LocalizationService.Format("UsbDeviceListFailed", result));

        List<string> udids = new(Math.Max(count, 0));
        try
        {
            for (var index = 0; index < count; index++)
            {
                // In the legacy list, each slot is a direct pointer to a UTF-8 UDID string.
                var udidPointer = Marshal.ReadIntPtr(devices, index * IntPtr.Size);
                var udid = Marshal.PtrToStringUTF8(udidPointer);
                if (!string.IsNullOrWhiteSpace(udid))
                    udids.Add(udid);
            }
        }
        finally
        {
            // The list is freed even if reading an entry throws.
            if (devices != IntPtr.Zero)
                idevice_device_list_free(devices);
        }

        return udids;
    }

    /// <summary>
    /// If the AFC service fails to start, the device handle is freed here. On success, ownership of
    /// both handles passes to the returned AfcSession, which the caller must dispose.
    /// </summary>
    internal static AfcSession OpenSession(string udid)
    {
        EnsureAvailable();
        var deviceResult = idevice_new(out var device, udid);
        // A zero result code is not enough on its own; a null device pointer is also treated as
        // failure.
        if (deviceResult != 0 || device == IntPtr.Zero)
            throw new AfcException(Localization.LocalizationService.Format("IPhoneUsbOpenFailed", deviceResult));

        var clientResult = afc_client_start_service(device, out var client, "MediaBridge");
        if (clientResult != 0 || client == IntPtr.Zero)
        {
            idevice_free(device);
            throw CreateAfcException(Localization.LocalizationService.Get("AfcStartFailed"), clientResult);
        }

        return new AfcSession(device, client);
    }

    /// <summary>
    /// Reads the product type (e.g. iPhone14,2) and the name the user gave the device through
    /// lockdown, which answers both without a pairing session. A value that can't be read, or a
    /// device that can't be opened, leaves it empty.
    /// </summary>
    internal static AppleDeviceInfo GetDeviceInfo(string udid)
    {
        EnsureAvailable();
        var deviceResult = idevice_new(out var device, udid);
        if (deviceResult != 0 || device == IntPtr.Zero)
            return new AppleDeviceInfo(udid, string.Empty, string.Empty);

        try
        {
            // The lockdown client is freed in the inner finally, before the device it was created
            // from is freed in the outer one.
            var clientResult = lockdownd_client_new(device, out var client, "MediaBridge");
            if (clientResult != 0 || client == IntPtr.Zero)
                return new AppleDeviceInfo(udid, string.Empty, string.Empty);

            try
            {
                return new AppleDeviceInfo(udid, ReadLockdownString(client, "ProductType"), ReadLockdownString(client, "DeviceName"));
            }
            finally
            {
                lockdownd_client_free(client);
            }
        }
        finally
        {
            idevice_free(device);
        }
    }

    /// <summary>
    /// The value comes as a plist node; its string is borrowed from the node, copied, and the node
    /// is then freed by libplist itself, so no memory crosses between C runtimes.
    /// </summary>
    private static string ReadLockdownString(IntPtr client, string key)
    {
        var result = lockdownd_get_value(client, null, key, out var value);
        if (result != 0 || value == IntPtr.Zero)
            return string.Empty;

        try
        {
            // A node that is not a string gives a null pointer.
            return Marshal.PtrToStringUTF8(plist_get_string_ptr(value, IntPtr.Zero)) ?? string.Empty;
        }
        finally
        {
            plist_free(value);
        }
    }

    /// <summary>
    /// Other names requested from this assembly, such as kernel32.dll, get IntPtr.Zero, which makes
    /// the runtime fall back to its default loading.
    /// </summary>
    private static IntPtr ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // libplist ships beside the main library, which loads it as a dependency; the main library
        // is loaded first so the same copy is used.
        if (libraryName.Equals(PlistLibraryName, StringComparison.OrdinalIgnoreCase))
        {
            LoadNativeLibrary();
            return NativeLibrary.Load(Path.Combine(ComponentFolderPath, PlistLibraryName + ".dll"));
        }
        // Returning IntPtr.Zero lets the runtime use its normal search for any library this
        // resolver does not handle.
        if (!libraryName.Equals(LibraryName, StringComparison.OrdinalIgnoreCase))
            return IntPtr.Zero;
        return LoadNativeLibrary();
    }

    private static IntPtr LoadNativeLibrary()
    {
        // The lock makes concurrent first calls load the library once, and later callers get the
        // cached handle.
        lock (LibrarySync)
        {
            if (_libraryHandle != IntPtr.Zero)
                return _libraryHandle;

            var libraryPath = Path.Combine(ComponentFolderPath, LibraryName + ".dll");
            // The existence check reports a missing component with its full path instead of a
            // generic load error.
            if (!File.Exists(libraryPath))
                throw new FileNotFoundException(Localization.LocalizationService.Get("AfcComponentMissing"), libraryPath);

            // Зависимости ищутся в папке самой библиотеки и в стандартных каталогах,
            // без изменения настроек поиска для всего процесса.
            _libraryHandle = LoadLibraryEx(libraryPath, IntPtr.Zero, LoadLibrarySearchDllLoadDir | LoadLibrarySearchDefaultDirs);
            // GetLastWin32Error is meaningful here because the import declares SetLastError =
            // true.
            if (_libraryHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), Localization.LocalizationService.Format("AfcLibraryLoadFailed", ComponentFolderPath));

            return _libraryHandle;
        }
    }

    /// <summary>
    /// The text from afc_strerror is copied and not freed. If it is null, a localized unknown-error
    /// text is used, and the numeric code is kept both in the message and in ErrorCode.
    /// </summary>
    private static AfcException CreateAfcException(string message, int error)
    {
        var detail = Marshal.PtrToStringUTF8(afc_strerror(error));
        return new AfcException(error, Localization.LocalizationService.Format("AfcErrorWithCode", message, detail ?? Localization.LocalizationService.Get("UnknownError"), error));
    }

    /// <summary>
    /// Reads a native array of UTF-8 string pointers ended by a null pointer, and copies each
    /// string. It stops at the first null pointer or empty string, and the caller remains
    /// responsible for freeing the array.
    /// </summary>
    private static IReadOnlyList<string> ReadStringVector(IntPtr vector)
    {
        List<string> values = [];
        if (vector == IntPtr.Zero)
            return values;

        for (var index = 0; ; index++)
        {
            var valuePointer = Marshal.ReadIntPtr(vector, index * IntPtr.Size);
            if (valuePointer == IntPtr.Zero)
                break;
            var value = Marshal.PtrToStringUTF8(valuePointer);
            if (string.IsNullOrEmpty(value))
                break;
            values.Add(value);
        }
        return values;
    }

    internal sealed class AfcSession : IDisposable
    {
        private IntPtr _device;
        private IntPtr _client;

        internal AfcSession(IntPtr device, IntPtr client)
        {
            _device = device;
            _client = client;
        }

        /// <summary>
        /// Returns the entry names of a device directory as copies, and frees the native array on
        /// success or failure.
        /// </summary>
        internal IReadOnlyList<string> ReadDirectory(string path)
        {
            ThrowIfDisposed();
            var result = afc_read_directory(_client, path, out var entries);
            if (result != 0)
                throw CreateAfcException(Localization.LocalizationService.Format("AfcReadDirectoryFailed", path), result);

            try
            {
                return ReadStringVector(entries);
            }
            finally
            {
                // afc_dictionary_free releases the native string array once its strings have been
                // copied.
                if (entries != IntPtr.Zero)
                    afc_dictionary_free(entries);
            }
        }

        /// <summary>
        /// The device returns attributes as a flat key-value sequence, and consecutive pairs become
        /// dictionary entries. For example, ["a","1","b","2","c"] gives {a:1, b:2}, and the
        /// unpaired "c" is dropped.
        /// </summary>
        internal IReadOnlyDictionary<string, string> GetFileInfo(string path)
        {
            ThrowIfDisposed();
            var result = afc_get_file_info(_client, path, out var rawInfo);
            if (result != 0)
                throw CreateAfcException(Localization.LocalizationService.Format("AfcReadInfoFailed", path), result);

            try
            {
                var parts = ReadStringVector(rawInfo);
                Dictionary<string, string> info = new(StringComparer.OrdinalIgnoreCase);
                // Keys compare case-insensitively, so a repeated key differing only in case
                // overwrites the earlier value.
                for (var index = 0; index + 1 < parts.Count; index += 2)
                    info[parts[index]] = parts[index + 1];
                return info;
            }
            finally
            {
                if (rawInfo != IntPtr.Zero)
                    afc_dictionary_free(rawInfo);
            }
        }

        /// <summary>
        /// Streams one device file into destination in 1 MiB reads and returns the total bytes
        /// written. progress receives running totals: a 2.5 MiB file reports 1048576, 2097152 and
        /// then 2621440.
        /// </summary>
        internal ulong CopyFileTo(string devicePath, Stream destination, Action<ulong>? progress, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var openResult = afc_file_open(_client, devicePath, 1, out var handle); // AFC_FOPEN_RDONLY
            if (openResult != 0)
                throw CreateAfcException(Localization.LocalizationService.Format("AfcOpenFileFailed", devicePath), openResult);

            // The pool may return an array larger than requested, so each read asks for exactly 1
            // MiB, which always fits.
            var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
            ulong copiedBytes = 0;
            try
            {
                while (true)
                {
                    // Cancellation is checked before every read, and whatever was already written
                    // stays in destination when it throws.
                    cancellationToken.ThrowIfCancellationRequested();
                    var readResult = afc_file_read(_client, handle, buffer, 1024 * 1024, out var bytesRead);
                    if (readResult != 0)
                        throw CreateAfcException(Localization.LocalizationService.Format("AfcReadFileFailed", devicePath), readResult);
                    // A zero-byte read with a success code marks end of file.
                    if (bytesRead == 0)
                        break;

                    // bytesRead is at most 1 MiB, so the checked conversion to int cannot
                    // overflow.
                    destination.Write(buffer, 0, checked((int)bytesRead));
                    copiedBytes += bytesRead;
                    progress?.Invoke(copiedBytes);
                }

                return copiedBytes;
            }
            finally
            {
                // The buffer goes back to the pool and the device file handle is closed on every
                // exit, including errors and cancellation.
                ArrayPool<byte>.Shared.Return(buffer);
                afc_file_close(_client, handle);
            }
        }

        /// <summary>
        /// Dispose can be called more than once, because each handle is zeroed after being freed.
        /// The AFC client is released before the device it was started on.
        /// </summary>
        public void Dispose()
        {
            if (_client != IntPtr.Zero)
            {
                afc_client_free(_client);
                _client = IntPtr.Zero;
            }
            if (_device != IntPtr.Zero)
            {
                idevice_free(_device);
                _device = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only the client handle is checked, because Dispose zeroes it first, and every session
        /// method needs it.
        /// </summary>
        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_client == IntPtr.Zero, this);
        }
    }

    /// <summary>
    /// These values mirror the native connection-type enum, and only UsbMuxd is used for filtering.
    /// </summary>
    private enum IdeviceConnectionType
    {
        UsbMuxd = 1,
        Network = 2
    }

    /// <summary>
    /// Field order and types must match the native info struct, because entries are read with
    /// PtrToStructure using the default sequential layout.
    /// </summary>
    private struct IdeviceInfo
    {
        internal IntPtr Udid;
        internal IdeviceConnectionType ConnectionType;
        internal IntPtr ConnectionData;
    }
}

/// <summary>
/// ErrorCode is null when the exception is built from a message alone, such as device-list or
/// device-open failures. It is set when the exception comes from CreateAfcException with an AFC
/// error code.
/// </summary>
internal sealed class AfcException : Exception
{
    internal AfcException(string message) : base(message)
    {
    }

    internal AfcException(int errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    internal int? ErrorCode { get; }
}
