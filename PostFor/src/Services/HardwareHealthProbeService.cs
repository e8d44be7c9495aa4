/*
 * Gathers RAM slot, channel, disk-health and monitoring-source data for the health view. ReadAsync
 * runs one PowerShell script and parses its JSON with ApplyJson into the snapshot, plus a parallel
 * list of channel modules. When the script yields no modules it falls back to the profile's RAM
 * modules, then classifies the channels. It then queries nvidia-smi when an NVIDIA GPU is present,
 * reads WDDM GPU temperatures and builds the provider list, whose availability flags reflect what
 * each step actually returned. Errors and Sources accumulate across all of these steps.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// RAM slots and channels, disk health and the official monitoring sources, read from Windows
/// (CIM, Storage cmdlets, root\wmi) and nvidia-smi. Never throws: what cannot be read stays
/// unavailable and real failures go to Errors.
/// </summary>
public sealed class HardwareHealthProbeService
{
    /// <summary>
    /// The lookarounds stop the letter from being part of a longer word. Example: "P0 CHANNEL A"
    /// and "ChannelB-DIMM0" match A and B, while "ChannelAB" does not match.
    /// </summary>
    private static readonly Regex ChannelPattern = new(@"(?<![A-Z])CHANNEL[\s_-]*([A-H])(?![A-Z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This short form, such as "CH_B" or "CH-B", is tried only when the long form finds nothing.
    /// </summary>
    private static readonly Regex ShortChannelPattern = new(@"(?<![A-Z])CH[\s_-]*([A-H])(?![A-Z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The letter must be followed by a digit: "DIMM_A1" gives A.
    /// </summary>
    private static readonly Regex DimmLetterPattern = new(@"DIMM[\s_-]*([A-H])\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Bare labels anchored at the start: "A1" gives B-free A, while "A10" fails because a second
    /// digit follows.
    /// </summary>
    private static readonly Regex LeadingLetterPattern = new(@"^([A-H])\d(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Example: "Controller1-ChannelA-DIMM0" gives controller 1, which ParseChannel combines with
    /// the letter into "1A".
    /// </summary>
    private static readonly Regex ControllerPattern = new(@"CONTROLLER[\s_-]*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Each source has its own try, so one failing class leaves only its own part empty.
    private const string Script = """
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
$result = [ordered]@{ Memory = $null; MemoryArrays = $null; Disks = $null; Predict = $null; Errors = @() }
try {
  $result.Memory = @(Get-CimInstance Win32_PhysicalMemory -ErrorAction Stop | Select-Object DeviceLocator, BankLabel, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, InterleaveDataDepth, InterleavePosition)
} catch { $result.Errors += 'Win32_PhysicalMemory no respondió: ' + $_.Exception.Message }
try { $result.MemoryArrays = @(Get-CimInstance Win32_PhysicalMemoryArray -ErrorAction Stop | Select-Object Use, MemoryDevices) } catch {}
try {
  $disks = @()
  foreach ($disk in @(Get-PhysicalDisk -ErrorAction Stop)) {
    $reliability = $null
    try { $reliability = $disk | Get-StorageReliabilityCounter -ErrorAction Stop } catch {}
    $disks += [ordered]@{
      HealthStatus = [string]$disk.HealthStatus
      Temperature = if ($reliability) { $reliability.Temperature } else { $null }
      Wear = if ($reliability) { $reliability.Wear } else { $null }
    }
  }
  $result.Disks = $disks
} catch { $result.Errors += 'Get-PhysicalDisk no respondió: ' + $_.Exception.Message }
try { $result.Predict = @(Get-CimInstance -Namespace root\wmi -ClassName MSStorageDriver_FailurePredictStatus -ErrorAction Stop | Select-Object InstanceName, PredictFailure) } catch {}
$result | ConvertTo-Json -Depth 5 -Compress
""";

    public async Task<HealthHardwareProbeSnapshot> ReadAsync(PcProfile profile)
    {
        var snapshot = new HealthHardwareProbeSnapshot();
        // The list is kept in step with snapshot.RamSlots: every slot added also adds one channel
        // entry.
        List<RamChannelModule> modules = [];
        try
        {
            // If running the script throws, the error is recorded and the method continues with
            // the fallbacks below.
            var output = await ProcessService.RunPowerShellAsync(Script, false, 15).ConfigureAwait(false);
            if (!ApplyJson(snapshot, modules, output))
            {
                snapshot.Errors.Add("La comprobación avanzada de hardware no devolvió datos legibles.");
            }
        }
        catch (Exception ex)
        {
            snapshot.Errors.Add($"No se pudo ejecutar la comprobación avanzada de hardware: {ex.Message}");
        }

        // This flag is true only when the script itself returned modules. It later sets the
        // availability of the "Contadores de Windows" provider, so slots taken from the fallback
        // do not count toward it.
        var memoryFromWindows = snapshot.RamSlots.Count > 0;
        if (!memoryFromWindows && profile.Ram.Modules.Count > 0)
        {
            // The inventory already read Win32_PhysicalMemory once; its modules are the fallback.
            foreach (var module in profile.Ram.Modules)
            {
                snapshot.RamSlots.Add(new HealthRamSlotInfo { Slot = module.Slot, CapacityBytes = module.CapacityBytes, SpeedMhz = module.SpeedMhz, ConfiguredClockSpeedMhz = module.ConfiguredClockSpeedMhz, Manufacturer = module.Manufacturer, PartNumber = module.PartNumber });
                // Fallback modules carry only the slot text and no interleave data, so their
                // classification can reach "compatible" but never "confirmed".
                modules.Add(new RamChannelModule(module.Slot, null, null));
            }
            snapshot.Sources.Add("Inventario de PostFor");
        }

        snapshot.RamSlotsUsed = snapshot.RamSlots.Count;
        // A slot total smaller than the number of slots in use is cleared, so the summary never
        // reads "4 de 2".
        if (snapshot.RamSlotsTotal < snapshot.RamSlotsUsed) snapshot.RamSlotsTotal = null;
        // Examples: 2 used of 4 gives "2 de 4 ranuras usadas"; no total with 2 used gives "2
        // módulo(s) detectado(s)"; nothing at all gives "No disponible".
        snapshot.RamSlotSummary = snapshot.RamSlotsTotal is { } total
            ? $"{snapshot.RamSlotsUsed} de {total} ranuras usadas"
            : snapshot.RamSlotsUsed > 0 ? $"{snapshot.RamSlotsUsed} módulo(s) detectado(s)" : "No disponible";
        ApplyRamChannels(snapshot, ClassifyRamChannels(modules));

        // The GPU name and manufacturer are joined and searched case-insensitively; nvidia-smi is
        // only run when one of the terms appears.
        var hasNvidia = profile.Gpus.Any(gpu => ContainsAny(gpu.Name + " " + gpu.Manufacturer, "NVIDIA", "GeForce", "Quadro"));
        if (hasNvidia)
        {
            snapshot.GpuTelemetry = await NvidiaSmiProbe.ReadSnapshotAsync().ConfigureAwait(false);
            if (snapshot.GpuTelemetry is not null) snapshot.Sources.Add("NVIDIA SMI");
        }

        // WDDM temperatures are read whatever the GPU vendor, and only their count is used here.
        var wddmTemperatures = await WindowsGpuTemperatureProbe.ReadAllAsync().ConfigureAwait(false);
        // Disk reliability counts as read only when some disk has a temperature or wear value; a
        // health status alone is not enough.
        var reliabilityRead = snapshot.DiskStates.Any(disk => disk.TemperatureCelsius is not null || disk.WearPercent is not null);
        snapshot.MonitoringProviders =
        [
            Provider("NVIDIA SMI", "NVIDIA", snapshot.GpuTelemetry is not null,
                snapshot.GpuTelemetry is not null ? "Disponible" : hasNvidia ? "No respondió" : "Sin GPU NVIDIA",
                "Temperatura, uso, memoria, consumo y frecuencias de la GPU", "nvidia-smi (controlador NVIDIA)", "https://developer.nvidia.com/system-management-interface"),
            Provider("Windows WDDM", "Microsoft", wddmTemperatures.Count > 0,
                wddmTemperatures.Count > 0 ? "Disponible" : "El controlador gráfico no publicó temperatura",
                "Temperatura de la GPU publicada por el controlador", "D3DKMT (WDDM 2.4 o superior)", "https://learn.microsoft.com/windows-hardware/drivers/display/"),
            Provider("Windows Storage Reliability", "Microsoft", reliabilityRead,
                reliabilityRead ? "Disponible" : "No disponible",
                "Salud, temperatura y desgaste de los discos", "Get-PhysicalDisk / Get-StorageReliabilityCounter", "https://learn.microsoft.com/powershell/module/storage/get-storagereliabilitycounter"),
            Provider("Contadores de Windows", "Microsoft", memoryFromWindows,
                memoryFromWindows ? "Disponible" : "No disponible",
                "Módulos de RAM, ranuras y canales", "Win32_PhysicalMemory / SMBIOS", "https://learn.microsoft.com/windows/win32/cimwin32prov/win32-physicalmemory")
        ];
        // This is true when any provider is available, including the RAM counters, so on its own
        // it does not mean a GPU sensor responded.
        snapshot.AdvancedSensorProviderAvailable = snapshot.MonitoringProviders.Any(provider => provider.Available);
        return snapshot;
    }

    /// <summary>
    /// Fills slots, slot total, disks and the SMART flag from the script's JSON, and adds one
    /// channel entry per module to channelModules. Returns false when the text holds no object.
    /// </summary>
    internal static bool ApplyJson(HealthHardwareProbeSnapshot snapshot, List<RamChannelModule> channelModules, string output)
    {
        var json = SystemScanner.ExtractJsonPayload(output ?? "", "");
        // Only a payload that starts with '{' is parsed; anything else returns false, and
        // ReadAsync then records its generic error.
        if (!json.StartsWith('{')) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var memory = SystemScanner.Items(SystemScanner.Child(root, "Memory")).ToList();
            foreach (var row in memory)
            {
                var locator = SystemScanner.Text(row, "DeviceLocator").Trim();
                var bank = SystemScanner.Text(row, "BankLabel").Trim();
                var depth = PositiveInt(row, "InterleaveDataDepth");
                // InterleavePosition is kept whenever it is numeric, including 0, while depth must
                // be positive. The confirmation step later ignores positions of 0.
                int? position = SystemScanner.Child(row, "InterleavePosition").ValueKind == JsonValueKind.Number ? SystemScanner.IntValue(row, "InterleavePosition") : null;
                snapshot.RamSlots.Add(new HealthRamSlotInfo
                {
                    Slot = locator.Length > 0 ? locator : bank.Length > 0 ? bank : "No disponible",
                    CapacityBytes = (long)SystemScanner.Number(row, "Capacity"),
                    SpeedMhz = PositiveInt(row, "Speed"),
                    ConfiguredClockSpeedMhz = PositiveInt(row, "ConfiguredClockSpeed"),
                    Manufacturer = KnownText(SystemScanner.Text(row, "Manufacturer")),
                    PartNumber = KnownText(SystemScanner.Text(row, "PartNumber")),
                    InterleaveDataDepth = depth,
                    InterleavePosition = position
                });
                // The channel label joins the locator and the bank so that either one can name the
                // channel. Example: "DIMM 0" and "ChannelA" give "DIMM 0 ChannelA", which parses
                // as A.
                channelModules.Add(new RamChannelModule($"{locator} {bank}".Trim(), depth, position));
            }
            if (memory.Count > 0) snapshot.Sources.Add("Win32_PhysicalMemory");

            var arrays = SystemScanner.Items(SystemScanner.Child(root, "MemoryArrays")).ToList();
            // Use 3 is system memory; other arrays (cache, flash) do not hold RAM slots.
            var slotTotal = arrays.Where(item => SystemScanner.IntValue(item, "Use") == 3).Sum(item => SystemScanner.IntValue(item, "MemoryDevices"));
            // Only system-memory arrays are summed, and the total is kept only if it is positive
            // and not below the module count. Example: two arrays with Use 3 reporting 2 devices
            // each give 4.
            if (slotTotal > 0 && slotTotal >= memory.Count)
            {
                snapshot.RamSlotsTotal = slotTotal;
                snapshot.Sources.Add("SMBIOS");
            }

            var disksElement = SystemScanner.Child(root, "Disks");
            foreach (var row in SystemScanner.Items(disksElement))
            {
                var temperature = SystemScanner.Child(row, "Temperature").ValueKind == JsonValueKind.Number ? SystemScanner.Number(row, "Temperature") : (double?)null;
                // A temperature of 0 or below, or 125 or above, becomes null; wear is kept only
                // when it is numeric.
                snapshot.DiskStates.Add(new HealthDiskStateInfo
                {
                    HealthStatus = DiskHealthName(SystemScanner.Text(row, "HealthStatus")),
                    TemperatureCelsius = temperature is > 0 and < 125 ? temperature : null,
                    WearPercent = SystemScanner.Child(row, "Wear").ValueKind == JsonValueKind.Number ? SystemScanner.IntValue(row, "Wear") : null
                });
            }
            // The source is recorded whenever Disks holds an array or an object, even an empty
            // array.
            if (disksElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object) snapshot.Sources.Add("Get-PhysicalDisk");

            // Only boolean values count, and a single true marks a failure. Example: [false, true]
            // gives true, while no booleans at all give null.
            var predict = SystemScanner.Items(SystemScanner.Child(root, "Predict"))
                .Select(item => SystemScanner.Child(item, "PredictFailure"))
                .Where(item => item.ValueKind is JsonValueKind.True or JsonValueKind.False)
                .Select(item => item.ValueKind == JsonValueKind.True)
                .ToList();
            snapshot.SmartPredictFailure = predict.Count == 0 ? null : predict.Any(item => item);
            if (predict.Count > 0) snapshot.Sources.Add("MSStorageDriver_FailurePredictStatus");
            snapshot.StorageHealthSummary = BuildStorageHealthSummary(snapshot.DiskStates, snapshot.SmartPredictFailure);

            // Errors reported by the script are added after the other sections are parsed, so
            // every section that responded is still filled.
            snapshot.Errors.AddRange(SystemScanner.Strings(root, "Errors"));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The exact texts PcHealthService colours: a SMART failure prediction or an unhealthy disk is
    /// "Revisar discos", a warning is "Windows advierte sobre un disco", and disks that Windows
    /// reports as healthy (ignoring those with unknown status) are "Discos correctos según Windows".
    /// </summary>
    internal static string BuildStorageHealthSummary(IReadOnlyCollection<HealthDiskStateInfo> disks, bool? smartPredictFailure)
    {
        // The checks run in order, so unhealthy outranks a warning and a warning outranks healthy.
        // Example: one Healthy and one Warning disk give the warning text.
        if (smartPredictFailure == true || disks.Any(disk => disk.HealthStatus == "Unhealthy")) return "Revisar discos";
        if (disks.Any(disk => disk.HealthStatus == "Warning")) return "Windows advierte sobre un disco";
        return disks.Any(disk => disk.HealthStatus == "Healthy") ? "Discos correctos según Windows" : "No disponible";
    }

    /// <summary>
    /// Channel of one module from its DeviceLocator and BankLabel ("DIMM_A1", "ChannelB-DIMM0",
    /// "P0 CHANNEL A", "Controller1-ChannelA-DIMM0"). The controller number is part of the key
    /// because DDR5 boards name both controllers' channels "A". Null when no channel is named.
    /// </summary>
    internal static string? ParseChannel(string label)
    {
        // The patterns are tried from most to least specific and the first match wins. The
        // leading-letter pattern gets trimmed text because it is anchored at the start. Examples:
        // "Controller1-ChannelA-DIMM0" gives "1A" and "DIMM_B2" gives "B".
        var text = label ?? "";
        var match = ChannelPattern.Match(text);
        if (!match.Success) match = ShortChannelPattern.Match(text);
        if (!match.Success) match = DimmLetterPattern.Match(text);
        if (!match.Success) match = LeadingLetterPattern.Match(text.Trim());
        if (!match.Success) return null;
        var controller = ControllerPattern.Match(text);
        var letter = match.Groups[1].Value.ToUpperInvariant();
        return controller.Success ? $"{controller.Groups[1].Value}{letter}" : letter;
    }

    internal static RamChannelResult ClassifyRamChannels(IReadOnlyList<RamChannelModule> modules)
    {
        if (modules.Count == 0)
        {
            // An empty Status tells the view there is no status label to show; the same is
            // returned when the labels give no channels.
            return new RamChannelResult("", "Windows no publicó los módulos de memoria instalados.", "No requiere acción con los datos actuales.", "Sin datos", "Sin módulos informados por Windows.");
        }

        // channels is indexed in the same order as modules, which the label text and later checks
        // depend on.
        var channels = modules.Select(module => ParseChannel(module.Label)).ToList();
        var labels = string.Join(", ", modules.Select((module, index) => channels[index] is { } channel
            ? $"{ShowLabel(module.Label)} (canal {channel})"
            : ShowLabel(module.Label)));
        // Interleave details are appended only when some module has them, and missing values are
        // shown as "-".
        var interleave = modules.Any(module => module.InterleaveDataDepth is not null || module.InterleavePosition is not null)
            ? $"; InterleaveDataDepth: {string.Join(", ", modules.Select(module => module.InterleaveDataDepth?.ToString() ?? "-"))}; InterleavePosition: {string.Join(", ", modules.Select(module => module.InterleavePosition?.ToString() ?? "-"))}"
            : "";
        var evidence = $"Ranuras: {labels}{interleave}.";

        // With a single module the result is decided before any label is read.
        if (modules.Count == 1)
        {
            return new RamChannelResult("Un solo módulo instalado",
                "Con un solo módulo la memoria trabaja en un canal y el ancho de banda disponible es menor.",
                "Si la placa tiene ranuras libres y admite ampliación, un segundo módulo igual puede habilitar dual channel. Consulta el manual antes de comprar.",
                "Media", evidence);
        }

        // A single module without a readable channel makes the whole layout unconfirmed.
        if (channels.Any(channel => channel is null))
        {
            return new RamChannelResult("",
                "Las etiquetas de las ranuras no indican el canal de cada módulo, por lo que PostFor no confirma la distribución.",
                "No requiere acción con los datos actuales.",
                "Sin datos", evidence);
        }

        // Every channel is non-null after the previous check, so the channels can be grouped by
        // their key directly.
        var groups = channels.GroupBy(channel => channel!).ToList();
        if (groups.Count == 1)
        {
            return new RamChannelResult("Módulos en el mismo canal",
                $"Los {modules.Count} módulos aparecen en el canal {groups[0].Key}, así que la memoria no aprovecha varios canales.",
                "Revisa en el manual de la placa qué ranuras forman dual channel antes de mover los módulos.",
                "Media", evidence);
        }

        // Three or more channels are reported as multichannel and two as dual channel.
        var multichannel = groups.Count >= 3;
        // Channels holding different numbers of modules, for example A with 2 and B with 1, give
        // the uneven result.
        if (groups.Select(group => group.Count()).Distinct().Count() > 1)
        {
            return new RamChannelResult("Módulos repartidos entre canales",
                $"Los {modules.Count} módulos ocupan {groups.Count} canales con distinta cantidad de módulos; parte de la memoria puede trabajar sin intercalado.",
                "No requiere acción. Para el máximo ancho de banda se recomiendan módulos iguales en cada canal.",
                "Media", evidence);
        }

        // Confirmation needs either a depth of at least 2 on some module or at least two distinct
        // positive positions. Positions 1 and 2 confirm; positions 1 and 1 do not.
        var confirmed = modules.Any(module => module.InterleaveDataDepth >= 2)
            || modules.Where(module => module.InterleavePosition is > 0).Select(module => module.InterleavePosition).Distinct().Count() >= 2;
        if (confirmed)
        {
            return new RamChannelResult(multichannel ? "Multicanal activo confirmado" : "Dual channel activo confirmado",
                $"Los módulos están en {groups.Count} canales y Windows informa intercalado de memoria activo.",
                "No requiere acción con los datos actuales.",
                "Alta", evidence);
        }

        // Reached when the channels are balanced but Windows gave no interleave data to back them
        // up.
        return new RamChannelResult(multichannel ? "Multicanal compatible" : "Dual channel compatible",
            $"Las etiquetas de las ranuras ubican los módulos en {groups.Count} canales distintos. Windows no publicó datos de intercalado que lo confirmen.",
            "No requiere acción con los datos actuales.",
            "Media-Alta", evidence);
    }

    private static void ApplyRamChannels(HealthHardwareProbeSnapshot snapshot, RamChannelResult result)
    {
        snapshot.RamChannelStatus = result.Status;
        snapshot.RamChannelExplanation = result.Explanation;
        snapshot.RamOptimizationAdvice = result.Advice;
        snapshot.RamChannelConfidence = result.Confidence;
        snapshot.RamChannelEvidence = result.Evidence;
    }

    private static string ShowLabel(string label) => string.IsNullOrWhiteSpace(label) ? "sin etiqueta" : label;

    private static OfficialMonitoringProviderInfo Provider(string name, string vendor, bool available, string status, string capabilities, string source, string url) =>
        new() { Name = name, Vendor = vendor, Available = available, Status = status, Capabilities = capabilities, Source = source, OfficialUrl = url };

    private static int? PositiveInt(JsonElement row, string property)
    {
        // Zero or negative values become null, so a missing speed is never shown as 0.
        var value = SystemScanner.IntValue(row, property);
        return value > 0 ? value : null;
    }

    private static string KnownText(string value)
    {
        var text = value.Trim();
        // Blank text and "Unknown" in any letter case both become "No disponible".
        return text.Length == 0 || text.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ? "No disponible" : text;
    }

    // The Storage module usually prints names; raw CIM numbers are mapped as a fallback.
    private static string DiskHealthName(string value) => value.Trim() switch
    {
        "0" => "Healthy",
        "1" => "Warning",
        "2" => "Unhealthy",
        "" or "5" => "Unknown",
        var text => text
    };

    /// <summary>
    /// The terms are matched case-insensitively anywhere in the value.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One module's slot labels and interleave data, as the channel classifier reads them.
/// </summary>
internal sealed record RamChannelModule(string Label, int? InterleaveDataDepth, int? InterleavePosition);

internal sealed record RamChannelResult(string Status, string Explanation, string Advice, string Confidence, string Evidence);
