/*
 * Builds an ordered list of readiness checks for a freshly installed Windows PC from an already
 * collected hardware and software inventory, covering platform or chipset drivers, graphics
 * drivers, RAM speed, resizable BAR, display refresh rate and a fixed Windows Update entry.
 * DetectPlatform classifies the CPU vendor, chipset, socket and brand-name maker once, and that
 * result steers which platform check AnalyzeAsync runs. Some checks add live evidence: registry
 * uninstall entries, PowerShell queries of signed drivers and display mode enumeration. For an AMD
 * chipset check that can fix itself, callers are expected to pass its official page URL to
 * ResolveAmdChipsetInstallerAsync and then DownloadAndVerifyAmdChipsetInstallerAsync, which fetch
 * the installer and accept it only after domain, size and Authenticode signer checks.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PostFor.Models;

namespace PostFor.Services;

public sealed class PostFormatReadinessService
{
    /// <summary>
    /// Chipset tokens searched in array order, and the first one found inside the board text wins.
    /// Suffixed names sit before their shorter prefixes, so a board named with "X670E" yields X670E
    /// rather than X670. Every token here has a socket in DetectAmdPlatform's switch.
    /// </summary>
    private static readonly string[] AmdChipsets =
    [
        "WRX90", "WRX80", "TRX50", "TRX40", "X870E", "X870", "X670E", "X670", "B650E", "B650", "A620",
        "X570", "B550", "A520", "X470", "B450", "X370", "B350", "A320"
    ];

    /// <summary>
    /// Searched in array order, like the AMD list. ResolveIntelSocket maps most of these tokens to
    /// a socket, but C621 and the Q-series entries get an empty socket.
    /// </summary>
    private static readonly string[] IntelChipsets =
    [
        "W880", "Z890", "B860", "H810", "Q870", "Z790", "B760", "H770", "H710", "Z690", "B660", "H670", "H610", "W790", "Z590",
        "B560", "H570", "H510", "Z490", "B460", "H470", "H410", "Z390", "B365", "B360", "H370", "H310", "Z370", "X299", "C621",
        "Q670", "Q570", "Q470", "Q370"
    ];

    /// <summary>
    /// Matches absolute https links on the AMD drivers host that end in ".exe". The character class
    /// stops at quotes, angle brackets and whitespace, so a link inside an HTML attribute ends at
    /// its closing quote.
    /// </summary>
    private static readonly Regex AmdChipsetPackageRegex = new(
        @"https://drivers\.amd\.com/drivers/amd_chipset_software_[^\""'<>\s]+\.exe",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Detects the platform once and passes it to both the platform check and the resizable BAR
    /// check, so both describe the same vendor and chipset.
    /// </summary>
    public async Task<List<PostFormatReadinessCheck>> AnalyzeAsync(
        PcProfile profile,
        HealthHardwareProbeSnapshot hardware)
    {
        var platform = DetectPlatform(profile);
        // The platform check is always the first element. The graphics checks are inserted after
        // it further down.
        var checks = new List<PostFormatReadinessCheck> { await AnalyzePlatformAsync(profile, platform) };
        checks.Add(AnalyzeMemory(profile, hardware));
        checks.Add(AnalyzeResizableBarUniversal(profile, platform));
        checks.Add(AnalyzeDisplays(profile));
        // Runs after memory, resizable BAR and display checks are appended, yet lands at index 1.
        // With one NVIDIA and one Intel GPU the final order is platform, two graphics checks,
        // memory, resizable BAR, displays, Windows Update. Graphics groups keep the order in which
        // their vendor first appears among the GPUs.
        checks.InsertRange(1, AnalyzeGraphics(profile));
        // Added unconditionally with status "No comprobado"; it carries only the OS name and build
        // as evidence and is always last.
        checks.Add(new PostFormatReadinessCheck
        {
            Id = "windows-driver-updates",
            Title = "Controladores de Windows Update",
            Status = "No comprobado",
            Summary = "Windows Update puede aportar controladores compatibles que el fabricante publica a Microsoft. PostFor lo usa como comprobación adicional, no como prueba de que el driver más reciente sea mejor.",
            Evidence = $"Sistema: {profile.OperatingSystem.Name}; build {profile.OperatingSystem.Build}.",
            Source = "Microsoft Windows Update",
            ActionLabel = "Buscar en Windows Update",
            ActionType = "OpenWindowsUpdate",
            OfficialUrl = "https://support.microsoft.com/windows/update-windows",
            IconPath = "assets/icons/brands/microsoft.svg"
        });
        return checks;
    }

    /// <summary>
    /// Classifies the machine from profile text only, with no registry or network access. AMD and
    /// Intel get a chipset and socket when a known token appears in the board text. Brand-name or
    /// portable machines have their support link and catalog id overridden with the maker's.
    /// </summary>
    public SystemPlatformInfo DetectPlatform(PcProfile profile)
    {
        var cpuText = profile.Cpu.Manufacturer + " " + profile.Cpu.Name;
        // Tests run in order and the first hit wins, so text containing both "AMD" and "Intel" is
        // treated as AMD. Text with none of the keywords ends as "No confirmado".
        var cpuVendor = ContainsAny(cpuText, "AMD", "Ryzen", "Threadripper")
            ? "AMD"
            : ContainsAny(cpuText, "Intel", "Core(TM)", "Xeon", "Pentium", "Celeron")
                ? "Intel"
                : ContainsAny(cpuText, "Qualcomm", "Snapdragon")
                    ? "Qualcomm"
                    : ContainsAny(cpuText, "ARM", "Ampere")
                        ? "ARM"
                        : "No confirmado";

        // Uppercased once so the chipset tokens, which are all uppercase, can be found regardless
        // of how the maker cased the model.
        var boardText = (profile.Motherboard.Manufacturer + " " + profile.Motherboard.Model).ToUpperInvariant();
        var chipsets = cpuVendor == "AMD" ? AmdChipsets : cpuVendor == "Intel" ? IntelChipsets : [];
        // Only AMD and Intel have token lists; any other vendor searches an empty array and gets
        // an empty chipset.
        var chipset = chipsets.FirstOrDefault(token => boardText.Contains(token, StringComparison.OrdinalIgnoreCase)) ?? "";
        var oemVendor = ResolveOemVendor(profile.ComputerSystem.Manufacturer);
        // A portable machine counts as OEM even when its maker is not recognised; then oemVendor
        // and the support URL stay empty and the vendor-specific defaults below are used instead.
        var isOem = profile.ComputerSystem.IsPortable || !string.IsNullOrWhiteSpace(oemVendor);
        var oemSupportUrl = ResolveOemSupport(oemVendor);
        var oemCatalogId = ResolveOemCatalogId(oemVendor);

        // The AMD branch re-derives socket and chipset through DetectAmdPlatform. It keeps the AMD
        // chipset page as the support link unless an OEM support URL exists, and gives a catalog
        // id only to OEM machines.
        if (cpuVendor == "AMD")
        {
            var amd = DetectAmdPlatform(profile);
            return new SystemPlatformInfo(
                cpuVendor, amd.Socket, amd.Chipset, isOem, oemVendor,
                isOem && !string.IsNullOrWhiteSpace(oemSupportUrl) ? oemSupportUrl : amd.OfficialPageUrl,
                isOem ? oemCatalogId : "", amd.Evidence);
        }

        // Without an OEM tool, Intel machines fall back to the "intel-dsa" catalog id. The
        // evidence text says whether a chipset token was found in the board model.
        if (cpuVendor == "Intel")
        {
            var socket = ResolveIntelSocket(chipset);
            return new SystemPlatformInfo(cpuVendor, socket, chipset, isOem, oemVendor,
                isOem && !string.IsNullOrWhiteSpace(oemSupportUrl) ? oemSupportUrl : "https://www.intel.com/content/www/us/en/support/detect.html",
                isOem ? oemCatalogId : "intel-dsa",
                string.IsNullOrWhiteSpace(chipset)
                    ? $"Procesador Intel detectado; Windows no publicó un chipset reconocible en {profile.Motherboard.Model}."
                    : $"Plataforma Intel {chipset} detectada desde la placa {profile.Motherboard.Model}.");
        }

        // For any other CPU vendor the socket is left empty. Any OEM support URL is used,
        // otherwise the Windows Update help page. The OEM catalog id is passed through whether or
        // not the machine counts as OEM.
        return new SystemPlatformInfo(
            cpuVendor, "", chipset, isOem, oemVendor,
            !string.IsNullOrWhiteSpace(oemSupportUrl) ? oemSupportUrl : "https://support.microsoft.com/windows/update-windows",
            oemCatalogId,
            $"CPU: {profile.Cpu.Name}; fabricante del equipo: {profile.ComputerSystem.Manufacturer}; placa: {profile.Motherboard.Model}.");
    }

    /// <summary>
    /// Returns NotApplicable unless the CPU text contains "AMD" or "Ryzen". Otherwise it finds the
    /// first known chipset token in the board text and maps it to a socket and a chipset page URL
    /// built from both names in lower case.
    /// </summary>
    public AmdPlatformInfo DetectAmdPlatform(PcProfile profile)
    {
        var cpuText = profile.Cpu.Manufacturer + " " + profile.Cpu.Name;
        if (!cpuText.Contains("AMD", StringComparison.OrdinalIgnoreCase) && !cpuText.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
        {
            return AmdPlatformInfo.NotApplicable();
        }

        var board = (profile.Motherboard.Manufacturer + " " + profile.Motherboard.Model).ToUpperInvariant();
        // Case-insensitive first match in AmdChipsets order. A null result means the board text
        // held no known token, and the returned info then has empty socket, chipset and URL.
        var chipset = AmdChipsets.FirstOrDefault(token => board.Contains(token, StringComparison.OrdinalIgnoreCase));
        if (chipset is null)
        {
            return new AmdPlatformInfo(
                true, "", "", "", profile.ComputerSystem.IsPortable,
                "Se detectó un procesador AMD, pero Windows no publicó un chipset identificable en el modelo de la placa.");
        }

        // Example: a board model containing "B550" maps to "AM4", giving a URL path ending in
        // "/chipsets/am4/b550.html". The empty default cannot be reached for tokens taken from
        // AmdChipsets, since each of them is listed here.
        var socket = chipset switch
        {
            "A320" or "B350" or "X370" or "B450" or "X470" or "X570" or "A520" or "B550" => "AM4",
            "A620" or "B650" or "X670" or "X870" or "B650E" or "X670E" or "X870E" => "AM5",
            "TRX40" => "sTRX4",
            "TRX50" => "sTR5",
            "WRX80" => "sWRX8",
            "WRX90" => "sTR5",
            _ => ""
        };

        // An empty URL is the signal AnalyzeChipsetAsync uses to refuse a guessed install.
        var url = string.IsNullOrWhiteSpace(socket)
            ? ""
            : $"https://www.amd.com/en/support/downloads/drivers.html/chipsets/{socket.ToLowerInvariant()}/{chipset.ToLowerInvariant()}.html";

        return new AmdPlatformInfo(
            true,
            socket,
            chipset,
            url,
            profile.ComputerSystem.IsPortable,
            $"Plataforma AMD {socket} / {chipset} detectada desde la placa {profile.Motherboard.Model}.");
    }

    /// <summary>
    /// Chooses one platform check. A recognised OEM maker takes priority over the CPU vendor. A
    /// portable machine with an unrecognised maker is not caught by the first test and goes on to
    /// the AMD or Intel branch.
    /// </summary>
    private async Task<PostFormatReadinessCheck> AnalyzePlatformAsync(PcProfile profile, SystemPlatformInfo platform)
    {
        if (platform.IsOem && !string.IsNullOrWhiteSpace(platform.OemVendor))
        {
            return AnalyzeOemSupport(profile, platform);
        }

        if (platform.CpuVendor == "AMD")
        {
            return await AnalyzeChipsetAsync(profile);
        }

        if (platform.CpuVendor == "Intel")
        {
            return await AnalyzeIntelPlatformAsync(profile, platform);
        }

        // Reached for CPUs other than AMD and Intel. The action opens the OEM tool install only
        // when a catalog id exists, falls back to details for other OEM machines, and otherwise
        // opens Windows Update.
        return new PostFormatReadinessCheck
        {
            Id = "platform",
            Title = "Controladores de plataforma",
            Status = "No comprobado",
            Summary = platform.IsOem
                ? $"PostFor no asumirá un paquete genérico. Este equipo debe usar primero el soporte oficial de {platform.OemVendor}."
                : "No se identificó una familia de plataforma con un instalador oficial universal. PostFor comprobará errores reales y Windows Update sin instalar por suposición.",
            Evidence = platform.Evidence,
            Source = platform.IsOem ? $"Soporte oficial {platform.OemVendor}" : "Inventario de Windows",
            ActionLabel = platform.IsOem ? "Ver detalle" : "Abrir Windows Update",
            ActionType = platform.IsOem && !string.IsNullOrWhiteSpace(platform.CatalogId) ? "InstallOfficialTool" : platform.IsOem ? "Details" : "OpenWindowsUpdate",
            RelatedCatalogId = platform.CatalogId,
            OfficialUrl = platform.OfficialSupportUrl,
            IconPath = "assets/icons/system/motherboard.svg"
        };
    }

    /// <summary>
    /// Reports the Intel platform as correct when either the chipset software is installed or
    /// enough Intel platform drivers are present. Otherwise it recommends the official tool: the
    /// OEM catalog id on brand-name machines, else "intel-dsa".
    /// </summary>
    private async Task<PostFormatReadinessCheck> AnalyzeIntelPlatformAsync(
        PcProfile profile,
        SystemPlatformInfo platform)
    {
        var dsa = FindInstalledProgram(profile, "Intel Driver & Support Assistant", "Intel DSA");
        var chipsetPackage = FindInstalledProgram(profile, "Intel Chipset Device Software", "Intel(R) Chipset Device Software");
        // Runs a PowerShell query of signed drivers. Any failure yields an empty list, which only
        // lowers the component count.
        var platformComponents = await ReadIntelPlatformComponentsAsync();
        var vendor = platform.IsOem ? "Fabricante del equipo: " + platform.OemVendor : "Intel oficial";
        var toolId = platform.IsOem ? platform.CatalogId : "intel-dsa";
        // Three is the threshold. Example: with no installed chipset package, two matching Intel
        // driver names give "Recomendado" and three give "Correcto".
        if (chipsetPackage is not null || platformComponents.Count >= 3)
        {
            return new PostFormatReadinessCheck
            {
                Id = "chipset-intel",
                Title = string.IsNullOrWhiteSpace(platform.Chipset) ? "Plataforma Intel" : $"Plataforma Intel {platform.Chipset}",
                Status = "Correcto",
                Summary = "Windows tiene los componentes principales de la plataforma Intel. No se recomienda reemplazarlos sin un error o una versión exacta confirmada.",
                Evidence = chipsetPackage is null
                    ? $"{platformComponents.Count} componentes Intel de plataforma detectados; {platform.Evidence}"
                    : $"{chipsetPackage.Name} {chipsetPackage.Version} detectado; {platformComponents.Count} componentes Intel de plataforma.",
                Source = vendor,
                ActionLabel = dsa is not null ? "Abrir herramienta Intel" : "Ver en Drivers",
                ActionType = dsa is not null ? "InstallOfficialTool" : "OpenDrivers",
                RelatedCatalogId = "intel-dsa",
                OfficialUrl = platform.OfficialSupportUrl,
                IconPath = "assets/icons/brands/intel.svg"
            };
        }

        // CanAutoFix and the install action both depend on toolId. An OEM machine whose vendor has
        // no catalog id gets an empty toolId and only the "Ver en Drivers" action.
        return new PostFormatReadinessCheck
        {
            Id = "chipset-intel",
            Title = string.IsNullOrWhiteSpace(platform.Chipset) ? "Plataforma Intel" : $"Plataforma Intel {platform.Chipset}",
            Status = "Recomendado",
            Summary = platform.IsOem
                ? $"No se confirmó el conjunto de plataforma. PostFor priorizará la herramienta oficial de {platform.OemVendor}, que conoce el modelo completo del equipo."
                : "No se confirmó el conjunto de plataforma Intel. Intel Driver & Support Assistant puede identificar paquetes compatibles sin usar una base de terceros.",
            Evidence = $"{platform.Evidence} Componentes Intel de plataforma detectados: {platformComponents.Count}; herramienta oficial instalada: {(dsa is not null ? "sí" : "no")}.",
            Source = vendor,
            ActionLabel = string.IsNullOrWhiteSpace(toolId) ? "Ver en Drivers" : "Instalar herramienta oficial",
            ActionType = string.IsNullOrWhiteSpace(toolId) ? "OpenDrivers" : "InstallOfficialTool",
            RelatedCatalogId = toolId,
            OfficialUrl = platform.OfficialSupportUrl,
            IconPath = "assets/icons/brands/intel.svg",
            Severity = "Medio",
            CanAutoFix = !string.IsNullOrWhiteSpace(toolId)
        };
    }

    /// <summary>
    /// Produces one check per GPU vendor, skipping GPUs whose vendor resolves to "No confirmado".
    /// Drivers are matched to each vendor group so the version shown can come from the GPU record
    /// or from the driver list.
    /// </summary>
    public static List<PostFormatReadinessCheck> AnalyzeGraphics(PcProfile profile)
    {
        var checks = new List<PostFormatReadinessCheck>();
        foreach (var group in profile.Gpus.GroupBy(ResolveGpuVendor).Where(group => group.Key != "No confirmado"))
        {
            var vendor = group.Key;
            var gpus = group.ToList();
            var gpuNames = string.Join(", ", gpus.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase));
            var drivers = profile.Drivers.Where(driver => IsGraphicsDriverCandidate(driver, vendor, gpus)).ToList();
            // Prefers the first known DriverVersion on the GPU records and falls back to the first
            // known version among the matched drivers. "No disponible" is used when neither
            // exists, and it counts as unknown later.
            var version = gpus.Select(item => item.DriverVersion).FirstOrDefault(IsKnownValue)
                          ?? drivers.Select(item => item.Version).FirstOrDefault(IsKnownValue)
                          ?? "No disponible";
            // Finding the basic display adapter name on any GPU or matched driver of the group
            // marks it generic, even if a version was found.
            var generic = gpus.Any(gpu => ContainsAny(gpu.Manufacturer + " " + gpu.Name, "Microsoft Basic Display", "Adaptador de pantalla básico"))
                          || drivers.Any(driver => ContainsAny(driver.Provider + " " + driver.DeviceName, "Microsoft Basic Display", "Adaptador de pantalla básico"));
            // Both conditions must hold for "Correcto": a known version and no generic adapter.
            // Any other case is flagged as a confirmed high-severity problem.
            var detected = IsKnownValue(version) && !generic;
            // Only NVIDIA, AMD and Intel get a catalog id, URL, tool lookup and brand icon. A
            // Qualcomm group gets empty values and the generic GPU icon.
            var toolId = vendor switch { "NVIDIA" => "nvidia-app", "AMD" => "amd-software", "Intel" => "intel-dsa", _ => "" };
            var officialUrl = vendor switch { "NVIDIA" => "https://www.nvidia.com/en-us/drivers/", "AMD" => "https://www.amd.com/en/support/download/drivers.html", "Intel" => "https://www.intel.com/content/www/us/en/support/detect.html", _ => "" };
            var officialTool = vendor switch
            {
                "NVIDIA" => FindInstalledProgram(profile, "NVIDIA App", "GeForce Experience"),
                "AMD" => FindInstalledProgram(profile, "AMD Software", "Adrenalin"),
                "Intel" => FindInstalledProgram(profile, "Intel Driver & Support Assistant", "Intel Graphics Software", "Intel Arc Control"),
                _ => null
            };
            // CanAutoFix is set only for an undetected Intel driver; other vendors get the
            // OpenDrivers action without automatic repair.
            checks.Add(new PostFormatReadinessCheck
            {
                Id = $"graphics-{vendor.ToLowerInvariant()}",
                Title = $"Gráficos {vendor}",
                Status = detected ? "Correcto" : "Requiere atención",
                Summary = detected
                    ? $"El controlador gráfico de {vendor} está instalado. No se reemplazará solo por existir una versión más nueva."
                    : $"No se confirmó un controlador gráfico propio de {vendor}. Esto puede limitar resolución, rendimiento, aceleración o estabilidad.",
                Evidence = $"GPU: {gpuNames}; versión: {version}; proveedor genérico: {(generic ? "sí" : "no")}; software oficial: {officialTool?.Name ?? "no detectado"}.",
                Source = $"Inventario firmado de Windows / {vendor} oficial",
                ActionLabel = "Ver en Drivers",
                ActionType = "OpenDrivers",
                RelatedCatalogId = toolId,
                OfficialUrl = officialUrl,
                IconPath = vendor switch { "NVIDIA" => "assets/icons/brands/nvidia.svg", "AMD" => "assets/icons/brands/amd.svg", "Intel" => "assets/icons/brands/intel.svg", _ => "assets/icons/system/gpu.svg" },
                Severity = detected ? "Informativo" : "Alto",
                IsConfirmedProblem = !detected,
                CanAutoFix = !detected && vendor == "Intel"
            });
        }

        return checks;
    }

    /// <summary>
    /// Looks for the maker's own support tool among installed apps. A missing tool gives
    /// "Recomendado" with medium severity; a found tool gives "Correcto".
    /// </summary>
    private static PostFormatReadinessCheck AnalyzeOemSupport(PcProfile profile, SystemPlatformInfo platform)
    {
        // Vendors without an entry here, such as Gigabyte, Microsoft or Samsung, always get null
        // and therefore the "Recomendado" status.
        var installedTool = platform.OemVendor switch
        {
            "Dell" => FindInstalledProgram(profile, "Dell SupportAssist", "Dell Command Update"),
            "HP" => FindInstalledProgram(profile, "HP Support Assistant"),
            "Lenovo" => FindInstalledProgram(profile, "Lenovo Vantage", "Lenovo System Update"),
            "Acer" => FindInstalledProgram(profile, "Acer Care Center"),
            "ASUS" => FindInstalledProgram(profile, "MyASUS", "Armoury Crate"),
            "MSI" => FindInstalledProgram(profile, "MSI Center"),
            _ => null
        };
        // CanAutoFix needs both a missing tool and a catalog id. ActionType depends only on the
        // catalog id, so an installed tool still gets "InstallOfficialTool" when the id exists.
        return new PostFormatReadinessCheck
        {
            Id = "oem-support",
            Title = $"Soporte del equipo {platform.OemVendor}",
            Status = installedTool is null ? "Recomendado" : "Correcto",
            Summary = installedTool is null
                ? "En equipos de marca o portátiles, el fabricante debe tener prioridad para energía, teclas, audio, cámara, sensores y firmware específico."
                : $"{installedTool.Name} ya está instalado y puede revisar paquetes específicos del modelo.",
            Evidence = $"Equipo: {profile.ComputerSystem.Manufacturer} {profile.ComputerSystem.Model}; portátil: {(profile.ComputerSystem.IsPortable ? "sí" : "no")}.",
            Source = $"{platform.OemVendor} oficial",
            ActionLabel = installedTool is null ? "Instalar herramienta oficial" : "Abrir herramienta oficial",
            ActionType = string.IsNullOrWhiteSpace(platform.CatalogId) ? "OpenDrivers" : "InstallOfficialTool",
            RelatedCatalogId = platform.CatalogId,
            OfficialUrl = platform.OfficialSupportUrl,
            IconPath = "assets/icons/system/apps.svg",
            Severity = installedTool is null ? "Medio" : "Informativo",
            CanAutoFix = installedTool is null && !string.IsNullOrWhiteSpace(platform.CatalogId)
        };
    }

    /// <summary>
    /// Scans uninstall registry entries and returns true at the first DisplayName containing "AMD
    /// Chipset Software", with that entry's version or a placeholder when it has none. Returns
    /// false with an empty version when no view has a match.
    /// </summary>
    public bool IsAmdChipsetSoftwareInstalled(out string version)
    {
        version = "";
        // Views are tried in EnumerateRegistryViews order, machine-wide before per-user. An
        // exception skips the rest of that view, and the scan moves on to the next one.
        foreach (var (hive, view) in EnumerateRegistryViews())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                // A view without the Uninstall key is skipped rather than treated as an error.
                if (uninstall is null) continue;
                foreach (var subName in uninstall.GetSubKeyNames())
                {
                    using var subKey = uninstall.OpenSubKey(subName);
                    // Entries without a DisplayName become an empty string, which never matches,
                    // so they are skipped.
                    var displayName = subKey?.GetValue("DisplayName")?.ToString() ?? "";
                    if (!displayName.Contains("AMD Chipset Software", StringComparison.OrdinalIgnoreCase)) continue;
                    version = subKey?.GetValue("DisplayVersion")?.ToString() ?? "Versión no publicada";
                    return true;
                }
            }
            catch
            {
                // Optional registry view is not available.
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the AMD chipset check. The order of tests decides the outcome: not AMD, then
    /// installed, then no exact page, then portable, and finally the install recommendation.
    /// </summary>
    private async Task<PostFormatReadinessCheck> AnalyzeChipsetAsync(PcProfile profile)
    {
        // Re-detects AMD independently of DetectPlatform. This test accepts only "AMD" or "Ryzen"
        // in the CPU text.
        var platform = DetectAmdPlatform(profile);
        if (!platform.IsAmd)
        {
            return new PostFormatReadinessCheck
            {
                Id = "chipset",
                Title = "Controlador de plataforma",
                Status = "No comprobado",
                Summary = "Este equipo no usa una plataforma AMD identificada. PostFor no recomendará un paquete AMD.",
                Evidence = $"CPU: {profile.Cpu.Name}; placa: {profile.Motherboard.Model}.",
                Source = "Inventario de Windows",
                IconPath = "assets/icons/system/motherboard.svg"
            };
        }
        var installed = IsAmdChipsetSoftwareInstalled(out var version);
        // Queried before the installed test so the component count can appear in the "Correcto"
        // evidence as well.
        var amdComponents = await ReadAmdChipsetComponentsAsync();
        if (installed)
        {
            return new PostFormatReadinessCheck
            {
                Id = "chipset-amd",
                Title = $"AMD Chipset Driver ({platform.Chipset})",
                Status = "Correcto",
                Summary = "El paquete oficial de chipset AMD está instalado. No se recomienda reinstalarlo sin un motivo.",
                Evidence = $"AMD Chipset Software {version}; {amdComponents.Count} componentes AMD de plataforma detectados.",
                Source = "Registro de programas y controladores firmados de Windows",
                ActionLabel = "Ver detalle",
                ActionType = "Details",
                OfficialUrl = platform.OfficialPageUrl,
                IconPath = "assets/icons/brands/amd.svg"
            };
        }
        // An empty URL means DetectAmdPlatform found no chipset token, so no exact page exists to
        // install from.
        if (string.IsNullOrWhiteSpace(platform.OfficialPageUrl))
        {
            return new PostFormatReadinessCheck
            {
                Id = "chipset-amd",
                Title = "AMD Chipset Driver",
                Status = "No comprobado",
                Summary = "PostFor no identificó el chipset exacto, por lo que no instalará un paquete por suposición.",
                Evidence = platform.Evidence,
                Source = "Inventario de Windows",
                ActionLabel = "Ver detalle",
                IconPath = "assets/icons/brands/amd.svg"
            };
        }
        // Portable machines stop here even when an exact chipset page exists. They get details
        // only, with no install action.
        if (platform.IsPortable)
        {
            return new PostFormatReadinessCheck
            {
                Id = "chipset-amd",
                Title = $"AMD Chipset Driver ({platform.Chipset})",
                Status = "Requiere atención",
                Summary = "En equipos portátiles se debe priorizar el paquete exacto del fabricante del equipo. PostFor no mezclará paquetes automáticamente.",
                Evidence = platform.Evidence,
                Source = "Política segura para equipos OEM",
                ActionLabel = "Ver detalle",
                ActionType = "Details",
                OfficialUrl = platform.OfficialPageUrl,
                IconPath = "assets/icons/brands/amd.svg",
                Severity = "Medio"
            };
        }
        // CanAutoFix is always true here, and the action "InstallAmdChipset" relies on
        // OfficialPageUrl, which is non-empty at this point. Example: 0 AMD components gives
        // "Recomendado", severity "Alto" and a confirmed problem. Any component found gives
        // "Requiere atención" with severity "Medio".
        return new PostFormatReadinessCheck
        {
            Id = "chipset-amd",
            Title = $"AMD Chipset Driver ({platform.Chipset})",
            Status = amdComponents.Count == 0 ? "Recomendado" : "Requiere atención",
            Summary = amdComponents.Count == 0
                ? "No se confirmó el paquete oficial de chipset AMD. Es una instalación importante después de formatear."
                : "Windows tiene componentes AMD, pero no se confirmó el paquete completo de chipset. PostFor puede verificar e iniciar el instalador oficial.",
            Evidence = $"{platform.Evidence} Paquete AMD Chipset Software no encontrado; componentes AMD detectados: {amdComponents.Count}.",
            Source = "AMD oficial",
            ActionLabel = "Instalar desde AMD",
            ActionType = "InstallAmdChipset",
            OfficialUrl = platform.OfficialPageUrl,
            IconPath = "assets/icons/brands/amd.svg",
            Severity = (amdComponents.Count == 0) ? "Alto" : "Medio",
            IsConfirmedProblem = amdComponents.Count == 0,
            CanAutoFix = true
        };
    }

    /// <summary>
    /// Compares the slowest configured RAM speed with the slowest module speed. A gap of more than
    /// 200 MT/s is reported as a probable limitation. Otherwise the status comes from the channel
    /// probe's confidence or from the RAM running above its base speed.
    /// </summary>
    private static PostFormatReadinessCheck AnalyzeMemory(PcProfile profile, HealthHardwareProbeSnapshot hardware)
    {
        // Keeps only positive values and takes the minimum. DefaultIfEmpty(0) makes an empty or
        // all-unknown slot list give 0 instead of throwing, which triggers the profile fallback
        // below.
        var configuredSpeed = hardware.RamSlots
            .Select(slot => slot.ConfiguredClockSpeedMhz)
            .Where(value => value is > 0)
            .Select(value => value!.Value)
            .DefaultIfEmpty(0)
            .Min();
        var moduleSpeed = hardware.RamSlots
            .Select(slot => slot.SpeedMhz)
            .Where(value => value is > 0)
            .Select(value => value!.Value)
            .DefaultIfEmpty(0)
            .Min();
        // Falls back to the profile's single values only when no slot reported a speed. A null in
        // the profile leaves 0, which turns off both speed comparisons.
        if (configuredSpeed <= 0) configuredSpeed = profile.Ram.ConfiguredSpeedMhz ?? 0;
        if (moduleSpeed <= 0) moduleSpeed = profile.Ram.ReportedSpeedMhz ?? 0;

        // When the total slot count is unknown, the larger of the probe's used count and the
        // profile's module count is shown.
        var slots = hardware.RamSlotsTotal.HasValue
            ? $"{hardware.RamSlotsUsed} de {hardware.RamSlotsTotal} ranuras usadas"
            : $"{Math.Max(hardware.RamSlotsUsed, profile.Ram.ModuleCount)} módulos detectados";
        var speedEvidence = configuredSpeed > 0 && moduleSpeed > 0
            ? $"velocidad configurada {configuredSpeed} MT/s; velocidad del módulo reportada por Windows {moduleSpeed} MT/s"
            : "Windows no publicó ambas velocidades";

        // Example: configured 4800 and module 6000 gives 5000 < 6000, so a limitation is reported.
        // Configured 5900 and module 6000 gives 6100, which is not less, so the check falls
        // through.
        if (configuredSpeed > 0 && moduleSpeed > 0 && configuredSpeed + 200 < moduleSpeed)
        {
            return new PostFormatReadinessCheck
            {
                Id = "memory-profile",
                Title = "Velocidad y canales de la RAM",
                Status = "Limitación probable",
                Summary = "La memoria está configurada por debajo de la velocidad que sus módulos reportan. Puede existir un perfil de memoria desactivado o un límite de compatibilidad.",
                Evidence = $"{slots}; {speedEvidence}; canales: {hardware.RamChannelStatus}.",
                Source = "Win32_PhysicalMemory y SMBIOS",
                ActionLabel = "Ver comprobación segura",
                ActionType = "ShowMemoryGuidance",
                IconPath = "assets/icons/system/ram.svg",
                Severity = "Medio",
                IsConfirmedProblem = true
            };
        }

        // Example: configured 3600 and module 3200 counts as an active faster profile, which makes
        // the status "Correcto" even if channel confidence is not "Alta".
        var enhancedSpeedIsActive = configuredSpeed > 0 && moduleSpeed > 0 && configuredSpeed > moduleSpeed;
        return new PostFormatReadinessCheck
        {
            Id = "memory-profile",
            Title = "Velocidad y canales de la RAM",
            Status = hardware.RamChannelConfidence.Equals("Alta", StringComparison.OrdinalIgnoreCase) || enhancedSpeedIsActive ? "Correcto" : "No comprobado",
            Summary = enhancedSpeedIsActive ? "La RAM funciona por encima de su velocidad base reportada; un perfil de mayor rendimiento parece estar activo." : hardware.RamChannelExplanation,
            Evidence = $"{slots}; {speedEvidence}; {hardware.RamChannelEvidence}",
            Source = "Win32_PhysicalMemory y SMBIOS",
            ActionLabel = "Entender la RAM",
            ActionType = "ShowMemoryGuidance",
            IconPath = "assets/icons/system/ram.svg"
        };
    }

    /// <summary>
    /// NVIDIA-only resizable BAR check, based on the first GPU whose name or manufacturer mentions
    /// NVIDIA.
    /// </summary>
    private static PostFormatReadinessCheck AnalyzeResizableBar(PcProfile profile)
    {
        var gpu = profile.Gpus.FirstOrDefault(item => item.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                                                     || item.Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
        if (gpu is null)
        {
            return new PostFormatReadinessCheck
            {
                Id = "resizable-bar",
                Title = "Acceso ampliado a memoria gráfica",
                Status = "No comprobado",
                Summary = "No se detectó una GPU NVIDIA para esta comprobación específica.",
                Evidence = "No se aplicó una regla de otra marca.",
                Source = "Inventario de Windows",
                IconPath = "assets/icons/system/gpu.svg"
            };
        }

        // Example: "RTX 4070" matches as "40" followed by two digits. "GTX 1660" does not match.
        var compatibleFamily = Regex.IsMatch(gpu.Name, @"RTX\s*(30|40|50)\d{2}", RegexOptions.IgnoreCase);
        return new PostFormatReadinessCheck
        {
            Id = "resizable-bar",
            Title = "Resizable BAR",
            Status = compatibleFamily ? "No comprobado" : "No comprobado",
            Summary = compatibleFamily
                ? "La GPU pertenece a una familia compatible, pero Windows no publica de forma fiable si Resizable BAR está activo. PostFor no lo marcará como habilitado sin confirmación del controlador NVIDIA."
                : "La compatibilidad no se puede confirmar solo con el nombre de la GPU.",
            Evidence = $"GPU: {gpu.Name}; driver: {gpu.DriverVersion}.",
            Source = "Windows y guía oficial de NVIDIA",
            ActionLabel = "Ver en Drivers",
            ActionType = "OpenDrivers",
            OfficialUrl = "https://nvidia.custhelp.com/app/answers/detail/a_id/5165/~/nvidia-resizable-bar-firmware-update-tool",
            IconPath = "assets/icons/brands/nvidia.svg"
        };
    }

    /// <summary>
    /// Uses live display modes instead of the inventory. The inventory monitor count appears only
    /// as evidence when no modes are available.
    /// </summary>
    private static PostFormatReadinessCheck AnalyzeDisplays(PcProfile profile)
    {
        // Zero modes gives the "No comprobado" result, not a problem.
        var modes = DisplayModeProbeService.Read();
        if (modes.Count == 0)
        {
            return new PostFormatReadinessCheck
            {
                Id = "display-refresh",
                Title = "Frecuencia de las pantallas",
                Status = "No comprobado",
                Summary = "Windows no publicó los modos de pantalla en esta sesión.",
                Evidence = $"Monitores detectados por inventario: {profile.Monitors.Count}.",
                Source = "EnumDisplayDevices / EnumDisplaySettings",
                ActionLabel = "Abrir pantalla avanzada",
                ActionType = "OpenAdvancedDisplay",
                IconPath = "assets/icons/system/monitor.svg"
            };
        }

        // A display counts as constrained when it reports a current rate and the highest rate at
        // its current resolution is at least 10 Hz above it. Example: 60 Hz with 144 Hz available
        // is flagged, while 144 Hz with 150 Hz available is not.
        var constrained = modes.Where(mode => mode.CurrentRefreshRate > 0 && mode.MaxRefreshRateAtCurrentResolution >= mode.CurrentRefreshRate + 10).ToList();
        var evidence = string.Join("; ", modes.Select(mode => $"{mode.Name}: {mode.Width}x{mode.Height} a {mode.CurrentRefreshRate} Hz, máximo publicado {mode.MaxRefreshRateAtCurrentResolution} Hz"));
        return new PostFormatReadinessCheck
        {
            Id = "display-refresh",
            Title = "Frecuencia de las pantallas",
            Status = constrained.Count > 0 ? "Requiere atención" : "Correcto",
            Summary = constrained.Count > 0
                ? $"{constrained.Count} pantalla(s) usan menos Hz de los que Windows ofrece a la resolución actual."
                : "Las pantallas usan la frecuencia más alta que Windows publica para su resolución actual.",
            Evidence = evidence,
            Source = "EnumDisplayDevices / EnumDisplaySettings",
            ActionLabel = constrained.Count > 0 ? "Ajustar Hz en Windows" : "Ver pantalla avanzada",
            ActionType = "OpenAdvancedDisplay",
            IconPath = "assets/icons/system/monitor.svg",
            Severity = constrained.Count > 0 ? "Medio" : "Informativo",
            IsConfirmedProblem = constrained.Count > 0
        };
    }

    /// <summary>
    /// Vendor-neutral resizable BAR check. It always ends as "No comprobado" and only states
    /// whether the single dedicated GPU's name suggests a supporting family.
    /// </summary>
    private static PostFormatReadinessCheck AnalyzeResizableBarUniversal(PcProfile profile, SystemPlatformInfo platform)
    {
        // Dedicated GPUs are picked by name only; integrated adapters whose names lack these words
        // are excluded.
        var dedicated = profile.Gpus.Where(item => Regex.IsMatch(item.Name, @"\b(GeForce|RTX|GTX|Quadro|Radeon\s+(RX|PRO)|Intel\s+Arc|Arc\s+[AB]\d{3})\b", RegexOptions.IgnoreCase)).ToArray();
        // Zero or several dedicated GPUs both end here; the summary tells the two apart and lists
        // every GPU name as evidence.
        if (dedicated.Length != 1)
        {
            return new PostFormatReadinessCheck
            {
                Id = "resizable-bar",
                Title = "Acceso ampliado a memoria gráfica",
                Status = "No comprobado",
                Summary = dedicated.Length > 1
                    ? "Se detectaron varias GPU dedicadas. Revisa esta función para cada tarjeta desde su controlador oficial."
                    : "No se identificó una GPU dedicada para esta comprobación; no se aplicará una regla de otra marca.",
                Evidence = "GPU detectadas: " + string.Join("; ", profile.Gpus.Select(item => item.Name)) + ".",
                Source = "Inventario de Windows",
                IconPath = "assets/icons/system/gpu.svg"
            };
        }

        var gpu = dedicated[0];
        var vendor = ResolveGpuVendor(gpu);
        // Support is guessed from the name per vendor. Example: "GeForce RTX 3080" matches the
        // NVIDIA pattern, and any name with the word "Arc" counts for Intel.
        var supported = vendor switch
        {
            "NVIDIA" => Regex.IsMatch(gpu.Name, @"RTX\s*(30|40|50)\d{2}", RegexOptions.IgnoreCase),
            "AMD" => Regex.IsMatch(gpu.Name, @"(RX\s*(5000|6000|7000|9000)|Radeon\s+PRO)", RegexOptions.IgnoreCase),
            "Intel" => Regex.IsMatch(gpu.Name, @"\bArc\b", RegexOptions.IgnoreCase),
            _ => false
        };
        var feature = vendor == "AMD" ? "Smart Access Memory / Resizable BAR" : "Resizable BAR";
        var toolId = vendor switch { "NVIDIA" => "nvidia-app", "AMD" => "amd-software", "Intel" => "intel-dsa", _ => "" };
        var url = vendor switch
        {
            "NVIDIA" => "https://nvidia.custhelp.com/app/answers/detail/a_id/5165/~/nvidia-resizable-bar-firmware-update-tool",
            "AMD" => "https://www.amd.com/en/technologies/smart-access-memory.html",
            "Intel" => "https://www.intel.com/content/www/us/en/support/articles/000090831/graphics.html",
            _ => "https://support.microsoft.com/windows/update-windows"
        };
        // Status is fixed; only the summary changes with the name match. The platform vendor and
        // chipset from DetectPlatform are included as evidence.
        return new PostFormatReadinessCheck
        {
            Id = "resizable-bar",
            Title = feature,
            Status = "No comprobado",
            Summary = supported
                ? $"La GPU pertenece a una familia que puede usar {feature}, pero PostFor no la marcara como activa sin confirmacion del controlador y de la plataforma."
                : "La compatibilidad no se puede confirmar solo con el nombre de la GPU. No se recomienda cambiar BIOS por esta comprobacion.",
            Evidence = $"GPU: {gpu.Name}; driver: {gpu.DriverVersion}; plataforma: {platform.CpuVendor} {platform.Chipset}.",
            Source = $"Windows y soporte oficial de {vendor}",
            ActionLabel = "Ver en Drivers",
            ActionType = "OpenDrivers",
            RelatedCatalogId = toolId,
            OfficialUrl = url,
            IconPath = vendor switch { "NVIDIA" => "assets/icons/brands/nvidia.svg", "AMD" => "assets/icons/brands/amd.svg", "Intel" => "assets/icons/brands/intel.svg", _ => "assets/icons/system/gpu.svg" }
        };
    }

    /// <summary>
    /// Returns the unique names of signed AMD-provider drivers for platform devices, read through
    /// PowerShell. Any failure, including a timeout, a parse error or empty output, gives an empty
    /// list.
    /// </summary>
    private static async Task<List<string>> ReadAmdChipsetComponentsAsync()
    {
        try
        {
            // UTF-8 output encoding keeps accented device names intact for the JSON parse. The
            // name filter narrows the AMD-provider drivers to platform devices such as PSP, SMBus,
            // GPIO, I2C and PCI.
            const string script = """
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
Get-CimInstance Win32_PnPSignedDriver |
  Where-Object { $_.DriverProviderName -match 'Advanced Micro Devices|AMD' -and $_.DeviceName -match 'PSP|SMBus|GPIO|I2C|PCI|Processor Power|Chipset' } |
  Select-Object -ExpandProperty DeviceName -Unique |
  ConvertTo-Json -Compress
""";
            // ExtractJson removes any text printed around the JSON; empty output, meaning no
            // match, becomes an empty list.
            var raw = ExtractJson(await ProcessService.RunPowerShellAsync(script, false, 18));
            if (string.IsNullOrWhiteSpace(raw)) return [];
            using var document = JsonDocument.Parse(raw);
            // ConvertTo-Json emits a bare JSON string instead of an array when only one device
            // name remains, so both shapes are accepted; any other shape gives an empty list.
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
                : document.RootElement.ValueKind == JsonValueKind.String ? [document.RootElement.GetString() ?? ""] : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Same approach as the AMD reader, filtered for Intel-provider platform drivers.
    /// AnalyzeIntelPlatformAsync compares the count of these names with its threshold of three.
    /// </summary>
    private static async Task<List<string>> ReadIntelPlatformComponentsAsync()
    {
        try
        {
            // The Intel name filter also includes Serial IO, Management Engine and Dynamic Tuning
            // devices.
            const string script = """
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
Get-CimInstance Win32_PnPSignedDriver |
  Where-Object { $_.DriverProviderName -match 'Intel' -and $_.DeviceName -match 'Chipset|SMBus|Serial IO|Management Engine|MEI|GPIO|I2C|Dynamic Tuning|PCI' } |
  Select-Object -ExpandProperty DeviceName -Unique |
  ConvertTo-Json -Compress
""";
            var raw = ExtractJson(await ProcessService.RunPowerShellAsync(script, false, 18));
            if (string.IsNullOrWhiteSpace(raw)) return [];
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToList()
                : document.RootElement.ValueKind == JsonValueKind.String ? [document.RootElement.GetString() ?? ""] : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Accepts only an exact AMD chipset page. It downloads the page HTML and returns the first
    /// installer link found on the drivers host, and throws InvalidOperationException when the page
    /// or the link fails these tests.
    /// </summary>
    public async Task<AmdInstallerResolution> ResolveAmdChipsetInstallerAsync(string officialPageUrl)
    {
        // Rejects a chipset index page or a non-AMD host before any network request is made.
        if (!IsExactAmdChipsetPage(officialPageUrl))
        {
            throw new InvalidOperationException("La página no identifica un chipset AMD exacto.");
        }
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PostFor/0.1 Windows");
        var html = await client.GetStringAsync(officialPageUrl);
        // Duplicates are removed case-insensitively and the first link in page order is used. No
        // match gives an empty string, which fails the test below.
        var installerUrl = AmdChipsetPackageRegex.Matches(html).Select(match => match.Value).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "";
        // Parsing the link again checks the host exactly, not just as a prefix in the regex text.
        if (!Uri.TryCreate(installerUrl, UriKind.Absolute, out var uri) || !uri.Host.Equals("drivers.amd.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("AMD no publicó un enlace directo verificable en la página del chipset.");
        }
        return new AmdInstallerResolution(officialPageUrl, installerUrl);
    }

    /// <summary>
    /// Downloads the resolved installer, then checks it step by step: the final host after
    /// redirects, the .exe path, the declared and actual sizes, and an Authenticode signature with
    /// status Valid whose signer subject names the company. Returns the local path only if every
    /// check passes.
    /// </summary>
    public async Task<string> DownloadAndVerifyAmdChipsetInstallerAsync(AmdInstallerResolution resolution, string? destinationDirectory = null)
    {
        // Default folder is PostFor\downloads\Drivers under the local application data folder; a
        // given directory is made absolute first.
        var directory = string.IsNullOrWhiteSpace(destinationDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor", "downloads", "Drivers")
            : Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(directory);
        // The file name is the last segment of the installer URL's path. File.Create later
        // replaces any file with the same name in that folder.
        var fileName = Path.GetFileName(new Uri(resolution.InstallerUrl).LocalPath);
        var destination = Path.Combine(directory, fileName);
        // A ten-minute timeout covers the whole download. The referrer is set to the chipset page
        // the link came from.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("PostFor/0.1 Windows");
        client.DefaultRequestHeaders.Referrer = new Uri(resolution.OfficialPageUrl);
        // ResponseHeadersRead lets the status, final URL and declared size be checked before the
        // body is streamed to disk.
        using var response = await client.GetAsync(resolution.InstallerUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // After automatic redirects, RequestMessage.RequestUri holds the URL that was actually
        // served, so this check covers where the download ended up rather than the link that was
        // requested.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !finalUri.Host.Equals("drivers.amd.com", StringComparison.OrdinalIgnoreCase) || !finalUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("AMD redirigió la descarga fuera de su dominio oficial o a un archivo no ejecutable.");
        }
        var declaredLength = response.Content.Headers.ContentLength;
        // Bounds are 1048576 bytes (1 MiB) and 524288000 bytes (500 MiB). A missing Content-Length
        // is null, matches neither pattern and passes, so the size check after the download still
        // applies.
        if (declaredLength is < 1048576 or > 524288000)
        {
            throw new InvalidOperationException("El tamaño publicado para el instalador de AMD no es razonable. La descarga fue bloqueada.");
        }
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(destination))
        {
            await input.CopyToAsync(output);
        }
        // The same bounds are applied to the bytes written. A file outside them is deleted,
        // ignoring any delete error, before the exception is thrown.
        var downloadedLength = new FileInfo(destination).Length;
        if (downloadedLength is < 1048576 or > 524288000)
        {
            try { File.Delete(destination); } catch { }
            throw new InvalidOperationException("El archivo descargado no tiene un tamaño válido para el instalador de AMD.");
        }
        // Doubles each straight or typographic single quote, because PowerShell reads a doubled
        // quote inside a single-quoted literal as one quote, so the path stays a single argument.
        var escaped = Regex.Replace(destination, "['\u2018\u2019\u201A\u201B]", "$0$0");
        // The script returns the signature status, signer subject and thumbprint as one compact
        // JSON object; only status and subject are checked below.
        using var signature = JsonDocument.Parse(ExtractJson(await ProcessService.RunPowerShellAsync($"[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n$signature = Get-AuthenticodeSignature -LiteralPath '{escaped}'\n[pscustomobject]@{{ Status = $signature.Status.ToString(); Subject = $signature.SignerCertificate.Subject; Thumbprint = $signature.SignerCertificate.Thumbprint }} | ConvertTo-Json -Compress", false, 30)));
        var status = signature.RootElement.GetProperty("Status").GetString() ?? "";
        var subject = signature.RootElement.GetProperty("Subject").GetString() ?? "";
        // Both conditions are required: a Valid status and a subject containing the company's
        // legal name. Failing either deletes the file and reports both values in the exception.
        if (!status.Equals("Valid", StringComparison.OrdinalIgnoreCase) || !subject.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(destination); } catch { }
            throw new InvalidOperationException($"La firma del archivo no es válida para AMD. Estado: {status}; firmante: {subject}.");
        }
        return destination;
    }

    /// <summary>
    /// Example: a path like "/…/chipsets/am4/b550.html" on amd.com or any subdomain passes. A path
    /// ending in "/chipsets/", a null or relative URL, or another host fails.
    /// </summary>
    public static bool IsExactAmdChipsetPage(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (uri.Host.Equals("amd.com", StringComparison.OrdinalIgnoreCase)
                   || uri.Host.EndsWith(".amd.com", StringComparison.OrdinalIgnoreCase))
               && uri.AbsolutePath.Contains("/chipsets/", StringComparison.OrdinalIgnoreCase)
               && !uri.AbsolutePath.EndsWith("/chipsets/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fixed order: machine-wide 64-bit, machine-wide 32-bit, then per-user 64-bit and 32-bit.
    /// IsAmdChipsetSoftwareInstalled returns from the first view that has a match.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, RegistryView View)> EnumerateRegistryViews()
    {
        yield return (RegistryHive.LocalMachine, RegistryView.Registry64);
        yield return (RegistryHive.LocalMachine, RegistryView.Registry32);
        yield return (RegistryHive.CurrentUser, RegistryView.Registry64);
        yield return (RegistryHive.CurrentUser, RegistryView.Registry32);
    }

    /// <summary>
    /// Cuts PowerShell output down to its JSON value: it starts at the earliest '[', '{' or '"' and
    /// ends at the last matching closing character. Example: 'WARNING: x' followed by
    /// '{"Status":"Valid"}' yields just the object. With no start character it returns an empty
    /// string.
    /// </summary>
    private static string ExtractJson(string value)
    {
        var text = value.Trim();
        var startCandidates = new[] { text.IndexOf('['), text.IndexOf('{'), text.IndexOf('"') }.Where(index => index >= 0).ToList();
        if (startCandidates.Count == 0) return "";
        var start = startCandidates.Min();
        // The end is searched from the back of the whole text, so trailing noise after the JSON is
        // dropped.
        var end = text[start] == '{' ? text.LastIndexOf('}') : text[start] == '[' ? text.LastIndexOf(']') : text.LastIndexOf('"');
        return end < start ? "" : text[start..(end + 1)];
    }

    /// <summary>
    /// Case-insensitive substring test; true if any term occurs. With no terms it returns false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Treats empty text, the Spanish placeholders for unavailable, undetected, unconfirmed or
    /// unknown, and a lone "-" as no value.
    /// </summary>
    private static bool IsKnownValue(string value) => !string.IsNullOrWhiteSpace(value) && !ContainsAny(value, "No disponible", "No detectado", "No confirmado", "Desconocido") && value != "-";

    /// <summary>
    /// Checks manufacturer and name together, in order NVIDIA, AMD, Intel, Qualcomm, so the first
    /// matching list decides.
    /// </summary>
    private static string ResolveGpuVendor(GpuInfo gpu)
    {
        var text = gpu.Manufacturer + " " + gpu.Name;
        if (ContainsAny(text, "NVIDIA", "GeForce", "Quadro")) return "NVIDIA";
        if (ContainsAny(text, "AMD", "Radeon", "ATI")) return "AMD";
        if (ContainsAny(text, "Intel", "Arc", "Iris", "UHD Graphics", "HD Graphics")) return "Intel";
        if (ContainsAny(text, "Qualcomm", "Adreno")) return "Qualcomm";
        return "No confirmado";
    }

    /// <summary>
    /// Decides whether a driver entry belongs to one vendor's GPU group. Audio, OpenCL, USB and
    /// chipset entries are excluded first. A name overlap with any GPU in either direction is
    /// accepted, and the vendor's keywords are tried last.
    /// </summary>
    private static bool IsGraphicsDriverCandidate(DriverInfo driver, string vendor, IReadOnlyCollection<GpuInfo> gpus)
    {
        var device = driver.DeviceName;
        if (ContainsAny(device, "High Definition Audio", "Audio", "OpenCL", "USB", "Chipset")) return false;
        // GPU names that are placeholders are skipped here, since such text could match unrelated
        // drivers.
        if (gpus.Any(gpu => IsKnownValue(gpu.Name) && (device.Contains(gpu.Name, StringComparison.OrdinalIgnoreCase) || gpu.Name.Contains(device, StringComparison.OrdinalIgnoreCase)))) return true;
        return vendor switch
        {
            "NVIDIA" => ContainsAny(device, "GeForce", "Quadro", "NVIDIA RTX", "NVIDIA Graphics"),
            "AMD" => ContainsAny(device, "Radeon", "AMD Graphics"),
            "Intel" => ContainsAny(device, "Intel Arc", "Iris", "UHD Graphics", "HD Graphics"),
            _ => false
        };
    }

    /// <summary>
    /// Returns the first installed app whose name contains any term, or null.
    /// </summary>
    private static InstalledProgramInfo? FindInstalledProgram(PcProfile profile, params string[] terms)
    {
        return profile.InstalledApps.FirstOrDefault(app => terms.Any(term => app.Name.Contains(term, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Maps the system maker string to a short vendor label. Unknown values and unmatched makers
    /// give an empty string, which DetectPlatform reads as not a brand-name machine unless it is
    /// portable.
    /// </summary>
    private static string ResolveOemVendor(string manufacturer)
    {
        if (!IsKnownValue(manufacturer)) return "";
        if (ContainsAny(manufacturer, "Dell", "Alienware")) return "Dell";
        if (ContainsAny(manufacturer, "HP", "Hewlett-Packard")) return "HP";
        if (ContainsAny(manufacturer, "Lenovo")) return "Lenovo";
        if (ContainsAny(manufacturer, "Acer")) return "Acer";
        if (ContainsAny(manufacturer, "ASUSTeK", "ASUS")) return "ASUS";
        if (ContainsAny(manufacturer, "Micro-Star", "MSI")) return "MSI";
        if (ContainsAny(manufacturer, "GIGABYTE")) return "Gigabyte";
        if (ContainsAny(manufacturer, "Microsoft")) return "Microsoft";
        if (ContainsAny(manufacturer, "Samsung")) return "Samsung";
        return "";
    }

    /// <summary>
    /// Support URL per vendor label. Unknown labels give an empty string, which makes
    /// DetectPlatform keep the platform default link.
    /// </summary>
    private static string ResolveOemSupport(string vendor) => vendor switch
    {
        "Dell" => "https://www.dell.com/support/home/",
        "HP" => "https://support.hp.com/",
        "Lenovo" => "https://pcsupport.lenovo.com/",
        "Acer" => "https://www.acer.com/support/",
        "ASUS" => "https://www.asus.com/support/",
        "MSI" => "https://www.msi.com/support",
        "Gigabyte" => "https://www.gigabyte.com/Support",
        "Microsoft" => "https://support.microsoft.com/surface",
        "Samsung" => "https://www.samsung.com/support/",
        _ => ""
    };

    /// <summary>
    /// Catalog ids exist for seven vendors only; Microsoft, Samsung and unknown labels get an empty
    /// id, which turns off the install actions.
    /// </summary>
    private static string ResolveOemCatalogId(string vendor) => vendor switch
    {
        "Dell" => "dell-supportassist",
        "HP" => "hp-support-assistant",
        "Lenovo" => "lenovo-vantage",
        "Acer" => "acer-care-center",
        "ASUS" => "asus-support",
        "MSI" => "msi-support",
        "Gigabyte" => "gigabyte-support",
        _ => ""
    };

    /// <summary>
    /// Maps an Intel chipset token to its socket. An empty or unlisted chipset, such as C621 or the
    /// Q-series tokens, gives an empty socket.
    /// </summary>
    private static string ResolveIntelSocket(string chipset)
    {
        if (ContainsAny(chipset, "W880", "Z890", "B860", "H810", "Q870")) return "LGA1851";
        if (ContainsAny(chipset, "Z790", "B760", "H770", "H710", "Z690", "B660", "H670", "H610")) return "LGA1700";
        if (ContainsAny(chipset, "Z590", "B560", "H570", "H510", "Z490", "B460", "H470", "H410")) return "LGA1200";
        if (ContainsAny(chipset, "Z390", "B365", "B360", "H370", "H310", "Z370")) return "LGA1151";
        if (chipset.Equals("X299", StringComparison.OrdinalIgnoreCase)) return "LGA2066";
        if (chipset.Equals("W790", StringComparison.OrdinalIgnoreCase)) return "LGA4677";
        return "";
    }
}
