using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace MediaBridge.Controls;

/// <summary>
/// Fills the cells above and below a DataGrid's vertical scroll bar with the scroll track brush,
/// so the scroll bar column reads as one continuous strip.
/// </summary>
public static class DataGridScrollChrome
{
    /// <summary>
    /// Set to true on a DataGrid; other element types are ignored.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(DataGridScrollChrome),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Remembers the two borders added so they can be found and removed later.
    /// </summary>
    private static readonly DependencyProperty CornersProperty =
        DependencyProperty.RegisterAttached(
            "Corners",
            typeof(Border[]),
            typeof(DataGridScrollChrome),
            new PropertyMetadata(null));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnEnabledChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        if (element is not DataGrid grid)
            return;

        // Unhooking first keeps repeated true settings from adding the handler twice and replaces
        // old corners.
        grid.Loaded -= OnLoaded;
        RemoveCorners(grid);
        if ((bool)args.NewValue)
        {
            grid.Loaded += OnLoaded;
            // The property may be set after the grid has already loaded; apply right away then
            // instead of waiting for a Loaded event that will not come.
            if (grid.IsLoaded)
                Apply(grid);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs args) => Apply((DataGrid)sender);

    internal static void Apply(DataGrid grid)
    {
        if (!GetIsEnabled(grid))
            return;

        // Templates are applied now so named parts exist even before first layout.
        grid.ApplyTemplate();
        var scrollViewer = grid.Template?.FindName("DG_ScrollViewer", grid) as ScrollViewer;
        if (scrollViewer is null)
            return;

        scrollViewer.ApplyTemplate();
        var vertical = scrollViewer.Template?.FindName("PART_VerticalScrollBar", scrollViewer)
                       as ScrollBar;
        // Only the layout with the scroll bar in the middle of three rows is handled; anything
        // else is left untouched.
        if (vertical is null ||
            VisualTreeHelper.GetParent(vertical) is not Grid layout ||
            Grid.GetRow(vertical) != 1 ||
            layout.RowDefinitions.Count != 3 ||
            layout.ColumnDefinitions.Count <= Grid.GetColumn(vertical))
        {
            return;
        }

        // Loaded fires again when the grid returns to the visual tree, and the template may have
        // been rebuilt meanwhile. Keep the existing corners only while they still sit in the
        // current layout; otherwise reinstall both.
        Border[]? existing = grid.GetValue(CornersProperty) as Border[];
        if (existing is not null && existing.All(corner =>
            ReferenceEquals(VisualTreeHelper.GetParent(corner), layout)))
        {
            return;
        }

        RemoveCorners(grid);
        Border[] corners =
        {
            CreateCorner(0),
            CreateCorner(2)
        };
        grid.SetValue(CornersProperty, corners);

        // Fills a cell in the scroll bar's column; it ignores input and focus and follows the
        // scroll bar's visibility, so it hides with it.
        Border CreateCorner(int row)
        {
            var corner = new Border
            {
                IsHitTestVisible = false,
                Focusable = false
            };
            // A resource reference lets theme changes to ScrollTrackBrush update the corners.
            corner.SetResourceReference(Border.BackgroundProperty, "ScrollTrackBrush");
            corner.SetBinding(
                Border.VisibilityProperty,
                new Binding(nameof(Visibility)) { Source = vertical });
            Grid.SetColumn(corner, Grid.GetColumn(vertical));
            Grid.SetRow(corner, row);
            layout.Children.Add(corner);
            return corner;
        }
    }

    /// <summary>
    /// Corners are removed only from the panel that holds them now, then forgotten.
    /// </summary>
    private static void RemoveCorners(DataGrid grid)
    {
        if (grid.GetValue(CornersProperty) is not Border[] corners)
            return;
        foreach (Border corner in corners)
            if (VisualTreeHelper.GetParent(corner) is Panel parent)
                parent.Children.Remove(corner);
        grid.ClearValue(CornersProperty);
    }
}
