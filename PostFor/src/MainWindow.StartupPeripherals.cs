/*
 * Manages the startup-apps tab and builds display and peripheral summaries for the main window.
 * Startup entries are scanned off the UI thread and grouped into one row per app in the shared
 * _startupApps collection. After that, the status line, the counters and the view are refreshed in
 * that order. A placeholder row fills the list while a scan runs or when nothing was found.
 * Peripheral helpers turn JSON device data into display rows, drop noisy or technical names, score
 * candidates to pick one device per category, and map device text to a vendor support page.
 * Visual-tree helpers find the scroll viewer inside the active tab or above a given element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using System.Text.RegularExpressions;
using PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// _syncingStartup is raised around both assignments so that code checking it can treat these
    /// changes as programmatic. Both toggles receive the same single reading, so they cannot
    /// disagree.
    /// </summary>
    private void SyncStartupToggles()
    {
        _syncingStartup = true;
        var enabled = IsStartupEnabled();
        StartupToggleSettings.IsChecked = enabled;
        StartupToggleControl.IsChecked = enabled;
        _syncingStartup = false;
    }

    /// <summary>
    /// Each call builds a fresh StartupManager, so no manager state carries over between reads and
    /// writes.
    /// </summary>
    private static bool IsStartupEnabled()
    {
        return new StartupManager().IsEnabled();
    }

    private static void SetStartupEnabled(bool enabled)
    {
        new StartupManager().SetEnabled(enabled);
    }

    /// <summary>
    /// Synchronous path: the scan runs on the calling thread. From the UI thread, the window waits
    /// until the scan finishes.
    /// </summary>
    private void LoadStartupApps()
    {
        PopulateStartupApps(ScanStartupEntries());
    }

    /// <summary>
    /// Shows a placeholder at once, runs the scan on a thread-pool thread, then resumes on the
    /// captured WPF context so PopulateStartupApps touches the bound collection on the UI thread.
    /// </summary>
    private async Task LoadStartupAppsAsync()
    {
        _startupApps.Clear();
        // The placeholder is not modifiable and sets no AppKey. It lives only until
        // PopulateStartupApps clears the collection.
        _startupApps.Add(new StartupAppItem
        {
            Name = "Analizando apps de inicio...",
            Command = "Revisando registro, carpetas de inicio y tareas programadas.",
            Enabled = false,
            Source = "En progreso",
            Impact = "No confirmado",
            LastChecked = DateTime.Now.ToString("HH:mm:ss"),
            IsModifiable = false
        });

        List<StartupAppItem> found;
        try
        {
            found = await Task.Run(ScanStartupEntries);
        }
        catch (Exception ex)
        {
            // A failed scan is logged and treated as an empty result, so the user gets the
            // no-entries placeholder instead of an exception.
            WriteLog($"[StartupManager] Error escaneando fuentes: {ex}");
            found = new List<StartupAppItem>();
        }

        PopulateStartupApps(found);
    }

    /// <summary>
    /// Merges raw entries that share a normalized AppKey, so one app found in several places
    /// becomes a single row. Its name, key, path and value name come from the first entry. Enabled
    /// is true if any entry is enabled, and Entries keeps the originals for later changes. For
    /// example, three entries with two enabled give Source "2 activas / 3 fuentes" and Enabled
    /// true. A single entry keeps its own Source text.
    /// </summary>
    private void PopulateStartupApps(List<StartupAppItem> found)
    {
        _startupApps.Clear();

        foreach (var group in found.GroupBy(i => NormalizeStartupName(i.AppKey)))
        {
            var entries = group.ToList();
            var first = entries.First();
            var enabledCount = entries.Count(e => e.Enabled);
            _startupApps.Add(new StartupAppItem
            {
                Name = first.Name,
                AppKey = first.AppKey,
                Command = string.Join(Environment.NewLine, entries.Select(e => e.Command).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct()),
                Enabled = enabledCount > 0,
                Source = entries.Count == 1 ? first.Source : $"{enabledCount} activas / {entries.Count} fuentes",
                SourceKind = "Group",
                SourcePath = first.SourcePath,
                ValueName = first.ValueName,
                Impact = GuessStartupImpact(first.Name, entries.Select(e => e.Command)),
                LastChecked = DateTime.Now.ToString("HH:mm:ss"),
                Details = string.Join(Environment.NewLine, entries.Select(e => $"- {e.Source}: {e.Command}")),
                RequiresAdmin = entries.Any(e => e.RequiresAdmin),
                IsModifiable = entries.Any(e => e.IsModifiable),
                Entries = entries
            });
        }

        // This placeholder is keyed "empty" so UpdateStartupControlSummary can leave it out of the
        // counts.
        if (_startupApps.Count == 0)
        {
            _startupApps.Add(new StartupAppItem
            {
                Name = "No se detectaron apps de inicio modificables",
                AppKey = "empty",
                Command = "Windows no devolvio entradas de inicio para el usuario actual.",
                Enabled = false,
                Source = "Sin entradas",
                Impact = "No confirmado",
                LastChecked = DateTime.Now.ToString("HH:mm:ss"),
                IsModifiable = false
            });
        }

        WriteLog($"[StartupManager] Escaneo completado. Entradas agrupadas={_startupApps.Count}.");
        // The scan time is stored before the summary reads it. The three refresh calls then run
        // against the finished list.
        _startupLastScanAt = DateTime.Now;
        UpdateOneDriveStartupStatus();
        UpdateStartupControlSummary();
        RefreshStartupView();
    }

    /// <summary>
    /// Counts only real rows and picks a verdict from the enabled and high-impact counts. With 4
    /// enabled and 0 high the result is Ordenado. With 6 enabled and 1 high it is Revisar. With 3
    /// enabled and 3 high it is Atención.
    /// </summary>
    private void UpdateStartupControlSummary()
    {
        // Leaves out the empty-result placeholder so it never counts as an app.
        var items = _startupApps.Where(i => i.AppKey != "empty").ToList();

        if (items.Count == 0)
        {
            StartupEnabledCountText.Text = "0";
            StartupHighImpactCountText.Text = "0";
            // Before any scan, _startupLastScanAt is null and the text reads "Sin revisión".
            StartupLastScanText.Text = _startupLastScanAt?.ToString("dd/MM/yyyy HH:mm") ?? "Sin revisión";
            StartupOverallStateText.Text = "Sin datos";
            StartupOverallDetailText.Text = "Presiona Recargar inicio para analizar.";
            StartupOverallStateText.Foreground = new SolidColorBrush(Color.FromRgb(139, 92, 246));
            return;
        }

        var enabled = items.Count(i => i.Enabled);
        // A row counts as high impact only when it is enabled and its ImpactDisplay equals Alto,
        // ignoring case.
        var high = items.Count(i => i.Enabled && i.ImpactDisplay.Equals("Alto", StringComparison.OrdinalIgnoreCase));
        StartupEnabledCountText.Text = enabled.ToString();
        StartupHighImpactCountText.Text = high.ToString();
        StartupLastScanText.Text = (_startupLastScanAt ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm");

        // The branches are checked in order, so a list of 3 enabled rows with 1 high skips the
        // second branch and fails the third (3 < 10, 1 < 3), which yields Revisar.
        if (enabled == 0)
        {
            StartupOverallStateText.Text = "Ordenado";
            StartupOverallDetailText.Text = "No se detectaron aplicaciones activas al iniciar Windows.";
            StartupOverallStateText.Foreground = new SolidColorBrush(Color.FromRgb(53, 216, 132));
        }
        else if (enabled <= 5 && high == 0)
        {
            StartupOverallStateText.Text = "Ordenado";
            StartupOverallDetailText.Text = "Tu sistema está optimizado.";
            StartupOverallStateText.Foreground = new SolidColorBrush(Color.FromRgb(53, 216, 132));
        }
        else if (enabled >= 10 || high >= 3)
        {
            StartupOverallStateText.Text = "Atención";
            StartupOverallDetailText.Text = "Varias aplicaciones pueden retrasar el inicio de Windows.";
            StartupOverallStateText.Foreground = new SolidColorBrush(Color.FromRgb(255, 49, 91));
        }
        else
        {
            StartupOverallStateText.Text = "Revisar";
            StartupOverallDetailText.Text = "Hay aplicaciones que conviene revisar.";
            StartupOverallStateText.Foreground = new SolidColorBrush(Color.FromRgb(139, 92, 246));
        }
    }

    private void UpdateOneDriveStartupStatus()
    {
        // Looks up the grouped row by AppKey, ignoring case. If no row matches, a fixed not-found
        // message is shown instead.
        var onedrive = _startupApps.FirstOrDefault(i => i.AppKey.Equals("onedrive", StringComparison.OrdinalIgnoreCase));
        if (onedrive == null)
        {
            OneDriveStartupStatusText.Text = "OneDrive no se inicia con Windows o no se encontró una entrada activa conocida.";
            return;
        }

        var explanation = UserFriendlyExplanationService.OneDriveStartup(onedrive.Enabled);
        // When the row is enabled, its Source is appended. For a grouped row this can be the "n
        // activas / m fuentes" text rather than one source name.
        OneDriveStartupStatusText.Text = onedrive.Enabled
            ? explanation.Simple + " Fuente detectada: " + onedrive.Source + "."
            : explanation.Simple;
    }

    /// <summary>
    /// The display count comes first, then up to ten distinct peripheral names joined by commas,
    /// with the parts joined by "; ". For example, two displays plus names A and B give "Pantallas:
    /// 2 detectadas; A, B". Each fallback text depends on whether any device items were passed at
    /// all.
    /// </summary>
    private static string BuildPeripheralsSummary(IReadOnlyCollection<JsonElement> pnpItems, JsonElement monitor, JsonElement displayConfig, IReadOnlyCollection<JsonElement> monitorsDetailed)
    {
        var extras = new List<string>();
        var displays = BuildMonitorDetails(monitorsDetailed, monitor, displayConfig).ToList();

        if (displays.Count > 0)
        {
            extras.Add($"Pantallas: {displays.Count} detectadas");
        }

        if (pnpItems.Count == 0)
        {
            // With no device items, the result is the display part alone, or a no-peripherals
            // message when there are no displays either.
            return extras.Count > 0 ? string.Join("; ", extras) : "No se detectaron periféricos adicionales en este análisis.";
        }

        // Names are cleaned and truncated before filtering and de-duplication, so two names that
        // match in their first 39 characters collapse into one. Take(10) applies after Distinct.
        var names = pnpItems
            .Select(item => CleanPeripheralName(Text(item, "FriendlyName", "")))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Where(name => !IsNoisyPeripheralName(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();

        if (names.Count > 0)
        {
            extras.Add(string.Join(", ", names));
        }

        // This fallback covers the case where device items exist but every name was blank or
        // filtered out, and no displays were found.
        return extras.Count > 0
            ? string.Join("; ", extras)
            : "Periféricos básicos detectados, sin paquetes especiales recomendados.";
    }

    /// <summary>
    /// Builds one row per detailed monitor. Live display-mode data, matched by device name, wins
    /// over the JSON fields. When there are no detailed monitors, a single row is built from the
    /// basic monitor and display-config data.
    /// </summary>
    private static IEnumerable<PeripheralDetailItem> BuildMonitorDetails(IReadOnlyCollection<JsonElement> monitorsDetailed, JsonElement monitor, JsonElement displayConfig)
    {
        var details = new List<PeripheralDetailItem>();
        // Read once per call and reused for every monitor in the loop.
        var displayModes = DisplayModeProbeService.Read();

        foreach (var item in monitorsDetailed)
        {
            var manufacturer = NormalizeMonitorManufacturer(Text(item, "Manufacturer", ""));
            var modelName = CleanDetectedValue(Text(item, "Name", ""), "Monitor");
            // A blank name, or one that is only the generic label, becomes "Monitor detectado".
            // Otherwise the maker is prefixed unless the name already contains it. For example,
            // maker X and name Y27 give "X Y27".
            if (!HasDetectedValue(modelName) || modelName.Equals("Monitor detectado", StringComparison.OrdinalIgnoreCase))
            {
                modelName = "Monitor detectado";
            }
            else if (!string.IsNullOrWhiteSpace(manufacturer) && !modelName.Contains(manufacturer, StringComparison.OrdinalIgnoreCase))
            {
                modelName = $"{manufacturer} {modelName}";
            }

            var deviceName = CleanName(Text(item, "DeviceName", ""));
            // When no display mode matches, mode is null and every value below falls back to the
            // JSON fields.
            var mode = displayModes.FirstOrDefault(candidate => candidate.DeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
            var width = mode?.Width.ToString() ?? Text(item, "Width", "");
            var height = mode?.Height.ToString() ?? Text(item, "Height", "");
            var refresh = mode?.CurrentRefreshRate.ToString() ?? Text(item, "RefreshRate", "");
            // The JSON Primary flag counts only when its text equals "True", ignoring case.
            var primary = mode?.IsPrimary ?? Text(item, "Primary", "").Equals("True", StringComparison.OrdinalIgnoreCase);
            var resolution = !string.IsNullOrWhiteSpace(width) && !string.IsNullOrWhiteSpace(height)
                ? $"{width} × {height}"
                : "Resolución no disponible";
            // A refresh value that fails to parse leaves refreshRate at 0. Detail then omits the
            // Hz part, for example "2560 × 1440" instead of "2560 × 1440 · 144 Hz".
            int.TryParse(refresh, out var refreshRate);
            // Without a live mode, the maximum refresh falls back to the current rate.
            var maxRefresh = mode?.MaxRefreshRateAtCurrentResolution ?? refreshRate;

            details.Add(new PeripheralDetailItem
            {
                Name = modelName,
                Manufacturer = manufacturer,
                Category = "Pantallas",
                RawCategory = "Monitor",
                Connection = CleanName(Text(item, "Connection", "No confirmada")),
                Status = "Detectado",
                Driver = "No confirmado",
                InstanceId = deviceName,
                HardwareIds = CleanName(Text(item, "SerialNumber", "")),
                Detail = refreshRate > 0 ? $"{resolution} · {refreshRate} Hz" : resolution,
                IsPrimaryDisplay = primary,
                DisplayResolution = resolution,
                CurrentRefreshRate = refreshRate,
                MaxRefreshRate = maxRefresh,
                IsAdvanced = false
            });
        }

        // The fallback row is added only if a name or a width was found. It is assumed to be the
        // primary display, and its maximum refresh equals its current refresh.
        if (details.Count == 0)
        {
            var name = Text(monitor, "Name", "");
            var width = Text(displayConfig, "CurrentHorizontalResolution", "");
            var height = Text(displayConfig, "CurrentVerticalResolution", "");
            var refresh = Text(displayConfig, "CurrentRefreshRate", "");

            if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(width))
            {
                // Names containing "Generic" are replaced with the not-available label.
                var modelName = string.IsNullOrWhiteSpace(name) || name.Contains("Generic", StringComparison.OrdinalIgnoreCase)
                    ? "Monitor detectado, modelo no disponible"
                    : name;
                var resolution = !string.IsNullOrWhiteSpace(width) && !string.IsNullOrWhiteSpace(height)
                    ? $"{width} × {height}"
                    : "Resolución no disponible";
                int.TryParse(refresh, out var refreshRate);
                details.Add(new PeripheralDetailItem
                {
                    Name = modelName,
                    Manufacturer = NormalizeMonitorManufacturer(Text(monitor, "MonitorManufacturer", "")),
                    Category = "Pantallas",
                    RawCategory = "Monitor",
                    Connection = "No confirmada",
                    Status = "Detectado",
                    Detail = refreshRate > 0 ? $"{resolution} · {refreshRate} Hz" : resolution,
                    IsPrimaryDisplay = true,
                    DisplayResolution = resolution,
                    CurrentRefreshRate = refreshRate,
                    MaxRefreshRate = refreshRate
                });
            }
        }

        return details;
    }

    /// <summary>
    /// The code is matched in upper case against a fixed table of three-letter codes. An unknown
    /// value is returned cleaned, keeping its original casing, and blank input gives "".
    /// </summary>
    private static string NormalizeMonitorManufacturer(string codeOrName)
    {
        var cleaned = CleanName(codeOrName);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return "";
        }

        return cleaned.ToUpperInvariant() switch
        {
            "SAM" => "Samsung",
            "DEL" => "Dell",
            "AUS" => "ASUS",
            "ACI" or "ACR" => "Acer",
            "GSM" => "LG",
            "BNQ" => "BenQ",
            "MSI" => "MSI",
            "GIG" => "Gigabyte",
            _ => cleaned
        };
    }

    /// <summary>
    /// Names longer than 42 characters are cut to 39 plus "...", so the result never exceeds 42.
    /// For example, a 50-character name becomes 42 characters.
    /// </summary>
    private static string CleanPeripheralName(string value)
    {
        value = CleanName(value);
        if (value.Length > 42) value = value.Substring(0, 39) + "...";
        return value;
    }

    /// <summary>
    /// Plain substring tests on the lower-cased name. A term such as "root" also matches when it
    /// appears inside a longer word.
    /// </summary>
    private static bool IsNoisyPeripheralName(string value)
    {
        var lower = value.ToLowerInvariant();
        return lower.Contains("enumerador") || lower.Contains("enumerator") || lower.Contains("hid-compliant") || lower.Contains("generic") || lower.Contains("root") || lower.Contains("virtual mouse") || lower.Contains("virtual keyboard") || lower.Contains("virtual hid") || lower.Contains("rfcomm protocol") || lower.Contains("personal area network");
    }

    /// <summary>
    /// Text patterns across name, maker and class are tested first. After that, System and HIDClass
    /// devices always count as technical, while USB devices count as technical unless
    /// IsUsefulUsbPeripheral accepts them.
    /// </summary>
    private static bool IsTechnicalPeripheral(string name, string manufacturer, string deviceClass)
    {
        var all = $"{name} {manufacturer} {deviceClass}".ToLowerInvariant();
        if (all.Contains("wan miniport") || all.Contains("root hub") || all.Contains("controlador de host") || all.Contains("host controller") || all.Contains("hid-compliant") || all.Contains("dispositivo compatible con hid") || all.Contains("dispositivo compuesto usb") || all.Contains("composite usb") || all.Contains("proxy de servicio") || all.Contains("streaming service proxy") || all.Contains("enumerador") || all.Contains("enumerator") || all.Contains("generic") || all.Contains("genérico") || all.Contains("estándar") || all.Contains("standard"))
        {
            return true;
        }

        return deviceClass.Equals("System", StringComparison.OrdinalIgnoreCase) ||
               deviceClass.Equals("HIDClass", StringComparison.OrdinalIgnoreCase) ||
               (deviceClass.Equals("USB", StringComparison.OrdinalIgnoreCase) && !IsUsefulUsbPeripheral(name, manufacturer));
    }

    /// <summary>
    /// Matches brand, device-kind and model substrings in the lower-cased name and maker.
    /// </summary>
    private static bool IsUsefulUsbPeripheral(string name, string manufacturer)
    {
        var all = (name + " " + manufacturer).ToLowerInvariant();
        return all.Contains("logitech") || all.Contains("razer") || all.Contains("corsair") || all.Contains("hyperx") || all.Contains("steelseries") || all.Contains("headset") || all.Contains("camera") || all.Contains("mouse") || all.Contains("keyboard") || all.Contains("g935") || all.Contains("g933");
    }

    /// <summary>
    /// Also matches the Spanish terms for headphones, speakers and microphone.
    /// </summary>
    private static bool IsHeadsetPeripheral(string value)
    {
        var lower = value.ToLowerInvariant();
        return lower.Contains("headset") || lower.Contains("g935") || lower.Contains("g933") || lower.Contains("audifono") || lower.Contains("altavoces") || lower.Contains("microfono") || lower.Contains("microphone");
    }

    /// <summary>
    /// Keeps items whose guessed category matches the target, plus extra name matches for the mouse
    /// and keyboard targets. The winner has the highest status score, then the highest product
    /// score, then the shortest name. Returns null when nothing qualifies.
    /// </summary>
    private static PeripheralDetailItem? SelectBestPeripheral(IEnumerable<PeripheralDetailItem> items, string targetCategory)
    {
        return items
            .Where(p => GuessCategory(p.Name + " " + p.RawCategory).Equals(targetCategory, StringComparison.OrdinalIgnoreCase) ||
                        (targetCategory.Equals("Mouse", StringComparison.OrdinalIgnoreCase) && p.Name.Contains("Viper", StringComparison.OrdinalIgnoreCase)) ||
                        (targetCategory.Equals("Teclado", StringComparison.OrdinalIgnoreCase) && (p.Name.Contains("Huntsman", StringComparison.OrdinalIgnoreCase) || p.Name.Contains("Keyboard", StringComparison.OrdinalIgnoreCase))))
            .ToList()
            .OrderByDescending(p => PeripheralStatusScore(p.Status))
            .ThenByDescending(p => ProductNameScore(p.Name, p.Manufacturer))
            .ThenBy(p => p.Name.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Pairs with ResolvePeripheralStatus: "Correcto" scores 3, "Detectado por Windows" scores 2,
    /// "Requiere atención" scores 0, and "Estado no disponible" or any other text scores 1.
    /// </summary>
    private static int PeripheralStatusScore(string status)
    {
        if (status.Equals("Correcto", StringComparison.OrdinalIgnoreCase)) return 3;
        if (status.StartsWith("Detectado", StringComparison.OrdinalIgnoreCase)) return 2;
        if (status.Contains("atención", StringComparison.OrdinalIgnoreCase)) return 0;
        return 1;
    }

    /// <summary>
    /// The checks run in order, so OK wins over presence. presentText that does not parse as a
    /// boolean counts as not present.
    /// </summary>
    private static string ResolvePeripheralStatus(string rawStatus, string presentText)
    {
        var cleanStatus = CleanName(rawStatus);
        var present = bool.TryParse(presentText, out var isPresent) && isPresent;
        if (cleanStatus.Equals("OK", StringComparison.OrdinalIgnoreCase)) return "Correcto";
        if (cleanStatus.Equals("Error", StringComparison.OrdinalIgnoreCase) || cleanStatus.Equals("Degraded", StringComparison.OrdinalIgnoreCase) || cleanStatus.Contains("problema", StringComparison.OrdinalIgnoreCase)) return "Requiere atención";
        if (!present) return "Estado no disponible";
        return "Detectado por Windows";
    }

    /// <summary>
    /// A known brand adds 30 and a known model adds 40, so a named brand model scores 70. Generic
    /// HID wording subtracts 50, which pushes such devices behind named products.
    /// </summary>
    private static int ProductNameScore(string name, string manufacturer)
    {
        var all = (name + " " + manufacturer).ToLowerInvariant();
        var score = 0;
        if (all.Contains("razer") || all.Contains("logitech") || all.Contains("corsair") || all.Contains("hyperx") || all.Contains("steelseries")) score += 30;
        if (all.Contains("viper") || all.Contains("huntsman") || all.Contains("deathadder") || all.Contains("blackwidow") || all.Contains("g502") || all.Contains("g pro")) score += 40;
        if (all.Contains("hid keyboard device") || all.Contains("hid-compliant") || all.Contains("dispositivo compatible")) score -= 50;
        return score;
    }

    /// <summary>
    /// Prefix checks on the upper-cased instance ID, tested in order. For example, an ID starting
    /// with USB\ yields "USB".
    /// </summary>
    private static string GuessConnection(string instanceId)
    {
        var upper = instanceId.ToUpperInvariant();
        if (upper.StartsWith("USB\\")) return "USB";
        if (upper.StartsWith("HID\\")) return "USB / HID";
        if (upper.StartsWith("BTH") || upper.Contains("BLUETOOTH")) return "Bluetooth";
        if (upper.StartsWith("PCI\\")) return "PCIe / interno";
        if (upper.StartsWith("SWD\\MMDEVAPI")) return "Audio de Windows";
        return "Conexión no confirmada";
    }

    /// <summary>
    /// Maps the category from GuessCategory to a display group. Both the mouse and keyboard
    /// categories become "Entrada", and unknown categories become "Otros".
    /// </summary>
    private static string GuessPeripheralGroup(string name, string deviceClass)
    {
        return GuessCategory(name + " " + deviceClass) switch
        {
            "Grafica" => "Pantallas / gráfica",
            "Audio" => "Audio",
            "Mouse" => "Entrada",
            "Teclado" => "Entrada",
            "Bluetooth" => "Bluetooth",
            "Camara" => "Camaras",
            "Red" => "Red",
            "USB" => "USB",
            _ => "Otros"
        };
    }

    /// <summary>
    /// Passes an empty source, so only the term is matched. The result is "" when no vendor rule
    /// applies.
    /// </summary>
    private static string BuildOfficialDriverSearchUrl(string term)
    {
        var vendorUrl = BuildVendorSupportUrl("", term);
        return !string.IsNullOrWhiteSpace(vendorUrl) ? vendorUrl : "";
    }

    private static string BuildVendorSupportUrl(string source, string device)
    {
        var combined = source + " " + device;
        // Only the device text is escaped, so source text never goes into a query string.
        var escaped = Uri.EscapeDataString(device);
        // Order matters: matching is by substring, but "Logi" only as a whole word, so "Cirrus
        // Logic" and "Technologies" are not Logitech. A Realtek device is routed to ASRock support
        // when ASRock also appears in the text. Only the Intel and Realtek links carry the escaped
        // device name.
        if (combined.Contains("Logitech", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(combined, @"\blogi\b", RegexOptions.IgnoreCase))
            return "https://support.logi.com/";
        if (combined.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            return "https://www.nvidia.com/en-us/drivers/";
        // Substring match, so text naming both this maker and a board maker lower in the chain
        // goes to this page.
        if (combined.Contains("AMD", StringComparison.OrdinalIgnoreCase) || combined.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return "https://www.amd.com/en/support/download/drivers.html";
        if (combined.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return "https://www.intel.com/content/www/us/en/search.html?ws=text#q=" + escaped;
        if (combined.Contains("Realtek", StringComparison.OrdinalIgnoreCase))
            return combined.Contains("ASRock", StringComparison.OrdinalIgnoreCase) ? "https://www.asrock.com/support/index.asp" : "https://www.realtek.com/Search.aspx?keyword=" + escaped;
        if (combined.Contains("ASRock", StringComparison.OrdinalIgnoreCase))
            return "https://www.asrock.com/support/index.asp";
        if (combined.Contains("ASUS", StringComparison.OrdinalIgnoreCase))
            return "https://www.asus.com/support/download-center/";
        // Checked after ASUS, so text containing both names goes to the ASUS page.
        if (combined.Contains("MSI", StringComparison.OrdinalIgnoreCase))
            return "https://www.msi.com/support/download";
        if (combined.Contains("Gigabyte", StringComparison.OrdinalIgnoreCase))
            return "https://www.gigabyte.com/Support";
        // An empty string means no vendor was recognised. Callers test for blank.
        return "";
    }

    /// <summary>
    /// Searches only the content of the selected tab. Returns null when no tab is selected or its
    /// content is not a DependencyObject.
    /// </summary>
    private ScrollViewer? FindActiveTabScrollViewer()
    {
        if (MainTabs.SelectedItem is TabItem selectedTab && selectedTab.Content is DependencyObject content)
        {
            return FindFirstChildScrollViewer(content);
        }

        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search that tests the node itself before its children, and returns
    /// the first ScrollViewer found along the child order.
    /// </summary>
    private static ScrollViewer? FindFirstChildScrollViewer(DependencyObject? source)
    {
        if (source is ScrollViewer scrollViewer)
        {
            return scrollViewer;
        }

        var count = VisualTreeHelper.GetChildrenCount(source);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(source, i);
            var result = FindFirstChildScrollViewer(child);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up through visual parents, starting with the element itself. Returns null when no
    /// ancestor is a ScrollViewer or when source is null.
    /// </summary>
    private static ScrollViewer? FindParentScrollViewer(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }
}
