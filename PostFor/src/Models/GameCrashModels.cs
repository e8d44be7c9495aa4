/*
 * Holds the data of a game-crash analysis. GameCrashEvidenceSnapshot collects raw event-log rows,
 * installed games and running processes. GameCrashReport carries the scored causes and the
 * GameRecoveryPlan built from them. PostGameSlowdownPlan lists processes and load readings for a
 * slowdown seen after a game. The evidence and plan classes use the C# field keyword in their
 * setters, so a null assigned at deserialization or in code becomes "" or an empty list the moment
 * it is stored.
 */
namespace PostFor.Models;

// The crash models are filled from the PowerShell JSON read by GameCrashIntelligenceService and
// from partial object initializers. Strings never hold null ("" instead) and lists never hold null
// items, so the analysis can call Contains, StartsWith and Where on them without checks.

public sealed class GameCrashReport
{
    /// <summary>
    /// A new report with no analysis reads as "nothing confirmed": CrashDetected is false and the
    /// Spanish defaults below describe that outcome.
    /// </summary>
    public bool CrashDetected { get; set; }
    public string GameName { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public string Launcher { get; set; } = "";
    public string LauncherId { get; set; } = "";
    /// <summary>
    /// Left at default(DateTimeOffset), the minimum value, when no crash time was filled in.
    /// </summary>
    public DateTimeOffset CrashTime { get; set; }
    public string Status { get; set; } = "Sin fallos confirmados";
    public string Summary { get; set; } = "";
    public string Confidence { get; set; } = "Sin datos";
    public string IncidentType { get; set; } = "Sin incidente confirmado";
    public string LikelyOrigin { get; set; } = "No confirmado";
    public string OriginExplanation { get; set; } = "";
    /// <summary>
    /// Unlike the evidence classes, these setters store whatever they are given without replacing
    /// null.
    /// </summary>
    public List<GameCrashCause> Causes { get; set; } = [];
    public List<string> Evidence { get; set; } = [];
    public GameRecoveryPlan RecoveryPlan { get; set; } = new();
}

public sealed class GameCrashCause
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// ConfidenceScore and the Confidence label are set independently; nothing in this class keeps
    /// them in step.
    /// </summary>
    public int ConfidenceScore { get; set; }
    public string Confidence { get; set; } = "Baja";
    /// <summary>
    /// Confirmed is its own flag and is not derived from ConfidenceScore here.
    /// </summary>
    public bool Confirmed { get; set; }
    public string Explanation { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string RecommendedAction { get; set; } = "";
}

public sealed class GameCrashEvidenceSnapshot
{
    public bool PendingRestart { get; set; }
    /// <summary>
    /// The setter always stores a new list, so later changes to the caller's list never show here.
    /// For example, [a, null, b] is stored as [a, b], and a null list is stored as [].
    /// </summary>
    public List<GameApplicationCrashEvidence> ApplicationCrashes { get; set => field = WithoutNulls(value); } = [];
    public List<GameApplicationCrashEvidence> OverlayCrashes { get; set => field = WithoutNulls(value); } = [];
    public List<GameSystemEventEvidence> GraphicsEvents { get; set => field = WithoutNulls(value); } = [];
    public List<GameSystemEventEvidence> HardwareEvents { get; set => field = WithoutNulls(value); } = [];
    public List<GameSystemEventEvidence> StorageEvents { get; set => field = WithoutNulls(value); } = [];
    public List<GameSystemEventEvidence> MemoryEvents { get; set => field = WithoutNulls(value); } = [];
    public List<GameInstallationInfo> InstalledGames { get; set => field = WithoutNulls(value); } = [];
    public List<GameRunningProcessInfo> RunningProcesses { get; set => field = WithoutNulls(value); } = [];
    /// <summary>
    /// Null names are dropped, but empty strings are kept.
    /// </summary>
    public List<string> ActiveOverlays { get; set => field = WithoutNulls(value); } = [];
    public List<string> CollectionErrors { get; set => field = WithoutNulls(value); } = [];

    // A JSON null in an array (or a null list) must not reach the analysis as a null item.
    private static List<T> WithoutNulls<T>(IEnumerable<T?>? items) where T : class
        => items is null ? [] : items.Where(item => item is not null).Select(item => item!).ToList();
}

/// <summary>Application log event 1000/1001/1002 (or a synthetic monitoring row).</summary>
public sealed class GameApplicationCrashEvidence
{
    public DateTimeOffset Time { get; set; }
    /// <summary>
    /// The "" initializer writes the backing field directly. Only later assignments go through the
    /// `?? ""` in the setter.
    /// </summary>
    public string AppName { get; set => field = value ?? ""; } = "";
    public string AppPath { get; set => field = value ?? ""; } = "";
    public string ModuleName { get; set => field = value ?? ""; } = "";
    public string ModulePath { get; set => field = value ?? ""; } = "";
    public string EventName { get; set => field = value ?? ""; } = "";
    public string ExceptionCode { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// EventId holds the raw log id. It is 0 when nothing set it.
    /// </summary>
    public int EventId { get; set; }
    public string Raw { get; set => field = value ?? ""; } = "";
}

/// <summary>System log event (display, WHEA, storage or resource exhaustion).</summary>
public sealed class GameSystemEventEvidence
{
    public DateTimeOffset Time { get; set; }
    /// <summary>
    /// Detail is the only descriptive text each system event keeps.
    /// </summary>
    public string Detail { get; set => field = value ?? ""; } = "";
}

/// <summary>Game installed through a launcher (Steam, Epic Games, Xbox, Riot, EA, Ubisoft).</summary>
public sealed class GameInstallationInfo
{
    public string Name { get; set => field = value ?? ""; } = "";
    public string Launcher { get; set => field = value ?? ""; } = "";
    public string LauncherId { get; set => field = value ?? ""; } = "";
    public string InstallLocation { get; set => field = value ?? ""; } = "";
    public string LaunchExecutable { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// Null means the date is unknown, which is different from a real timestamp.
    /// </summary>
    public DateTimeOffset? LastUpdated { get; set; }
    public DateTimeOffset? LastPlayed { get; set; }
}

public sealed class GameRunningProcessInfo
{
    public string Name { get; set => field = value ?? ""; } = "";
    public string Path { get; set => field = value ?? ""; } = "";
}

public sealed class GameRecoveryPlan
{
    public string GameName { get; set => field = value ?? ""; } = "";
    public string ProcessName { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// The default is "Desconocido", but assigning null stores "" rather than that default.
    /// </summary>
    public string Launcher { get; set => field = value ?? ""; } = "Desconocido";
    public string LauncherId { get; set => field = value ?? ""; } = "";
    public string InstallLocation { get; set => field = value ?? ""; } = "";
    public string CauseSummary { get; set => field = value ?? ""; } = "";
    public bool PendingRestart { get; set; }
    public bool StopConflictingOverlays { get; set; }
    public bool VerifyOfficialGameFiles { get; set; }
    public bool CaptureDriverSnapshot { get; set; }
    public bool PrepareDriverRecovery { get; set; }
    public bool OpenStorageHealth { get; set; }
    public bool OpenProcessReview { get; set; }
    public bool StopAutomaticChanges { get; set; }
    /// <summary>
    /// A non-null list is stored as the same instance, not copied and not filtered for null items,
    /// unlike the snapshot lists.
    /// </summary>
    public List<string> RelatedOverlayProcesses { get; set => field = value ?? []; } = [];
    public List<string> RunningGameProcesses { get; set => field = value ?? []; } = [];
    /// <summary>
    /// Steps keeps the order in which items were added.
    /// </summary>
    public List<string> Steps { get; set => field = value ?? []; } = [];

    /// <summary>
    /// True when the plan holds an action the recovery can carry out. A pending restart alone is
    /// not one, and StopAutomaticChanges is checked separately by every caller.
    /// </summary>
    public bool HasSafeActions => StopConflictingOverlays || CaptureDriverSnapshot || VerifyOfficialGameFiles ||
                                  PrepareDriverRecovery || OpenProcessReview || OpenStorageHealth;
}

public sealed class PostGameSlowdownPlan
{
    public string GameName { get; set => field = value ?? ""; } = "";
    public List<PostGameSlowdownProcessTarget> ProcessTargets { get; set => field = value ?? []; } = [];
    public bool PendingRestart { get; set; }
    public bool ReviewProcesses { get; set; }
    /// <summary>
    /// Null means no reading was taken; 0.0 is a real reading of zero.
    /// </summary>
    public double? CpuBefore { get; set; }
    public double? RamBefore { get; set; }
    public double? DiskBefore { get; set; }
}

public sealed class PostGameSlowdownProcessTarget
{
    public string Name { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// Windows can reuse a process id after the process exits, so StartedAt, when known, is what
    /// tells two instances with the same id apart.
    /// </summary>
    public int ProcessId { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
}
