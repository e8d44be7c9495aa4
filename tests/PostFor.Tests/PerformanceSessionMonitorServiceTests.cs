/*
 * Tests for PerformanceSessionMonitorService, run against a private temp folder that Dispose
 * deletes. Each test feeds the same HealthRuntimeSnapshot to CaptureAsync several times and reads
 * the result back through GetIncidents, StopAsync and BuildBackgroundSafeSummary. An incident is
 * raised only once a high reading has lasted three samples. It is also written as a JSON line to
 * an incidents-*.jsonl file, and Reset clears it. Samples still count when Start was never called.
 */
using System.Text.Json;
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class PerformanceSessionMonitorServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and never sees
    /// another test's incident files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-monitor-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task RecordedSessionKeepsSustainedRamIncidentUntilReset()
    {
        var monitor = new PerformanceSessionMonitorService(_folder);
        monitor.Start("diagnóstico manual");
        var ramFull = new HealthRuntimeSnapshot { CpuUsagePercent = 40, RamUsagePercent = 93, DiskUsagePercent = 10 };

        await monitor.CaptureAsync(ramFull);
        // The first two high-RAM samples leave the incident count at zero.
        var beforeThird = await monitor.CaptureAsync(ramFull);
        // The third consecutive sample crosses the threshold, so this result carries one incident
        // and a performance signal.
        var third = await monitor.CaptureAsync(ramFull);
        var session = await monitor.StopAsync();

        Assert.Equal(0, beforeThird.IncidentCount);
        Assert.Equal((1, true), (third.IncidentCount, third.HasPerformanceSignal));
        var incident = Assert.Single(monitor.GetIncidents());
        Assert.Equal("RAM alta", incident.Type);
        Assert.Equal(third.SessionId, incident.SessionId);
        Assert.False(monitor.IsRecording);
        Assert.Equal((3, 1), (session.SampleCount, session.IncidentCount));
        // Assert.Single fails if the monitor wrote more than one incidents file or more than one
        // line, so the incident is persisted exactly once.
        var line = Assert.Single(File.ReadAllLines(Assert.Single(Directory.GetFiles(_folder, "incidents-*.jsonl"))));
        Assert.Equal("RAM alta", JsonSerializer.Deserialize<PerformanceIncident>(line)!.Type);

        // Reset must empty both the in-memory incident list and the count that the background
        // summary reports.
        monitor.Reset();

        Assert.Empty(monitor.GetIncidents());
        Assert.Equal(0, monitor.BuildBackgroundSafeSummary().IncidentCount);
    }

    [Fact]
    public async Task BackgroundSummaryKeepsRealCountsWithoutSampling()
    {
        var monitor = new PerformanceSessionMonitorService(_folder);
        var diskFull = new HealthRuntimeSnapshot { CpuUsagePercent = 20, RamUsagePercent = 50, DiskUsagePercent = 99 };
        // Start is never called here, yet all three disk-full samples are counted and they produce
        // one incident.
        for (var i = 0; i < 3; i++) await monitor.CaptureAsync(diskFull);

        var background = monitor.BuildBackgroundSafeSummary();

        Assert.Equal((3, 1, true), (background.SampleCount, background.IncidentCount, background.SafetyPaused));
        Assert.Equal("#B595FF", background.StatusColor);
        Assert.StartsWith("Disco saturado", background.LastIncident);
    }

    [Fact]
    public async Task StopWithoutRecordingReturnsCurrentSummary()
    {
        var monitor = new PerformanceSessionMonitorService(_folder);
        // StopAsync without a recording still returns the counts gathered so far, here one sample
        // and no incident.
        await monitor.CaptureAsync(new HealthRuntimeSnapshot { CpuUsagePercent = 10, RamUsagePercent = 30 });

        var summary = await monitor.StopAsync();

        Assert.Equal((1, 0), (summary.SampleCount, summary.IncidentCount));
        Assert.False(monitor.IsRecording);
    }
}
