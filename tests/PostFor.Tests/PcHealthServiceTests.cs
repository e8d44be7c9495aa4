/*
 * Runs the private static report builders of PcHealthService through reflection, using the results
 * of the real Windows probes, which return no data on other systems. It checks what is marked
 * unavailable, which quick-status items remain, and the per-category counts.
 */
using System.Reflection;
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class PcHealthServiceTests
{
    // AnalyzeAsync itself cannot run here: RuntimeUsageService calls kernel32 directly. The report
    // builders it runs next are fed with what the Windows probes return on Linux.
    private static T Build<T>(string method, params object[] arguments) =>
        (T)typeof(PcHealthService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    [Fact]
    public async Task Report_WithoutWindowsSources_MarksThemUnavailableAndHidesTheirQuickStatus()
    {
        var profile = new PcProfile { Cpu = new() { Name = "AMD Ryzen 5 5600X" } };
        var runtime = new HealthRuntimeSnapshot();
        var probe = await new SecurityHealthService().ReadSystemStateAsync();
        var hardware = await new HardwareHealthProbeService().ReadAsync(profile);
        var sensors = await new SensorService().ReadAvailableSensorsAsync();

        // A renamed builder makes GetMethod return null, so the test fails with a
        // NullReferenceException. An exception thrown by a builder arrives wrapped in
        // TargetInvocationException.
        var unavailable = Build<List<UnavailableHealthMetric>>("BuildUnavailableMetrics", profile, runtime, probe, hardware, sensors);
        var quickStatus = Build<List<HealthStatusItem>>("BuildQuickStatus", probe, hardware, 0);
        var categories = Build<List<HealthCategoryScore>>("BuildCategories", profile, runtime, probe, hardware, 0);

        string[] expected = ["Temperatura: Tarjeta gráfica", "SMART y vida útil del SSD", "Windows Update", "Modo Juego", "Aceleración del mouse", "Memoria virtual", "Integridad de memoria", "Monitores", "Comprobación de Windows", "Comprobación avanzada de hardware"];
        Assert.All(expected, name => Assert.Contains(unavailable, metric => metric.Name == name));
        // Quick status keeps only these three items, and entries whose source gave no data are
        // left out.
        Assert.Equal(["Drivers importantes", "Fuentes de monitoreo", "Análisis reciente"], quickStatus.Select(item => item.Name));
        Assert.Equal((1, 6), (categories.Single(item => item.Name == "Hardware").VerifiedMetrics, categories.Single(item => item.Name == "Seguridad").UnavailableMetrics));
        Assert.Equal(0, categories.Single(item => item.Name == "Rendimiento").VerifiedMetrics);
    }

    [Fact]
    public void QuickStatus_MouseAccelerationOff_IsTheGoodState()
    {
        // Acceleration off counts as the good state, so a false value must not be read as a
        // failure.
        var quickStatus = Build<List<HealthStatusItem>>("BuildQuickStatus", new HealthProbeSnapshot { MouseAccelerationEnabled = false }, new HealthHardwareProbeSnapshot(), 0);

        Assert.Equal("Good", quickStatus.Single(item => item.Name == "Aceleración del mouse").Status);
    }
}
