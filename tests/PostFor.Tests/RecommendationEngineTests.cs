/*
 * Tests for RecommendationEngine.Build, which turns a HardwareProfile into recommendation rows.
 * Rows are ordered by severity. Gaps between current and maximum values raise rows only beyond a
 * tolerance, and vendor names are deduplicated.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class RecommendationEngineTests
{
    [Fact]
    public void ProfileGivesDisplayMemoryGpuAndVendorRowsBySeverity()
    {
        var hardware = new HardwareProfile { HasNvidiaGpu = true, RamConfiguredSpeed = 4800, RamExpectedSpeed = 6000, MonitorCurrentHz = 60, MonitorMaxHz = 144 };
        hardware.Vendors.Add("Logitech");
        hardware.Vendors.Add("logitech");
        hardware.Vendors.Add("Intel");
        hardware.Vendors.Add("Realtek");

        // Expected order: refresh (60 against 144 Hz), memory (4800 against 6000), the GPU vendor
        // tool, then the vendor tools. Two vendor strings that differ only in case give one row,
        // and the audio vendor gives none.
        var rows = new RecommendationEngine().Build(hardware);

        Assert.Equal(["display-refresh", "memory-profile", "nvidia-app", "intel-dsa", "logitech-ghub"], rows.Select(row => row.Id));
        Assert.Equal("Usar 144 Hz en la pantalla", rows[0].Title);
        Assert.Equal("Informativo", rows[^1].Severity);
    }

    [Fact]
    public void GapsWithinTheToleranceGiveNoRows()
    {
        // A 200 MT/s gap and a 9 Hz gap are within tolerance.
        var hardware = new HardwareProfile { RamConfiguredSpeed = 5800, RamExpectedSpeed = 6000, MonitorCurrentHz = 135, MonitorMaxHz = 144 };

        Assert.Empty(new RecommendationEngine().Build(hardware));
        // Missing current values (left at zero) produce no rows rather than a comparison against
        // zero.
        Assert.Empty(new RecommendationEngine().Build(new HardwareProfile { RamExpectedSpeed = 6000, MonitorMaxHz = 144 }));
    }
}
