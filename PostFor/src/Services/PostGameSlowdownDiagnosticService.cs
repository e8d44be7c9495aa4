using System.Diagnostics;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Looks for game or crash-reporter processes left behind hung after a game session, and for
/// sustained memory pressure right after a crash. The result row carries a plan that
/// RecoverPostGameSlowdownAsync re-checks before closing anything.
/// </summary>
public sealed class PostGameSlowdownDiagnosticService
{
    private static readonly TimeSpan RecentCrashWindow = TimeSpan.FromHours(2);

    public async Task<SystemDiagnosticResult> AnalyzeAsync(GameCrashEvidenceSnapshot evidence, GameCrashReport report)
    {
        List<PostGameSlowdownProcessTarget>? targets;
        try
        {
            targets = FindHungGameProcesses();
        }
        catch
        {
            targets = null;
        }

        HealthRuntimeSnapshot? runtime;
        try
        {
            runtime = await RuntimeUsageService.ReadPassiveAsync();
        }
        catch
        {
            runtime = null;
        }

        return Evaluate(targets, runtime, evidence, report, DateTimeOffset.Now);
    }

    /// <summary>
    /// Same rules RecoverPostGameSlowdownAsync applies before closing: a likely game or crash
    /// reporter, not anti-cheat or the Riot client, with a visible window Windows reports as not
    /// responding. Responding is only asked of those candidates.
    /// </summary>
    private static List<PostGameSlowdownProcessTarget> FindHungGameProcesses()
    {
        var targets = new List<PostGameSlowdownProcessTarget>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var name = process.ProcessName;
                if (GameCrashIntelligenceService.IsAntiCheatModule(name) ||
                    name.Equals("RiotClientServices", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!GameStabilityDiagnosticService.IsLikelyGameProcess(name) &&
                    !GameStabilityDiagnosticService.IsCrashReporter(name, process.MainWindowTitle))
                    continue;
                if (process.MainWindowHandle == IntPtr.Zero || process.Responding)
                    continue;
                targets.Add(new PostGameSlowdownProcessTarget
                {
                    Name = name,
                    ProcessId = process.Id,
                    StartedAt = new DateTimeOffset(process.StartTime)
                });
            }
            catch
            {
                // A process that exits or denies access during the scan is skipped.
            }
            finally
            {
                process.Dispose();
            }
        }
        return targets;
    }

    /// <summary>
    /// Pure decision over what was probed. targets is null when the process list could not be read.
    /// The row is a problem only for a live hung target, or for sustained memory pressure (90%,
    /// the monitor's "RAM alta" threshold) within two hours of a confirmed crash: a false positive
    /// here demotes the crash row and hides its repair button.
    /// </summary>
    internal static SystemDiagnosticResult Evaluate(
        IReadOnlyList<PostGameSlowdownProcessTarget>? targets,
        HealthRuntimeSnapshot? runtime,
        GameCrashEvidenceSnapshot evidence,
        GameCrashReport report,
        DateTimeOffset now)
    {
        var result = new SystemDiagnosticResult
        {
            Id = "post-game-slowdown",
            Area = "Rendimiento después de jugar",
            Title = "Rendimiento después de jugar",
            Source = "Estado de procesos y contadores de rendimiento de Windows",
            IconPath = "assets/icons/system/ram.svg",
            ActionType = "Details",
            ActionLabel = "Ver diagnóstico"
        };

        if (targets is null || (targets.Count == 0 && runtime?.RamUsagePercent is null))
        {
            result.Status = "No comprobado";
            result.Summary = "PostFor no pudo leer los procesos o la carga actual; no se marcó ningún proceso para cerrar.";
            result.Evidence = targets is null ? "La lista de procesos de Windows no estuvo disponible." : "Los contadores de memoria de Windows no estuvieron disponibles.";
            result.Available = false;
            return result;
        }

        result.Available = true;
        var recentCrash = report.CrashDetected && now - report.CrashTime <= RecentCrashWindow && report.CrashTime <= now.AddMinutes(5);
        var memoryPressure = runtime?.RamUsagePercent >= 90;
        var reviewProcesses = memoryPressure && targets.Count == 0;
        var load = $"CPU {Percent(runtime?.CpuUsagePercent)}, RAM {Percent(runtime?.RamUsagePercent)}, disco {Percent(runtime?.DiskUsagePercent)}.";

        if (targets.Count == 0 && !(reviewProcesses && recentCrash))
        {
            result.Status = "Correcto";
            result.Summary = "No quedaron juegos ni reporteros de fallos bloqueados después de jugar.";
            result.Evidence = "Carga actual: " + load;
            return result;
        }

        var reportTarget = targets.FirstOrDefault(item => !string.IsNullOrWhiteSpace(report.ProcessName) &&
                                                          item.Name.Equals(report.ProcessName, StringComparison.OrdinalIgnoreCase));
        var gameName = reportTarget is not null
            ? report.GameName
            : targets.Count > 0
                ? GameCrashIntelligenceService.FriendlyProcessName(targets[0].Name)
                : report.GameName;
        var plan = new PostGameSlowdownPlan
        {
            GameName = gameName,
            ProcessTargets = targets.ToList(),
            PendingRestart = evidence.PendingRestart,
            ReviewProcesses = reviewProcesses,
            CpuBefore = runtime?.CpuUsagePercent,
            RamBefore = runtime?.RamUsagePercent,
            DiskBefore = runtime?.DiskUsagePercent
        };

        result.IsProblem = true;
        result.ActionType = "RecoverPostGameSlowdown";
        result.ActionLabel = "Recuperar rendimiento";
        result.ActionData = PostGameSlowdownPlanCodec.Encode(plan);
        if (targets.Count > 0)
        {
            var names = string.Join(", ", targets.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase));
            result.Status = "Problema detectado";
            result.Title = "Proceso del juego bloqueado: " + gameName;
            result.Summary = "Un proceso del juego sigue abierto sin responder y puede mantener el equipo lento después de jugar.";
            result.Evidence = $"Windows informa que no responden: {names}. Carga actual: {load}" +
                              (evidence.PendingRestart ? " Windows también tiene un reinicio pendiente." : "");
        }
        else
        {
            result.Status = "Atención";
            result.Title = "Memoria al límite después de jugar";
            result.Summary = "La memoria sigue al límite después del último cierre del juego, aunque no quedó un proceso del juego bloqueado.";
            result.Evidence = $"Último cierre: {report.CrashTime:dd/MM/yyyy HH:mm}. Carga actual: {load}" +
                              (evidence.PendingRestart ? " Windows también tiene un reinicio pendiente." : "");
        }
        return result;
    }

    private static string Percent(double? value) => value is { } actual ? $"{actual:0}%" : "sin datos";
}
