using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MediaBridge.Services;

/// <summary>
/// One request line of the thumbnail worker; Index comes back unchanged in the reply.
/// </summary>
internal sealed record VideoThumbnailRequest(int Index, VideoThumbnailIdentity Identity);

/// <summary>
/// The video thumbnail start of the program. It runs before localization is loaded, so it reports
/// status codes only, never localized text.
/// </summary>
internal static class VideoThumbnailWorker
{
    internal const string CommandLineSwitch = "--mediabridge-video-thumbnail-worker";
    internal const string ReplyPrefix = "MBTHUMB:";

    internal static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The worker runs only when called as "switch, device UDID". Any other argument shape
        // returns false so the caller carries on with normal startup.
        if (args.Length != 2 || !args[0].Equals(CommandLineSwitch, StringComparison.Ordinal))
        {
            return false;
        }

        WpdVideoThumbnailReader? reader = null;
        string status;
        try
        {
            reader = WpdVideoThumbnailReader.Open(args[1], out status);
        }
        catch (COMException)
        {
            // The WPD device manager itself is unavailable.
            status = "wpd-unavailable";
        }

        try
        {
            // One reply per request, in order, until the app closes standard input. Without a
            // reader every request is answered with the status the open ended on.
            while (Console.In.ReadLine() is { } line)
            {
                VideoThumbnailRequest? request;
                try
                {
                    request = JsonSerializer.Deserialize<VideoThumbnailRequest>(line);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (request is null)
                {
                    continue;
                }

                VideoThumbnailReply reply;
                try
                {
                    reply = reader?.Read(request.Index, request.Identity) ?? new(request.Index, null, status);
                }
                catch (Exception exception)
                {
                    // Read maps COM failures itself; anything else still answers this request, so
                    // the app never waits on it.
                    reply = new(request.Index, null, "worker-error:" + exception.GetType().Name);
                }

                WriteReply(reply);
            }
        }
        finally
        {
            reader?.Dispose();
        }

        return true;
    }

    private static void WriteReply(VideoThumbnailReply reply)
    {
        try
        {
            // The app reads stdout and picks out lines with the reply prefix; flushing right away
            // keeps a reply from sitting in the buffer.
            Console.Out.WriteLine(ReplyPrefix + JsonSerializer.Serialize(reply));
            Console.Out.Flush();
        }
        catch (IOException)
        {
            // The app may have already stopped reading.
        }
    }
}
