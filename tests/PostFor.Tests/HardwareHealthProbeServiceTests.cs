/*
 * Tests the parts of HardwareHealthProbeService without Windows: ReadAsync falling back to the
 * PcProfile inventory, ClassifyRamChannels on slot labels and interleave depth, ApplyJson parsing
 * the PowerShell payload, and BuildStorageHealthSummary. ApplyJson fills both the snapshot and the
 * RamChannelModule list that ClassifyRamChannels then reads, so the two are tested together.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class HardwareHealthProbeServiceTests
{
    [Fact]
    public async Task ReadAsync_WithoutWindowsSources_FallsBackToInventoryModulesAndReportsTheFailure()
    {
        var profile = new PcProfile();
        profile.Ram.Modules.Add(new RamModuleInfo { Slot = "DIMM_A1", CapacityBytes = 8L << 30, SpeedMhz = 3200 });
        profile.Ram.Modules.Add(new RamModuleInfo { Slot = "DIMM_B1", CapacityBytes = 8L << 30, SpeedMhz = 3200 });
        profile.Gpus.Add(new GpuInfo { Name = "NVIDIA GeForce RTX 3060" });

        var snapshot = await new HardwareHealthProbeService().ReadAsync(profile);

        // The failed Windows read leaves exactly one error. Slots come from the profile's modules
        // and the slot total stays null. With no interleave depth, two modules on channels A and B
        // are only compatible, not confirmed.
        Assert.Single(snapshot.Errors);
        Assert.Equal(["DIMM_A1", "DIMM_B1"], snapshot.RamSlots.Select(slot => slot.Slot));
        Assert.Equal((2, null, "2 módulo(s) detectado(s)"), (snapshot.RamSlotsUsed, snapshot.RamSlotsTotal, snapshot.RamSlotSummary));
        Assert.Equal(("Dual channel compatible", "Media-Alta"), (snapshot.RamChannelStatus, snapshot.RamChannelConfidence));
        Assert.Equal(("No disponible", null), (snapshot.StorageHealthSummary, snapshot.SmartPredictFailure));
        Assert.Null(snapshot.GpuTelemetry);
        // All four monitoring providers are still listed, in this order, and each is marked
        // unavailable.
        Assert.Equal(["NVIDIA SMI", "Windows WDDM", "Windows Storage Reliability", "Contadores de Windows"], snapshot.MonitoringProviders.Select(provider => provider.Name));
        Assert.DoesNotContain(snapshot.MonitoringProviders, provider => provider.Available);
    }

    /// <summary>
    /// Labels with distinct channel letters need an interleave depth to be confirmed active.
    /// Controller0 and Controller1 on ChannelA count as two channels. Labels with no channel
    /// letter, or no modules at all, give an empty status with Sin datos.
    /// </summary>
    [Theory]
    [InlineData(new[] { "DIMM_A1", "DIMM_B1" }, 2, "Dual channel activo confirmado", "Alta")]
    [InlineData(new[] { "DIMM 0 P0 CHANNEL A", "DIMM 0 P0 CHANNEL B" }, null, "Dual channel compatible", "Media-Alta")]
    [InlineData(new[] { "Controller0-ChannelA-DIMM0", "Controller1-ChannelA-DIMM0" }, null, "Dual channel compatible", "Media-Alta")]
    [InlineData(new[] { "ChannelA-DIMM0", "ChannelB-DIMM0", "ChannelC-DIMM0", "ChannelD-DIMM0" }, 4, "Multicanal activo confirmado", "Alta")]
    [InlineData(new[] { "DIMM_A1", "DIMM_A2", "DIMM_B1" }, null, "Módulos repartidos entre canales", "Media")]
    [InlineData(new[] { "ChannelA-DIMM0", "ChannelA-DIMM1" }, null, "Módulos en el mismo canal", "Media")]
    [InlineData(new[] { "DIMM_A2" }, null, "Un solo módulo instalado", "Media")]
    [InlineData(new[] { "DIMM 0", "DIMM 1" }, null, "", "Sin datos")]
    [InlineData(new string[0], null, "", "Sin datos")]
    public void ClassifyRamChannels_UsesTheStatusWordsTheHealthRulesTest(string[] labels, int? interleaveDepth, string status, string confidence)
    {
        var result = HardwareHealthProbeService.ClassifyRamChannels(labels.Select(label => new RamChannelModule(label, interleaveDepth, null)).ToList());

        Assert.Equal((status, confidence), (result.Status, result.Confidence));
        // Every slot label must appear in the evidence text, whatever the status.
        Assert.All(labels, label => Assert.Contains(label, result.Evidence));
    }

    [Fact]
    public void ApplyJson_ReadsSlotsDisksAndSmartFromThePowerShellPayload()
    {
        // The leading warning line is part of the fixture, because ApplyJson must skip any text
        // before the JSON object.
        const string output = """
            WARNING: banner
            {"Memory":[{"DeviceLocator":"DIMM_A1","BankLabel":"BANK 0","Capacity":17179869184,"Speed":6000,"ConfiguredClockSpeed":4800,"Manufacturer":"Kingston","PartNumber":"KF560C36-16 ","InterleaveDataDepth":2,"InterleavePosition":1},
                       {"DeviceLocator":"DIMM_B1","BankLabel":"BANK 1","Capacity":17179869184,"Speed":6000,"ConfiguredClockSpeed":4800,"Manufacturer":"Unknown","PartNumber":"","InterleaveDataDepth":2,"InterleavePosition":2}],
             "MemoryArrays":{"Use":3,"MemoryDevices":4},
             "Disks":[{"HealthStatus":"Healthy","Temperature":41,"Wear":2},{"HealthStatus":"1","Temperature":null,"Wear":null}],
             "Predict":[{"InstanceName":"x","PredictFailure":false}],
             "Errors":[]}
            """;
        var snapshot = new HealthHardwareProbeSnapshot();
        var modules = new List<RamChannelModule>();

        Assert.True(HardwareHealthProbeService.ApplyJson(snapshot, modules, output));

        // MemoryDevices gives the slot total. The part number is trimmed, an Unknown manufacturer
        // becomes No disponible, and the configured clock is kept separate from the rated speed.
        Assert.Equal(4, snapshot.RamSlotsTotal);
        Assert.Equal(("KF560C36-16", "No disponible", 4800), (snapshot.RamSlots[0].PartNumber, snapshot.RamSlots[1].Manufacturer, snapshot.RamSlots[0].ConfiguredClockSpeedMhz));
        // Interleave depth 2 read from the payload confirms dual channel for the two modules.
        Assert.Equal("Dual channel activo confirmado", HardwareHealthProbeService.ClassifyRamChannels(modules).Status);
        Assert.Equal(("Healthy", 41d, 2), (snapshot.DiskStates[0].HealthStatus, snapshot.DiskStates[0].TemperatureCelsius, snapshot.DiskStates[0].WearPercent));
        // A numeric HealthStatus such as 1 is mapped to Warning. Null temperature and wear stay
        // null rather than becoming zero.
        Assert.Equal(("Warning", null, null), (snapshot.DiskStates[1].HealthStatus, snapshot.DiskStates[1].TemperatureCelsius, snapshot.DiskStates[1].WearPercent));
        Assert.False(snapshot.SmartPredictFailure);
        // With no predicted failure, one warning disk gives the single-disk warning summary.
        Assert.Equal("Windows advierte sobre un disco", snapshot.StorageHealthSummary);
        Assert.Contains("Win32_PhysicalMemory", snapshot.Sources);

        // Output with no JSON object returns false.
        Assert.False(HardwareHealthProbeService.ApplyJson(new HealthHardwareProbeSnapshot(), [], "powershell.exe: not found"));
    }

    [Fact]
    public void BuildStorageHealthSummary_ProducesTheStringsPcHealthServiceColours()
    {
        static HealthDiskStateInfo Disk(string health) => new() { HealthStatus = health };

        // A predicted SMART failure overrides a healthy disk, and any unhealthy disk asks for
        // review. Unknown disks are ignored next to a healthy one, and only Unknown disks give No
        // disponible.
        Assert.Equal("Revisar discos", HardwareHealthProbeService.BuildStorageHealthSummary([Disk("Healthy")], true));
        Assert.Equal("Revisar discos", HardwareHealthProbeService.BuildStorageHealthSummary([Disk("Warning"), Disk("Unhealthy")], false));
        Assert.Equal("Discos correctos según Windows", HardwareHealthProbeService.BuildStorageHealthSummary([Disk("Healthy"), Disk("Unknown")], null));
        Assert.Equal("No disponible", HardwareHealthProbeService.BuildStorageHealthSummary([Disk("Unknown")], false));
    }
}
