/*
 * Takes a consistent snapshot of a device's photo catalog and reads it. The SQLite database and
 * its WAL file are copied over an AFC session into a fresh temporary folder, and size and
 * modification stamps are taken before and after the copy so that a copy made while the catalog
 * was changing is retried. The local copy is then opened read-only through the system SQLite
 * library to collect asset paths, trashed state and identity metadata. Failures become Unavailable
 * snapshots carrying a diagnostic string, cancellation is rethrown, and the temporary folder is
 * deleted in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MediaBridge.Models;

namespace MediaBridge.Services;

internal static class PhotosCatalogReader
{
    /// <summary>
    /// Remote names under /PhotoData/; the WAL copy keeps its name beside the database copy so
    /// SQLite picks it up when opening the copy.
    /// </summary>
    private const string Database = "Photos.sqlite";
    private const string Wal = "Photos.sqlite-wal";
    /// <summary>
    /// 512 MiB cap per file, checked in Copy against the stamped size before any bytes are
    /// transferred.
    /// </summary>
    private const ulong MaximumSnapshotBytes = 512UL * 1024 * 1024;
    /// <summary>
    /// Opens an AFC session per call and disposes it once Read returns. Any non-cancellation
    /// failure, including failure to open the session, becomes an Unavailable snapshot with the
    /// innermost exception message.
    /// </summary>
    internal static Task<PhotosCatalogSnapshot> ReadAsync(string udid, CancellationToken token)
    {
        return Task.Run(() =>
        {
            try
            {
                using var session = AfcNative.OpenSession(udid);
                return Read(session, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                return PhotosCatalogSnapshot.Unavailable(exception.GetBaseException().Message);
            }
        }, token);
    }

    internal static PhotosCatalogSnapshot Read(AfcNative.AfcSession session, CancellationToken token)
    {
        return Read(new NativeSource(session), token);
    }

    /// <summary>
    /// Up to three attempts, each copying into its own subfolder ("0", "1", "2"). A copy is
    /// accepted only when both stamps are equal before and after it.
    /// </summary>
    internal static PhotosCatalogSnapshot Read(IPhotosCatalogSource source, CancellationToken token)
    {
        string directory = Path.Combine(Path.GetTempPath(), "MediaBridge", "PhotoCatalog", Guid.NewGuid().ToString("N"));
        // Holds the last attempt's failure reason, which is reported if all attempts fail.
        string failure = "catalog-changing";
        try
        {
            Directory.CreateDirectory(directory);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                string copyDirectory = Path.Combine(directory, attempt.ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(copyDirectory);
                try
                {
                    (PhotosCatalogFileStamp? before, PhotosCatalogFileStamp? before_wal) = (source.GetStamp(Database), source.GetStamp(Wal));
                    // A missing database ends the read at once with no retry, while a missing WAL
                    // (null stamp) is allowed.
                    if (before == null)
                        return PhotosCatalogSnapshot.Unavailable("catalog-missing");
                    // Copy with a null stamp only removes any stale local file, so a WAL that is
                    // absent remotely is also absent locally.
                    Copy(Database, before, copyDirectory, source, token);
                    Copy(Wal, before_wal, copyDirectory, source, token);
                    (var after, var after_wal) = (source.GetStamp(Database), source.GetStamp(Wal));
                    // Record equality compares Size and Modified, and null equals null. For
                    // example, a WAL growing from 4096 to 8192 bytes during the copy makes the
                    // stamps differ, and the attempt is retried.
                    if (before == after && before_wal == after_wal)
                    {
                        var snapshot = ReadLocal(Path.Combine(copyDirectory, Database), token);
                        // SQLite codes 5 (BUSY), 6 (LOCKED), 11 (CORRUPT) and 26 (NOTADB) are
                        // treated as possibly coming from a torn copy and are retried. Success or
                        // any other diagnostic is returned immediately.
                        if (snapshot.IsAvailable || snapshot.Diagnostic is not ("catalog-sqlite=5" or "catalog-sqlite=6" or "catalog-sqlite=11" or "catalog-sqlite=26"))
                            return snapshot;
                        failure = snapshot.Diagnostic;
                    }
                    else failure = "catalog-changing";
                }
                catch (IOException exception) when (exception.Message == "catalog-copy-incomplete")
                {
                    // A short copy, detected by the length check in Copy, is retried.
                    failure = exception.Message;
                }
                catch (AfcException exception) when (exception.ErrorCode == 8)
                {
                    // AFC error code 8 during a stat or copy is the same code GetStamp maps to
                    // "missing", and here it is treated as the catalog changing.
                    failure = "catalog-changing";
                }

                // Backoff of 100 ms and then 200 ms, with no wait after the last attempt. WaitOne
                // returns early on cancellation, and the next check then throws.
                if (attempt < 2)
                {
                    token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100 * (attempt + 1)));
                    token.ThrowIfCancellationRequested();
                }
            }

            return PhotosCatalogSnapshot.Unavailable(failure);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Remaining failures such as catalog-too-large, catalog-stat-incomplete or
            // temporary-folder errors become diagnostics instead of escaping.
            return PhotosCatalogSnapshot.Unavailable(exception.GetBaseException().Message);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the snapshot being returned.
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Adapts an AFC session to IPhotosCatalogSource, resolving each name under /PhotoData/.
    /// </summary>
    private sealed class NativeSource : IPhotosCatalogSource
    {
        private readonly AfcNative.AfcSession _session;

        public NativeSource(AfcNative.AfcSession session) => _session = session;

        /// <summary>
        /// A stamp is the st_size and st_mtime values from file info. The size must be plain digits
        /// (NumberStyles.None allows no sign or spaces), and an unparsable size or a missing mtime
        /// throws. Error code 8 yields null, meaning the file is absent.
        /// </summary>
        public PhotosCatalogFileStamp? GetStamp(string name)
        {
            try
            {
                var information = _session.GetFileInfo("/PhotoData/" + name);
                if (!ulong.TryParse(information.GetValueOrDefault("st_size"), NumberStyles.None, CultureInfo.InvariantCulture, out ulong size) || !information.TryGetValue("st_mtime", out string? modified))
                    throw new IOException("catalog-stat-incomplete");
                return new PhotosCatalogFileStamp(size, modified);
            }
            catch (AfcException exception) when (exception.ErrorCode == 8)
            {
                return null;
            }
        }

        public void CopyTo(string name, Stream destination, CancellationToken token)
        {
            _session.CopyFileTo("/PhotoData/" + name, destination, null, token);
        }
    }

    internal static PhotosCatalogSnapshot ReadLocal(string path, CancellationToken token)
    {
        // Turns any non-zero SQLite result into an IOException whose message, for example
        // "catalog-sqlite=5", becomes the diagnostic that Read inspects for retry.
        void Check(int result)
        {
            if (result != 0)
                throw new IOException("catalog-sqlite=" + result);
        }

        nint database = IntPtr.Zero;
        nint statement = IntPtr.Zero;
        try
        {
            // Flag 1 opens the copy read-only.
            Check(Sqlite.sqlite3_open_v2(path, out database, 1, IntPtr.Zero));
            Check(Sqlite.sqlite3_prepare_v2(database,
                "SELECT ZDIRECTORY, ZFILENAME, ZTRASHEDSTATE FROM ZASSET",
                -1, out statement, IntPtr.Zero));
            var assets = new List<(string RemotePath, int? State)>();
            int result;
            // 100 is SQLITE_ROW and 101 is SQLITE_DONE; any other step result is raised through
            // Check after the loop.
            while ((result = Sqlite.sqlite3_step(statement)) == 100)
            {
                token.ThrowIfCancellationRequested();
                string? directory = Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(statement, 0));
                string? file = Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(statement, 1));
                // Rows with an empty directory or filename are skipped. For example, directory
                // "A/B/" and file "c.jpg" give "A/B/c.jpg". The trashed state is kept only when
                // the column holds an integer (type 1); otherwise it is null.
                if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(file))
                    assets.Add((directory.TrimEnd('/') + "/" + file,
                        Sqlite.sqlite3_column_type(statement, 2) == 1 ? Sqlite.sqlite3_column_int(statement, 2) : null));
            }
            if (result != 101)
                Check(result);
            // Identities are read on the same open connection before the finally block closes it.
            return PhotosCatalogSnapshot.Create(assets, ReadIdentities(database, token));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return PhotosCatalogSnapshot.Unavailable(exception.GetBaseException().Message);
        }
        finally
        {
            // The statement is finalized before the connection is closed.
            if (statement != IntPtr.Zero) Sqlite.sqlite3_finalize(statement);
            if (database != IntPtr.Zero) Sqlite.sqlite3_close(database);
        }
    }

    /// <summary>
    /// Best-effort identity metadata: any missing column, prepare error, step error or exception
    /// yields an empty list rather than failing the snapshot. Optional EXIF timestamp and timezone
    /// columns are replaced with NULL when absent so the query still prepares.
    /// </summary>
    private static IReadOnlyList<(string RemotePath, GallerySourceIdentity Identity)> ReadIdentities(nint database, CancellationToken token)
    {
        var identities = new List<(string, GallerySourceIdentity)>();
        nint statement = IntPtr.Zero;
        try
        {
            var assetColumns = Columns(database, "ZASSET", token);
            var attributeColumns = Columns(database, "ZADDITIONALASSETATTRIBUTES", token);
            if (!new[] { "ZDIRECTORY", "ZFILENAME", "ZDATECREATED", "ZADDITIONALATTRIBUTES" }.All(assetColumns.Contains)
                || !new[] { "Z_PK", "ZORIGINALFILENAME", "ZORIGINALFILESIZE" }.All(attributeColumns.Contains))
                return identities;
            string exifDate = attributeColumns.Contains("ZEXIFTIMESTAMPSTRING") ? "b.ZEXIFTIMESTAMPSTRING" : "NULL";
            string offset = attributeColumns.Contains("ZTIMEZONEOFFSET") ? "b.ZTIMEZONEOFFSET" : "NULL";
            string sql = "SELECT a.ZDIRECTORY,a.ZFILENAME,a.ZDATECREATED,b.ZORIGINALFILENAME,b.ZORIGINALFILESIZE," + exifDate + "," + offset + " FROM ZASSET a LEFT JOIN ZADDITIONALASSETATTRIBUTES b ON b.Z_PK=a.ZADDITIONALATTRIBUTES";
            if (Sqlite.sqlite3_prepare_v2(database, sql, -1, out statement, IntPtr.Zero) != 0)
                return identities;
            int result;
            while ((result = Sqlite.sqlite3_step(statement)) == 100)
            {
                token.ThrowIfCancellationRequested();
                string directory = Text(0);
                string file = Text(1);
                string originalName = Text(3);
                // Skips rows whose file or original name is not a plain leaf name.
                if (string.IsNullOrWhiteSpace(directory) || !IsOrdinaryLeaf(file) || !IsOrdinaryLeaf(originalName))
                    continue;
                // The original file size must be a digits-only positive number.
                if (!ulong.TryParse(Text(4), NumberStyles.None, CultureInfo.InvariantCulture, out ulong fileSize) || fileSize == 0)
                    continue;
                var dates = new List<DateTimeOffset>();
                // ZDATECREATED is read as seconds from 2001-01-01 UTC, so 86400 gives
                // 2001-01-02T00:00Z. NaN, infinities and out-of-range results are dropped.
                if (double.TryParse(Text(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double createdSeconds)
                    && double.IsFinite(createdSeconds))
                {
                    try { dates.Add(new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(createdSeconds)); }
                    catch (ArgumentOutOfRangeException) { }
                }
                // The offset must be whole minutes within ±50400 s (14 h). For example,
                // "2020:05:01 12:00:00" with 7200 becomes 10:00 UTC. A NULL column gives "", which
                // fails the parse.
                if (int.TryParse(Text(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out int offsetSeconds)
                    && Math.Abs((long)offsetSeconds) <= 50400L && offsetSeconds % 60 == 0
                    && DateTime.TryParseExact(Text(5), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime localTime))
                {
                    dates.Add(new DateTimeOffset(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), TimeSpan.FromSeconds(offsetSeconds)).ToUniversalTime());
                }
                // A row is kept only with at least one date, and Distinct removes the duplicate
                // when both sources agree. The key path is built the same way as in ReadLocal.
                if (dates.Count > 0)
                    identities.Add((directory.TrimEnd('/') + "/" + file,
                        new GallerySourceIdentity(file, originalName, fileSize, dates.Distinct().ToArray(), false)));
            }
            // An incomplete step sequence discards partial results.
            if (result != 101)
                identities.Clear();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            identities.Clear();
        }
        finally
        {
            if (statement != nint.Zero) Sqlite.sqlite3_finalize(statement);
        }
        return identities;

        // Reads a column from the current statement, mapping NULL to "".
        string Text(int index) => Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(statement, index)) ?? "";
    }

    /// <summary>
    /// Deletes any leftover local file first and uses CreateNew so that each copy starts empty.
    /// </summary>
    private static void Copy(string name, PhotosCatalogFileStamp? stamp, string directory, IPhotosCatalogSource source, CancellationToken token)
    {
        string destination = Path.Combine(directory, name);
        if (File.Exists(destination)) File.Delete(destination);
        if (stamp == null) return;
        if (stamp.Size > MaximumSnapshotBytes) throw new IOException("catalog-too-large");
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        source.CopyTo(name, output, token);
        // Compares the written length with the stamped size to catch a truncated transfer, and
        // throws the one message that Read retries.
        if (output.Length != (long)stamp.Size) throw new IOException("catalog-copy-incomplete");
    }

    /// <summary>
    /// Rejects blank names, "." and "..", and anything containing '/', '\\', ':' or NUL. For
    /// example, "a/b.jpg" is rejected and "b.jpg" is accepted.
    /// </summary>
    internal static bool IsOrdinaryLeaf(string name)
    {
        return !string.IsNullOrWhiteSpace(name)
            && name != "." && name != ".."
            && name.IndexOfAny(['/', '\\', ':', '\0']) < 0;
    }

    private static HashSet<string> Columns(nint database, string table, CancellationToken token)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        nint statement = nint.Zero;
        try
        {
            if (Sqlite.sqlite3_prepare_v2(database, "PRAGMA table_info(" + table + ")", -1, out statement, IntPtr.Zero) == 0)
            {
                int result;
                while ((result = Sqlite.sqlite3_step(statement)) == 100)
                {
                    token.ThrowIfCancellationRequested();
                    string? name = Marshal.PtrToStringUTF8(Sqlite.sqlite3_column_text(statement, 1));
                    if (name != null) columns.Add(name);
                }
                if (result != 101) columns.Clear();
            }
        }
        finally
        {
            if (statement != nint.Zero) Sqlite.sqlite3_finalize(statement);
        }
        return columns;
    }

    /// <summary>
    /// Imports from the system SQLite library, searching only System32, with strings marshalled as
    /// UTF-8.
    /// </summary>
    private static class Sqlite
    {
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            out nint database, int flags, nint vfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_prepare_v2(nint database, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
            int length, out nint statement, nint tail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_step(nint statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern nint sqlite3_column_text(nint statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_column_int(nint statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_column_type(nint statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_finalize(nint statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int sqlite3_close(nint database);
    }
}

/// <summary>
/// Value equality on Size and Modified is what Read's before/after comparison relies on, and
/// Modified is kept as the raw string.
/// </summary>
internal sealed record PhotosCatalogFileStamp(ulong Size, string Modified);
