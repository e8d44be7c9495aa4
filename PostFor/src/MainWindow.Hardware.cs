/*
 * Collects machine information by running inline PowerShell scripts through RunPowerShellAsync and
 * handing their JSON output to PopulateHardware and PopulateDrivers. Once the driver list is
 * filled, driver change transactions still awaiting verification are checked against what is now
 * installed. Those whose items all verify are completed through _safeChangeTransactionService.
 * Restore-point creation asks for consent, then runs Checkpoint-Computer through
 * ElevatedPowerShell inside RunUiAction, which receives any failure as an exception.
 */
using PostFor.Models;
using System.Windows;

namespace PostFor;

public partial class MainWindow
{
    /// <summary>
    /// Produces one JSON object whose keys, such as Windows, Computer, CPU, GPU, RAM, Disks,
    /// Monitors and InstalledApps, each come from a separate probe. A failing probe leaves only its
    /// own key null or empty while the rest is still reported.
    /// </summary>
    private async Task ScanHardwareAsync()
    {
        // The script sets its output encoding to UTF-8 and silences progress and non-terminating
        // errors. Each probe runs inside Safe, which turns a thrown error into $null. Monitor
        // details pair screens with WmiMonitorID records by position: screen n takes record n. A
        // third screen with only two records gets the name "Monitor detectado" and an empty maker
        // and serial. Decode-EdidString keeps only values above zero before turning them into
        // characters.
        var script = @"
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
$ProgressPreference = 'SilentlyContinue'
$ErrorActionPreference = 'SilentlyContinue'
function Safe([scriptblock]$Action) {
  try { & $Action } catch { $null }
}
function Decode-EdidString($values) {
  if (-not $values) { return """" }
  $chars = @($values | Where-Object { $_ -gt 0 })
  if ($chars.Count -eq 0) { return """" }
  return -join ($chars | ForEach-Object { [char]$_ })
}
$monitorIds = @()
$monitorIds = @(Safe {
  Get-CimInstance -Namespace root\wmi -ClassName WmiMonitorID -ErrorAction Stop | ForEach-Object {
    [pscustomobject]@{
      FriendlyName = Decode-EdidString $_.UserFriendlyName
      Manufacturer = Decode-EdidString $_.ManufacturerName
      SerialNumber = Decode-EdidString $_.SerialNumberID
      InstanceName = $_.InstanceName
    }
  }
})
$screens = @()
$screens = @(Safe {
  Add-Type -AssemblyName System.Windows.Forms
  [System.Windows.Forms.Screen]::AllScreens | ForEach-Object {
    [pscustomobject]@{
      DeviceName = $_.DeviceName
      Primary = $_.Primary
      Width = $_.Bounds.Width
      Height = $_.Bounds.Height
    }
  }
})
$monitorIndex = 0
$monitorsDetailed = @($screens | ForEach-Object {
  $edid = if ($monitorIndex -lt $monitorIds.Count) { $monitorIds[$monitorIndex] } else { $null }
  $monitorIndex++
  [pscustomobject]@{
    Name = if ($edid -and $edid.FriendlyName) { $edid.FriendlyName } else { ""Monitor detectado"" }
    Manufacturer = if ($edid) { $edid.Manufacturer } else { """" }
    SerialNumber = if ($edid) { $edid.SerialNumber } else { """" }
    DeviceName = $_.DeviceName
    Primary = $_.Primary
    Width = $_.Width
    Height = $_.Height
    RefreshRate = """"
    Connection = ""No confirmada""
  }
})
$osReg = Safe { Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' }
$cpuReg = Safe { Get-ItemProperty 'HKLM:\HARDWARE\DESCRIPTION\System\CentralProcessor\0' }
$os = Safe { Get-CimInstance Win32_OperatingSystem -ErrorAction Stop | Select-Object -First 1 Caption, Version, BuildNumber, OSArchitecture, SystemDrive, LastBootUpTime }
if (-not $os) {
  $os = [pscustomobject]@{
    Caption = if ($osReg.ProductName) { $osReg.ProductName } else { [System.Runtime.InteropServices.RuntimeInformation]::OSDescription }
    Version = $osReg.DisplayVersion
    BuildNumber = $osReg.CurrentBuildNumber
    OSArchitecture = $env:PROCESSOR_ARCHITECTURE
    SystemDrive = $env:SystemDrive
    LastBootUpTime = $null
  }
}
$cpuAll = @(Safe { Get-CimInstance Win32_Processor -ErrorAction Stop | Select-Object Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed })
$cpu = $cpuAll | Select-Object -First 1
if (-not $cpu) {
  $cpu = [pscustomobject]@{
    Name = $cpuReg.ProcessorNameString
    Manufacturer = $cpuReg.VendorIdentifier
    NumberOfCores = $null
    NumberOfLogicalProcessors = $env:NUMBER_OF_PROCESSORS
    MaxClockSpeed = $cpuReg.'~MHz'
  }
}
$installedAppRows = @()
$uninstallRoots = @(
  'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
  'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\*',
  'HKLM:\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
)
foreach ($uninstallRoot in $uninstallRoots) {
  $installedAppRows += @(Safe {
    Get-ItemProperty $uninstallRoot -ErrorAction Stop |
      Where-Object { -not [string]::IsNullOrWhiteSpace([string]$_.DisplayName) } |
      ForEach-Object {
        [pscustomobject]@{
          Name = ([string]$_.DisplayName).Trim()
          Version = ([string]$_.DisplayVersion).Trim()
          Publisher = ([string]$_.Publisher).Trim()
          InstallLocation = ([string]$_.InstallLocation).Trim()
          UninstallCommand = ([string]$_.UninstallString).Trim()
        }
      }
  })
}
$installedAppRows += @(Safe {
  Get-StartApps -ErrorAction Stop | ForEach-Object {
    [pscustomobject]@{
      Name = ([string]$_.Name).Trim()
      Version = ''
      Publisher = ''
      InstallLocation = ''
      UninstallCommand = ''
    }
  }
})
$installedAppIndex = @{}
foreach ($installedApp in $installedAppRows) {
  if (-not $installedApp -or [string]::IsNullOrWhiteSpace([string]$installedApp.Name)) { continue }
  $installedAppKey = ([string]$installedApp.Name).Trim().ToLowerInvariant()
  if (-not $installedAppIndex.ContainsKey($installedAppKey)) {
    $installedAppIndex[$installedAppKey] = $installedApp
    continue
  }
  $currentApp = $installedAppIndex[$installedAppKey]
  if ([string]::IsNullOrWhiteSpace([string]$currentApp.Version) -and -not [string]::IsNullOrWhiteSpace([string]$installedApp.Version)) {
    $installedAppIndex[$installedAppKey] = $installedApp
  }
}
$installedApps = @($installedAppIndex.Values | Sort-Object Name)
[ordered]@{
  Windows = $os
  Computer = Safe { Get-CimInstance Win32_ComputerSystem -ErrorAction Stop | Select-Object -First 1 Name, Manufacturer, Model, SystemType, PCSystemType, PCSystemTypeEx, TotalPhysicalMemory }
  CPU = $cpuAll
  CpuFallback = $cpu
  GPU = Safe { Get-CimInstance Win32_VideoController -ErrorAction Stop | Select-Object Name, AdapterCompatibility, DriverVersion, DriverDate, AdapterRAM }
  BaseBoard = Safe { Get-CimInstance Win32_BaseBoard -ErrorAction Stop | Select-Object -First 1 Manufacturer, Product, Version, SerialNumber }
  BIOS = Safe { Get-CimInstance Win32_BIOS -ErrorAction Stop | Select-Object -First 1 Manufacturer, SMBIOSBIOSVersion, ReleaseDate }
  RAM = Safe { Get-CimInstance Win32_PhysicalMemory -ErrorAction Stop | Select-Object Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, BankLabel, DeviceLocator, MemoryType, SMBIOSMemoryType }
  Disks = Safe { Get-CimInstance Win32_DiskDrive -ErrorAction Stop | Select-Object Model, InterfaceType, MediaType, Size, SerialNumber }
  Volumes = Safe { Get-CimInstance Win32_LogicalDisk -ErrorAction Stop | Select-Object DeviceID, VolumeName, FileSystem, DriveType, Size, FreeSpace }
  Network = Safe { Get-CimInstance Win32_NetworkAdapter -ErrorAction Stop | Where-Object {$_.PhysicalAdapter} | Select-Object Name, Manufacturer, NetConnectionID, MACAddress, Speed }
  Audio = Safe { Get-CimInstance Win32_SoundDevice -ErrorAction Stop | Select-Object Name, Manufacturer, Status }
  Bluetooth = Safe { Get-PnpDevice -Class Bluetooth -ErrorAction Stop | Select-Object FriendlyName, Manufacturer, Status, InstanceId }
  Monitors = Safe { Get-CimInstance Win32_DesktopMonitor -ErrorAction Stop | Select-Object Name, MonitorManufacturer, MonitorType, ScreenWidth, ScreenHeight }
  MonitorsDetailed = $monitorsDetailed
  DisplayConfig = Safe { Get-CimInstance Win32_VideoController -ErrorAction Stop | Select-Object Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate }
  Peripherals = Safe { Get-PnpDevice -PresentOnly -ErrorAction Stop | Where-Object { $_.Class -in @('Mouse','Keyboard','HIDClass','USB','MEDIA','AudioEndpoint','Bluetooth','Camera','Image','Net','Printer') } | Select-Object FriendlyName, Manufacturer, Status, Class, InstanceId, @{Name='Present';Expression={$true}} }
  InstalledApps = $installedApps
} | ConvertTo-Json -Depth 5";
        // Before serialising, the script falls back to registry values for Windows and the first
        // CPU when the CIM queries return nothing. InstalledApps is built from three Uninstall
        // registry roots plus Get-StartApps, keyed by trimmed lower-case name. The first row wins
        // unless it has no version and a later one does. A blank-version "Foo" from HKCU followed
        // by "foo" 1.2 from HKLM keeps the HKLM row, and the list is then sorted by name.
        var result = await RunPowerShellAsync(script);
        PopulateHardware(result);
        WriteLog("Escaneo de hardware completado.");
    }

    private async void ScanDrivers_Click(object sender, RoutedEventArgs e)
    {
        // RunUiAction gets the status text and the scan delegate and decides when the scan runs.
        await RunUiAction("Revisando controladores...", ScanDriversAsync);
    }

    private async Task ScanDriversAsync()
    {
        // Each signed-driver row gets the Status and ConfigManagerErrorCode of the PnP entity with
        // the same ID, or 'Unknown' and null when none matches. Devices with a nonzero error code
        // and no signed-driver row are added in the same column shape, with IsSigned false and
        // version '-'. Rows without DeviceName are dropped, and sorting by DeviceID with -Unique
        // keeps one row per device.
        var script = @"
$ProgressPreference = 'SilentlyContinue'
$ErrorActionPreference = 'SilentlyContinue'
$pnpById = @{}
Get-CimInstance Win32_PnPEntity | ForEach-Object {
  if ($_.PNPDeviceID) { $pnpById[$_.PNPDeviceID] = $_ }
}
$signed = Get-CimInstance Win32_PnPSignedDriver |
  Select-Object DeviceName, Manufacturer, DriverProviderName, DriverVersion, DriverDate, IsSigned, InfName, DeviceID,
    @{Name='Class';Expression={$_.DeviceClass}},
    @{Name='PnpStatus';Expression={ if ($pnpById.ContainsKey($_.DeviceID)) { $pnpById[$_.DeviceID].Status } else { 'Unknown' } }},
    @{Name='ConfigManagerErrorCode';Expression={ if ($pnpById.ContainsKey($_.DeviceID)) { $pnpById[$_.DeviceID].ConfigManagerErrorCode } else { $null } }}
$signedIds = @{}; $signed | ForEach-Object { if ($_.DeviceID) { $signedIds[$_.DeviceID] = $true } }
$errorsWithoutDriver = Get-CimInstance Win32_PnPEntity |
  Where-Object { $_.PNPDeviceID -and $_.ConfigManagerErrorCode -ne 0 -and -not $signedIds.ContainsKey($_.PNPDeviceID) } |
  Select-Object @{Name='DeviceName';Expression={$_.Name}}, Manufacturer,
    @{Name='DriverProviderName';Expression={''}}, @{Name='DriverVersion';Expression={'-'}}, DriverDate,
    @{Name='IsSigned';Expression={$false}}, InfName, @{Name='DeviceID';Expression={$_.PNPDeviceID}},
    @{Name='Class';Expression={$_.PNPClass}}, @{Name='PnpStatus';Expression={$_.Status}}, ConfigManagerErrorCode
@($signed + $errorsWithoutDriver) |
  Where-Object { $_.DeviceName } |
  Sort-Object DeviceID -Unique |
  ConvertTo-Json -Depth 4";
        var result = await RunPowerShellAsync(script);
        PopulateDrivers(result);
        // Verification runs after PopulateDrivers, so pending driver transactions are checked once
        // the new scan has been shown.
        await VerifyPendingDriverChangesAsync();
        WriteLog("Revision de drivers completada.");
    }

    private async Task VerifyPendingDriverChangesAsync()
    {
        // Only the transactions ReadRecentAsync returns for a count of 20 are considered. Of
        // those, only ones from the Drivers module that still await verification are kept, with
        // the module name compared ignoring case.
        var transactions = await _safeChangeTransactionService.ReadRecentAsync(20);
        var pending = transactions
            .Where(transaction => transaction.Status == ChangeTransactionStatus.AwaitingVerification
                && transaction.Module.Equals("Drivers", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var transaction in pending)
        {
            var verifiedItems = transaction.Items.ToList();
            var hasSupportedVerification = false;
            foreach (var item in verifiedItems)
            {
                // Only items whose Id starts with amd-chipset- can be checked here. Each gets its
                // installed flag, version and detail from IsAmdChipsetSoftwareInstalled, and a
                // not-installed result leaves Verified false.
                if (!item.Id.StartsWith("amd-chipset-", StringComparison.OrdinalIgnoreCase)) continue;
                hasSupportedVerification = true;
                var installed = _postFormatReadinessService.IsAmdChipsetSoftwareInstalled(out var version);
                item.InstalledAfter = installed;
                item.InstalledVersion = installed ? version : "";
                item.Verified = installed;
                item.VerificationDetail = installed
                    ? $"AMD Chipset Software {version} detectado después del cambio."
                    : "El paquete todavía no aparece instalado; la operación seguirá pendiente y no se marcará como correcta.";
            }
            // A transaction with no amd-chipset item is left untouched. Completion needs every
            // item verified, including items this loop did not check. A transaction with one
            // detected chipset item and one other unverified item therefore stays awaiting
            // verification.
            if (!hasSupportedVerification) continue;
            if (verifiedItems.All(item => item.Verified))
            {
                await _safeChangeTransactionService.CompleteAsync(transaction, verifiedItems);
                WriteLog($"[Drivers] Cambio comprobado: {transaction.Action}. Confianza={transaction.Confidence}");
            }
        }
    }

    private async void CreateRestorePoint_Click(object sender, RoutedEventArgs e)
    {
        var consent = PostForDialog.Show(
            "PostFor intentará crear un punto de restauración antes de cambios importantes. Puede requerir permisos de administrador y Restaurar sistema debe estar activo.",
            "Crear punto de restauración",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        // Any dialog result other than OK cancels before any PowerShell runs.
        if (consent != MessageBoxResult.OK) return;

        await RunUiAction("Creando punto de restauración...", async () =>
        {
            var script = "Checkpoint-Computer -Description 'PostFor pre cambios' -RestorePointType 'MODIFY_SETTINGS' -ErrorAction Stop; 'Windows aceptó la solicitud del punto de restauración.'";
            // Checkpoint-Computer needs administrator rights, so it runs through the UAC prompt. A
            // failure (System Restore off, prompt declined) ends in RunUiAction's warning.
            var (exitCode, output) = await Services.ElevatedPowerShell.RunAsync(script, 300);
            // On exit code 0, the trimmed script output, which ends with the confirmation text, is
            // shown in ControlOutput. Any other code throws inside the lambda instead of writing
            // text, so the log line below is skipped.
            ControlOutput.Text = exitCode == 0 ? output.Trim() : throw new InvalidOperationException("Windows no pudo crear el punto de restauración. Comprueba que Restaurar sistema esté activo.");
            WriteLog("Solicitud de punto de restauración ejecutada.");
        });
    }
}
