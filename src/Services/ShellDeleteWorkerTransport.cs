/*
 * Runs a batch of shell deletions in a separate worker process, by default this same executable,
 * and passes the request and response as JSON files in a new temp directory. A background task
 * reads the worker's stdout and treats lines with a prefix as progress JSON. It passes item ids to
 * the caller and refreshes a shared activity timestamp, which the polling loop uses as an
 * inactivity watchdog. On cancellation, inactivity or any other failure inside the try block, the
 * worker tree is killed and each item is reported as failed. The finally block stops the reader
 * and tries to delete the temp directory.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MediaBridge.Localization;

namespace MediaBridge.Services;

internal static class ShellDeleteWorkerTransport
{
    /// <summary>
    /// Progress lines on stdout start with this prefix and continue with a JSON object; other lines
    /// are ignored.
    /// </summary>
    internal const string ProgressPrefix = "MBDELETE:";

    internal static Task<ShellDeleteWorkerBatchResponse> RunAsync(ShellDeleteWorkerRequest request, Action<string>? reportItem,
        CancellationToken cancellationToken)
    {
        // The worker is this same program, started with the worker switch.
        return RunAsync(request, reportItem, cancellationToken, Environment.ProcessPath);
    }

    internal static async Task<ShellDeleteWorkerBatchResponse> RunAsync(ShellDeleteWorkerRequest request, Action<string>? reportItem,
        CancellationToken cancellationToken, string? executable)
    {
        // This check runs before the try block, so a missing executable throws to the caller
        // instead of becoming a fallback result.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            throw new FileNotFoundException(LocalizationService.Get("ShellWorkerUnavailable"));
        }

        // A new GUID for each call keeps concurrent batches from sharing request and response
        // files.
        string transportDirectory = Path.Combine(Path.GetTempPath(), "MediaBridge", "ShellDelete", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transportDirectory);

        using Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
            },
        };

        // This token is separate from the caller's so that finally can stop the reader on every
        // exit path.
        using var outputCancellation = new CancellationTokenSource();
        Task? outputReader = null;
        var timer = Stopwatch.StartNew();
        // Holds Stopwatch ticks that are shared with the reader thread; Interlocked reads and
        // writes keep the 64-bit value from tearing.
        long lastActivity = Stopwatch.GetTimestamp();
        async Task outputReaderWork()
        {
            while (true)
            {
                string? line = await process.StandardOutput.ReadLineAsync(outputCancellation.Token);
                // Null means stdout has closed.
                if (line == null)
                {
                    break;
                }

                if (line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
                {
                    try
                    {
                        // Malformed JSON is swallowed below, and a literal null payload is
                        // skipped; neither refreshes the activity time.
                        ShellDeleteWorkerProgress? progress = JsonSerializer.Deserialize<ShellDeleteWorkerProgress>(line[ProgressPrefix.Length..]);
                        if (progress is null)
                        {
                            continue;
                        }

                        // Any parsed progress counts as activity, even one without an ItemId.
                        Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                        if (progress.ItemId is not null)
                        {
                            reportItem?.Invoke(progress.ItemId);
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
        }

        ShellDeleteWorkerBatchResponse fallback(string code, bool canceled, string error = "")
        {
            // Marks every request item as failed; code "timeout" picks the timeout message and any
            // other code picks the generic worker-failure message.
            ShellDeleteWorkerItemResponse[] failures = request.Items.Select(item => new ShellDeleteWorkerItemResponse(
                item.Id,
                false,
                code == "timeout"
                    ? LocalizationService.Format("ShellDeleteTimeout", item.Name)
                    : LocalizationService.Format("ShellWorkerFailed", item.Name),
                "worker-transport",
                code,
                error)).ToArray();
            return new ShellDeleteWorkerBatchResponse(
                failures,
                $"transport-ms={timer.Elapsed.TotalMilliseconds:F0}; worker-code={code}",
                canceled);
        }

        void killWorker()
        {
            try
            {
                // Reading Id on a process that never started throws InvalidOperationException,
                // which is caught below.
                if (process.Id > 0 && !process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    // The wait is bounded so that cleanup cannot hang on a process that will not
                    // die.
                    process.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        try
        {
            string requestPath = Path.Combine(transportDirectory, "request.json");
            string responsePath = Path.Combine(transportDirectory, "response.json");
            await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(request), cancellationToken);
            process.StartInfo.ArgumentList.Add(ShellDeleteWorker.CommandLineSwitch);
            process.StartInfo.ArgumentList.Add(requestPath);
            process.StartInfo.ArgumentList.Add(responsePath);

            // This check comes last before launch, so a cancel during the file write starts no
            // worker.
            cancellationToken.ThrowIfCancellationRequested();
            if (!process.Start())
            {
                throw new InvalidOperationException(LocalizationService.Get("ShellWorkerUnavailable"));
            }

            outputReader = Task.Run(outputReaderWork);
            Task exitTask = process.WaitForExitAsync();
            while (!exitTask.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Measures the time since the last progress, not the total runtime; a worker that
                // reports at least every 47 seconds is never timed out.
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastActivity)) > TimeSpan.FromSeconds(47))
                {
                    throw new TimeoutException();
                }

                // Polls every 150 ms; a canceled delay ends the wait early, and the check at the
                // top of the loop then throws.
                await Task.WhenAny(exitTask, Task.Delay(150, cancellationToken));
            }

            await exitTask;
            // Draining the reader makes sure every progress callback has run before the result
            // returns.
            await outputReader;

            if (!File.Exists(responsePath))
            {
                throw new InvalidOperationException(LocalizationService.Format("ShellWorkerExitError", process.ExitCode));
            }

            // Once the worker has finished, the response is read even if cancellation arrives now.
            string json = await File.ReadAllTextAsync(responsePath, CancellationToken.None);
            ShellDeleteWorkerBatchResponse response = JsonSerializer.Deserialize<ShellDeleteWorkerBatchResponse>(json)
                ?? throw new InvalidDataException(LocalizationService.Get("ShellWorkerInvalidRequest"));
            return response with { Diagnostic = response.Diagnostic + $"; transport-ms={timer.Elapsed.TotalMilliseconds:F0}" };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter catches only the caller's cancellation; other cancellations go to the
            // generic handler.
            killWorker();
            return fallback("canceled", canceled: true);
        }
        catch (TimeoutException)
        {
            killWorker();
            return fallback("timeout", canceled: false);
        }
        catch (Exception ex)
        {
            killWorker();
            return fallback("worker-error", canceled: false, error: ex.GetBaseException().Message);
        }
        finally
        {
            // Unblocks the reader if it is still waiting, for example after a timeout.
            outputCancellation.Cancel();
            if (outputReader is not null)
            {
                try
                {
                    await outputReader;
                }
                catch (OperationCanceledException)
                {
                }
                catch (IOException)
                {
                }
            }

            try
            {
                // Cleanup failures are ignored and leave the directory behind.
                Directory.Delete(transportDirectory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
