/*
 * Defines the records of the change-safety system. TimelineEntry is one JSON line of the local
 * timeline and also a grid row. SafeChangeRequest describes items to change, and
 * SafeChangeTransaction carries those items through their status with Before and After
 * SystemEvidenceSnapshot values, each holding a driver snapshot path and SystemBaseline counts.
 * SafetyCenterSnapshot bundles the texts and timeline a safety-centre view reads, and
 * RecoveryResult reports how a recovery went.
 */
using System.Text.Json.Serialization;

namespace PostFor.Models;

/// <summary>
/// One line of the local change timeline (safety\timeline.jsonl). Also the row of the safety
/// centre's timeline grid.
/// </summary>
public sealed class TimelineEntry
{
    public string Id { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
    /// <summary>
    /// An entry read without a Kind value keeps System, which displays as "Sistema".
    /// </summary>
    public TimelineEventKind Kind { get; set; } = TimelineEventKind.System;
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Confidence is free text, not an enum; its default matches the other models' "Sin datos".
    /// </summary>
    public string Confidence { get; set; } = "Sin datos";

    /// <summary>
    /// JsonIgnore keeps the computed texts out of each timeline line. TimeDisplay converts to local
    /// time each time it is read, and its format omits the year.
    /// </summary>
    [JsonIgnore]
    public string TimeDisplay => Timestamp.ToLocalTime().ToString("dd/MM HH:mm:ss");

    /// <summary>
    /// Any Kind not listed here, System included, falls through to "Sistema".
    /// </summary>
    [JsonIgnore]
    public string KindDisplay => Kind switch
    {
        TimelineEventKind.Analysis => "Análisis",
        TimelineEventKind.Installation => "Instalación",
        TimelineEventKind.Verification => "Verificación",
        TimelineEventKind.DriverChange => "Cambio de driver",
        TimelineEventKind.PerformanceIncident => "Rendimiento",
        TimelineEventKind.ApplicationCrash => "Cierre de aplicación",
        TimelineEventKind.Recovery => "Recuperación",
        _ => "Sistema"
    };
}

public sealed class SafeChangeRequest
{
    public string Module { get; set; } = "";
    public string Action { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// RiskLevel is a free-text label, "Medio" unless the caller sets it.
    /// </summary>
    public string RiskLevel { get; set; } = "Medio";
    public bool CaptureDriverSnapshot { get; set; }
    public bool RequestRestorePoint { get; set; }
    public List<SafeChangeItem> Items { get; set; } = [];
}

/// <summary>
/// Kind is "OfficialDriverInstaller" or "WingetPackage". Only the last carries an exact
/// SourceReference (the winget id) that a rollback can act on.
/// </summary>
public sealed class SafeChangeItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Kind is compared as a plain string, so its spelling must match exactly.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceReference { get; set; } = "";
    /// <summary>
    /// WasInstalledBefore and InstalledAfter record the item's state on both sides of the change,
    /// so their pair tells a fresh install apart from one that was already present.
    /// </summary>
    public bool WasInstalledBefore { get; set; }
    public bool InstalledAfter { get; set; }
    public string InstalledVersion { get; set; } = "";
    /// <summary>
    /// VerificationDetail holds the text behind a Verified value, whether it passed or failed.
    /// </summary>
    public bool Verified { get; set; }
    public string VerificationDetail { get; set; } = "";
}

public sealed class SafeChangeTransaction
{
    public string Id { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string Module { get; set; } = "";
    public string Action { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Until set, Status is the enum's default (zero) member.
    /// </summary>
    public ChangeTransactionStatus Status { get; set; }
    public List<SafeChangeItem> Items { get; set; } = [];
    /// <summary>
    /// Before and After are null when that side was never captured.
    /// </summary>
    public SystemEvidenceSnapshot? Before { get; set; }
    public SystemEvidenceSnapshot? After { get; set; }
    public string Confidence { get; set; } = "Sin datos";
    public string Message { get; set; } = "";
    public string TechnicalDetail { get; set; } = "";
}

public sealed class SystemEvidenceSnapshot
{
    /// <summary>
    /// An empty path means no driver snapshot was taken.
    /// </summary>
    public string DriverSnapshotPath { get; set; } = "";
    public SystemBaseline? Baseline { get; set; }
    /// <summary>
    /// These errors belong to the capture as a whole, separate from Baseline.Errors.
    /// </summary>
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// Counts read from Windows at one moment. IsComplete tells a real 0 apart from a count that could
/// not be read (Errors says which).
/// </summary>
public sealed class SystemBaseline
{
    public int DeviceIssueCount { get; set; }
    public int DisplayRecoveryCount24Hours { get; set; }
    public int UnexpectedShutdownCount24Hours { get; set; }
    public bool PendingRestart { get; set; }
    public bool IsComplete { get; set; }
    public List<string> Errors { get; set; } = [];
}

public sealed class SafetyCenterSnapshot
{
    public string ProtectionStatus { get; set; } = "";
    public string ProtectionSummary { get; set; } = "";
    public string RecordingSummary { get; set; } = "";
    public string EvidenceStatus { get; set; } = "";
    public string EvidenceSummary { get; set; } = "";
    public string RollbackSummary { get; set; } = "";
    /// <summary>
    /// CanRollback is a separate flag; RollbackSummary only carries the text.
    /// </summary>
    public bool CanRollback { get; set; }
    /// <summary>
    /// The default is an empty read-only list, so a new snapshot shows an empty timeline rather
    /// than null.
    /// </summary>
    public IReadOnlyList<TimelineEntry> Timeline { get; set; } = [];
}

public sealed class RecoveryResult
{
    public bool Success { get; set; }
    public string Summary { get; set; } = "";
    public string Detail { get; set; } = "";
}
