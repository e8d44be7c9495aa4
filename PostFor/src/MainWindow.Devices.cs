/*
 * Fills the device view and the driver view from JSON inventory data, and sends the buttons on
 * those views to catalog apps, the Windows display settings or the drivers tab.
 * PopulatePeripheralCards rebuilds _peripheralCards and _peripheralDetails. Monitor entries go in
 * first, then every plug-and-play item, and one highlighted card is picked per device kind. The
 * action handlers find an item's catalog app through FindCatalogApp and then launch it, install it
 * behind the AutoInstallApps feature check, or open the applications tab. PopulateDrivers sorts,
 * classifies, filters and de-duplicates driver rows into _drivers, stores every row in the current
 * profile, then refreshes the counters, filter, selected detail and log.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;


namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both collections are rebuilt from scratch on each call. Monitors are added to the details
    /// first and are never written to the text log. Every plug-and-play item follows, including the
    /// ones marked advanced, which are left out of the highlighted cards but still logged.
    /// </summary>
    private void PopulatePeripheralCards(IReadOnlyCollection<JsonElement> pnpItems, JsonElement monitor, JsonElement displayConfig, IReadOnlyCollection<JsonElement> monitorsDetailed)
    {
        _peripheralCards.Clear();
        _peripheralDetails.Clear();

        var logBuilder = new StringBuilder();
        // The primary display comes first, because true sorts above false when descending. The
        // other displays follow by name, ignoring case in the current culture.
        var monitorDetails = BuildMonitorDetails(monitorsDetailed, monitor, displayConfig)
            .OrderByDescending(item => item.IsPrimaryDisplay)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (monitorDetails.Count > 0)
        {
            var displayIndex = 0;
            var extendedCount = monitorDetails.Count(item => !item.IsPrimaryDisplay);
            foreach (var item in monitorDetails)
            {
                // Secondary displays are numbered only when there is more than one. With a primary
                // and two others the titles are Pantalla principal, Pantalla secundaria 1 and
                // Pantalla secundaria 2; with one other it is just Pantalla secundaria.
                // displayIndex is bumped only on the numbered branch.
                var cardTitle = item.IsPrimaryDisplay
                    ? "Pantalla principal"
                    : extendedCount <= 1
                        ? "Pantalla secundaria"
                        : $"Pantalla secundaria {++displayIndex}";

                var cardDescription = new List<string>();
                if (!string.IsNullOrWhiteSpace(item.DisplayResolution))
                    cardDescription.Add("Resolución: " + item.DisplayResolution);
                if (item.CurrentRefreshRate > 0)
                    cardDescription.Add($"Frecuencia: {item.CurrentRefreshRate} Hz");
                // The extra line appears only when the maximum rate is above the current one: at
                // 60 Hz with 144 Hz available both lines show, at 144 and 144 only the first does.
                if (item.MaxRefreshRate > item.CurrentRefreshRate)
                    cardDescription.Add($"Disponible: hasta {item.MaxRefreshRate} Hz");

                AddPeripheralCard(
                    cardTitle,
                    item.Name,
                    string.Join(Environment.NewLine, cardDescription),
                    "Conectada");

                _peripheralDetails.Add(item);
            }
        }

        // Each raw item becomes a detail record, with fallback texts for an unknown name or maker
        // and the driver field fixed to No confirmado. IsAdvanced marks technical entries, which
        // are kept for the log but not for the cards.
        var items = pnpItems
            .Select(p => new PeripheralDetailItem
            {
                Name = NormalizeUnknownText(Text(p, "FriendlyName"), "Dispositivo detectado"),
                Manufacturer = NormalizeUnknownText(Text(p, "Manufacturer"), "Fabricante no identificado"),
                Status = ResolvePeripheralStatus(Text(p, "Status"), Text(p, "Present", "False")),
                RawCategory = CleanName(Text(p, "Class")),
                InstanceId = CleanName(Text(p, "InstanceId")),
                Connection = GuessConnection(Text(p, "InstanceId")),
                Category = GuessPeripheralGroup(Text(p, "FriendlyName"), Text(p, "Class")),
                Driver = "No confirmado",
                IsAdvanced = IsTechnicalPeripheral(Text(p, "FriendlyName"), Text(p, "Manufacturer"), Text(p, "Class"))
            })
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .ToList();

        // The headset search runs over all items, advanced ones included, and tests the item name
        // joined with its maker. A card is added only when one matches.
        var headset = items.FirstOrDefault(p => IsHeadsetPeripheral(p.Name + " " + p.Manufacturer));
        if (headset is not null)
        {
            // The headset software counts as installed when its catalog entry exists in _apps and
            // can no longer be installed. A missing entry reads as no confirmado.
            var hasLogitechHub = _apps.Any(a => a.Id.Equals("logitech-ghub", StringComparison.OrdinalIgnoreCase) && !a.CanInstall);
            AddPeripheralCard(
                "Audio / Headset",
                NormalizeDriverDeviceName(headset.Name),
                $"{headset.Manufacturer} | Salida + micrófono | {headset.Connection} | G Hub: {(hasLogitechHub ? "instalado" : "no confirmado")}",
                headset.Status);
        }

        // From here on each card kind takes its pick from the non-advanced items only. Each card
        // is requested even when nothing matches, with an empty name and Detectado as status.
        var visibleItems = items.Where(p => !p.IsAdvanced).ToList();
        var mouse = SelectBestPeripheral(visibleItems, "Mouse");
        AddPeripheralCard("Mouse", mouse?.Name ?? "", mouse?.Manufacturer + " | " + mouse?.Connection, mouse?.Status ?? "Detectado");

        var keyboard = SelectBestPeripheral(visibleItems, "Teclado");
        AddPeripheralCard("Teclado", keyboard?.Name ?? "", keyboard?.Manufacturer + " | " + keyboard?.Connection, keyboard?.Status ?? "Detectado");

        // Adapters named WAN Miniport are skipped, so the first other item of the Net class is
        // shown.
        var network = visibleItems.FirstOrDefault(p => p.RawCategory.Equals("Net", StringComparison.OrdinalIgnoreCase) && !p.Name.Contains("WAN Miniport", StringComparison.OrdinalIgnoreCase));
        AddPeripheralCard("Red", network?.Name ?? "", network?.Manufacturer + " | " + network?.Connection, network?.Status ?? "Detectado");

        // Bluetooth matches on the class or on the name, so a device of another class with
        // Bluetooth in its name can be picked.
        var bluetooth = visibleItems.FirstOrDefault(p => p.RawCategory.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || p.Name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase));
        AddPeripheralCard("Bluetooth", bluetooth?.Name ?? "", bluetooth?.Manufacturer + " | " + bluetooth?.Connection, bluetooth?.Status ?? "Detectado");

        var camera = visibleItems.FirstOrDefault(p => GuessCategory(p.Name + " " + p.RawCategory).Equals("Camara", StringComparison.OrdinalIgnoreCase));
        AddPeripheralCard("Cámara", camera?.Name ?? "", camera?.Manufacturer + " | " + camera?.Connection, camera?.Status ?? "Detectado");

        // The host test is a case-insensitive substring check, so any USB-class name containing
        // host, such as a host controller, is passed over.
        var usb = visibleItems.FirstOrDefault(p => p.RawCategory.Equals("USB", StringComparison.OrdinalIgnoreCase) && !p.Name.Contains("host", StringComparison.OrdinalIgnoreCase));
        AddPeripheralCard("USB", usb?.Name ?? "", usb?.Manufacturer + " | " + usb?.Connection, usb?.Status ?? "Detectado");

        // Log lines are ordered by raw class, then by name, with the default string comparison.
        // The monitors added to the details earlier stay ahead of these entries.
        foreach (var item in items.OrderBy(p => p.RawCategory).ThenBy(p => p.Name))
        {
            _peripheralDetails.Add(item);
            logBuilder.AppendLine($"{item.Category} | {item.Name} | {item.Manufacturer} | {item.Status} | {item.Connection}");
        }

        // An empty log means no plug-and-play items were found, so the stored text gets a fixed
        // message instead of an empty string.
        _lastPeripheralDetails = logBuilder.Length == 0
            ? "No se detectaron periféricos detallados en el último análisis."
            : logBuilder.ToString();

        // The summary counts whatever cards AddPeripheralCard put into _peripheralCards during
        // this call.
        if (_peripheralCards.Count == 0)
        {
            PeripheralsSummaryText.Text = "No se detectaron periféricos adicionales con nombre claro.";
        }
        else
        {
            PeripheralsSummaryText.Text = $"{_peripheralCards.Count} dispositivos destacados. Abre el inventario para ver todos los detalles.";
        }
    }

    private static string PeripheralIcon(string type)
    {
        return "";
    }

    /// <summary>
    /// Fills the button label and description for a summary item. Kinds other than CatalogApp get
    /// only a description and keep their label. For a catalog app the checks run in a fixed order.
    /// A missing entry turns the action off, an installed status offers to open it, an installable
    /// one offers to install, and anything else turns the action off too.
    /// </summary>
    private void ConfigurePeripheralAction(PeripheralSummaryItem item)
    {
        if (!item.ActionKind.Equals("CatalogApp", StringComparison.OrdinalIgnoreCase))
        {
            item.ActionDescription = item.ActionKind.Equals("DisplaySettings", StringComparison.OrdinalIgnoreCase)
                ? "Abre la configuración de pantallas de Windows."
                : "Abre Drivers con este dispositivo filtrado.";
            return;
        }

        var catalogItem = FindCatalogApp(item.AppId);
        if (catalogItem is null)
        {
            item.ActionLabel = "";
            item.ActionKind = "None";
            item.ActionDescription = "El catálogo no tiene una fuente segura disponible para este software.";
            return;
        }

        // The prefix test accepts both Instalado and Instalada. It runs before CanInstall, so an
        // installed entry is offered to open even if it could also be installed.
        if (catalogItem.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
        {
            item.ActionLabel = "Abrir " + item.SoftwareName;
            item.ActionDescription = item.SoftwareName + " ya está instalado.";
            return;
        }

        if (catalogItem.CanInstall)
        {
            item.ActionLabel = "Instalar " + item.SoftwareName;
            item.ActionDescription = "Instalación desde una fuente oficial verificada.";
            return;
        }

        item.ActionLabel = "";
        item.ActionKind = "None";
        item.ActionDescription = "PostFor no tiene un instalador automático exacto para " + item.SoftwareName + ".";
    }

    /// <summary>
    /// Looks the id up, ignoring case, in _apps first and then in _manualCatalogApps. An id present
    /// in both resolves to the _apps entry, and the result is null when neither list has it.
    /// </summary>
    private AppCatalogItem? FindCatalogApp(string appId)
    {
        return _apps
            .Concat(_manualCatalogApps)
            .FirstOrDefault(app => app.Id.Equals(appId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank catalog id skips the lookup and goes straight to the information dialog. A found
    /// entry is launched when installed. It is installed when it can be, has a non-blank WingetId
    /// and passes the AutoInstallApps feature check. Otherwise the user is sent to the applications
    /// tab.
    /// </summary>
    private async Task ExecuteOfficialToolActionAsync(string catalogId, string officialUrl, string context)
    {
        var catalogItem = string.IsNullOrWhiteSpace(catalogId) ? null : FindCatalogApp(catalogId);
        if (catalogItem is not null)
        {
            if (catalogItem.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
            {
                await LaunchInstalledAppAsync(catalogItem);
                return;
            }

            if (catalogItem.CanInstall && !string.IsNullOrWhiteSpace(catalogItem.WingetId))
            {
                // When the feature check fails, the method returns without installing or
                // navigating.
                if (!RequireFeature(PostFor.Services.PostForFeature.AutoInstallApps)) return;
                await InstallCatalogItemsAsync(new List<AppCatalogItem> { catalogItem }, "herramienta oficial para " + context);
                return;
            }

            NavigateToTab("Aplicaciones");
            return;
        }

        PostForDialog.Show(
            "PostFor no encontro una herramienta instalable ni una pagina oficial verificada para esta accion. No se abrira una busqueda alternativa.",
            "Fuente oficial no disponible",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// The button's Tag carries the summary item; any other sender or tag is ignored.
    /// </summary>
    private async void PeripheralSoftwareAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not PeripheralSummaryItem item) return;
        await ExecutePeripheralActionAsync(item);
    }

    /// <summary>
    /// Dispatches on ActionKind. None does nothing, DisplaySettings opens the Windows display
    /// settings page, and Drivers opens the drivers tab filtered by the item name. Every other kind
    /// is treated as a catalog app looked up by AppId.
    /// </summary>
    private async Task ExecutePeripheralActionAsync(PeripheralSummaryItem item)
    {
        if (item.ActionKind.Equals("None", StringComparison.OrdinalIgnoreCase)) return;

        if (item.ActionKind.Equals("DisplaySettings", StringComparison.OrdinalIgnoreCase))
        {
            StartShell("ms-settings:display", "");
            return;
        }

        if (item.ActionKind.Equals("Drivers", StringComparison.OrdinalIgnoreCase))
        {
            NavigateToTab("Controladores");
            DriverSearchBox.Text = item.Name;
            return;
        }

        var catalogItem = FindCatalogApp(item.AppId);
        if (catalogItem is null)
        {
            PostForDialog.Show("PostFor no encontró una fuente oficial segura para este software.", "Fuente no disponible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (catalogItem.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
        {
            await LaunchInstalledAppAsync(catalogItem);
            return;
        }

        // Unlike ExecuteOfficialToolActionAsync, this path does not require a WingetId before
        // installing.
        if (catalogItem.CanInstall)
        {
            if (!RequireFeature(PostFor.Services.PostForFeature.AutoInstallApps)) return;
            await InstallCatalogItemsAsync(new List<AppCatalogItem> { catalogItem }, "software para " + item.Name);
            // After the install, the item's label and description are worked out again, so
            // Instalar becomes Abrir when the catalog entry now reads as installed. The card list
            // is then refreshed to show the new text.
            ConfigurePeripheralAction(item);
            PeripheralsCards.Items.Refresh();
            return;
        }

        NavigateToTab("Aplicaciones");
    }

    /// <summary>
    /// Buttons tagged with a summary item run its action directly. Otherwise the Tag may hold a
    /// device name, and a detail record is chosen to decide which catalog app to offer.
    /// </summary>
    private async void HardwareSupportAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        if (button.Tag is not PeripheralSummaryItem item)
        {
            PeripheralDetailItem? detailByName = null;
            if (button.Tag is string detailName && !string.IsNullOrWhiteSpace(detailName))
            {
                // The match runs both ways and ignores case. The tag USB Mouse Receiver matches a
                // detail named USB Mouse, and so does the tag Mouse. The first match in
                // _peripheralDetails wins, and monitors sit at the front of that list.
                detailByName = _peripheralDetails.FirstOrDefault(detail =>
                    detail.Name.Contains(detailName, StringComparison.OrdinalIgnoreCase) ||
                    detailName.Contains(detail.Name, StringComparison.OrdinalIgnoreCase));
            }

            // Fallback order for the type: the matched detail, then the first item with a problem,
            // then the first detail, then empty. Empty ends in the generic dialog. The group
            // ("Entrada") does not tell a mouse from a keyboard, so the device's own category is
            // added to it.
            var typeDetail = detailByName
                ?? _peripheralDetails.FirstOrDefault(entry => entry.Status.Equals("Requiere atención", StringComparison.OrdinalIgnoreCase))
                ?? _peripheralDetails.FirstOrDefault();
            // For a detail in group Entrada whose name leads GuessCategory to Mouse, type becomes
            // Entrada Mouse and the mouse branch below is taken.
            var type = typeDetail is null ? "" : typeDetail.Category + " " + GuessCategory(typeDetail.Name + " " + typeDetail.RawCategory);

            // The branches are tested in the order mouse, keyboard, display, audio, so a type
            // naming two kinds takes the first. When no name matched, Name falls back to the fixed
            // label rather than the fallback detail's name.
            if (type.Contains("Mouse", StringComparison.OrdinalIgnoreCase))
            {
                await ExecutePeripheralActionAsync(new PeripheralSummaryItem
                {
                    Name = detailByName?.Name ?? "Mouse",
                    SoftwareName = "Interception Driver",
                    AppId = "interception-driver",
                    ActionKind = "CatalogApp",
                    ActionLabel = "",
                    ActionDescription = ""
                });
                return;
            }

            if (type.Contains("Teclado", StringComparison.OrdinalIgnoreCase))
            {
                await ExecutePeripheralActionAsync(new PeripheralSummaryItem
                {
                    Name = detailByName?.Name ?? "Teclado",
                    SoftwareName = "Interception Driver",
                    AppId = "interception-driver",
                    ActionKind = "CatalogApp",
                    ActionLabel = "",
                    ActionDescription = ""
                });
                return;
            }

            if (type.Contains("Pantalla", StringComparison.OrdinalIgnoreCase))
            {
                await ExecutePeripheralActionAsync(new PeripheralSummaryItem
                {
                    Name = detailByName?.Name ?? "Pantalla",
                    SoftwareName = "NVIDIA App",
                    AppId = "nvidia-app",
                    ActionKind = "CatalogApp",
                    ActionLabel = "",
                    ActionDescription = ""
                });
                return;
            }

            if (type.Contains("Audio", StringComparison.OrdinalIgnoreCase) || type.Contains("Headset", StringComparison.OrdinalIgnoreCase))
            {
                await ExecutePeripheralActionAsync(new PeripheralSummaryItem
                {
                    Name = detailByName?.Name ?? "Audio / Headset",
                    SoftwareName = "Logitech G Hub",
                    AppId = "logitech-ghub",
                    ActionKind = "CatalogApp",
                    ActionLabel = "",
                    ActionDescription = ""
                });
                return;
            }

            // Reached when there is no detail at all or its type names none of the four kinds.
            PostForDialog.Show(
                "Este dispositivo puede funcionar con drivers estándar de Windows. Solo usa software del fabricante si agrega funciones específicas.",
                "Sin asistencia adicional",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await ExecutePeripheralActionAsync(item);
    }

    /// <summary>
    /// Returns the first icon whose keyword appears in type, ignoring case, so order decides a type
    /// naming two kinds. Both camera spellings are accepted, and anything else gets the default
    /// icon.
    /// </summary>
    private static string PeripheralIconPath(string type)
    {
        if (type.Contains("Pantalla", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/monitor.svg";
        if (type.Contains("Audio", StringComparison.OrdinalIgnoreCase) || type.Contains("Headset", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/headset.svg";
        if (type.Contains("Mouse", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/mouse.svg";
        if (type.Contains("Teclado", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/keyboard.svg";
        if (type.Contains("Red", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/network.svg";
        if (type.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/bluetooth.svg";
        if (type.Contains("USB", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/usb.svg";
        if (type.Contains("Camara", StringComparison.OrdinalIgnoreCase) || type.Contains("Cámara", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/webcam.svg";
        return "assets/icons/system/default.svg";
    }

    /// <summary>
    /// Rebuilds _drivers from a JSON array of driver rows. The parsed document is disposed when the
    /// method returns, so the JsonElement rows are read only inside it. The profile stores strings
    /// built from those rows before then.
    /// </summary>
    private void PopulateDrivers(string json)
    {
        _drivers.Clear();
        // The seen set ignores case, matching how the normalized dedup keys below are compared.
        using var doc = JsonDocument.Parse(ExtractJsonPayload(json, "[]"));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The sort order decides which duplicate survives the dedup below. Rows with a known
        // version come first, then signed rows, then the highest version compared numerically,
        // so "10.0" sorts above "9.0"; versions that do not parse fall back to ordinal text.
        var rows = Items(doc.RootElement)
            .OrderByDescending(item => Text(item, "DriverVersion", "-") != "-")
            .ThenByDescending(item => Text(item, "IsSigned", "False").Equals("True", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => System.Version.TryParse(Text(item, "DriverVersion", "-"), out var version) ? version : null)
            .ThenByDescending(item => Text(item, "DriverVersion", "-"), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The profile keeps every driver row, including those the view filters out below.
        _currentProfile.Drivers = rows.Select(item => new Models.DriverInfo { DeviceName = Text(item, "DeviceName"), Provider = Text(item, "DriverProviderName"), Version = Text(item, "DriverVersion") }).ToList();

        foreach (var item in rows)
        {
            var provider = Text(item, "DriverProviderName");
            var mfg = Text(item, "Manufacturer");
            var deviceName = Text(item, "DeviceName", "Dispositivo");
            var deviceClass = Text(item, "Class");
            var pnpStatus = Text(item, "PnpStatus", "OK");
            var cleanDevice = NormalizeDriverDeviceName(deviceName);
            var devMfg = DetectDeviceManufacturer(cleanDevice, mfg, provider);
            // A row counts as generic when the provider names the platform vendor or the
            // manufacturer contains Standard or Generic. This lowers DecisionConfidence and feeds
            // DetermineDriverStatus.
            var isGenericProvider = provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                || mfg.Contains("Standard", StringComparison.OrdinalIgnoreCase)
                || mfg.Contains("Generic", StringComparison.OrdinalIgnoreCase);
            var signed = Text(item, "IsSigned", "False").Equals("True", StringComparison.OrdinalIgnoreCase);
            var sourceName = string.IsNullOrWhiteSpace(mfg) ? provider : mfg;
            var codeText = Text(item, "ConfigManagerErrorCode", "0");
            // A row has a confirmed problem when its error code parses to a non-zero number, or
            // when its PnP status is non-blank and neither OK nor Unknown. Code 28 counts, and so
            // does code 0 with status Error; an unparsable code with status Unknown does not.
            var hasConfirmedProblem = (int.TryParse(codeText, out var code) && code != 0)
                || (!string.IsNullOrWhiteSpace(pnpStatus)
                    && !pnpStatus.Equals("OK", StringComparison.OrdinalIgnoreCase)
                    && !pnpStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase));
            var category = ClassifyDriverCategory(cleanDevice, deviceClass, provider, mfg);
            var isAdvancedComponent = IsAdvancedDriverComponent(cleanDevice, category, sourceName, deviceClass, hasConfirmedProblem);
            var isPrincipal = IsPrincipalDriverCategory(category, cleanDevice, hasConfirmedProblem);
            // A row is advanced when it is a technical component, a noisy device, or neither
            // principal nor confirmed broken.
            var isAdvanced = isAdvancedComponent
                || IsNoisyDriverDevice(cleanDevice, sourceName, deviceClass)
                || (!isPrincipal && !hasConfirmedProblem);
            var usefulCandidate = IsUsefulDriverCandidate(cleanDevice, devMfg + " " + sourceName, deviceClass);
            // Only rows that are principal and not advanced, or that have a confirmed problem, go
            // on. A broken row is kept even when it is advanced.
            if (!((!isAdvanced && isPrincipal) || hasConfirmedProblem))
            {
                continue;
            }
            if (!usefulCandidate && !hasConfirmedProblem && !isPrincipal && !isAdvanced)
            {
                continue;
            }

            // Because rows are sorted, the first row for a given device, category and maker is the
            // best one, and later rows with the same normalized key are dropped. With versions 9.0
            // and 10.0 for one device, the 10.0 row is kept.
            var key = NormalizeName(cleanDevice + "|" + category + "|" + devMfg);
            if (!seen.Add(key)) continue;

            var software = DetectDriverSoftwareCoverage(devMfg, cleanDevice);
            var source = ResolveDriverSource(devMfg, category, cleanDevice, sourceName);
            var sourceOfficial = IsAllowedOfficialDriverUrl(source.DisplayedSourceUrl);
            // Automatic install needs both an allowed official URL and an exact installer; when
            // either is missing, a block reason is built for the row.
            var autoInstall = sourceOfficial && source.HasExactInstaller;
            var useCases = PostFor.Services.DriverIntelligenceService.ResolveUseCases(category, cleanDevice, devMfg);
            var usefulPriority = PostFor.Services.DriverIntelligenceService.ResolvePriority(category, hasConfirmedProblem, isPrincipal, isAdvanced, software.IsCovered);
            var decision = DetermineDriverStatus(
                hasConfirmedProblem,
                isGenericProvider,
                signed,
                category,
                software.IsCovered,
                isPrincipal,
                isAdvanced,
                autoInstall,
                useCases);
            var explanation = BuildDriverExplanation(cleanDevice, devMfg, category, decision, software, source);
            var autoInstallBlockReason = autoInstall
                ? ""
                : BuildDriverAutoInstallBlockReason(source, sourceOfficial, decision, isAdvanced, software);

            // Source links stay empty unless the URL passed the official check. CanAutoInstall
            // also requires one of the statuses Necesario, Recomendado, Para gaming or Para diseño
            // / creación, so an Instalado row is never offered. Only an Instalado row reports its
            // own version as the recommended one. Confidence is Alta for a confirmed problem or a
            // signed driver from a non-generic provider, otherwise Media.
            _drivers.Add(new DriverReviewItem
            {
                DeviceName = explanation.FriendlyName,
                TechnicalDeviceName = cleanDevice,
                Manufacturer = devMfg,
                Category = category,
                DriverName = string.IsNullOrWhiteSpace(provider) ? "No disponible" : provider,
                CurrentVersion = Text(item, "DriverVersion", "-"),
                RecommendedVersion = decision.Equals("Instalado", StringComparison.OrdinalIgnoreCase) ? Text(item, "DriverVersion", "-") : "Revisar fuente oficial",
                LatestVersion = source.HasExactInstaller ? "No confirmada" : "No confirmada",
                Source = string.IsNullOrWhiteSpace(sourceName) ? "Fabricante no detectado" : sourceName,
                RecommendedSourceName = source.SourceName,
                OfficialUrl = sourceOfficial ? source.DisplayedSourceUrl : "",
                DisplayedSourceUrl = sourceOfficial ? source.DisplayedSourceUrl : "",
                InstallerUrl = source.InstallerUrl,
                InstallMethod = source.InstallMethod,
                SourceType = source.SourceType,
                SourceVerification = sourceOfficial ? source.VerificationLabel + ": " + GetHost(source.DisplayedSourceUrl) : "No verificada - instalación bloqueada",
                Signature = signed ? "Firmado" : "Revisar",
                Status = decision,
                Recommendation = explanation.RecommendedAction,
                SimpleDescription = explanation.SimpleDescription,
                TechnicalDescription = explanation.TechnicalDescription,
                WhyItMatters = explanation.WhyItMatters,
                WhenToInstall = explanation.WhenToInstall,
                WhenNotToInstall = explanation.WhenNotToInstall,
                CanAutoInstall = autoInstall
                    && (decision == "Necesario"
                        || decision == "Recomendado"
                        || decision == "Para gaming"
                        || decision == "Para diseño / creación"),
                IsPrincipal = isPrincipal,
                IsAdvanced = isAdvanced,
                ImportanceGroup = isAdvanced ? "Avanzado" : (isPrincipal ? "Principal" : "Informativo"),
                SoftwareCoverageName = software.SoftwareName,
                HasConfirmedProblem = hasConfirmedProblem,
                DetectionEvidence = hasConfirmedProblem
                    ? $"Windows informó estado {pnpStatus} y código {codeText}."
                    : $"Windows informó estado {pnpStatus}; proveedor {provider}; firma {(signed ? "confirmada" : "no confirmada")}.",
                DecisionConfidence = hasConfirmedProblem || (signed && !isGenericProvider) ? "Alta" : "Media",
                ReasonCannotAutoInstall = autoInstall ? "" : autoInstallBlockReason,
                Priority = usefulPriority,
                UseCases = string.Join(", ", useCases),
                Benefit = PostFor.Services.DriverIntelligenceService.BuildBenefit(category, devMfg, useCases),
                RecommendationKind = PostFor.Services.DriverIntelligenceService.BuildRecommendationKind(decision, useCases)
            });
        }

        // Runs before the counts are taken, so any entry it adds to _drivers is included in them.
        AddPlatformDriverRecommendation();

        // This counts every input row before filtering and de-duplication, while the other counts
        // read the final _drivers list.
        var discoveredDevices = rows.Count;
        var filteredPrincipal = _drivers.Count(d => d.IsPrincipal && !d.IsAdvanced);
        var actionableCount = _drivers.Count(d => d.HasConfirmedProblem);
        var recommendedCount = _drivers.Count(d => d.IsRecommendedAction);
        // Ready updates need auto-install and a status of Recomendado, Para gaming or Para diseño
        // / creación; Necesario rows are not counted here.
        var updateReadyCount = _drivers.Count(d => d.CanAutoInstall && (d.Status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase) || d.Status.Equals("Para gaming", StringComparison.OrdinalIgnoreCase) || d.Status.Equals("Para diseño / creación", StringComparison.OrdinalIgnoreCase)));
        var okCount = _drivers.Count(d => d.IsPrincipal && d.Status.Equals("Instalado", StringComparison.OrdinalIgnoreCase));

        DriversTotalText.Text = filteredPrincipal.ToString();
        DriversOutdatedText.Text = actionableCount.ToString();
        DriversReadyText.Text = updateReadyCount.ToString();
        DriversOkText.Text = okCount.ToString();
        RecommendedDriversSubText.Text = $"{recommendedCount} controladores recomendados";
        // The confirmed-problem count feeds both this label and DriversOutdatedText.
        DriverCountText.Text = actionableCount.ToString();
        DriverSummaryText.Text = actionableCount <= 0
            ? $"Sin errores confirmados | {filteredPrincipal} controladores principales"
            : $"{actionableCount} con problema confirmado | {updateReadyCount} cambios seguros disponibles | {filteredPrincipal} principales";
        UpdateDriverSelectionSummary();

        // Calling the filter handler directly reapplies the current driver filter to the rebuilt
        // list.
        DriverFilterChanged(this, EventArgs.Empty);

        // The detail pane shows the first broken driver, else the first principal non-advanced
        // one, else any driver. With an empty list, the pane is left unchanged.
        var firstDriver = _drivers.FirstOrDefault(d => d.HasConfirmedProblem)
            ?? _drivers.FirstOrDefault(d => d.IsPrincipal && !d.IsAdvanced)
            ?? _drivers.FirstOrDefault();
        if (firstDriver is not null)
            UpdateDriverDetail(firstDriver);

        RefreshManualInstallations();
        WriteLog($"Dashboard de drivers actualizado. Dispositivos internos={discoveredDevices}, principales={filteredPrincipal}, accion_real={actionableCount}, mostrados_sin_duplicados={_drivers.Count}.");
    }
}
