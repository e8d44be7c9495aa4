/*
 * Tests BottleneckAnalysisService.Analyze on synthetic profiles. The Profile helper sets only
 * drive C: as the system drive with a 500 GiB volume, 16 GiB of DDR5 with a chosen module count
 * and speeds, and one monitor. Findings carry their evidence text and are ordered by severity,
 * most severe first and informational last. One test places every value just inside the health
 * thresholds. Unknown data must not be reported as a problem, and an empty profile must not be
 * reported as healthy.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class BottleneckAnalysisServiceTests
{
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// freeBytes of -1 stands for unknown space, and null speeds stand for speeds that were not
    /// reported.
    /// </summary>
    private static PcProfile Profile(long freeBytes, int? configured, int? reported, int modules, int currentHz, int maxHz)
    {
        var profile = new PcProfile();
        profile.OperatingSystem.SystemDrive = "C:";
        profile.Volumes.Add(new VolumeInfo { DriveLetter = "C:", SizeBytes = 500 * GiB, FreeBytes = freeBytes });
        profile.Ram = new RamInfo { TotalBytes = 16 * GiB, ModuleCount = modules, MemoryType = "DDR5", ConfiguredSpeedMhz = configured, ReportedSpeedMhz = reported };
        profile.Monitors.Add(new MonitorInfo { Name = "Monitor", RefreshRate = currentHz, MaxRefreshRateAtCurrentResolution = maxHz });
        return profile;
    }

    [Fact]
    public void FindingsCarryEvidenceAndTheMostSevereComesFirst()
    {
        // 40 of 500 GiB is 8% free and leads as the high-severity storage finding. RAM configured
        // at 4800 against 6000 MT/s, 60 of 144 Hz, 9 startup entries and a single module each add
        // a finding.
        var findings = new BottleneckAnalysisService().Analyze(Profile(40 * GiB, 4800, 6000, 1, 60, 144), activeStartupApps: 9);

        Assert.Equal("Alto", findings[0].Severity);
        Assert.Equal("Almacenamiento", findings[0].Area);
        Assert.Contains("8% libre", findings[0].Evidence);
        Assert.Contains(findings, item => item.Evidence.Contains("4800 MT/s") && item.Evidence.Contains("6000 MT/s"));
        Assert.Contains(findings, item => item.Area == "Pantalla" && item.Evidence.Contains("60 Hz"));
        Assert.Contains(findings, item => item.Evidence.Contains("9 entradas"));
        Assert.Contains(findings, item => item.Finding == "La memoria usa un solo módulo");
        Assert.Equal("Informativo", findings[^1].Severity);
    }

    [Fact]
    public void ValuesInsideTheHealthThresholdsGiveNoFinding()
    {
        // 20% free, configured + 200 = reported, max = current + 9, 7 startup apps, two modules.
        var findings = new BottleneckAnalysisService().Analyze(Profile(100 * GiB, 5800, 6000, 2, 135, 144), activeStartupApps: 7);

        // With nothing wrong the result is one "Sin hallazgos" entry, not an empty list.
        Assert.Equal("Sin hallazgos", Assert.Single(findings).Finding);
    }

    [Fact]
    public void UnknownFreeSpaceIsNotReportedAsFull()
    {
        // Free space of -1 must not be read as a full disk.
        var findings = new BottleneckAnalysisService().Analyze(Profile(-1, null, null, 2, 0, 0), activeStartupApps: 0);

        Assert.DoesNotContain(findings, item => item.Area == "Almacenamiento");
    }

    [Fact]
    public void AProfileWithoutHardwareDataIsNotCalledFine()
    {
        var findings = new BottleneckAnalysisService().Analyze(new PcProfile(), activeStartupApps: 0);

        // An empty profile gives the single "not analyzed yet" finding instead of "Sin hallazgos".
        Assert.Equal("El PC aún no se ha analizado", Assert.Single(findings).Finding);
    }
}
