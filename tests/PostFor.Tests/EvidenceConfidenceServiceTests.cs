/*
 * Tests EvidenceConfidenceService, which grades a change transaction from its items' Verified
 * flags and its before and after baselines into the bands "Sin datos", "Baja", "Media" and "Alta".
 * The helpers build a baseline from counts and flags, and a transaction with one item per bool,
 * where null leaves a snapshot out.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class EvidenceConfidenceServiceTests
{
    private static SystemBaseline Baseline(int devices = 0, int display = 0, int shutdowns = 0, bool complete = true, bool pendingRestart = false)
        => new() { DeviceIssueCount = devices, DisplayRecoveryCount24Hours = display, UnexpectedShutdownCount24Hours = shutdowns, IsComplete = complete, PendingRestart = pendingRestart };

    private static SafeChangeTransaction Transaction(SystemBaseline? before, SystemBaseline? after, params bool[] verified) => new()
    {
        Items = verified.Select(value => new SafeChangeItem { Verified = value }).ToList(),
        Before = before is null ? null : new SystemEvidenceSnapshot { Baseline = before },
        After = after is null ? null : new SystemEvidenceSnapshot { Baseline = after }
    };

    [Fact]
    public void BandsFollowItemsAndBaselines()
    {
        var service = new EvidenceConfidenceService();

        // A transaction with no items gives "Sin datos".
        Assert.Equal("Sin datos", service.EvaluateTransaction(Transaction(Baseline(), Baseline())));
        // All items verified and counts unchanged gives "Alta", even when a device error already
        // existed before.
        Assert.Equal("Alta", service.EvaluateTransaction(Transaction(Baseline(devices: 1), Baseline(devices: 1), true, true)));
        // One unverified item, or display recoveries rising from 0 to 2, lowers the band to
        // "Baja".
        Assert.Equal("Baja", service.EvaluateTransaction(Transaction(Baseline(), Baseline(), true, false)));
        Assert.Equal("Baja", service.EvaluateTransaction(Transaction(Baseline(display: 0), Baseline(display: 2), true)));
        // A pending restart afterwards, an incomplete later baseline, even one with 5 shutdowns,
        // or a missing before snapshot each cap the band at "Media".
        Assert.Equal("Media", service.EvaluateTransaction(Transaction(Baseline(), Baseline(pendingRestart: true), true)));
        Assert.Equal("Media", service.EvaluateTransaction(Transaction(Baseline(), Baseline(complete: false, shutdowns: 5), true)));
        Assert.Equal("Media", service.EvaluateTransaction(Transaction(null, Baseline(), true)));
    }

    [Fact]
    public void BaselineComparisonNamesTheCounts()
    {
        // CompareBaselines returns whether anything got worse, plus a text naming each changed
        // count as old → new.
        var (worsened, detail) = new EvidenceConfidenceService().CompareBaselines(Baseline(devices: 0), Baseline(devices: 1));

        Assert.True(worsened);
        Assert.Contains("Dispositivos con error: 0 → 1", detail);
    }
}
