/*
 * Code-behind for the main window: it builds the view model around the window, makes it the data
 * context, starts it once the window has loaded and disposes it on close. The buttons hand their
 * work straight to the view model. The list grid and the tile list share the view model's cursor,
 * taking arrow keys and Space and leaving other keys to the control. Clicks in either view go
 * through Click, which keeps one range anchor for both views so Shift+click can select a run of
 * items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MediaBridge.Models;
using MediaBridge.Services;
using MediaBridge.ViewModels;

namespace MediaBridge;

public partial class MainWindow
{
    /// <summary>
    /// A tile's width with its margins, as MainWindow.xaml lays it out.
    /// </summary>
    private const double TileOuterWidth = 158;

    private readonly MainViewModel _viewModel;
    /// <summary>
    /// The item of the last plain click, where a Shift+click range starts.
    /// </summary>
    private GalleryMediaItem? _rangeAnchor;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel(this);
        DataContext = _viewModel;
        // Starting waits for Loaded, so it runs after the window's visual tree exists rather than
        // inside the constructor.
        Loaded += async (_, _) => await _viewModel.StartAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.Dispose();
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the drag starts only while it is.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.RunAsync(GalleryTransferOperation.Export);

    private async void MoveButton_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.RunAsync(GalleryTransferOperation.Move);

    private async void DeleteButton_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.RunAsync(GalleryTransferOperation.Delete);

    private void CancelButton_Click(object sender, RoutedEventArgs e) => _viewModel.CancelRun();

    private async void InstallAppleSupportButton_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.InstallAppleSupportAsync();

    private async void NetworkButton_Click(object sender, RoutedEventArgs e) =>
        await _viewModel.CheckNetworkAsync(interactive: true);

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    private void GalleryGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down)
        {
            ShowInList(_viewModel.Cursor.MoveInList(_viewModel.Items, _viewModel.Cursor.Current, e.Key == Key.Down));
        }
        else if (e.Key == Key.Space)
        {
            _viewModel.Cursor.Toggle(_viewModel.Cursor.Current);
        }
        else
        {
            // Other keys return before Handled is set, so the grid keeps its own handling of them.
            return;
        }

        e.Handled = true;
    }

    private void GalleryGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land outside a row, such as on a header or empty space, are left to the
        // grid.
        if (ItemsControl.ContainerFromElement(GalleryGrid, (DependencyObject)e.OriginalSource) is DataGridRow { Item: GalleryMediaItem item })
        {
            // Only a Shift+click range is marked handled, so the grid does not replace that range
            // with its own single selection.
            e.Handled = Click(item);
        }
    }

    private void ShowInList(GalleryMediaItem? item)
    {
        GalleryGrid.SelectedItem = item;
        if (item is not null)
        {
            GalleryGrid.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// E.g. 800 px less a 17 px scroll bar leaves 783, and 783 / 158 truncates to 4 tiles a row.
    /// </summary>
    private void TileList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The scroll bar's width is left free so a full row never wraps.
        _viewModel.TileColumns = (int)((e.NewSize.Width - SystemParameters.VerticalScrollBarWidth) / TileOuterWidth);
    }

    private void TileList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var cursor = _viewModel.Cursor;
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            var item = cursor.MoveInTiles(_viewModel.Items, cursor.Current, _viewModel.TileColumns, e.Key);
            if (item is not null)
            {
                // The list holds rows of tiles, so the item's row is its index divided by the
                // column count, e.g. index 9 with 4 columns is row 2.
                TileList.ScrollIntoView(_viewModel.TileRows[Array.IndexOf(_viewModel.Items, item) / _viewModel.TileColumns]);
            }
        }
        else if (e.Key == Key.Space)
        {
            cursor.Toggle(cursor.Current, tiles: true);
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Tiles are loaded only while they are shown, so only shown tiles ask for thumbnails.
    /// </summary>
    private void Tile_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GalleryMediaItem item })
        {
            _viewModel.RequestThumbnail(item);
        }
    }

    private void Tile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GalleryMediaItem item })
        {
            // Focus moves to the list so the next arrow keys reach TileList_PreviewKeyDown.
            TileList.Focus();
            e.Handled = Click(item);
        }
    }

    /// <summary>
    /// A plain click moves the cursor and anchors a range; a Shift+click selects the range from the
    /// anchor to this item. Returns true when the click was used up.
    /// </summary>
    private bool Click(GalleryMediaItem item)
    {
        // Shift with no anchor yet falls through to a plain click, which sets the anchor.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _rangeAnchor is not null)
        {
            // The anchor is kept, so later Shift+clicks extend from the same item; selections made
            // earlier are not cleared.
            foreach (var selected in SelectionRange.Create(_viewModel.Items, Array.IndexOf(_viewModel.Items, _rangeAnchor), Array.IndexOf(_viewModel.Items, item)))
            {
                selected.IsSelected = true;
            }

            _viewModel.Cursor.SetCurrent(item);
            return true;
        }

        _rangeAnchor = item;
        _viewModel.Cursor.SetCurrent(item);
        return false;
    }
}
