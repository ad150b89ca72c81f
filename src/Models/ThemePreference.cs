/*
 * Lists the two theme choices the title bar toggles between.
 */
namespace MediaBridge.Models;

public enum ThemePreference
{
    Light,
    Dark
}
