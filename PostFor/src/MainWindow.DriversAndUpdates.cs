/*
 * Runs the driver review tab, the restore point status, the app update flow and the tray lifecycle
 * of the main window. Grid events feed a filter over the default collection view. Checkbox changes
 * refresh a summary computed from the full _drivers list, and the install button sends the
 * selected, selectable items through ConfirmDriverBatchAsync. Update service events are marshalled
 * to the dispatcher and drive UpdateUpdateUi and ShowUpdateWindow. Closing the window only hides
 * it to the tray until _allowApplicationExit is set by RequestApplicationExit,
 * PrepareForSystemExit or ApplyDownloadedUpdateAsync; only then does MainWindow_Closing release
 * timers, tokens, events and services.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PostFor;

public partial class MainWindow
{
    private async void InstallSelectedDrivers_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(Services.PostForFeature.AutoInstallDrivers)) return;
        // The batch is taken from _drivers rather than the filtered view, so selected items hidden
        // by the current filter are still included.
        await ConfirmDriverBatchAsync("Instalar selección", _drivers.Where(d => d.Selected && d.IsSelectable).ToList(), "selección actual");
    }

    private async Task ConfirmDriverBatchAsync(string action, List<DriverReviewItem> drivers, string versionMode)
    {
        if (!EnsureGameSafeOperationAvailable("instalaciones de controladores"))
        {
            return;
        }

        if (drivers.Count == 0)
        {
            PostForDialog.Show("No hay controladores seleccionados que puedan instalarse de forma segura.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only these two install methods have an automatic path. The comparison ignores case, so
        // "amd official resolver" also matches.
        var automatic = drivers.Where(driver =>
            driver.InstallMethod.Equals("AMD Official Resolver", StringComparison.OrdinalIgnoreCase)
            || driver.InstallMethod.Equals("Official Catalog Tool", StringComparison.OrdinalIgnoreCase)).ToList();
        // The automatic path is all-or-nothing. For example, with three drivers of which two use
        // "AMD Official Resolver" and one uses another method, automatic.Count is 2 against 3, so
        // the batch falls through to the dialog and none is installed.
        if (automatic.Count == drivers.Count)
        {
            // Installs run one at a time in list order, each awaited before the next starts.
            foreach (var driver in automatic)
            {
                if (driver.InstallMethod.Equals("AMD Official Resolver", StringComparison.OrdinalIgnoreCase))
                {
                    await InstallAmdChipsetAsync(driver.OfficialUrl);
                }
                else
                {
                    await InstallPlatformToolAsync(driver);
                }
            }
            return;
        }

        // The preview lists at most the first eight drivers, while the count line in the message
        // still shows the full total.
        var preview = string.Join(Environment.NewLine, drivers.Take(8).Select(d => "- " + d.DeviceName + " | " + d.SourceVerification));
        var answer = PostForDialog.Show(
            $"Confirmar instalación de controladores\n\nAcción: {action}\nVersión: {versionMode}\nControladores: {drivers.Count}\nTamaño estimado: {EstimateDriverDownloadSize(drivers)}\n\nFuente:\n{preview}\n\nPostFor recomienda crear un punto de restauración antes de continuar.\n\nLa instalación automática solo se habilita cuando existe un instalador oficial verificado.",
            "Confirmar instalación de controladores",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        // No installer runs on this path. An OK answer is recorded in history as blocked by safe
        // mode, and Cancel or closing the dialog is recorded as cancelled.
        WriteHistory("Drivers", action, answer == MessageBoxResult.OK ? "Bloqueado por modo seguro" : "Cancelado", $"{drivers.Count} drivers evaluados. Modo: {versionMode}.");
        WriteLog($"Acción masiva de drivers solicitada: {action}. Drivers={drivers.Count}. Resultado={answer}.");
    }

    private async Task InstallPlatformToolAsync(DriverReviewItem driver)
    {
        var platform = _postFormatReadinessService.DetectPlatform(_currentProfile);
        // "INTEL_PLATFORM_TOOL" maps to the fixed id "intel-dsa". "OEM_PLATFORM_TOOL" uses the
        // catalog id of the detected platform. Any other kind passes an empty id.
        var toolId = driver.RecommendationKind.Equals("INTEL_PLATFORM_TOOL", StringComparison.OrdinalIgnoreCase)
            ? "intel-dsa"
            : driver.RecommendationKind.Equals("OEM_PLATFORM_TOOL", StringComparison.OrdinalIgnoreCase) ? platform.CatalogId : "";
        await ExecuteOfficialToolActionAsync(toolId, driver.OfficialUrl, driver.DeviceName);
    }

    private void DriverSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem can be null or another type while the grid is cleared or reloaded, so the
        // detail pane is left as it was in that case.
        if (DriversGrid.SelectedItem is DriverReviewItem driver)
        {
            UpdateDriverDetail(driver);
        }
    }

    private void DriverCheckChanged(object sender, RoutedEventArgs e)
    {
        UpdateDriverSelectionSummary();
    }

    private void ToggleAllDrivers_Click(object sender, RoutedEventArgs e)
    {
        // DriversGrid is checked for null because this can fire during XAML initialization, before
        // the named element is assigned.
        if (sender is not CheckBox checkBox || DriversGrid == null || DriversGrid.ItemsSource == null)
        {
            return;
        }

        // Iterating the default view means only rows that pass the current filter are changed.
        // Drivers hidden by the filter keep their Selected value.
        foreach (var driver in System.Windows.Data.CollectionViewSource.GetDefaultView(DriversGrid.ItemsSource).Cast<object>().OfType<DriverReviewItem>())
        {
            // Unchecking clears every visible row. Checking sets only the rows that are
            // IsSelectable, so a non-selectable driver is never ticked by this toggle.
            driver.Selected = checkBox.IsChecked == true && driver.IsSelectable;
        }
        UpdateDriverSelectionSummary();
    }

    private void DriverFilterChanged(object sender, EventArgs e)
    {
        if (DriversGrid == null || DriversGrid.ItemsSource == null)
        {
            return;
        }

        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(DriversGrid.ItemsSource);
        if (view == null)
        {
            return;
        }

        // DeferRefresh holds back the refresh until the using block ends, so the new Filter causes
        // a single refresh. Setting the same predicate again still re-runs it against the current
        // search text and combo value.
        using (view.DeferRefresh())
        {
            view.Filter = DriverFilter;
        }
        UpdateDriverSelectionSummary();
    }

    private bool DriverFilter(object obj)
    {
        if (obj is not DriverReviewItem item)
        {
            return false;
        }
        // Advanced items are always hidden. Otherwise an item is shown only if it can
        // auto-install, is principal, or has a confirmed problem; an item with all three false is
        // hidden whatever the search text or status filter.
        if (item.IsAdvanced || (!item.CanAutoInstall && !item.IsPrincipal && !item.HasConfirmedProblem))
        {
            return false;
        }

        var text = DriverSearchBox?.Text?.Trim() ?? "";
        var filter = (DriverStatusFilter?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Todos";
        // The search text is a case-insensitive substring match on any of four fields. For
        // example, "real" matches a Manufacturer of "Realtek" even when the device name does not
        // contain it.
        var matchesText = string.IsNullOrWhiteSpace(text)
            || item.DeviceName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || item.TechnicalDeviceName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || item.Manufacturer.Contains(text, StringComparison.OrdinalIgnoreCase)
            || item.Source.Contains(text, StringComparison.OrdinalIgnoreCase);
        // Combo labels are mapped to Status values or UseCases substrings. An unknown label falls
        // back to an exact, case-insensitive Status match on the label text itself.
        var matchesStatus = filter switch
        {
            "Todos" => true,
            "Necesarios" => item.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase),
            "Recomendados" => item.Status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase) || item.IsRecommendedAction,
            "Instalados" => item.Status.Equals("Instalado", StringComparison.OrdinalIgnoreCase),
            "Para juegos" => item.UseCases.Contains("Gaming", StringComparison.OrdinalIgnoreCase),
            "Para diseño" => item.UseCases.Contains("Diseño", StringComparison.OrdinalIgnoreCase) || item.UseCases.Contains("Edición de video", StringComparison.OrdinalIgnoreCase),
            "Sistema" => item.Status.Equals("Sistema", StringComparison.OrdinalIgnoreCase) || item.UseCases.Contains("Sistema", StringComparison.OrdinalIgnoreCase),
            "Periféricos" => item.UseCases.Contains("Periféricos", StringComparison.OrdinalIgnoreCase),
            "Opcionales" => item.Status.Equals("Opcional", StringComparison.OrdinalIgnoreCase),
            _ => item.Status.Equals(filter, StringComparison.OrdinalIgnoreCase)
        };

        return matchesText && matchesStatus;
    }

    private void UpdateDriverSelectionSummary()
    {
        // Counts come from every selected driver in _drivers, including ones the filter currently
        // hides, so the numbers can be larger than what the grid shows.
        var selected = _drivers.Where(d => d.Selected).ToList();
        DriverSelectedCountText.Text = $"{selected.Count} controladores seleccionados";
        DriverSelectedRecommendedText.Text = selected.Count(d => d.IsRecommendedAction).ToString();
        DriverSelectedMissingText.Text = selected.Count(d => d.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)).ToString();
        // The "outdated" figure counts the "Recomendado" status. Unlike the "Recomendados" filter,
        // it does not include items flagged only by IsRecommendedAction.
        DriverSelectedOutdatedText.Text = selected.Count(d => d.Status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase)).ToString();
        DriverSelectedOptionalText.Text = selected.Count(d => d.Status.Equals("Opcional", StringComparison.OrdinalIgnoreCase)).ToString();
        DriverSelectedSizeText.Text = EstimateDriverDownloadSize(selected);
        var selectable = selected.Count(d => d.IsSelectable);
        // The button is enabled when at least one selected driver is selectable, which matches the
        // set the install handler sends to ConfirmDriverBatchAsync.
        InstallSelectedDriversButton.IsEnabled = selectable > 0;
        InstallSelectedSubText.Text = $"{selectable} instalables de {selected.Count} seleccionados";
    }

    private void UpdateDriverDetail(DriverReviewItem item)
    {
        DriverDetailDeviceText.Text = item.DeviceName;
        // The technical name is appended only when it is present and differs from the display
        // name, ignoring case, so the same name is not shown twice.
        DriverDetailCategoryText.Text = string.IsNullOrWhiteSpace(item.TechnicalDeviceName) || item.TechnicalDeviceName.Equals(item.DeviceName, StringComparison.OrdinalIgnoreCase)
            ? $"{item.Category} | {item.Priority} | {item.UseCases}"
            : $"{item.Category} | {item.Priority} | {item.UseCases} | Técnico: {item.TechnicalDeviceName}";
        DriverDetailCurrentText.Text = item.CurrentVersion;
        DriverDetailLatestText.Text = item.LatestVersion;
        DriverDetailRiskText.Text = item.RiskLevel;
        DriverDetailActionText.Text = item.Recommendation;
        DriverDetailVerificationText.Text = item.SourceVerification;
        DriverDetailMessageText.Text = item.SimpleMessage;
        // The item is stored in the button's Tag, and OpenSelectedDriverOfficial_Click reads it
        // back from there.
        OpenDriverOfficialButton.Tag = item;
    }

    private void OpenSelectedDriverOfficial_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens until UpdateDriverDetail has placed a DriverReviewItem in the Tag.
        if (sender is Button { Tag: DriverReviewItem item })
        {
            // A URL is opened only when it is non-blank and passes IsAllowedOfficialDriverUrl.
            // Otherwise an explanation is shown and nothing is opened or installed.
            if (!string.IsNullOrWhiteSpace(item.OfficialUrl) && IsAllowedOfficialDriverUrl(item.OfficialUrl))
            {
                OpenUrl(item.OfficialUrl);
            }
            else
            {
                PostForDialog.Show("PostFor no tiene una fuente exacta y verificable para este controlador. No se abrirá ninguna búsqueda genérica ni se intentará instalar.", "Sin instalación automática segura", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// No real size is computed: an empty list gives "0 MB" and any non-empty list gives "No
    /// disponible".
    /// </summary>
    private static string EstimateDriverDownloadSize(IReadOnlyCollection<DriverReviewItem> drivers) => drivers.Count == 0 ? "0 MB" : "No disponible";

    private async Task LoadRestoreStatusAsync()
    {
        // The script returns one JSON object holding the raw shadowstorage text and the newest
        // restore point. When no restore point exists, LastRestorePoint serializes as null.
        const string script = """
            $ErrorActionPreference = 'SilentlyContinue'
            $protection = vssadmin list shadowstorage 2>$null | Out-String
            $last = Get-ComputerRestorePoint | Sort-Object CreationTime -Descending | Select-Object -First 1 CreationTime, Description, RestorePointType
            [ordered]@{
              ProtectionRaw = $protection
              LastRestorePoint = $last
            } | ConvertTo-Json -Depth 4
            """;

        try
        {
            // requireSuccess is false so that a partial or failing command still yields output to
            // parse. ExtractJsonPayload falls back to "{}" when no object can be taken from it.
            var output = await RunPowerShellAsync(script, requireSuccess: false);
            using var doc = JsonDocument.Parse(ExtractJsonPayload(output, "{}"));
            var root = doc.RootElement;
            var protection = Text(root, "ProtectionRaw");
            var last = Child(root, "LastRestorePoint");
            // Anything other than a JSON object, such as the null case, is shown as "No
            // confirmado".
            var lastText = last.ValueKind == JsonValueKind.Object
                ? $"{Text(last, "CreationTime", "fecha no disponible")} - {Text(last, "Description", "sin descripcion")}"
                : "No confirmado";
            // Protection counts as available only if the vssadmin text contains the English or
            // Spanish volume header. Output in any other language reads as not confirmed.
            RestoreStatusText.Text = protection.Contains("For volume", StringComparison.OrdinalIgnoreCase) || protection.Contains("Para el volumen", StringComparison.OrdinalIgnoreCase)
                ? $"Proteccion del sistema: disponible. Ultimo punto: {lastText}"
                : $"Proteccion del sistema: no confirmada. Ultimo punto: {lastText}. Puede requerir administrador.";
        }
        catch (Exception ex)
        {
            RestoreStatusText.Text = "No se pudo consultar restauración del sistema. Puede requerir permisos de administrador.";
            WriteLog("[Restauracion] Error consultando estado: " + ex);
        }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        OpenManagedFolder(_logDir);
        WriteHistory("Panel de Control", "Abrir logs", "Completado", "Se abrió la carpeta de logs.");
    }

    private void OpenCatalog_Click(object sender, RoutedEventArgs e)
    {
        ShowTextWindow("Fuentes usadas por PostFor", BuildCatalogsText());
        WriteHistory("Panel de Control", "Ver catálogos", "Completado", "Se mostraron los catálogos locales.");
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The check is awaited before the UI updates, so the dialog or update window reflects the
        // finished result, not an in-progress state.
        var state = await _updateService.CheckForUpdatesAsync(false);
        UpdateUpdateUi(state);
        if (state.Phase == Models.AppUpdatePhase.Available)
        {
            ShowUpdateWindow(state, force: true);
        }
        else
        {
            // Only the Error phase gets a warning icon. Current and any other non-available phase
            // use the information icon.
            PostForDialog.Show(state.Message, "Actualizaciones de PostFor", MessageBoxButton.OK, state.Phase == Models.AppUpdatePhase.Error ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        WriteHistory("Configuracion", "Buscar actualizaciones", "Completado", state.Message);
    }

    private async Task CheckForUpdatesOnStartupAsync()
    {
        var state = await _updateService.CheckForUpdatesAsync(true);
        if (state.Phase == Models.AppUpdatePhase.Available)
        {
            // The window is opened through the dispatcher because the code after the await is not
            // guaranteed to be on the UI thread. force is false, so a version already prompted is
            // not shown again.
            await Dispatcher.InvokeAsync(() => ShowUpdateWindow(state, force: false));
        }
    }

    private void UpdateService_StateChanged(object? sender, Models.AppUpdateState state)
    {
        // The service may raise this from a background thread, so the UI update is posted to the
        // dispatcher and not awaited.
        _ = Dispatcher.InvokeAsync(() => UpdateUpdateUi(state));
    }

    private void UpdateService_AutomaticUpdateAvailable(object? sender, Models.AppUpdateState state)
    {
        _ = Dispatcher.InvokeAsync(() => ShowUpdateWindow(state, force: false));
    }

    private void UpdateUpdateUi(Models.AppUpdateState state)
    {
        SidebarVersionText.Text = "v" + state.InstalledVersion;
        InstalledAppVersionText.Text = state.InstalledVersion;
        if (state.Phase is Models.AppUpdatePhase.Available or Models.AppUpdatePhase.Current or Models.AppUpdatePhase.Error)
        {
            // The check time is stamped only for phases that end a check. Checking, Downloading
            // and Applying leave the previous time shown.
            LastUpdateCheckText.Text = $"Hoy, {DateTime.Now:HH:mm}";
        }
        UpdateChannelText.Text = state.Channel;
        AvailableAppVersionText.Text = state.AvailableVersion;
        AppUpdateStatusText.Text = state.Message;
        AppUpdateProgress.Value = state.Progress;
        // During Applying the bar is indeterminate because no progress value is meaningful. In
        // Checking and Downloading it shows state.Progress.
        AppUpdateProgress.IsIndeterminate = state.Phase == Models.AppUpdatePhase.Applying;
        AppUpdateProgress.Visibility = state.Phase is Models.AppUpdatePhase.Checking or Models.AppUpdatePhase.Downloading or Models.AppUpdatePhase.Applying
            ? Visibility.Visible
            : Visibility.Collapsed;
        CheckAppUpdatesButton.IsEnabled = state.CanCheck;
        // The same button either starts a download (Available) or applies one already downloaded
        // (Downloaded), and its label follows that choice.
        DownloadAppUpdateButton.IsEnabled = state.Phase is Models.AppUpdatePhase.Available or Models.AppUpdatePhase.Downloaded;
        DownloadAppUpdateButton.Content = state.Phase == Models.AppUpdatePhase.Downloaded ? "Reiniciar y actualizar" : "Actualizar ahora";
        ApplyUpdateLaterButton.IsEnabled = state.Phase == Models.AppUpdatePhase.Available;
        CancelAppUpdateButton.Visibility = state.CanCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowUpdateWindow(Models.AppUpdateState state, bool force)
    {
        if (state.Phase != Models.AppUpdatePhase.Available)
        {
            return;
        }

        // Automatic prompts are shown once per available version, compared case-insensitively.
        // Only a manual check passes force to show the same version again.
        if (!force && string.Equals(_lastPromptedUpdateVersion, state.AvailableVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // An open update window is brought to the front rather than opening a second one.
        if (_updateWindow?.IsVisible == true)
        {
            _updateWindow.Activate();
            return;
        }

        // The version is recorded before the dialog opens, so events raised while it is showing do
        // not prompt again for the same version.
        _lastPromptedUpdateVersion = state.AvailableVersion;
        _updateWindow = new UpdateAvailableWindow(_updateService) { Owner = this };
        // Clearing the field on close lets a later prompt create a new window. ShowDialog blocks
        // this method until the window closes.
        _updateWindow.Closed += (_, _) => _updateWindow = null;
        _updateWindow.ShowDialog();
    }

    private async void DownloadAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        // When a download already finished, the click goes straight to applying it without
        // downloading again.
        if (_updateService.State.Phase == Models.AppUpdatePhase.Downloaded)
        {
            await ApplyDownloadedUpdateAsync();
            return;
        }

        var state = await _updateService.DownloadUpdateAsync();
        if (state.Phase == Models.AppUpdatePhase.Downloaded)
        {
            await ApplyDownloadedUpdateAsync();
        }
    }

    private async Task ApplyDownloadedUpdateAsync()
    {
        // If ApplyNow reports failure the app keeps running. Otherwise it waits about 1.1 seconds,
        // then sets the exit flag before Shutdown so MainWindow_Closing does not cancel the close
        // and hide to the tray.
        if (!_updateService.ApplyNow()) return;
        await Task.Delay(1100);
        _allowApplicationExit = true;
        System.Windows.Application.Current.Shutdown();
    }

    private async void ApplyUpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // applyOnExit asks the service to apply the download at shutdown, and MainWindow_Closing
        // calls PrepareApplyOnExit for that. The message appears only when the download actually
        // reached Downloaded.
        var state = await _updateService.DownloadUpdateAsync(applyOnExit: true);
        if (state.Phase == Models.AppUpdatePhase.Downloaded)
        {
            PostForDialog.Show("La actualizacion se descargó y se aplicara al cerrar PostFor. La app se abrira de nuevo automaticamente.", "Actualizacion lista", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void CancelAppUpdate_Click(object sender, RoutedEventArgs e)
    {
        _updateService.CancelDownload();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Without the flag, closing is cancelled and the window hides to the tray, so the close
        // button never ends the process by itself.
        if (!_allowApplicationExit)
        {
            e.Cancel = true;
            HideToSystemTray();
            return;
        }

        // Cleanup runs only on a real exit. Each token source is cancelled before it is disposed
        // and then set to null so it is not used again.
        _healthRuntimeTimer.Stop();
        _catalogRefreshDebounceCts?.Cancel();
        _catalogRefreshDebounceCts?.Dispose();
        _catalogRefreshDebounceCts = null;
        _uiWatchdogCts?.Cancel();
        _uiWatchdogCts?.Dispose();
        _uiWatchdogCts = null;
        // SystemEvents is static and keeps its handlers alive, so the handler is removed to drop
        // the reference to this window.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        // The apply-on-exit preparation runs before the service is disposed, while the service is
        // still usable.
        _updateService.PrepareApplyOnExit();
        _updateService.Dispose();
        _trayIconService?.Dispose();
        _trayIconService = null;
    }

    private void InitializeTrayIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "branding", "PostFor.ico");
            _trayIconService = new Services.TrayIconService(iconPath);
            // Tray events are posted with BeginInvoke so the window is always touched on its
            // dispatcher thread.
            _trayIconService.OpenRequested += (_, _) => Dispatcher.BeginInvoke(RestoreFromBackground);
            _trayIconService.SettingsRequested += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                RestoreFromBackground();
                NavigateToTab("Configuración");
            });
            _trayIconService.ExitRequested += (_, _) => Dispatcher.BeginInvoke(RequestApplicationExit);
            WriteLog("[Background] Icono de bandeja inicializado.");
        }
        catch (Exception ex)
        {
            // A tray failure is only logged. _trayIconService may then stay null, which is why
            // later uses go through the null-conditional operator.
            WriteLog("[Background] No se pudo inicializar el icono de bandeja: " + ex.Message);
        }
    }

    private void HideToSystemTray()
    {
        // Returns early if already hidden, so a repeated close does not enter low-resource mode
        // twice or write the log line again.
        if (!IsVisible)
        {
            return;
        }

        _isRunningInBackground = true;
        ShowInTaskbar = false;
        Hide();
        // The cadence update runs after _isRunningInBackground is set, so it sees the background
        // state.
        UpdateHealthRuntimeCadence();
        Services.BackgroundResourceService.EnterLowResourceMode();
        WriteLog("[Background] Ventana oculta. Monitoreo liviano activo.");
    }

    internal void RestoreFromBackground()
    {
        // Called from outside the UI thread, the method reposts itself to the dispatcher and
        // returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RestoreFromBackground);
            return;
        }

        _isRunningInBackground = false;
        Services.BackgroundResourceService.LeaveLowResourceMode();
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting Topmost on and then off brings the window in front of others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
        UpdateHealthRuntimeCadence();
        WriteLog("[Background] Ventana restaurada desde la bandeja.");
    }

    internal void PrepareForSystemExit()
    {
        // Only sets the flag. A close started afterwards then goes through full cleanup instead of
        // hiding to the tray.
        _allowApplicationExit = true;
    }

    private void RequestApplicationExit()
    {
        var answer = PostForDialog.Show(
            "Al salir, PostFor dejara de monitorear cierres, tirones y saturaciones del PC.\n\nQuieres salir de PostFor?",
            "Salir de PostFor",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is set before Close so that MainWindow_Closing runs its cleanup instead of
        // cancelling and hiding.
        _allowApplicationExit = true;
        Close();
    }

    private void ShowLocations_Click(object sender, RoutedEventArgs e)
    {
        ShowTextWindow("Ubicaciones de inicio revisadas", BuildStartupLocationsText());
        WriteHistory("Panel de Control", "Ver ubicaciones de inicio", "Completado", "Se mostraron las ubicaciones revisadas.");
    }

    private async void ReloadStartupApps_Click(object sender, RoutedEventArgs e)
    {
        await RunUiAction("Analizando apps de inicio...", LoadStartupAppsAsync);
        WriteLog("Apps de inicio recargadas.");
        WriteHistory("Panel de Control", "Recargar inicio", "Completado", "Se revisaron las aplicaciones configuradas para abrirse con Windows.");
    }

    private void ExportStartupReport_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder already exists, so the reports folder can be
        // missing on first export.
        Directory.CreateDirectory(_downloadWorkspaceService.ReportsRoot);
        // The file name includes the time to the second, so an export in a new second never
        // overwrites an earlier report.
        var path = Path.Combine(_downloadWorkspaceService.ReportsRoot, $"postfor-inicio-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt");
        File.WriteAllText(path, BuildStartupReport(), System.Text.Encoding.UTF8);
        PostForDialog.Show("Reporte exportado:\n" + path, AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        WriteLog("[StartupManager] Reporte exportado: " + path);
        WriteHistory("Panel de Control", "Exportar reporte de inicio", "Completado", path);
    }

    private void GoDrivers_Click(object sender, RoutedEventArgs e) => NavigateToTab("Controladores");
    private void GoApps_Click(object sender, RoutedEventArgs e) => NavigateToTab("Aplicaciones");
    private void GoComponents_Click(object sender, RoutedEventArgs e) => NavigateToTab("Componentes");
    private void GoRestoration_Click(object sender, RoutedEventArgs e) => NavigateToTab("Restauración");
    private void GoTools_Click(object sender, RoutedEventArgs e) => NavigateToTab("Herramientas");
    private void GoControl_Click(object sender, RoutedEventArgs e) => NavigateToTab("Panel de Control");
    private void GoLogs_Click(object sender, RoutedEventArgs e) => NavigateToTab("Registro");
    private void GoSettings_Click(object sender, RoutedEventArgs e) => NavigateToTab("Configuración");
    /// <summary>
    /// The safety center opens as a modal dialog owned by this window and receives WriteLog so it
    /// can write to the same log.
    /// </summary>
    private void OpenSafetyCenter_Click(object sender, RoutedEventArgs e) =>
        new SafetyCenterWindow(_emergencyRecoveryService, _performanceSessionMonitor, _changeTimelineService, WriteLog) { Owner = this }.ShowDialog();
}
