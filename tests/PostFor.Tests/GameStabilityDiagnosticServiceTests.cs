/*
 * Runs GameStabilityDiagnosticService.AnalyzeAsync where Windows evidence cannot be read. It
 * checks that the service returns two unchecked rows with a details action and never a healthy
 * status, while LastReport keeps the insufficient-information report.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class GameStabilityDiagnosticServiceTests
{
    [Fact]
    public async Task UnreadableWindowsEvidenceGivesUncheckedRowsNotHealthyOnes()
    {
        // Off Windows the evidence script cannot run, so the report has only collection errors.
        var service = new GameStabilityDiagnosticService();

        var rows = await service.AnalyzeAsync();

        Assert.Equal(["game-stability", "post-game-slowdown"], rows.Select(row => row.Id));
        Assert.Equal("Información insuficiente", service.LastReport!.Status);
        Assert.Equal(("No comprobado", false, false, "Details"), (rows[0].Status, rows[0].Available, rows[0].IsProblem, rows[0].ActionType));
        Assert.NotEqual("Correcto", rows[1].Status);
    }
}
