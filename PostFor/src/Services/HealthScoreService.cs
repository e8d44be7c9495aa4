/*
 * Scores each category of a HealthReport and an overall health score, writing every result back
 * into the same report object. Calculate first scores each category as 100 minus the summed
 * deductions of recommendations whose Category matches its name. It then averages the scored
 * categories by fixed weights, caps the average for partial data and critical findings, and fills
 * the confidence, coverage and summary texts.
 */
using PostFor.Models;

namespace PostFor.Services;

public sealed class HealthScoreService
{
    /// <summary>
    /// The six weights sum to 1.0. A category name not listed gets weight 0 and is then left out of
    /// the overall average, even if it has a score.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> Weights = new Dictionary<string, double>
    {
        ["Hardware"] = 0.20,
        ["Rendimiento"] = 0.20,
        ["Almacenamiento"] = 0.15,
        ["Seguridad"] = 0.15,
        ["Configuración"] = 0.15,
        ["Estabilidad"] = 0.15
    };

    public void Calculate(HealthReport report)
    {
        foreach (var category in report.Categories)
        {
            category.Weight = Weights.GetValueOrDefault(category.Name);
            category.RecommendationsCount = report.Recommendations.Count(item => item.Category.Equals(category.Name, StringComparison.OrdinalIgnoreCase));
            // Coverage of 85 or more gives "Alta", 50 up to 85 gives "Media", and below 50 gives
            // "Baja".
            category.Confidence = category.CoveragePercent >= 85 ? "Alta" : category.CoveragePercent >= 50 ? "Media" : "Baja";

            // Categories with no metrics or under 50% coverage get no score and are excluded from
            // the overall average.
            if (category.TotalMetrics == 0 || category.CoveragePercent < 50)
            {
                category.Score = null;
                category.Status = "Información insuficiente";
                continue;
            }

            var deductions = report.Recommendations
                .Where(item => item.Category.Equals(category.Name, StringComparison.OrdinalIgnoreCase))
                .Sum(item => item.PointDeduction);
            // For example, deductions of 12 + 5 give 83. Deductions above 100 clamp to 0.
            var score = Math.Clamp(100 - deductions, 0, 100);
            // Any unavailable metric caps the category at 89, just below the "Excelente" band.
            if (category.UnavailableMetrics > 0) score = Math.Min(score, 89);
            category.Score = score;
            category.Status = StatusFor(category.Score.Value);
        }

        var completeCategories = report.Categories
            .Where(category => category.Score.HasValue && category.Weight > 0)
            .ToList();
        report.VerifiedMetricCount = report.Categories.Sum(category => category.VerifiedMetrics);
        report.IsPartial = completeCategories.Count < report.Categories.Count || report.UnavailableMetricCount > 0;

        // "Alta" requires a non-partial report with exactly six scored categories. Four or more
        // scored categories otherwise give "Media", and fewer than four give "Baja".
        report.Confidence = completeCategories.Count >= 4
            ? report.IsPartial ? "Media" : completeCategories.Count == 6 ? "Alta" : "Media"
            : "Baja";

        if (completeCategories.Count < 4)
        {
            report.OverallScore = null;
            report.OverallStatus = "Información insuficiente";
            report.OverallSummary = "PostFor necesita más datos para calcular una salud confiable.";
            report.CoverageText = $"Solo {completeCategories.Count} de {report.Categories.Count} categorías tienen datos suficientes";
            return;
        }

        var totalWeight = completeCategories.Sum(category => category.Weight);
        // Weights are renormalised over the scored categories. For example, Hardware 100 and
        // Rendimiento 95 at 0.20, plus Almacenamiento 88 and Seguridad 80 at 0.15, give 64.2 /
        // 0.70 ≈ 91.7, which rounds to 92.
        var weightedScore = (int)Math.Round(completeCategories.Sum(category => category.Score!.Value * category.Weight) / totalWeight);
        // A partial report caps that 92 at 89, and any "Crítico" recommendation then caps it at
        // 74.
        if (report.IsPartial) weightedScore = Math.Min(weightedScore, 89);
        if (report.Recommendations.Any(item => item.Severity == "Crítico")) weightedScore = Math.Min(weightedScore, 74);
        report.OverallScore = weightedScore;
        report.OverallStatus = StatusFor(report.OverallScore.Value);
        report.CoverageText = report.IsPartial
            ? completeCategories.Count == report.Categories.Count
                ? $"Puntaje parcial: todas las categorías tienen datos útiles, pero faltan {report.UnavailableMetricCount} métricas"
                : $"Puntaje parcial: {completeCategories.Count} de {report.Categories.Count} categorías con datos suficientes"
            : "Puntaje completo: todas las categorías tienen datos suficientes";

        // Counts distinct ActionType and Title pairs among items that deduct points, can auto-fix,
        // or open one of the listed screens. Take limits the count to 5.
        var actionableItems = report.Recommendations
            .Where(item => item.PointDeduction > 0 || item.CanAutoFix || item.ActionType is "OpenDrivers" or "OpenComponents" or "OpenControlPanel" or "OpenWindowsUpdate")
            .GroupBy(item => item.ActionType + "|" + item.Title, StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .Count();
        report.OverallSummary = actionableItems == 0
            ? "No se detectaron problemas confirmados con los datos disponibles."
            : $"PostFor priorizó {actionableItems} acciones útiles basadas en datos comprobados.";
    }

    /// <summary>
    /// Bands are 90+ Excelente, 75+ Bueno, 60+ Mejorable, 40+ Requiere atención, and Crítico below
    /// 40.
    /// </summary>
    private static string StatusFor(int score) => score switch
    {
        >= 90 => "Excelente",
        >= 75 => "Bueno",
        >= 60 => "Mejorable",
        >= 40 => "Requiere atención",
        _ => "Crítico"
    };
}
