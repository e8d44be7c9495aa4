/*
 * Tests for the static PostGameSlowdownDiagnosticService.Evaluate. It takes the leftover process
 * targets, a runtime snapshot, crash evidence, a crash report and the current time, and returns
 * one diagnostic row. When the row offers recovery, its ActionData is decoded with
 * PostGameSlowdownPlanCodec to check what the plan carries. Null inputs give an unverified row
 * instead of a verdict.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class PostGameSlowdownDiagnosticServiceTests
{
    /// <summary>
    /// A fixed clock makes the crash age deterministic. The shared crash report is 20 minutes old,
    /// which counts as recent.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 22, 0, 0, TimeSpan.FromHours(-3));

    private static readonly GameCrashReport CrashReport = new()
    {
        CrashDetected = true, GameName = "VALORANT", ProcessName = "VALORANT-Win64-Shipping", CrashTime = Now.AddMinutes(-20)
    };

    [Fact]
    public void HungGameProcessLeftBehindGivesRecoveryRow()
    {
        var target = new PostGameSlowdownProcessTarget { Name = "VALORANT-Win64-Shipping", ProcessId = 4242, StartedAt = Now.AddHours(-1) };
        var runtime = new HealthRuntimeSnapshot { CpuUsagePercent = 88, RamUsagePercent = 70, DiskUsagePercent = 12 };

        // A leftover game process plus a pending restart gives a problem row with the recovery
        // action. The plan takes the game name from the crash report and records CPU 88 as its
        // load before recovery.
        var row = PostGameSlowdownDiagnosticService.Evaluate([target], runtime, new GameCrashEvidenceSnapshot { PendingRestart = true }, CrashReport, Now);

        Assert.Equal("post-game-slowdown", row.Id);
        Assert.True(row.IsProblem);
        Assert.Equal("Problema detectado", row.Status);
        Assert.Equal("RecoverPostGameSlowdown", row.ActionType);
        Assert.True(PostGameSlowdownPlanCodec.TryDecode(row.ActionData, out var plan));
        Assert.Equal("VALORANT", plan.GameName);
        Assert.Equal(4242, Assert.Single(plan.ProcessTargets).ProcessId);
        Assert.True(plan.PendingRestart);
        // An explicit target is present, so the plan does not also ask for a general process
        // review.
        Assert.False(plan.ReviewProcesses);
        Assert.Equal(88, plan.CpuBefore);
    }

    [Fact]
    public void MemoryPressureCountsOnlyRightAfterACrash()
    {
        var runtime = new HealthRuntimeSnapshot { RamUsagePercent = 94 };

        // With no targets, RAM at 94 percent counts only next to a recent crash. The plan then
        // asks for a process review and lists no targets.
        var afterCrash = PostGameSlowdownDiagnosticService.Evaluate([], runtime, new GameCrashEvidenceSnapshot(), CrashReport, Now);
        var noCrash = PostGameSlowdownDiagnosticService.Evaluate([], runtime, new GameCrashEvidenceSnapshot(), new GameCrashReport(), Now);
        var oldCrash = PostGameSlowdownDiagnosticService.Evaluate([], runtime, new GameCrashEvidenceSnapshot(),
            new GameCrashReport { CrashDetected = true, CrashTime = Now.AddDays(-1) }, Now);

        Assert.Equal("Atención", afterCrash.Status);
        Assert.True(PostGameSlowdownPlanCodec.TryDecode(afterCrash.ActionData, out var plan));
        Assert.True(plan.ReviewProcesses);
        Assert.Empty(plan.ProcessTargets);
        // Without a crash, or with a crash a day old, the same RAM reading is Correcto with only a
        // Details action.
        Assert.All([noCrash, oldCrash], row => Assert.Equal(("Correcto", false, "Details"), (row.Status, row.IsProblem, row.ActionType)));
    }

    [Fact]
    public void UnreadableProcessesOrCountersAreNotChecked()
    {
        // A null process list or null counters give an unverified, unavailable row. This holds
        // even with high RAM and a recent crash.
        var noProcesses = PostGameSlowdownDiagnosticService.Evaluate(null, new HealthRuntimeSnapshot { RamUsagePercent = 95 }, new GameCrashEvidenceSnapshot(), CrashReport, Now);
        var noCounters = PostGameSlowdownDiagnosticService.Evaluate([], null, new GameCrashEvidenceSnapshot(), CrashReport, Now);

        Assert.All([noProcesses, noCounters], row => Assert.Equal(("No comprobado", false, false), (row.Status, row.Available, row.IsProblem)));
    }
}
