using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PostFor.Services;

/// <summary>
/// Keeps anonymised technical error reports on disk until AnonymousTelemetryService sends them.
/// Reports are queued even before consent; a refusal or a disable calls DeleteAll. Nothing here
/// throws: a report that cannot be stored is lost rather than crashing the caller.
/// </summary>
public static class TechnicalErrorQueue
{
    private const int MaxReports = 100;
    private const int MaxMessageLength = 500;
    private const int MaxStackLength = 2000;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(10);
    private static readonly object Sync = new();
    private static readonly DateTimeOffset ProcessStartedUtc = ReadProcessStart();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private static string _previousAppVersion = "";
    private static string _activeView = "";
    private static string _operation = "";

    /// <summary>
    /// %LOCALAPPDATA%\PostFor\telemetry\pending-errors.json; tests point it elsewhere.
    /// </summary>
    internal static string StoragePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PostFor",
        "telemetry",
        "pending-errors.json");

    public static void ConfigureRun(string previousAppVersion)
    {
        lock (Sync) _previousAppVersion = previousAppVersion ?? "";
    }

    public static void SetActiveView(string? view)
    {
        lock (Sync) _activeView = Sanitize(view ?? "", 80);
    }

    /// <summary>
    /// An empty text clears the current operation.
    /// </summary>
    public static void SetOperation(string operation)
    {
        lock (Sync) _operation = Sanitize(operation ?? "", 120);
    }

    public static void EnqueueException(Exception exception, string source, string operation, string severity = "error")
    {
        try
        {
            var frames = MethodFrames(exception);
            var exceptionType = exception.GetType().FullName ?? exception.GetType().Name;
            if (exception.InnerException is { } inner)
                exceptionType += " > " + (inner.GetType().FullName ?? inner.GetType().Name);
            var cleanSource = Sanitize(source, 120);
            Add(
                "exception",
                severity,
                cleanSource,
                Sanitize(exception.Message, MaxMessageLength),
                exceptionType,
                Truncate(string.Join(Environment.NewLine, frames.Take(8)), MaxStackLength),
                string.IsNullOrWhiteSpace(operation) ? null : Sanitize(operation, 120),
                null,
                ["exception", exceptionType, cleanSource, .. frames.Take(3)]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called from the watchdog's thread-pool thread while the UI thread is blocked.
    /// </summary>
    public static void EnqueueHang(TimeSpan duration)
    {
        try
        {
            string view, operation;
            lock (Sync) (view, operation) = (_activeView, _operation);
            Add(
                "ui_hang",
                "error",
                "ui_watchdog",
                $"UI sin respuesta durante {duration.TotalSeconds:0} s",
                "",
                "",
                null,
                null,
                ["ui_hang", view, operation]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Another application's crash or a performance incident. The evidence is not stored: for
    /// crash-reporter incidents it is a window title, which the consent text does not cover.
    /// </summary>
    public static void EnqueueExternalIncident(
        DateTimeOffset timestamp,
        string kind,
        string processName,
        string summary,
        string evidence,
        string severity)
    {
        try
        {
            var process = Sanitize(processName, 120);
            var message = Sanitize(summary, MaxMessageLength);
            Add(kind, severity, process, message, "", "", null, timestamp.ToUniversalTime(), [kind, process, message]);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Oldest first, at most <paramref name="max"/> reports.
    /// </summary>
    public static IReadOnlyList<TechnicalErrorReport> ReadPending(int max)
    {
        lock (Sync)
        {
            return Load().OrderBy(report => report.OccurredAtUtc).Take(Math.Max(0, max)).ToList();
        }
    }

    public static void Remove(IEnumerable<string> eventIds)
    {
        lock (Sync)
        {
            var ids = eventIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var reports = Load();
            if (reports.RemoveAll(report => ids.Contains(report.EventId)) > 0) Save(reports);
        }
    }

    public static void DeleteAll()
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(StoragePath)) File.Delete(StoragePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Save([]);
            }
        }
    }

    private static void Add(
        string kind,
        string severity,
        string source,
        string message,
        string exceptionType,
        string stackSummary,
        string? operation,
        DateTimeOffset? occurredAtUtc,
        IEnumerable<string> fingerprintParts)
    {
        lock (Sync)
        {
            var now = DateTimeOffset.UtcNow;
            var fingerprint = Fingerprint(fingerprintParts);
            var reports = Load();
            // A monitor failing on every tick would otherwise fill the queue with one error.
            if (reports.Any(report => report.Fingerprint == fingerprint && now - report.OccurredAtUtc < DuplicateWindow)) return;

            reports.Add(new TechnicalErrorReport(
                Guid.NewGuid().ToString("D"),
                occurredAtUtc ?? now,
                kind,
                string.IsNullOrWhiteSpace(severity) ? "error" : severity,
                source,
                message,
                exceptionType,
                stackSummary,
                fingerprint,
                Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0",
                _previousAppVersion,
                _activeView,
                operation ?? _operation,
                (long)Math.Max(0, (now - ProcessStartedUtc).TotalSeconds),
                (long)Math.Round(Environment.WorkingSet / 1024d / 1024d / 10d) * 10));

            // The oldest reports go first when the cap is reached.
            if (reports.Count > MaxReports)
                reports = reports.OrderBy(report => report.OccurredAtUtc).Skip(reports.Count - MaxReports).ToList();
            Save(reports);
        }
    }

    /// <summary>
    /// A missing or corrupt file is an empty queue; reports older than 30 days are dropped.
    /// </summary>
    private static List<TechnicalErrorReport> Load()
    {
        try
        {
            if (!File.Exists(StoragePath)) return [];
            var reports = JsonSerializer.Deserialize<List<TechnicalErrorReport>>(File.ReadAllText(StoragePath, Encoding.UTF8), JsonOptions) ?? [];
            var oldest = DateTimeOffset.UtcNow - MaxAge;
            return reports.Where(report => report is not null && report.OccurredAtUtc >= oldest).ToList();
        }
        catch
        {
            return [];
        }
    }

    private static void Save(List<TechnicalErrorReport> reports)
    {
        try
        {
            var folder = Path.GetDirectoryName(StoragePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var temporaryPath = StoragePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(reports, JsonOptions), new UTF8Encoding(false));
            // Written beside and moved over, so a failed write leaves the previous queue intact.
            File.Move(temporaryPath, StoragePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Frames as Namespace.Type.Method only: no file names, no line numbers. Async and lambda
    /// frames are folded back to the method that holds them.
    /// </summary>
    private static List<string> MethodFrames(Exception exception)
    {
        var frames = new List<string>();
        foreach (var frame in new StackTrace(exception, false).GetFrames())
        {
            var method = frame.GetMethod();
            if (method is null) continue;
            var type = method.DeclaringType;
            var name = method.Name;
            if (type is not null && type.Name.StartsWith('<') && type.DeclaringType is not null)
            {
                var end = type.Name.IndexOf('>');
                name = end > 1 ? type.Name[1..end] : name;
                type = type.DeclaringType;
            }
            var text = type is null ? name : $"{type.FullName}.{name}";
            if (frames.Count == 0 || frames[^1] != text) frames.Add(Sanitize(text, 200));
        }
        return frames;
    }

    private static string Fingerprint(IEnumerable<string> parts)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Removes what the consent text promises never to send: local paths, the Windows user, the
    /// computer name, e-mail addresses and serial-like identifiers.
    /// </summary>
    internal static string Sanitize(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var value = EmailPattern.Replace(text, "<correo>");
        value = PathPattern.Replace(value, "<ruta>");
        value = ReplaceWord(value, Environment.UserName, "<usuario>");
        value = ReplaceWord(value, Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "<usuario>");
        value = ReplaceWord(value, Environment.MachineName, "<equipo>");
        value = IdentifierPattern.Replace(value, "<id>");
        return Truncate(value.Trim(), maxLength);
    }

    private static string ReplaceWord(string value, string? word, string replacement)
        => string.IsNullOrWhiteSpace(word) || word.Length < 2
            ? value
            : Regex.Replace(value, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(word)}(?![\p{{L}}\p{{N}}])", replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Truncate(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..maxLength];

    private static DateTimeOffset ReadProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private static readonly Regex EmailPattern = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Drive-letter paths (C:\..., D:/...), UNC paths (\\server\share\...) and Unix-style home or
    /// temp paths. Folder names may hold spaces ("C:\Users\Ana María\..."); the last part ends at
    /// the next space or quote.
    /// </summary>
    private static readonly Regex PathPattern = new(
        @"(?:\b[A-Za-z]:[\\/]|\\\\[^\\\s""']+\\|/(?:home|Users|tmp|var|root)/)(?:[^\\/:*?""<>|\r\n]+[\\/])*[^\\/:*?""<>|\s]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// GUIDs, long hex runs and long letter-digit tokens such as serial numbers.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        @"\b(?:[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}|[0-9A-Fa-f]{12,}|(?=[A-Z0-9-]*\d)(?=[A-Z0-9-]*[A-Z])[A-Z0-9-]{10,})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
