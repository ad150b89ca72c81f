/*
 * Shows the outcome of a gallery transfer in a window. The constructor fills every label once from
 * the report, picks the header text by operation and collapses rows for steps that did not run.
 * Counts and sizes share one localized formatter. The report is kept in a field so the button
 * handlers can read its export folder and log path later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using MediaBridge.Localization;
using MediaBridge.Services;

namespace MediaBridge;

public partial class ExportReportWindow
{
    private readonly GalleryTransferReport _report;

    public ExportReportWindow(GalleryTransferReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        _report = report;

        // Named elements exist only after InitializeComponent, so the report must be written to
        // the controls after this call.
        InitializeComponent();

        // A Move is told apart by whether the delete was confirmed. Any operation other than Move
        // or Delete falls through to the export-only header.
        ReportHeaderTextBlock.Text = LocalizationService.Get(
            report.Operation switch
            {
                GalleryTransferOperation.Move when report.DeleteConfirmed => "ReportHeaderMove",
                GalleryTransferOperation.Move => "ReportHeaderMoveWithoutDelete",
                GalleryTransferOperation.Delete => "ReportHeaderDeleteOnly",
                _ => "ReportHeaderExportOnly"
            });
        ReportSubheaderTextBlock.Text = LocalizationService.Format(
            "ReportSubheader",
            report.Device.DisplayName,
            FormatDuration(report.TotalDuration));
        SelectedValueTextBlock.Text = FormatCountAndSize(report.SelectedFiles, report.SelectedBytes);
        ExportedValueTextBlock.Text = FormatCountAndSize(report.ExportResult.NewlyExportedFiles, report.ExportResult.NewlyExportedBytes);
        AlreadyPresentValueTextBlock.Text = FormatCountAndSize(report.ExportResult.AlreadyPresentFiles, report.ExportResult.AlreadyPresentBytes);
        // Failed and skipped files share one row, so 2 failed and 3 skipped show as 5 files with
        // their bytes added.
        ExportFailedValueTextBlock.Text = FormatCountAndSize(
            report.ExportResult.FailedFiles + report.ExportResult.SkippedFiles,
            report.ExportResult.FailedBytes + report.ExportResult.SkippedBytes);
        DeletedValueTextBlock.Text = FormatCountAndSize(report.DeletedFiles, report.DeletedBytes);
        DeleteFailedValueTextBlock.Text = FormatCountAndSize(report.DeleteFailedFiles, report.DeleteFailedBytes);
        RemainingValueTextBlock.Text = FormatCountAndSize(report.RemainingFiles, report.RemainingBytes);
        // DeleteResult can be null, and then zero files and zero bytes are shown.
        AlreadyDeletedValueTextBlock.Text = FormatCountAndSize(
            report.DeleteResult?.AlreadyDeletedFiles ?? 0,
            report.DeleteResult?.AlreadyDeletedBytes ?? 0);
        // With a null DeleteResult the lifted comparison null > 0 is false, so the row collapses.
        AlreadyDeletedLabelTextBlock.Visibility = ToVisibility(report.DeleteResult?.AlreadyDeletedFiles > 0);
        AlreadyDeletedValueTextBlock.Visibility = AlreadyDeletedLabelTextBlock.Visibility;

        var exportStepVisible = report.Operation != GalleryTransferOperation.Delete;
        ExportedLabelTextBlock.Visibility = ToVisibility(exportStepVisible);
        ExportedValueTextBlock.Visibility = ToVisibility(exportStepVisible);
        // The already-present row needs both a visible export step and at least one such file.
        AlreadyPresentLabelTextBlock.Visibility = ToVisibility(exportStepVisible && report.ExportResult.AlreadyPresentFiles > 0);
        AlreadyPresentValueTextBlock.Visibility = AlreadyPresentLabelTextBlock.Visibility;
        ExportFailedLabelTextBlock.Visibility = ToVisibility(exportStepVisible);
        ExportFailedValueTextBlock.Visibility = ToVisibility(exportStepVisible);

        // An Export hides the delete rows, a Delete hides the export rows, and a Move shows both.
        var deleteStepVisible = report.Operation != GalleryTransferOperation.Export;
        DeletedLabelTextBlock.Visibility = ToVisibility(deleteStepVisible);
        DeletedValueTextBlock.Visibility = ToVisibility(deleteStepVisible);
        DeleteFailedLabelTextBlock.Visibility = ToVisibility(deleteStepVisible);
        DeleteFailedValueTextBlock.Visibility = ToVisibility(deleteStepVisible);
        RemainingLabelTextBlock.Visibility = ToVisibility(deleteStepVisible);
        RemainingValueTextBlock.Visibility = ToVisibility(deleteStepVisible);
        OpenExportFolderButton.Visibility = ToVisibility(exportStepVisible);

        WarningsBorder.Visibility = report.Warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        WarningsTextBlock.Text = string.Join(Environment.NewLine + Environment.NewLine, report.Warnings);
        LogTextBox.Text = report.LogText;
        // The check runs once here, so a log file created or removed later does not change the
        // button.
        OpenLogButton.IsEnabled = !string.IsNullOrWhiteSpace(report.LogFilePath) && File.Exists(report.LogFilePath);
    }

    private static string FormatCountAndSize(int count, ulong bytes)
    {
        return LocalizationService.Format("ReportCountAndSize", count, LocalizationService.FormatBytes(bytes));
    }

    private static Visibility ToVisibility(bool isVisible)
    {
        return isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes < 1)
        {
            return LocalizationService.Format("DurationSeconds", duration.TotalSeconds);
        }

        // For 125.4 seconds, TotalMinutes is 2.09 and Seconds is 5, and 400 ms / 100 is 4, giving
        // "2:05.4".
        return $"{(int)duration.TotalMinutes}:{duration.Seconds:00}.{duration.Milliseconds / 100}";
    }

    private void OpenExportFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPath(_report.ExportResult.DestinationDirectory);
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        // The path is checked again because the click reads it after construction, not the earlier
        // file check.
        if (!string.IsNullOrWhiteSpace(_report.LogFilePath))
        {
            OpenPath(_report.LogFilePath);
        }
    }

    /// <summary>
    /// UseShellExecute makes the shell open a folder or file with its default handler. Any failure
    /// is swallowed, so the window stays open.
    /// </summary>
    private static void OpenPath(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
