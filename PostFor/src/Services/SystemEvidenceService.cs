/*
 * Captures a record of Windows state around a requested change, so a state taken before it can be
 * compared with one taken after. CaptureBeforeAsync can save a driver snapshot through the
 * injected DriverRecoveryService and request a restore point, and it adds each failure as text to
 * the snapshot's Errors. It then records a baseline. CaptureAfterAsync records the baseline alone.
 * Baselines and restore-point checks come from PowerShell scripts, and the JSON object extracted
 * from their output is parsed. ReadRestoreStatusAsync and ListDriverSnapshots report on restore
 * points and snapshot files that already exist.
 */
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Captures what Windows looked like before and after a change: driver snapshot, restore point and
/// a baseline of device errors, display recoveries, unexpected shutdowns and pending restart. Every
/// step fails on its own into Errors; nothing here throws for an expected Windows failure.
/// </summary>
public sealed class SystemEvidenceService
{
    /// <summary>
    /// Supplies the driver snapshot capture and the folder that ListDriverSnapshots lists.
    /// </summary>
    private readonly DriverRecoveryService _driverRecovery;

    public SystemEvidenceService(DriverRecoveryService driverRecovery)
    {
        _driverRecovery = driverRecovery;
    }

    public async Task<SystemEvidenceSnapshot> CaptureBeforeAsync(SafeChangeRequest request)
    {
        var snapshot = new SystemEvidenceSnapshot();
        // Each optional step has its own try, so a failed driver copy still lets the restore point
        // and the baseline run.
        if (request.CaptureDriverSnapshot)
        {
            try
            {
                snapshot.DriverSnapshotPath = await _driverRecovery.CaptureSnapshotAsync();
            }
            catch (Exception ex)
            {
                snapshot.Errors.Add("Copia de drivers: " + ex.Message);
            }
        }
        if (request.RequestRestorePoint)
        {
            try
            {
                // The restore script checks the newest restore point against this exact
                // description, so "created" depends on the text matching.
                var (created, detail) = await CreateRestorePointAsync("PostFor: " + request.Action);
                // A false result carries the script's detail, such as Windows' warning when it
                // skipped the restore point.
                if (!created) snapshot.Errors.Add("Punto de restauración: " + detail);
            }
            catch (Exception ex)
            {
                snapshot.Errors.Add("Punto de restauración: " + ex.Message);
            }
        }
        // The baseline is taken last, after any restore point. CaptureBaselineAsync catches its
        // own exceptions, so Baseline is set even when the earlier steps failed.
        snapshot.Baseline = await CaptureBaselineAsync();
        return snapshot;
    }

    public async Task<SystemEvidenceSnapshot> CaptureAfterAsync()
    {
        // An after-snapshot holds only a baseline. It has no driver snapshot path and no
        // restore-point errors.
        return new SystemEvidenceSnapshot { Baseline = await CaptureBaselineAsync() };
    }

    public async Task<SystemBaseline> CaptureBaselineAsync()
    {
        var baseline = new SystemBaseline();
        // DeviceIssues, CountEvents, PendingRestart and $collectionErrors come from
        // WindowsEventScripts.Functions, which is prepended at run time. A $null from DeviceIssues
        // gives a null count rather than 0, so "not read" stays distinct from "no issues".
        const string query = """
$since = (Get-Date).AddHours(-24)
$devices = DeviceIssues
[ordered]@{
    DeviceIssueCount = if ($null -eq $devices) { $null } else { @($devices).Count }
    DisplayRecoveryCount24Hours = CountEvents @{ LogName = 'System'; Id = 4101; StartTime = $since } 'Display|nvlddmkm|amdkmdag' 'Recuperaciones gráficas'
    UnexpectedShutdownCount24Hours = CountEvents @{ LogName = 'System'; Id = 41, 6008; StartTime = $since } 'Kernel-Power|EventLog' 'Apagados inesperados'
    PendingRestart = [bool](PendingRestart)
    Errors = @($collectionErrors)
} | ConvertTo-Json -Depth 4 -Compress
""";
        try
        {
            // Errors are left out of the output and the run has 20 seconds. Only the JSON object
            // extracted from the output is parsed.
            var output = await ProcessService.RunPowerShellAsync(WindowsEventScripts.Functions + query, includeErrors: false, timeoutSeconds: 20);
            using var document = JsonDocument.Parse(ElevatedPowerShell.ExtractJsonObject(output));
            var root = document.RootElement;
            var devices = SystemScanner.OptionalInt(root, "DeviceIssueCount");
            var display = SystemScanner.OptionalInt(root, "DisplayRecoveryCount24Hours");
            var shutdowns = SystemScanner.OptionalInt(root, "UnexpectedShutdownCount24Hours");
            // A missing count is stored as 0, while IsComplete below stays false. A zero therefore
            // only means "none" when IsComplete is true.
            baseline.DeviceIssueCount = devices ?? 0;
            baseline.DisplayRecoveryCount24Hours = display ?? 0;
            baseline.UnexpectedShutdownCount24Hours = shutdowns ?? 0;
            // Only a JSON literal true counts. A missing property or any other value reads as no
            // pending restart.
            baseline.PendingRestart = root.TryGetProperty("PendingRestart", out var pending) && pending.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("Errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
            {
                // Empty entries from the script's error list are dropped, so they do not spoil
                // IsComplete on their own.
                baseline.Errors.AddRange(errors.EnumerateArray().Select(item => item.ToString()).Where(item => item.Length > 0));
            }
            // PendingRestart is treated as proof that the script reached its output. Without it an
            // error is added, which also clears IsComplete.
            if (!root.TryGetProperty("PendingRestart", out _)) baseline.Errors.Add("Windows no devolvió datos de la comprobación.");
            // For example, devices 2, display 0 and shutdowns null store the counts 2, 0 and 0
            // with IsComplete false.
            baseline.IsComplete = devices.HasValue && display.HasValue && shutdowns.HasValue && baseline.Errors.Count == 0;
        }
        catch (Exception ex)
        {
            // A timeout, an unparseable output or a missing JSON object ends here. The counts keep
            // their defaults and the exception type names the cause.
            baseline.Errors.Add(ex.GetType().Name + ": " + ex.Message);
            baseline.IsComplete = false;
        }
        return baseline;
    }

    /// <summary>
    /// Needs administrator rights. Windows creates at most one restore point per 24 hours; when it
    /// skips one, its own message is returned as the detail.
    /// </summary>
    public async Task<(bool Created, string Detail)> CreateRestorePointAsync(string description)
    {
        // The $$ raw string keeps PowerShell's single braces literal, and only {{ }} interpolates
        // the quoted description. The point counts as created only if the newest point by
        // SequenceNumber has this description and was created at most one minute before the script
        // started. Otherwise the captured warning text or a generic message becomes the detail.
        // Checkpoint-Computer errors are caught into the detail.
        var script = $$"""
$description = {{ElevatedPowerShell.Quote(description)}}
$start = (Get-Date).AddMinutes(-1)
$created = $false
$detail = ''
try {
    Checkpoint-Computer -Description $description -RestorePointType APPLICATION_INSTALL -WarningVariable restoreWarning -WarningAction SilentlyContinue -ErrorAction Stop
    $last = Get-ComputerRestorePoint | Sort-Object SequenceNumber -Descending | Select-Object -First 1
    if ($last -and $last.Description -eq $description -and [Management.ManagementDateTimeConverter]::ToDateTime($last.CreationTime) -ge $start) {
        $created = $true
        $detail = 'Punto de restauración creado: ' + $description
    } elseif ($restoreWarning) {
        $detail = ($restoreWarning | Out-String).Trim()
    } else {
        $detail = 'Windows no confirmó el nuevo punto de restauración.'
    }
} catch {
    $detail = $_.Exception.Message
}
[ordered]@{ Created = $created; Detail = $detail } | ConvertTo-Json -Compress
""";
        try
        {
            // The exit code is ignored, and the JSON alone decides the result. Elevation and the
            // restore point may take up to 180 seconds.
            var (_, output) = await ElevatedPowerShell.RunAsync(script, 180);
            using var document = JsonDocument.Parse(ElevatedPowerShell.ExtractJsonObject(output));
            var root = document.RootElement;
            var created = root.TryGetProperty("Created", out var createdValue) && createdValue.ValueKind == JsonValueKind.True;
            var detail = root.TryGetProperty("Detail", out var detailValue) ? detailValue.ToString() : "";
            // A blank detail is replaced, so callers always get a message to show.
            return (created, string.IsNullOrWhiteSpace(detail) ? "Windows no devolvió el resultado del punto de restauración." : detail);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevatedPowerShell.CancelledByUser)
        {
            // A declined elevation prompt becomes a plain false result. Any other exception
            // reaches the caller; CaptureBeforeAsync records those in Errors.
            return (false, "Permiso cancelado");
        }
    }

    public async Task<(bool ProtectionConfirmed, DateTimeOffset? LastRestorePoint, string Detail)> ReadRestoreStatusAsync()
    {
        // The script runs without elevation and with errors silenced. vssadmin output is returned
        // raw, and the newest restore point by CreationTime is sent as an ISO "o" timestamp or
        // null.
        const string script = """
$ErrorActionPreference = 'SilentlyContinue'
$protection = vssadmin list shadowstorage 2>$null | Out-String
$last = Get-ComputerRestorePoint | Sort-Object CreationTime -Descending | Select-Object -First 1
[ordered]@{
  ProtectionRaw = $protection
  LastRestorePoint = if ($last) { [Management.ManagementDateTimeConverter]::ToDateTime($last.CreationTime).ToString('o') } else { $null }
  LastDescription = if ($last) { [string]$last.Description } else { '' }
} | ConvertTo-Json -Depth 4 -Compress
""";
        try
        {
            var output = await ProcessService.RunPowerShellAsync(script, includeErrors: false, timeoutSeconds: 20);
            using var document = JsonDocument.Parse(ElevatedPowerShell.ExtractJsonObject(output));
            var root = document.RootElement;
            var protection = root.TryGetProperty("ProtectionRaw", out var raw) ? raw.ToString() : "";
            DateTimeOffset? last = null;
            // The timestamp is parsed with the invariant culture. A null or unparseable value
            // leaves last null, which leads to the "no recent restore point" message.
            if (root.TryGetProperty("LastRestorePoint", out var lastValue) && lastValue.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(lastValue.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                last = parsed;
            }
            var description = root.TryGetProperty("LastDescription", out var descriptionValue) ? descriptionValue.ToString() : "";
            // vssadmin prints its headings in the display language; English and Spanish are read.
            var confirmed = protection.Contains("For volume", StringComparison.OrdinalIgnoreCase) || protection.Contains("Para el volumen", StringComparison.OrdinalIgnoreCase);
            // The time is shown in local time as day/month/year hour:minute, followed by the
            // description or "sin descripción".
            var detail = last is null
                ? "No se encontró un punto de restauración reciente."
                : $"Último punto: {last.Value.ToLocalTime():dd/MM/yyyy HH:mm} - {(string.IsNullOrWhiteSpace(description) ? "sin descripción" : description)}";
            // An unconfirmed protection adds a note to the detail but does not hide the restore
            // point information.
            if (!confirmed) detail += " La protección del sistema no se pudo confirmar; puede requerir administrador.";
            return (confirmed, last, detail);
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or invalid JSON, reports protection as unconfirmed
            // and no restore point.
            return (false, null, "No se pudo consultar Restaurar sistema: " + ex.Message);
        }
    }

    public IReadOnlyList<string> ListDriverSnapshots()
    {
        try
        {
            // Matching files are sorted by full path in descending ordinal order. A missing folder
            // gives an empty list.
            return Directory.Exists(_driverRecovery.SnapshotDirectory)
                ? Directory.GetFiles(_driverRecovery.SnapshotDirectory, "drivers-*.json").OrderByDescending(path => path, StringComparer.Ordinal).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are absorbed here; any other exception reaches the
            // caller.
            return [];
        }
    }
}
