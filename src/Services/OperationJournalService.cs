/*
 * Builds a plain-text journal of a gallery export, move or delete run, saves it to disk and
 * returns it inside the report. Create adds warnings drawn from the delete result and picks a
 * folder: the per-user local application data MediaBridge\Logs folder for Delete, otherwise the
 * export destination. It then picks an unused file name and renders the text with Build, which
 * uses AppendFailureDetails and FormatDuration. If the save fails with an I/O or access error,
 * that error becomes a warning, the path is cleared and the text is rebuilt, so the returned
 * LogText matches the report.
 */
using System.IO;
using System.Reflection;
using System.Text;
using MediaBridge.Localization;
using MediaBridge.Models;

namespace MediaBridge.Services;

internal static class OperationJournalService
{
    /// <summary>
    /// The returned report always carries LogText, and LogFilePath is null when saving failed. The
    /// caller's warnings are copied with ToList, so the warnings added here do not change the
    /// caller's list.
    /// </summary>
    internal static GalleryTransferReport Create(
        GalleryTransferOperation operation,
        AppleDeviceInfo device,
        int selectedFiles,
        ulong selectedBytes,
        GalleryExportResult exportResult,
        bool deleteConfirmed,
        GalleryDeleteResult? deleteResult,
        DateTimeOffset startedAt,
        TimeSpan duration,
        IReadOnlyList<string> warnings)
    {
        var allWarnings = warnings.ToList();
        // When deleteResult is null the lifted comparison is false, so the body only runs with a
        // non-null result.
        if (deleteResult?.AlreadyDeletedFiles > 0)
        {
            allWarnings.Add(LocalizationService.Format(
                "RecentlyDeletedAlready",
                deleteResult.AlreadyDeletedFiles,
                LocalizationService.FormatBytes(deleteResult.AlreadyDeletedBytes)));
        }

        var retainedRecentlyDeletedItems = deleteResult?.RecentlyDeletedItems;
        // Sizes are summed as ulong from 0UL; for example, retained items of 1,000 and 2,500 bytes
        // are reported as 3,500 bytes.
        if (retainedRecentlyDeletedItems is { Count: > 0 })
        {
            allWarnings.Add(LocalizationService.Format(
                "RecentlyDeletedRetained",
                retainedRecentlyDeletedItems.Count,
                LocalizationService.FormatBytes(retainedRecentlyDeletedItems.Aggregate(
                    0UL,
                    (sum, item) => sum + item.TotalSizeInBytes))));
        }

        var logDirectory = operation == GalleryTransferOperation.Delete
            ? GetDeleteJournalDirectory()
            : exportResult.DestinationDirectory;
        // The name is chosen before the folder is created; File.Exists returns false in a missing
        // folder, so the base name is used there.
        var logPath = GetUniqueJournalPath(logDirectory, startedAt);

        // LogText starts empty and is filled in at the return, because Build never reads it.
        // LogFilePath must already be set here, because Build prints it as the last line.
        var report = new GalleryTransferReport(
            operation,
            device,
            selectedFiles,
            selectedBytes,
            exportResult,
            deleteConfirmed,
            deleteResult,
            startedAt,
            duration,
            allWarnings,
            string.Empty,
            logPath);

        // The text is rendered before writing so the saved file contains its own path line.
        var logText = Build(report);
        try
        {
            Directory.CreateDirectory(logDirectory);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(logPath, logText, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            allWarnings.Add(LocalizationService.Format("JournalSaveWarning", ex.Message));
            // With LogFilePath null, the rebuilt text drops the path line and gains the
            // save-failure warning.
            report = report with { Warnings = allWarnings, LogFilePath = null };
            logText = Build(report);
        }

        return report with { LogText = logText };
    }

    /// <summary>
    /// Sections appear in a fixed order: header, warnings, export results for non-Delete runs,
    /// delete results for every run, remaining totals, duration and the saved path.
    /// </summary>
    private static string Build(GalleryTransferReport report)
    {
        var builder = new StringBuilder();
        // ToString(3) prints major.minor.build, for example 1.4.2; a missing version prints "?".
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        builder.AppendLine(LocalizationService.Get("JournalTitle"));
        builder.AppendLine(new string('=', 64));
        builder.AppendLine(LocalizationService.Format(
            "JournalVersionLine",
            version == null ? "?" : version.ToString(3)));
        builder.AppendLine(LocalizationService.Format(
            "JournalOperationLine",
            LocalizationService.Get(report.Operation switch
            {
                GalleryTransferOperation.Move => "JournalOperationMove",
                GalleryTransferOperation.Delete => "JournalOperationDelete",
                _ => "JournalOperationExportOnly"
            })));
        builder.AppendLine(LocalizationService.Format("JournalStartedLine", report.StartedAt));
        builder.AppendLine(LocalizationService.Format("JournalDeviceLine", report.Device.DisplayName));
        // Delete runs print no destination and no export section.
        if (report.Operation != GalleryTransferOperation.Delete)
        {
            builder.AppendLine(LocalizationService.Format(
                "JournalDestinationLine",
                report.ExportResult.DestinationDirectory));
        }
        builder.AppendLine(LocalizationService.Format(
            "JournalSelectedLine",
            report.SelectedFiles,
            LocalizationService.FormatBytes(report.SelectedBytes)));
        builder.AppendLine();

        if (report.Warnings.Count > 0)
        {
            builder.AppendLine(LocalizationService.Get("JournalWarningsHeader"));
            foreach (var warning in report.Warnings)
            {
                builder.AppendLine(LocalizationService.Format("JournalWarningLine", warning));
            }
            builder.AppendLine();
        }

        if (report.Operation != GalleryTransferOperation.Delete)
        {
            builder.AppendLine(LocalizationService.Format(
                "JournalExportedLine",
                report.ExportResult.NewlyExportedFiles,
                LocalizationService.FormatBytes(report.ExportResult.NewlyExportedBytes)));
            // The already-present line is printed only when the count is nonzero, while the failed
            // and skipped lines are printed even at zero.
            if (report.ExportResult.AlreadyPresentFiles > 0)
            {
                builder.AppendLine(LocalizationService.Format(
                    "JournalAlreadyPresent",
                    report.ExportResult.AlreadyPresentFiles,
                    LocalizationService.FormatBytes(report.ExportResult.AlreadyPresentBytes)));
            }
            builder.AppendLine(LocalizationService.Format(
                "JournalExportFailedLine",
                report.ExportResult.FailedFiles,
                LocalizationService.FormatBytes(report.ExportResult.FailedBytes)));
            builder.AppendLine(LocalizationService.Format(
                "JournalExportSkippedLine",
                report.ExportResult.SkippedFiles,
                LocalizationService.FormatBytes(report.ExportResult.SkippedBytes)));

            if (report.ExportResult.ExportedItems.Count > 0)
            {
                builder.AppendLine(LocalizationService.Get("JournalExportedFilesHeader"));
                foreach (var exported in report.ExportResult.ExportedItems)
                {
                    // Files that were already at the destination get the localized already-present
                    // note in parentheses after their path.
                    builder.AppendLine(LocalizationService.Format(
                        "JournalExportedFileLine",
                        exported.Item.Name,
                        LocalizationService.FormatBytes(exported.ExportedBytes),
                        exported.WasAlreadyPresent
                            ? exported.DestinationPath + " (" +
                              LocalizationService.Get("ExportAlreadyPresent") + ")"
                            : exported.DestinationPath));
                }
            }

            AppendFailureDetails(builder, "JournalExportErrorsHeader", report.ExportResult.FailedItems);
        }

        // The delete summary is written for every operation, so an export-only journal still
        // records whether deletion was requested and confirmed.
        builder.AppendLine();
        builder.AppendLine(LocalizationService.Format(
            "JournalDeleteRequestedLine",
            LocalizationService.Get(report.DeleteRequested ? "JournalYes" : "JournalNo")));
        builder.AppendLine(LocalizationService.Format(
            "JournalDeleteConfirmedLine",
            LocalizationService.Get(report.DeleteConfirmed ? "JournalYes" : "JournalNo")));
        builder.AppendLine(LocalizationService.Format(
            "JournalDeletedLine",
            report.DeletedFiles,
            LocalizationService.FormatBytes(report.DeletedBytes)));
        builder.AppendLine(LocalizationService.Format(
            "JournalDeleteFailedLine",
            report.DeleteFailedFiles,
            LocalizationService.FormatBytes(report.DeleteFailedBytes)));
        builder.AppendLine(LocalizationService.Format(
            "JournalDeleteSkippedLine",
            report.DeleteSkippedFiles,
            LocalizationService.FormatBytes(report.DeleteSkippedBytes)));

        // The totals above come from the report itself; the per-item lists and diagnostics below
        // need a DeleteResult.
        if (report.DeleteResult is not null)
        {
            var alreadyDeletedItems = report.DeleteResult.AlreadyDeletedItems;
            if (alreadyDeletedItems is { Count: > 0 })
            {
                builder.AppendLine(LocalizationService.Format(
                    "RecentlyDeletedAlready",
                    alreadyDeletedItems.Count,
                    LocalizationService.FormatBytes(report.DeleteResult.AlreadyDeletedBytes)));
                // Already-deleted items use the deleted-file line format, listed under the count
                // line rather than under a header.
                foreach (var item in alreadyDeletedItems)
                {
                    builder.AppendLine(LocalizationService.Format(
                        "JournalDeletedFileLine",
                        item.Name,
                        LocalizationService.FormatBytes(item.TotalSizeInBytes)));
                }
            }

            if (report.DeleteResult.DeletedItems.Count > 0)
            {
                builder.AppendLine(LocalizationService.Get("JournalDeletedFilesHeader"));
                foreach (var deleted in report.DeleteResult.DeletedItems)
                {
                    builder.AppendLine(LocalizationService.Format(
                        "JournalDeletedFileLine",
                        deleted.Name,
                        LocalizationService.FormatBytes(deleted.TotalSizeInBytes)));
                }
            }
            AppendFailureDetails(builder, "JournalDeleteErrorsHeader", report.DeleteResult.FailedItems);
            if (!string.IsNullOrWhiteSpace(report.DeleteResult.Diagnostic))
            {
                // Each line of the diagnostic becomes its own prefixed journal line;
                // StringSplitOptions.None keeps blank lines, so the layout is preserved.
                foreach (var line in report.DeleteResult.Diagnostic.Split(Environment.NewLine, StringSplitOptions.None))
                {
                    builder.AppendLine(LocalizationService.Format("JournalDiagnosticLine", line));
                }
            }
        }

        builder.AppendLine(LocalizationService.Format(
            "JournalRemainingLine",
            report.RemainingFiles,
            LocalizationService.FormatBytes(report.RemainingBytes)));
        builder.AppendLine();
        builder.AppendLine(LocalizationService.Format(
            "JournalDurationLine",
            FormatDuration(report.TotalDuration)));
        // The path line is left out when the save failed, because Create then clears LogFilePath.
        if (!string.IsNullOrWhiteSpace(report.LogFilePath))
        {
            builder.AppendLine(LocalizationService.Format("JournalPathLine", report.LogFilePath));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes nothing, not even the header, for an empty list. Each failure gives one line with its
    /// name, size and message, plus one diagnostic line when that text is not blank. Unlike the
    /// delete diagnostic, this diagnostic is not split into lines.
    /// </summary>
    private static void AppendFailureDetails(
        StringBuilder builder,
        string headerKey,
        IReadOnlyList<GalleryOperationFailure> failures)
    {
        if (failures.Count == 0) return;
        builder.AppendLine(LocalizationService.Get(headerKey));
        foreach (var failure in failures)
        {
            builder.AppendLine(LocalizationService.Format(
                "JournalFailureLine",
                failure.Item.Name,
                LocalizationService.FormatBytes(failure.Item.TotalSizeInBytes),
                failure.Message));
            if (!string.IsNullOrWhiteSpace(failure.Diagnostic))
            {
                builder.AppendLine(LocalizationService.Format(
                    "JournalDiagnosticLine",
                    failure.Diagnostic));
            }
        }
    }

    /// <summary>
    /// The name has one-second resolution and uses startedAt's own clock time. A second journal in
    /// the same folder and second gets "_2", a third gets "_3", and so on.
    /// </summary>
    private static string GetUniqueJournalPath(string destinationDirectory, DateTimeOffset startedAt)
    {
        var baseName = $"MediaBridge_{startedAt:yyyyMMdd_HHmmss}";
        var path = Path.Combine(destinationDirectory, baseName + ".log");
        var suffix = 2;
        // Only existing files are checked; nothing is created here, so the returned path is free
        // only at the time of the check.
        while (File.Exists(path))
        {
            path = Path.Combine(destinationDirectory, $"{baseName}_{suffix}.log");
            suffix++;
        }
        return path;
    }

    private static string GetDeleteJournalDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MediaBridge",
            "Logs");
    }

    /// <summary>
    /// Under one minute, the localized seconds formats are used with fractional TotalSeconds, and
    /// the split between them is at one second.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes >= 1)
        {
            // Hours fold into the minute count, and the fraction is tenths of a second. For
            // example, 125.37 s gives "2:05.3" and 1 h 5 min gives "65:00.0".
            return $"{(int)duration.TotalMinutes}:{duration.Seconds:00}.{duration.Milliseconds / 100}";
        }
        return duration.TotalSeconds >= 1
            ? LocalizationService.Format("DurationSeconds", duration.TotalSeconds)
            : LocalizationService.Format("DurationSecondsShort", duration.TotalSeconds);
    }
}
