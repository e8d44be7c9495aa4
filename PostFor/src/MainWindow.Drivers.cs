/*
 * Turns scanned driver data into the values that make up a driver review row. It normalizes device
 * names, picks a maker, maps the Windows device class to a category, and marks a row as principal
 * or advanced. It also checks whether a vendor tool already manages the device, resolves an
 * official source page, and chooses a status and a block reason. The category, principal and
 * advanced results match the inputs of DetermineDriverStatus, so they line up as a chain. The
 * methods share window state: _apps for vendor tools, _driverSources for the official page
 * catalog, and _currentProfile for the board. AddPlatformDriverRecommendation appends directly to
 * _drivers, and every URL that is opened or shown as official is first filtered through the
 * OfficialDriverHosts suffix check.
 */
using System.Windows;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hosts of the driver vendors PostFor links to (DefaultDriverSources, BuildVendorSupportUrl and
    /// ResolveMotherboardSupportUrl). A URL passes when its host is one of these or a subdomain.
    /// </summary>
    private static readonly string[] OfficialDriverHosts =
    [
        "nvidia.com", "amd.com", "intel.com", "realtek.com", "asus.com", "asrock.com", "msi.com",
        "gigabyte.com", "dell.com", "hp.com", "lenovo.com", "acer.com", "logi.com", "logitechg.com",
        "razer.com", "corsair.com", "steelseries.com", "microsoft.com"
    ];

    /// <summary>
    /// Vendor tools that manage their own devices: when the tool is installed, the driver row is
    /// covered and PostFor leaves it alone.
    /// </summary>
    private static readonly (string Vendor, string AppId)[] DriverSoftwareTools =
    [
        ("Logitech", "logitech-ghub"), ("Razer", "razer-synapse"), ("NVIDIA", "nvidia-app"), ("AMD", "amd-software"),
        ("Intel", "intel-dsa"), ("Corsair", "corsair-icue"), ("SteelSeries", "steelseries-gg"), ("HyperX", "hyperx-ngenuity")
    ];

    /// <summary>
    /// Strips trademark marks in both forms before CleanName. The parenthesised ones are removed
    /// regardless of case, so "Intel(R) Wi-Fi 6 AX201" becomes "Intel Wi-Fi 6 AX201". Null input is
    /// treated as "".
    /// </summary>
    private static string NormalizeDriverDeviceName(string value)
    {
        var text = (value ?? "")
            .Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("®", "")
            .Replace("™", "");
        return CleanName(text);
    }

    /// <summary>
    /// The device name is trusted first, then the maker, then the driver provider. A generic
    /// vendor (Microsoft) is used only when no other one is found.
    /// </summary>
    private static string DetectDeviceManufacturer(string device, string manufacturer, string provider)
    {
        // Select keeps the order device, manufacturer, provider, and any guess of "No disponible"
        // is dropped, so the list holds only real guesses in priority order.
        var vendors = new[] { device, manufacturer, provider }
            .Select(value => GuessVendor(value ?? ""))
            .Where(vendor => !vendor.Equals("No disponible", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For example, if the provider guesses Microsoft and the device guesses Realtek, Realtek
        // is returned, even though Microsoft would come first in another order.
        var specific = vendors.FirstOrDefault(vendor => !IsGenericDriverVendor(vendor));
        if (specific is not null) return specific;
        // Every remaining guess is generic, so the first one is used: a device known only as
        // Microsoft still reports Microsoft.
        if (vendors.Count > 0) return vendors[0];

        // Reached only when every guess was "No disponible". The raw manufacturer text, cleaned,
        // is then better than nothing.
        var cleanManufacturer = CleanName(manufacturer ?? "");
        return string.IsNullOrWhiteSpace(cleanManufacturer) ? "Fabricante no detectado" : cleanManufacturer;
    }

    /// <summary>
    /// Substring match, ignoring case, so "Microsoft Corporation" and "(Standard system devices)"
    /// both count as generic.
    /// </summary>
    private static bool IsGenericDriverVendor(string value) =>
        value.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
        || value.Contains("(Standard", StringComparison.OrdinalIgnoreCase)
        || value.Contains("Generic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns one of the category names DriverIntelligenceService knows. The Windows device class
    /// decides first and the device name refines it.
    /// </summary>
    private static string ClassifyDriverCategory(string device, string deviceClass, string provider, string manufacturer)
    {
        // Only the device name is lowercased for term checks. vendorText also adds the provider
        // and manufacturer, and is used only for the display audio check.
        var name = (device ?? "").ToLowerInvariant();
        var vendorText = $"{device} {provider} {manufacturer}".ToLowerInvariant();
        var cls = (deviceClass ?? "").Trim();
        bool Is(string value) => cls.Equals(value, StringComparison.OrdinalIgnoreCase);
        // name is lowercase and Contains is ordinal here, so every term passed to NameHas must be
        // written in lowercase to match.
        bool NameHas(params string[] terms) => terms.Any(name.Contains);

        // The checks run top to bottom and the first match wins. A Display-class device named with
        // "audio" is still GPU.
        if (Is("Display")) return "GPU";
        if (Is("Monitor")) return "Monitor";
        if (Is("Camera") || Is("Image") || NameHas("webcam", "camera", "cámara")) return "Webcam";
        if (Is("Mouse")) return "Mouse";
        if (Is("Keyboard")) return "Teclado";
        // Comes before the Net check, so a network-class adapter with "bluetooth" in its name
        // becomes Bluetooth, not Wi-Fi or Ethernet.
        if (Is("Bluetooth") || NameHas("bluetooth")) return "Bluetooth";
        // For example, "Intel Wi-Fi 6 AX201" in class Net contains "wi-fi" and gives Wi-Fi, while
        // "Realtek PCIe GbE Family Controller" gives Red Ethernet.
        if (Is("Net"))
            return NameHas("wireless", "wi-fi", "wifi", "802.11", "wlan") ? "Wi-Fi" : "Red Ethernet";
        // NameHas("audio") also catches devices of any class that no earlier rule matched.
        if (Is("Media") || Is("AudioEndpoint") || NameHas("audio"))
        {
            // HDMI/DisplayPort audio belongs to the graphics card, not to the sound card.
            if (NameHas("display audio")
                || (NameHas("high definition audio", "hd audio")
                    && (vendorText.Contains("nvidia") || vendorText.Contains("amd") || vendorText.Contains("ati "))))
                return "Audio de pantalla";
            // The terms include specific headset model names, so those devices are grouped with
            // headsets even when their names lack a generic word.
            if (NameHas("headset", "headphone", "audífono", "audifono", "g935", "g933", "hyperx cloud"))
                return "Audio / Headset";
            return "Audio";
        }
        // Storage controllers and disks match by class, or by name in any class that reaches this
        // point.
        if (Is("HDC") || Is("SCSIAdapter") || Is("DiskDrive") || NameHas("nvme", "sata", "ahci", "storage", "almacenamiento"))
            return "Almacenamiento";
        // The terms match anywhere in the name. A USB-class device counts as platform only when it
        // is a controller, so plain USB peripherals fall through.
        if (NameHas("chipset", "smbus", "pci express", "pci-to-pci", "pci bridge", "host bridge", "lpc", "management engine", "serial io", "gpio", "psp")
            || (Is("USB") && NameHas("controller", "controlador")))
            return "Chipset / Sistema";
        // A System-class device that names PCI or USB is platform. Other System-class devices end
        // as Controlador interno.
        if (Is("System") && NameHas("pci", "usb")) return "Chipset / Sistema";
        // The catch-all category. IsAdvancedDriverComponent treats it as advanced.
        return "Controlador interno";
    }

    /// <summary>
    /// The principal set is the "Alta" priority set of DriverIntelligenceService.ResolvePriority. A
    /// confirmed problem makes any row principal.
    /// </summary>
    private static bool IsPrincipalDriverCategory(string category, string device, bool hasConfirmedProblem)
    {
        // A confirmed problem wins over the category, so even an internal device is shown among
        // the principal rows.
        if (hasConfirmedProblem) return true;
        // The category names must match the strings ClassifyDriverCategory returns exactly,
        // because the comparison is a pattern match on literals.
        return category is "GPU" or "Chipset / Sistema" or "Red Ethernet" or "Wi-Fi" or "Bluetooth" or "Audio";
    }

    private static bool IsAdvancedDriverComponent(string device, string category, string sourceName, string deviceClass, bool hasConfirmedProblem)
    {
        // A confirmed problem is never hidden as advanced, even for a virtual device.
        if (hasConfirmedProblem) return false;
        // These categories are always advanced: internal controllers and HDMI/DisplayPort audio.
        if (category is "Controlador interno" or "Audio de pantalla") return true;

        var cls = (deviceClass ?? "").Trim();
        // Software and system device classes are advanced whatever their name. The class is
        // compared whole, ignoring case, after trimming.
        if (new[] { "System", "SoftwareComponent", "Extension", "SoftwareDevice", "AudioEndpoint" }
            .Any(value => cls.Equals(value, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Virtual and software-only devices (VPN adapters, hypervisors, remote sessions) have no
        // hardware driver to install.
        var text = $"{device} {sourceName}".ToLowerInvariant();
        // Substring match, so for example "Microsoft Hyper-V Virtual Ethernet Adapter" is advanced
        // through "hyper-v" and "virtual".
        return new[] { "virtual", "software device", "miniport", "vpn", "tap-windows", "hyper-v", "vmware", "virtualbox", "loopback", "remote" }
            .Any(text.Contains);
    }

    /// <summary>
    /// Looks for the maker's own tool among the catalog apps; a device it manages counts as
    /// covered when the tool shows as installed.
    /// </summary>
    private DriverSoftwareCoverage DetectDriverSoftwareCoverage(string manufacturer, string device)
    {
        // Tools are checked in table order. The manufacturer must equal the vendor, while the
        // device name only has to contain it. For example, the device "NVIDIA GeForce RTX 3060"
        // matches NVIDIA even when the manufacturer is blank.
        foreach (var (vendor, appId) in DriverSoftwareTools)
        {
            var matches = (manufacturer ?? "").Equals(vendor, StringComparison.OrdinalIgnoreCase)
                || (device ?? "").Contains(vendor, StringComparison.OrdinalIgnoreCase);
            // A vendor match whose tool is missing or not installed does not stop the loop. Later
            // entries can still match the same device.
            if (!matches) continue;

            // Only the app catalog is searched, not components. The id is compared ignoring case.
            var tool = _apps.FirstOrDefault(app => app.Id.Equals(appId, StringComparison.OrdinalIgnoreCase));
            // The "Instalad" prefix covers both installed status texts.
            if (tool is not null && tool.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
                return new DriverSoftwareCoverage(true, tool.Name, "Administrado por " + tool.Name);
        }

        // Not covered: empty names tell later steps that no tool manages the device.
        return new DriverSoftwareCoverage(false, "", "");
    }

    /// <summary>
    /// Picks the official page for a driver row: the vendor entry of the driver sources catalog,
    /// then the vendor support page, then the board maker's page for platform rows. Scanned rows
    /// never have an exact installer.
    /// </summary>
    private DriverSourceResolution ResolveDriverSource(string manufacturer, string category, string device, string sourceName)
    {
        var vendor = manufacturer ?? "";
        // First tries an exact vendor match on the manufacturer. If none is found, it tries the
        // vendor guessed from the driver provider name.
        var catalogEntry = _driverSources.FirstOrDefault(source => source.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase))
            ?? _driverSources.FirstOrDefault(source => source.Vendor.Equals(GuessVendor(sourceName ?? ""), StringComparison.OrdinalIgnoreCase));
        // An entry with a blank URL is ignored, and the lookup falls through to the vendor support
        // page.
        if (catalogEntry is not null && !string.IsNullOrWhiteSpace(catalogEntry.OfficialUrl))
        {
            // A generic vendor entry is labelled as the Microsoft Update Catalog and Windows
            // Update instead of under its own vendor name.
            var isWindowsUpdate = IsGenericDriverVendor(catalogEntry.Vendor);
            return new DriverSourceResolution(
                isWindowsUpdate ? "Microsoft Update Catalog" : catalogEntry.Vendor,
                catalogEntry.OfficialUrl.Trim(),
                "",
                "Manual",
                isWindowsUpdate ? "Windows Update" : "Fabricante del dispositivo",
                "Fuente oficial",
                false);
        }

        // Second choice: a support page built from the provider and device names. A blank result
        // falls through.
        var vendorUrl = BuildVendorSupportUrl(sourceName ?? "", device ?? "");
        if (!string.IsNullOrWhiteSpace(vendorUrl))
            return new DriverSourceResolution(
                string.IsNullOrWhiteSpace(vendor) ? CleanName(sourceName ?? "") : vendor,
                vendorUrl, "", "Manual", "Fabricante del dispositivo", "Fuente oficial", false);

        // Only platform rows get the board maker's page. Other categories go straight to the
        // no-source result.
        if (category.Equals("Chipset / Sistema", StringComparison.OrdinalIgnoreCase))
        {
            // Trim removes the gap when one part is empty, so maker "ASUS" with a blank model
            // gives "ASUS".
            var board = $"{_currentProfile.Motherboard.Manufacturer} {_currentProfile.Motherboard.Model}".Trim();
            var boardUrl = ResolveMotherboardSupportUrl(board);
            var boardVendor = GuessVendor(board);
            // Detects a Microsoft Update Catalog URL by host substring, so that the label and
            // source type say Windows Update.
            var isCatalog = boardUrl.Contains("catalog.update.microsoft.com", StringComparison.OrdinalIgnoreCase);
            return new DriverSourceResolution(
                isCatalog || boardVendor.Equals("No disponible", StringComparison.OrdinalIgnoreCase) ? "Microsoft Update Catalog" : boardVendor + " (placa madre)",
                boardUrl, "", "Manual", isCatalog ? "Windows Update" : "Fabricante de la placa", "Fuente oficial", false);
        }

        // Last resort: no URL at all and the source type "Sin fuente oficial".
        return new DriverSourceResolution(
            string.IsNullOrWhiteSpace(vendor) ? "Fabricante no detectado" : vendor,
            "", "", "Manual", "Sin fuente oficial", "Sin fuente oficial", false);
    }

    /// <summary>
    /// Checks run in order and the first match wins: a confirmed problem, then advanced parts,
    /// then drivers that are already fine.
    /// </summary>
    private static string DetermineDriverStatus(
        bool hasConfirmedProblem,
        bool isGenericProvider,
        bool signed,
        string category,
        bool softwareCovered,
        bool isPrincipal,
        bool isAdvanced,
        bool autoInstall,
        IReadOnlyList<string> useCases)
    {
        // A confirmed problem outranks every other state.
        if (hasConfirmedProblem) return "Necesario";
        // Advanced parts are never offered, even when signed or covered by a tool.
        if (isAdvanced) return "No tocar";
        // A device covered by a vendor tool, or one with a signed driver from a specific vendor,
        // counts as installed. For example, a signed NVIDIA GPU driver stops here.
        if (softwareCovered || (signed && !isGenericProvider)) return "Instalado";
        if (isPrincipal && (isGenericProvider || !signed)) return "Recomendado";
        // Gaming is tested before Diseño, so a row tagged with both use cases is labelled for
        // gaming.
        if (autoInstall && useCases.Contains("Gaming", StringComparer.OrdinalIgnoreCase)) return "Para gaming";
        if (autoInstall && useCases.Contains("Diseño", StringComparer.OrdinalIgnoreCase)) return "Para diseño / creación";
        // Platform rows with nothing to offer are shown as Sistema rather than Opcional.
        if (category is "Chipset / Sistema" or "Controlador interno") return "Sistema";
        return "Opcional";
    }

    private static string BuildDriverAutoInstallBlockReason(
        DriverSourceResolution source,
        bool sourceOfficial,
        string decision,
        bool isAdvanced,
        DriverSoftwareCoverage software)
    {
        // The first applicable reason is returned. An empty string means nothing blocks automatic
        // installation.
        if (software.IsCovered) return $"Lo administra {software.SoftwareName}.";
        if (isAdvanced) return "Componente avanzado: PostFor no lo modifica automáticamente.";
        if (!sourceOfficial) return "No hay una fuente oficial verificada.";
        if (!source.HasExactInstaller) return "No existe un instalador exacto y verificado para este dispositivo.";
        // The decision strings are the ones DetermineDriverStatus returns. States that need no
        // action get a neutral reason rather than a block.
        if (decision is "Instalado" or "Sistema" or "No tocar") return "No requiere instalación.";
        return "";
    }

    /// <summary>
    /// Adds at most one row for the official platform tool: AMD chipset software on AMD desktops,
    /// Intel Driver &amp; Support Assistant on Intel desktops, or the OEM's own tool on branded PCs.
    /// Nothing is added when the tool is already installed.
    /// </summary>
    private void AddPlatformDriverRecommendation()
    {
        // Platform detection decides which single branch below runs. OEM machines are checked
        // before the CPU vendor.
        var platform = _postFormatReadinessService.DetectPlatform(_currentProfile);
        string deviceName, officialUrl, installMethod, recommendationKind, sourceName, evidence;

        if (platform.IsOem)
        {
            // An OEM platform with no catalog tool id adds no row, and neither does one whose tool
            // is already installed.
            if (string.IsNullOrWhiteSpace(platform.CatalogId) || IsCatalogToolInstalled(platform.CatalogId)) return;
            deviceName = "Herramienta oficial de " + platform.OemVendor;
            officialUrl = platform.OfficialSupportUrl;
            installMethod = "Official Catalog Tool";
            recommendationKind = "OEM_PLATFORM_TOOL";
            sourceName = platform.OemVendor;
            evidence = platform.Evidence;
        }
        else if (platform.CpuVendor == "AMD")
        {
            var amd = _postFormatReadinessService.DetectAmdPlatform(_currentProfile);
            // Both the AMD detection result and a non-blank official page are required before a
            // row is built.
            if (!amd.IsAmd || string.IsNullOrWhiteSpace(amd.OfficialPageUrl)) return;
            if (_postFormatReadinessService.IsAmdChipsetSoftwareInstalled(out _)) return;
            // The detected chipset is appended to the name when known, for example "AMD Chipset
            // Software (X570)".
            deviceName = string.IsNullOrWhiteSpace(amd.Chipset) ? "AMD Chipset Software" : $"AMD Chipset Software ({amd.Chipset})";
            officialUrl = amd.OfficialPageUrl;
            installMethod = "AMD Official Resolver";
            // Left empty on purpose, so the row's kind is computed through BuildRecommendationKind
            // further down.
            recommendationKind = "";
            sourceName = "AMD";
            evidence = amd.Evidence;
        }
        else if (platform.CpuVendor == "Intel")
        {
            if (IsCatalogToolInstalled("intel-dsa")) return;
            deviceName = "Intel Driver & Support Assistant";
            officialUrl = platform.OfficialSupportUrl;
            installMethod = "Official Catalog Tool";
            recommendationKind = "INTEL_PLATFORM_TOOL";
            sourceName = "Intel";
            evidence = platform.Evidence;
        }
        else
        {
            // Any other CPU vendor gets no platform row.
            return;
        }

        const string category = "Chipset / Sistema";
        // A URL outside the official hosts is blanked in the row, turns off automatic
        // installation, and is given a block reason.
        var sourceOfficial = IsAllowedOfficialDriverUrl(officialUrl);
        // Use cases are resolved once and reused for UseCases, Benefit and the recommendation
        // kind.
        var useCases = PostFor.Services.DriverIntelligenceService.ResolveUseCases(category, deviceName, sourceName);
        // The row is marked principal, never advanced, with high confidence, since it comes from
        // platform detection rather than from a scanned device.
        _drivers.Add(new DriverReviewItem
        {
            DeviceName = deviceName,
            TechnicalDeviceName = deviceName,
            Manufacturer = sourceName,
            Category = category,
            DriverName = "Herramienta oficial de plataforma",
            CurrentVersion = "No instalado",
            RecommendedVersion = "Última versión oficial",
            LatestVersion = "No confirmada",
            Source = sourceName,
            RecommendedSourceName = sourceName,
            OfficialUrl = sourceOfficial ? officialUrl : "",
            DisplayedSourceUrl = sourceOfficial ? officialUrl : "",
            InstallerUrl = "",
            InstallMethod = installMethod,
            SourceType = "Fabricante de la plataforma",
            SourceVerification = sourceOfficial ? "Fuente oficial: " + GetHost(officialUrl) : "No verificada - instalación bloqueada",
            Signature = "No aplica",
            Status = "Recomendado",
            Recommendation = "Instalar la herramienta oficial de la plataforma para obtener los controladores de chipset correctos.",
            SimpleDescription = "Ayuda a Windows a comunicarse correctamente con la placa madre, el procesador y controladores internos.",
            TechnicalDescription = evidence,
            WhyItMatters = "Puede afectar estabilidad, energía, USB, almacenamiento y comunicación interna del sistema.",
            WhenToInstall = "Después de formatear o si faltan controladores de plataforma.",
            WhenNotToInstall = "Si la herramienta del fabricante ya está instalada y el sistema funciona bien.",
            CanAutoInstall = sourceOfficial,
            IsPrincipal = true,
            IsAdvanced = false,
            ImportanceGroup = "Principal",
            SoftwareCoverageName = "",
            HasConfirmedProblem = false,
            DetectionEvidence = evidence,
            DecisionConfidence = "Alta",
            ReasonCannotAutoInstall = sourceOfficial ? "" : "No hay una fuente oficial verificada.",
            Priority = PostFor.Services.DriverIntelligenceService.ResolvePriority(category, false, true, false, false),
            UseCases = string.Join(", ", useCases),
            Benefit = PostFor.Services.DriverIntelligenceService.BuildBenefit(category, sourceName, useCases),
            RecommendationKind = string.IsNullOrWhiteSpace(recommendationKind)
                ? PostFor.Services.DriverIntelligenceService.BuildRecommendationKind("Recomendado", useCases)
                : recommendationKind
        });
    }

    /// <summary>
    /// A tool missing from the catalog compares as null with true, which is false, so it counts as
    /// not installed.
    /// </summary>
    private bool IsCatalogToolInstalled(string catalogId) =>
        FindCatalogApp(catalogId)?.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsAllowedOfficialDriverUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        var host = uri.Host;
        return OfficialDriverHosts.Any(domain =>
            host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unparsable URL gives an empty host, so the verification text shows no host.
    /// </summary>
    private static string GetHost(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";

    /// <summary>
    /// Case-insensitive substring check. An empty term list gives false.
    /// </summary>
    private static bool ContainsAnyDriverTerm(string text, IEnumerable<string> terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Opens only a known vendor page for the term; PostFor opens no generic web searches.
    /// </summary>
    private void OpenOfficialDriverSearch(string term)
    {
        // The URL is checked against the official hosts even though it was built here, so only
        // allow-listed hosts can be opened.
        var url = BuildOfficialDriverSearchUrl(term);
        if (!string.IsNullOrWhiteSpace(url) && IsAllowedOfficialDriverUrl(url))
        {
            OpenUrl(url);
            return;
        }

        // With no known page, nothing is opened and only the log records the term.
        WriteLog($"Sin página oficial conocida para la búsqueda de drivers: {term}.");
    }
}
