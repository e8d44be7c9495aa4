/*
 * Watches system load while the app runs. Each CaptureAsync call tags a HealthRuntimeSnapshot with
 * the foreground process, keeps up to 180 samples, and tests the newest three against four
 * sustained-load rules. A rule that holds, or a crash-reporter window in front, becomes a
 * PerformanceIncident. The incident is kept in memory, appended as a JSON line to a daily file,
 * and mirrored to an optional ChangeTimelineService. Each incident type is throttled to once per
 * two minutes. The returned summaries carry either whole-window counts or the counts of the
 * recorded session.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Keeps a rolling window of load samples, one per CaptureAsync call, and turns three consecutive
/// over-threshold samples into an incident. Nothing here is synchronized, so calls must not
/// overlap. Start/StopAsync mark a recorded session inside the same sample stream.
/// </summary>
public sealed class PerformanceSessionMonitorService
{
    /// <summary>
    /// Rolling window capped at 180 entries in CaptureAsync, with the oldest dropped first. Start
    /// does not clear it; only Reset does.
    /// </summary>
    private readonly Queue<RuntimeSample> _samples = new();
    private readonly List<PerformanceIncident> _incidents = [];
    /// <summary>
    /// Holds the time of the last kept incident per type, and this drives the two-minute throttle.
    /// Keys are case-insensitive, and only Reset clears them.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastIncidentByType = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _monitoringDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor", "monitoring");
    private ChangeTimelineService? _timeline;
    private int _lastCrashReporterProcessId;
    private string _sessionId = "";
    /// <summary>
    /// This is set at construction, so a summary built before any Start shows the construction time
    /// with an empty session id.
    /// </summary>
    private DateTimeOffset _sessionStartedAt = DateTimeOffset.Now;
    private string _sessionReason = "";
    /// <summary>
    /// These session counters are zeroed by Start and reported by StopAsync. Whole-window counts
    /// come from _samples and _incidents instead.
    /// </summary>
    private int _sessionSampleCount;
    private int _sessionIncidentCount;

    public PerformanceSessionMonitorService()
    {
    }

    /// <summary>
    /// Sends the incident files to the given directory. Everything else behaves as in the public
    /// constructor.
    /// </summary>
    internal PerformanceSessionMonitorService(string monitoringDirectory)
    {
        _monitoringDirectory = monitoringDirectory;
    }

    public bool IsRecording { get; private set; }

    /// <summary>
    /// The timeline is optional: without it, AppendTimelineAsync returns at once and incidents
    /// still go to their files.
    /// </summary>
    public void AttachTimeline(ChangeTimelineService timeline) => _timeline = timeline;

    /// <summary>
    /// Starts a recorded session (a restart when one is already running). Samples still arrive
    /// only through CaptureAsync ticks; incidents recorded meanwhile carry the session id.
    /// </summary>
    public void Start(string reason)
    {
        _sessionId = Guid.NewGuid().ToString("N");
        _sessionStartedAt = DateTimeOffset.Now;
        _sessionReason = reason ?? "";
        _sessionSampleCount = 0;
        _sessionIncidentCount = 0;
        IsRecording = true;
        // The timeline write is not awaited, so it may still be running when Start returns. Its
        // failures are swallowed inside AppendTimelineAsync. Earlier samples and incidents stay in
        // place.
        _ = AppendTimelineAsync(TimelineEventKind.Analysis, "Registro de sesión iniciado", "Motivo: " + _sessionReason + ".", "Alta");
    }

    /// <summary>
    /// Ends the recorded session and returns its own counts. Incident lines are written as they
    /// happen, so nothing is pending. With no session running, the current summary is returned.
    /// </summary>
    public async Task<PerformanceSessionSummary> StopAsync()
    {
        // With no session running, the counts are those of the whole window (at most 180 samples,
        // and every incident since Reset) rather than session counts.
        if (!IsRecording) return BuildSummary(_samples.Count, _incidents.Count, false);
        IsRecording = false;
        var summary = BuildSummary(_sessionSampleCount, _sessionIncidentCount, false);
        summary.Status = "Registro detenido";
        summary.Summary = $"Sesión registrada ({_sessionReason}) desde {_sessionStartedAt:HH:mm}.";
        await AppendTimelineAsync(TimelineEventKind.Analysis, "Registro de sesión detenido", $"{summary.SampleCount} muestras y {summary.IncidentCount} evento(s) durante el registro.", "Alta");
        return summary;
    }

    /// <summary>
    /// Used while PostFor is hidden: no sample and no foreground probe, only the current counts.
    /// IncidentCount stays the real count because it is the notification baseline.
    /// </summary>
    public PerformanceSessionSummary BuildBackgroundSafeSummary()
    {
        var summary = BuildSummary(_samples.Count, _incidents.Count, true);
        summary.Status = "Monitoreo pasivo";
        summary.Summary = "PostFor está en segundo plano: pausó la medición detallada y conserva los eventos ya registrados.";
        return summary;
    }

    /// <summary>
    /// Status depends only on incidentCount. LastIncident, however, always reads the full incident
    /// list, so a session with zero incidents can still name an incident from before it started.
    /// </summary>
    private PerformanceSessionSummary BuildSummary(int sampleCount, int incidentCount, bool safetyPaused)
    {
        var latest = _incidents.LastOrDefault();
        return new PerformanceSessionSummary
        {
            Monitoring = true,
            SessionId = _sessionId,
            StartedAt = _sessionStartedAt,
            SafetyPaused = safetyPaused,
            SampleCount = sampleCount,
            IncidentCount = incidentCount,
            Status = incidentCount > 0 ? "Eventos para revisar" : "Recopilando datos",
            LastIncident = latest is null ? "Sin incidentes confirmados" : $"{latest.Type}: {latest.ProcessName} ({latest.Timestamp:HH:mm:ss})"
        };
    }

    /// <summary>
    /// Incidents pass their own timestamp so the timeline entry matches the incident time. Other
    /// callers default to now.
    /// </summary>
    private async Task AppendTimelineAsync(TimelineEventKind kind, string title, string summary, string confidence, DateTimeOffset? timestamp = null)
    {
        if (_timeline is null) return;
        try
        {
            await _timeline.AppendAsync(new TimelineEntry
            {
                Timestamp = timestamp ?? DateTimeOffset.Now,
                Kind = kind,
                Title = title,
                Summary = summary,
                Confidence = confidence
            });
        }
        catch
        {
            // The monitor and its incident files do not depend on the timeline file.
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// The steps run in a fixed order: probe the foreground, log any crash reporter, enqueue and
    /// trim the sample, then test the rules on the newest three samples. For example, CPU readings
    /// of 96, 97 and 95 with GPU readings of null, 50 and 70 satisfy "CPU saturada". "Carga total
    /// alta" cannot fire on those same samples, because the GPU must be below 80 for one rule and
    /// at least 95 for the other.
    /// </summary>
    public async Task<PerformanceSessionSummary> CaptureAsync(HealthRuntimeSnapshot runtime)
    {
        var foreground = GetForegroundProcessInfo();
        var processName = foreground.ProcessName;
        // A crash reporter in the foreground is logged on its own, once per reporter process. It can
        // still be dropped by the two-minute throttle in RecordIncidentAsync.
        var isCrashReporter = GameStabilityDiagnosticService.IsCrashReporter(processName, foreground.WindowTitle);
        if (isCrashReporter && foreground.ProcessId != _lastCrashReporterProcessId)
        {
            await RecordIncidentAsync(new PerformanceIncident
            {
                Timestamp = DateTimeOffset.Now,
                Type = "Juego cerrado inesperadamente",
                ProcessName = processName,
                Summary = "PostFor detectó el reportero de fallos de un juego y guardó el momento para correlacionarlo con GPU, memoria y disco.",
                Evidence = string.IsNullOrWhiteSpace(foreground.WindowTitle) ? processName : foreground.WindowTitle
            });
        }
        // The id is refreshed on every reporter tick, so a reporter that stays in front is logged
        // once, while a new reporter process is logged again.
        if (isCrashReporter) _lastCrashReporterProcessId = foreground.ProcessId;

        // Metrics are nullable, and a lifted comparison with null is false, so a null RAM, disk or
        // CPU reading never satisfies its rule. A null GPU counts as not saturated for "CPU
        // saturada".
        var sample = new RuntimeSample(DateTimeOffset.Now, processName, runtime.CpuUsagePercent, runtime.GpuUsagePercent, runtime.RamUsagePercent, runtime.DiskUsagePercent);
        _samples.Enqueue(sample);
        if (IsRecording) _sessionSampleCount++;
        // Once the window is full, the returned SampleCount stays at 180.
        while (_samples.Count > 180)
        {
            _samples.Dequeue();
        }

        // TakeLast keeps the order from oldest to newest. With fewer than three samples, no rule
        // is tested and hasSignal is false.
        var recent = _samples.TakeLast(3).ToList();
        if (recent.Count == 3)
        {
            // Each rule is throttled by its own type, so several different incidents can be
            // recorded in the same tick.
            await DetectSustainedIncidentAsync("RAM alta", recent, item => item.Ram >= 90, "La memoria se mantuvo por encima del 90% y puede causar pausas al mover datos al disco.", items => $"RAM promedio {items.Average(item => item.Ram):0}%.");
            await DetectSustainedIncidentAsync("Disco saturado", recent, item => item.Disk >= 95, "El disco se mantuvo ocupado al límite y puede explicar congelamientos breves.", items => $"Disco promedio {items.Average(item => item.Disk):0}%.");
            await DetectSustainedIncidentAsync("CPU saturada", recent, item => item.Cpu >= 95 && item.Gpu is null or < 80, "El procesador se mantuvo al límite mientras la GPU no estaba igualmente saturada.", items => $"CPU promedio {items.Average(item => item.Cpu):0}%; GPU {AverageText(items.Select(item => item.Gpu))}.");
            await DetectSustainedIncidentAsync("Carga total alta", recent, item => item.Cpu >= 92 && item.Gpu >= 95, "CPU y GPU se mantuvieron cerca del límite al mismo tiempo. La carga puede producir variaciones de respuesta.", items => $"CPU promedio {items.Average(item => item.Cpu):0}%; GPU {AverageText(items.Select(item => item.Gpu))}.");
        }

        var latest = _incidents.LastOrDefault();
        // The latest three samples still over a threshold (the same rules as the incidents).
        var hasSignal = recent.Count == 3 && (recent.All(item => item.Ram >= 90) || recent.All(item => item.Disk >= 95) ||
            recent.All(item => item.Cpu >= 95 && item.Gpu is null or < 80) || recent.All(item => item.Cpu >= 92 && item.Gpu >= 95));
        return new PerformanceSessionSummary
        {
            Monitoring = true,
            SessionId = _sessionId,
            StartedAt = _sessionStartedAt,
            HasPerformanceSignal = hasSignal,
            SampleCount = _samples.Count,
            IncidentCount = _incidents.Count,
            ForegroundProcess = processName,
            Status = _incidents.Count > 0 ? "Eventos para revisar" : _samples.Count >= 6 ? "Sin saturaciones sostenidas" : "Recopilando datos",
            Summary = _samples.Count >= 6
                ? "PostFor observa cargas sostenidas mientras está abierto; no marca picos aislados como problema."
                : "Mantén PostFor abierto mientras reproduces el problema.",
            LastIncident = latest is null ? "Sin incidentes confirmados" : $"{latest.Type}: {latest.ProcessName} ({latest.Timestamp:HH:mm:ss})"
        };
    }

    /// <summary>
    /// The read-only wrapper tracks the live list, so later incidents appear through it.
    /// </summary>
    public IReadOnlyList<PerformanceIncident> GetIncidents() => _incidents.AsReadOnly();

    /// <summary>
    /// Session fields, IsRecording and the last crash-reporter id are left untouched, so a reporter
    /// already logged is not logged again after Reset.
    /// </summary>
    public void Reset()
    {
        _samples.Clear();
        _incidents.Clear();
        _lastIncidentByType.Clear();
    }

    /// <summary>
    /// All three samples must satisfy the predicate. The throttle is checked here as well as in
    /// RecordIncidentAsync, so throttled rules skip building the evidence text.
    /// </summary>
    private async Task DetectSustainedIncidentAsync(
        string type,
        List<RuntimeSample> samples,
        Func<RuntimeSample, bool> predicate,
        string summary,
        Func<List<RuntimeSample>, string> evidenceFactory)
    {
        if (!samples.All(predicate))
        {
            return;
        }

        if (_lastIncidentByType.TryGetValue(type, out var lastDetection) && DateTimeOffset.Now - lastDetection < TimeSpan.FromMinutes(2))
        {
            return;
        }

        // Picks the most frequent foreground name among the three samples. Ties go to the name
        // seen first, because GroupBy keeps first-occurrence order and OrderByDescending is
        // stable. For example, game, game, explorer gives game, and a, b, c gives a.
        var topProcess = samples.GroupBy(item => item.ProcessName).OrderByDescending(group => group.Count()).FirstOrDefault()?.Key ?? "No identificado";
        var incident = new PerformanceIncident
        {
            Timestamp = DateTimeOffset.Now,
            Type = type,
            ProcessName = topProcess,
            Summary = summary,
            Evidence = evidenceFactory(samples)
        };
        await RecordIncidentAsync(incident);
    }

    private async Task RecordIncidentAsync(PerformanceIncident incident)
    {
        // A throttled incident is dropped entirely: it is not counted, not stored, and not
        // written.
        if (_lastIncidentByType.TryGetValue(incident.Type, out var lastSamePatternAt) && DateTimeOffset.Now - lastSamePatternAt < TimeSpan.FromMinutes(2))
        {
            return;
        }

        // Only incidents raised while recording carry the session id and add to the session count.
        if (IsRecording)
        {
            incident.SessionId = _sessionId;
            _sessionIncidentCount++;
        }
        // Every incident since Reset is kept: IncidentCount and GetIncidents().Skip(n) are the
        // notification baseline, so dropping the oldest would stall or shift the notifications.
        _incidents.Add(incident);
        // The throttle is measured from the incident's own timestamp.
        _lastIncidentByType[incident.Type] = incident.Timestamp;

        Directory.CreateDirectory(_monitoringDirectory);
        // The file name uses the local date at write time, so incidents after midnight start a new
        // file.
        var path = Path.Combine(_monitoringDirectory, $"incidents-{DateTime.Now:yyyy-MM-dd}.jsonl");
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(incident) + Environment.NewLine);
        // Only a type containing "cerr" becomes an application-crash entry. Among the types raised
        // here, that is just the crash-reporter incident.
        await AppendTimelineAsync(
            incident.Type.Contains("cerr", StringComparison.OrdinalIgnoreCase) ? TimelineEventKind.ApplicationCrash : TimelineEventKind.PerformanceIncident,
            incident.Type + ": " + incident.ProcessName, incident.Summary + " " + incident.Evidence, incident.Confidence, incident.Timestamp);
    }

    /// <summary>
    /// Null GPU readings are skipped. For example, null, 60 and 70 give "65%", and all nulls give
    /// "N/D".
    /// </summary>
    private static string AverageText(IEnumerable<double?> values)
    {
        var numbers = values.Where(value => value.HasValue).Select(value => value!.Value).ToList();
        return numbers.Count == 0 ? "N/D" : $"{numbers.Average():0}%";
    }

    /// <summary>
    /// Every failure path returns ProcessId 0. With no foreground window the name is "Sin ventana
    /// activa". A zero process id or any exception, such as the process exiting before the lookup,
    /// gives "No identificado".
    /// </summary>
    private static ForegroundProcessInfo GetForegroundProcessInfo()
    {
        try
        {
            var handle = GetForegroundWindow();
            if (handle == IntPtr.Zero)
            {
                return new ForegroundProcessInfo("Sin ventana activa", "");
            }

            _ = GetWindowThreadProcessId(handle, out var processId);
            if (processId == 0)
            {
                return new ForegroundProcessInfo("No identificado", "");
            }

            // Disposing releases the Process handle once the name and title have been read.
            using var process = Process.GetProcessById((int)processId);
            return new ForegroundProcessInfo(process.ProcessName, process.MainWindowTitle ?? "", process.Id);
        }
        catch
        {
            return new ForegroundProcessInfo("No identificado", "");
        }
    }

    private sealed record RuntimeSample(DateTimeOffset Timestamp, string ProcessName, double? Cpu, double? Gpu, double? Ram, double? Disk);
    private sealed record ForegroundProcessInfo(string ProcessName, string WindowTitle, int ProcessId = 0);
}
