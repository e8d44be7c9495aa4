/*
 * Holds the data for a computer health report and turns its raw values into display text and hex
 * colors. HealthReport is the root object and gathers scores, categories, recommendations,
 * sensors, runtime metrics, hardware probe results, balance analysis, diagnostics, post-format
 * checks and session monitoring. Values that may be missing are nullable, and the derived text
 * properties show a placeholder such as "N/D", "--" or "No disponible" for them rather than zero.
 * Derived properties are recomputed on every read, so they follow later changes to the fields and
 * lists. Numbers are formatted with the current culture, so decimal separators depend on the
 * machine's settings.
 */
namespace PostFor.Models;

/// <summary>
/// Root of the report. Every nested object and list starts as an empty instance, so readers need
/// not check for null unless code sets a member to null.
/// </summary>
public sealed class HealthReport
{
    public int? OverallScore { get; set; }
    /// <summary>
    /// A null score shows "--" and the suffix says there is no complete score. A score of 82 shows
    /// "82" with the suffix "/100".
    /// </summary>
    public string OverallScoreText => OverallScore?.ToString() ?? "--";
    public string OverallScoreSuffix => OverallScore is null ? "Sin puntaje completo" : "/100";
    public bool IsPartial { get; set; }
    public bool ProcessDetailsDeferred { get; set; }
    public int VerifiedMetricCount { get; set; }
    /// <summary>
    /// This count comes from the UnavailableMetrics list, while VerifiedMetricCount is set by hand.
    /// The two are only consistent if whoever fills the report keeps both up to date.
    /// </summary>
    public int UnavailableMetricCount => UnavailableMetrics.Count;
    public string VerifiedMetricsText => $"{VerifiedMetricCount} métricas verificadas";
    public string UnavailableMetricsText => $"{UnavailableMetricCount} métricas no disponibles";
    public string OverallStatus { get; set; } = "No disponible";
    public string OverallSummary { get; set; } = "Analiza el equipo para conocer su estado.";
    public string CoverageText { get; set; } = "Sin datos suficientes";
    public string Confidence { get; set; } = "Baja";
    /// <summary>
    /// Defaults to the local time when the object is created, not when the analysis ran.
    /// </summary>
    public DateTimeOffset LastUpdated { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// In .NET custom formats, '/' and ':' are replaced by the current culture's date and time
    /// separators.
    /// </summary>
    public string LastUpdatedText => $"Última actualización: {LastUpdated:dd/MM/yyyy HH:mm}";
    public List<HealthCategoryScore> Categories { get; set; } = [];
    public List<HealthRecommendationItem> Recommendations { get; set; } = [];
    public List<HealthStatusItem> QuickStatus { get; set; } = [];
    public List<HealthSensorItem> Sensors { get; set; } = [];
    /// <summary>
    /// Builds a new filtered list on every read. The filter is HealthSensorItem.IsAvailable.
    /// </summary>
    public List<HealthSensorItem> AvailableSensors => Sensors.Where(sensor => sensor.IsAvailable).ToList();
    /// <summary>
    /// True if at least one sensor is available or the GPU telemetry has detail metrics. When
    /// GpuTelemetry is null, the ?. yields null, and null == true is false.
    /// </summary>
    public bool HasAvailableSensorData => AvailableSensors.Count > 0 || HardwareProbe.GpuTelemetry?.HasDetailMetrics == true;
    public List<HealthMetricCard> SystemSummary { get; set; } = [];
    public HealthRuntimeSnapshot RuntimeMetrics { get; set; } = new();
    public HealthHardwareProbeSnapshot HardwareProbe { get; set; } = new();
    public SystemBalanceResult BalanceAnalysis { get; set; } = new();
    public List<SystemDiagnosticResult> Diagnostics { get; set; } = [];
    public List<PostFormatReadinessCheck> PostFormatChecks { get; set; } = [];
    public PerformanceSessionSummary SessionMonitoring { get; set; } = new();
    public List<HeavyProcessInfo> HeavyProcesses { get; set; } = [];
    public List<UnavailableHealthMetric> UnavailableMetrics { get; set; } = [];
    public string SmartAdvice { get; set; } = "Mantén Windows y los controladores importantes al día.";
}

/// <summary>
/// Result of comparing average CPU and GPU load. Averages stay null when there are no samples, and
/// the text properties then show "N/D".
/// </summary>
public sealed class SystemBalanceResult
{
    public string Status { get; set; } = "Pendiente";
    public string Summary { get; set; } = "Inicia una medición mientras usas un juego o programa exigente.";
    public string Evidence { get; set; } = "Aún no hay muestras suficientes.";
    public string Confidence { get; set; } = "Sin datos";
    public bool IsReady { get; set; }
    public double? CpuAverage { get; set; }
    public double? GpuAverage { get; set; }
    public int SampleCount { get; set; }
    /// <summary>
    /// The "0" format rounds to a whole number, so 47.6 becomes "48%".
    /// </summary>
    public string CpuAverageText => CpuAverage is null ? "N/D" : $"{CpuAverage:0}%";
    public string GpuAverageText => GpuAverage is null ? "N/D" : $"{GpuAverage:0}%";

    /// <summary>
    /// Builds a result for when a balance analysis cannot be made. Its Evidence line states that
    /// missing data is not replaced with zero.
    /// </summary>
    public static SystemBalanceResult Unavailable(string status, string summary)
        => new() { Status = status, Summary = summary, Evidence = "PostFor no reemplaza datos ausentes por cero.", Confidence = "Sin datos" };
}

/// <summary>
/// One system check result. Available and IsProblem are independent flags, and StatusColor depends
/// only on Status.
/// </summary>
public sealed class SystemDiagnosticResult
{
    public string Id { get; set; } = "";
    public string Area { get; set; } = "Sistema";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "No comprobado";
    public string Summary { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Source { get; set; } = "Windows";
    public string ActionType { get; set; } = "Details";
    public string ActionLabel { get; set; } = "Ver detalle";
    public string ActionData { get; set; } = "";
    public string IconPath { get; set; } = "assets/icons/system/info.svg";
    public bool Available { get; set; }
    public bool IsProblem { get; set; }
    /// <summary>
    /// Matching is exact and case-sensitive. Any other status, including the default "No
    /// comprobado", gets gray.
    /// </summary>
    public string StatusColor => Status switch { "Correcto" => "#35D884", "Atención" => "#FFB84D", "Problema detectado" => "#FF5D73", _ => "#8FA3BF" };
}

/// <summary>
/// Live state of a monitoring session. Monitoring starts as true and StartedAt is the time the
/// object was created.
/// </summary>
public sealed class PerformanceSessionSummary
{
    public bool Monitoring { get; set; } = true;
    public string ProtectionName { get; set; } = "";
    public string SessionId { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    public string ForegroundProcess { get; set; } = "Sin actividad medida";
    public string Status { get; set; } = "Recopilando datos";
    public string Summary { get; set; } = "PostFor registra carga y saturaciones mientras permanece abierto.";
    public string Evidence { get; set; } = "";
    public bool SafetyPaused { get; set; }
    public int SampleCount { get; set; }
    public int IncidentCount { get; set; }
    public bool HasPerformanceSignal { get; set; }
    public string LastIncident { get; set; } = "Sin incidentes confirmados";
    /// <summary>
    /// The checks run in order, and the first match wins. A performance signal shows amber, then a
    /// safety pause purple, then any incident amber, then 6 or more samples green, otherwise gray.
    /// For example, SafetyPaused with 3 incidents and no signal shows purple.
    /// </summary>
    public string StatusColor => HasPerformanceSignal ? "#FFB84D" : SafetyPaused ? "#B595FF" : IncidentCount > 0 ? "#FFB84D" : SampleCount >= 6 ? "#35D884" : "#8FA3BF";
}

/// <summary>
/// A single recorded event in a session, linked to its session through SessionId.
/// </summary>
public sealed class PerformanceIncident
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string SessionId { get; set; } = "";
    public string Type { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Source { get; set; } = "Métricas locales de Windows";
    public string Confidence { get; set; } = "Media";
}

public sealed class HealthCategoryScore
{
    /// <summary>
    /// A null Score means the category could not be scored. Available is false in that case even
    /// when ScoreLabel is set.
    /// </summary>
    public int? Score { get; set; }
    public string? ScoreLabel { get; set; }
    /// <summary>
    /// ScoreLabel takes priority. Without it, a score of 75 shows "75/100", and a null score shows
    /// "Sin datos".
    /// </summary>
    public string ScoreText => ScoreLabel ?? (Score.HasValue ? $"{Score}/100" : "Sin datos");
    public bool Available => Score.HasValue;
    public int VerifiedMetrics { get; set; }
    public int UnavailableMetrics { get; set; }
    public int TotalMetrics => VerifiedMetrics + UnavailableMetrics;
    /// <summary>
    /// The zero check returns 0 because 0 * 100.0 / 0 would give NaN. With 3 verified and 1
    /// unavailable metric the result is 75.
    /// </summary>
    public double CoveragePercent => TotalMetrics == 0 ? 0 : VerifiedMetrics * 100.0 / TotalMetrics;
    public string? CoverageLabel { get; set; }
    /// <summary>
    /// CoverageLabel replaces the generated "N verificadas · M no disponibles" text when it is set.
    /// </summary>
    public string CoverageText => CoverageLabel ?? $"{VerifiedMetrics} verificadas · {UnavailableMetrics} no disponibles";
    public int RecommendationsCount { get; set; }
    public double Weight { get; set; }
    public string Name { get; set; } = "";
    public string Status { get; set; } = "Información insuficiente";
    public string Summary { get; set; } = "";
    public string Confidence { get; set; } = "Baja";
    public string IconPath { get; set; } = "assets/icons/system/default.svg";
    public string AccentColor { get; set; } = "#7C5CFF";
}

/// <summary>
/// Describes a metric that could not be read. By default it says the metric does not lower the
/// score, only the confidence.
/// </summary>
public sealed class UnavailableHealthMetric
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Reason { get; set; } = "";
    public string ImpactOnScore { get; set; } = "No penaliza por sí sola; reduce la confianza.";
    public string PossibleSolution { get; set; } = "No requiere acción.";
}

/// <summary>
/// A suggested action. PointDeduction is the number of points tied to the recommendation, and
/// SeverityColor is derived from Severity.
/// </summary>
public sealed class HealthRecommendationItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Severity { get; set; } = "Informativo";
    public string SimpleDescription { get; set; } = "";
    public string TechnicalDetails { get; set; } = "";
    public string Benefit { get; set; } = "Mejora no cuantificada";
    public string ActionLabel { get; set; } = "Ver detalles";
    public string ActionType { get; set; } = "Details";
    public string ActionData { get; set; } = "";
    public int PointDeduction { get; set; }
    public string Confidence { get; set; } = "Media";
    public string Evidence { get; set; } = "";
    public string IconPath { get; set; } = "assets/icons/system/info.svg";
    public string OfficialUrl { get; set; } = "";
    public string RelatedCatalogId { get; set; } = "";
    public bool CanAutoFix { get; set; }
    public bool RequiresManualAction { get; set; }
    /// <summary>
    /// Exact matches from "Crítico" down to "Bajo" get colors that run from red to blue.
    /// "Informativo" and any unknown value get gray.
    /// </summary>
    public string SeverityColor => Severity switch { "Crítico" => "#FF5D73", "Alto" => "#FF8A5B", "Medio" => "#FFB84D", "Bajo" => "#68A9FF", _ => "#8FA3BF" };
}

public sealed class PostFormatReadinessCheck
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "No comprobado";
    public string Summary { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Source { get; set; } = "Windows";
    public string ActionLabel { get; set; } = "Ver detalle";
    public string ActionType { get; set; } = "Details";
    public string OfficialUrl { get; set; } = "";
    public string RelatedCatalogId { get; set; } = "";
    public bool IsConfirmedProblem { get; set; }
    public bool CanAutoFix { get; set; }
    public string IconPath { get; set; } = "assets/icons/system/info.svg";
    public string Severity { get; set; } = "Informativo";
    /// <summary>
    /// "Requiere atención" and "Limitación probable" share the same amber color. "Recomendado" is
    /// blue.
    /// </summary>
    public string StatusColor => Status switch { "Correcto" => "#35D884", "Recomendado" => "#68A9FF", "Requiere atención" => "#FFB84D", "Limitación probable" => "#FFB84D", _ => "#8FA3BF" };
}

public sealed class HealthStatusItem
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "No disponible";
    public string Status { get; set; } = "Unavailable";
    public string Explanation { get; set; } = "";
    /// <summary>
    /// Unlike the other color mappings, this one uses the English keys "Good", "Warning" and
    /// "Danger". The default "Unavailable" gets gray.
    /// </summary>
    public string Color => Status switch { "Good" => "#35D884", "Warning" => "#FFB84D", "Danger" => "#FF5D73", _ => "#8FA3BF" };
}

/// <summary>
/// One sensor reading. Its Value starts as "No disponible", so a new item counts as unavailable
/// until a real value is set.
/// </summary>
public sealed class HealthSensorItem
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "No disponible";
    public string Status { get; set; } = "No disponible";
    public string Explanation { get; set; } = "";
    public string IconPath { get; set; } = "assets/icons/system/temperature.svg";
    /// <summary>
    /// A value counts as real unless it is blank or matches one of the placeholder strings,
    /// compared case-insensitively. For example, "n/d" is still unavailable, while "0 °C" counts as
    /// available.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(Value)
        && !Value.Equals("No disponible", StringComparison.OrdinalIgnoreCase)
        && !Value.Equals("No comprobado", StringComparison.OrdinalIgnoreCase)
        && !Value.Equals("N/D", StringComparison.OrdinalIgnoreCase)
        && !Value.Equals("--", StringComparison.OrdinalIgnoreCase);
    public string Color => Status switch { "Normal" => "#35D884", "Alta" => "#FFB84D", "Crítica" => "#FF5D73", _ => "#8FA3BF" };
}

public sealed class HealthMetricCard
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "No disponible";
    public double? Percentage { get; set; }
    /// <summary>
    /// Math.Round uses round-half-to-even by default, so 12.5 shows "12%" and 13.5 shows "14%".
    /// </summary>
    public string PercentageText => Percentage is null ? "N/D" : $"{Math.Round(Percentage.Value)}%";
    public string Detail { get; set; } = "";
    public string IconPath { get; set; } = "assets/icons/system/default.svg";
}

/// <summary>
/// Each metric is nullable so that an unmeasured value stays distinct from zero. The text
/// properties show "N/D" for null.
/// </summary>
public sealed class HealthRuntimeSnapshot
{
    public double? CpuUsagePercent { get; set; }
    public double? RamUsagePercent { get; set; }
    public double? DiskUsagePercent { get; set; }
    public double? DiskReadBytesPerSecond { get; set; }
    public double? DiskWriteBytesPerSecond { get; set; }
    public double? DiskQueueLength { get; set; }
    public double? GpuUsagePercent { get; set; }
    public double? CpuTemperatureCelsius { get; set; }
    public double? GpuTemperatureCelsius { get; set; }
    public double? NetworkBytesPerSecond { get; set; }
    public double? NetworkReceiveBytesPerSecond { get; set; }
    public double? NetworkSendBytesPerSecond { get; set; }
    public long? NetworkLinkSpeedBitsPerSecond { get; set; }
    /// <summary>
    /// Converts bytes per second to bits. Below 1 MiB/s it divides by 1024, so 500,000 B/s becomes
    /// "3906 Kb/s". Above that it divides by 1024 twice, so 2,000,000 B/s becomes "15.3 Mb/s". The
    /// switch point is measured in bytes.
    /// </summary>
    public string NetworkThroughputText => NetworkBytesPerSecond is null
        ? "N/D"
        : NetworkBytesPerSecond.Value < 1024 * 1024
            ? $"{NetworkBytesPerSecond.Value * 8 / 1024:0} Kb/s"
            : $"{NetworkBytesPerSecond.Value * 8 / 1024 / 1024:0.0} Mb/s";
    public string NetworkReceiveText => FormatNetworkRate(NetworkReceiveBytesPerSecond);
    public string NetworkSendText => FormatNetworkRate(NetworkSendBytesPerSecond);
    /// <summary>
    /// Same conversion as NetworkThroughputText, applied separately to the receive and send rates.
    /// </summary>
    private static string FormatNetworkRate(double? bytesPerSecond) => bytesPerSecond is null
        ? "N/D"
        : bytesPerSecond.Value < 1024 * 1024
            ? $"{bytesPerSecond.Value * 8 / 1024:0} Kb/s"
            : $"{bytesPerSecond.Value * 8 / 1024 / 1024:0.0} Mb/s";
    public string DiskReadText => FormatStorageRate(DiskReadBytesPerSecond);
    public string DiskWriteText => FormatStorageRate(DiskWriteBytesPerSecond);
    /// <summary>
    /// "0.##" shows up to two decimals, so 1.5 becomes "Cola: 1.5" and 2 becomes "Cola: 2".
    /// </summary>
    public string DiskQueueText => DiskQueueLength is null ? "Cola: N/D" : $"Cola: {DiskQueueLength:0.##}";
    /// <summary>
    /// A null, zero or negative speed shows N/D. Units are decimal: 100,000,000 bits per second
    /// shows "100 Mbps", 1,000,000,000 shows "1 Gbps" and 2,500,000,000 shows "2.5 Gbps".
    /// </summary>
    public string NetworkLinkSpeedText => NetworkLinkSpeedBitsPerSecond is null or <= 0
        ? "Enlace: N/D"
        : NetworkLinkSpeedBitsPerSecond.Value < 1_000_000_000
            ? $"Enlace: {NetworkLinkSpeedBitsPerSecond.Value / 1_000_000d:0} Mbps"
            : $"Enlace: {NetworkLinkSpeedBitsPerSecond.Value / 1_000_000_000d:0.#} Gbps";
    /// <summary>
    /// Unlike the network rates, this stays in bytes. 512,000 B/s shows "500 KB/s" and 3,145,728
    /// B/s shows "3.0 MB/s".
    /// </summary>
    private static string FormatStorageRate(double? bytesPerSecond) => bytesPerSecond is null
        ? "N/D"
        : bytesPerSecond.Value < 1024 * 1024
            ? $"{bytesPerSecond.Value / 1024:0} KB/s"
            : $"{bytesPerSecond.Value / 1024 / 1024:0.0} MB/s";
    /// <summary>
    /// These RAM byte counts are not nullable, so an unset value reads as 0.
    /// </summary>
    public long UsedRamBytes { get; set; }
    public long TotalRamBytes { get; set; }
    public string GpuTemperatureSource { get; set; } = "No disponible";
    public string NetworkInterfaceName { get; set; } = "";
    public string GpuUsageSource { get; set; } = "No disponible";
    public string DiskUsageSource { get; set; } = "No disponible";
    public string NetworkUsageSource { get; set; } = "No disponible";
}

/// <summary>
/// Results of the static hardware inspection. RamSlotsTotal is nullable because the number of slots
/// may be unknown, while RamSlotsUsed defaults to 0.
/// </summary>
public sealed class HealthHardwareProbeSnapshot
{
    public int? RamSlotsTotal { get; set; }
    public int RamSlotsUsed { get; set; }
    public string RamSlotSummary { get; set; } = "No disponible";
    public string RamChannelStatus { get; set; } = "";
    public string RamChannelExplanation { get; set; } = "";
    public string RamOptimizationAdvice { get; set; } = "No requiere acción con los datos actuales.";
    public string RamChannelConfidence { get; set; } = "Sin datos";
    public string RamChannelEvidence { get; set; } = "";
    public bool AdvancedSensorProviderAvailable { get; set; }
    public string AdvancedSensorProviderName { get; set; } = "Monitoreo seguro nativo";
    public string AdvancedSensorProviderStatus { get; set; } = "PostFor usa fuentes nativas de Windows y herramientas oficiales del fabricante ya instaladas.";
    public string AdvancedSensorProviderUrl { get; set; } = "";
    public List<HealthRamSlotInfo> RamSlots { get; set; } = [];
    /// <summary>
    /// Stays null when no GPU telemetry was gathered. HealthReport.HasAvailableSensorData accounts
    /// for that case.
    /// </summary>
    public OfficialGpuTelemetryInfo? GpuTelemetry { get; set; }
    public List<HealthDiskStateInfo> DiskStates { get; set; } = [];
    public List<OfficialMonitoringProviderInfo> MonitoringProviders { get; set; } = [];
    public string StorageHealthSummary { get; set; } = "No disponible";
    /// <summary>
    /// Null means the failure prediction flag is unknown. This is separate from a confirmed false.
    /// </summary>
    public bool? SmartPredictFailure { get; set; }
    public List<string> Sources { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    /// <summary>
    /// Duplicate source names that differ only in case are shown once, joined with " · ". An empty
    /// list shows a fixed message.
    /// </summary>
    public string SourcesText => Sources.Count == 0 ? "Fuentes no disponibles" : "Fuentes: " + string.Join(" · ", Sources.Distinct(StringComparer.OrdinalIgnoreCase));
}

public sealed class OfficialMonitoringProviderInfo
{
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public bool Available { get; set; }
    public string Status { get; set; } = "No disponible";
    public string Capabilities { get; set; } = "";
    public string Source { get; set; } = "";
    public string OfficialUrl { get; set; } = "";
    /// <summary>
    /// The color depends only on Available: green when true, gray otherwise.
    /// </summary>
    public string StatusColor => Available ? "#35D884" : "#8FA3BF";
}

/// <summary>
/// GPU readings from a provider. Each reading stays null when the provider did not report it.
/// </summary>
public sealed class OfficialGpuTelemetryInfo
{
    public string Provider { get; set; } = "No disponible";
    public string Name { get; set; } = "No disponible";
    public string DriverVersion { get; set; } = "No disponible";
    public double? TemperatureCelsius { get; set; }
    public double? UtilizationPercent { get; set; }
    public double? MemoryTotalMb { get; set; }
    public double? MemoryUsedMb { get; set; }
    public double? PowerWatts { get; set; }
    public double? GraphicsClockMhz { get; set; }
    public double? MemoryClockMhz { get; set; }
    public string TemperatureText => TemperatureCelsius is null ? "No disponible" : $"{TemperatureCelsius:0} °C";
    public string UtilizationText => UtilizationPercent is null ? "No disponible" : $"{UtilizationPercent:0}%";
    /// <summary>
    /// Without a total, the text shows "No disponible" even if the used amount is known. MB values
    /// are divided by 1024: a total of 8192 with 3072 used shows "3.0 de 8.0 GB", and a total alone
    /// shows "8.0 GB".
    /// </summary>
    public string MemoryText => MemoryTotalMb is null
        ? "No disponible"
        : MemoryUsedMb is null
            ? $"{MemoryTotalMb / 1024d:0.0} GB"
            : $"{MemoryUsedMb / 1024d:0.0} de {MemoryTotalMb / 1024d:0.0} GB";
    public string PowerText => PowerWatts is null ? "No disponible" : $"{PowerWatts:0.0} W";
    public string ClockText => GraphicsClockMhz is null ? "No disponible" : $"{GraphicsClockMhz:0} MHz";
    /// <summary>
    /// True if any reading except MemoryUsedMb is present. A used-memory value on its own does not
    /// count.
    /// </summary>
    public bool HasDetailMetrics => TemperatureCelsius is not null || UtilizationPercent is not null || MemoryTotalMb is not null ||
        PowerWatts is not null || GraphicsClockMhz is not null || MemoryClockMhz is not null;

    /// <summary>
    /// Builds a new list on every read, adding only the readings that are present, in a fixed
    /// order. Temperature is not added here; it is exposed through TemperatureText.
    /// </summary>
    public List<HealthTelemetryMetric> AvailableMetrics
    {
        get
        {
            List<HealthTelemetryMetric> metrics = [];
            if (UtilizationPercent is not null) metrics.Add(new() { Name = "Uso", Value = UtilizationText });
            if (MemoryTotalMb is not null) metrics.Add(new() { Name = "Memoria", Value = MemoryText });
            if (PowerWatts is not null) metrics.Add(new() { Name = "Consumo", Value = PowerText });
            if (GraphicsClockMhz is not null) metrics.Add(new() { Name = "Frecuencia gráfica", Value = ClockText });
            if (MemoryClockMhz is not null) metrics.Add(new() { Name = "Frecuencia de memoria", Value = $"{MemoryClockMhz:0} MHz" });
            return metrics;
        }
    }
}

/// <summary>
/// A name and value pair used for the entries in AvailableMetrics.
/// </summary>
public sealed class HealthTelemetryMetric
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// One installed memory module. A speed of null means it was not reported.
/// </summary>
public sealed class HealthRamSlotInfo
{
    public string Slot { get; set; } = "No disponible";
    public long CapacityBytes { get; set; }
    public int? SpeedMhz { get; set; }
    public int? ConfiguredClockSpeedMhz { get; set; }
    public string Manufacturer { get; set; } = "No disponible";
    public string PartNumber { get; set; } = "No disponible";
    public int? InterleaveDataDepth { get; set; }
    public int? InterleavePosition { get; set; }
    /// <summary>
    /// Converts bytes to GB by dividing by 1024 three times. 17,179,869,184 bytes shows "16 GB",
    /// and "0.#" drops a trailing zero. Zero or a negative value shows "No disponible".
    /// </summary>
    public string CapacityText => CapacityBytes <= 0 ? "No disponible" : $"{CapacityBytes / 1024d / 1024d / 1024d:0.#} GB";
    /// <summary>
    /// The speed number is printed unchanged with the unit MT/s.
    /// </summary>
    public string SpeedText => SpeedMhz is null ? "Base no disponible" : $"Base reportada: {SpeedMhz} MT/s";
    public string ConfiguredSpeedText => ConfiguredClockSpeedMhz is null ? "Configuración no disponible" : $"Configurada: {ConfiguredClockSpeedMhz} MT/s";
    /// <summary>
    /// Joins capacity, base speed and configured speed with " · ". Each part carries its own
    /// placeholder when its value is missing.
    /// </summary>
    public string ModuleDetailText => $"{CapacityText} · {SpeedText} · {ConfiguredSpeedText}";
}
