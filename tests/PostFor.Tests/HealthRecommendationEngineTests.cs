/*
 * Checks HealthRecommendationEngine.Build on probe and hardware snapshots: which findings appear,
 * and their order by severity and then by deduction.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class HealthRecommendationEngineTests
{
    /// <summary>
    /// Runs Build with an empty runtime snapshot, zeros and an empty string for the remaining
    /// arguments, so only the profile, probe, hardware and heavy processes can produce findings.
    /// </summary>
    private static List<HealthRecommendationItem> Build(PcProfile profile, HealthProbeSnapshot probe, HealthHardwareProbeSnapshot hardware, List<HeavyProcessInfo>? heavy = null) =>
        new HealthRecommendationEngine().Build(profile, new HealthRuntimeSnapshot(), probe, hardware, heavy ?? [], 0, 0, 0, 0, "");

    [Fact]
    public void Build_UnreadProbe_GivesNoConfigurationOrSecurityFindings()
    {
        // A failed Windows read leaves every value null and the plan at "No disponible": nothing is guessed.
        Assert.Empty(Build(new PcProfile(), new HealthProbeSnapshot(), new HealthHardwareProbeSnapshot()));
    }

    [Fact]
    public void Build_ProbeAndHardwareFindings_AreOrderedBySeverityThenDeduction()
    {
        var probe = new HealthProbeSnapshot
        {
            GameModeEnabled = true,
            FirewallEnabled = false,
            DefenderEnabled = true,
            RealTimeProtectionEnabled = false,
            PendingWindowsUpdates = 2,
            PowerPlan = "Economizador",
            PowerPlanGuid = "a1841308-3541-4fab-bc81-f71556f20b4a"
        };
        var hardware = new HealthHardwareProbeSnapshot { RamSlotsUsed = 2, RamChannelStatus = "Módulos en el mismo canal", RamChannelConfidence = "Media" };
        var profile = new PcProfile { OperatingSystem = new() { SystemDrive = "C:" } };
        // There are two volumes, and the system drive is written c:\ while the configured drive is
        // C:. Together they yield a single disk-space finding of severity Medio.
        profile.Volumes.Add(new VolumeInfo { DriveLetter = "D:", SizeBytes = 100, FreeBytes = 1 });
        profile.Volumes.Add(new VolumeInfo { DriveLetter = "c:\\", SizeBytes = 100, FreeBytes = 15 });
        // Only the 3 GiB process passes SelectHeavyProcesses. It gives one heavy-process item
        // titled with its name, with 3.0 GB in its evidence.
        var heavy = ProcessImpactService.SelectHeavyProcesses([("chrome", 900L << 20), ("Code", 3L << 30)], "PostFor");

        var items = Build(profile, probe, hardware, heavy);

        Assert.Equal(
            ["defender-disabled", "firewall-disabled", "disk-space", "power-saver", "windows-updates", "memory-single-channel-placement", "game-mode-enabled", "heavy-process"],
            items.Select(item => item.Id));
        Assert.Equal("Code usa mucha memoria", items.Single(item => item.Id == "heavy-process").Title);
        Assert.Contains("3.0 GB", items.Single(item => item.Id == "heavy-process").Evidence);
        Assert.Equal("Medio", items.Single(item => item.Id == "disk-space").Severity);
    }

    [Fact]
    public void Build_SingleModuleAdvice_NeedsAFreeSlotAndNoSolderedMemory()
    {
        // Single-module advice appears only when the slot total is known and above the used count,
        // and the memory type is not LPDDR. An LPDDR5 type or a null total removes it.
        var hardware = new HealthHardwareProbeSnapshot { RamSlotsUsed = 1, RamSlotsTotal = 2, RamChannelStatus = "Un solo módulo instalado" };
        var profile = new PcProfile { Ram = new() { ModuleCount = 1, MemoryType = "DDR5" } };
        Assert.Equal("single-memory-module", Assert.Single(Build(profile, new HealthProbeSnapshot(), hardware)).Id);

        profile.Ram.MemoryType = "LPDDR5";
        Assert.Empty(Build(profile, new HealthProbeSnapshot(), hardware));
        profile.Ram.MemoryType = "DDR5";
        hardware.RamSlotsTotal = null;
        Assert.Empty(Build(profile, new HealthProbeSnapshot(), hardware));
    }
}
