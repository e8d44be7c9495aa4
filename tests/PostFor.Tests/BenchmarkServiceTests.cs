/*
 * Runs the real quick CPU test once. It checks that the score is a nonzero "puntos" value, that
 * the detail names the logical processor count as threads, and that the run finishes within three
 * seconds.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class BenchmarkServiceTests
{
    [Fact]
    public async Task QuickCpuTestReturnsAScoreWithinAboutASecond()
    {
        var started = DateTimeOffset.Now;

        var result = await new BenchmarkService().RunCpuQuickTestAsync();

        Assert.EndsWith(" puntos", result.Score);
        Assert.NotEqual("0 puntos", result.Score);
        Assert.Contains($"{Environment.ProcessorCount} hilos", result.Detail);
        Assert.True(DateTimeOffset.Now - started < TimeSpan.FromSeconds(3));
    }
}
