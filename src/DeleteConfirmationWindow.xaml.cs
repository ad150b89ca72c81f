/*
 * Asks before deleting the selected files. It shows the count and total size, a no-copies note, an
 * iCloud warning and, only when containsPng is true, a PNG warning, with all text localized. Yes
 * returns true, while No or Escape return false. Dragging and starting focus on No match the
 * generic confirmation dialog.
 */
using System.Windows;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using Brush = System.Windows.Media.Brush;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MediaBridge.Localization;
using MediaBridge.Services;

namespace MediaBridge;

public partial class DeleteConfirmationWindow : Window
{
    public DeleteConfirmationWindow(int fileCount, ulong totalBytes, bool containsPng)
    {
        InitializeComponent();
        Title = LocalizationService.Get("DeleteOnlyConfirmTitle");
        // The header reuses Title, so the caption and the visible header always show the same
        // text.
        HeaderTextBlock.Text = Title;
        SummaryTextBlock.Text = LocalizationService.Format(
            "SelectedSummary",
            fileCount,
            LocalizationService.FormatBytes(totalBytes));
        OperationNoteTextBlock.Text = LocalizationService.Get("DeleteConfirmationNoCopies");
        ICloudWarningTextBlock.Text = LocalizationService.Get("ICloudDeleteWarning");
        // Collapsed rather than Hidden, so the warning takes no layout space when no PNG is
        // selected.
        PngWarningBorder.Visibility = containsPng ? Visibility.Visible : Visibility.Collapsed;
        PngWarningTextBlock.Text = LocalizationService.Get("DeleteConfirmationPngWarning");
        QuestionTextBlock.Text = LocalizationService.Get("DeleteConfirmationDirectQuestion");
        YesButton.Content = LocalizationService.Get("DeleteConfirmationYes");
        NoButton.Content = LocalizationService.Get("DeleteConfirmationNo");
        ContentRendered += OnContentRendered;
    }

    /// <summary>
    /// Once the dialog is shown, keyboard focus starts on the safe No button.
    /// </summary>
    private void OnContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRendered;
        // Unsubscribing keeps this focus move to the first render only.
        NoButton.Focus();
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove throws unless the left button is pressed, so the state is checked first.
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is treated like No. Handling it here stops the key from also reaching the focused
        // button.
        DialogResult = false;
        e.Handled = true;
    }
}
