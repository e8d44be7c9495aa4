/*
 * Tests for shared helpers: AppLogger's line format and its refusal to throw,
 * UserFriendlyExplanationService's RAM speed and startup wording, and GameSafeModeService.Evaluate
 * on a list of process names.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class SharedServicesTests
{
    [Fact]
    public void LoggerAppendsErrorsToTheLogFile()
    {
        // The folder does not exist yet, so the logger must create it before the first write.
        var path = Path.Combine(Path.GetTempPath(), "postfor-log-" + Guid.NewGuid().ToString("N"), "postfor.log");
        try
        {
            var logger = new AppLogger(path);
            logger.Write("[Startup] inicio");
            logger.Error("No se pudo interpretar el JSON", new InvalidOperationException("roto"));

            var lines = File.ReadAllLines(path);
            // Each line starts with the time in brackets. Error appends "[ERROR]", the message,
            // then the exception type and message.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\] \[Startup\] inicio$", lines[0]);
            Assert.EndsWith("[ERROR] No se pudo interpretar el JSON: System.InvalidOperationException: roto", lines[1]);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }

    [Fact]
    public void LoggerNeverThrowsWhenTheFileCannotBeWritten()
    {
        // GetTempFileName creates a file. Using that file as a directory makes the log path
        // unwritable, and the test passes only if Write swallows the failure.
        var blocker = Path.GetTempFileName();
        try
        {
            new AppLogger(Path.Combine(blocker, "postfor.log")).Write("sin carpeta");
        }
        finally
        {
            File.Delete(blocker);
        }
    }

    [Theory]
    [InlineData(4800, 6000, 2, "por debajo")]
    [InlineData(3600, 3200, 2, "por encima")]
    [InlineData(5900, 6000, 2, "a la velocidad que reporta el módulo")]
    [InlineData(null, 6000, 2, "no publicó ambas velocidades")]
    public void RamSpeedFollowsTheReadinessRule(int? configured, int? reported, int modules, string expected)
    {
        // Rows: 4800 against 6000 is below, 3600 against 3200 is above, 5900 against 6000 is
        // within tolerance, and a missing configured speed is reported as unknown. The text always
        // starts with the given description.
        var explanation = UserFriendlyExplanationService.RamSpeed(configured, reported, modules, "16 GB DDR5");

        Assert.Equal("Velocidad de la memoria RAM", explanation.Title);
        Assert.StartsWith("16 GB DDR5.", explanation.Simple);
        Assert.Contains(expected, explanation.Simple);
        // With two modules the text never mentions a single module.
        Assert.DoesNotContain("un solo módulo", explanation.Simple);
    }

    [Fact]
    public void SingleRamModuleAndOneDriveStateAreExplained()
    {
        // One module adds the single-module remark. The startup explanation words the enabled and
        // disabled states differently.
        Assert.Contains("un solo módulo", UserFriendlyExplanationService.RamSpeed(3200, 3200, 1, "8 GB DDR4").Simple);
        Assert.Contains("se inicia con Windows", UserFriendlyExplanationService.OneDriveStartup(true).Simple);
        Assert.Contains("no se inicia con Windows", UserFriendlyExplanationService.OneDriveStartup(false).Simple);
    }

    [Fact]
    public void GameSafeModeProtectsARunningGameButNotItsCrashReporter()
    {
        // A running game process activates safe mode under its game name. The crash reporter alone
        // leaves the state Inactive.
        var active = GameSafeModeService.Evaluate(["explorer", "VALORANT-Win64-Shipping", "Discord"]);
        var inactive = GameSafeModeService.Evaluate(["explorer", "CrashReportClient"]);

        Assert.Equal(new GameSafeModeState(true, "VALORANT"), active);
        Assert.Equal(GameSafeModeState.Inactive, inactive);
    }
}
