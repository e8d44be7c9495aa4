/*
 * Backs the safety centre using three collaborators: the change-transaction log, the change
 * timeline and the system evidence reader. BuildSnapshotAsync reads all three and turns them into
 * the status and summary texts. RunNativeCheckAsync captures a Windows baseline, records it on the
 * timeline as a System entry and rejects incomplete results. That entry is what the snapshot later
 * shows as the last Windows check. RollbackLatestAsync takes the newest rollback candidate and
 * hands the undo to the transaction service.
 */
using System.IO;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Back end of the safety centre: gathers protection, evidence, recording and rollback state, runs
/// the native Windows check and undoes the latest change that can be undone exactly.
/// </summary>
public sealed class EmergencyRecoveryService
{
    /// <summary>
    /// All three are injected once through the constructor and never replaced.
    /// </summary>
    private readonly SafeChangeTransactionService _transactions;
    private readonly ChangeTimelineService _timeline;
    private readonly SystemEvidenceService _evidence;

    public EmergencyRecoveryService(
        SafeChangeTransactionService transactions,
        ChangeTimelineService timeline,
        SystemEvidenceService evidence)
    {
        _transactions = transactions;
        _timeline = timeline;
        _evidence = evidence;
    }

    public async Task<SafetyCenterSnapshot> BuildSnapshotAsync()
    {
        // The restore-status read is started first and awaited only after the transaction and
        // timeline reads, so it runs alongside them.
        var restoreTask = _evidence.ReadRestoreStatusAsync();
        var transactions = await _transactions.ReadRecentAsync(20);
        var timeline = await _timeline.ReadRecentAsync(200);
        var candidate = await _transactions.FindLatestRollbackCandidateAsync();
        var (protectionConfirmed, lastRestorePoint, restoreDetail) = await restoreTask;
        var driverSnapshots = _evidence.ListDriverSnapshots();

        // The first entry returned is treated as the latest change; with no entries, the text says
        // nothing has been recorded yet.
        var lastTransaction = transactions.FirstOrDefault();
        var lastTransactionText = lastTransaction is null
            ? "Todavía no hay cambios registrados por PostFor."
            : $"Último cambio: {lastTransaction.Action} ({lastTransaction.UpdatedAt.ToLocalTime():dd/MM HH:mm}, {StatusText(lastTransaction.Status)}).";

        // Incidents are counted only within the last 24 hours before the local current time.
        var since = DateTimeOffset.Now.AddHours(-24);
        var incidents = timeline.Count(entry => entry.Kind == TimelineEventKind.PerformanceIncident && entry.Timestamp >= since);
        // System entries are written by RunNativeCheckAsync, so the first one found stands for the
        // latest check.
        var lastCheck = timeline.FirstOrDefault(entry => entry.Kind == TimelineEventKind.System);

        // Protection has three states: confirmed with a restore point, confirmed without one, or
        // not confirmed. The first element of the driver snapshot list is named as the most
        // recent.
        return new SafetyCenterSnapshot
        {
            ProtectionStatus = protectionConfirmed && lastRestorePoint is not null
                ? "Punto de restauración confirmado"
                : protectionConfirmed ? "Protección activa sin punto reciente" : "Protección no confirmada",
            ProtectionSummary = restoreDetail + " " + lastTransactionText,
            RecordingSummary = incidents == 0
                ? "Sin eventos de rendimiento registrados en las últimas 24 horas."
                : $"{incidents} evento(s) de rendimiento registrados en las últimas 24 horas.",
            EvidenceStatus = driverSnapshots.Count > 0 ? "Evidencia disponible" : "Sin copias de drivers",
            EvidenceSummary = (driverSnapshots.Count == 0
                    ? "No hay copias del estado de drivers guardadas."
                    : $"{driverSnapshots.Count} copia(s) del estado de drivers; la más reciente: {Path.GetFileName(driverSnapshots[0])}.")
                + " " + (lastCheck is null
                    ? "Aún no se ha ejecutado una comprobación de Windows."
                    : $"Última comprobación de Windows: {lastCheck.TimeDisplay} ({lastCheck.Summary})"),
            RollbackSummary = candidate is null
                ? "No hay un cambio compatible para deshacer. Los instaladores oficiales se revierten con Restaurar sistema."
                : $"Se puede deshacer \"{candidate.Action}\": {candidate.Items.Count(SafeChangeTransactionService.IsRollbackable)} paquete(s) agregados con fuente exacta.",
            CanRollback = candidate is not null,
            Timeline = timeline.ToList()
        };
    }

    public async Task<SystemBaseline> RunNativeCheckAsync()
    {
        var baseline = await _evidence.CaptureBaselineAsync();
        // A complete baseline is summarised by its counts; an incomplete one lists its errors
        // joined with " | ".
        var summary = baseline.IsComplete
            ? $"Dispositivos con error: {baseline.DeviceIssueCount}. Recuperaciones gráficas (24 h): {baseline.DisplayRecoveryCount24Hours}. " +
              $"Apagados inesperados (24 h): {baseline.UnexpectedShutdownCount24Hours}. Reinicio pendiente: {(baseline.PendingRestart ? "Sí" : "No")}."
            : "Comprobación incompleta: " + string.Join(" | ", baseline.Errors);
        // A file-access failure while writing the timeline is ignored, so the check result is
        // still returned; any other exception propagates.
        try
        {
            await _timeline.AppendAsync(new TimelineEntry
            {
                Kind = TimelineEventKind.System,
                Title = "Comprobación de Windows",
                Summary = summary,
                Confidence = baseline.IsComplete ? "Alta" : "Media"
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // A count that could not be read is not a zero: the caller shows its own failure message.
        if (!baseline.IsComplete) throw new InvalidOperationException(summary);
        return baseline;
    }

    public async Task<RecoveryResult> RollbackLatestAsync()
    {
        var candidate = await _transactions.FindLatestRollbackCandidateAsync();
        // Having nothing to undo yields a failed result with guidance rather than an exception.
        if (candidate is null)
        {
            return new RecoveryResult
            {
                Success = false,
                Summary = "No hay un cambio compatible para deshacer",
                Detail = "PostFor solo deshace paquetes nuevos que agregó con un identificador exacto de winget. " +
                    "Para cambios de instaladores oficiales usa Restaurar sistema desde este mismo panel."
            };
        }
        return await _transactions.RollbackAsync(candidate);
    }

    /// <summary>
    /// Any status not listed falls to the default text, "recuperación fallida".
    /// </summary>
    private static string StatusText(ChangeTransactionStatus status) => status switch
    {
        ChangeTransactionStatus.Preparing => "preparando",
        ChangeTransactionStatus.Running => "en curso",
        ChangeTransactionStatus.AwaitingVerification => "pendiente de comprobación",
        ChangeTransactionStatus.Verified => "comprobado",
        ChangeTransactionStatus.PartiallyVerified => "comprobado en parte",
        ChangeTransactionStatus.Failed => "no completado",
        ChangeTransactionStatus.RolledBack => "deshecho",
        _ => "recuperación fallida"
    };
}
