using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace PostFor;

public partial class MainWindow : Window
{
    // The JSON readers are SystemScanner's; MainWindow reads the same inventory shapes.
    private static JsonElement Child(JsonElement element, string property) => Services.SystemScanner.Child(element, property);

    private static IEnumerable<JsonElement> Items(JsonElement element) => Services.SystemScanner.Items(element);

    private static JsonElement First(JsonElement element) => Services.SystemScanner.First(element);

    private static string Text(JsonElement element, string property, string fallback = "") => Services.SystemScanner.Text(element, property, fallback);

    private static double Number(JsonElement element, string property) => Services.SystemScanner.Number(element, property);

    private static int IntValue(JsonElement element, string property) => Services.SystemScanner.IntValue(element, property);

    private static string CleanName(string value) => Services.SystemScanner.CleanName(value ?? "");

    private static string? ResolveRamMemoryType(IEnumerable<JsonElement> modules) => Services.SystemScanner.ResolveRamMemoryType(modules);

    private static int? NullableInt(string value)
    {
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Texts firmware and WMI report when a value was never filled in.
    /// </summary>
    private static readonly string[] UndetectedPlaceholders =
    [
        "To be filled by O.E.M.", "Default string", "System Product Name", "System manufacturer", "Not Available", "N/A", "Unknown"
    ];

    /// <summary>
    /// Cleans a detected name; a blank value or a firmware placeholder becomes
    /// "{label} no detectado", which HasDetectedValue rejects.
    /// </summary>
    private static string CleanDetectedValue(string value, string label)
    {
        var cleaned = CleanName(value ?? "");
        var remaining = cleaned;
        // Placeholders of several words are cut out of a longer name ("Gigabyte Default string");
        // the short ones count only when they are the whole value.
        foreach (var placeholder in UndetectedPlaceholders)
        {
            remaining = placeholder.Contains(' ')
                ? remaining.Replace(placeholder, " ", StringComparison.OrdinalIgnoreCase)
                : string.Equals(remaining.Trim(), placeholder, StringComparison.OrdinalIgnoreCase) ? "" : remaining;
        }

        remaining = CleanName(remaining);
        return string.IsNullOrWhiteSpace(remaining) ? $"{label} no detectado" : remaining;
    }

    private static bool HasDetectedValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !value.Contains("no detectado", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("Pendiente", StringComparison.OrdinalIgnoreCase)
            && !value.Contains("No disponible", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeUnknownText(string value, string fallback)
    {
        var cleaned = CleanName(value ?? "");
        return string.IsNullOrWhiteSpace(cleaned)
            || cleaned.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals("Desconocido", StringComparison.OrdinalIgnoreCase)
            ? fallback
            : cleaned;
    }

    /// <summary>
    /// Device category in the words the peripheral and profile code compares. The first match
    /// wins, so "Logitech Wireless Mouse" is a Mouse and not Red.
    /// </summary>
    private static string GuessCategory(string text)
    {
        var value = (text ?? "").ToLowerInvariant();
        if (value.Contains("bluetooth")) return "Bluetooth";
        if (ContainsAny(value, "headset", "audífono", "audifono", "g935")) return "Headset";
        if (ContainsAny(value, "micrófono", "microfono", "microphone")) return "Micrófono";
        if (ContainsAny(value, "audio", "speaker")) return "Audio";
        if (ContainsAny(value, "camera", "webcam", "cámara", "camara", "image")) return "Camara";
        if (value.Contains("mouse")) return "Mouse";
        if (ContainsAny(value, "keyboard", "teclado")) return "Teclado";
        // "net" and "lan" count only as whole words, so "Internet" or "Plantronics" are not Red.
        if (ContainsAny(value, "ethernet", "wi-fi", "wireless", "network") || Regex.IsMatch(value, @"\b(net|lan)\b")) return "Red";
        if (ContainsAny(value, "display", "nvidia", "radeon", "graphics")) return "Grafica";
        if (value.Contains("usb")) return "USB";
        return "Otros";
    }

    private static bool ContainsAny(string text, params string[] terms) => terms.Any(text.Contains);

    /// <summary>
    /// Vendor patterns in test order. Short names are matched as whole words, so "ATI" does not
    /// hit "Corporation" and "Intel" does not hit "IntelliMouse".
    /// </summary>
    private static readonly (string Vendor, Regex Pattern)[] VendorPatterns =
    [
        ("NVIDIA", VendorRegex(@"nvidia|geforce")),
        ("AMD", VendorRegex(@"\bamd\b|radeon|advanced micro devices|\bati\b")),
        ("Intel", VendorRegex(@"\bintel\b")),
        ("Realtek", VendorRegex(@"realtek")),
        ("Logitech", VendorRegex(@"logitech|\blogi\b")),
        ("Razer", VendorRegex(@"razer")),
        ("Corsair", VendorRegex(@"corsair")),
        ("SteelSeries", VendorRegex(@"steelseries")),
        ("HyperX", VendorRegex(@"hyperx")),
        ("ASRock", VendorRegex(@"asrock")),
        ("ASUS", VendorRegex(@"\basus")),
        ("MSI", VendorRegex(@"\bmsi\b|micro-star")),
        ("Gigabyte", VendorRegex(@"gigabyte|\baorus\b")),
        ("Dell", VendorRegex(@"\bdell\b|alienware")),
        ("HP", VendorRegex(@"\bhp\b|hewlett")),
        ("Lenovo", VendorRegex(@"lenovo")),
        ("Acer", VendorRegex(@"\bacer\b")),
        ("Samsung", VendorRegex(@"samsung")),
        ("Microsoft", VendorRegex(@"microsoft")),
        ("Qualcomm", VendorRegex(@"qualcomm")),
        ("MediaTek", VendorRegex(@"mediatek"))
    ];

    private static Regex VendorRegex(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Canonical vendor named in the text, or "No disponible" when none is recognised.
    /// </summary>
    private static string GuessVendor(string text)
    {
        var value = text ?? "";
        foreach (var (vendor, pattern) in VendorPatterns)
        {
            if (pattern.IsMatch(value)) return vendor;
        }

        return "No disponible";
    }

    /// <summary>
    /// "Advanced Micro Devices, Inc." → "AMD", "(Standard system devices)" → "Microsoft"; a maker
    /// that is not recognised keeps its cleaned name.
    /// </summary>
    private static string NormalizeDeviceManufacturer(string value)
    {
        var cleaned = CleanName(value ?? "");
        // Windows' own class drivers report "(Standard …)" / "(… estándar)" as maker.
        if (cleaned.StartsWith('(') && (cleaned.Contains("standard", StringComparison.OrdinalIgnoreCase) || cleaned.Contains("estándar", StringComparison.OrdinalIgnoreCase)))
        {
            return "Microsoft";
        }

        var vendor = GuessVendor(cleaned);
        return vendor == "No disponible" ? cleaned : vendor;
    }

    private static string BuildCpuSubText(JsonElement cpu)
    {
        var cores = IntValue(cpu, "NumberOfCores");
        var threads = IntValue(cpu, "NumberOfLogicalProcessors");
        var clockMhz = Number(cpu, "MaxClockSpeed");
        var parts = new List<string>();
        if (cores > 0 || threads > 0) parts.Add($"{cores} núcleos / {threads} hilos");
        if (clockMhz > 0) parts.Add((clockMhz / 1000).ToString("0.0", CultureInfo.CurrentCulture) + " GHz");
        return parts.Count == 0 ? "No disponible" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Joins a first detail and a labelled value: ("64 bits", "22631", "Build") gives
    /// "64 bits · Build 22631". When first is only a caption (no label) and the value is blank, the
    /// caption is reported as not available: ("Driver", "", "") gives "Driver no disponible".
    /// </summary>
    private static string BuildDetectedSubText(string first, string value, string label)
    {
        first = CleanName(first ?? "");
        value = CleanName(value ?? "");
        if (string.IsNullOrWhiteSpace(value))
        {
            if (string.IsNullOrWhiteSpace(first)) return "No disponible";
            return string.IsNullOrWhiteSpace(label) ? first + " no disponible" : first;
        }

        var labelled = $"{label} {value}".Trim();
        return string.IsNullOrWhiteSpace(first) ? labelled : first + " · " + labelled;
    }

    /// <summary>
    /// Module count and speed in MT/s: the speed Windows configured, plus the module's own rating
    /// when both are known and differ ("2 módulo(s) · 3200 MT/s (módulo 3600 MT/s)").
    /// </summary>
    private static string BuildRamSubText(string speed, string configuredSpeed, int moduleCount, string? memoryType)
    {
        var modules = moduleCount > 0 ? $"{moduleCount} módulo(s) · " : "";
        var hasSpeed = !string.IsNullOrWhiteSpace(speed);
        var hasConfigured = !string.IsNullOrWhiteSpace(configuredSpeed);
        if (!hasSpeed && !hasConfigured) return modules + "Velocidad no uniforme o no disponible";
        if (hasSpeed && hasConfigured && !string.Equals(speed.Trim(), configuredSpeed.Trim(), StringComparison.Ordinal))
        {
            return $"{modules}{configuredSpeed.Trim()} MT/s (módulo {speed.Trim()} MT/s)";
        }

        return $"{modules}{(hasConfigured ? configuredSpeed : speed).Trim()} MT/s";
    }

    /// <summary>
    /// The speed every module with a positive value reports, or null when none reports one or the
    /// modules disagree.
    /// </summary>
    private static int? UniformRamSpeed(IEnumerable<JsonElement> modules, string property)
    {
        var speeds = modules.Select(module => IntValue(module, property)).Where(speed => speed > 0).Distinct().ToList();
        return speeds.Count == 1 ? speeds[0] : null;
    }

    private static readonly Regex ResolutionPattern = new(@"(\d+)\s*[×xX]\s*(\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex RefreshRatePattern = new(@"(\d+)\s*Hz", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Width from a monitor detail such as "1920 × 1080 · 144 Hz"; 0 when there is no resolution.
    /// </summary>
    private static int ExtractResolutionWidth(string text) => ResolutionNumber(text, 1);

    /// <summary>
    /// Height from a monitor detail such as "1920 × 1080 · 144 Hz"; 0 when there is no resolution.
    /// </summary>
    private static int ExtractResolutionHeight(string text) => ResolutionNumber(text, 2);

    private static int ResolutionNumber(string text, int group)
    {
        var match = ResolutionPattern.Match(text ?? "");
        return match.Success && int.TryParse(match.Groups[group].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    private static int ExtractRefreshRate(string text)
    {
        var match = RefreshRatePattern.Match(text ?? "");
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate) ? rate : 0;
    }

    private static void SetHardwareTile(TextBlock value, TextBlock status, string detected)
    {
        value.Text = detected;
        status.Text = HasDetectedValue(detected) ? "Detectado" : "No detectado";
    }

    /// <summary>
    /// Adds a highlighted device card with the software action the resolver offers for it. A card
    /// without a device name is not added.
    /// </summary>
    private void AddPeripheralCard(string type, string name, string description, string status)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var match = _peripheralSoftwareResolver.Resolve(type, name, description);
        var item = new PeripheralSummaryItem
        {
            Type = type,
            Name = name,
            Description = description,
            Status = status,
            IconPath = PeripheralIconPath(type),
            ActionKind = match.ActionKind,
            AppId = match.AppId,
            SoftwareName = match.SoftwareName,
            ActionLabel = match.DefaultActionLabel
        };
        ConfigurePeripheralAction(item);
        _peripheralCards.Add(item);
    }
}
