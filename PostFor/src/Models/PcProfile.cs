namespace PostFor.Models;

/// <summary>
/// Hardware and software profile built from the inventory JSON (MainWindow.BuildPcProfile). Every
/// part starts non-null, so an empty profile can be read before the first scan.
/// </summary>
public sealed class PcProfile
{
    public DateTimeOffset LastUpdated { get; set; } = DateTimeOffset.Now;
    public string ComputerName { get; set; } = "";
    public ComputerSystemInfo ComputerSystem { get; set; } = new();
    public OperatingSystemInfo OperatingSystem { get; set; } = new();
    public CpuInfo Cpu { get; set; } = new();
    public MotherboardInfo Motherboard { get; set; } = new();
    public BiosInfo Bios { get; set; } = new();
    public List<GpuInfo> Gpus { get; set; } = [];
    public RamInfo Ram { get; set; } = new();
    public List<VolumeInfo> Volumes { get; set; } = [];
    public List<StorageInfo> Storage { get; set; } = [];
    public List<MonitorInfo> Monitors { get; set; } = [];
    public List<DeviceInfo> Network { get; set; } = [];
    public List<DeviceInfo> Audio { get; set; } = [];
    public List<DeviceInfo> Bluetooth { get; set; } = [];
    public List<DeviceInfo> Peripherals { get; set; } = [];
    public List<InstalledProgramInfo> InstalledApps { get; set; } = [];
    public List<DriverInfo> Drivers { get; set; } = [];

    /// <summary>
    /// The volume whose letter equals the Windows system drive ("C:"), ignoring case and a trailing
    /// backslash. A blank SystemDrive falls back to this process's %SystemDrive%; no match gives
    /// null.
    /// </summary>
    public VolumeInfo? SystemVolume
    {
        get
        {
            var systemDrive = OperatingSystem.SystemDrive;
            if (string.IsNullOrWhiteSpace(systemDrive)) systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "";
            var target = NormalizeDrive(systemDrive);
            return target.Length == 0
                ? null
                : Volumes.FirstOrDefault(volume => NormalizeDrive(volume.DriveLetter).Equals(target, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static string NormalizeDrive(string value) => value.Trim().TrimEnd('\\');
}

public sealed class ComputerSystemInfo
{
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public int PcSystemType { get; set; }
    public int PcSystemTypeEx { get; set; }

    /// <summary>
    /// Win32_ComputerSystem: PCSystemType 2 is Mobile; PCSystemTypeEx 2 is Mobile and 8 is Slate.
    /// </summary>
    public bool IsPortable => PcSystemType == 2 || PcSystemTypeEx is 2 or 8;
}

public sealed class OperatingSystemInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string SystemDrive { get; set; } = "";
}

public sealed class CpuInfo
{
    /// <summary>
    /// Empty until detected: HasUsablePcProfile treats "" as "no profile".
    /// </summary>
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int Cores { get; set; }
    public int Threads { get; set; }
    public int MaxClockMhz { get; set; }
}

public sealed class MotherboardInfo
{
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
}

public sealed class BiosInfo
{
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
}

public sealed class RamInfo
{
    public long TotalBytes { get; set; }
    public int ModuleCount { get; set; }
    public string MemoryType { get; set; } = "";
    /// <summary>
    /// Null when the modules report no speed or different speeds.
    /// </summary>
    public int? ReportedSpeedMhz { get; set; }
    public int? ConfiguredSpeedMhz { get; set; }
    public List<RamModuleInfo> Modules { get; set; } = [];
}

/// <summary>
/// One Win32_PhysicalMemory row. The shared members have the same names and types as
/// HealthRamSlotInfo, so the hardware probe can copy modules into slots one to one.
/// </summary>
public sealed class RamModuleInfo
{
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public long CapacityBytes { get; set; }
    public string MemoryType { get; set; } = "";
    public int? SpeedMhz { get; set; }
    public int? ConfiguredClockSpeedMhz { get; set; }
    public string Slot { get; set; } = "";
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public long VramBytes { get; set; }
}

public sealed class VolumeInfo
{
    public string DriveLetter { get; set; } = "";
    public string Label { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// -1 means unknown; otherwise between 0 and SizeBytes.
    /// </summary>
    public long FreeBytes { get; set; } = -1;
    public int DriveType { get; set; }
}

public sealed class StorageInfo
{
    public string Model { get; set; } = "";
    public string InterfaceType { get; set; } = "";
    public string MediaType { get; set; } = "";
    public long SizeBytes { get; set; }
}

public sealed class MonitorInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshRate { get; set; }
    public int MaxRefreshRateAtCurrentResolution { get; set; }
    public bool IsPrimary { get; set; }
}

public sealed class DeviceInfo
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public string HardwareId { get; set; } = "";
}

public sealed class InstalledProgramInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string InstallLocation { get; set; } = "";
    public string UninstallCommand { get; set; } = "";
}

/// <summary>
/// Slim view of a Win32_PnPSignedDriver row.
/// </summary>
public sealed class DriverInfo
{
    public string DeviceName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Version { get; set; } = "";
}
