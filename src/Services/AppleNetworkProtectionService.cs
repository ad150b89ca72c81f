/*
 * Runs a fixed PowerShell script from the app's Components folder to check, enable or disable the
 * Apple ncm adapter. CheckAsync starts the script unelevated, redirects its output and gives it
 * ten seconds. It then turns the exit code into an AppleNetworkProtectionStatus and reads the
 * connection signature from stdout. Enable and disable start the same script elevated through the
 * shell and report success only on exit code 0.
 */
using System.Diagnostics;
using System.IO;
using MediaBridge.Localization;

namespace MediaBridge.Services;

/// <summary>
/// Управляет Apple ncm через ограниченный PowerShell-скрипт.
/// Скрипт имеет white-list команд Check/Enable/Disable и не принимает путь или CommandLine от UI.
/// </summary>
public sealed class AppleNetworkProtectionService
{
    /// <summary>
    /// These are the exit codes the script returns in Check mode. Code 0 means the adapter is
    /// present but inactive, and any code not listed here counts as a failed check.
    /// </summary>
    private const int EnabledAdapterExitCode = 10;
    private const int MissingAdapterExitCode = 21;

    public async Task<AppleNetworkProtectionStatus> CheckAsync()
    {
        string scriptPath = GetScriptPath();
        if (!File.Exists(scriptPath))
            return new(false, false, false, LocalizationService.Get("NetworkScriptMissing"));

        ProcessStartInfo psi = CreateStartInfo(scriptPath, "Check", false);
        using Process process = new() { StartInfo = psi };
        // If Start returns false, the result is a failed check rather than an exception.
        if (!process.Start())
            return new(false, false, false, LocalizationService.Get("NetworkCheckFailed"));

        // Вывод читается до ожидания завершения, чтобы процесс не блокировался на заполненном буфере.
        Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
        Task<string> errorTask = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // This check comes first because the process may exit just as the timeout fires. The
            // whole tree is killed so that no child process outlives the check.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);

            // Нормальный Dispose ждёт конец редиректов; завершаем процесс и его child pipe до возврата.
            await Task.WhenAll(outputTask, errorTask);
            return new(false, false, false, LocalizationService.Get("NetworkCheckFailed"));
        }
        string output = (await outputTask).Trim();
        // Takes the first stdout line that starts with APPLE_ETHERNET= and keeps the text after
        // it. A line APPLE_ETHERNET=abc gives the signature abc, and no such line gives an empty
        // string.
        string signature = output
            .Split('\n')
            .Select(static line => line.Trim())
            .FirstOrDefault(static line => line.StartsWith("APPLE_ETHERNET=", StringComparison.Ordinal))
            ?["APPLE_ETHERNET=".Length..]
            ?? string.Empty;
        string diagnostics = (await errorTask).Trim();
        // Only codes 0 and 10 carry the signature. Code 21 is a successful check with no adapter
        // and an empty signature, so AppleNetworkPromptPolicy.Observe treats it as a new
        // connection whenever the previous signature was not empty.
        return process.ExitCode switch
        {
            0 => new(true, true, false, LocalizationService.Get("NetworkAdapterInactive"), signature),
            EnabledAdapterExitCode => new(true, true, true, LocalizationService.Get("NetworkAdapterEnabled"), signature),
            MissingAdapterExitCode => new(true, false, false, LocalizationService.Get("NetworkAdapterUnavailable")),
            _ => new(false, false, false, LocalizationService.Get("NetworkCheckFailed"))
        };
    }

    /// <summary>Отключает найденный Apple ncm через скрипт с повышением прав.</summary>
    public async Task<bool> DisableAppleEthernetAsync() => await SetAppleEthernetEnabledAsync(false);

    /// <summary>Включает только найденный Apple ncm и не затрагивает физические адаптеры ПК.</summary>
    public async Task<bool> EnableAppleEthernetAsync() => await SetAppleEthernetEnabledAsync(true);

    private async Task<bool> SetAppleEthernetEnabledAsync(bool enabled)
    {
        string scriptPath = GetScriptPath();
        if (!File.Exists(scriptPath))
            throw new FileNotFoundException(LocalizationService.Get("NetworkScriptMissing"), scriptPath);

        // Elevation needs UseShellExecute with the runas verb, and that rules out redirection.
        // This path therefore reads no output and relies on the exit code alone.
        ProcessStartInfo psi = CreateStartInfo(scriptPath, enabled ? "Enable" : "Disable", true);
        try
        {
            using Process process = new() { StartInfo = psi };
            if (!process.Start())
                return false;
            // Unlike CheckAsync, this wait has no timeout and lasts as long as the elevated script
            // runs.
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // A Win32Exception from Start with native code 1223 gives false; any other
            // Win32Exception reaches the caller.
            return false;
        }
    }

    // Отдельный процесс PowerShell с фиксированным набором аргументов.
    private static ProcessStartInfo CreateStartInfo(string scriptPath, string mode, bool elevated)
        => new()
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : string.Empty,
            RedirectStandardOutput = !elevated,
            RedirectStandardError = !elevated,
            CreateNoWindow = !elevated,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", scriptPath, "-Mode", mode }
        };

    /// <summary>
    /// The path is resolved against AppContext.BaseDirectory, so the script must sit in a
    /// Components folder beside the app. A missing file fails the check, and it makes enable and
    /// disable throw FileNotFoundException.
    /// </summary>
    private static string GetScriptPath()
        => Path.Combine(AppContext.BaseDirectory, "Components", "Protect-AppleNetwork.ps1");
}
