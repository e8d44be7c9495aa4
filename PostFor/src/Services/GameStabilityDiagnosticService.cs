/*
 * Builds the game-stability rows for the health diagnostics screen. Evidence is collected once and
 * turned into a crash report, which is kept in LastReport. The report yields exactly one
 * "game-stability" row through one of three branches: information is insufficient, no crash was
 * found, or a crash was found. The same evidence and report then go to the post-game slowdown
 * check. A flagged slowdown after a detected crash demotes the crash row, and the slowdown row is
 * always appended last, so the result always holds two rows. The static helpers forward to the
 * crash intelligence service.
 */
using System.Linq;
using PostFor.Models;

namespace PostFor.Services;

public sealed class GameStabilityDiagnosticService
{
    private readonly GameCrashIntelligenceService _intelligence = new();
    private readonly PostGameSlowdownDiagnosticService _postGameSlowdown = new();

    /// <summary>
    /// Null until the first AnalyzeAsync call; each call replaces it with that run's report before
    /// any row is built.
    /// </summary>
    public GameCrashReport? LastReport { get; private set; }

    public async Task<List<SystemDiagnosticResult>> AnalyzeAsync()
    {
        // The evidence is gathered once and reused by the slowdown analysis at the end, so both
        // analyses see the same snapshot.
        var evidence = await _intelligence.CollectEvidenceAsync();
        var report = _intelligence.AnalyzeCollectedEvidence(evidence);
        LastReport = report;
        // Evidence lines are joined with ". " and closed with a period, so ["A", "B"] becomes "A.
        // B.".
        var detail = report.Evidence.Count == 0
            ? "Sin cierres ni congelamientos correlacionados durante los últimos 7 días."
            : string.Join(". ", report.Evidence) + ".";
        var diagnostics = new List<SystemDiagnosticResult>();
        // Statuses are matched by exact string. This branch is tested first, so insufficient
        // information wins even when a crash was detected.
        if (report.Status == "Información insuficiente")
        {
            // Marked unavailable and not a problem, so the row reports the check as undone rather
            // than as a fault.
            diagnostics.Add(new SystemDiagnosticResult
            {
                Id = "game-stability",
                Area = "Estabilidad de juegos",
                Title = "Estabilidad de juegos no comprobada",
                Status = "No comprobado",
                Summary = report.Summary,
                Evidence = detail,
                Source = "Eventos de Windows, WER, launchers oficiales y monitoreo local de PostFor",
                ActionType = "Details",
                ActionLabel = "Ver qué faltó",
                IconPath = "assets/icons/system/health.svg",
                Available = false,
                IsProblem = false
            });
        }
        else if (!report.CrashDetected)
        {
            // With no crash, a pending Windows restart alone turns the row into "Atención" with a
            // restart action; otherwise it reads "Correcto" and shows the report summary.
            diagnostics.Add(new SystemDiagnosticResult
            {
                Id = "game-stability",
                Area = "Estabilidad de juegos",
                Title = "Estabilidad de juegos",
                Status = report.RecoveryPlan.PendingRestart ? "Atención" : "Correcto",
                Summary = report.RecoveryPlan.PendingRestart
                    ? "Windows tiene cambios pendientes. Reiniciar antes de jugar evita mezclar archivos y servicios de versiones distintas."
                    : report.Summary,
                Evidence = report.RecoveryPlan.PendingRestart
                    ? "Windows informó cambios pendientes de reinicio; no se atribuyó el estado a un juego concreto."
                    : detail,
                Source = "Eventos de Windows, WER, launchers oficiales y monitoreo local de PostFor",
                ActionType = report.RecoveryPlan.PendingRestart ? "RestartWindowsSafely" : "Details",
                ActionLabel = report.RecoveryPlan.PendingRestart ? "Reiniciar al terminar" : "Ver diagnóstico",
                IconPath = "assets/icons/system/health.svg",
                Available = true,
                IsProblem = report.RecoveryPlan.PendingRestart
            });
        }
        else
        {
            // Only a HardwareInstability cause raises the status to "Problema detectado"; every
            // other crash shows "Atención".
            var highRisk = report.Causes.Any(item => item.Code == "HardwareInstability");
            // The repair action is offered only if a confirmed cause other than PendingRestart
            // exists, the plan has safe actions, and automatic changes are not stopped. Otherwise
            // the row falls back to Details.
            var actionable = report.Causes.Any(item => item.Confirmed && item.Code != "PendingRestart")
                && report.RecoveryPlan.HasSafeActions
                && !report.RecoveryPlan.StopAutomaticChanges;
            // The title says freeze when the incident type contains "Congelamiento" in any case,
            // and crash otherwise. The encoded plan is attached even when the action is only
            // Details.
            diagnostics.Add(new SystemDiagnosticResult
            {
                Id = "game-stability",
                Area = "Estabilidad de juegos",
                Title = report.IncidentType.Contains("Congelamiento", StringComparison.OrdinalIgnoreCase)
                    ? "Congelamiento detectado: " + report.GameName
                    : "Cierre detectado: " + report.GameName,
                Status = highRisk ? "Problema detectado" : "Atención",
                Summary = report.Summary,
                Evidence = detail,
                Source = "Correlación temporal de Windows, WER, GPU, WHEA, memoria, disco y launchers oficiales",
                ActionType = actionable ? "RecoverGameCrash" : "Details",
                ActionLabel = actionable ? "Diagnosticar y reparar" : "Ver evidencia",
                ActionData = GameRecoveryPlanCodec.Encode(report.RecoveryPlan),
                IconPath = "assets/icons/system/health.svg",
                Available = true,
                IsProblem = true
            });
        }
        // The slowdown service receives the same evidence and report so it can relate its finding
        // to the crash.
        var slowdown = await _postGameSlowdown.AnalyzeAsync(evidence, report);
        // When a slowdown is flagged after a detected crash, the crash row is demoted to
        // informational so only one row asks for action. A healthy or unchecked row keeps its own.
        if (slowdown.IsProblem && report.CrashDetected && report.Status != "Información insuficiente")
        {
            foreach (var crashItem in diagnostics.Where(item => item.Id == "game-stability"))
            {
                crashItem.IsProblem = false;
                crashItem.Status = "Informativo";
                crashItem.ActionType = "Details";
                crashItem.ActionLabel = "Ver causa del incidente";
            }
        }
        // Added after any demotion, so the slowdown row keeps its own status and action.
        diagnostics.Add(slowdown);
        return diagnostics;
    }

    /// <summary>
    /// Passes null as the second argument, so the check relies on the process name alone.
    /// </summary>
    public static bool IsLikelyGameProcess(string processName) => GameCrashIntelligenceService.IsLikelyGameExecutable(processName, null);
    public static bool IsCrashReporter(string processName, string windowTitle) => GameCrashIntelligenceService.IsCrashReporter(processName, windowTitle);
    /// <summary>
    /// App and module names are joined with a space into one string for a single overlay match.
    /// </summary>
    public static bool IsKnownOverlayCrash(string appName, string moduleName) => GameCrashIntelligenceService.IsOverlayModule(appName + " " + moduleName);
}
