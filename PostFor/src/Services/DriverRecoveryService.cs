/*
 * Captures a snapshot of the installed signed drivers into a per-user folder under local
 * application data. It writes two files that share one timestamp: a JSON listing from a PowerShell
 * Win32_PnPSignedDriver query, and the raw text output of pnputil /enum-drivers. Only the JSON
 * path is returned, and the text file sits beside it.
 */
using System.IO;

namespace PostFor.Services;

public sealed class DriverRecoveryService
{
    private readonly string _snapshotDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor", "driver-snapshots");

    public string SnapshotDirectory => _snapshotDirectory;

    public async Task<string> CaptureSnapshotAsync()
    {
        Directory.CreateDirectory(_snapshotDirectory);
        // The stamp has one-second resolution, so two captures within the same second reuse both
        // file names, and WriteAllTextAsync replaces the earlier files.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var jsonPath = Path.Combine(_snapshotDirectory, $"drivers-{stamp}.json");
        var pnputilPath = Path.Combine(_snapshotDirectory, $"driver-store-{stamp}.txt");

        // The script switches console output to UTF-8 before serializing, so the captured text
        // arrives in one known encoding.
        var powerShellScript = """
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
Get-CimInstance Win32_PnPSignedDriver | Select-Object DeviceName, DeviceID, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned | ConvertTo-Json -Depth 4
""";
        var driverJson = await ProcessService.RunPowerShellAsync(powerShellScript, false, 20);
        await File.WriteAllTextAsync(jsonPath, driverJson);

        var pnputil = await ProcessService.RunAsync("pnputil.exe", "/enum-drivers", 20);
        await File.WriteAllTextAsync(pnputilPath, pnputil);
        return jsonPath;
    }
}
