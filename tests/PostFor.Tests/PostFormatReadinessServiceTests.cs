/*
 * Tests for PostFormatReadinessService. They build PcProfile fixtures through the Desktop helper
 * and pass them, together with a HealthHardwareProbeSnapshot, to AnalyzeAsync. They also call
 * DetectPlatform, DetectAmdPlatform and the static AnalyzeGraphics directly. The tests pin the
 * order of the checks, their status strings and action types, the catalog ids, and which support
 * page is chosen for a platform.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class PostFormatReadinessServiceTests
{
    /// <summary>
    /// Builds a desktop profile. The CPU manufacturer id is derived from whether the CPU name
    /// contains "AMD". The system manufacturer defaults to a generic placeholder, so OEM detection
    /// only fires when a test passes a real vendor name.
    /// </summary>
    private static PcProfile Desktop(string cpu, string boardVendor, string board, string manufacturer = "System manufacturer") => new()
    {
        OperatingSystem = new() { Name = "Windows 11 Pro", Build = "26100" },
        ComputerSystem = new() { Manufacturer = manufacturer, Model = "System Product Name", PcSystemType = 1 },
        Cpu = new() { Name = cpu, Manufacturer = cpu.Contains("AMD") ? "AuthenticAMD" : "GenuineIntel" },
        Motherboard = new() { Manufacturer = boardVendor, Model = board }
    };

    [Fact]
    public async Task AnalyzeAsync_AmdDesktopWithoutChipsetPackage_RecommendsOfficialAmdInstallerInOrder()
    {
        var profile = Desktop("AMD Ryzen 7 7800X3D 8-Core Processor", "ASRock", "B650E PG-ITX WIFI");
        profile.Gpus.Add(new GpuInfo { Name = "AMD Radeon RX 7800 XT", Manufacturer = "AMD", DriverVersion = "32.0.11021.1011" });
        profile.Monitors.Add(new MonitorInfo { Name = "Monitor", RefreshRate = 144 });

        // An empty probe snapshot means there is no RAM slot or channel data, so the memory check
        // relies on the profile alone.
        var checks = await new PostFormatReadinessService().AnalyzeAsync(profile, new HealthHardwareProbeSnapshot());

        // Later assertions index checks by position (0, 1, 4). Reordering the checks breaks this
        // test, not just this line.
        Assert.Equal(["chipset-amd", "graphics-amd", "memory-profile", "resizable-bar", "display-refresh", "windows-driver-updates"], checks.Select(check => check.Id));
        var chipset = checks[0];
        Assert.Equal("Recomendado", chipset.Status);
        Assert.Equal("InstallAmdChipset", chipset.ActionType);
        // The page path is built from the detected socket and chipset (AM5 and B650E, taken from
        // the board model B650E). IsExactAmdChipsetPage must accept it.
        Assert.Equal("https://www.amd.com/en/support/downloads/drivers.html/chipsets/am5/b650e.html", chipset.OfficialUrl);
        Assert.True(PostFormatReadinessService.IsExactAmdChipsetPage(chipset.OfficialUrl));
        Assert.Equal("Correcto", checks[1].Status);
        // Display modes are not published off Windows: the check stays unverified and counts the inventory.
        Assert.Equal("No comprobado", checks[4].Status);
        Assert.Contains("Monitores detectados por inventario: 1", checks[4].Evidence);
    }

    [Fact]
    public void DetectPlatform_ResolvesAmdAndIntelChipsetsAndSockets()
    {
        var service = new PostFormatReadinessService();

        var amd = service.DetectPlatform(Desktop("AMD Ryzen 5 5600X", "Micro-Star", "MAG X570S TOMAHAWK"));
        // Socket and chipset come from the board model (X570). A retail board vendor gives no OEM
        // flag and an empty catalog id.
        Assert.Equal(("AMD", "AM4", "X570", false, ""), (amd.CpuVendor, amd.Socket, amd.Chipset, amd.IsOem, amd.CatalogId));

        // An empty board vendor and a board model with no chipset token still give an AMD result
        // from the CPU, but the chipset and page URL stay empty rather than guessed.
        var unknownBoard = service.DetectAmdPlatform(Desktop("AMD Ryzen 5 5600X", "", "Custom board"));
        Assert.True(unknownBoard.IsAmd);
        Assert.Equal("", unknownBoard.Chipset);
        Assert.Equal("", unknownBoard.OfficialPageUrl);

        var intel = service.DetectPlatform(Desktop("Intel(R) Core(TM) i7-14700K", "ASRock", "Z790 Pro RS"));
        // The non-AMD path resolves the socket and chipset from the Z790 board model and returns
        // its own catalog id. DetectAmdPlatform reports IsAmd false for the same profile.
        Assert.Equal(("Intel", "LGA1700", "Z790", false, "intel-dsa"), (intel.CpuVendor, intel.Socket, intel.Chipset, intel.IsOem, intel.CatalogId));
        Assert.False(service.DetectAmdPlatform(Desktop("Intel(R) Core(TM) i7-14700K", "ASRock", "Z790 Pro RS")).IsAmd);
    }

    [Fact]
    public async Task AnalyzeAsync_OemLaptop_UsesManufacturerSupportBeforeChipset()
    {
        // The board model contains a chipset token (B650), but the OEM manufacturer wins. The
        // platform maps to the vendor's support tool and page, not to a chipset package.
        var profile = Desktop("AMD Ryzen 7 7840HS", "Dell Inc.", "0XYZ12 B650", "Dell Inc.");
        // Setting PcSystemType to 2 is what makes IsPortable true for this profile.
        profile.ComputerSystem.PcSystemType = 2;
        Assert.True(profile.ComputerSystem.IsPortable);

        var service = new PostFormatReadinessService();
        var platform = service.DetectPlatform(profile);
        Assert.Equal(("Dell", "dell-supportassist", "https://www.dell.com/support/home/"), (platform.OemVendor, platform.CatalogId, platform.OfficialSupportUrl));
        Assert.True(service.DetectAmdPlatform(profile).IsPortable);

        // Without the vendor's support app, the first check is oem-support, recommended and
        // auto-fixable. Once InstalledApps lists the app, the same check becomes Correcto and no
        // longer offers a fix.
        var missing = (await service.AnalyzeAsync(profile, new HealthHardwareProbeSnapshot()))[0];
        Assert.Equal(("oem-support", "Recomendado", true), (missing.Id, missing.Status, missing.CanAutoFix));

        profile.InstalledApps.Add(new InstalledProgramInfo { Name = "Dell SupportAssist", Version = "4.0" });
        var installed = (await service.AnalyzeAsync(profile, new HealthHardwareProbeSnapshot()))[0];
        Assert.Equal(("oem-support", "Correcto", false), (installed.Id, installed.Status, installed.CanAutoFix));
    }

    [Fact]
    public async Task AnalyzeAsync_MemoryProfile_FlagsSlowConfiguredSpeedAndAcceptsConfirmedChannels()
    {
        var service = new PostFormatReadinessService();
        // The CPU and blank board match no chipset rule, so only the generic checks carry meaning
        // here.
        var profile = Desktop("Qualcomm Snapdragon X Elite", "", "");
        profile.Ram.ModuleCount = 2;

        // Both slots report 6000 but run at 4800. That 1200 MT/s gap is flagged as a probable
        // limitation and a confirmed problem.
        var slow = new HealthHardwareProbeSnapshot { RamSlotsUsed = 2, RamSlots = [new() { SpeedMhz = 6000, ConfiguredClockSpeedMhz = 4800 }, new() { SpeedMhz = 6000, ConfiguredClockSpeedMhz = 4800 }] };
        var slowCheck = (await service.AnalyzeAsync(profile, slow)).Single(check => check.Id == "memory-profile");
        Assert.Equal("Limitación probable", slowCheck.Status);
        Assert.True(slowCheck.IsConfirmedProblem);

        // Without slot data the profile's uniform speeds are used; within 200 MT/s is not flagged.
        profile.Ram.ReportedSpeedMhz = 3200;
        profile.Ram.ConfiguredSpeedMhz = 3066;
        // With the speed gap inside tolerance, the status follows RamChannelConfidence: "Alta"
        // with a confirmed status gives Correcto, while "Media" leaves it unverified.
        var confirmed = new HealthHardwareProbeSnapshot { RamChannelConfidence = "Alta", RamChannelStatus = "Dual channel activo confirmado" };
        Assert.Equal("Correcto", (await service.AnalyzeAsync(profile, confirmed)).Single(check => check.Id == "memory-profile").Status);
        var unconfirmed = new HealthHardwareProbeSnapshot { RamChannelConfidence = "Media" };
        Assert.Equal("No comprobado", (await service.AnalyzeAsync(profile, unconfirmed)).Single(check => check.Id == "memory-profile").Status);
    }

    [Fact]
    public async Task AnalyzeAsync_ResizableBar_NeedsExactlyOneDedicatedGpu()
    {
        var service = new PostFormatReadinessService();
        var profile = Desktop("Qualcomm Snapdragon X Elite", "", "");
        // The integrated GPU is not counted as dedicated. The one dedicated card makes the check
        // name its catalog tool, but it stays unverified.
        profile.Gpus.Add(new GpuInfo { Name = "Intel(R) UHD Graphics 770" });
        profile.Gpus.Add(new GpuInfo { Name = "NVIDIA GeForce RTX 4070", DriverVersion = "32.0.15.6094" });
        var single = (await service.AnalyzeAsync(profile, new())).Single(check => check.Id == "resizable-bar");
        Assert.Equal(("Resizable BAR", "No comprobado", "nvidia-app"), (single.Title, single.Status, single.RelatedCatalogId));
        Assert.Contains("familia que puede usar", single.Summary);

        // A second dedicated GPU changes the summary to the several-GPU wording, since the check
        // needs exactly one.
        profile.Gpus.Add(new GpuInfo { Name = "AMD Radeon RX 7600" });
        var several = (await service.AnalyzeAsync(profile, new())).Single(check => check.Id == "resizable-bar");
        Assert.Contains("varias GPU dedicadas", several.Summary);
    }

    [Fact]
    public void AnalyzeGraphics_UsesInventoryDriversAndRejectsBasicDisplayAdapter()
    {
        var profile = new PcProfile();
        // The inventory entry has no usable version, so AnalyzeGraphics falls back to the Drivers
        // list. The evidence quotes the display driver's version, not the audio device's version
        // from the same provider.
        profile.Gpus.Add(new GpuInfo { Name = "NVIDIA GeForce RTX 3060", DriverVersion = "No disponible" });
        profile.Drivers.Add(new DriverInfo { DeviceName = "NVIDIA High Definition Audio", Provider = "NVIDIA", Version = "1.3.40.14" });
        profile.Drivers.Add(new DriverInfo { DeviceName = "NVIDIA GeForce RTX 3060", Provider = "NVIDIA", Version = "32.0.15.6094" });
        var nvidia = Assert.Single(PostFormatReadinessService.AnalyzeGraphics(profile));
        Assert.Equal("Correcto", nvidia.Status);
        Assert.Contains("versión: 32.0.15.6094", nvidia.Evidence);

        var generic = new PcProfile();
        // The basic display adapter name marks a generic driver even though a manufacturer and
        // version are set. The result is a confirmed, auto-fixable problem.
        generic.Gpus.Add(new GpuInfo { Name = "Microsoft Basic Display Adapter", Manufacturer = "Intel", DriverVersion = "10.0.22621.1" });
        var intel = Assert.Single(PostFormatReadinessService.AnalyzeGraphics(generic));
        Assert.Equal(("Requiere atención", true, true), (intel.Status, intel.IsConfirmedProblem, intel.CanAutoFix));
    }
}
