/*
 * A general yes/no dialog. The caller supplies the title, message and optional button labels. A
 * warning flag switches the icon to warning brushes and a triangle shape. Yes sets DialogResult to
 * true, while No and Escape set it to false, which closes a dialog shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using TextBlock = System.Windows.Controls.TextBlock;
using Brush = System.Windows.Media.Brush;
using Geometry = System.Windows.Media.Geometry;
using MediaBridge.Localization;

namespace MediaBridge;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow(
        string title,
        string message,
        string? confirmText = null,
        string? cancelText = null,
        bool isWarning = false)
    {
        InitializeComponent();
        Title = title;
        HeaderTextBlock.Text = title;
        MessageTextBlock.Text = message;
        // A null label falls back to the delete-dialog wording. Passing only a title and message
        // gives the localized Yes/No used for deletion.
        YesButton.Content = confirmText ?? LocalizationService.Get("DeleteConfirmationYes");
        NoButton.Content = cancelText ?? LocalizationService.Get("DeleteConfirmationNo");

        if (isWarning)
        {
            // SetResourceReference keeps a dynamic link, so these brushes follow a theme change
            // while the dialog is open.
            ConfirmationIconBackground.SetResourceReference(BackgroundProperty, "WarningSurfaceBrush");
            ConfirmationIcon.SetResourceReference(Path.StrokeProperty, "WarningBrush");
            ConfirmationIcon.Data = Geometry.Parse("M10,1 L20,18 H0 Z M10,6 V11 M10,14 V14.5");
        }

        ContentRendered += OnContentRendered;
    }

    /// <summary>
    /// Once the dialog is shown, keyboard focus starts on the safe No button.
    /// </summary>
    private void OnContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the focus move a one-time step rather than one that repeats on
        // later renders.
        ContentRendered -= OnContentRendered;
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
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape counts as No. Handling it in the preview phase keeps the key from reaching the
        // focused control.
        DialogResult = false;
        e.Handled = true;
    }
}
