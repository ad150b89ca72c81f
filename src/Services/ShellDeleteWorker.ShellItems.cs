/*
 * Walks shell folders through late-bound COM calls: listing a folder's items and reading each
 * item's name, file name, size and folder flag, falling back or returning false when a property
 * cannot be read. COM wrappers are released explicitly, and progress goes to standard output as
 * prefixed JSON lines for a parent process to read. ShellLookupContext caches month folders,
 * per-folder name lookups and per-folder file indexes for one operation, until Clear empties all
 * three. GetInterchangeNames lists the alternative file names that may stand for the same media.
 */
using System.IO;
using System.Collections;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using MediaBridge.Models;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    static readonly TimeSpan StorageAvailabilityTimeout = TimeSpan.FromSeconds(5);

    static IReadOnlyList<object> EnumerateItems(dynamic folder)
    {
        dynamic items = folder.Items();
        // Count is read once and items are fetched by index 0 to count-1; null items are skipped,
        // so the list can be shorter than Count.
        var count = Convert.ToInt32(items.Count);
        var result = new List<object>(count);
        for (int index = 0; index < count; index++)
        {
            var item = items.Item(index);
            if (item != null)
            {
                result.Add(item);
            }
        }

        return result;
    }

    static string GetItemName(dynamic item)
        => Convert.ToString(item.Name) ?? string.Empty;

    static string GetFileName(dynamic item)
    {
        try
        {
            // A missing, blank or failing System.FileName falls back to the display name.
            string? fileName = Convert.ToString(item.ExtendedProperty("System.FileName"));
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }
        catch (COMException)
        {
            // The property is unavailable; fall back to the display name.
        }

        return GetItemName(item);
    }

    /// <summary>
    /// Reads the shell item's System.Size. False when the property is missing, empty or not a
    /// number, so an unreadable size never counts as a match.
    /// </summary>
    static bool TryGetFileSize(object item, out ulong size)
    {
        try
        {
            object? value = ((dynamic)item).ExtendedProperty("System.Size");
            if (value is not null)
            {
                // Invariant culture keeps text values locale-independent; negative or oversized
                // values throw OverflowException and give false.
                size = Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch (Exception exception) when (
            exception is COMException or FormatException or InvalidCastException or OverflowException)
        {
        }

        size = 0;
        return false;
    }

    static bool GetIsFolder(dynamic item)
    {
        try
        {
            // Any failure reading IsFolder treats the item as a file.
            return Convert.ToBoolean(item.IsFolder);
        }
        catch
        {
            return false;
        }
    }

    static void ReleaseComObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            // Drops every runtime reference held by this wrapper, so the object must not be used
            // afterwards.
            Marshal.FinalReleaseComObject(value);
        }
    }

    static void ReportProgress(string stage, string? itemId = null)
    {
        try
        {
            // One line per event, the prefix then the JSON, flushed so the parent sees it at once.
            Console.Out.WriteLine(ShellDeleteWorkerTransport.ProgressPrefix + JsonSerializer.Serialize(new ShellDeleteWorkerProgress(stage, itemId)));
            Console.Out.Flush();
        }
        catch (IOException)
        {
            // The parent may have already stopped before all progress could be read.
        }
    }

    internal sealed class ShellLookupContext(IReadOnlyList<ShellFolder> folders)
    {
        readonly OperationLookupCache<string, IReadOnlyList<ShellFolder>> _months = new(null);
        /// <summary>
        /// Keys compare by reference, so each COM wrapper instance gets its own entry.
        /// </summary>
        readonly OperationLookupCache<object, Dictionary<string, object>> _names = new(ReferenceEqualityComparer.Instance);
        readonly OperationLookupCache<object, IReadOnlyList<ShellIdentityTarget>> _identity = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// For prefix "ABC", folders "abc_1" and "ABC_x" match, but "ABC" and "ABCD_x" do not.
        /// </summary>
        internal IReadOnlyList<ShellFolder> GetMonth(string prefix)
            => _months.GetOrAdd(prefix, key => folders.Where(folder => folder.Name.StartsWith(key + "_", StringComparison.OrdinalIgnoreCase)).ToArray());
        internal object? Find(object folder, string name)
        {
            // Names compare ignoring case, and misses are cached as well, so a name is searched at
            // most once per folder.
            var names = _names.GetOrAdd(folder, _ => new(StringComparer.OrdinalIgnoreCase));
            if (!names.TryGetValue(name, out var value))
            {
                value = FindNamedFile(folder, name, false);
                names.Add(name, value);
            }

            return value;
        }

        internal IReadOnlyList<ShellIdentityTarget> GetIdentityIndex(ShellFolder folder)
            => _identity.GetOrAdd(folder.Folder, _ =>
            {
                var targets = new List<ShellIdentityTarget>();
                foreach (var item in EnumerateItems(folder.Folder))
                {
                    // Folders and items without a readable modified time are left out; an
                    // unreadable size is stored as null.
                    if (!GetIsFolder(item) && TryGetModifiedUtc(item, out var modified))
                    {
                        ulong? size = TryGetFileSize(item, out var value) ? value : null;
                        targets.Add(new(item, GetFileName(item), folder, modified, size));
                    }
                }

                return targets;
            });
        internal void Clear()
        {
            _months.Clear();
            _names.Clear();
            _identity.Clear();
        }
    }

    internal static IEnumerable<string> GetInterchangeNames(string name)
    {
        // The given name always comes first.
        yield return name;

        string extension = Path.GetExtension(name).ToUpperInvariant();
        // For "IMG_1.heic" this also yields "IMG_1.JPG" and "IMG_1.JPEG".
        if (extension is ".HEIC" or ".HEIF")
        {
            yield return Path.ChangeExtension(name, ".JPG");
            yield return Path.ChangeExtension(name, ".JPEG");
        }

        foreach (string related in GetRelatedNames(name, true).Where(GalleryMediaItem.IsSupportedAssetFile))
        {
            // Related .AAE files are never yielded.
            if (!Path.GetExtension(related).Equals(".AAE", StringComparison.OrdinalIgnoreCase))
            {
                yield return related;
            }
        }
    }
}
