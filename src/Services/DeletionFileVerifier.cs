/*
 * Checks over an AFC session whether the files behind gallery items still exist on a device. It
 * polls again until each item settles, the timeout passes or the caller stops waiting. The session
 * comes from an injected factory, so a caller can supply its own probe, while CreateNative opens a
 * real AFC session. Results are keyed by item DevicePath, ignoring case.
 */
using System.Diagnostics;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// Проверяет через AFC, остались ли на устройстве файлы удаляемых элементов галереи.
/// Повторяет проверку с нарастающей задержкой до истечения таймаута.
/// </summary>
internal sealed class DeletionFileVerifier
{
    /// <summary>
    /// Called once per ProbeAsync with the device udid; the returned probe is disposed when that
    /// call ends.
    /// </summary>
    private readonly Func<string, IDeletionFileProbe> openProbe;

    public DeletionFileVerifier(Func<string, IDeletionFileProbe> openProbe)
    {
        this.openProbe = openProbe;
    }

    internal static DeletionFileVerifier CreateNative() =>
        new(udid => new NativeDeletionFileProbe(AfcNative.OpenSession(udid)));

    /// <summary>Проверяет наличие файлов элементов, повторяя опрос до истечения таймаута.</summary>
    internal Task<IReadOnlyDictionary<string, AfcProbeResult>> ProbeAsync(
        string udid,
        IReadOnlyList<GalleryMediaItem> items,
        TimeSpan verificationTimeout,
        CancellationToken cancellationToken,
        CancellationToken stopWaiting = default,
        IReadOnlySet<string>? waitForItems = null)
    {
        return Task.Run(
            () =>
            {
                Dictionary<string, AfcProbeResult> results = new(StringComparer.OrdinalIgnoreCase);
                // An empty item list returns an empty dictionary at once, without opening a
                // session.
                if (items.Count == 0) return results;
                try
                {
                    using IDeletionFileProbe probe = openProbe(udid);
                    HashSet<GalleryMediaItem> remaining = items.ToHashSet();
                    Stopwatch elapsed = Stopwatch.StartNew();
                    int delayMs = 100;
                    while (true)
                    {
                        foreach (GalleryMediaItem item in remaining.ToArray())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            AfcProbeResult probeResult = ProbeAsset(probe, item);
                            results[item.DevicePath] = probeResult;
                            // An item stops being polled once it is gone, once its state is
                            // unknown, or when waitForItems is given and lacks its path. When
                            // waitForItems is null, the comparison yields null rather than false,
                            // so every existing item keeps being polled.
                            if (!probeResult.Exists || !probeResult.IsKnown
                                || waitForItems?.Contains(item.DevicePath) == false)
                                remaining.Remove(item);
                        }
                        // At least one full pass always runs, even with a zero timeout.
                        if (remaining.Count == 0 || elapsed.Elapsed >= verificationTimeout
                            || stopWaiting.IsCancellationRequested) break;
                        // Нарастающая задержка между повторами, не дольше оставшегося времени.
                        int toWait = Math.Min(delayMs, Math.Max(1,
                            (int)(verificationTimeout - elapsed.Elapsed).TotalMilliseconds));
                        // Sleeps on stopWaiting when that token can be canceled, otherwise on
                        // cancellationToken. An early wake rethrows only real cancellation. A
                        // stopWaiting signal gets one more probe pass before the loop breaks.
                        if ((stopWaiting.CanBeCanceled ? stopWaiting : cancellationToken)
                            .WaitHandle.WaitOne(toWait))
                            cancellationToken.ThrowIfCancellationRequested();
                        // Delays run 100, 200, 400 and then 500 ms per round. Each delay is cut to
                        // the time left, with a floor of 1 ms.
                        delayMs = Math.Min(500, delayMs * 2);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other failure, such as the session failing to open, marks every item as
                    // still existing with size ? and the error text. This overwrites any earlier
                    // results.
                    foreach (GalleryMediaItem item in items)
                        results[item.DevicePath] = new AfcProbeResult(true, "?", ex.GetBaseException().Message, "");
                }
                return (IReadOnlyDictionary<string, AfcProbeResult>)results;
            },
            cancellationToken);
    }

    /// <summary>
    /// Probes each distinct asset file, and the item counts as existing if any of its files does.
    /// With files A and B where only B exists, the result is exists true with existing list B. The
    /// size comes from the file whose path equals the item's own path; otherwise it stays -.
    /// </summary>
    private static AfcProbeResult ProbeAsset(IDeletionFileProbe probe, GalleryMediaItem item)
    {
        bool exists = false;
        string requestedSize = "-";
        List<string> existingFiles = [];
        try
        {
            foreach (GalleryMediaItem file in item.AssetFiles.DistinctBy(
                         assetFile => assetFile.DevicePath, StringComparer.OrdinalIgnoreCase))
            {
                AfcProbeResult result = probe.Probe(file.DevicePath);
                // The first unknown result is returned as is, and the remaining files are skipped.
                if (!result.IsKnown) return result;
                exists |= result.Exists;
                if (result.Exists) existingFiles.Add(file.DevicePath);
                if (file.DevicePath.Equals(item.DevicePath, StringComparison.OrdinalIgnoreCase))
                    requestedSize = result.Size;
            }
            return new AfcProbeResult(exists, requestedSize, "", string.Join(',', existingFiles));
        }
        catch (Exception ex) { return new AfcProbeResult(true, "?", ex.GetBaseException().Message, ""); }
    }

    private sealed class NativeDeletionFileProbe(AfcNative.AfcSession session) : IDeletionFileProbe
    {
        private const int AfcObjectNotFound = 8;

        /// <summary>
        /// Object-not-found maps to a definite absence with size -. A missing st_size still counts
        /// as existing, with size ?. Any other AfcException escapes to ProbeAsset, which reports
        /// the file as existing with size ? and the error text.
        /// </summary>
        public AfcProbeResult Probe(string path)
        {
            try
            {
                IReadOnlyDictionary<string, string> info = session.GetFileInfo(path);
                return new AfcProbeResult(true, info.TryGetValue("st_size", out string? size) ? size : "?", "", "");
            }
            catch (AfcException ex) when (ex.ErrorCode == AfcObjectNotFound)
            { return new AfcProbeResult(false, "-", "", ""); }
        }

        /// <summary>
        /// Disposing the probe closes the AFC session it wraps.
        /// </summary>
        public void Dispose() => session.Dispose();
    }
}
