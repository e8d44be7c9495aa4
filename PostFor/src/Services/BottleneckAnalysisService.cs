/*
 * Turns a scanned PC profile and a count of active startup entries into ranked diagnostic
 * findings. Each check runs on its own and appends a (rank, finding) pair, and the list is sorted
 * by rank so the most serious items come first. When no check fires, a single "General" entry is
 * returned instead, saying either that nothing was found or that the PC has not been scanned yet.
 */
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Findings read from the PC profile alone, with the same thresholds as the health view so the two
/// never disagree. It makes no CPU/GPU tier guesses: measured balance stays in
/// SystemBalanceAnalysisService.
/// </summary>
public sealed class BottleneckAnalysisService
{
    public IReadOnlyList<DiagnosticFinding> Analyze(PcProfile profile, int activeStartupApps)
    {
        // Rank only sets the output order: 1 is a critical disk, 2 is low disk or low RAM, 3 is
        // slow RAM, a display below its maximum or a heavy startup, and 4 is the single-module
        // note. OrderBy is stable, so findings with equal ranks keep the order in which the checks
        // ran.
        var findings = new List<(int Rank, DiagnosticFinding Finding)>();

        var system = profile.SystemVolume;
        // A positive size avoids dividing by zero, and a negative free count skips the check
        // entirely.
        if (system is not null && system.SizeBytes > 0 && system.FreeBytes >= 0)
        {
            // Example: 50 GB free of 500 GB gives 10%, which is below 20 but not below 10, so the
            // finding is "Medio" with rank 2.
            var freePercent = system.FreeBytes * 100d / system.SizeBytes;
            if (freePercent < 20)
            {
                var critical = freePercent < 10;
                findings.Add((critical ? 1 : 2, new DiagnosticFinding
                {
                    Area = "Almacenamiento",
                    Severity = critical ? "Alto" : "Medio",
                    Finding = "Poco espacio libre en el disco del sistema",
                    Evidence = $"{system.DriveLetter} {GiB(system.FreeBytes):0} GB libres de {GiB(system.SizeBytes):0} GB ({freePercent:0}% libre).",
                    Recommendation = "Libera espacio desde Configuración > Almacenamiento; Windows y los juegos necesitan margen para actualizar."
                }));
            }
        }

        var totalRamGb = GiB(profile.Ram.TotalBytes);
        // A total of zero means the RAM was not read, so it is never flagged. The limit of 7.5 GiB
        // means a total just under 8 GiB still passes: 7.9 is fine, while 3.9 is flagged.
        if (profile.Ram.TotalBytes > 0 && totalRamGb < 7.5)
        {
            findings.Add((2, new DiagnosticFinding
            {
                Area = "Memoria",
                Severity = "Medio",
                Finding = "Memoria RAM total baja",
                Evidence = $"{totalRamGb:0.#} GB instalados según Windows.",
                Recommendation = "Con menos de 8 GB, Windows usa más el disco. Cierra aplicaciones en segundo plano o evalúa ampliar la memoria."
            }));
        }

        var configured = profile.Ram.ConfiguredSpeedMhz ?? 0;
        var reported = profile.Ram.ReportedSpeedMhz ?? 0;
        // A missing speed becomes 0 and skips the check, and the 200 MT/s margin ignores small
        // gaps. Example: 2133 configured against 3200 reported gives 2333 < 3200, so the finding
        // fires; 3000 against 3200 gives 3200, which is not below 3200, so it does not.
        if (configured > 0 && reported > 0 && configured + 200 < reported)
        {
            findings.Add((3, new DiagnosticFinding
            {
                Area = "Memoria",
                Severity = "Medio",
                Finding = "La RAM funciona por debajo de la velocidad del módulo",
                Evidence = $"Configurada {configured} MT/s; velocidad del módulo reportada {reported} MT/s.",
                Recommendation = "El perfil de memoria (XMP/EXPO) se activa manualmente en la BIOS si la placa lo admite. PostFor no cambia la BIOS."
            }));
        }

        // LPDDR memory types are excluded from this note. MemoryType is dereferenced directly, so
        // it must not be null here.
        if (profile.Ram.ModuleCount == 1 && !profile.Ram.MemoryType.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add((4, new DiagnosticFinding
            {
                Area = "Memoria",
                Severity = "Informativo",
                Finding = "La memoria usa un solo módulo",
                Evidence = "Windows informa 1 módulo de memoria instalado.",
                Recommendation = "Si el equipo tiene una ranura libre, un segundo módulo compatible puede habilitar doble canal; consulta el manual antes de comprar."
            }));
        }

        // Each qualifying monitor adds its own finding. An unknown current rate (0) is skipped,
        // and the maximum must exceed the current rate by at least 10 Hz: 144 against 165 fires,
        // but 59 against 60 does not.
        foreach (var monitor in profile.Monitors.Where(m => m.RefreshRate > 0 && m.MaxRefreshRateAtCurrentResolution >= m.RefreshRate + 10))
        {
            findings.Add((3, new DiagnosticFinding
            {
                Area = "Pantalla",
                Severity = "Medio",
                Finding = "La pantalla funciona por debajo de su frecuencia máxima",
                Evidence = $"{(string.IsNullOrWhiteSpace(monitor.Name) ? "Pantalla" : monitor.Name)}: {monitor.RefreshRate} Hz, máximo publicado {monitor.MaxRefreshRateAtCurrentResolution} Hz a la resolución actual.",
                Recommendation = "Elige la frecuencia más alta en Configuración > Pantalla > Pantalla avanzada."
            }));
        }

        // The limit is inclusive, so exactly 8 active entries already produce the finding.
        if (activeStartupApps >= 8)
        {
            findings.Add((3, new DiagnosticFinding
            {
                Area = "Inicio de Windows",
                Severity = "Medio",
                Finding = "Muchas aplicaciones se abren con Windows",
                Evidence = $"{activeStartupApps} entradas de inicio activas.",
                Recommendation = "Desactiva en Panel de Control las que no necesites al encender el PC."
            }));
        }

        if (findings.Count == 0)
        {
            // An empty profile (before a scan, or after a failed one) has nothing inside the thresholds.
            var analysed = profile.Ram.TotalBytes > 0 || profile.Volumes.Count > 0;
            return
            [
                new DiagnosticFinding
                {
                    Area = "General",
                    Severity = "Informativo",
                    Finding = analysed ? "Sin hallazgos" : "El PC aún no se ha analizado",
                    Evidence = analysed
                        ? "Espacio, memoria, pantallas e inicio dentro de los umbrales de PostFor."
                        : "PostFor todavía no tiene datos de hardware de este equipo.",
                    Recommendation = analysed ? "Sin acción." : "Analiza el PC para generar el diagnóstico."
                }
            ];
        }

        return findings.OrderBy(item => item.Rank).Select(item => item.Finding).ToList();
    }

    /// <summary>
    /// Binary gigabytes: 8,589,934,592 bytes gives exactly 8.0.
    /// </summary>
    private static double GiB(long bytes) => bytes / 1024d / 1024d / 1024d;
}
