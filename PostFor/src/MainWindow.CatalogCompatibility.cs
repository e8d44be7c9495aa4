/*
 * Backs the main window's health, benchmark, history and app-catalog screens. The health report is
 * exported as JSON: the full object when the advanced-report feature is enabled, otherwise a
 * trimmed anonymous summary. The detected PC profile is turned into hardware flags and vendor
 * names. Each catalog app is checked against _currentProfile and _peripheralDetails, which sets
 * its compatibility fields. ShouldShowCatalogItem reads those fields, so ApplyCompatibility has to
 * run on an item before the item is filtered. Throughout, an item counts as installed when its
 * Status starts with "Instalad", compared case-insensitively.
 */
using System.Text.Json;
using System.Windows;
using PostFor.Models;
using PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the current health report to a timestamped JSON file under ReportsRoot and logs it to
    /// both the log and the history.
    /// </summary>
    private void ExportHealthReport_Click(object sender, RoutedEventArgs e)
    {
        // No report exists until the health view has been refreshed, so the user is asked to
        // refresh instead of getting an empty file.
        if (_currentHealthReport is null)
        {
            PostForDialog.Show("Actualiza Salud antes de exportar el reporte.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // CreateDirectory does nothing when the folder already exists, and it stops WriteAllText
        // from failing on a missing reports folder.
        Directory.CreateDirectory(_downloadWorkspaceService.ReportsRoot);
        var advancedReport = _featureGateService.IsEnabled(PostForFeature.AdvancedReport);
        var reportMode = advancedReport ? "avanzado" : "basico";
        // The timestamp goes down to seconds, so two exports of the same mode in the same second
        // get the same path, and WriteAllText replaces the first file.
        var path = Path.Combine(_downloadWorkspaceService.ReportsRoot, $"postfor-salud-{reportMode}-{DateTime.Now:yyyy-MM-dd-HHmmss}.json");
        // The cast to object gives both branches of the conditional a common type. The basic
        // payload keeps the summary fields, a reduced shape of each category, at most five
        // recommendations (fewer if fewer exist) and the name, value and detail of each system
        // metric.
        var reportPayload = advancedReport ? (object)_currentHealthReport : new
        {
            PlanMode = "Básico",
            _currentHealthReport.LastUpdated,
            _currentHealthReport.OverallScore,
            _currentHealthReport.OverallStatus,
            _currentHealthReport.OverallSummary,
            _currentHealthReport.IsPartial,
            _currentHealthReport.Confidence,
            _currentHealthReport.VerifiedMetricCount,
            _currentHealthReport.UnavailableMetricCount,
            Categories = _currentHealthReport.Categories.Select(category => new
            {
                category.Name,
                category.Score,
                category.Status,
                category.Summary,
                category.VerifiedMetrics,
                category.UnavailableMetrics,
                category.Confidence
            }),
            TopRecommendations = _currentHealthReport.Recommendations.Take(5).Select(recommendation => new
            {
                recommendation.Title,
                recommendation.Category,
                recommendation.Severity,
                recommendation.SimpleDescription,
                recommendation.Benefit,
                recommendation.Evidence,
                recommendation.Confidence
            }),
            SystemSummary = _currentHealthReport.SystemSummary.Select(metric => new
            {
                metric.Name,
                metric.Value,
                metric.Detail
            })
        };
        // Default options apart from indentation, so the anonymous property names such as PlanMode
        // appear in the file exactly as written.
        var json = System.Text.Json.JsonSerializer.Serialize(reportPayload, new JsonSerializerOptions { WriteIndented = true });
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
        WriteLog("[Health] Reporte " + reportMode + " exportado: " + path);
        WriteHistory("Salud", "Exportar reporte " + reportMode, "Completado", path);
        // The closing message follows the same feature-gate result that chose the payload, so the
        // text matches what was written.
        var exportMessage = advancedReport
            ? "Incluye el diagnóstico técnico completo."
            : "Incluye un resumen claro del estado del equipo.";
        PostForDialog.Show("Reporte de salud exportado:\n" + path + "\n\n" + exportMessage, AppName, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Async void event handler that runs only after the user answers Yes; closing the dialog or
    /// answering No cancels it.
    /// </summary>
    private async void RunQuickBenchmark_Click(object sender, RoutedEventArgs e)
    {
        if (PostForDialog.Show(
            "PostFor ejecutará una prueba breve del procesador. Puede consumir recursos por menos de un segundo. ¿Continuar?",
            "Prueba rápida de rendimiento",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }

        // RunUiAction gets the status text and the work to run. The result goes in at index 0, so
        // the newest benchmark is listed first.
        await RunUiAction("Ejecutando benchmark básico...", async () =>
        {
            var cpuTest = await _benchmarkService.RunCpuQuickTestAsync();
            _benchmarkResults.Insert(0, cpuTest);
            // The history detail joins the score and the test detail with a period.
            WriteHistory("Benchmark", cpuTest.Test, "Completado", cpuTest.Score + ". " + cpuTest.Detail);
        });
    }
    private void RefreshHistory_Click(object sender, RoutedEventArgs e)
    {
        RefreshHistory();
    }
    /// <summary>
    /// Clears the list first so that repeated refreshes don't add duplicates, then loads at most
    /// 300 of the latest entries. With no history service the list stays empty.
    /// </summary>
    private void RefreshHistory()
    {
        _historyItems.Clear();
        foreach (var item in _historyService?.ReadLatest(300) ?? new List<HistoryViewItem>())
        {
            _historyItems.Add(item);
        }
    }
    private void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        // A null or blank path, including when _historyService is null, shows no dialog at all.
        var path = _historyService?.ExportToJson();
        if (!string.IsNullOrWhiteSpace(path))
        {
            PostForDialog.Show("Historial exportado:\n" + path, AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Builds the HardwareProfile used elsewhere from the detailed PcProfile. It picks one monitor:
    /// the one with the most refresh-rate headroom at its current resolution. For example, monitors
    /// at 60/144 and 120/165 have gaps of 84 and 45, so the first is chosen. Monitors reporting 0
    /// Hz or no headroom are skipped. If none qualify, both Hz values are 0.
    /// </summary>
    private HardwareProfile ToHardwareProfile(PcProfile profile)
    {
        var monitor = profile.Monitors
            .Where(m => m.RefreshRate > 0 && m.MaxRefreshRateAtCurrentResolution > m.RefreshRate)
            .OrderByDescending(m => m.MaxRefreshRateAtCurrentResolution - m.RefreshRate)
            .FirstOrDefault();

        var hardware = new HardwareProfile
        {
            HasAmdGpu = profile.Gpus.Any(g => g.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || g.Manufacturer.Contains("AMD", StringComparison.OrdinalIgnoreCase)),
            HasNvidiaGpu = profile.Gpus.Any(g => g.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || g.Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)),
            RamConfiguredSpeed = profile.Ram.ConfiguredSpeedMhz ?? 0,
            RamExpectedSpeed = Math.Max(profile.Ram.ConfiguredSpeedMhz ?? 0, profile.Ram.ReportedSpeedMhz ?? 0),
            MonitorCurrentHz = monitor?.RefreshRate ?? 0,
            MonitorMaxHz = monitor?.MaxRefreshRateAtCurrentResolution ?? 0
        };

        // The name and the manufacturer go in separately, so either string can produce a vendor.
        // The CPU, motherboard, every GPU and every peripheral, network, audio and Bluetooth
        // device all contribute.
        AddVendor(hardware, profile.Cpu.Manufacturer);
        AddVendor(hardware, profile.Cpu.Name);
        AddVendor(hardware, profile.Motherboard.Manufacturer);
        foreach (var gpu in profile.Gpus)
        {
            AddVendor(hardware, gpu.Manufacturer);
            AddVendor(hardware, gpu.Name);
        }
        foreach (var device in profile.Peripherals.Concat(profile.Network).Concat(profile.Audio).Concat(profile.Bluetooth))
        {
            AddVendor(hardware, device.Manufacturer);
            AddVendor(hardware, device.Name);
        }

        return hardware;
    }
    /// <summary>
    /// Adds whatever GuessVendor finds in the text, skipping its "No disponible" result (compared
    /// case-insensitively).
    /// </summary>
    private static void AddVendor(HardwareProfile profile, string value)
    {
        var vendor = GuessVendor(value);
        if (!vendor.Equals("No disponible", StringComparison.OrdinalIgnoreCase))
        {
            profile.Vendors.Add(vendor);
        }
    }
    /// <summary>
    /// Recomputes the catalog counters and install-button states from _apps and _components, so
    /// call it after any selection, status or compatibility change.
    /// </summary>
    private void UpdateCatalogCounters()
    {
        // Only these three controls are checked; it returns early while they are still null,
        // before the window's named elements exist.
        if (AppsCountText is null || SelectedComponentsText is null || InstallSelectedComponentsButton is null)
        {
            return;
        }

        // Selection only counts for installable items, so a selected item that can't be installed
        // never enables an install button.
        var selectedApps = _apps.Count(a => a.Selected && a.CanInstall);
        var selectedComponents = _components.Count(a => a.Selected && a.CanInstall);
        var installedApps = _apps.Count(a => a.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase));
        var availableApps = _apps.Count(a => a.CanInstall);

        AppsCountText.Text = installedApps.ToString();
        AppsSummaryText.Text = $"{installedApps} instaladas | {availableApps} disponibles | {selectedApps} seleccionadas";
        SelectedAppsText.Text = $"Seleccionadas: {selectedApps}";
        SelectedComponentsText.Text = $"{selectedComponents} seleccionados";
        InstallSelectedAppsButton.IsEnabled = selectedApps > 0;
        InstallSelectedComponentsButton.IsEnabled = selectedComponents > 0;
        InstallRecommendedComponentsButton.IsEnabled = _components.Any(c => c.RecommendedByProfile && c.CanInstall);
        AvailableAppsText.Text = availableApps.ToString();
        InstalledAppsText.Text = installedApps.ToString();
        // Blank categories are ignored and the rest are de-duplicated case-insensitively. The
        // number displayed is at least 6: four categories show 6, nine show 9.
        var appCategoryCount = _apps.Select(a => a.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        AppCategoriesText.Text = Math.Max(6, appCategoryCount).ToString();
        // "Needed" means enabled, status "Necesario" and installable. The recommended count below
        // leaves out "Necesario" items so the two counts don't overlap, while the optional count
        // can overlap with either.
        NeededComponentsText.Text = _components.Count(c => c.Enabled && c.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase) && c.CanInstall).ToString();
        InstalledComponentsText.Text = _components.Count(c => c.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase)).ToString();
        RecommendedComponentsText.Text = _components.Count(c => c.Enabled && c.RecommendedByProfile && c.CanInstall && !c.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)).ToString();
        OptionalComponentsText.Text = _components.Count(c => c.Enabled && c.Optional && c.CanInstall).ToString();
    }
    /// <summary>
    /// Sets ShowWhenCompatibleOnly, CompatibilityStatus, CompatibilityReason and, for manufacturer
    /// tools, Recommended and Type for one app. Each local helper does case-insensitive substring
    /// matching against _currentProfile or _peripheralDetails.
    /// </summary>
    private void ApplyCompatibility(AppCatalogItem app)
    {
        // True when the text appears in the CPU name, the CPU manufacturer, or the name or
        // manufacturer of any GPU.
        bool HasCpuOrGpu(string value) =>
            _currentProfile.Cpu.Name.Contains(value, StringComparison.OrdinalIgnoreCase) ||
            _currentProfile.Cpu.Manufacturer.Contains(value, StringComparison.OrdinalIgnoreCase) ||
            _currentProfile.Gpus.Any(g => g.Name.Contains(value, StringComparison.OrdinalIgnoreCase) || g.Manufacturer.Contains(value, StringComparison.OrdinalIgnoreCase));
        bool HasGpu(string value) => _currentProfile.Gpus.Any(g => g.Name.Contains(value, StringComparison.OrdinalIgnoreCase) || g.Manufacturer.Contains(value, StringComparison.OrdinalIgnoreCase));
        bool HasComputerOrBoardVendor(string value) => _currentProfile.ComputerSystem.Manufacturer.Contains(value, StringComparison.OrdinalIgnoreCase) || _currentProfile.Motherboard.Manufacturer.Contains(value, StringComparison.OrdinalIgnoreCase);
        // Covers Intel Wi-Fi and Bluetooth devices, so Intel's tool can match on a machine without
        // an Intel CPU or GPU.
        bool HasIntelDevice() => _currentProfile.Network.Concat(_currentProfile.Bluetooth).Any(device =>
            device.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
            device.Manufacturer.Contains("Intel", StringComparison.OrdinalIgnoreCase));
        // Reads _peripheralDetails rather than the profile's Peripherals list.
        bool HasPeripheralVendor(string vendor) => _peripheralDetails.Any(i =>
            i.Name.Contains(vendor, StringComparison.OrdinalIgnoreCase) ||
            i.Manufacturer.Contains(vendor, StringComparison.OrdinalIgnoreCase));
        // Any vendor string found in the model, media type or interface type of any drive is a
        // match.
        bool HasStorageVendor(string[] vendors) => _currentProfile.Storage.Any(storage =>
            vendors.Any(vendor =>
                storage.Model.Contains(vendor, StringComparison.OrdinalIgnoreCase) ||
                storage.MediaType.Contains(vendor, StringComparison.OrdinalIgnoreCase) ||
                storage.InterfaceType.Contains(vendor, StringComparison.OrdinalIgnoreCase)));

        // Lower-casing the id lets catalog ids in any casing reach the branches below.
        var appId = app.Id.ToLowerInvariant();
        var isInstalled = app.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase);
        // Each id listed here has its own branch below. These vendor-specific apps are hidden by
        // ShouldShowCatalogItem unless they come out compatible or are installed.
        app.ShowWhenCompatibleOnly = appId is "intel-dsa" or "nvidia-app" or "amd-software"
            or "corsair-icue" or "wd-dashboard" or "asus-support" or "logitech-ghub" or "razer-synapse" or "hyperx-ngenuity"
            or "steelseries-gg" or "asrock-support" or "lenovo-vantage" or "samsung-magician" or "gigabyte-support"
            or "acer-care-center" or "crucial-storage-executive" or "kingston-ssd-manager" or "hp-support-assistant" or "msi-support"
            or "dell-supportassist";
        // Default for any id without a branch below: general or manual apps stay compatible.
        app.CompatibilityStatus = "Compatible";
        app.CompatibilityReason = "Aplicación general u opcional manual.";
        // The CPU and GPU vendor branches report "No compatible con este PC" on failure, while the
        // peripheral, storage and system-vendor branches report "No detectado". The installed-app
        // rewrite at the end acts only on the first wording.
        if (appId == "intel-dsa")
        {
            var compatible = HasCpuOrGpu("Intel") || HasIntelDevice();
            app.CompatibilityStatus = compatible ? "Compatible" : "No compatible con este PC";
            app.CompatibilityReason = compatible ? "Se detectó hardware Intel." : "No se detectó CPU, GPU, Wi-Fi, Bluetooth o chipset Intel.";
        }
        else if (appId == "nvidia-app")
        {
            var compatible = HasGpu("NVIDIA") || HasGpu("GeForce");
            app.CompatibilityStatus = compatible ? "Compatible" : "No compatible con este PC";
            app.CompatibilityReason = compatible ? "Se detectó GPU NVIDIA." : "No se detectó GPU NVIDIA.";
        }
        else if (appId == "amd-software")
        {
            // Only a GPU whose name contains "Radeon" counts, so an AMD CPU with another GPU is
            // reported as incompatible.
            var compatible = HasGpu("Radeon");
            app.CompatibilityStatus = compatible ? "Compatible" : "No compatible con este PC";
            app.CompatibilityReason = compatible ? "Se detectó GPU AMD Radeon." : "No se detectó GPU AMD Radeon. CPU AMD no implica AMD Software gráfico.";
        }
        else if (appId == "logitech-ghub")
        {
            // Besides the vendor name, the G935 and G933 model names also count as a Logitech
            // peripheral.
            var compatible = HasPeripheralVendor("Logitech") || HasPeripheralVendor("G935") || HasPeripheralVendor("G933");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó periférico Logitech." : "No se detectó periférico Logitech.";
        }
        else if (appId == "razer-synapse")
        {
            var compatible = HasPeripheralVendor("Razer");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó periférico Razer." : "No se detectó periférico Razer.";
        }
        else if (appId == "hyperx-ngenuity")
        {
            var compatible = HasPeripheralVendor("HyperX");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó periférico HyperX." : "No se detectó periférico HyperX.";
        }
        else if (appId == "corsair-icue")
        {
            var compatible = HasPeripheralVendor("Corsair");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó periférico Corsair." : "No se detectó periférico Corsair.";
        }
        else if (appId == "steelseries-gg")
        {
            var compatible = HasPeripheralVendor("SteelSeries");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó periférico SteelSeries." : "No se detectó periférico SteelSeries.";
        }
        else if (appId == "samsung-magician")
        {
            var compatible = HasStorageVendor(new[] { "Samsung" });
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó almacenamiento Samsung." : "No se detectó SSD Samsung.";
        }
        else if (appId == "wd-dashboard")
        {
            // "WD " with its trailing space matches WD only when a space follows it in the drive
            // text.
            var compatible = HasStorageVendor(new[] { "Western Digital", "WDC", "WD ", "SanDisk" });
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó almacenamiento Western Digital o SanDisk." : "No se detectó SSD Western Digital/SanDisk.";
        }
        else if (appId == "crucial-storage-executive")
        {
            var compatible = HasStorageVendor(new[] { "Crucial", "Micron" });
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó almacenamiento Crucial/Micron." : "No se detectó SSD Crucial/Micron.";
        }
        else if (appId == "kingston-ssd-manager")
        {
            var compatible = HasStorageVendor(new[] { "Kingston" });
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó almacenamiento Kingston." : "No se detectó SSD Kingston.";
        }
        else if (appId == "asrock-support")
        {
            var compatible = HasComputerOrBoardVendor("ASRock");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó placa madre ASRock." : "No se detectó placa madre ASRock.";
        }
        else if (appId == "asus-support")
        {
            var compatible = HasComputerOrBoardVendor("ASUS") || HasComputerOrBoardVendor("ASUSTeK");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo o placa ASUS." : "No se detectó equipo ASUS.";
        }
        else if (appId == "msi-support")
        {
            var compatible = HasComputerOrBoardVendor("MSI") || HasComputerOrBoardVendor("Micro-Star");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo o placa MSI." : "No se detectó equipo MSI.";
        }
        else if (appId == "gigabyte-support")
        {
            var compatible = HasComputerOrBoardVendor("Gigabyte");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo o placa Gigabyte." : "No se detectó equipo Gigabyte.";
        }
        else if (appId == "dell-supportassist")
        {
            var compatible = HasComputerOrBoardVendor("Dell");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo Dell." : "No se detectó equipo Dell.";
        }
        else if (appId == "hp-support-assistant")
        {
            var compatible = HasComputerOrBoardVendor("HP") || HasComputerOrBoardVendor("Hewlett-Packard");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo HP." : "No se detectó equipo HP.";
        }
        else if (appId == "lenovo-vantage")
        {
            var compatible = HasComputerOrBoardVendor("Lenovo");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo Lenovo." : "No se detectó equipo Lenovo.";
        }
        else if (appId == "acer-care-center")
        {
            var compatible = HasComputerOrBoardVendor("Acer");
            app.CompatibilityStatus = compatible ? "Compatible" : "No detectado";
            app.CompatibilityReason = compatible ? "Se detectó equipo Acer." : "No se detectó equipo Acer.";
        }

        // A compatible manufacturer tool that isn't installed is recommended. Its Type is
        // "Recommended" only when it has a winget id, and "Optional" otherwise.
        if (app.Category.Equals("Herramienta de fabricante", StringComparison.OrdinalIgnoreCase) &&
            app.CompatibilityStatus.Equals("Compatible", StringComparison.OrdinalIgnoreCase) &&
            !isInstalled)
        {
            app.Recommended = true;
            app.Type = string.IsNullOrWhiteSpace(app.WingetId) ? "Optional" : "Recommended";
        }

        // Runs last so the installed state overrides the result. The relabelled status no longer
        // equals "Compatible", but ShouldShowCatalogItem still shows the app because it is
        // installed.
        if (isInstalled)
        {
            app.CompatibilityStatus = app.CompatibilityStatus == "No compatible con este PC" ? "Instalada, compatibilidad no recomendada" : app.CompatibilityStatus;
        }
    }
    /// <summary>
    /// Ranks the source in order: a winget id wins, then a trusted catalog URL, then pending. An
    /// existing SourceLabel is kept, and the default label is filled in only when it is blank.
    /// </summary>
    private static void ApplyCatalogSourceTrust(AppCatalogItem app)
    {
        if (!string.IsNullOrWhiteSpace(app.WingetId))
        {
            app.SourceTrust = "Winget oficial/confiable";
            app.SourceLabel = string.IsNullOrWhiteSpace(app.SourceLabel) ? "Winget" : app.SourceLabel;
            return;
        }

        var catalogPageUrl = ResolveCatalogPageUrl(app);
        if (IsTrustedCatalogUrl(catalogPageUrl))
        {
            app.SourceTrust = "Fuente oficial verificada";
            app.SourceLabel = string.IsNullOrWhiteSpace(app.SourceLabel) ? "Sitio oficial" : app.SourceLabel;
            return;
        }

        app.SourceTrust = "Fuente pendiente de verificar";
        app.SourceLabel = string.IsNullOrWhiteSpace(app.SourceLabel) ? "Pendiente" : app.SourceLabel;
    }
    private static bool IsTrustedCatalogUrl(string url)
    {
        // Only absolute https URLs pass. A relative URL, an http URL or text that doesn't parse is
        // rejected before any host check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        var blockedHosts = new[]
        {
            "softonic",
            "uptodown",
            "driverpack",
            "malavida",
            "filehorse",
            "driverscape"
        };

        // The block list is checked first and matches any substring of the host, so a host
        // containing one of these words is rejected even if it also ends in an allowed domain.
        if (blockedHosts.Any(blocked => host.Contains(blocked, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var trustedHosts = new[]
        {
            "microsoft.com",
            "aka.ms",
            "dotnet.microsoft.com",
            "github.com",
            "openal.org",
            "nvidia.com",
            "amd.com",
            "intel.com",
            "oracle.com",
            "adoptium.net",
            "nodejs.org",
            "python.org",
            "git-scm.com",
            "google.com",
            "mozilla.org",
            "brave.com",
            "steampowered.com",
            "discord.com",
            "battle.net",
            "epicgames.com",
            "riotgames.com",
            "spotify.com",
            "videolan.org",
            "7-zip.org",
            "obsproject.com",
            "logitechg.com",
            "razer.com",
            "hyperx.com",
            "docker.com",
            "ea.com",
            "ubisoftconnect.com",
            "win-rar.com",
            "zoom.us",
            "visualstudio.com",
            "samsung.com",
            "westerndigital.com",
            "wd.com",
            "crucial.com",
            "kingston.com",
            "asrock.com",
            "asus.com",
            "msi.com",
            "gigabyte.com",
            "dell.com",
            "hp.com",
            "lenovo.com",
            "acer.com",
            "corsair.com",
            "steelseries.com"
        };

        // A host passes when it equals an allowed domain or is a subdomain of one. For example,
        // "download.nvidia.com" ends with ".nvidia.com" and passes, while "mynvidia.com" has no
        // dot before "nvidia.com" and fails.
        return trustedHosts.Any(domain =>
            host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// An app is visible when the show-incompatible box is ticked, when it isn't vendor-specific,
    /// when its status is exactly "Compatible" (ignoring case) or when it is installed. A null
    /// checkbox counts as unticked.
    /// </summary>
    private bool ShouldShowCatalogItem(AppCatalogItem app)
    {
        return ShowIncompatibleAppsCheck?.IsChecked == true ||
            !app.ShowWhenCompatibleOnly ||
            app.CompatibilityStatus.Equals("Compatible", StringComparison.OrdinalIgnoreCase) ||
            app.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Looks in the uninstall inventory first, then falls back on the id: WebView2, then DirectX,
    /// then .NET or ASP.NET. An id with no inventory match and none of these substrings returns
    /// null.
    /// </summary>
    private static InstalledAppInfo? FindInstalledComponent(AppCatalogItem component)
    {
        var installed = GetUninstallInventory().FirstOrDefault(item => ComponentMatchesInstalledInventory(component, item));
        if (installed is not null)
        {
            return installed;
        }

        var id = component.Id.ToLowerInvariant();
        if (id.Contains("webview2"))
        {
            return FindWebView2Runtime();
        }

        if (id.Contains("directx"))
        {
            // DirectX counts as present when d3dx9_43.dll exists in the system folder. The result
            // is a record built from the component name and fixed text, not from the inventory.
            var legacyDll = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "d3dx9_43.dll");
            return File.Exists(legacyDll)
                ? new InstalledAppInfo(
                    component.Name,
                    "Legacy runtime presente",
                    "Microsoft",
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "",
                    "",
                    "",
                    null,
                    "")
                : null;
        }

        if (id.Contains("dotnet") || id.Contains("aspnet"))
        {
            return FindDotNetRuntime(component);
        }

        return null;
    }
}
