/*
 * Tests for SafeChangeTransactionService and EmergencyRecoveryService, which share one temp folder
 * and one ChangeTimelineService. A change goes from BeginAsync (Running) to
 * MarkAwaitingVerificationAsync, then to CompleteAsync (Verified or PartiallyVerified) or
 * MarkFailedAsync. Each step is stored on disk and logged to the timeline. Rollback only removes
 * packages that were added from an exact source and were absent before. RemoveItemAsync is
 * replaced so the tests record what would be removed instead of uninstalling anything.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

/// <summary>
/// Windows evidence cannot be read here, so every baseline comes back incomplete: that is the
/// path the service takes when PowerShell is unavailable.
/// </summary>
public sealed class SafeChangeTransactionServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-tx-" + Guid.NewGuid().ToString("N"));
    private readonly ChangeTimelineService _timeline;
    /// <summary>
    /// One evidence service is shared. Because it cannot read Windows here, baselines stay
    /// incomplete and the native check fails.
    /// </summary>
    private readonly SystemEvidenceService _evidence = new(new DriverRecoveryService());
    private readonly SafeChangeTransactionService _service;

    public SafeChangeTransactionServiceTests()
    {
        _timeline = new ChangeTimelineService(_folder);
        // The transaction service and the timeline write to the same folder, so a second service
        // built on that folder sees the same records.
        _service = new SafeChangeTransactionService(_folder, _timeline, _evidence, new EvidenceConfidenceService());
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private static SafeChangeRequest Request(params SafeChangeItem[] items) => new()
    {
        Module = "Drivers",
        Action = "Instalar AMD Chipset X670",
        Description = "Paquete oficial",
        RiskLevel = "Alto",
        Items = items.ToList()
    };

    [Fact]
    public async Task ChipsetChangeGoesFromRunningToVerifiedAndIsReadBack()
    {
        // The item was absent before and comes from an official installer, which is the case that
        // later needs verification.
        var tx = await _service.BeginAsync(Request(new SafeChangeItem { Id = "amd-chipset-x670", Kind = "OfficialDriverInstaller", WasInstalledBefore = false }));
        Assert.Equal(ChangeTransactionStatus.Running, tx.Status);
        Assert.NotNull(tx.Before);
        Assert.False(tx.Before!.Baseline!.IsComplete);

        await _service.MarkAwaitingVerificationAsync(tx, "Instalador abierto");
        // A fresh service instance reads the record from disk, which proves the awaiting state was
        // persisted and not just held in memory.
        var pending = (await new SafeChangeTransactionService(_folder, _timeline, _evidence, new EvidenceConfidenceService()).ReadRecentAsync(20)).Single();
        Assert.Equal(ChangeTransactionStatus.AwaitingVerification, pending.Status);

        var items = pending.Items.ToList();
        items[0].InstalledAfter = true;
        items[0].Verified = true;
        await _service.CompleteAsync(pending, items);

        Assert.Equal(ChangeTransactionStatus.Verified, pending.Status);
        // With the before-baseline incomplete, a fully verified change gets Media confidence
        // rather than Alta.
        Assert.Equal("Media", pending.Confidence);
        Assert.Equal(ChangeTransactionStatus.Verified, (await _service.ReadRecentAsync(20)).Single().Status);
        var timeline = await _timeline.ReadRecentAsync(10);
        Assert.Equal(TimelineEventKind.Verification, timeline[0].Kind);
        // The three lifecycle calls leave three timeline entries, and the newest one is the
        // verification.
        Assert.Equal(3, timeline.Count);
    }

    [Fact]
    public async Task FailedAndPartiallyVerifiedChangesAreRecorded()
    {
        var failed = await _service.BeginAsync(Request(new SafeChangeItem { Id = "a", Kind = "OfficialDriverInstaller" }));
        // The technical detail string is stored as given and read back unchanged.
        await _service.MarkFailedAsync(failed, "Permiso cancelado", "1223");
        // One verified item and one unverified item make the transaction PartiallyVerified with
        // Baja confidence.
        var partial = await _service.BeginAsync(Request(new SafeChangeItem { Id = "b", Verified = true }, new SafeChangeItem { Id = "c" }));
        await _service.CompleteAsync(partial, partial.Items);

        var stored = await _service.ReadRecentAsync(20);

        Assert.Equal(ChangeTransactionStatus.Failed, stored.Single(tx => tx.Id == failed.Id).Status);
        Assert.Equal("1223", stored.Single(tx => tx.Id == failed.Id).TechnicalDetail);
        Assert.Equal(ChangeTransactionStatus.PartiallyVerified, partial.Status);
        Assert.Equal("Baja", partial.Confidence);
        // The timeline entry for the failed change, whose title ends in "no completado", carries
        // Alta confidence.
        Assert.Equal("Alta", (await _timeline.ReadRecentAsync(10)).Single(entry => entry.Title.EndsWith("no completado")).Confidence);
    }

    [Fact]
    public async Task OnlyPackagesAddedFromAnExactSourceAreRolledBack()
    {
        var removed = new List<string>();
        // Replaces the real removal so nothing is uninstalled. Each call records the item's
        // SourceReference.
        _service.RemoveItemAsync = item =>
        {
            removed.Add(item.SourceReference);
            return Task.FromResult((true, "retirado"));
        };
        var recovery = new EmergencyRecoveryService(_service, _timeline, _evidence);
        var official = await _service.BeginAsync(Request(new SafeChangeItem { Id = "chipset", Kind = "OfficialDriverInstaller", SourceReference = "https://amd.example/x.exe", InstalledAfter = true, Verified = true }));
        await _service.CompleteAsync(official, official.Items);

        // An official installer change is not a rollback candidate, so the first rollback reports
        // that nothing can be undone.
        var nothing = await recovery.RollbackLatestAsync();
        Assert.False(nothing.Success);
        Assert.Equal("No hay un cambio compatible para deshacer", nothing.Summary);

        // Only the item that was not installed before is removed. The package that already existed
        // is left in place.
        var winget = await _service.BeginAsync(Request(
            new SafeChangeItem { Id = "new", Kind = "WingetPackage", SourceReference = "Vendor.Tool", InstalledAfter = true, Verified = true },
            new SafeChangeItem { Id = "old", Kind = "WingetPackage", SourceReference = "Vendor.Old", WasInstalledBefore = true, InstalledAfter = true, Verified = true }));
        await _service.CompleteAsync(winget, winget.Items);

        var result = await recovery.RollbackLatestAsync();

        Assert.True(result.Success);
        Assert.Equal(["Vendor.Tool"], removed);
        Assert.Equal(ChangeTransactionStatus.RolledBack, (await _service.ReadRecentAsync(20)).Single(tx => tx.Id == winget.Id).Status);
        // After a successful rollback, no candidate remains.
        Assert.Null(await _service.FindLatestRollbackCandidateAsync());
    }

    /// <summary>
    /// The install is recorded as InstallCatalogItemsCoreAsync records a winget install.
    /// </summary>
    private async Task<SafeChangeTransaction> InstallAsync(string wingetId)
    {
        var tx = await _service.BeginAsync(new SafeChangeRequest
        {
            Module = "Aplicaciones",
            Action = "Instalar " + wingetId,
            Items = [new SafeChangeItem { Id = wingetId, Name = wingetId, Kind = "WingetPackage", Source = "winget", SourceReference = wingetId }]
        });
        // Marking the item installed and verified makes the completed transaction eligible for
        // rollback.
        tx.Items[0].InstalledAfter = tx.Items[0].Verified = true;
        await _service.CompleteAsync(tx, tx.Items);
        return tx;
    }

    [Fact]
    public async Task TheNewestWingetInstallIsUndoneAndAFailedUndoIsRetried()
    {
        var removed = new List<string>();
        // The removal hook always fails, so every rollback attempt fails.
        _service.RemoveItemAsync = item =>
        {
            removed.Add(item.SourceReference);
            return Task.FromResult((false, "winget no confirmó la desinstalación"));
        };
        var recovery = new EmergencyRecoveryService(_service, _timeline, _evidence);
        await InstallAsync("Vendor.Older");
        var newest = await InstallAsync("Vendor.Newest");

        // A failed rollback leaves the newest install as the candidate with status RollbackFailed.
        // The second attempt therefore retries the same install instead of moving on to the older
        // one.
        var first = await recovery.RollbackLatestAsync();
        var second = await recovery.RollbackLatestAsync();

        Assert.False(first.Success);
        Assert.False(second.Success);
        Assert.Equal(["Vendor.Newest", "Vendor.Newest"], removed);
        Assert.Equal(newest.Id, (await _service.FindLatestRollbackCandidateAsync())!.Id);
        Assert.Equal(ChangeTransactionStatus.RollbackFailed, (await _service.ReadRecentAsync(1)).Single().Status);
    }

    [Fact]
    public async Task AWindowsCheckThatCouldNotReadWindowsFailsAfterRecordingIt()
    {
        var recovery = new EmergencyRecoveryService(_service, _timeline, _evidence);

        // The native check cannot read Windows, so it throws, but only after writing an
        // "incomplete check" entry to the timeline.
        await Assert.ThrowsAsync<InvalidOperationException>(recovery.RunNativeCheckAsync);

        Assert.StartsWith("Comprobación incompleta", (await _timeline.ReadRecentAsync(1)).Single().Summary);
    }
}
