# Checks that an MSI is Apple Mobile Device Support and, in Install mode, installs it quietly.
# Exit codes read by AppleMobileDeviceSupportService: 0 success, 20 installer file missing,
# 23 not the Apple Mobile Device Support product, 40 install failed.
param(
    [Parameter(Mandatory)][ValidateSet('Check', 'Install')][string]$Mode,
    [Parameter(Mandatory)][string]$InstallerPath
)

Set-StrictMode -Version Latest
$ErrorActionPreference = 'Stop'

if (-not (Test-Path -LiteralPath $InstallerPath -PathType Leaf)) { exit 20 }

# The product is checked in both modes, so the elevated run installs only the file it verified.
# A file that is not a readable MSI counts as the wrong product.
$installer = $database = $view = $record = $null
try {
    $installer = New-Object -ComObject WindowsInstaller.Installer
    $database = $installer.GetType().InvokeMember('OpenDatabase', 'InvokeMethod', $null, $installer, @($InstallerPath, 0))
    $view = $database.GetType().InvokeMember('OpenView', 'InvokeMethod', $null, $database,
        @('SELECT `Value` FROM `Property` WHERE `Property` = ''ProductName'''))
    $view.GetType().InvokeMember('Execute', 'InvokeMethod', $null, $view, $null) | Out-Null
    $record = $view.GetType().InvokeMember('Fetch', 'InvokeMethod', $null, $view, $null)
    $productName = if ($null -eq $record) { '' } else { $record.GetType().InvokeMember('StringData', 'GetProperty', $null, $record, @(1)) }
    $view.GetType().InvokeMember('Close', 'InvokeMethod', $null, $view, $null) | Out-Null
}
catch { exit 23 }
finally {
    # The database is released before msiexec opens the same file.
    foreach ($comObject in @($record, $view, $database, $installer)) {
        if ($null -ne $comObject) { [void][Runtime.InteropServices.Marshal]::ReleaseComObject($comObject) }
    }
}

if (([string]$productName).Trim() -ne 'Apple Mobile Device Support') { exit 23 }
if ($Mode -eq 'Check') { exit 0 }

# 3010 means the install succeeded and a restart is needed; /norestart leaves that to the user.
$process = Start-Process -FilePath "$env:SystemRoot\System32\msiexec.exe" -ArgumentList @('/i', "`"$InstallerPath`"", '/qn', '/norestart') -Wait -PassThru
if ($process.ExitCode -notin 0, 3010) { exit 40 }
exit 0
