/*
 * Custom window title bar: its buttons minimize, maximize or restore, and close the hosting
 * Window, and a toggle switches the app theme between light and dark. On Loaded it finds its
 * window and subscribes to StateChanged and ThemeService.Changed. Unloaded removes both
 * subscriptions, which matters because a static event would otherwise keep the control alive. The
 * two Update methods keep glyphs, tooltips and accessible names in step with window state and
 * theme.
 */
using System.Windows;
using System.Windows.Controls;
using MediaBridge.Models;
using MediaBridge.Services;

namespace MediaBridge.Controls;

public partial class WindowTitleBar : UserControl
{
    private Window _window;

    public WindowTitleBar()
    {
        InitializeComponent();
        UpdateThemeButton();
    }

    private void Control_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for one control, so old subscriptions are dropped first
        // to avoid handling each event twice.
        DetachEvents();
        _window = Window.GetWindow(this);
        if (_window != null)
            _window.StateChanged += Window_StateChanged;
        ThemeService.Changed += Theme_Changed;
        UpdateThemeButton();
        UpdateMaximizeButton();
    }
    private void Control_Unloaded(object sender, RoutedEventArgs e) => DetachEvents();
    private void DetachEvents()
    {
        ThemeService.Changed -= Theme_Changed;
        if (_window != null) { _window.StateChanged -= Window_StateChanged; _window = null; }
    }
    /// <summary>
    /// Does not refresh the button itself; the button changes only when Theme_Changed or Loaded
    /// calls UpdateThemeButton.
    /// </summary>
    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e) =>
        ThemeService.ApplyAndSave(ThemeService.Current == ThemePreference.Dark ? ThemePreference.Light : ThemePreference.Dark);

    private void Theme_Changed(object sender, System.EventArgs e) => UpdateThemeButton();

    private void UpdateThemeButton()
    {
        bool dark = ThemeService.Current == ThemePreference.Dark;
        // In dark mode the sun is shown, so the icon names the theme a click switches to.
        ThemeSunIcon.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
        ThemeMoonIcon.Visibility = dark ? Visibility.Collapsed : Visibility.Visible;
        string key = dark ? "ThemeSwitchToLight" : "ThemeSwitchToDark";
        ThemeToggleButton.SetResourceReference(ToolTipProperty, key);
        ThemeToggleButton.SetResourceReference(System.Windows.Automation.AutomationProperties.NameProperty, key);
    }

    private void Window_StateChanged(object sender, System.EventArgs e) => UpdateMaximizeButton();
    private void UpdateMaximizeButton()
    {
        // With no window yet, the lifted comparison yields false, so the maximize glyph and text
        // are shown.
        bool maximized = _window?.WindowState == WindowState.Maximized;
        MaximizeButton.Content = maximized ? "❐" : "□";
        string key = maximized ? "WindowRestore" : "WindowMaximize";
        MaximizeButton.SetResourceReference(ToolTipProperty, key);
        MaximizeButton.SetResourceReference(System.Windows.Automation.AutomationProperties.NameProperty, key);
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window != null) _window.WindowState = WindowState.Minimized;
    }
    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window == null) return;
        _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    private void CloseButton_Click(object sender, RoutedEventArgs e) => _window?.Close();
}
