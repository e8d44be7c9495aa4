namespace PostFor.Services;

/// <summary>
/// PowerShell pieces shared by SystemEvidenceService and SystemIncidentDiagnosticService, so the
/// safety centre and the health view count the same Windows events the same way.
/// </summary>
internal static class WindowsEventScripts
{
    public const string GraphicsProviders = "Display|nvlddmkm|amdkmdag|amdwddmg|igfx|Intel.*Graphics";
    public const string StorageProviders = "disk|storahci|stornvme|iaStor|volmgr|Ntfs";

    /// <summary>
    /// CountEvents and LatestEvents return $null (and record the error) when the log cannot be
    /// read; "no events" is a real 0 or an empty list. The list functions return with a leading
    /// comma so an empty list stays a list instead of becoming $null. PendingRestart checks the
    /// same keys as MainWindow.IsRestartPending.
    /// </summary>
    public const string Functions = """
$ErrorActionPreference = 'SilentlyContinue'
$collectionErrors = New-Object System.Collections.ArrayList
function CountEvents([hashtable]$filter, [string]$providerPattern, [string]$label) {
    try {
        return @(Get-WinEvent -FilterHashtable $filter -ErrorAction Stop | Where-Object { !$providerPattern -or $_.ProviderName -match $providerPattern }).Count
    } catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { return 0 }
        [void]$collectionErrors.Add($label + ': ' + $_.Exception.Message)
        return $null
    }
}
function LatestEvents([hashtable]$filter, [string]$providerPattern, [int]$count, [string]$label) {
    try {
        return ,@(Get-WinEvent -FilterHashtable $filter -MaxEvents 400 -ErrorAction Stop | Where-Object { !$providerPattern -or $_.ProviderName -match $providerPattern } | Select-Object -First $count | ForEach-Object {
            $message = [string]$_.Message
            if ($message.Length -gt 200) { $message = $message.Substring(0, 200) }
            [pscustomobject]@{ Time = $_.TimeCreated.ToString('o'); Provider = [string]$_.ProviderName; EventId = [int]$_.Id; Message = $message }
        })
    } catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { return ,@() }
        [void]$collectionErrors.Add($label + ': ' + $_.Exception.Message)
        return $null
    }
}
function DeviceIssues() {
    try {
        return ,@(Get-CimInstance Win32_PnPEntity -ErrorAction Stop | Where-Object { $_.ConfigManagerErrorCode -ne 0 } | ForEach-Object {
            [pscustomobject]@{ Name = [string]$_.Name; Code = [int]$_.ConfigManagerErrorCode }
        })
    } catch {
        [void]$collectionErrors.Add('Dispositivos: ' + $_.Exception.Message)
        return $null
    }
}
function PendingRestart() {
    return (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or
        (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') -or
        [bool](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue)
}
""";
}
