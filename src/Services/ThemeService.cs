// SCAFFOLD: replaced by the real implementation.
using System.Windows;
using MediaBridge.Models;
namespace MediaBridge.Services;
public static class ThemeService
{
    public static ThemePreference Current { get; private set; }
    public static event EventHandler? Changed;
    public static void Initialize() => throw new NotImplementedException();
    public static void ApplyAndSave(ThemePreference preference) => throw new NotImplementedException();
    public static void ApplyWindowChrome(Window window) => throw new NotImplementedException();
}
