/*
 * Tests ChangeTimelineService, which writes entries as JSON lines to safety/timeline.jsonl under
 * the folder it is given. A new instance over the same folder reads everything back, so the file
 * is the only store. ReadRecentAsync returns the newest entries first. FindNearAsync returns
 * entries within an inclusive window, closest first, and skips lines it cannot parse.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class ChangeTimelineServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-timeline-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task EntriesSurviveARestartNewestFirst()
    {
        var service = new ChangeTimelineService(_folder);
        var start = DateTimeOffset.Now.AddHours(-1);
        // AppendAsync returns the stored entry with a generated Id, and that Id must survive the
        // round trip.
        var first = await service.AppendAsync(new TimelineEntry { Timestamp = start, Kind = TimelineEventKind.DriverChange, Title = "Instalar chipset", Confidence = "Media" });
        await service.AppendAsync(new TimelineEntry { Timestamp = start.AddMinutes(10), Kind = TimelineEventKind.Verification, Title = "Comprobado" });

        // A second instance stands in for a restart.
        var restarted = new ChangeTimelineService(_folder);
        var entries = await restarted.ReadRecentAsync(10);

        Assert.Equal(["Comprobado", "Instalar chipset"], entries.Select(entry => entry.Title));
        Assert.False(string.IsNullOrWhiteSpace(first.Id));
        Assert.Equal(first.Id, entries[1].Id);
        Assert.Equal(TimelineEventKind.DriverChange, entries[1].Kind);
        // KindDisplay gives the Spanish label for the stored kind.
        Assert.Equal("Cambio de driver", entries[1].KindDisplay);
    }

    [Fact]
    public async Task FindNearIncludesTheEdgeAndTheEntryItselfClosestFirstAndSkipsBrokenLines()
    {
        var service = new ChangeTimelineService(_folder);
        // A fixed UTC centre keeps every distance exact.
        var center = new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
        await service.AppendAsync(new TimelineEntry { Timestamp = center, Title = "Elegido" });
        // Exactly 90 minutes away sits on the window's edge and must be included. The entry at 91
        // minutes falls outside.
        await service.AppendAsync(new TimelineEntry { Timestamp = center.AddMinutes(90), Title = "Borde" });
        await service.AppendAsync(new TimelineEntry { Timestamp = center.AddMinutes(-30), Title = "Cerca" });
        await service.AppendAsync(new TimelineEntry { Timestamp = center.AddMinutes(91), Title = "Fuera" });
        // A broken line written straight into the file must be skipped without failing the search.
        File.AppendAllText(Path.Combine(_folder, "safety", "timeline.jsonl"), "{ roto\n");

        var near = await service.FindNearAsync(center, TimeSpan.FromMinutes(90));

        // Sorted by distance from the centre: 0, then 30, then 90 minutes.
        Assert.Equal(["Elegido", "Cerca", "Borde"], near.Select(entry => entry.Title));
    }
}
