/*
 * Collects hardware and driver information by running PowerShell CIM queries that emit JSON, then
 * turns that JSON into a HardwareSnapshot and a list of DriverReviewItem rows for display. Each
 * public scan method runs a fixed script through ProcessService and hands the raw output to a
 * private parser. The parser first trims surrounding text with ExtractJsonPayload, then reads
 * values through the helpers Child, First, Items, Text and Number, which return fallbacks or zero
 * instead of throwing on missing or mistyped data. Any remaining parse failure is logged and
 * replaced by an empty result. The driver sources given to the constructor are only read, to pick
 * a vendor URL for each driver.
 */
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

public sealed class SystemScanner
{
    private readonly AppLogger _logger;
    /// <summary>
    /// Vendor entries are searched in list order by FindOfficialUrl, and the first match wins, so
    /// earlier entries take precedence over later ones.
    /// </summary>
    private readonly IReadOnlyList<DriverSourceItem> _driverSources;

    public SystemScanner(AppLogger logger, IReadOnlyList<DriverSourceItem> driverSources)
    {
        _logger = logger;
        _driverSources = driverSources;
    }

    public async Task<HardwareSnapshot> ScanHardwareAsync()
    {
        // With errors silenced, a failing query leaves its key empty instead of aborting the
        // script, so the other sections still reach the JSON. A class with one instance serialises
        // as an object and several as an array, and Items and First absorb both shapes.
        var script = """
$ErrorActionPreference = 'SilentlyContinue'
[ordered]@{
  Windows = Get-CimInstance Win32_OperatingSystem | Select-Object Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime
  Computer = Get-CimInstance Win32_ComputerSystem | Select-Object Manufacturer, Model, SystemType, TotalPhysicalMemory
  CPU = Get-CimInstance Win32_Processor | Select-Object Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed
  GPU = Get-CimInstance Win32_VideoController | Select-Object Name, DriverVersion, DriverDate, AdapterRAM
  BaseBoard = Get-CimInstance Win32_BaseBoard | Select-Object Manufacturer, Product, Version, SerialNumber
  RAM = Get-CimInstance Win32_PhysicalMemory | Select-Object Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, MemoryType, SMBIOSMemoryType
  Disks = Get-CimInstance Win32_DiskDrive | Select-Object Model, InterfaceType, MediaType, Size, SerialNumber
  Network = Get-CimInstance Win32_NetworkAdapter | Where-Object {$_.PhysicalAdapter} | Select-Object Name, Manufacturer, NetConnectionID, MACAddress, Speed
  Audio = Get-CimInstance Win32_SoundDevice | Select-Object Name, Manufacturer, Status
  Bluetooth = Get-PnpDevice -Class Bluetooth | Select-Object FriendlyName, Manufacturer, Status, InstanceId
} | ConvertTo-Json -Depth 5
""";
        // The script output, which may carry extra text around the JSON, goes straight to
        // ParseHardware; the 30-second limit is handed to the process runner.
        return ParseHardware(await ProcessService.RunPowerShellAsync(script, timeoutSeconds: 30));
    }

    public async Task<List<DriverReviewItem>> ScanDriversAsync()
    {
        // Sorting by DeviceName in the script keeps the resulting rows alphabetical, since
        // ParseDrivers only filters and appends in order.
        var script = """
$ErrorActionPreference = 'SilentlyContinue'
Get-CimInstance Win32_PnPSignedDriver |
  Select-Object DeviceName, Manufacturer, DriverProviderName, DriverVersion, DriverDate, IsSigned, InfName, DeviceID |
  Sort-Object DeviceName |
  ConvertTo-Json -Depth 4
""";
        return ParseDrivers(await ProcessService.RunPowerShellAsync(script, timeoutSeconds: 30));
    }

    private HardwareSnapshot ParseHardware(string rawJson)
    {
        try
        {
            // ExtractJsonPayload strips text around the JSON and yields '{}' for blank output, so
            // an empty run produces an all-fallback snapshot rather than an exception.
            using var doc = JsonDocument.Parse(ExtractJsonPayload(rawJson));
            var root = doc.RootElement;
            var os = Child(root, "Windows");
            // Only the first processor, video controller, disk, network adapter, sound device and
            // Bluetooth device are shown. First returns a default element when a section is
            // missing, and Text then returns the fallback.
            var cpu = First(Child(root, "CPU"));
            var gpu = First(Child(root, "GPU"));
            var board = Child(root, "BaseBoard");
            // RAM keeps every module because capacity is summed and type and speed are resolved
            // across all of them.
            var ramModules = Items(Child(root, "RAM")).ToList();
            var disk = First(Child(root, "Disks"));
            var net = First(Child(root, "Network"));
            var audio = First(Child(root, "Audio"));
            var bt = First(Child(root, "Bluetooth"));

            // Example: two modules of 8589934592 bytes sum to 17179869184, which divided by 1024
            // three times gives 16, so ram becomes "16 GB". A module without a readable Capacity
            // adds 0.
            double ramCapacityBytes = ramModules.Sum(i => Number(i, "Capacity"));
            var ram = ramCapacityBytes > 0 ? $"{Math.Round(ramCapacityBytes / 1024 / 1024 / 1024)} GB" : "No detectado";
            // Takes the Speed of the first module that reports one, so a kit with mixed speeds
            // shows only that first value.
            var ramSpeed = ramModules.Select(i => Text(i, "Speed", "")).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            var ramType = ResolveRamMemoryType(ramModules);
            double storageBytes = Number(disk, "Size");

            // Continuing the example with type "DDR4" and speed "3200", Ram is "16 GB DDR4" and
            // RamDetail is "DDR4 · 3200 MT/s"; with no resolved type, both drop the type part.
            return new HardwareSnapshot
            {
                Windows = Text(os, "Caption", "Windows"),
                WindowsBuild = $"{Text(os, "OSArchitecture", "64-bit")} - Build {Text(os, "BuildNumber", "-")}",
                Cpu = CleanName(Text(cpu, "Name", "No detectado")),
                CpuDetail = $"{Text(cpu, "NumberOfCores", "-")} núcleos / {Text(cpu, "NumberOfLogicalProcessors", "-")} hilos",
                Gpu = CleanName(Text(gpu, "Name", "No detectado")),
                GpuDetail = "Driver " + Text(gpu, "DriverVersion", "-"),
                Ram = ramType is null ? ram : $"{ram} {ramType}",
                RamDetail = (ramType is null ? "" : $"{ramType} · ") + (string.IsNullOrWhiteSpace(ramSpeed) ? "Velocidad no disponible" : $"{ramSpeed} MT/s"),
                Storage = CleanName(Text(disk, "Model", "No detectado")),
                StorageDetail = storageBytes > 0 ? $"{Math.Round(storageBytes / 1024 / 1024 / 1024)} GB" : "-",
                Board = $"{Text(board, "Manufacturer", "")} {Text(board, "Product", "No detectado")}".Trim(),
                Network = CleanName(Text(net, "Name", "No detectado")),
                Audio = CleanName(Text(audio, "Name", "No detectado")),
                Bluetooth = CleanName(Text(bt, "FriendlyName", "No detectado"))
            };
        }
        catch (Exception ex)
        {
            // Any exception here, including malformed JSON, ends in this branch, and a default
            // HardwareSnapshot is returned instead of null.
            _logger.Error("No se pudo interpretar el JSON de hardware. Se muestran valores seguros.", ex);
            return new HardwareSnapshot();
        }
    }

    /// <summary>
    /// Maps each module's type code to a name, preferring SMBIOSMemoryType and falling back to
    /// MemoryType when that is zero, negative or missing. Unknown codes are dropped and names are
    /// deduplicated ignoring case. Example: modules with codes 26, 26 and 34 give "DDR4 / DDR5".
    /// When no code is recognised the result is null, and the caller then shows no type.
    /// </summary>
    internal static string? ResolveRamMemoryType(IEnumerable<JsonElement> modules)
    {
        var values = modules
            .Select(module =>
            {
                int type = (int)Number(module, "SMBIOSMemoryType");
                if (type <= 0) type = (int)Number(module, "MemoryType");
                return type switch
                {
                    20 => "DDR",
                    21 => "DDR2",
                    22 => "DDR2 FB-DIMM",
                    24 => "DDR3",
                    26 => "DDR4",
                    27 => "LPDDR",
                    28 => "LPDDR2",
                    29 => "LPDDR3",
                    30 => "LPDDR4",
                    34 => "DDR5",
                    35 => "LPDDR5",
                    _ => null
                };
            })
            .Where(value => value is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return values.Length switch
        {
            0 => null,
            1 => values[0],
            _ => string.Join(" / ", values)
        };
    }

    /// <summary>
    /// Builds one row per driver entry and skips runtime components. Items handles a single driver
    /// serialised as an object, and blank output becomes '[]' and so an empty list.
    /// </summary>
    private List<DriverReviewItem> ParseDrivers(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(ExtractJsonPayload(rawJson, "[]"));
            var result = new List<DriverReviewItem>();
            foreach (var item in Items(doc.RootElement))
            {
                var name = Text(item, "DeviceName", "Dispositivo");
                if (IsRuntimeOrComponent(name)) continue;
                var provider = Text(item, "DriverProviderName", "");
                var manufacturer = Text(item, "Manufacturer", "");
                // Manufacturer is preferred as the displayed source and for URL matching; the
                // provider is used only when the manufacturer is blank.
                var source = string.IsNullOrWhiteSpace(manufacturer) ? provider : manufacturer;
                // Text turns a JSON boolean into "True" or "False", and a missing value defaults
                // to "False", so an unknown signature counts as unsigned.
                bool signed = Text(item, "IsSigned", "False").Equals("True", StringComparison.OrdinalIgnoreCase);
                // A driver is flagged for manual review when its provider is Microsoft, its
                // manufacturer reads as standard or generic, or it is unsigned. The flag sets both
                // RecommendedVersion and Status.
                bool needsReview = provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
                                   manufacturer.Contains("Standard", StringComparison.OrdinalIgnoreCase) ||
                                   manufacturer.Contains("Generic", StringComparison.OrdinalIgnoreCase) ||
                                   !signed;
                result.Add(new DriverReviewItem
                {
                    DeviceName = name,
                    Category = GuessCategory(name),
                    CurrentVersion = Text(item, "DriverVersion", "-"),
                    RecommendedVersion = needsReview ? "Revisar manualmente" : "Actual",
                    Source = string.IsNullOrWhiteSpace(source) ? "Fabricante no detectado" : source,
                    OfficialUrl = FindOfficialUrl(source, name),
                    Signature = signed ? "Firmado" : "No verificado",
                    Status = needsReview ? "Revisar" : "Correcto"
                });
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("No se pudo interpretar el JSON de drivers. Se muestra lista vacia.", ex);
            return new List<DriverReviewItem>();
        }
    }

    /// <summary>
    /// Returns the OfficialUrl of the first source entry whose Vendor occurs, ignoring case, in
    /// either the source name or the device name. It returns an empty string when no entry matches.
    /// </summary>
    private string FindOfficialUrl(string source, string device)
    {
        var match = _driverSources.FirstOrDefault(s =>
            source.Contains(s.Vendor, StringComparison.OrdinalIgnoreCase) ||
            device.Contains(s.Vendor, StringComparison.OrdinalIgnoreCase));
        return match?.OfficialUrl ?? "";
    }

    /// <summary>
    /// Returns the row's stored OfficialUrl, or an empty string when that is blank.
    /// </summary>
    public string BuildManualSearchUrl(DriverReviewItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.OfficialUrl)) return item.OfficialUrl;
        return "";
    }

    /// <summary>
    /// Lower-cases the name and checks for substrings, so any device name containing one of these
    /// terms, such as a WebView component, is left out of the driver list.
    /// </summary>
    private static bool IsRuntimeOrComponent(string value)
    {
        var v = value.ToLowerInvariant();
        return v.Contains("visual c++") || v.Contains(".net") || v.Contains("directx") || v.Contains("webview");
    }

    /// <summary>
    /// Cuts raw process output down to the JSON it contains: whichever of '{' or '[' comes first
    /// opens the payload, and the last matching closer ends it. Example: in "text {"A":[1]} tail",
    /// '{' is at 5 and '[' is at 11, so the object is chosen and the slice runs to the last '}'.
    /// Blank input, input with neither opener, or a closer that is not after the opener returns the
    /// fallback.
    /// </summary>
    internal static string ExtractJsonPayload(string value, string fallback = "{}")
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var raw = value.Trim();
        var firstObject = raw.IndexOf('{');
        var firstArray = raw.IndexOf('[');

        if (firstObject < 0 && firstArray < 0)
        {
            return fallback;
        }

        var firstJsonChar = firstArray >= 0 && (firstObject < 0 || firstArray < firstObject)
            ? firstArray
            : firstObject;
        var lastJsonChar = firstJsonChar == firstArray
            ? raw.LastIndexOf(']')
            : raw.LastIndexOf('}');

        return lastJsonChar > firstJsonChar
            ? raw[firstJsonChar..(lastJsonChar + 1)]
            : fallback;
    }

    internal static JsonElement Child(JsonElement element, string property)
    {
        // A non-object element or a missing property yields default(JsonElement), whose ValueKind
        // is Undefined. The other helpers treat that value as absent instead of throwing.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value
            : default;
    }

    /// <summary>
    /// Returns the first array item, the object itself, or default when there is neither.
    /// </summary>
    internal static JsonElement First(JsonElement element)
    {
        return Items(element).FirstOrDefault();
    }

    /// <summary>
    /// Normalises the output shape: an array yields its items and a single object yields itself.
    /// Any other kind, including Undefined and plain strings, yields nothing.
    /// </summary>
    internal static IEnumerable<JsonElement> Items(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var i in element.EnumerateArray()) yield return i;
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            yield return element;
        }
    }

    internal static string Text(JsonElement element, string property, string fallback = "")
    {
        // The ValueKind check comes first because TryGetProperty throws on elements that are not
        // objects.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value)) return fallback;
        // Numbers keep their raw JSON text, so 3200 becomes "3200"; null, arrays and objects
        // return the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "True",
            JsonValueKind.False => "False",
            _ => fallback
        };
    }

    internal static double Number(JsonElement element, string property)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return d;
            // Covers numbers sent as strings; PowerShell prints them with a dot, so parsing uses
            // the invariant culture.
            if (double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        // Zero stands for a missing or unparsable value, which callers such as the RAM and disk
        // size checks read as not detected.
        return 0;
    }

    /// <summary>
    /// Number cut to an int and clamped to the int range.
    /// </summary>
    internal static int IntValue(JsonElement element, string property)
    {
        // Clamping before the cast keeps out-of-range doubles from an unspecified conversion
        // result: 5e9 becomes int.MaxValue, and fractions are cut toward zero.
        return (int)Math.Clamp(Number(element, property), int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// A JSON int, or null when the property is missing or not a number.
    /// </summary>
    internal static int? OptionalInt(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// The non-empty strings of an array property; other items are skipped.
    /// </summary>
    internal static IEnumerable<string> Strings(JsonElement element, string property) =>
        Items(Child(element, property))
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? "")
            .Where(item => item.Length > 0);

    internal static string CleanName(string value)
    {
        // Splits on spaces only and rejoins with single spaces, so "Intel(R)  Core   i7 " becomes
        // "Intel(R) Core i7". Tabs inside the text are kept.
        return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>
    /// Checks keywords in a fixed order and returns the first match, so the order decides overlaps.
    /// "NVIDIA High Definition Audio" is GPU, and "Realtek PCIe GbE" is Audio because realtek is
    /// tested before the network words.
    /// </summary>
    private static string GuessCategory(string device)
    {
        var d = device.ToLowerInvariant();
        if (d.Contains("nvidia") || d.Contains("radeon") || d.Contains("graphics")) return "GPU";
        if (d.Contains("audio") || d.Contains("realtek")) return "Audio";
        if (d.Contains("wi-fi") || d.Contains("wifi") || d.Contains("ethernet") || d.Contains("network")) return "Red / Wi-Fi";
        if (d.Contains("bluetooth")) return "Bluetooth";
        if (d.Contains("chipset") || d.Contains("pci")) return "Chipset";
        if (d.Contains("nvme") || d.Contains("sata") || d.Contains("storage")) return "Almacenamiento";
        if (d.Contains("camera")) return "Camara";
        if (d.Contains("usb")) return "USB";
        return "Hardware";
    }
}
