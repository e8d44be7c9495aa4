/*
 * Checks the pure parsing helpers behind several Windows probes, fed captured command output. The
 * security probe's JSON, power-plan and TRIM text, nvidia-smi CSV, GPU temperature selection and
 * display refresh-rate lookup are each checked on good and failing input.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class WindowsProbeParsingTests
{
    [Fact]
    public void SecurityHealthService_ParsesScriptJsonPowercfgAndFsutil()
    {
        // TrimText holds both NTFS and ReFS lines. AutomaticManagedPageFile is an explicit null
        // and TpmReady is absent. PowerScheme uses Spanish powercfg wording.
        const string output = """
            {"DefenderEnabled":false,"RealTimeProtectionEnabled":true,"FirewallEnabled":true,"PendingWindowsUpdates":3,"PendingDriverUpdates":0,
             "TrimText":"NTFS DisableDeleteNotify = 1  (Habilitado)\nReFS DisableDeleteNotify = 0  (Deshabilitado)","GameModeEnabled":true,
             "PageFileEnabled":true,"PageFileAllocatedMb":4096,"AutomaticManagedPageFile":null,
             "PowerScheme":"GUID del plan de energía: a1841308-3541-4fab-bc81-f71556f20b4a  (Economizador)","Errors":["Firewall de Windows no respondió: x"]}
            """;
        var snapshot = new HealthProbeSnapshot();

        Assert.True(SecurityHealthService.ApplyJson(snapshot, output));

        Assert.Equal((false, true, 3, 0), (snapshot.DefenderEnabled, snapshot.RealTimeProtectionEnabled, snapshot.PendingWindowsUpdates, snapshot.PendingDriverUpdates));
        // NTFS DisableDeleteNotify = 1 gives TRIM off, even though the ReFS line says 0. A JSON
        // null and a missing key both leave the field null.
        Assert.Equal((false, true, null, null), (snapshot.TrimEnabled, snapshot.GameModeEnabled, snapshot.AutomaticManagedPageFile, snapshot.TpmReady));
        // The plan name is taken from the parentheses and the GUID from the text before it.
        Assert.Equal(("Economizador", "a1841308-3541-4fab-bc81-f71556f20b4a"), (snapshot.PowerPlan, snapshot.PowerPlanGuid));
        Assert.Single(snapshot.Errors);

        // Output with no GUID gives "No disponible" and an empty GUID.
        Assert.Equal(("No disponible", ""), SecurityHealthService.ParsePowerPlan("Acceso denegado."));
        Assert.True(SecurityHealthService.ParseTrim("DisableDeleteNotify = 0", null));
        // With no usable text, the numeric fallback decides: 1 gives false.
        Assert.False(SecurityHealthService.ParseTrim("", 1));
        // An error message with no DisableDeleteNotify value gives null rather than a guess.
        Assert.Null(SecurityHealthService.ParseTrim("Error: acceso denegado", null));
        Assert.False(SecurityHealthService.ApplyJson(new HealthProbeSnapshot(), ""));
    }

    [Fact]
    public void NvidiaSmiProbe_ParsesFirstCsvLine()
    {
        // Only the first line is read. "[N/A]" in a numeric column becomes null instead of failing
        // the parse.
        var info = NvidiaSmiProbe.ParseCsv("NVIDIA GeForce RTX 3060, 566.14, 47, 5, 12288, 1024, [N/A], 210, 7501\nNVIDIA second, 1, 2, 3, 4, 5, 6, 7, 8\n");

        Assert.NotNull(info);
        Assert.Equal(("NVIDIA SMI", "NVIDIA GeForce RTX 3060", "566.14"), (info.Provider, info.Name, info.DriverVersion));
        Assert.Equal((47d, 5d, 12288d, null, 7501d), (info.TemperatureCelsius, info.UtilizationPercent, info.MemoryTotalMb, info.PowerWatts, info.MemoryClockMhz));
        // An error message in place of CSV gives null.
        Assert.Null(NvidiaSmiProbe.ParseCsv("NVIDIA-SMI has failed because it couldn't communicate with the NVIDIA driver."));
    }

    [Fact]
    public void GpuTemperatureAndDisplayProbes_SelectHottestReadingAndBestRate()
    {
        WindowsGpuTemperatureReading[] readings = [new("iGPU", 55), new("dGPU A", 71.5), new("dGPU B", 71.5)];
        // The hottest reading wins, and on a 71.5 tie the earlier adapter is kept.
        Assert.Equal("dGPU A", WindowsGpuTemperatureProbe.SelectSummaryReading(readings)!.AdapterName);
        Assert.Null(WindowsGpuTemperatureProbe.SelectSummaryReading([]));

        (int, int, int)[] modes = [(1920, 1080, 60), (1920, 1080, 165), (2560, 1440, 240), (1920, 1080, 1)];
        // Of the 1920x1080 modes at 60, 165 and 1 Hz, the highest is 165. A resolution with no
        // modes gives 0.
        Assert.Equal(165, DisplayModeProbeService.MaxRefreshRateAt(modes, 1920, 1080));
        Assert.Equal(0, DisplayModeProbeService.MaxRefreshRateAt(modes, 1280, 720));
    }
}
