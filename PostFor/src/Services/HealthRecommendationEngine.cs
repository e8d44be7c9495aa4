/*
 * Turns one scan's measurements into a ranked list of health recommendations. Build starts an
 * empty candidate list and lets four private helpers append storage, memory, configuration and
 * security items, in that order. It then appends driver, component and heavy-process items from
 * the caller's counts and process list. The helpers only read their snapshot arguments and append
 * to the shared list; none removes or edits an item. Nullable probe values that are null add no
 * recommendation. The final list is sorted by severity rank, then by point deduction, and that
 * ranking is what callers receive.
 */
using PostFor.Models;

namespace PostFor.Services;

public sealed class HealthRecommendationEngine
{
    /// <summary>
    /// Every snapshot argument is dereferenced inside the helpers, so none may be null.
    /// heavyProcesses is read through Count and an index, so it must not be null either; an empty
    /// list simply adds no process item.
    /// </summary>
    public List<HealthRecommendationItem> Build(
        PcProfile profile,
        HealthRuntimeSnapshot runtime,
        HealthProbeSnapshot probe,
        HealthHardwareProbeSnapshot hardware,
        IReadOnlyList<HeavyProcessInfo> heavyProcesses,
        int activeStartupApps,
        int criticalDriverCount,
        int recommendedComponentCount,
        int recommendedOfficialToolCount,
        string recommendedOfficialToolNames)
    {
        // This single list is passed to each helper, which appends to it in place.
        var candidates = new List<HealthRecommendationItem>();

        AddStorageRecommendations(profile, candidates);
        AddMemoryRecommendations(profile, runtime, hardware, candidates);
        AddConfigurationRecommendations(probe, activeStartupApps, candidates);
        AddSecurityRecommendations(probe, candidates);

        // The deduction grows with the count and is capped. For example, 3 drivers give Min(14, 8
        // + 3) = 11 points, and 6 or more drivers give 14.
        if (criticalDriverCount > 0)
        {
            candidates.Add(new HealthRecommendationItem
            {
                Id = "critical-drivers",
                Title = "Hay controladores importantes que requieren atención",
                Category = "Hardware",
                Severity = "Alto",
                PointDeduction = Math.Min(14, 8 + criticalDriverCount),
                SimpleDescription = $"PostFor detectó {criticalDriverCount} controlador(es) importante(s) con un problema confirmado o sin instalar.",
                TechnicalDetails = "La sección Controladores marcó estos elementos como necesarios.",
                Benefit = "Recuperar funciones o estabilidad del hardware afectado",
                ActionLabel = "Ver controladores",
                ActionType = "OpenDrivers",
                Confidence = "Alta",
                Evidence = $"{criticalDriverCount} controladores requieren atención",
                IconPath = "assets/icons/system/drivers.svg"
            });
        }

        // The deduction is a fixed 2 points at low severity, however many components are missing.
        if (recommendedComponentCount > 0)
        {
            candidates.Add(new HealthRecommendationItem
            {
                Id = "recommended-components",
                Title = "Faltan dependencias recomendadas para el perfil actual",
                Category = "Estabilidad",
                Severity = "Bajo",
                PointDeduction = 2,
                SimpleDescription = $"Hay {recommendedComponentCount} componente(s) oficial(es) recomendado(s) para mejorar compatibilidad con programas o juegos.",
                TechnicalDetails = "La recomendación proviene de la pestaña Componentes y respeta el perfil de uso seleccionado.",
                Benefit = "Reducir errores al abrir programas compatibles",
                ActionLabel = "Completar configuración",
                ActionType = "CompleteConfiguration",
                Confidence = "Alta",
                Evidence = $"{recommendedComponentCount} componentes recomendados y no instalados",
                IconPath = "assets/icons/system/apps.svg"
            });
        }

        // Only index 0 is reported, so the caller's ordering of the list decides which process
        // appears. The 1-point deduction keeps this item low in the final sort.
        if (heavyProcesses.Count > 0)
        {
            var heaviest = heavyProcesses[0];
            candidates.Add(new HealthRecommendationItem
            {
                Id = "heavy-process",
                Title = heaviest.Name + " usa mucha memoria",
                Category = "Rendimiento",
                Severity = "Bajo",
                PointDeduction = 1,
                SimpleDescription = heaviest.Name + " está usando " + heaviest.MemoryText + ". Cerrarlo antes de una tarea exigente puede liberar memoria.",
                TechnicalDetails = "La medición usa la memoria de trabajo informada por Windows en este momento.",
                Benefit = "Más memoria disponible para juegos o programas exigentes",
                ActionLabel = "Ver procesos",
                ActionType = "ReviewMemoryPressure",
                Confidence = "Alta",
                Evidence = heaviest.Name + ": " + heaviest.MemoryText,
                IconPath = "assets/icons/system/apps.svg"
            });
        }

        // Severity rank wins over points. A 20-point "Crítico" item precedes a 14-point "Alto"
        // one. Within one severity, larger deductions come first, and LINQ ordering is stable, so
        // ties keep insertion order.
        return candidates
            .OrderByDescending(item => SeverityOrder(item.Severity))
            .ThenByDescending(item => item.PointDeduction)
            .ToList();
    }

    private static void AddStorageRecommendations(PcProfile profile, List<HealthRecommendationItem> items)
    {
        var system = profile.SystemVolume;
        // No item is added if the volume is missing, its size is zero or negative, or free space
        // is negative. The size check also keeps the division below from dividing by zero.
        if (system == null || system.SizeBytes <= 0 || system.FreeBytes < 0) return;

        // The 100d literal forces floating-point math. For example, 60 GB free of 500 GB gives
        // 12.0, where integer division would truncate.
        var freePercent = system.FreeBytes * 100d / system.SizeBytes;
        // Volumes with 20% or more free space add nothing.
        if (freePercent >= 20) return;

        // Worked cases: 12% free is not critical, so it becomes "Medio" with 5 points. 8% free is
        // under 10, so it becomes "Alto" with 12 points.
        var critical = freePercent < 10;
        items.Add(new HealthRecommendationItem
        {
            Id = "disk-space",
            Title = critical ? "El disco principal tiene muy poco espacio libre" : "El disco principal se está quedando sin espacio",
            Category = "Almacenamiento",
            Severity = critical ? "Alto" : "Medio",
            PointDeduction = critical ? 12 : 5,
            SimpleDescription = $"Queda aproximadamente {freePercent:0}% libre. Mantener espacio disponible ayuda a Windows y al SSD a trabajar con normalidad.",
            TechnicalDetails = $"{system.DriveLetter} {system.FreeBytes / 1024d / 1024d / 1024d:0} GB libres de {system.SizeBytes / 1024d / 1024d / 1024d:0} GB.",
            Benefit = "Evitar lentitud, errores de actualización y falta de espacio",
            ActionLabel = "Revisar espacio",
            ActionType = "OpenStorage",
            Confidence = "Alta",
            Evidence = $"{freePercent:0.0}% libre",
            IconPath = "assets/icons/system/storage.svg"
        });
    }

    private static void AddMemoryRecommendations(PcProfile profile, HealthRuntimeSnapshot runtime, HealthHardwareProbeSnapshot hardware, List<HealthRecommendationItem> items)
    {
        // A slot count of zero from the hardware probe is treated as unknown, and the profile's
        // RAM module count is used instead.
        var populatedSlots = hardware.RamSlotsUsed > 0 ? hardware.RamSlotsUsed : profile.Ram.ModuleCount;
        // A null RamSlotsTotal makes this false. The single-module advice therefore needs a known
        // slot total above the populated count, such as 1 of 2.
        var hasFreeSlots = hardware.RamSlotsTotal is { } total && total > populatedSlots;
        // StartsWith is called directly on MemoryType, so it must be non-null. Memory types
        // starting with LPDDR never receive the single-module suggestion.
        var isLpddr = profile.Ram.MemoryType.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase);
        if (populatedSlots == 1 && hasFreeSlots && !isLpddr)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "single-memory-module",
                Title = "La memoria usa un solo módulo",
                Category = "Hardware",
                Severity = "Informativo",
                PointDeduction = 0,
                SimpleDescription = "Se detectó un módulo y una ranura libre. Si el equipo permite ampliación, un segundo módulo compatible podría mejorar el ancho de banda; consulta el manual antes de comprar.",
                TechnicalDetails = hardware.RamChannelExplanation + " " + hardware.RamOptimizationAdvice,
                Benefit = "Mejora posible en juegos y tareas sensibles al ancho de banda",
                ActionLabel = "Ver explicación",
                ActionType = "Details",
                RequiresManualAction = true,
                Confidence = "Media",
                Evidence = hardware.RamSlotSummary + ". " + hardware.RamChannelEvidence,
                IconPath = "assets/icons/system/ram.svg"
            });
        }
        else if (populatedSlots >= 2 && hardware.RamChannelStatus.Contains("mismo canal", StringComparison.OrdinalIgnoreCase))
        {
            // This branch runs only when the single-module case did not apply, two or more slots
            // are populated, and the channel status text contains "mismo canal". Confidence is
            // copied from the hardware probe rather than fixed.
            items.Add(new HealthRecommendationItem
            {
                Id = "memory-single-channel-placement",
                Title = "Los módulos de RAM aparecen en el mismo canal",
                Category = "Hardware",
                Severity = "Medio",
                PointDeduction = 2,
                SimpleDescription = "El firmware ubicó los módulos en un mismo canal. Revisa el manual de la placa antes de moverlos; PostFor no hará cambios automáticamente.",
                TechnicalDetails = hardware.RamChannelExplanation + " " + hardware.RamOptimizationAdvice,
                Benefit = "Aprovechar ambos canales cuando la placa y los módulos lo permiten",
                ActionLabel = "Ver explicación",
                ActionType = "Details",
                RequiresManualAction = true,
                Confidence = hardware.RamChannelConfidence,
                Evidence = hardware.RamSlotSummary + ". " + hardware.RamChannelEvidence,
                IconPath = "assets/icons/system/ram.svg"
            });
        }

        // The pattern is false for a null percentage, so a missing reading adds nothing; 90.0 and
        // above qualify. This check is independent of the slot checks, so the method can add up to
        // two memory items.
        if (runtime.RamUsagePercent is >= 90)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "ram-pressure",
                Title = "La memoria está casi llena",
                Category = "Rendimiento",
                Severity = "Medio",
                PointDeduction = 5,
                SimpleDescription = $"Windows está usando cerca del {runtime.RamUsagePercent:0}% de la RAM. Esto puede hacer que el PC responda más lento.",
                TechnicalDetails = "Es una medición instantánea; conviene comprobar si el uso alto se mantiene.",
                Benefit = "Recuperar fluidez cerrando tareas que no necesitas",
                ActionLabel = "Ver procesos",
                ActionType = "ReviewMemoryPressure",
                Confidence = "Alta",
                Evidence = $"Uso de RAM: {runtime.RamUsagePercent:0.0}%",
                IconPath = "assets/icons/system/ram.svg"
            });
        }
    }

    private static void AddConfigurationRecommendations(HealthProbeSnapshot probe, int activeStartupApps, List<HealthRecommendationItem> items)
    {
        // Comparing the nullable flag to true means an unknown (null) state adds nothing. The
        // mouse check below follows the same rule.
        if (probe.GameModeEnabled == true)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "game-mode-enabled", Title = "Modo Juego está activado",
                Category = "Configuración", Severity = "Bajo", PointDeduction = 1,
                SimpleDescription = "Windows tiene activado Modo Juego. PostFor recomienda desactivarlo para evitar cambios automáticos de prioridad y mantener un comportamiento más uniforme entre juegos y aplicaciones.",
                TechnicalDetails = "Estado comprobado en la configuración de Game Mode del usuario actual.",
                Benefit = "Prioridades y comportamiento del sistema más predecibles",
                ActionLabel = "Desactivar Modo Juego", ActionType = "DisableGameMode", CanAutoFix = true,
                Confidence = "Alta", Evidence = "AutoGameModeEnabled = 1",
                IconPath = "assets/icons/system/benchmark.svg"
            });
        }

        // This item is informational with no point deduction. Its CanAutoFix flag still makes it
        // count as actionable in HealthScoreService's summary.
        if (probe.MouseAccelerationEnabled == true)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "mouse-acceleration-shooters", Title = "Aceleración del puntero activa",
                Category = "Configuración", Severity = "Informativo", PointDeduction = 0,
                SimpleDescription = "Windows tiene activada la aceleración del puntero. En shooters competitivos puede hacer que la distancia recorrida cambie según la velocidad del movimiento. No es una falla y los juegos con entrada sin procesar pueden ignorar este ajuste.",
                TechnicalDetails = "Estado leído con la API oficial SystemParametersInfo (SPI_GETMOUSE) del usuario actual.",
                Benefit = "Revisar una posible causa de sensibilidad inconsistente en shooters",
                ActionLabel = "Desactivar aceleración", ActionType = "DisableMouseAcceleration", CanAutoFix = true,
                Confidence = "Alta", Evidence = "Windows informó aceleración del mouse activa",
                IconPath = "assets/icons/system/mouse.svg"
            });
        }

        // "is false" matches only a confirmed false. A null result adds no item, which keeps the
        // technical text's claim that the query succeeded accurate.
        if (probe.PageFileEnabled is false)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "pagefile-disabled", Title = "La memoria virtual está desactivada",
                Category = "Estabilidad", Severity = "Alto", PointDeduction = 10,
                SimpleDescription = "Windows no tiene un archivo de paginación activo. Algunos juegos y programas pueden cerrarse, congelarse o dar tirones cuando la memoria comprometida alcanza su límite, incluso en equipos con mucha RAM.",
                TechnicalDetails = "La consulta Win32_PageFileUsage terminó correctamente y no encontró un archivo de paginación activo.",
                Benefit = "Reducir cierres por falta de memoria comprometida",
                ActionLabel = "Activar administración automática", ActionType = "EnableAutomaticPageFile", CanAutoFix = true,
                Confidence = "Alta", Evidence = "0 archivos de paginación activos",
                IconPath = "assets/icons/system/ram.svg"
            });
        }

        // The item triggers on a fixed plan GUID, or on a plan name containing the Spanish or
        // English saver wording, all case-insensitive. PowerPlanGuid and PowerPlan are
        // dereferenced directly, so both must be non-null.
        if (probe.PowerPlanGuid.Equals("a1841308-3541-4fab-bc81-f71556f20b4a", StringComparison.OrdinalIgnoreCase)
            || probe.PowerPlan.Contains("ahorro", StringComparison.OrdinalIgnoreCase)
            || probe.PowerPlan.Contains("power saver", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "power-saver", Title = "El modo de ahorro puede limitar el rendimiento",
                Category = "Configuración", Severity = "Medio", PointDeduction = 5,
                SimpleDescription = "El plan de energía prioriza el ahorro. En juegos o tareas exigentes puede reducir el rendimiento disponible.",
                TechnicalDetails = "Plan activo: " + probe.PowerPlan + ".",
                Benefit = "Permitir que el equipo use más rendimiento cuando lo necesita",
                ActionLabel = "Usar plan Equilibrado", ActionType = "UseBalancedPowerPlan", CanAutoFix = true,
                Confidence = "Alta", Evidence = probe.PowerPlan,
                IconPath = "assets/icons/system/power.svg"
            });
        }

        // The threshold is inclusive: 8 active startup entries trigger this item, 7 do not.
        if (activeStartupApps >= 8)
        {
            items.Add(new HealthRecommendationItem
            {
                Id = "startup-apps", Title = "Muchas aplicaciones se abren con Windows",
                Category = "Configuración", Severity = "Medio", PointDeduction = 4,
                SimpleDescription = $"Hay {activeStartupApps} aplicaciones activas al inicio. Algunas pueden hacer que Windows tarde más en estar listo.",
                TechnicalDetails = "El conteo usa las fuentes de inicio detectadas por PostFor.",
                Benefit = "Inicio de Windows más liviano",
                ActionLabel = "Revisar inicio", ActionType = "OpenControlPanel",
                Confidence = "Alta", Evidence = $"{activeStartupApps} entradas activas",
                IconPath = "assets/icons/system/startup.svg"
            });
        }
    }

    private static void AddSecurityRecommendations(HealthProbeSnapshot probe, List<HealthRecommendationItem> items)
    {
        // Null counts are taken as zero for the total. For example, 2 Windows updates with an
        // unknown driver count give 2.
        var pendingUpdates = (probe.PendingWindowsUpdates ?? 0) + (probe.PendingDriverUpdates ?? 0);
        // At least one count must be known and the total must be positive. The deduction is 3 plus
        // the total, capped at 8, so 2 pending give 5 and 5 or more give 8.
        if ((probe.PendingWindowsUpdates is not null || probe.PendingDriverUpdates is not null) && pendingUpdates > 0)
            items.Add(new HealthRecommendationItem
            {
                Id = "windows-updates", Title = "Windows tiene actualizaciones pendientes",
                Category = "Estabilidad", Severity = "Medio", PointDeduction = Math.Min(8, 3 + pendingUpdates),
                SimpleDescription = $"Windows Update encontró {pendingUpdates} actualización(es) pendiente(s). Revisa la lista antes de instalarlas.",
                TechnicalDetails = $"Software: {probe.PendingWindowsUpdates ?? 0}. Drivers opcionales: {probe.PendingDriverUpdates ?? 0}.",
                Benefit = "Corregir errores y mantener Windows compatible",
                ActionLabel = "Abrir Windows Update", ActionType = "OpenWindowsUpdate", RequiresManualAction = true,
                Confidence = "Alta", Evidence = $"{pendingUpdates} actualizaciones pendientes según la API de Windows Update",
                IconPath = "assets/icons/system/refresh.svg"
            });

        // Both flags must be confirmed: Defender enabled and real-time protection off. A null on
        // either flag, or Defender reported off, adds nothing. This is the only "Crítico" item
        // built here, and HealthScoreService caps the overall score at 74 whenever one exists.
        if (probe.DefenderEnabled == true && probe.RealTimeProtectionEnabled == false)
            items.Add(new HealthRecommendationItem
            {
                Id = "defender-disabled", Title = "La protección en tiempo real está desactivada",
                Category = "Seguridad", Severity = "Crítico", PointDeduction = 20,
                SimpleDescription = "Windows no confirmó una protección antivirus activa en tiempo real.",
                TechnicalDetails = "Microsoft Defender está habilitado, pero informó protección en tiempo real desactivada.",
                Benefit = "Reducir el riesgo de software malicioso",
                ActionLabel = "Abrir Seguridad", ActionType = "OpenWindowsSecurity",
                Confidence = "Alta", Evidence = "RealTimeProtectionEnabled=False",
                IconPath = "assets/icons/system/security.svg"
            });

        // Only a confirmed false adds the 12-point item; null adds nothing.
        if (probe.FirewallEnabled == false)
            items.Add(new HealthRecommendationItem
            {
                Id = "firewall-disabled", Title = "El firewall de Windows no está activo en todos los perfiles",
                Category = "Seguridad", Severity = "Alto", PointDeduction = 12,
                SimpleDescription = "El firewall ayuda a bloquear conexiones no deseadas. Conviene revisar por qué está desactivado.",
                TechnicalDetails = "Al menos un perfil de red devolvió Enabled=False.",
                Benefit = "Mejor protección de red",
                ActionLabel = "Abrir Seguridad", ActionType = "OpenWindowsSecurity",
                Confidence = "Alta", Evidence = "FirewallEnabled=False",
                IconPath = "assets/icons/system/shield.svg"
            });

        // The same null rule applies. A confirmed false becomes a 6-point storage item with only a
        // Details action.
        if (probe.TrimEnabled == false)
            items.Add(new HealthRecommendationItem
            {
                Id = "trim-disabled", Title = "El mantenimiento automático del SSD está desactivado",
                Category = "Almacenamiento", Severity = "Medio", PointDeduction = 6,
                SimpleDescription = "TRIM ayuda a que los SSD mantengan su rendimiento con el tiempo.",
                TechnicalDetails = "Windows informó DisableDeleteNotify = 1. PostFor no lo activa sin confirmación.",
                Benefit = "Mantener el rendimiento del SSD",
                ActionLabel = "Ver detalles", ActionType = "Details",
                Confidence = "Alta", Evidence = "DisableDeleteNotify=1",
                IconPath = "assets/icons/system/storage.svg"
            });
    }

    /// <summary>
    /// Ranks severity labels for sorting. Labels must match exactly, accents included. Any unlisted
    /// label, including "Informativo", ranks lowest at 1.
    /// </summary>
    private static int SeverityOrder(string severity) => severity switch
    {
        "Crítico" => 5,
        "Alto" => 4,
        "Medio" => 3,
        "Bajo" => 2,
        _ => 1
    };
}
