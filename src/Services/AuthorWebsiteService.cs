/*
 * Opens one constant web address through the shell's default handler. Any exception from launching
 * is caught and ignored, so callers never see a failure.
 */
using System.Diagnostics;

namespace MediaBridge.Services;

/// <summary>Открывает только фиксированный адрес автора, без формируемых значений.</summary>
internal static class AuthorWebsiteService
{
    internal const string Url = "https://author-site.example/index.php?newsid=7609";
    internal static void Open()
    {
        try { Process.Start(new ProcessStartInfo { FileName = Url, UseShellExecute = true }); }
        catch (Exception) { }
    }
}
