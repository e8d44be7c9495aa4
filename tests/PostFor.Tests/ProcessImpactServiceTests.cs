/*
 * Tests for ProcessImpactService. GetHeavyProcesses reads the live process list, so that test only
 * checks invariants: at most eight entries, each at least 512 MiB, heaviest first. The static
 * SelectHeavyProcesses takes name and byte samples plus the app's own process name, so its
 * grouping, threshold, exclusions and cap can be traced exactly.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public class ProcessImpactServiceTests
{
    private const long MiB = 1024 * 1024;

    [Fact]
    public void GetHeavyProcesses_ListsOnlyHeavyProcessesHeaviestFirst()
    {
        // The names depend on the machine running the test, so only the size, threshold and order
        // are asserted.
        var processes = new ProcessImpactService().GetHeavyProcesses();

        Assert.True(processes.Count <= 8);
        Assert.All(processes, process => Assert.True(process.MemoryBytes >= 512 * MiB));
        Assert.Equal(processes.OrderByDescending(process => process.MemoryBytes).Select(process => process.Name), processes.Select(process => process.Name));
    }

    [Fact]
    public void SelectHeavyProcesses_GroupsByNameAppliesThresholdSkipsSystemAndSorts()
    {
        (string, long)[] samples =
        [
            ("chrome", 300 * MiB), ("Chrome", 300 * MiB), ("steam", 511 * MiB), ("Memory Compression", 2048 * MiB),
            ("PostFor", 1024 * MiB), ("Code", 1536 * MiB), ("obs64", 512 * MiB),
            .. Enumerable.Range(0, 10).Select(index => ($"game{index}", (700 + index) * MiB))
        ];

        // Tracing the samples: "chrome" and "Chrome" merge into 600 MiB; steam at 511 MiB is below
        // the threshold; Memory Compression and the app's own "PostFor" are skipped. The cap of
        // eight then keeps Code (1536) and game9 down to game3, so chrome and obs64 fall off.
        var heavy = ProcessImpactService.SelectHeavyProcesses(samples, "PostFor");

        Assert.Equal(8, heavy.Count);
        Assert.Equal(["Code", "game9", "game8", "game7", "game6", "game5", "game4", "game3"], heavy.Select(process => process.Name));
        // The first seven samples keep Code, the merged chrome entry and obs64. Obs64 sits at
        // exactly 512 MiB, which shows the threshold is inclusive.
        var grouped = ProcessImpactService.SelectHeavyProcesses(samples.Take(7), "PostFor");
        Assert.Equal(["Code", "chrome", "obs64"], grouped.Select(process => process.Name));
        // 1536 MiB shows as "1.5 GB", while 600 and 512 MiB stay in MB.
        Assert.Equal(("1.5 GB", "600 MB", "512 MB"), (grouped[0].MemoryText, grouped[1].MemoryText, grouped[2].MemoryText));
    }
}
