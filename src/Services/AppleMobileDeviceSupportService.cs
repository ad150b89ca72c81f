/*
 * Reports whether a Windows support package is installed, finds the newest bundled MSI installer
 * for it and runs a PowerShell script to check or install that installer. GetStatus combines the
 * uninstall entries in the registry and a service registration check with the version read from
 * each bundled MSI through msi.dll. InstallAsync first runs the script unelevated in Check mode,
 * then runs it elevated in Install mode only if the check succeeds. No instance state is kept, so
 * every call scans the disk and the registry again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using MediaBridge.Localization;
using Microsoft.Win32;

namespace MediaBridge.Services;

public sealed record AppleUsbBindingStatus(
    bool CheckSucceeded,
    bool IsAppleUsbConnected,
    bool IsDriverBound,
    string DriverName)
{
    /// <summary>
    /// Every flag is false and the driver name is empty; the static get-only property returns the
    /// same instance on each access.
    /// </summary>
    public static AppleUsbBindingStatus Unknown { get; } = new(false, false, false, string.Empty);
}

public sealed record AppleDriverInstallResult(
    bool Success,
    bool Canceled,
    int ExitCode,
    string Message);

public sealed class AppleMobileDeviceSupportService
{
    /// <summary>
    /// Compared case-insensitively with both the MSI ProductName property and the registry
    /// DisplayName value.
    /// </summary>
    private const string AppleSupportDisplayName = "Apple Mobile Device Support";
    private const uint ErrorSuccess = 0;
    /// <summary>
    /// MsiRecordGetString returns this when the buffer is too small; it then sets the length
    /// argument to the needed character count, not counting the terminator.
    /// </summary>
    private const uint ErrorMoreData = 234;

    /// <summary>
    /// Every handle opened through these imports must be released with MsiCloseHandle, which
    /// ReadMsiProperty does in nested finally blocks; a persist argument of zero opens the database
    /// read-only.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, nint persist, out nint databaseHandle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(nint databaseHandle, string query, out nint viewHandle);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(nint viewHandle, nint recordHandle);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(nint viewHandle, out nint recordHandle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(
        nint recordHandle,
        uint field,
        StringBuilder valueBuffer,
        ref uint valueBufferLength);

    [DllImport("msi.dll")]
    private static extern nint MsiCreateRecord(uint fieldCount);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(nint recordHandle, uint field, string value);

    [DllImport("msi.dll")]
    private static extern uint MsiViewClose(nint viewHandle);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(nint handle);

    public AppleMobileDeviceSupportStatus GetStatus()
    {
        var installedVersion = FindInstalledVersion();
        var installer = FindNewestBundledInstaller();
        // The unknown-version placeholder is non-blank, so it counts as installed, but it fails to
        // parse below and so never offers an upgrade.
        var installed = !string.IsNullOrWhiteSpace(installedVersion) && IsAppleServiceRegistered();
        var upgradeAvailable = installed
            && TryParseVersion(installedVersion, out var installedVersionValue)
            && installer is not null
            && installer.Version > installedVersionValue;

        return new AppleMobileDeviceSupportStatus(
            installed,
            installedVersion ?? string.Empty,
            installer is not null,
            installer?.VersionText ?? string.Empty,
            installer?.FileName ?? string.Empty,
            upgradeAvailable);
    }

    /// <summary>
    /// Only the unelevated Check mode runs here; a missing installer returns code 20 without
    /// starting PowerShell.
    /// </summary>
    public Task<AppleInstallerResult> CheckInstallerAsync()
    {
        var installer = FindNewestBundledInstaller();
        return installer is null
            ? Task.FromResult(new AppleInstallerResult(false, false, 20, LocalizationService.Get("AppleInstallerMissing")))
            : RunInstallerScriptAsync("Check", false, installer.Path);
    }

    public async Task<AppleInstallerResult> InstallAsync()
    {
        var installer = FindNewestBundledInstaller();
        if (installer is null)
        {
            return new AppleInstallerResult(false, false, 20, LocalizationService.Get("AppleInstallerMissing"));
        }

        // The elevated install runs only when the check exits with 0; otherwise the check's result
        // is returned unchanged.
        var check = await RunInstallerScriptAsync("Check", false, installer.Path);
        return check.Success
            ? await RunInstallerScriptAsync("Install", true, installer.Path)
            : check;
    }

    /// <summary>
    /// Returns code 20 if the script is missing and -1 if the process does not start; otherwise
    /// success depends only on the script's exit code.
    /// </summary>
    private static async Task<AppleInstallerResult> RunInstallerScriptAsync(string mode, bool elevated, string installerPath)
    {
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "Components", "Install-AppleMobileDeviceSupport.ps1");
        if (!File.Exists(scriptPath))
        {
            return new AppleInstallerResult(false, false, 20, LocalizationService.Get("AppleInstallScriptMissing"));
        }

        // A runas verb needs shell execute, and stream redirection needs it off, so the redirect
        // and window flags are the inverse of elevated; elevated runs capture no output.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : string.Empty,
            RedirectStandardOutput = !elevated,
            RedirectStandardError = !elevated,
            CreateNoWindow = !elevated,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // ArgumentList quotes each entry separately, so script and installer paths with spaces
        // arrive as single arguments.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(scriptPath);
        startInfo.ArgumentList.Add("-Mode");
        startInfo.ArgumentList.Add(mode);
        startInfo.ArgumentList.Add("-InstallerPath");
        startInfo.ArgumentList.Add(installerPath);

        try
        {
            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                return new AppleInstallerResult(false, false, -1, LocalizationService.Get("AppleInstallerStartFailed"));
            }

            // Both streams are read while the process runs, so a full pipe buffer cannot stall the
            // child before it exits.
            var outputTask = elevated ? Task.FromResult(string.Empty) : process.StandardOutput.ReadToEndAsync();
            var errorTask = elevated ? Task.FromResult(string.Empty) : process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await outputTask;
            var error = (await errorTask).Trim();

            return process.ExitCode == 0
                ? new AppleInstallerResult(true, false, 0, LocalizationService.Get("AppleSupportInstalled"))
                : new AppleInstallerResult(false, false, process.ExitCode, GetFailureMessage(process.ExitCode, error));
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return new AppleInstallerResult(false, true, 1223, LocalizationService.Get("AppleInstallCanceled"));
        }
    }

    private sealed record BundledAppleInstaller(string Path, string FileName, string VersionText, Version Version);

    private static BundledAppleInstaller? FindNewestBundledInstaller()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Components", "AFC");
        if (!Directory.Exists(directory))
        {
            return null;
        }

        var installers = new List<BundledAppleInstaller>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.msi", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Each property read opens and closes the database separately, so there are three
                // opens per file.
                var productName = ReadMsiProperty(path, "ProductName");
                var manufacturer = ReadMsiProperty(path, "Manufacturer");
                var versionText = ReadMsiProperty(path, "ProductVersion");
                if (!AppleSupportDisplayName.Equals(productName, StringComparison.OrdinalIgnoreCase)
                    || !manufacturer.StartsWith("Apple", StringComparison.OrdinalIgnoreCase)
                    || !TryParseVersion(versionText, out var version))
                {
                    continue;
                }

                installers.Add(new BundledAppleInstaller(path, Path.GetFileName(path), versionText, version));
            }
            catch
            {
                // Skip installer files that cannot be read.
            }
        }

        return installers
            .OrderByDescending(installer => installer.Version)
            .ThenByDescending(installer => File.GetLastWriteTimeUtc(installer.Path))
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs a parameterized query on the Property table and releases the record, the view and the
    /// database in reverse order. Every failure throws InvalidDataException, which the caller's
    /// catch turns into a skipped file.
    /// </summary>
    private static string ReadMsiProperty(string installerPath, string propertyName)
    {
        var openResult = MsiOpenDatabase(installerPath, IntPtr.Zero, out var databaseHandle);
        if (openResult != ErrorSuccess)
        {
            throw new InvalidDataException(LocalizationService.Format("MsiOpenFailed", openResult));
        }

        try
        {
            var query = "SELECT `Value` FROM `Property` WHERE `Property`=?";
            var viewResult = MsiDatabaseOpenView(databaseHandle, query, out var viewHandle);
            if (viewResult != ErrorSuccess)
            {
                throw new InvalidDataException(LocalizationService.Format("MsiReadFailed", viewResult));
            }

            try
            {
                // The parameter record is closed in the finally block whether or not the execute
                // call succeeded.
                var parameterHandle = MsiCreateRecord(1);
                uint executeResult;
                try
                {
                    MsiRecordSetString(parameterHandle, 1, propertyName);
                    executeResult = MsiViewExecute(viewHandle, parameterHandle);
                }
                finally
                {
                    MsiCloseHandle(parameterHandle);
                }

                if (executeResult != ErrorSuccess)
                {
                    throw new InvalidDataException(LocalizationService.Format("MsiQueryFailed", executeResult));
                }

                // Any non-success result, including no matching row, is reported as a missing
                // property.
                var fetchResult = MsiViewFetch(viewHandle, out var recordHandle);
                if (fetchResult != ErrorSuccess)
                {
                    throw new InvalidDataException(LocalizationService.Format("MsiPropertyMissing", propertyName));
                }

                try
                {
                    // The length is the buffer size in characters on input. After ErrorMoreData it
                    // holds the value's length without the terminator, so one is added: a
                    // 300-character value gets a 301-character buffer on the second call.
                    var length = 256u;
                    var builder = new StringBuilder((int)length);
                    var stringResult = MsiRecordGetString(recordHandle, 1, builder, ref length);
                    if (stringResult == ErrorMoreData)
                    {
                        length += 1;
                        builder = new StringBuilder((int)length);
                        stringResult = MsiRecordGetString(recordHandle, 1, builder, ref length);
                    }

                    if (stringResult != ErrorSuccess)
                    {
                        throw new InvalidDataException(LocalizationService.Format("MsiPropertyReadFailed", propertyName, stringResult));
                    }

                    return builder.ToString().Trim();
                }
                finally
                {
                    MsiCloseHandle(recordHandle);
                }
            }
            finally
            {
                // The view is closed before its handle is released.
                MsiViewClose(viewHandle);
                MsiCloseHandle(viewHandle);
            }
        }
        finally
        {
            MsiCloseHandle(databaseHandle);
        }
    }

    /// <summary>
    /// Searches both the 64-bit and 32-bit uninstall views, because the entry may be in either.
    /// Returns the original text of the highest parsable version; failing that, the first
    /// unparsable text or a localized placeholder if the text is blank; failing that, null. A view
    /// that denies access is skipped.
    /// </summary>
    private static string? FindInstalledVersion()
    {
        var versions = new List<(string Text, Version Value)>();
        string? unknownVersion = null;

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstallRoot = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstallRoot is null)
                {
                    continue;
                }

                foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
                {
                    using var key = uninstallRoot.OpenSubKey(subKeyName);
                    var displayName = key?.GetValue("DisplayName") as string;
                    if (!AppleSupportDisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Trimmed so that a value such as "1.2.3 " still parses and the returned text
                    // has no padding.
                    var version = (key?.GetValue("DisplayVersion") as string)?.Trim();
                    if (TryParseVersion(version, out var parsed))
                    {
                        // The null-forgiving operator holds because TryParse succeeded, so the
                        // version is non-null.
                        versions.Add((version!, parsed));
                    }
                    else
                    {
                        unknownVersion ??= string.IsNullOrWhiteSpace(version)
                            ? LocalizationService.Get("InstalledUnknownVersion")
                            : version;
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return versions
            .OrderByDescending(item => item.Value)
            .Select(item => item.Text)
            .FirstOrDefault() ?? unknownVersion;
    }

    /// <summary>
    /// Version.TryParse needs two to four numeric parts, so "15" on its own fails, and null returns
    /// false.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        return Version.TryParse(value?.Trim(), out version!);
    }

    /// <summary>
    /// Counts as registered only if the service key exists with a non-blank ImagePath; registry
    /// permission errors count as not registered.
    /// </summary>
    private static bool IsAppleServiceRegistered()
    {
        try
        {
            using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service");
            return service is not null && !string.IsNullOrWhiteSpace(service.GetValue("ImagePath") as string);
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exit codes 20 and 23 get specific messages; every other code maps to the generic failure
    /// message, whether or not stderr had text.
    /// </summary>
    private static string GetFailureMessage(int exitCode, string error)
    {
        return exitCode switch
        {
            20 => LocalizationService.Get("AppleInstallerFileMissing"),
            23 => LocalizationService.Get("AppleInstallerWrongProduct"),
            40 => LocalizationService.Get("AppleInstallerFailed"),
            _ when !string.IsNullOrWhiteSpace(error) => LocalizationService.Get("AppleInstallerFailed"),
            _ => LocalizationService.Get("AppleInstallerFailed")
        };
    }
}
