# Finds Apple's USB Ethernet (ncm) adapter of a connected iPhone or iPad and checks, enables or
# disables it; no other adapter is touched. Takes no path or command from its caller.
# Check prints APPLE_ETHERNET=<signature> and exits 0 when the adapter is present but disabled, 10
# when it is turned on (up, or enabled with no link yet), 21 when there is none. Enable and Disable
# exit 0 on success.
param(
    [Parameter(Mandatory)][ValidateSet('Check', 'Enable', 'Disable')][string]$Mode
)

Set-StrictMode -Version Latest
$ErrorActionPreference = 'Stop'

# Apple's vendor id 05AC with an iOS device product id (12xx), or the name Apple's driver gives
# the adapter. An adapter left behind by an unplugged device is not present and is ignored.
$adapters = @(Get-NetAdapter -IncludeHidden | Where-Object {
    $_.Status -ne 'Not Present' -and (
        $_.InterfaceDescription -like 'Apple Mobile Device Ethernet*' -or
        $_.PnPDeviceID -like 'USB\VID_05AC&PID_12*')
})
if ($adapters.Count -eq 0) { exit 21 }

if ($Mode -eq 'Check') {
    # The interface GUIDs name the adapters, so another device's adapter gives another signature.
    $signature = @($adapters | ForEach-Object { [string]$_.InterfaceGuid } | Sort-Object) -join ','
    Write-Output "APPLE_ETHERNET=$signature"
    if (@($adapters | Where-Object { $_.Status -ne 'Disabled' }).Count -gt 0) { exit 10 }
    exit 0
}

if ($Mode -eq 'Enable') {
    $adapters | Enable-NetAdapter -Confirm:$false
}
else {
    $adapters | Disable-NetAdapter -Confirm:$false
}
exit 0
