/*
 * Tests for ProcessService. They launch sh, so they need a POSIX shell. They cover the exit code
 * and output, stderr being appended after stdout, the whole process tree being killed when the
 * timeout in seconds expires, and a missing executable raising an error instead of returning empty
 * output.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class ProcessServiceTests
{
    [Fact]
    public async Task RunReturnsOutputAndExitCode()
    {
        // The script prints a line and exits with 3. Both values must come back together.
        var (exitCode, output) = await ProcessService.RunWithExitCodeAsync("sh", "-c \"echo hola; exit 3\"", 10);

        Assert.Equal(3, exitCode);
        Assert.Equal("hola", output.Trim());
    }

    [Fact]
    public async Task StandardErrorFollowsStandardOutput()
    {
        var output = await ProcessService.RunAsync("sh", "-c \"echo salida; echo fallo 1>&2\"", 10);

        // The stderr line arrives after the stdout line in the single returned string.
        Assert.Equal(["salida", "fallo"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public async Task ProcessTreeThatOutlivesItsTimeoutIsStopped()
    {
        var marker = Path.Combine(Path.GetTempPath(), "postfor-timeout-" + Guid.NewGuid().ToString("N"));

        // The subshell is a child of sh: only a whole-tree kill stops it from writing the marker.
        await Assert.ThrowsAsync<TimeoutException>(() => ProcessService.RunAsync("sh", $"-c \"(sleep 4; touch '{marker}') & wait\"", 1));
        // The wait outlasts the 1-second timeout plus the 4-second sleep, so the marker would
        // exist by now if the subshell had survived.
        await Task.Delay(TimeSpan.FromSeconds(4));

        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task MissingProgramThrowsInsteadOfReturningEmptyOutput()
    {
        // An unknown program must surface as a Win32Exception, not as empty output that callers
        // might read as success.
        await Assert.ThrowsAnyAsync<System.ComponentModel.Win32Exception>(() => ProcessService.RunAsync("postfor-no-such-program", "", 5));
    }
}
