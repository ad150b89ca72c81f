using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MediaBridge.Models;

namespace MediaBridge.Services;

/// <summary>
/// Holds the light or dark theme: swaps the theme brushes in the application resources, paints
/// window title bars to match and keeps the choice beside the language preference.
/// </summary>
public static class ThemeService
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MediaBridge",
        "theme.txt");

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static ThemePreference Current { get; private set; } = ThemePreference.Light;

    /// <summary>
    /// Raised after a theme chosen by ApplyAndSave has been applied and saved.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// The saved preference wins; without one the theme is Light.
    /// </summary>
    public static void Initialize() => Apply(ReadSavedTheme() ?? ThemePreference.Light);

    public static void ApplyAndSave(ThemePreference preference)
    {
        Apply(preference);
        SaveTheme(preference);
        // Windows already open keep their brushes through resource references; only their title
        // bars need painting again.
        foreach (Window window in Application.Current.Windows)
            ApplyWindowChrome(window);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Binds the window's background and foreground to the theme brushes and sets its title bar
    /// dark or light. A window without a handle yet gets only the brushes.
    /// </summary>
    public static void ApplyWindowChrome(Window window)
    {
        window.SetResourceReference(Window.BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(Window.ForegroundProperty, "WindowForegroundBrush");
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return;
        int useDarkMode = Current == ThemePreference.Dark ? 1 : 0;
        // A failure (older Windows without the attribute) leaves the system title bar as it is.
        DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));
    }

    /// <summary>
    /// The theme dictionary is swapped in place, as LocalizationService swaps its strings, so it
    /// keeps its position among the merged dictionaries.
    /// </summary>
    private static void Apply(ThemePreference preference)
    {
        var dictionary = new ResourceDictionary
        {
            Source = new Uri("/MediaBridge;component/Themes/" + preference + ".xaml", UriKind.Relative)
        };
        Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
        int existingThemeIndex = -1;
        for (int i = 0; i < merged.Count; ++i)
        {
            string? source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Themes/", StringComparison.OrdinalIgnoreCase))
            {
                existingThemeIndex = i;
                break;
            }
        }
        if (existingThemeIndex >= 0)
        {
            merged.RemoveAt(existingThemeIndex);
            merged.Insert(existingThemeIndex, dictionary);
        }
        else
        {
            merged.Add(dictionary);
        }
        Current = preference;
    }

    /// <summary>
    /// Unreadable or unknown contents count as no preference.
    /// </summary>
    private static ThemePreference? ReadSavedTheme()
    {
        try
        {
            if (!File.Exists(PreferencePath))
                return null;
            string value = File.ReadAllText(PreferencePath).Trim();
            return Enum.TryParse(value, true, out ThemePreference preference) && Enum.IsDefined(preference)
                ? preference
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Failure to save is ignored; the theme stays applied for this session.
    /// </summary>
    private static void SaveTheme(ThemePreference preference)
    {
        try
        {
            string? directory = Path.GetDirectoryName(PreferencePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(PreferencePath, preference.ToString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
