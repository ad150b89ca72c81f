using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// The app side of the video thumbnail worker for one connected device. Request and Dispose are
/// called on the UI thread; requests are written and replies read on background tasks, and every
/// change to an item goes back through the dispatcher captured at construction.
/// </summary>
internal sealed class VideoThumbnailClient : IDisposable
{
    private static readonly TimeSpan PendingRetryDelay = TimeSpan.FromMilliseconds(400);
    private readonly string _udid;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Items sent to the worker and not answered yet, by request index. Touched on the UI thread
    /// only.
    /// </summary>
    private readonly Dictionary<int, GalleryMediaItem> _pending = [];
    private readonly Channel<string> _requests = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private Process? _process;
    private bool _stopped;
    private int _nextIndex;

    internal VideoThumbnailClient(string udid)
    {
        _udid = udid;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    internal void Request(GalleryMediaItem item)
    {
        if (!item.IsVideo || item.ThumbnailLoadAttempted)
        {
            return;
        }

        item.ThumbnailLoadAttempted = true;
        // Once the worker has ended, could not start, or the client is disposed, a video keeps its
        // label.
        if (_stopped || !EnsureStarted())
        {
            return;
        }

        var index = _nextIndex++;
        _pending[index] = item;
        item.IsThumbnailLoading = true;
        Send(index, item);
    }

    private bool EnsureStarted()
    {
        if (_process is not null)
        {
            return true;
        }

        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            _stopped = true;
            return false;
        }

        Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            },
        };
        process.StartInfo.ArgumentList.Add(VideoThumbnailWorker.CommandLineSwitch);
        process.StartInfo.ArgumentList.Add(_udid);
        try
        {
            process.Start();
        }
        catch (Win32Exception)
        {
            process.Dispose();
            _stopped = true;
            return false;
        }

        _process = process;
        _ = Task.Run(() => WriteRequestsAsync(process));
        _ = Task.Run(() => ReadRepliesAsync(process));
        return true;
    }

    private void Send(int index, GalleryMediaItem item)
    {
        // The writer task drains the queue, so a worker busy indexing never blocks the UI thread
        // on a full pipe.
        _requests.Writer.TryWrite(JsonSerializer.Serialize(new VideoThumbnailRequest(index, VideoThumbnailIdentity.From(item))));
    }

    private async Task WriteRequestsAsync(Process process)
    {
        try
        {
            await foreach (var line in _requests.Reader.ReadAllAsync())
            {
                await process.StandardInput.WriteLineAsync(line);
                await process.StandardInput.FlushAsync();
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The worker has gone; the reply reader reports the end.
        }
    }

    private async Task ReadRepliesAsync(Process process)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (!line.StartsWith(VideoThumbnailWorker.ReplyPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    if (JsonSerializer.Deserialize<VideoThumbnailReply>(line[VideoThumbnailWorker.ReplyPrefix.Length..]) is { } reply)
                    {
                        _ = _dispatcher.InvokeAsync(() => Complete(reply));
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            // The end of output means the worker exited or was killed; it is not started again.
            _ = _dispatcher.InvokeAsync(WorkerEnded);
            process.Dispose();
        }
    }

    private void Complete(VideoThumbnailReply reply)
    {
        if (!_pending.TryGetValue(reply.Index, out var item))
        {
            return;
        }

        // The worker indexes a month folder one step per request, so a pending request is sent
        // again a little later and stays loading meanwhile.
        if (reply.Status == "index-pending" && !_stopped)
        {
            _ = SendLaterAsync(reply.Index, item);
            return;
        }

        _pending.Remove(reply.Index);
        // Any status other than "ready", and an image WPF cannot decode, leave the label.
        if (reply.Status == "ready" && reply.Image is { } bytes && Decode(bytes) is { } thumbnail)
        {
            item.Thumbnail = thumbnail;
        }

        item.IsThumbnailLoading = false;
    }

    private async Task SendLaterAsync(int index, GalleryMediaItem item)
    {
        // Runs on the UI thread, so the continuation sees the same state as Complete.
        await Task.Delay(PendingRetryDelay);
        if (!_stopped && _pending.ContainsKey(index))
        {
            Send(index, item);
        }
    }

    /// <summary>
    /// A small frozen thumbnail, or null for bytes WPF cannot decode; photos read over AFC use it too.
    /// </summary>
    internal static BitmapImage? Decode(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream now, and the frozen image can be shared across threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 160;
            image.Rotation = ReadRotation(bytes);
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The turn that the frame's EXIF orientation asks for, which BitmapImage does not apply: an
    /// iPhone keeps a portrait photo as landscape pixels marked 6 or 8, or 3 upside down. A frame
    /// without that mark, or whose metadata cannot be read, is not turned.
    /// </summary>
    private static Rotation ReadRotation(byte[] bytes)
    {
        try
        {
            var metadata = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata as BitmapMetadata;
            return metadata?.GetQuery("System.Photo.Orientation") switch
            {
                (ushort)6 => Rotation.Rotate90,
                (ushort)3 => Rotation.Rotate180,
                (ushort)8 => Rotation.Rotate270,
                _ => Rotation.Rotate0,
            };
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or COMException)
        {
            return Rotation.Rotate0;
        }
    }

    private void WorkerEnded()
    {
        _stopped = true;
        foreach (var item in _pending.Values)
        {
            item.IsThumbnailLoading = false;
        }

        _pending.Clear();
    }

    public void Dispose()
    {
        _requests.Writer.TryComplete();
        WorkerEnded();
        try
        {
            // The reply reader then sees the end of output and disposes the process.
            if (_process is { HasExited: false } process)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // The process has already exited and been disposed.
        }
        catch (Win32Exception)
        {
        }
    }
}
