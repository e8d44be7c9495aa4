/*
 * Backs the settings, startup and catalog sections of the main window. It opens the managed
 * storage folder, clears the download cache, and manages anonymous-statistics consent, both from a
 * pending consent file and through the checkbox. That checkbox path uses
 * `_syncingAnonymousStatistics` so programmatic `IsChecked` changes do not re-enter the change
 * handler. The startup table reads `_startupApps`, `_startupStateFilter`, `_startupPage` and the
 * search box, and `RefreshStartupView` turns them into the current page in `_visibleStartupApps`.
 * `LoadCatalog` rebuilds the application, component and driver-source lists, removes duplicates,
 * and then appends installed components found in the Windows uninstall inventory that no catalog
 * entry already covers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The folder is created first, which does nothing if it already exists, so Explorer gets a
    /// real path even after the folder was deleted. A failure in either creating the folder or
    /// starting Explorer is logged and shown as a warning dialog, not thrown.
    /// </summary>
    private void OpenManagedFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // The path is wrapped in quotes so a folder name with spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            WriteLog("[Storage] No se pudo abrir la carpeta administrada: " + ex);
            PostForDialog.Show("No se pudo abrir la carpeta. Comprueba que siga disponible e inténtalo nuevamente.", "Carpeta no disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearDownloadCache_Click(object sender, RoutedEventArgs e)
    {
        // `ClearCache` returns the number of bytes freed. The settings UI is refreshed before the
        // dialog opens, so any storage figures it shows already reflect the cleared cache.
        long cleared = _downloadWorkspaceService.ClearCache();
        UpdateSettingsUi();
        PostForDialog.Show($"Se limpiaron {FormatBytes(cleared)} de archivos temporales. Los instaladores guardados no se eliminaron.", "Caché limpiada", MessageBoxButton.OK, MessageBoxImage.Information);
        WriteLog($"[Storage] Caché limpiada: {cleared} bytes.");
    }
    private void ViewTelemetryData_Click(object sender, RoutedEventArgs e)
    {
        // Only shows fixed text; nothing is read or changed.
        PostForDialog.Show(
            "Con tu autorización, PostFor comparte: versión de la aplicación, versión de Windows, idioma y el mismo resumen técnico que ves en la aplicación (modelo de procesador y GPU, cantidad de RAM, placa madre y almacenamiento). También comparte los nombres, versiones y fabricantes de las aplicaciones detectadas, e indica cuáles fueron instaladas mediante PostFor. Si ocurre un error o bloqueo, puede incluir el tipo y mensaje técnico, nombre de la aplicación afectada cuando Windows lo informa, una traza abreviada anonimizada, versión actual y anterior, sección activa, operación, tiempo de uso y memoria aproximada.\n\n" +
            "Nunca se comparten contraseñas, archivos, rutas de instalación, nombre del equipo, usuario de Windows, correo ni números de serie. Se usa un identificador aleatorio.\n\n" +
            "Puedes desactivar esta opción cuando quieras; PostFor solicitará la eliminación del registro anónimo asociado.",
            "Política de datos", MessageBoxButton.OK, MessageBoxImage.Information);
    }


    /// <summary>
    /// Applies a consent record left in the app data folder. It is used only when `consentVersion`
    /// equals `AnonymousTelemetryService.ConsentVersion` exactly (ordinal). On a mismatch the
    /// method logs and returns, leaving the file where it is. The file is deleted only after
    /// `Enable` has run, so a failure leaves it for the next attempt. Malformed JSON, a non-string
    /// property or an I/O error lands in the catch and logs just the exception message.
    /// </summary>
    private void ApplyPendingInstallerTelemetryConsent()
    {
        string pendingPath = Path.Combine(_appData, "telemetry-consent.pending.json");
        if (!File.Exists(pendingPath)) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(pendingPath, Encoding.UTF8));
            JsonElement root = document.RootElement;
            // A missing `consentVersion` or a JSON null becomes an empty string, which then goes
            // through the same version comparison.
            string version = root.TryGetProperty("consentVersion", out JsonElement versionElement) ? versionElement.GetString() ?? string.Empty : string.Empty;
            if (!string.Equals(version, AnonymousTelemetryService.ConsentVersion, StringComparison.Ordinal))
            {
                WriteLog("[Privacidad] El registro de autorización del instalador no coincide con la versión vigente.");
                return;
            }
            DateTimeOffset? acceptedAt = null;
            // The accepted time is optional. If it is missing or does not parse, `Enable` receives
            // null; otherwise it is converted to UTC so any offset in the stored text is
            // normalized.
            if (root.TryGetProperty("acceptedAtUtc", out JsonElement acceptedElement) && DateTimeOffset.TryParse(acceptedElement.GetString(), out DateTimeOffset parsedAccepted)) acceptedAt = parsedAccepted.ToUniversalTime();
            _anonymousTelemetryService.Enable(acceptedAt);
            File.Delete(pendingPath);
            WriteLog("[Privacidad] Se aplicó la autorización explícita registrada por el instalador.");
        }
        catch (Exception ex) { WriteLog("[Privacidad] No se pudo aplicar la autorización del instalador: " + ex.Message); }
    }
    /// <summary>
    /// Runs when the checkbox changes and returns at once while the UI itself is setting
    /// `IsChecked`. Checking asks for consent: a refusal unchecks the box under the guard flag, and
    /// acceptance enables the service and starts a first send. Unchecking asks for confirmation: a
    /// cancel re-checks the box, and OK awaits disabling and deleting. Every branch ends in
    /// `UpdateAnonymousStatisticsUi`, which re-reads the stored preference.
    /// </summary>
    private async void AnonymousStatistics_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingAnonymousStatistics) return;
        if (AnonymousStatisticsCheck.IsChecked == true)
        {
            var result = PostForDialog.Show("¿Permites que PostFor comparta un resumen anónimo de compatibilidad y errores técnicos?\n\nIncluye versión de PostFor y Windows, idioma, CPU, GPU, RAM, placa madre, almacenamiento y el inventario de aplicaciones (nombre, versión, fabricante y si se instaló desde PostFor). Si ocurre un error o bloqueo, incluye el mensaje técnico, nombre de la aplicación afectada cuando Windows lo informa, traza abreviada sin rutas personales, sección activa, operación, tiempo de uso y memoria aproximada. No incluye identidad, archivos, rutas locales, contraseñas, correo, números de serie ni usuario de Windows.", "Estadísticas anónimas opcionales", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                // The flag is set around the revert so this assignment does not reopen the consent
                // dialog through this same handler.
                _syncingAnonymousStatistics = true;
                AnonymousStatisticsCheck.IsChecked = false;
                _syncingAnonymousStatistics = false;
                UpdateAnonymousStatisticsUi();
                return;
            }
            _anonymousTelemetryService.Enable();
            // The send is fire-and-forget: the UI does not wait on it. A full hardware profile
            // plus app inventory is sent when a usable PC profile exists; otherwise only a
            // heartbeat goes out.
            if (HasUsablePcProfile()) _ = _anonymousTelemetryService.SendHardwareAsync(_currentProfile, BuildAnonymousApplicationInventory());
            else _ = _anonymousTelemetryService.SendHeartbeatAsync();
            WriteLog("[Privacidad] El usuario activó voluntariamente las estadísticas anónimas.");
            UpdateAnonymousStatisticsUi();
            return;
        }
        var disable = PostForDialog.Show("PostFor dejará de compartir estadísticas y errores técnicos desde este equipo. También solicitará eliminar del servidor el registro anónimo asociado.\n\n¿Quieres desactivar el envío?", "Desactivar datos compartidos", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (disable != MessageBoxResult.OK)
        {
            _syncingAnonymousStatistics = true;
            AnonymousStatisticsCheck.IsChecked = true;
            _syncingAnonymousStatistics = false;
            UpdateAnonymousStatisticsUi();
            return;
        }
        // Awaited so the following UI refresh reads the preference after the service has finished
        // disabling.
        await _anonymousTelemetryService.DisableAndDeleteAsync();
        WriteLog("[Privacidad] Estadísticas anónimas desactivadas por el usuario.");
        UpdateAnonymousStatisticsUi();
    }

    /// <summary>
    /// A null `IsChecked` counts as unchecked, so clicking from that state sets it to true.
    /// </summary>
    private void ToggleAnonymousStatistics_Click(object sender, RoutedEventArgs e) => AnonymousStatisticsCheck.IsChecked = !(AnonymousStatisticsCheck.IsChecked == true);

    /// <summary>
    /// Treats the stored preference as the source of truth rather than the checkbox. The box is set
    /// under the guard flag so `AnonymousStatistics_Changed` ignores this change, then the status
    /// text, indicator and toggle button are restyled: green and "Desactivar envío" when enabled.
    /// </summary>
    private void UpdateAnonymousStatisticsUi()
    {
        bool enabled = _localPreferencesService.Preferences.AnonymousStatisticsEnabled;
        _syncingAnonymousStatistics = true;
        AnonymousStatisticsCheck.IsChecked = enabled;
        _syncingAnonymousStatistics = false;
        AnonymousStatisticsStatusText.Text = enabled ? "Activado" : "Desactivado";
        AnonymousStatisticsStatusText.Foreground = enabled ? new SolidColorBrush(Color.FromRgb(36, 229, 140)) : new SolidColorBrush(Color.FromRgb(183, 196, 217));
        AnonymousStatisticsStateIndicator.Background = enabled ? new SolidColorBrush(Color.FromRgb(36, 229, 140)) : new SolidColorBrush(Color.FromRgb(129, 144, 168));
        AnonymousStatisticsToggleButton.Content = enabled ? "Desactivar envío" : "Activar envío";
        AnonymousStatisticsToggleButton.Background = enabled ? new SolidColorBrush(Color.FromRgb(13, 59, 99)) : new SolidColorBrush(Color.FromRgb(108, 46, 232));
        AnonymousStatisticsToggleButton.BorderBrush = enabled ? new SolidColorBrush(Color.FromRgb(37, 131, 184)) : new SolidColorBrush(Color.FromRgb(152, 94, 255));
    }

    private void OpenQuatevexWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://studio.example/");
    }

    /// <summary>
    /// Acts only when the sender is a button whose `Tag` is a modifiable `StartupAppItem`. After
    /// the user confirms, the disable or enable work runs on the thread pool inside `RunUiAction`.
    /// The startup list is then rescanned and the toggles synced.
    /// </summary>
    private async void ToggleStartupApp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not StartupAppItem item || !item.IsModifiable) return;
        var confirm = PostForDialog.Show(
            item.Enabled ? $"Esto evitará que {item.Name} se abra automáticamente con Windows. No se desinstalará.\n\n¿Quieres continuar?" : $"PostFor intentará restaurar el inicio automático de {item.Name} solo si conoce la entrada original.\n\n¿Quieres continuar?",
            item.Enabled ? "Desactivar inicio" : "Activar inicio",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        if (confirm != MessageBoxResult.OK) return;
        // The busy message and the branch below both follow `item.Enabled` as it was when the
        // button was clicked.
        await RunUiAction(item.Enabled ? $"Desactivando inicio de {item.Name}..." : $"Activando inicio de {item.Name}...", async () =>
        {
            if (item.Enabled)
            {
                await Task.Run(() =>
                {
                    DisableStartupItem(item);
                    WriteHistory(item.Name, "Inicio con Windows", "Desactivado", "PostFor quitó la ejecución automática sin desinstalar el programa.");
                });
            }
            else
            {
                // `TryEnableStartupItem` reports whether the entry was restored. The history
                // status becomes "Requiere revisión" when it was not, and its description is shown
                // to the user in either case.
                string result = await Task.Run(() =>
                {
                    bool restored = TryEnableStartupItem(item, out string description);
                    WriteHistory(item.Name, "Inicio con Windows", restored ? "Activado" : "Requiere revisión", description);
                    return description;
                });
                // This runs back on the UI thread after the await, which is why the dialog can be
                // shown here.
                PostForDialog.Show(result, "Inicio con Windows", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // After a change, rescan and rebuild the table so the shown state comes from the
            // system, not from the item in memory. The scan runs off the UI thread.
            await LoadStartupAppsAsync();
            SyncStartupToggles();
            WriteActivity("Se actualizó el inicio de " + item.Name + ".");
        });
        // Syncs the toggles once more after `RunUiAction` has returned.
        SyncStartupToggles();
    }

    private void StartupDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is StartupAppItem item) ShowStartupDetails(item);
    }

    /// <summary>
    /// Builds the explanation from the item's display fields and opens it in a text window. The
    /// same method serves both the details button and the context-menu entry.
    /// </summary>
    private void ShowStartupDetails(StartupAppItem item)
    {
        string details = $"Aplicación: {item.Name}\nEstado: {item.StatusDisplay}\nImpacto: {item.ImpactDisplay}\nÚltima revisión: {item.LastChecked}\n\nQué significa:\n{item.Name} está configurada para abrirse junto con Windows. Si no la necesitas apenas enciendes el PC, puedes desactivarla para que el inicio sea más liviano.\n\nDesactivar esta aplicación del inicio no la desinstala. Podrás abrirla normalmente cuando la necesites y volver a activar su inicio automático desde PostFor.";
        ShowTextWindow("Inicio con Windows", details);
    }

    /// <summary>
    /// Any change to the search text sends the user back to page 1, so new results start from their
    /// first item.
    /// </summary>
    private void StartupSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshStartupView(true);

    private void StartupFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string filter)
        {
            _startupStateFilter = filter;
            RefreshStartupView(true);
        }
    }

    private void StartupPreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // Page 1 is the floor; below it nothing changes.
        if (_startupPage <= 1) return;
        _startupPage--;
        RefreshStartupView();
    }

    private void StartupNextPage_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here; `RefreshStartupView` clamps `_startupPage` to the last
        // page.
        _startupPage++;
        RefreshStartupView();
    }

    /// <summary>
    /// A new context menu is built and attached to the clicked button on every click, then opened
    /// below it. It has two entries: technical details for the item, and the list of checked
    /// startup locations, which also records a history entry.
    /// </summary>
    private void StartupMoreActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not StartupAppItem item) return;
        ContextMenu menu = new()
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = new SolidColorBrush(Color.FromRgb(11, 24, 40)),
            Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(38, 63, 96)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4)
        };
        MenuItem details = new()
        {
            Header = "Ver detalle técnico",
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 249)),
            Padding = new Thickness(12, 8, 18, 8)
        };
        details.Click += (_, _) => ShowStartupDetails(item);
        menu.Items.Add(details);
        MenuItem locations = new()
        {
            Header = "Ver ubicaciones revisadas",
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 249)),
            Padding = new Thickness(12, 8, 18, 8)
        };
        locations.Click += (_, _) =>
        {
            ShowTextWindow("Ubicaciones de inicio revisadas", BuildStartupLocationsText());
            WriteHistory("Panel de Control", "Ver ubicaciones de inicio", "Completado", "Se mostraron las ubicaciones revisadas.");
        };
        menu.Items.Add(locations);
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void RefreshStartupView(bool resetPage = false)
    {
        // Returns when the grid or range text control is still null, so calls made before those
        // controls exist do nothing.
        if (StartupAppsGrid is null || StartupRangeText is null) return;
        if (resetPage) _startupPage = 1;
        // Items whose `AppKey` is "empty" are placeholders and never counted or shown.
        IEnumerable<StartupAppItem> query = _startupApps.Where(item => item.AppKey != "empty");
        // "Activas" shows enabled items, except those that need admin rights and cannot be
        // modified; those appear under "Requiere permisos". A disabled item that needs admin and
        // is not modifiable shows under both "Desactivadas" and "Requiere permisos". Any other tag
        // shows everything.
        query = _startupStateFilter switch
        {
            "Activas" => query.Where(item => item.Enabled && (!item.RequiresAdmin || item.IsModifiable)),
            "Desactivadas" => query.Where(item => !item.Enabled),
            "Requiere permisos" => query.Where(item => item.RequiresAdmin && !item.IsModifiable),
            _ => query
        };
        string search = StartupSearchBox?.Text?.Trim() ?? string.Empty;
        // The search matches a case-insensitive substring of the name, status, impact or source
        // text.
        if (!string.IsNullOrWhiteSpace(search)) query = query.Where(item => item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || item.StatusDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) || item.ImpactDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) || item.SourceDisplay.Contains(search, StringComparison.OrdinalIgnoreCase));
        List<StartupAppItem> filtered = query.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Pages hold 9 items. For example, 20 matches give ceil(20/9) = 3 pages, and page 3 shows
        // "Mostrando 19 a 20 de 20". With no matches there is still 1 page and the range shows the
        // empty message.
        int totalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / 9d));
        // The clamp corrects a page pushed past the end by the next button or left out of range by
        // a shorter filtered list.
        _startupPage = Math.Clamp(_startupPage, 1, totalPages);
        List<StartupAppItem> visible = filtered.Skip((_startupPage - 1) * 9).Take(9).ToList();
        // The same collection instance is emptied and refilled rather than replaced.
        _visibleStartupApps.Clear();
        foreach (StartupAppItem item in visible) _visibleStartupApps.Add(item);
        int first = filtered.Count == 0 ? 0 : ((_startupPage - 1) * 9) + 1;
        int last = filtered.Count == 0 ? 0 : first + visible.Count - 1;
        StartupRangeText.Text = filtered.Count == 0 ? "No hay aplicaciones para este filtro" : $"Mostrando {first} a {last} de {filtered.Count} aplicaciones";
        StartupPageText.Text = $"Página {_startupPage} de {totalPages}";
        StartupPreviousPageButton.IsEnabled = _startupPage > 1;
        StartupNextPageButton.IsEnabled = _startupPage < totalPages;
        UpdateStartupFilterButtonStates();
    }

    /// <summary>
    /// A filter button is highlighted when its `Tag` text equals the current filter, ignoring case.
    /// Buttons that are still null are skipped.
    /// </summary>
    private void UpdateStartupFilterButtonStates()
    {
        foreach (Button button in new[] { StartupFilterAllButton, StartupFilterActiveButton, StartupFilterDisabledButton, StartupFilterPermissionsButton })
        {
            if (button is null) continue;
            bool selected = string.Equals(button.Tag?.ToString(), _startupStateFilter, StringComparison.OrdinalIgnoreCase);
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected ? "#5D3DE2" : "#0B1727"));
            button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected ? "#856CFA" : "#263E5E"));
        }
    }

    /// <summary>
    /// All four collections are cleared and rebuilt from JSON, with built-in defaults passed in for
    /// each catalog. Apps are deduplicated by trimmed `Id`, or by normalized name when `Id` is
    /// blank. The comparison ignores case, and the first entry wins.
    /// </summary>
    private void LoadCatalog()
    {
        _apps.Clear();
        _components.Clear();
        _driverSources.Clear();
        _manualCatalogApps.Clear();

        var apps = LoadJsonCatalog(_applicationsPath, DefaultApplications());
        var components = LoadJsonCatalog(_componentsPath, DefaultComponents());
        var drivers = LoadJsonCatalog(_driverSourcesPath, DefaultDriverSources());

        var seenApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in apps)
        {
            string key = string.IsNullOrWhiteSpace(app.Id) ? NormalizeName(app.Name) : app.Id.Trim();
            if (!seenApps.Add(key)) continue;
            app.ApplyInstalledInfo(ResolveInstalledApp(app)); ApplyCompatibility(app); ApplyCatalogSourceTrust(app);
            // Added to the manual list before the visibility check, so an app hidden from the main
            // catalog can still appear there. It must not be installed ("Instalad" covers both
            // "Instalado" and "Instalada") and must have no automatic source. It must also not be
            // limited to compatible PCs, or else be marked "Compatible".
            if (!app.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase) && !app.HasAutomaticSource && (!app.ShowWhenCompatibleOnly || app.CompatibilityStatus.Equals("Compatible", StringComparison.OrdinalIgnoreCase))) _manualCatalogApps.Add(app);
            if (!ShouldShowCatalogItem(app)) continue;
            // Selection is reset on every load. Both "Recommended" and "Essential" types count as
            // recommended.
            app.Selected = false; app.Recommended = app.Type.Equals("Recommended", StringComparison.OrdinalIgnoreCase) || app.Type.Equals("Essential", StringComparison.OrdinalIgnoreCase);
            app.Optional = app.Type.Equals("Optional", StringComparison.OrdinalIgnoreCase);
            _apps.Add(app);
        }

        var seenComponents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components)
        {
            // Without an `Id`, the key joins the name and `WingetId`, so two components with the
            // same name but different winget ids are both kept.
            string key = string.IsNullOrWhiteSpace(component.Id) ? NormalizeName(component.Name + "|" + component.WingetId) : component.Id.Trim();
            if (!seenComponents.Add(key)) continue;
            component.Selected = false; component.IsComponentCatalog = true;
            component.ApplyInstalledInfo(FindInstalledComponent(component)); ApplyCatalogSourceTrust(component); _components.Add(component);
        }

        // Runs after the catalog components are in place, because it relies on their installed
        // status to decide what is already represented. The profile, driver sources, manual list
        // and counters follow.
        AddDetectedInstalledComponents();
        ApplyComponentProfile(false);
        foreach (var driver in drivers) _driverSources.Add(driver);
        RefreshManualInstallations();
        UpdateCatalogCounters();
        WriteLog($"Catalogos cargados. Apps={_apps.Count}, Componentes={_components.Count}, FuentesDrivers={_driverSources.Count}.");
    }

    /// <summary>
    /// Discovers component candidates from the full uninstall inventory. It also builds a set of
    /// identities that installed catalog components already account for, by running discovery on
    /// just the inventory entries each one matches. Only candidates not in that set are added. They
    /// are marked as inventory-only, disabled and unselected, so they never take part in bulk
    /// installs.
    /// </summary>
    private void AddDetectedInstalledComponents()
    {
        IReadOnlyList<InstalledAppInfo> installedInventory = GetUninstallInventory();
        var discovered = _installedComponentInventoryService.Discover(installedInventory);
        var represented = _components
            .Where(component => component.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
            .SelectMany(component => _installedComponentInventoryService.Discover(installedInventory.Where(app => ComponentMatchesInstalledInventory(component, app))))
            .Select(component => component.Identity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // `represented.Add` returns false for an identity that is already present, so this filter
        // skips components the catalog already covers and also repeats within `discovered` itself.
        foreach (var component in discovered.Where(item => represented.Add(item.Identity)))
            _components.Add(new AppCatalogItem
            {
                Id = "detected-" + component.Identity,
                Name = component.Name,
                Family = component.Family,
                FamilyDescription = "Componentes detectados en Windows que no forman parte de la selección automática de PostFor.",
                Category = "Componente instalado",
                Type = "Detected",
                ComponentKind = "Dependencia detectada",
                UseCases = component.UseCases,
                Status = "Instalado",
                InstalledVersion = string.IsNullOrWhiteSpace(component.InstalledVersion) ? "Versión no informada" : component.InstalledVersion,
                Publisher = component.Publisher,
                InstallLocation = component.InstallLocation,
                DetectionSource = component.DetectionSource,
                SourceLabel = string.IsNullOrWhiteSpace(component.Publisher) ? "Detectado por Windows" : component.Publisher,
                SourceTrust = "Inventario local de Windows; no se modificará automáticamente",
                Description = component.Description,
                SimpleDescription = component.Description,
                WhenToInstall = component.Recommendation,
                WhenNotToInstall = component.RemovalAdvice,
                ProfileReason = component.Recommendation,
                PerformanceImpact = "Estar instalado no implica que quede ejecutándose. Normalmente se carga solo cuando un programa lo necesita.",
                RiskLevel = "Bajo si se conserva",
                IsComponentCatalog = true,
                IsInventoryOnly = true,
                Enabled = false,
                Selected = false,
                Recommended = false,
                Optional = false,
                RecommendedByProfile = false,
                IsCompatibleArchitecture = true,
                ArchitectureDisplay = "Detectado en el sistema",
                SelectionRelationship = "Elemento informativo: no participa en instalaciones masivas.",
                CompatibilityNotice = "PostFor lo muestra para completar el inventario, pero no recomienda quitarlo sin identificar primero qué programa lo usa."
            });
    }

    /// <summary>
    /// If any detection keyword appears in the installed name, the architecture policy alone
    /// decides the result. Otherwise the lowercase catalog `Id` picks a name rule. For example,
    /// "Microsoft Visual C++ 2015-2022 Redistributable (x64)" matches `vcredist` but not
    /// `vcredist-x86`.
    /// </summary>
    private static bool ComponentMatchesInstalledInventory(AppCatalogItem component, InstalledAppInfo app)
    {
        if (component.DetectionKeywords.Any(keyword => app.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return PostFor.Services.ComponentCompatibilityPolicy.MatchesInstalledArchitecture(component.Id, app.Name);
        string id = component.Id.ToLowerInvariant();
        string name = app.Name.ToLowerInvariant();
        return id switch
        {
            "vcredist" => name.Contains("visual c++") && name.Contains("x64") && ContainsCurrentVisualCppYear(name),
            "vcredist-x86" => name.Contains("visual c++") && name.Contains("x86") && ContainsCurrentVisualCppYear(name),
            "dotnet-desktop" => name.Contains("desktop runtime"),
            "dotnet-runtime" => name.Contains(".net runtime") && !name.Contains("desktop"),
            "dotnet-sdk" => name.Contains(".net sdk"),
            "aspnet-runtime" => name.Contains("asp.net core"),
            "webview2" => name.Contains("webview2"),
            "openal" => name.Contains("openal"),
            "xna" => name.Contains("xna framework"),
            "physx" => name.Contains("physx") && !name.Contains("legacy"),
            "physx-legacy" => name.Contains("physx") && name.Contains("legacy"),
            "java-jdk" => name.Contains("jdk") || name.Contains("openjdk") || name.Contains("temurin"),
            _ => component.Name.Length > 5 && name.Contains(component.Name.ToLowerInvariant())
        };
    }

    /// <summary>
    /// Only names that contain one of these four years count. An entry naming only another year
    /// does not match the `vcredist` rules.
    /// </summary>
    private static bool ContainsCurrentVisualCppYear(string value) => value.Contains("2015") || value.Contains("2017") || value.Contains("2019") || value.Contains("2022");

    /// <summary>
    /// The counter update is queued at Background priority instead of running inline, so it runs
    /// after higher-priority dispatcher work already pending from the same selection change.
    /// </summary>
    private void CatalogSelectionChanged(object sender, RoutedEventArgs e) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(UpdateCatalogCounters));

    /// <summary>
    /// Falls back to "Uso normal" when the combo is null, nothing is selected, or the selected
    /// item's content is not a string.
    /// </summary>
    private string GetSelectedComponentProfile() => (ComponentProfileCombo?.SelectedItem as ComboBoxItem)?.Content as string ?? "Uso normal";
}
