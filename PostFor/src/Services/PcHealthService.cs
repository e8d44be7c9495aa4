/*
 * Builds a PC health report and merges later check results into it. AnalyzeAsync starts the
 * runtime, security, hardware and sensor reads at the same time and collects heavy processes. It
 * then fills recommendations, per-category coverage counts, quick-status tiles, summary cards and
 * a list of metrics that could not be read. ApplySystemDiagnostics and ApplyPostFormatReadiness
 * take an existing report, raise the verified counts of categories they find by name, and add
 * recommendations. All three entry points end the same way: they recalculate scores and then pick
 * the smart advice. That advice always reflects the final recommendation order and the fresh
 * OverallScore.
 */
using PostFor.Models;

namespace PostFor.Services;

public sealed class PcHealthService
{
    /// <summary>
    /// Each PcHealthService owns its own helper instances; none are shared or injected, so every
    /// analysis uses the same helpers for the lifetime of this object.
    /// </summary>
    private readonly SecurityHealthService _security = new();
    private readonly SensorService _sensors = new();
    private readonly HardwareHealthProbeService _hardwareProbe = new();
    private readonly ProcessImpactService _processes = new();
    private readonly HealthRecommendationEngine _recommendations = new();
    private readonly HealthScoreService _scores = new();

    /// <summary>
    /// Merges diagnostic results into a report that already has categories. A diagnostic raises its
    /// category's verified count only when it is Available, and becomes a recommendation only when
    /// it is a problem. This method does not look for an existing recommendation id, so each call
    /// adds one recommendation per problem diagnostic and increments the counts again.
    /// </summary>
    public void ApplySystemDiagnostics(HealthReport report, IReadOnlyList<SystemDiagnosticResult> diagnostics)
    {
        // ToList stores a new list, so the report does not hold the caller's collection.
        report.Diagnostics = diagnostics.ToList();

        foreach (var diagnostic in diagnostics)
        {
            // Unknown ids fall back to Estabilidad; both "network" and "post-game-slowdown" land
            // in Rendimiento.
            var categoryName = diagnostic.Id switch
            {
                "gpu" => "Hardware",
                "network" => "Rendimiento",
                "storage-events" => "Almacenamiento",
                "game-stability" => "Estabilidad",
                "post-game-slowdown" => "Rendimiento",
                _ => "Estabilidad"
            };

            // Category names are matched case-insensitively; if the report has no such category,
            // the count is skipped but the recommendation is still built.
            var category = report.Categories.FirstOrDefault(item => item.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
            if (category is not null && diagnostic.Available)
            {
                category.VerifiedMetrics++;
            }

            // Only diagnostics whose IsProblem is false are skipped here.
            if (diagnostic.IsProblem is false)
            {
                continue;
            }

            // Only the exact status "Problema detectado" (any case) yields Alto, which deducts 18
            // points; any other problem status is Medio and deducts 8.
            var severity = diagnostic.Status.Equals("Problema detectado", StringComparison.OrdinalIgnoreCase) ? "Alto" : "Medio";
            var recommendation = new HealthRecommendationItem
            {
                Id = $"diagnostic-{diagnostic.Id}",
                Title = diagnostic.Title,
                Category = categoryName,
                Severity = severity,
                PointDeduction = severity == "Alto" ? 18 : 8,
                SimpleDescription = diagnostic.Summary,
                TechnicalDetails = $"Fuente: {diagnostic.Source}",
                Benefit = "Identificar y corregir la causa antes de cambiar componentes o drivers.",
                ActionLabel = diagnostic.ActionLabel,
                ActionType = diagnostic.ActionType,
                ActionData = diagnostic.ActionData,
                RequiresManualAction = diagnostic.ActionType == "Details",
                Confidence = "Alta",
                Evidence = diagnostic.Evidence,
                IconPath = diagnostic.IconPath
            };

            // Putting game-stability at index 0 makes it the first recommendation, so
            // BuildSmartAdvice shows its summary ahead of every other item.
            if (diagnostic.Id.Equals("game-stability", StringComparison.OrdinalIgnoreCase))
            {
                report.Recommendations.Insert(0, recommendation);
            }
            else
            {
                report.Recommendations.Add(recommendation);
            }
        }

        // Scores must be recalculated after the counts and recommendations change, and advice is
        // chosen after scoring because it reads OverallScore.
        _scores.Calculate(report);
        report.SmartAdvice = BuildSmartAdvice(report);
    }

    /// <summary>
    /// Stores the post-format checks, turns the relevant ones into recommendations, and adds
    /// verified counts to Hardware and Configuración before rescoring.
    /// </summary>
    public void ApplyPostFormatReadiness(HealthReport report, IReadOnlyList<PostFormatReadinessCheck> checks)
    {
        // Only a memory-profile check whose status is "No comprobado" is dropped; every other
        // check is kept whatever its status.
        report.PostFormatChecks = checks
            .Where(item => !item.Id.Equals("memory-profile", StringComparison.OrdinalIgnoreCase) || !item.Status.Equals("No comprobado", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A check becomes a recommendation when it is a confirmed problem, can be fixed
        // automatically, or offers to open drivers, components or Windows Update. Other checks
        // stay only in PostFormatChecks.
        foreach (var check in report.PostFormatChecks.Where(item => item.IsConfirmedProblem || item.CanAutoFix || item.ActionType is "OpenDrivers" or "OpenComponents" or "OpenWindowsUpdate"))
        {
            // The id lookup stops a repeated call from adding the same post-format recommendation
            // twice.
            if (report.Recommendations.Any(item => item.Id.Equals($"post-format-{check.Id}", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The deduction is 10 for a confirmed Alto problem, 5 for any other confirmed
            // severity, and 0 when the check is not confirmed. For example, an unconfirmed
            // auto-fixable chipset check costs nothing but still appears with Media confidence.
            // Ids containing "display" go to Configuración and all others to Hardware.
            report.Recommendations.Add(new HealthRecommendationItem
            {
                Id = $"post-format-{check.Id}",
                Title = check.Title,
                Category = check.Id.Contains("display", StringComparison.OrdinalIgnoreCase) ? "Configuración" : "Hardware",
                Severity = check.Severity,
                PointDeduction = check.IsConfirmedProblem ? (check.Severity == "Alto" ? 10 : 5) : 0,
                SimpleDescription = check.Summary,
                TechnicalDetails = $"Fuente: {check.Source}",
                Benefit = check.Id switch
                {
                    var id when id.StartsWith("chipset-", StringComparison.OrdinalIgnoreCase) => "Mejorar la comunicación entre Windows, el procesador y la placa madre con el paquete correcto.",
                    var id when id.StartsWith("graphics-", StringComparison.OrdinalIgnoreCase) => "Confirmar que la GPU usa el controlador de su fabricante y no un adaptador genérico de Windows.",
                    "oem-support" => "Usar paquetes adaptados al modelo completo del notebook o equipo de marca.",
                    "memory-profile" => "Evitar que la memoria funcione por debajo de la velocidad publicada por sus módulos.",
                    "display-refresh" => "Usar toda la fluidez que Windows publica para la pantalla y resolución actuales.",
                    _ => "Confirmar una configuración importante sin asumir datos."
                },
                ActionLabel = check.ActionLabel,
                ActionType = check.ActionType,
                CanAutoFix = check.CanAutoFix,
                RequiresManualAction = !check.CanAutoFix,
                Confidence = check.IsConfirmedProblem ? "Alta" : "Media",
                Evidence = check.Evidence,
                IconPath = check.IconPath,
                OfficialUrl = check.OfficialUrl,
                RelatedCatalogId = check.RelatedCatalogId
            });
        }

        // Both lookups may return null when the report lacks those categories, and then the counts
        // are skipped.
        var hardware = report.Categories.FirstOrDefault(item => item.Name.Equals("Hardware", StringComparison.OrdinalIgnoreCase));
        var settings = report.Categories.FirstOrDefault(item => item.Name.Equals("Configuración", StringComparison.OrdinalIgnoreCase));
        // Counts every chipset-, graphics-, platform, memory-profile and oem-support check that
        // has a real status. The prefixes ignore case, but the exact ids and the "No comprobado"
        // test are case-sensitive. The counts are added, not replaced, so calling this twice
        // raises them twice.
        if (hardware is not null)
        {
            hardware.VerifiedMetrics += report.PostFormatChecks.Count(item =>
                (item.Id.StartsWith("chipset-", StringComparison.OrdinalIgnoreCase)
                 || item.Id.StartsWith("graphics-", StringComparison.OrdinalIgnoreCase)
                 || item.Id is "platform" or "memory-profile" or "oem-support")
                && item.Status != "No comprobado");
        }

        if (settings is not null)
        {
            // Only display-refresh and resizable-bar count toward Configuración, and a check that
            // was not checked adds nothing.
            settings.VerifiedMetrics += report.PostFormatChecks.Count(item => item.Id is "display-refresh" or "resizable-bar" && item.Status != "No comprobado");
        }

        // Same closing order as the other entry points: score first, then advice that may depend
        // on the score.
        _scores.Calculate(report);
        report.SmartAdvice = BuildSmartAdvice(report);
    }

    /// <summary>
    /// Produces a new report from a profile plus counts the caller already gathered. When
    /// gameRunning is true, the runtime and process reads use their alternate paths, and process
    /// details may be marked as deferred.
    /// </summary>
    public async Task<HealthReport> AnalyzeAsync(
        PcProfile profile,
        int activeStartupApps,
        int criticalDriverCount,
        int analyzedDriverCount,
        int recommendedComponentCount,
        int recommendedOfficialToolCount,
        string recommendedOfficialToolNames,
        bool gameRunning = false)
    {
        // All four reads start before anything is awaited, so they overlap with the heavy-process
        // collection below.
        var runtimeTask = gameRunning ? RuntimeUsageService.ReadPassiveAsync() : RuntimeUsageService.ReadAsync();
        var securityTask = _security.ReadSystemStateAsync();
        var hardwareTask = _hardwareProbe.ReadAsync(profile);
        var sensorsTask = _sensors.ReadAvailableSensorsAsync();
        // During a game, heavy processes come from Windows counters. Otherwise the synchronous
        // GetHeavyProcesses runs on the thread pool, so it does not block the caller while the
        // other tasks proceed.
        var heavyProcesses = gameRunning
            ? await _processes.GetHeavyProcessesFromWindowsCountersAsync()
            : await Task.Run(() => _processes.GetHeavyProcesses());
        // These tasks are already running; awaiting them in sequence only collects results. An
        // exception from any of them propagates out of AnalyzeAsync and no report is returned.
        var runtime = await runtimeTask;
        var probe = await securityTask;
        var hardware = await hardwareTask;
        var sensors = await sensorsTask;

        // ProcessDetailsDeferred is true only when a game is running and the counter read returned
        // no processes. An empty list outside a game is reported as empty, not deferred.
        var report = new HealthReport
        {
            LastUpdated = DateTimeOffset.Now,
            Sensors = sensors,
            RuntimeMetrics = runtime,
            HardwareProbe = hardware,
            HeavyProcesses = heavyProcesses,
            ProcessDetailsDeferred = gameRunning && heavyProcesses.Count == 0
        };

        // Every builder receives the same snapshots. Scoring runs only after recommendations,
        // categories and unavailable metrics are all in place, because it reads from the finished
        // report.
        report.Recommendations = _recommendations.Build(profile, runtime, probe, hardware, heavyProcesses, activeStartupApps, criticalDriverCount, recommendedComponentCount, recommendedOfficialToolCount, recommendedOfficialToolNames);
        report.Categories = BuildCategories(profile, runtime, probe, hardware, analyzedDriverCount);
        report.QuickStatus = BuildQuickStatus(probe, hardware, criticalDriverCount);
        report.SystemSummary = BuildSystemSummary(profile, runtime, hardware);
        report.UnavailableMetrics = BuildUnavailableMetrics(profile, runtime, probe, hardware, sensors);
        _scores.Calculate(report);
        report.SmartAdvice = BuildSmartAdvice(report);
        return report;
    }

    /// <summary>
    /// Each category counts how many of its checks returned data. Its unavailable count is the
    /// fixed number of checks minus that count. For example, 5 of 7 Hardware checks true gives 5
    /// verified and 2 unavailable.
    /// </summary>
    private static List<HealthCategoryScore> BuildCategories(PcProfile profile, HealthRuntimeSnapshot runtime, HealthProbeSnapshot probe, HealthHardwareProbeSnapshot hardware, int analyzedDriverCount)
    {
        // Seven checks here, which must match the 7 used for Hardware in the returned list; a
        // detected RAM channel layout and at least one analysed driver count like any other
        // reading.
        var hardwareVerified = CountTrue(
            IsDetected(profile.Cpu.Name),
            profile.Gpus.Any(gpu => IsDetected(gpu.Name)),
            profile.Ram.TotalBytes > 0,
            hardware.RamSlotsUsed > 0,
            IsRamChannelEstablished(hardware),
            IsDetected(profile.Motherboard.Model),
            analyzedDriverCount > 0);

        // The power plan counts as read unless it is the literal "No disponible"; the same test
        // also counts once in Configuración.
        var performanceVerified = CountTrue(
            runtime.CpuUsagePercent.HasValue,
            runtime.RamUsagePercent.HasValue,
            probe.PowerPlan != "No disponible",
            runtime.GpuUsagePercent.HasValue,
            runtime.DiskUsagePercent.HasValue,
            runtime.NetworkBytesPerSecond.HasValue);

        // FreeBytes of zero is accepted, so a full system volume still counts as verified, while a
        // zero size does not.
        var storageVerified = CountTrue(
            profile.Storage.Any(storage => storage.SizeBytes > 0),
            profile.SystemVolume is { SizeBytes: > 0, FreeBytes: >= 0 },
            probe.TrimEnabled.HasValue,
            hardware.DiskStates.Count > 0,
            hardware.SmartPredictFailure.HasValue);

        // Each security flag counts when it has any value; a disabled firewall is still a verified
        // reading.
        var securityVerified = CountTrue(
            probe.DefenderEnabled.HasValue,
            probe.RealTimeProtectionEnabled.HasValue,
            probe.FirewallEnabled.HasValue,
            probe.TpmReady.HasValue,
            probe.SecureBootEnabled.HasValue,
            probe.PendingWindowsUpdates.HasValue);

        // A monitor list with no refresh rate above zero scores one of these two monitor checks
        // but not the other.
        var settingsVerified = CountTrue(
            probe.PowerPlan != "No disponible",
            profile.Monitors.Count > 0,
            profile.Monitors.Any(monitor => monitor.RefreshRate > 0),
            probe.GameModeEnabled.HasValue,
            probe.MouseAccelerationEnabled.HasValue,
            probe.PageFileEnabled.HasValue);

        // Pending Windows updates count for both Estabilidad and Seguridad.
        var stabilityVerified = CountTrue(
            analyzedDriverCount > 0,
            probe.PendingWindowsUpdates.HasValue);

        // The totals 7, 6, 5, 6, 6 and 2 are the argument counts of the CountTrue calls above;
        // adding or removing a check there means changing the matching number here.
        return
        [
            Category("Hardware", "Componentes principales, RAM y drivers críticos", "assets/icons/system/cpu.svg", "#68A9FF", hardwareVerified, 7 - hardwareVerified),
            Category("Rendimiento", "Carga actual, memoria, procesos, red y energía", "assets/icons/system/benchmark.svg", "#35D884", performanceVerified, 6 - performanceVerified),
            Category("Almacenamiento", "Espacio libre, TRIM, SMART y temperatura", "assets/icons/system/storage.svg", "#6CB6FF", storageVerified, 5 - storageVerified),
            Category("Seguridad", "Protección, actualizaciones, TPM y arranque seguro", "assets/icons/system/shield.svg", "#FFB84D", securityVerified, 6 - securityVerified),
            Category("Configuración", "Inicio, pantalla, energía y opciones gaming", "assets/icons/system/settings.svg", "#B595FF", settingsVerified, 6 - settingsVerified),
            Category("Estabilidad", "Drivers y estado general de Windows", "assets/icons/system/health.svg", "#67D6C0", stabilityVerified, 2 - stabilityVerified)
        ];
    }

    /// <summary>
    /// Builds the quick-status tiles with one of four status words: Good, Warning, Danger or
    /// Unavailable. Tiles that could not be read are removed before returning.
    /// </summary>
    private static List<HealthStatusItem> BuildQuickStatus(HealthProbeSnapshot probe, HealthHardwareProbeSnapshot hardware, int criticalDriverCount)
    {
        // Game Mode reads as Good when off and Warning when on, and mouse acceleration is Warning
        // when on. A disabled page file is Danger, while disabled memory integrity or Secure Boot
        // is only Warning. When Defender is off, real-time protection is shown as Unavailable with
        // a "no confirmada" text. Disk health is coloured from the exact summary strings, and a
        // SMART predicted failure always forces Danger.
        HealthStatusItem[] items =
        [
            Status("Windows Update", WindowsUpdateStatus(probe), WindowsUpdateColor(probe)),
            Status("Drivers importantes", criticalDriverCount == 0 ? "Sin problemas confirmados" : $"{criticalDriverCount} requieren atención", criticalDriverCount == 0 ? "Good" : "Danger"),
            Status("Protección en tiempo real", probe.DefenderEnabled == false ? "Administrada por otro proveedor o no confirmada" : BooleanStatus(probe.RealTimeProtectionEnabled, "Activa", "Revisar"), probe.DefenderEnabled == false ? "Unavailable" : BooleanColor(probe.RealTimeProtectionEnabled)),
            Status("Firewall", BooleanStatus(probe.FirewallEnabled, "Activo", "Revisar"), BooleanColor(probe.FirewallEnabled)),
            Status("Mantenimiento SSD", BooleanStatus(probe.TrimEnabled, "Activo", "Revisar"), BooleanColor(probe.TrimEnabled)),
            Status("Modo Juego", BooleanStatus(probe.GameModeEnabled, "Activo", "Desactivado"), probe.GameModeEnabled == false ? "Good" : probe.GameModeEnabled.GetValueOrDefault() ? "Warning" : "Unavailable"),
            Status("Canales de RAM", hardware.RamChannelStatus, RamChannelColor(hardware)),
            Status("Aceleración del mouse", BooleanStatus(probe.MouseAccelerationEnabled, "Activa", "Desactivada"), probe.MouseAccelerationEnabled is null ? "Unavailable" : probe.MouseAccelerationEnabled.Value ? "Warning" : "Good"),
            Status("Memoria virtual", PageFileStatus(probe), probe.PageFileEnabled == false ? "Danger" : BooleanColor(probe.PageFileEnabled)),
            Status("Integridad de memoria", BooleanStatus(probe.MemoryIntegrityEnabled, "Activa", "Desactivada"), probe.MemoryIntegrityEnabled == false ? "Warning" : BooleanColor(probe.MemoryIntegrityEnabled)),
            Status("Salud interna del disco", hardware.StorageHealthSummary, hardware.SmartPredictFailure == true || hardware.StorageHealthSummary == "Revisar discos" ? "Danger" : hardware.StorageHealthSummary == "Windows advierte sobre un disco" ? "Warning" : hardware.StorageHealthSummary == "Discos correctos según Windows" ? "Good" : "Unavailable"),
            Status("Fuentes de monitoreo", "Windows / fabricante", "Good"),
            Status("Arranque seguro", BooleanStatus(probe.SecureBootEnabled, "Activo", "Desactivado"), probe.SecureBootEnabled == false ? "Warning" : BooleanColor(probe.SecureBootEnabled)),
            Status("Análisis reciente", DateTime.Now.ToString("HH:mm"), "Good")
        ];

        // A tile is dropped by either test: an Unavailable status or placeholder text in its
        // value. A null page-file flag gives "No comprobada", which no text test matches, but its
        // Unavailable colour still removes it.
        return items.Where(IsUsefulQuickStatus).ToList();
    }

    // Hide checks that could not be read.
    private static bool IsUsefulQuickStatus(HealthStatusItem item) =>
        !item.Status.Equals("Unavailable", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(item.Value)
        && !item.Value.Contains("No disponible", StringComparison.OrdinalIgnoreCase)
        && !item.Value.Contains("No comprobado", StringComparison.OrdinalIgnoreCase)
        && !item.Value.Contains("No confirmada", StringComparison.OrdinalIgnoreCase)
        && !item.Value.Contains("No confirmado", StringComparison.OrdinalIgnoreCase)
        && !item.Value.Contains("Sin datos", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds six summary cards. The GPU usage percentage is shown only when it can be tied to the
    /// GPU on the card.
    /// </summary>
    private static List<HealthMetricCard> BuildSystemSummary(PcProfile profile, HealthRuntimeSnapshot runtime, HealthHardwareProbeSnapshot hardware)
    {
        var firstStorage = profile.Storage.FirstOrDefault(storage => storage.SizeBytes > 0);
        var ramUsage = runtime.RamUsagePercent;
        var volume = profile.SystemVolume;
        // Placeholder names such as "No detectado" are removed before choosing the summary GPU, so
        // they never count toward the GPU total.
        var gpus = profile.Gpus.Where(item => IsDetected(item.Name)).ToArray();
        var summaryGpu = SelectSummaryGpu(gpus, runtime, hardware);
        // Usage belongs to the card's GPU when it is the only detected one. It also belongs when
        // the counter source is NVIDIA SMI and the chosen GPU has an NVIDIA or GeForce name.
        // Otherwise the card shows no percentage, so it never shows another adapter's usage.
        var usageBelongsToSummaryGpu = summaryGpu is not null && (
            gpus.Length == 1
            || (runtime.GpuUsageSource.Contains("NVIDIA SMI", StringComparison.OrdinalIgnoreCase)
                && (summaryGpu.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                    || summaryGpu.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase))));

        // RAM is shown as bytes divided by 1024 three times, so 17179869184 bytes shows as "16
        // GB". Storage usage is (size − free) × 100 / size, clamped to 0–100; a 500 GB volume with
        // 125 GB free shows 75. Zero or negative values leave the percentage empty.
        return
        [
            new HealthMetricCard
            {
                // Cores and threads appear only when more than zero cores were read, and a CPU
                // temperature is appended whenever the runtime has one.
                Name = "CPU",
                Value = profile.Cpu.Name,
                Detail = (profile.Cpu.Cores > 0 ? $"{profile.Cpu.Cores} núcleos / {profile.Cpu.Threads} hilos" : "Detalle no disponible")
                    + (runtime.CpuTemperatureCelsius is { } cpuTemperature ? $" · {cpuTemperature:0} °C" : ""),
                IconPath = "assets/icons/system/cpu.svg",
                Percentage = runtime.CpuUsagePercent
            },
            new HealthMetricCard
            {
                Name = "GPU",
                Value = summaryGpu?.Name ?? (gpus.Length > 1 ? $"{gpus.Length} GPU" : "No detectada"),
                Detail = BuildGpuSummaryDetail(summaryGpu, runtime, hardware, usageBelongsToSummaryGpu),
                IconPath = "assets/icons/system/gpu.svg",
                Percentage = usageBelongsToSummaryGpu ? runtime.GpuUsagePercent : null
            },
            new HealthMetricCard
            {
                Name = "RAM",
                Value = profile.Ram.TotalBytes > 0 ? $"{profile.Ram.TotalBytes / 1024d / 1024d / 1024d:0} GB" : "No detectada",
                Detail = BuildRamSummaryDetail(profile, runtime, hardware),
                IconPath = "assets/icons/system/ram.svg",
                Percentage = ramUsage
            },
            new HealthMetricCard
            {
                Name = "Almacenamiento",
                Value = profile.Storage.Count switch
                {
                    0 => "No detectado",
                    1 => firstStorage?.Model ?? "1 unidad detectada",
                    _ => $"{profile.Storage.Count} unidades detectadas"
                },
                Detail = volume is { FreeBytes: >= 0 }
                    ? $"{volume.DriveLetter} {volume.FreeBytes / 1024d / 1024d / 1024d:0} GB libres · {hardware.StorageHealthSummary}"
                    : hardware.StorageHealthSummary,
                IconPath = "assets/icons/system/storage.svg",
                Percentage = volume is { SizeBytes: > 0, FreeBytes: >= 0 }
                    ? Math.Clamp((volume.SizeBytes - volume.FreeBytes) * 100d / volume.SizeBytes, 0, 100)
                    : null
            },
            new HealthMetricCard { Name = "Sistema", Value = profile.OperatingSystem.Name, Detail = $"Build {profile.OperatingSystem.Build}", IconPath = "assets/icons/system/windows.svg" },
            new HealthMetricCard { Name = "Red", Value = profile.Network.FirstOrDefault()?.Name ?? "No detectada", Detail = profile.Network.Count > 0 ? $"{profile.Network.Count} adaptador(es) detectado(s)" : "Detalle no disponible", IconPath = "assets/icons/system/network.svg" }
        ];
    }

    /// <summary>
    /// With no chosen GPU, only the runtime usage and its source are shown, or "Sin datos". With a
    /// GPU, driver, attributed usage, VRAM and temperature are joined with " · ", and an empty
    /// result is an empty string.
    /// </summary>
    private static string BuildGpuSummaryDetail(GpuInfo? gpu, HealthRuntimeSnapshot runtime, HealthHardwareProbeSnapshot hardware, bool usageAttributed)
    {
        if (gpu is null)
        {
            return runtime.GpuUsagePercent is { } fallbackUsage
                ? $"GPU {fallbackUsage:0}% · {runtime.GpuUsageSource}"
                : "Sin datos";
        }

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(gpu.DriverVersion))
        {
            parts.Add($"Driver {gpu.DriverVersion}");
        }

        if (usageAttributed && runtime.GpuUsagePercent is not null)
        {
            parts.Add($"uso {runtime.GpuUsagePercent:0}%");
        }

        var telemetry = hardware.GpuTelemetry;
        // Telemetry is taken as this GPU's when the names are equal or either contains the other,
        // ignoring case.
        var sameGpu = telemetry is not null && (
            gpu.Name.Equals(telemetry.Name, StringComparison.OrdinalIgnoreCase)
            || gpu.Name.Contains(telemetry.Name, StringComparison.OrdinalIgnoreCase)
            || telemetry.Name.Contains(gpu.Name, StringComparison.OrdinalIgnoreCase));

        // VRAM is reported in MB and shown in GB with one decimal, so 8192 shows as "VRAM 8.0 GB".
        if (sameGpu && hardware.GpuTelemetry?.MemoryTotalMb is { } memory)
        {
            parts.Add($"VRAM {memory / 1024d:0.0} GB");
        }

        // Telemetry temperature wins for a matching GPU. Otherwise a runtime temperature is used
        // only when it came from NVIDIA SMI and this GPU has an NVIDIA or GeForce name.
        if (sameGpu && hardware.GpuTelemetry?.TemperatureCelsius is { } temperature)
        {
            parts.Add($"{temperature:0} °C");
        }
        else if (runtime.GpuTemperatureCelsius is { } runtimeTemperature
            && runtime.GpuTemperatureSource.Contains("NVIDIA SMI", StringComparison.OrdinalIgnoreCase)
            && (gpu.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || gpu.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)))
        {
            parts.Add($"{runtimeTemperature:0} °C");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Picks the one GPU that the summary card can safely name. With several GPUs it tries a unique
    /// telemetry name match, then a unique NVIDIA GPU when usage came from NVIDIA SMI. Otherwise it
    /// returns null and the card shows a count such as "2 GPU".
    /// </summary>
    private static GpuInfo? SelectSummaryGpu(GpuInfo[] gpus, HealthRuntimeSnapshot runtime, HealthHardwareProbeSnapshot hardware)
    {
        if (gpus.Length == 1)
        {
            return gpus[0];
        }

        if (gpus.Length == 0)
        {
            return null;
        }

        var telemetryName = hardware.GpuTelemetry?.Name;
        if (!string.IsNullOrWhiteSpace(telemetryName))
        {
            var matchingTelemetry = gpus.Where(item =>
                item.Name.Equals(telemetryName, StringComparison.OrdinalIgnoreCase)
                || item.Name.Contains(telemetryName, StringComparison.OrdinalIgnoreCase)
                || telemetryName.Contains(item.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Two or more matching adapters are ambiguous, so selection falls through to the
            // NVIDIA rule instead of guessing.
            if (matchingTelemetry.Length == 1)
            {
                return matchingTelemetry[0];
            }
        }

        if (runtime.GpuUsageSource.Contains("NVIDIA SMI", StringComparison.OrdinalIgnoreCase))
        {
            var nvidia = gpus.Where(item =>
                item.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || item.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (nvidia.Length == 1)
            {
                return nvidia[0];
            }
        }

        return null;
    }

    /// <summary>
    /// Slot data from the hardware probe takes priority over the profile module count. A full
    /// result reads, for example, "2 de 4 ranuras usadas · Dual channel · en uso 7.5 GB", where
    /// 8053063680 used bytes divided by 1024³ gives 7.5.
    /// </summary>
    private static string BuildRamSummaryDetail(PcProfile profile, HealthRuntimeSnapshot runtime, HealthHardwareProbeSnapshot hardware)
    {
        var parts = new List<string>();

        if (hardware.RamSlotsUsed > 0)
        {
            parts.Add(hardware.RamSlotsTotal is not null
                ? $"{hardware.RamSlotsUsed} de {hardware.RamSlotsTotal} ranuras usadas"
                : $"{hardware.RamSlotsUsed} módulo(s) detectado(s)");
        }
        else if (profile.Ram.ModuleCount > 0)
        {
            parts.Add($"{profile.Ram.ModuleCount} módulo(s) detectado(s)");
        }

        if (!string.IsNullOrWhiteSpace(hardware.RamChannelStatus))
        {
            parts.Add(hardware.RamChannelStatus);
        }

        if (runtime.UsedRamBytes > 0)
        {
            parts.Add($"en uso {runtime.UsedRamBytes / 1024d / 1024d / 1024d:0.0} GB");
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : "Detalle de ranuras no disponible";
    }

    /// <summary>
    /// Lists the readings that are missing, each with a category, reason, score impact and
    /// suggested step. Most entries appear only when their source is null or empty.
    /// </summary>
    private static List<UnavailableHealthMetric> BuildUnavailableMetrics(PcProfile profile, HealthRuntimeSnapshot runtime, HealthProbeSnapshot probe, HealthHardwareProbeSnapshot hardware, IReadOnlyList<HealthSensorItem> sensors)
    {
        var items = new List<UnavailableHealthMetric>();

        // Each sensor reporting IsAvailable false gets its own temperature entry, with the reason
        // chosen by its exact name and a general reason for any other name.
        foreach (var sensor in sensors.Where(sensor => sensor.IsAvailable is false))
        {
            var reason = sensor.Name switch
            {
                "Procesador" => "Windows no expone una temperatura de CPU universal y verificable en este equipo. La zona térmica ACPI, si existe, no se atribuye al procesador sin evidencia.",
                "Tarjeta gráfica" => "El controlador de la GPU no publicó una temperatura verificable mediante Windows WDDM ni una herramienta oficial disponible.",
                "SSD" => "Windows Storage Reliability no publicó la temperatura de este disco.",
                _ => "Windows y el firmware no publicaron una lectura térmica identificable para este sensor."
            };

            items.Add(Missing(
                $"Temperatura: {sensor.Name}",
                "Hardware",
                reason,
                "No indica una falla ni modifica el puntaje por sí solo.",
                "PostFor volverá a comprobar la fuente oficial en el próximo análisis; no requiere elevar permisos ni instalar un controlador de sensores."));
        }

        if (hardware.SmartPredictFailure is null)
        {
            items.Add(Missing("SMART y vida útil del SSD", "Almacenamiento", "Windows no entregó la información interna del disco desde el proveedor actual.", "Reduce la confianza de Almacenamiento.", "PostFor conserva el dato como no comprobado; no interpreta la ausencia como una falla."));
        }

        // XMP/EXPO and PCIe/Resizable BAR are added on every analysis, whatever the probes
        // returned; ApplyPostFormatReadiness does not remove them.
        items.Add(Missing("XMP / EXPO", "Configuración", "Windows no ofrece una interfaz oficial universal para confirmar el perfil de memoria activo.", "No resta puntos por sí solo.", "PostFor no modifica firmware ni presenta una estimación como dato confirmado."));
        items.Add(Missing("PCIe y Resizable BAR", "Configuración", "Windows y el controlador actual no publicaron una confirmación utilizable.", "Reduce la cobertura de configuración gaming.", "PostFor mantendrá esta métrica sin confirmar hasta disponer de una fuente oficial compatible."));

        if (probe.PendingWindowsUpdates is null)
        {
            items.Add(Missing("Windows Update", "Seguridad", "La API de Windows Update no devolvió el estado de actualizaciones pendientes.", "Reduce la confianza de Seguridad y Estabilidad.", "Abrir Windows Update desde PostFor."));
        }

        if (probe.GameModeEnabled is null)
        {
            items.Add(Missing("Modo Juego", "Configuración", "Windows no publicó el estado de Modo Juego para el usuario actual.", "Reduce la cobertura de configuración gaming.", "Puedes revisarlo desde Configuración > Juegos > Modo Juego."));
        }

        if (probe.MouseAccelerationEnabled is null)
        {
            items.Add(Missing("Aceleración del mouse", "Configuración", "Windows no devolvió el estado de aceleración del puntero para el usuario actual.", "Reduce la cobertura de configuración para shooters.", "PostFor no modifica la sensibilidad si no puede comprobar este ajuste."));
        }

        if (probe.PageFileEnabled is null)
        {
            items.Add(Missing("Memoria virtual", "Estabilidad", "Windows no permitió confirmar el archivo de paginación.", "Reduce la cobertura de estabilidad bajo presión de memoria.", "PostFor no cambia esta opción sin una comprobación válida."));
        }

        if (probe.MemoryIntegrityEnabled is null)
        {
            items.Add(Missing("Integridad de memoria", "Seguridad", "Windows no publicó el estado de seguridad basada en virtualización.", "No resta puntos por sí sola.", "No requiere acción; PostFor no desactiva protecciones para ganar rendimiento."));
        }

        if (runtime.GpuUsagePercent is null)
        {
            items.Add(Missing("Uso de GPU en tiempo real", "Rendimiento", "El controlador gráfico no entregó un contador de uso compatible a PostFor.", "Reduce la cobertura de Rendimiento.", "Comprueba que el controlador oficial de tu GPU esté actualizado; PostFor no estimará este valor."));
        }

        if (runtime.DiskUsagePercent is null)
        {
            items.Add(Missing("Actividad instantánea del disco", "Rendimiento", "No se obtuvo un contador de disco confiable.", "Reduce la cobertura de Rendimiento.", "No requiere acción."));
        }

        if (runtime.NetworkBytesPerSecond is null)
        {
            items.Add(Missing("Actividad de red en tiempo real", "Rendimiento", "Windows no devolvió un contador de red válido.", "Reduce la cobertura de Rendimiento.", "No requiere acción."));
        }

        // An empty monitor list is also what makes both monitor checks in BuildCategories false.
        if (profile.Monitors.Count == 0)
        {
            items.Add(Missing("Monitores", "Configuración", "No se detectaron datos de pantalla en el perfil actual.", "Reduce la cobertura de Configuración.", "Ejecutar Analizar PC nuevamente."));
        }

        // Every error string from the security probe and the hardware probe becomes its own entry,
        // so repeated errors produce repeated entries.
        items.AddRange(probe.Errors.Select(error => Missing("Comprobación de Windows", "Seguridad", error, "Reduce la confianza.", "Revisar Logs.")));
        items.AddRange(hardware.Errors.Select(error => Missing("Comprobación avanzada de hardware", "Hardware", error, "Reduce la confianza.", "Revisar Logs.")));
        return items;
    }

    /// <summary>
    /// The first recommendation's description wins, which is why insertion order matters. With no
    /// recommendations, a score of 90 or more gives the positive message and anything lower asks
    /// for a fuller analysis.
    /// </summary>
    private static string BuildSmartAdvice(HealthReport report)
    {
        var top = report.Recommendations.FirstOrDefault();
        if (top is not null)
        {
            return top.SimpleDescription;
        }

        return report.OverallScore >= 90
            ? "Tu PC está en buen estado con los datos disponibles. Mantén Windows y los controladores importantes actualizados."
            : "Completa un análisis del sistema para obtener recomendaciones basadas en más datos.";
    }

    private static HealthStatusItem Status(string name, string value, string status) => new() { Name = name, Value = value, Status = status };

    /// <summary>
    /// A null value becomes "No disponible", and IsUsefulQuickStatus later hides tiles that show
    /// that text.
    /// </summary>
    private static string BooleanStatus(bool? value, string enabled, string disabled) => value is null ? "No disponible" : value.Value ? enabled : disabled;

    /// <summary>
    /// Unlike the tiles that use custom rules, this helper treats every false reading as Danger.
    /// </summary>
    private static string BooleanColor(bool? value) => value is null ? "Unavailable" : value.Value ? "Good" : "Danger";

    /// <summary>
    /// Checks run in order: unknown, disabled, managed by Windows, then size. A size of 16384 MB is
    /// formatted with the current culture's separators, for example "Activa (16,384 MB)" under
    /// en-US, and a missing or zero size shows plain "Activa".
    /// </summary>
    private static string PageFileStatus(HealthProbeSnapshot probe)
    {
        if (probe.PageFileEnabled is null)
        {
            return "No comprobada";
        }

        if (probe.PageFileEnabled == false)
        {
            return "Desactivada";
        }

        if (probe.AutomaticManagedPageFile == true)
        {
            return "Administrada por Windows";
        }

        return probe.PageFileAllocatedMb is > 0
            ? $"Activa ({probe.PageFileAllocatedMb.Value:N0} MB)"
            : "Activa";
    }

    /// <summary>
    /// Unknown only when both counts are null; otherwise a null count is treated as zero, so null
    /// Windows updates plus 3 driver updates reads "3 pendiente(s)".
    /// </summary>
    private static string WindowsUpdateStatus(HealthProbeSnapshot probe)
    {
        if (probe.PendingWindowsUpdates is null && probe.PendingDriverUpdates is null)
        {
            return "No comprobado";
        }

        var total = (probe.PendingWindowsUpdates ?? 0) + (probe.PendingDriverUpdates ?? 0);
        return total == 0 ? "Al día" : $"{total} pendiente(s)";
    }

    /// <summary>
    /// Uses the same null and sum rules as WindowsUpdateStatus, so the text and the colour always
    /// agree.
    /// </summary>
    private static string WindowsUpdateColor(HealthProbeSnapshot probe)
    {
        if (probe.PendingWindowsUpdates is null && probe.PendingDriverUpdates is null)
        {
            return "Unavailable";
        }

        return (probe.PendingWindowsUpdates ?? 0) + (probe.PendingDriverUpdates ?? 0) == 0 ? "Good" : "Warning";
    }

    private static int CountTrue(params bool[] values) => values.Count(value => value);

    /// <summary>
    /// Empty text, or text containing "No detectado" or "No disponible" in any case, is treated as
    /// not detected.
    /// </summary>
    private static bool IsDetected(string value) => string.IsNullOrWhiteSpace(value) is false
        && value.Contains("No detectado", StringComparison.OrdinalIgnoreCase) is false
        && value.Contains("No disponible", StringComparison.OrdinalIgnoreCase) is false;

    /// <summary>
    /// A layout counts as established from either its status text or its confidence. "Media-Alta"
    /// needs its own test because it does not start with "Alta". This test is broader than
    /// RamChannelColor, which requires "activo confirmado", so a status can count as verified while
    /// its tile is not Good.
    /// </summary>
    private static bool IsRamChannelEstablished(HealthHardwareProbeSnapshot hardware) =>
        hardware.RamChannelStatus.Contains("confirmado", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelStatus.Equals("Dual channel", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelStatus.Equals("Multicanal", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelStatus.Contains("channel compatible", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelStatus.Contains("multicanal compatible", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelConfidence.StartsWith("Alta", StringComparison.OrdinalIgnoreCase)
        || hardware.RamChannelConfidence.StartsWith("Media-Alta", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty status is Unavailable, and recognised multi-channel wording is Good. Modules on the
    /// same channel or a single module are Warning, and any other text is Unavailable, which hides
    /// the tile.
    /// </summary>
    private static string RamChannelColor(HealthHardwareProbeSnapshot hardware)
    {
        if (string.IsNullOrWhiteSpace(hardware.RamChannelStatus))
        {
            return "Unavailable";
        }

        if (hardware.RamChannelStatus.Contains("activo confirmado", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Equals("Dual channel", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Equals("Multicanal", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Contains("channel compatible", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Contains("multicanal compatible", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Contains("repartidos entre canales", StringComparison.OrdinalIgnoreCase))
        {
            return "Good";
        }

        return hardware.RamChannelStatus.Contains("mismo canal", StringComparison.OrdinalIgnoreCase)
            || hardware.RamChannelStatus.Contains("un solo módulo", StringComparison.OrdinalIgnoreCase)
                ? "Warning"
                : "Unavailable";
    }

    /// <summary>
    /// The unavailable value is the already computed remainder; this factory does no checking of
    /// its own.
    /// </summary>
    private static HealthCategoryScore Category(string name, string summary, string icon, string accent, int verified, int unavailable) => new() { Name = name, Summary = summary, IconPath = icon, AccentColor = accent, VerifiedMetrics = verified, UnavailableMetrics = unavailable };
    private static UnavailableHealthMetric Missing(string name, string category, string reason, string impact, string solution) => new() { Name = name, Category = category, Reason = reason, ImpactOnScore = impact, PossibleSolution = solution };
}
