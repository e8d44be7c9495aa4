using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Turns the evidence of a change into the confidence words used across PostFor: "Alta", "Media",
/// "Baja" and "Sin datos".
/// </summary>
public sealed class EvidenceConfidenceService
{
    /// <summary>
    /// Unverified items or a worse Windows state after the change give "Baja". Verified items with a
    /// missing or incomplete baseline, or a pending restart, give "Media".
    /// </summary>
    public string EvaluateTransaction(SafeChangeTransaction tx)
    {
        if (tx.Items.Count == 0) return "Sin datos";
        if (tx.Items.Any(item => !item.Verified)) return "Baja";
        var before = tx.Before?.Baseline;
        var after = tx.After?.Baseline;
        if (CompareBaselines(before, after).Worsened) return "Baja";
        if (before is null || after is null || !before.IsComplete || !after.IsComplete || after.PendingRestart) return "Media";
        return "Alta";
    }

    /// <summary>
    /// Only a rise in device errors, display recoveries or unexpected shutdowns counts as worse, and
    /// only when both baselines were read completely.
    /// </summary>
    public (bool Worsened, string Detail) CompareBaselines(SystemBaseline? before, SystemBaseline? after)
    {
        if (before is null || after is null) return (false, "Sin comparación: falta una de las mediciones de Windows.");
        if (!before.IsComplete || !after.IsComplete) return (false, "Sin comparación completa: Windows no entregó todos los datos.");
        var worsened = after.DeviceIssueCount > before.DeviceIssueCount
            || after.DisplayRecoveryCount24Hours > before.DisplayRecoveryCount24Hours
            || after.UnexpectedShutdownCount24Hours > before.UnexpectedShutdownCount24Hours;
        var detail = $"Dispositivos con error: {before.DeviceIssueCount} → {after.DeviceIssueCount}. " +
            $"Recuperaciones gráficas (24 h): {before.DisplayRecoveryCount24Hours} → {after.DisplayRecoveryCount24Hours}. " +
            $"Apagados inesperados (24 h): {before.UnexpectedShutdownCount24Hours} → {after.UnexpectedShutdownCount24Hours}.";
        return (worsened, detail);
    }
}
