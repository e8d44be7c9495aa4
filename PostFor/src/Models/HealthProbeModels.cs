namespace PostFor.Models;

/// <summary>
/// Windows security and configuration state read by SecurityHealthService. Null means the value
/// could not be read; nothing is guessed.
/// </summary>
public sealed class HealthProbeSnapshot
{
    /// <summary>
    /// False also when Defender is passive because another antivirus manages protection.
    /// </summary>
    public bool? DefenderEnabled { get; set; }
    public bool? RealTimeProtectionEnabled { get; set; }
    /// <summary>
    /// False when any firewall profile is off.
    /// </summary>
    public bool? FirewallEnabled { get; set; }
    public bool? TpmReady { get; set; }
    public bool? SecureBootEnabled { get; set; }
    public int? PendingWindowsUpdates { get; set; }
    public int? PendingDriverUpdates { get; set; }
    public bool? TrimEnabled { get; set; }
    public bool? GameModeEnabled { get; set; }
    public bool? MouseAccelerationEnabled { get; set; }
    public bool? PageFileEnabled { get; set; }
    public bool? AutomaticManagedPageFile { get; set; }
    public int? PageFileAllocatedMb { get; set; }
    public bool? MemoryIntegrityEnabled { get; set; }
    /// <summary>
    /// PcHealthService counts the plan as verified only when it differs from exactly "No
    /// disponible", so a failed read must leave this default.
    /// </summary>
    public string PowerPlan { get; set; } = "No disponible";
    public string PowerPlanGuid { get; set; } = "";
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// One Get-PhysicalDisk row with the reliability data Windows allowed to read.
/// </summary>
public sealed class HealthDiskStateInfo
{
    /// <summary>
    /// As Windows publishes it: "Healthy", "Warning", "Unhealthy" or "Unknown".
    /// </summary>
    public string HealthStatus { get; set; } = "Unknown";
    public double? TemperatureCelsius { get; set; }
    public int? WearPercent { get; set; }
}

public sealed class HeavyProcessInfo
{
    public string Name { get; set; } = "";
    public long MemoryBytes { get; set; }
    /// <summary>
    /// Below 1 GiB in whole MB, otherwise in GB with one decimal: 805306368 gives "768 MB" and
    /// 1610612736 gives "1.5 GB".
    /// </summary>
    public string MemoryText => MemoryBytes < 1024L * 1024 * 1024
        ? $"{MemoryBytes / 1024d / 1024d:0} MB"
        : $"{MemoryBytes / 1024d / 1024d / 1024d:0.0} GB";
}
