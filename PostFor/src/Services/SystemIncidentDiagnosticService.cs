/*
 * Builds health rows from the last 7 days of Windows events, the state of devices and a live
 * network probe. AnalyzeAsync starts the network check first and lets it run during a single
 * PowerShell query. That query's JSON feeds six rows: graphics, storage, shutdowns, WHEA errors,
 * devices and pending restart. The network row is appended last. Each row helper starts from Row
 * and returns NotChecked when its section is null, "Correcto" when it is empty, and a problem
 * status with evidence from Describe otherwise. If the query fails, Unchecked gives five
 * placeholder rows instead.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Health rows from the last 7 days of Windows events plus a live network check. Runs beside
/// GameStabilityDiagnosticService under a 12-second wait that does not cancel it, so every probe
/// keeps to about 10 seconds and nothing here throws: a probe that cannot run gives a
/// "No comprobado" row.
/// </summary>
public sealed class SystemIncidentDiagnosticService
{
    /// <summary>
    /// Default source text, which every row gets from Row; only the network row replaces it.
    /// </summary>
    private const string Source = "Registro de eventos y dispositivos de Windows";
    // The connectivity file Windows itself uses for its network status indicator.
    private const string ConnectivityHost = "www.msftconnecttest.com";
    /// <summary>
    /// The body of this file is expected to contain "Microsoft Connect Test", and other content is
    /// read as a filtered connection.
    /// </summary>
    private const string ConnectivityUrl = "http://www.msftconnecttest.com/connecttest.txt";

    public async Task<List<SystemDiagnosticResult>> AnalyzeAsync(PcProfile profile)
    {
        // Not awaited yet, so the DNS and HTTP probe overlaps the PowerShell query instead of
        // following it.
        var networkTask = CheckNetworkAsync(profile);
        var results = await ReadEventRowsAsync(profile);
        // The network row always comes after the event rows, whether the query succeeded or not.
        results.Add(await networkTask);
        return results;
    }

    private static async Task<List<SystemDiagnosticResult>> ReadEventRowsAsync(PcProfile profile)
    {
        // LatestEvents gets a filter hashtable, a provider pattern, 50 and a label. The
        // placeholders are replaced below. The hardware query passes an empty pattern and filters
        // by ProviderName in the hashtable instead.
        const string query = """
$since = (Get-Date).AddDays(-7)
[ordered]@{
    Graphics = LatestEvents @{ LogName = 'System'; Id = 4101, 153, 14, 13; StartTime = $since } '__GRAPHICS__' 50 'Eventos gráficos'
    Storage = LatestEvents @{ LogName = 'System'; Id = 7, 11, 51, 129, 153, 157; StartTime = $since } '__STORAGE__' 50 'Eventos de almacenamiento'
    Shutdowns = LatestEvents @{ LogName = 'System'; Id = 41, 6008; StartTime = $since } 'Kernel-Power|EventLog' 50 'Apagados inesperados'
    Hardware = LatestEvents @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WHEA-Logger'; StartTime = $since } '' 50 'Errores de hardware'
    Devices = DeviceIssues
    PendingRestart = [bool](PendingRestart)
    Errors = @($collectionErrors)
} | ConvertTo-Json -Depth 5 -Compress
""";
        // Replace binds to query before the concatenation, so the Functions text is never searched
        // for the placeholders.
        var script = WindowsEventScripts.Functions + query
            .Replace("__GRAPHICS__", WindowsEventScripts.GraphicsProviders)
            .Replace("__STORAGE__", WindowsEventScripts.StorageProviders);
        try
        {
            // The 10-second limit keeps the query within the outer wait that runs beside
            // GameStabilityDiagnosticService.
            var output = await ProcessService.RunPowerShellAsync(script, includeErrors: false, timeoutSeconds: 10);
            using var document = JsonDocument.Parse(ElevatedPowerShell.ExtractJsonObject(output));
            var root = document.RootElement;
            // A missing PendingRestart means the script never produced its object, so every event
            // row is marked unchecked.
            if (!root.TryGetProperty("PendingRestart", out var pending))
            {
                return Unchecked("Windows no devolvió datos de eventos.");
            }
            // This fixed order matches the first five rows of Unchecked, so the layout is the same
            // when the query fails.
            return
            [
                GraphicsRow(ReadEvents(root, "Graphics"), profile),
                StorageRow(ReadEvents(root, "Storage")),
                ShutdownRow(ReadEvents(root, "Shutdowns")),
                HardwareErrorRow(ReadEvents(root, "Hardware")),
                DeviceRow(ReadDevices(root)),
                PendingRestartRow(pending.ValueKind == JsonValueKind.True)
            ];
        }
        catch (Exception ex)
        {
            return Unchecked(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static SystemDiagnosticResult GraphicsRow(List<EventSample>? events, PcProfile profile)
    {
        // Shown as the evidence for the graphics row, with or without events.
        var gpus = profile.Gpus.Count == 0 ? "GPU no identificada" : string.Join(", ", profile.Gpus.Select(gpu => gpu.Name));
        var row = Row("gpu", "Gráficos", "Controlador gráfico", "assets/icons/system/gpu.svg");
        // A null list means the section was missing or null in the JSON. An empty list is a real
        // "no events".
        if (events is null) return NotChecked(row, "No se pudieron leer los eventos gráficos de Windows.");
        row.Available = true;
        if (events.Count == 0)
        {
            row.Status = "Correcto";
            row.Summary = "Sin reinicios ni errores del controlador gráfico en los últimos 7 días.";
            row.Evidence = gpus;
            return row;
        }
        // For example, one event gives "Atención" with OpenDrivers, and three events give
        // "Problema detectado" with OpenDriverRecovery.
        var repeated = events.Count >= 2;
        row.Status = repeated ? "Problema detectado" : "Atención";
        row.IsProblem = true;
        row.Summary = repeated
            ? $"Windows registró {events.Count} reinicios o errores del controlador gráfico en 7 días. Conviene guardar el estado de drivers antes de reinstalar el controlador oficial."
            : "Windows registró un reinicio o error del controlador gráfico en los últimos 7 días.";
        row.Evidence = gpus + ". " + Describe(events);
        row.ActionType = repeated ? "OpenDriverRecovery" : "OpenDrivers";
        row.ActionLabel = repeated ? "Preparar recuperación" : "Revisar drivers";
        return row;
    }

    private static SystemDiagnosticResult StorageRow(List<EventSample>? events)
    {
        var row = Row("storage-events", "Almacenamiento", "Errores de disco", "assets/icons/system/storage.svg");
        if (events is null) return NotChecked(row, "No se pudieron leer los eventos de disco de Windows.");
        row.Available = true;
        if (events.Count == 0)
        {
            row.Status = "Correcto";
            row.Summary = "Sin errores de disco ni de controlador de almacenamiento en los últimos 7 días.";
            row.Evidence = "0 eventos de disk, stornvme, storahci o Ntfs.";
            return row;
        }
        // Ids 7, 51 and 157 escalate the row at once; otherwise five events are needed. Three
        // id-129 events give "Atención", while a single id-7 event gives "Problema detectado".
        var badBlocks = events.Any(item => item.EventId is 7 or 51 or 157);
        row.Status = badBlocks || events.Count >= 5 ? "Problema detectado" : "Atención";
        row.IsProblem = true;
        row.Summary = $"Windows registró {events.Count} error(es) de almacenamiento en 7 días. Respalda tus archivos importantes y revisa el estado del disco.";
        row.Evidence = Describe(events);
        row.ActionType = "OpenStorage";
        row.ActionLabel = "Revisar almacenamiento";
        return row;
    }

    private static SystemDiagnosticResult ShutdownRow(List<EventSample>? events)
    {
        var row = Row("unexpected-shutdowns", "Estabilidad", "Apagados inesperados", "assets/icons/system/power.svg");
        if (events is null) return NotChecked(row, "No se pudieron leer los eventos de apagado de Windows.");
        row.Available = true;
        if (events.Count == 0)
        {
            row.Status = "Correcto";
            row.Summary = "Sin apagados inesperados en los últimos 7 días.";
            row.Evidence = "0 eventos Kernel-Power 41 o EventLog 6008.";
            return row;
        }
        // One shutdown gives "Atención" and two or more give "Problema detectado". This row never
        // sets an action.
        row.Status = events.Count >= 2 ? "Problema detectado" : "Atención";
        row.IsProblem = true;
        row.Summary = $"Windows se apagó sin cerrar correctamente {events.Count} vez/veces en 7 días (corte de energía, bloqueo o reinicio forzado).";
        row.Evidence = Describe(events);
        return row;
    }

    private static SystemDiagnosticResult HardwareErrorRow(List<EventSample>? events)
    {
        var row = Row("hardware-errors", "Estabilidad", "Errores de hardware (WHEA)", "assets/icons/system/cpu.svg");
        if (events is null) return NotChecked(row, "No se pudieron leer los eventos WHEA de Windows.");
        row.Available = true;
        if (events.Count == 0)
        {
            row.Status = "Correcto";
            row.Summary = "Windows no registró errores de hardware en los últimos 7 días.";
            row.Evidence = "0 eventos WHEA-Logger.";
            return row;
        }
        // Id 1, 18 and 20 are fatal machine-check reports; 17 and 19 are errors Windows corrected.
        var fatal = events.Any(item => item.EventId is 1 or 18 or 20);
        // The fatal summary leaves out the count; the corrected-error summary includes it.
        row.Status = fatal ? "Problema detectado" : "Atención";
        row.IsProblem = true;
        row.Summary = fatal
            ? "Windows registró errores de hardware graves. Revisa temperaturas y quita cualquier overclock antes de cambiar drivers."
            : $"Windows corrigió {events.Count} error(es) de hardware en 7 días. Si se repiten, revisa temperaturas y overclock.";
        row.Evidence = Describe(events);
        return row;
    }

    private static SystemDiagnosticResult DeviceRow(List<string>? devices)
    {
        var row = Row("device-errors", "Dispositivos", "Dispositivos con error", "assets/icons/system/device.svg");
        if (devices is null) return NotChecked(row, "No se pudo leer el estado de los dispositivos.");
        row.Available = true;
        if (devices.Count == 0)
        {
            row.Status = "Correcto";
            row.Summary = "Todos los dispositivos informan funcionamiento normal.";
            row.Evidence = "0 dispositivos con código de error en el Administrador de dispositivos.";
            return row;
        }
        // Any number of failing devices gives "Atención", never "Problema detectado". The evidence
        // lists at most the first six.
        row.Status = "Atención";
        row.IsProblem = true;
        row.Summary = $"{devices.Count} dispositivo(s) informan un error en el Administrador de dispositivos.";
        row.Evidence = string.Join("; ", devices.Take(6));
        row.ActionType = "OpenDeviceManager";
        row.ActionLabel = "Abrir Administrador de dispositivos";
        return row;
    }

    private static SystemDiagnosticResult PendingRestartRow(bool pending)
    {
        var row = Row("pending-restart", "Estabilidad", "Reinicio pendiente", "assets/icons/system/restart.svg");
        row.Available = true;
        // This row never comes from NotChecked. If the query fails, Unchecked leaves the row out
        // entirely.
        row.Status = pending ? "Atención" : "Correcto";
        row.IsProblem = pending;
        row.Summary = pending
            ? "Windows tiene cambios que se completan al reiniciar."
            : "Windows no tiene reinicios pendientes.";
        row.Evidence = pending ? "Windows Update o el servicio de componentes marcaron un reinicio pendiente." : "Sin marcas de reinicio pendiente.";
        // A restart action is offered only while a restart is pending.
        if (pending)
        {
            row.ActionType = "RestartWindowsSafely";
            row.ActionLabel = "Reiniciar al terminar";
        }
        return row;
    }

    /// <summary>
    /// Name resolution, then an HTTP request to Windows' own connectivity file, plus the speed of
    /// the active adapter. A failure offers to run the test again.
    /// </summary>
    private static async Task<SystemDiagnosticResult> CheckNetworkAsync(PcProfile profile)
    {
        var row = Row("network", "Red", "Conexión a internet", "assets/icons/system/network.svg");
        var evidence = new List<string>();
        try
        {
            // Keeps adapters that are up and are neither loopback nor tunnel, with the most
            // gateway addresses first, so one with a gateway wins. Ties keep enumeration order
            // because OrderByDescending is stable.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .OrderByDescending(item => item.GetIPProperties().GatewayAddresses.Count)
                .FirstOrDefault();
            // The speed is left out when the adapter reports 0 or less.
            evidence.Add(adapter is null
                ? "Sin adaptador de red activo"
                : $"Adaptador activo: {adapter.Description}" + (adapter.Speed > 0 ? $" a {FormatSpeed(adapter.Speed)}" : ""));
        }
        catch (Exception ex)
        {
            evidence.Add("Adaptadores no disponibles: " + ex.Message);
        }
        // Adds at most three adapter names from the PC profile's inventory.
        if (profile.Network.Count > 0)
        {
            evidence.Add("Inventario: " + string.Join(", ", profile.Network.Select(device => device.Name).Take(3)));
        }

        // One 8-second token covers both DNS and HTTP, so the two together stay within the roughly
        // 10-second budget.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            var started = System.Diagnostics.Stopwatch.StartNew();
            var addresses = await Dns.GetHostAddressesAsync(ConnectivityHost, timeout.Token);
            evidence.Add($"DNS: {ConnectivityHost} resuelto en {started.ElapsedMilliseconds} ms ({addresses.Length} dirección(es))");
            // The clock is restarted so the HTTP time does not include DNS resolution.
            started.Restart();
            // A new client is created and disposed on each check.
            using var http = new HttpClient();
            var body = await http.GetStringAsync(ConnectivityUrl, timeout.Token);
            // A successful response without the expected text suggests a captive portal or filter.
            // It gives "Atención" with a retry action rather than a failure.
            var reachable = body.Contains("Microsoft Connect Test", StringComparison.OrdinalIgnoreCase);
            evidence.Add(reachable
                ? $"HTTP: respuesta correcta en {started.ElapsedMilliseconds} ms"
                : "HTTP: respuesta inesperada (posible portal cautivo o filtro)");
            row.Available = true;
            row.Status = reachable ? "Correcto" : "Atención";
            row.IsProblem = !reachable;
            row.Summary = reachable
                ? "La conexión a internet responde con normalidad."
                : "La red responde, pero el acceso a internet parece filtrado o requiere iniciar sesión.";
            row.ActionType = reachable ? "ShowNetworkDetails" : "RetryNetworkTest";
            row.ActionLabel = reachable ? "Ver detalle" : "Probar de nuevo";
        }
        catch (Exception ex)
        {
            // A timeout and any other error, such as a DNS or HTTP failure, both give "Problema
            // detectado". Only the message differs.
            evidence.Add("Prueba fallida: " + (ex is OperationCanceledException ? "sin respuesta en 8 segundos" : ex.Message));
            row.Available = true;
            row.Status = "Problema detectado";
            row.IsProblem = true;
            row.Summary = "No se pudo llegar a internet desde este PC.";
            row.ActionType = "RetryNetworkTest";
            row.ActionLabel = "Probar de nuevo";
        }
        // Replaces the default event-log source, since this row comes from the adapters and the
        // probe.
        row.Source = "Adaptadores de red, DNS y prueba de conectividad de Windows";
        // Adapter, inventory, DNS and HTTP notes are joined in the order they were added.
        row.Evidence = string.Join(". ", evidence) + ".";
        return row;
    }

    /// <summary>
    /// Has no pending-restart row, so a failed query yields these five rows plus the network row.
    /// </summary>
    private static List<SystemDiagnosticResult> Unchecked(string reason) =>
    [
        NotChecked(Row("gpu", "Gráficos", "Controlador gráfico", "assets/icons/system/gpu.svg"), reason),
        NotChecked(Row("storage-events", "Almacenamiento", "Errores de disco", "assets/icons/system/storage.svg"), reason),
        NotChecked(Row("unexpected-shutdowns", "Estabilidad", "Apagados inesperados", "assets/icons/system/power.svg"), reason),
        NotChecked(Row("hardware-errors", "Estabilidad", "Errores de hardware (WHEA)", "assets/icons/system/cpu.svg"), reason),
        NotChecked(Row("device-errors", "Dispositivos", "Dispositivos con error", "assets/icons/system/device.svg"), reason)
    ];

    private static SystemDiagnosticResult Row(string id, string area, string title, string icon) => new()
    {
        Id = id,
        Area = area,
        Title = title,
        Source = Source,
        IconPath = icon
    };

    /// <summary>
    /// Clears IsProblem so unchecked rows never count as problems. The reason goes into Evidence
    /// while Summary stays generic.
    /// </summary>
    private static SystemDiagnosticResult NotChecked(SystemDiagnosticResult row, string reason)
    {
        row.Status = "No comprobado";
        row.Available = false;
        row.IsProblem = false;
        row.Summary = "PostFor no pudo comprobar este punto en esta pasada.";
        row.Evidence = reason;
        return row;
    }

    private static string Describe(List<EventSample> events)
    {
        // First() needs at least one event; callers only call Describe after checking that the
        // list is not empty.
        var latest = events.OrderByDescending(item => item.Time).First();
        // Distinct "Provider Id" pairs in the order the events were listed, at most four.
        var providers = string.Join(", ", events.Select(item => $"{item.Provider} {item.EventId}").Distinct().Take(4));
        return $"{events.Count} evento(s): {providers}. Último: {latest.Time.ToLocalTime():dd/MM HH:mm}" +
            (string.IsNullOrWhiteSpace(latest.Message) ? "." : " - " + latest.Message.Trim());
    }

    /// <summary>
    /// For example, 2,500,000,000 becomes "2.5 Gbps" (the decimal separator follows the current
    /// culture), and 100,000,000 becomes "100 Mbps".
    /// </summary>
    private static string FormatSpeed(long bitsPerSecond)
        => bitsPerSecond >= 1_000_000_000 ? $"{bitsPerSecond / 1_000_000_000d:0.#} Gbps" : $"{bitsPerSecond / 1_000_000d:0} Mbps";

    private static List<EventSample>? ReadEvents(JsonElement root, string name)
    {
        // Null means unchecked. A lone object is wrapped because ConvertTo-Json writes a one-item
        // array as a bare object.
        if (!root.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Null) return null;
        var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : [value];
        var events = new List<EventSample>();
        foreach (var item in items.Where(item => item.ValueKind == JsonValueKind.Object))
        {
            // The parse result is ignored, so an unreadable time becomes the default
            // DateTimeOffset. A missing EventId becomes 0.
            DateTimeOffset.TryParse(item.TryGetProperty("Time", out var time) ? time.ToString() : "", out var parsed);
            events.Add(new EventSample(
                parsed,
                item.TryGetProperty("Provider", out var provider) ? provider.ToString() : "",
                item.TryGetProperty("EventId", out var id) && id.TryGetInt32(out var number) ? number : 0,
                item.TryGetProperty("Message", out var message) ? message.ToString() : ""));
        }
        return events;
    }

    private static List<string>? ReadDevices(JsonElement root)
    {
        // Follows the same null and single-object rules as ReadEvents. Each device becomes "Name
        // (código Code)", with placeholders for missing fields.
        if (!root.TryGetProperty("Devices", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : [value];
        return items
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => $"{(item.TryGetProperty("Name", out var name) ? name.ToString() : "Dispositivo")} (código {(item.TryGetProperty("Code", out var code) ? code.ToString() : "?")})")
            .ToList();
    }

    /// <summary>
    /// One parsed event from the PowerShell JSON.
    /// </summary>
    private sealed record EventSample(DateTimeOffset Time, string Provider, int EventId, string Message);
}
