/*
 * Sends anonymous usage data to a remote endpoint only while consent is on and matches the current
 * consent version. Enable stores the consent and creates an installation GUID and a random
 * deletion token, which every POST and the DELETE request carry. SendHardwareAsync,
 * SendHeartbeatAsync and SendPendingErrorsAsync decide whether anything changed or is due, then
 * funnel into SendAsync, which posts one JSON body with hardware, applications and up to 25 queued
 * technical errors. After a successful POST the heartbeat time and payload hashes are saved so
 * unchanged data is not resent, and acknowledged errors leave the queue. DisableAndDeleteAsync
 * turns collection off locally before asking the server to delete the data.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Recoge, filtra y envía datos anónimos después de que el usuario concede
/// un consentimiento explícito. No incluye números de serie, nombres de
/// usuario, rutas ni GUIDs de hardware.
/// </summary>
public sealed class AnonymousTelemetryService
{
    /// <summary>
    /// Stored with the consent; a stored version other than this one stops all three public send
    /// methods until Enable is called again.
    /// </summary>
    public const string ConsentVersion = "2026-10-01-errors";

    /// <summary>
    /// Minimum gap between heartbeats when no technical errors are pending.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromHours(24);
    private const string Endpoint = "https://telemetry.example/v1/telemetry";

    private readonly LocalPreferencesService _preferences;
    private readonly Action<string> _log;
    /// <summary>
    /// Allows one SendAsync at a time; a call that finds it taken returns at once without sending,
    /// so overlapping triggers are dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public AnonymousTelemetryService(LocalPreferencesService preferences, Action<string> log)
    {
        _preferences = preferences;
        _log = log;
    }

    /// <summary>
    /// Records consent, ensures both identifiers exist, then saves. An existing grant time is kept;
    /// DisableAndDeleteAsync clears it, so the next Enable stamps a new one.
    /// </summary>
    public void Enable(DateTimeOffset? acceptedAtUtc = null)
    {
        var values = _preferences.Preferences;
        values.AnonymousStatisticsEnabled = true;
        values.AnonymousConsentVersion = ConsentVersion;
        values.AnonymousConsentDecisionVersion = ConsentVersion;
        values.AnonymousConsentGrantedUtc ??= acceptedAtUtc ?? DateTimeOffset.UtcNow;

        // An empty or malformed id, as left after a successful remote deletion, gets a new GUID; a
        // valid one is kept so the server can still match the installation.
        if (!Guid.TryParse(values.AnonymousInstallationId, out _))
            values.AnonymousInstallationId = Guid.NewGuid().ToString("D");

        // 32 random bytes become 64 lowercase hex characters; a cleared or short token (for
        // example empty, length 0) is replaced, while an existing full token is reused.
        if (values.AnonymousDeletionToken.Length < 32)
            values.AnonymousDeletionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        _preferences.SavePreferences(values);
    }

    /// <summary>
    /// Envía un “signo de vida” como máximo cada 24 horas. Si hay errores
    /// técnicos pendientes de enviar se envía inmediatamente sin esperar a
    /// que transcurran las 24 horas entre conexiones.
    /// </summary>
    public async Task SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        var values = _preferences.Preferences;
        // Nothing is sent unless consent is on and was given for the current version.
        if (!values.AnonymousStatisticsEnabled || values.AnonymousConsentVersion != ConsentVersion) return;

        // Up to 25 queued errors; any pending error bypasses the 24-hour wait.
        var pendingErrors = TechnicalErrorQueue.ReadPending(25);
        // Example: last heartbeat 10 hours ago and no errors returns here; 25 hours ago, or never
        // sent, falls through and sends.
        if (pendingErrors.Count == 0 && values.LastAnonymousHeartbeatUtc is { } lastHeartbeat &&
            DateTimeOffset.UtcNow - lastHeartbeat < HeartbeatInterval)
        {
            return;
        }

        // A heartbeat carries no hardware or applications, so SendAsync fills the operating system
        // from the environment.
        await SendAsync(null, null, pendingErrors, cancellationToken);
    }

    /// <summary>
    /// Sends hardware and application data only when their hashes differ from the last successful
    /// send; otherwise it degrades to a heartbeat.
    /// </summary>
    public async Task SendHardwareAsync(PcProfile profile, IReadOnlyCollection<AnonymousApplicationSnapshot>? applications = null, CancellationToken cancellationToken = default)
    {
        if (!_preferences.Preferences.AnonymousStatisticsEnabled || _preferences.Preferences.AnonymousConsentVersion != ConsentVersion) return;

        var hardware = CreateHardware(profile);
        // Compared against the hash saved after the last accepted send.
        var hardwareHash = HashPayload(hardware);
        // Blank names are dropped and at most 500 entries kept before hashing, so the hash matches
        // exactly what is sent.
        var anonymousApps = applications?
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .Take(500)
            .Select(item => new
            {
                item.Key,
                item.Name,
                item.Version,
                item.Publisher,
                item.Kind,
                item.InCatalog,
                item.InstalledViaPostFor
            })
            .ToArray();
        var applicationsHash = anonymousApps is null ? "" : HashPayload(anonymousApps);

        var values = _preferences.Preferences;
        var hardwareChanged = hardwareHash != values.LastAnonymousHardwareHash;
        // A null list never counts as a change, so omitting applications neither sends them nor
        // clears the stored hash.
        var applicationsChanged = anonymousApps is not null && applicationsHash != values.LastAnonymousApplicationsHash;
        if (!hardwareChanged && !applicationsChanged)
        {
            // Nothing changed, so the heartbeat rules decide whether to contact the server.
            await SendHeartbeatAsync(cancellationToken);
            return;
        }

        // Only changed parts are included; an unchanged part goes out as null and its stored hash
        // stays as it was.
        await SendAsync(
            hardwareChanged ? (hardware, hardwareHash, profile.OperatingSystem.Name, profile.OperatingSystem.Build) : null,
            applicationsChanged ? (anonymousApps!, applicationsHash) : null,
            TechnicalErrorQueue.ReadPending(25),
            cancellationToken);
    }

    /// <summary>
    /// Sends queued errors on their own and does nothing when the queue is empty.
    /// </summary>
    public async Task SendPendingErrorsAsync(CancellationToken cancellationToken = default)
    {
        var values = _preferences.Preferences;
        if (!values.AnonymousStatisticsEnabled || values.AnonymousConsentVersion != ConsentVersion) return;

        var pendingErrors = TechnicalErrorQueue.ReadPending(25);
        if (pendingErrors.Count == 0) return;

        await SendAsync(null, null, pendingErrors, cancellationToken);
    }

    /// <summary>
    /// Disables locally and empties the error queue before any network call, so collection stays
    /// off even if the server cannot be reached.
    /// </summary>
    public async Task DisableAndDeleteAsync(CancellationToken cancellationToken = default)
    {
        var values = _preferences.Preferences;
        values.AnonymousStatisticsEnabled = false;
        values.AnonymousConsentVersion = "";
        values.AnonymousConsentDecisionVersion = ConsentVersion;
        values.AnonymousConsentGrantedUtc = null;
        _preferences.SavePreferences(values);
        TechnicalErrorQueue.DeleteAll();

        // Without a valid id and a full-length token the server has nothing to match, so no
        // request is made.
        if (!Guid.TryParse(values.AnonymousInstallationId, out _) || values.AnonymousDeletionToken.Length < 32)
            return;

        try
        {
            using var http = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Delete, Endpoint)
            {
                Content = JsonContent.Create(new
                {
                    installationId = values.AnonymousInstallationId,
                    deletionToken = values.AnonymousDeletionToken
                })
            };

            using var response = await http.SendAsync(request, cancellationToken);
            // Identifiers and hashes are cleared only on success; on a non-success status or an
            // exception they remain, and a later Enable reuses them.
            if (response.IsSuccessStatusCode)
            {
                values.AnonymousInstallationId = "";
                values.AnonymousDeletionToken = "";
                values.LastAnonymousHeartbeatUtc = null;
                values.LastAnonymousHardwareHash = "";
                values.LastAnonymousApplicationsHash = "";
                _preferences.SavePreferences(values);
                _log("[Privacidad] Se eliminó la estadística anónima de esta instalación.");
            }
        }
        catch (Exception exception)
        {
            // Any exception, including a timeout, is logged rather than rethrown.
            _log("[Privacidad] La recopilación quedó desactivada. La eliminación remota se reintentará si se vuelve a activar: " + exception.Message);
        }
    }

    /// <summary>
    /// Posts one combined payload; a null hardware or applications part is sent as a null field.
    /// </summary>
    private async Task SendAsync(
        (object Hardware, string Hash, string System, string Build)? hardware,
        (object Applications, string Hash)? applications,
        IReadOnlyCollection<TechnicalErrorReport> errors,
        CancellationToken cancellationToken)
    {
        // A zero timeout makes this a try-acquire; the wait sits outside the try so the finally
        // releases only a lock that was actually taken.
        if (!await _sendLock.WaitAsync(0, cancellationToken)) return;
        try
        {
            var values = _preferences.Preferences;
            // Re-checked inside the lock; the consent version itself is checked only by the
            // callers.
            if (!values.AnonymousStatisticsEnabled) return;
            // Missing identifiers are regenerated through Enable, which also saves preferences,
            // and the values are then re-read.
            if (!Guid.TryParse(values.AnonymousInstallationId, out _) || values.AnonymousDeletionToken.Length < 32)
            {
                Enable();
                values = _preferences.Preferences;
            }

            var postForVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
            object? hardwarePayload = hardware?.Hardware;
            // Without a hardware part, the OS name and build come from Environment.OSVersion
            // instead of the profile.
            var windowsName = hardware?.System ?? Environment.OSVersion.VersionString;
            var windowsBuild = hardware?.Build ?? Environment.OSVersion.Version.Build.ToString();

            using var http = CreateClient();
            // At most 25 errors are posted, and only the listed fields of each report are sent.
            using var response = await http.PostAsJsonAsync(Endpoint, new
            {
                installationId = values.AnonymousInstallationId,
                deletionToken = values.AnonymousDeletionToken,
                consentVersion = ConsentVersion,
                postForVersion,
                language = values.Language,
                operatingSystem = new { name = windowsName, build = windowsBuild },
                hardware = hardwarePayload,
                applications = applications?.Applications,
                errors = errors.Take(25).Select(error => new
                {
                    error.EventId,
                    occurredAt = error.OccurredAtUtc,
                    error.Kind,
                    error.Severity,
                    error.Source,
                    error.Message,
                    error.ExceptionType,
                    error.StackSummary,
                    error.Fingerprint,
                    error.AppVersion,
                    error.PreviousAppVersion,
                    error.ActiveView,
                    error.Operation,
                    error.UptimeSeconds,
                    error.WorkingSetMb
                }).ToArray()
            }, cancellationToken);

            // A rejected request, including an unfollowed redirect, saves nothing, so the next
            // call still sees the same data as changed.
            if (!response.IsSuccessStatusCode)
            {
                _log($"[Estadísticas anónimas] El servidor respondió {(int)response.StatusCode}; se continuará sin interrumpir PostFor.");
                return;
            }

            // Hashes are recorded only for the parts that were actually sent.
            values.LastAnonymousHeartbeatUtc = DateTimeOffset.UtcNow;
            if (hardware is not null) values.LastAnonymousHardwareHash = hardware.Value.Hash;
            if (applications is not null) values.LastAnonymousApplicationsHash = applications.Value.Hash;

            // Errors leave the queue only when the server lists their ids; unlisted ones stay for
            // a later send.
            if (errors.Count > 0)
            {
                try
                {
                    var acknowledgement = await response.Content.ReadFromJsonAsync<TelemetryAcknowledgement>(cancellationToken);
                    if (acknowledgement?.AcceptedErrorIds is { Length: > 0 })
                        TechnicalErrorQueue.Remove(acknowledgement.AcceptedErrorIds);
                }
                catch (Exception exception) when (exception is JsonException or NotSupportedException)
                {
                    // A body that is not the expected JSON keeps the errors queued, while the
                    // heartbeat time and hashes are still saved below.
                    _log("[Estadísticas anónimas] El servidor todavía no confirmó la recepción de errores; se conservarán localmente para reintentarlos.");
                }
            }

            _preferences.SavePreferences(values);
            _log("[Estadísticas anónimas] Información autorizada enviada correctamente.");
        }
        catch (Exception exception)
        {
            // Connection failures, timeouts and other errors never reach the caller.
            _log("[Estadísticas anónimas] No se pudo conectar; PostFor continúa normalmente: " + exception.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Cliente sin seguimiento de redirecciones y con un tiempo de espera corto.
    /// </summary>
    private static HttpClient CreateClient()
    {
        // A new client per call; redirects are not followed, so a 3xx response counts as a
        // failure.
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            // Bounds how long any send or deletion request can wait.
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the JSON form, 64 characters; a change in any serialized field
    /// changes the hash.
    /// </summary>
    private static string HashPayload(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private static object CreateHardware(PcProfile profile)
    {
        // Byte sizes become GiB rounded to two decimals, e.g. 17179869184 bytes gives 16; a GPU
        // with no positive VRAM gets null, and configured RAM speed wins over reported speed.
        return new
        {
            computerSystem = new
            {
                manufacturer = profile.ComputerSystem.Manufacturer,
                model = profile.ComputerSystem.Model
            },
            cpu = new
            {
                model = profile.Cpu.Name,
                cores = profile.Cpu.Cores,
                threads = profile.Cpu.Threads
            },
            gpus = profile.Gpus.Select(gpu => new
            {
                model = gpu.Name,
                manufacturer = gpu.Manufacturer,
                vramGb = gpu.VramBytes > 0
                    ? Math.Round(gpu.VramBytes / 1024d / 1024d / 1024d, 2)
                    : (double?)null
            }).ToArray(),
            memory = new
            {
                totalGb = Math.Round(profile.Ram.TotalBytes / 1024d / 1024d / 1024d, 2),
                modules = profile.Ram.ModuleCount,
                type = profile.Ram.MemoryType,
                speedMhz = profile.Ram.ConfiguredSpeedMhz ?? profile.Ram.ReportedSpeedMhz
            },
            motherboard = new
            {
                manufacturer = profile.Motherboard.Manufacturer,
                model = profile.Motherboard.Model
            },
            storage = profile.Storage.Select(disk => new
            {
                model = disk.Model,
                mediaType = disk.MediaType,
                sizeGb = Math.Round(disk.SizeBytes / 1024d / 1024d / 1024d, 2)
            }).ToArray()
        };
    }
}

/// <summary>
/// Read from the response only after a POST that carried errors; AcceptedErrorIds lists the reports
/// to drop from the queue.
/// </summary>
public sealed record TelemetryAcknowledgement(bool Ok, string[] AcceptedErrorIds);

/// <summary>
/// Every field of an entry with a non-blank name is copied into the applications payload.
/// </summary>
public sealed record AnonymousApplicationSnapshot(
    string Key,
    string Name,
    string? Version,
    string? Publisher,
    string Kind,
    bool InCatalog,
    bool InstalledViaPostFor);
