/*
 * Hosts the main window's health and driver actions: a guarded vendor chipset install, guidance
 * and help dialogs, checked links to official pages, and a timer-driven runtime health refresh.
 * The chipset install runs a fixed series of checks, asks the user to confirm, and only then opens
 * a safety transaction before it downloads and launches anything. The runtime refresh reads a
 * usage sample and feeds it to the balance analysis and the session monitor. It forwards new
 * incidents to the technical error queue and telemetry, then redraws the Health controls. Methods
 * share `_currentProfile`, `_currentHealthReport`, `_runtimeRefreshRunning` and
 * `_lastNotifiedIncidentCount`.
 */
using PostFor.Models;
using PostFor.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PostFor;

public partial class MainWindow
{
    /// <summary>
    /// The checks run in this order: the feature gate, the game-safe gate, platform detection, the
    /// portable/OEM rule, an already-installed check, installer resolution and user confirmation.
    /// Each early return happens before any transaction exists, so leaving at those points records
    /// nothing. After confirmation the transaction captures a driver snapshot and requests a
    /// restore point, and only then does the download and signature check run. The installer is
    /// launched elevated, and the transaction is left awaiting verification instead of being marked
    /// successful.
    /// </summary>
    private async Task InstallAmdChipsetAsync(string officialPageUrl)
    {
        if (!RequireFeature(PostForFeature.AutoInstallDrivers)) return;
        if (!EnsureGameSafeOperationAvailable("instalaciones de drivers")) return;
        // Declared outside the try so the catch blocks can mark it failed; it stays null when the
        // failure happens before `BeginAsync`, and in that case there is nothing to mark.
        SafeChangeTransaction? safetyTransaction = null;
        try
        {
            var platform = _postFormatReadinessService.DetectAmdPlatform(_currentProfile);
            // Both conditions are required: a platform detected as the vendor's but with a blank
            // chipset name is refused as well, so no package is chosen by guesswork.
            if (!platform.IsAmd || string.IsNullOrWhiteSpace(platform.Chipset))
            {
                PostForDialog.Show("PostFor no pudo identificar una plataforma AMD exacta. No se descargará ningún paquete por suposición.",
                    "Chipset no confirmado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // For portable machines nothing is downloaded; the page opens only if it passes exact
            // official-URL validation inside `OpenVerifiedReadinessUrl`.
            if (platform.IsPortable)
            {
                PostForDialog.Show("Este equipo fue detectado como portátil/OEM. Para evitar mezclar controladores, PostFor exige el paquete exacto del fabricante del equipo y no instalará el paquete genérico automáticamente.",
                    "Se prioriza el fabricante del equipo", MessageBoxButton.OK, MessageBoxImage.Information);
                OpenVerifiedReadinessUrl(officialPageUrl);
                return;
            }
            // An existing installation stops the flow and reports the installed version from the
            // out parameter; nothing is reinstalled.
            if (_postFormatReadinessService.IsAmdChipsetSoftwareInstalled(out var installedChipset))
            {
                PostForDialog.Show($"AMD Chipset Software {installedChipset} ya está instalado. PostFor no lo reinstalará sin una razón confirmada.",
                    "Chipset AMD instalado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            StatusText.Text = "Verificando el instalador oficial de AMD...";
            // The caller's URL takes precedence, and a blank or whitespace argument falls back to
            // the platform's detected page, so "" resolves from `platform.OfficialPageUrl`.
            var resolved = await _postFormatReadinessService.ResolveAmdChipsetInstallerAsync(string.IsNullOrWhiteSpace(officialPageUrl) ? platform.OfficialPageUrl : officialPageUrl);
            var confirmation = PostForDialog.Show(
                $"PostFor identificó esta plataforma:\n\nSocket: {platform.Socket}\nChipset: {platform.Chipset}\nPlaca: {_currentProfile.Motherboard.Model}\n\n" +
                $"Página oficial comprobada:\n{resolved.OfficialPageUrl}\n\nArchivo exacto que se descargará:\n{resolved.InstallerUrl}\n\n" +
                "Antes de abrirlo, PostFor guardará una copia del estado actual de los drivers y comprobará que la firma digital pertenezca a Advanced Micro Devices. El instalador oficial decidirá qué componentes compatibles ofrece; PostFor no seleccionará paquetes ocultos.",
                "Instalar AMD Chipset Driver", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            // Any result other than OK, including closing the dialog, ends the flow here, before
            // the transaction or any download.
            if (confirmation != MessageBoxResult.OK) { StatusText.Text = "Instalación de chipset cancelada"; return; }
            StatusText.Text = "Guardando el estado actual de los controladores...";
            // Runs before the download so the driver snapshot describes the state before any
            // installer file exists. The item Id is lowercased, so chipset "X670" becomes
            // "amd-chipset-x670".
            safetyTransaction = await _safeChangeTransactionService.BeginAsync(new SafeChangeRequest
            {
                Module = "Drivers", Action = "Instalar AMD Chipset " + platform.Chipset,
                Description = "Paquete oficial de chipset resuelto para la plataforma AMD detectada.",
                RiskLevel = "Alto", CaptureDriverSnapshot = true, RequestRestorePoint = true,
                Items = [new SafeChangeItem { Id = ("amd-chipset-" + platform.Chipset).ToLowerInvariant(), Name = "AMD Chipset Driver " + platform.Chipset, Kind = "OfficialDriverInstaller", Source = "AMD oficial", SourceReference = resolved.InstallerUrl, WasInstalledBefore = false }]
            });
            // An empty string when no before-state was captured; the path is used only in the log
            // and history text.
            var snapshot = safetyTransaction.Before?.DriverSnapshotPath ?? string.Empty;
            StatusText.Text = "Descargando y verificando la firma de AMD...";
            // The file goes to the drivers download workspace. An exception thrown here reaches
            // the general catch, which marks the transaction failed and opens no installer.
            var installerPath = await _postFormatReadinessService.DownloadAndVerifyAmdChipsetInstallerAsync(resolved, _downloadWorkspaceService.GetPath(DownloadCategory.Drivers));
            WriteLog($"[Drivers] AMD Chipset verificado. Página={resolved.OfficialPageUrl}; instalador={resolved.InstallerUrl}; snapshot={snapshot}; archivo={installerPath}");
            WriteHistory("Drivers", "Preparar AMD Chipset " + platform.Chipset, "Firma verificada", "Fuente: " + resolved.InstallerUrl + ". Snapshot: " + snapshot);
            // The "runas" verb with shell execute asks Windows for elevation; if the user
            // declines, a Win32Exception goes to the second catch. Process.Start does not wait for
            // the installer to finish.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty });
            // The outcome is unknown at this point because the installer runs on its own, so the
            // result is confirmed later by re-analysing the PC.
            await _safeChangeTransactionService.MarkAwaitingVerificationAsync(safetyTransaction, "El instalador oficial y firmado de AMD se abrió. El resultado se confirmará después de completar el asistente y volver a analizar el PC.");
            StatusText.Text = "Instalador oficial de AMD abierto";
            PostForDialog.Show("Se abrió el instalador oficial y firmado de AMD. Revisa los componentes detectados por AMD y completa el asistente. Reinicia Windows si el instalador lo solicita; después vuelve a Analizar en PostFor para confirmar el resultado.", "AMD Chipset Driver", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (GameSafeModeOperationBlockedException ex)
        {
            // A block by game-safe mode only updates the status and the log with the protection
            // name; no dialog is shown.
            StatusText.Text = "Instalación aplazada durante " + ex.State.ProtectionName;
            WriteLog("[Drivers] AMD Chipset pausado por modo juego seguro: " + ex.State.ProtectionName + ".");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ElevatedPowerShell.CancelledByUser)
        {
            StatusText.Text = "Permiso de administrador cancelado";
            WriteLog("[Drivers] El usuario canceló la elevación para AMD Chipset.");
            // The transaction is normally present here because elevation is requested only at
            // Process.Start, after `BeginAsync`.
            if (safetyTransaction is not null)
                await _safeChangeTransactionService.MarkFailedAsync(safetyTransaction, "La instalación no comenzó porque se canceló el permiso de administrador.", "Windows devolvió el código 1223 antes de abrir el instalador.");
        }
        catch (Exception ex)
        {
            StatusText.Text = "No se pudo preparar AMD Chipset";
            WriteLog($"[Drivers] ERROR preparando AMD Chipset: {ex}");
            // The fallback page comes from the caller's argument, not from the resolved URL, and
            // still passes through exact-URL validation.
            if (safetyTransaction is not null)
                await _safeChangeTransactionService.MarkFailedAsync(safetyTransaction, "La instalación se detuvo antes de completar todas las comprobaciones.", ex.Message);
            PostForDialog.Show("PostFor no instaló nada porque no pudo completar todas las comprobaciones de seguridad.\n\nPuedes revisar la página oficial del fabricante o intentarlo nuevamente más tarde.",
                "Instalación detenida por seguridad", MessageBoxButton.OK, MessageBoxImage.Warning);
            OpenVerifiedReadinessUrl(officialPageUrl);
        }
    }

    /// <summary>
    /// Shows the configured speed next to the module's reported speed so the user can compare them;
    /// either value may be null and then shows as unavailable. The hardware probe is null when no
    /// health report exists, so the slot and channel lines fall back to "not confirmed" text.
    /// Nothing in firmware is changed.
    /// </summary>
    private void ShowPostFormatMemoryGuidance()
    {
        var hardware = _currentHealthReport?.HardwareProbe;
        var configured = _currentProfile.Ram.ConfiguredSpeedMhz;
        var reported = _currentProfile.Ram.ReportedSpeedMhz;
        PostForDialog.Show(
            $"PostFor encontró {_currentProfile.Ram.ModuleCount} módulo(s) y {hardware?.RamSlotSummary ?? "no pudo confirmar el total de ranuras"}.\n\n" +
            $"Velocidad configurada por Windows: {(configured is null ? "no disponible" : configured + " MT/s")}\n" +
            $"Velocidad del módulo reportada por Windows: {(reported is null ? "no disponible" : reported + " MT/s")}\n" +
            $"Canales: {hardware?.RamChannelStatus ?? "no confirmado"}\n\n" +
            "Si la velocidad configurada es menor que la velocidad reportada por el módulo, un perfil de memoria puede estar desactivado o existir un límite de CPU/placa. PostFor no cambia BIOS: muestra la evidencia para evitar aplicar un perfil incompatible. Si la configurada es mayor que la base reportada, un perfil de mayor velocidad probablemente ya está activo.",
            "Memoria RAM: comprobación segura", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Yes launches the vendor control panel through `StartShell`, No opens the guide only if the
    /// URL validates, and Cancel or closing the dialog does nothing.
    /// </summary>
    private void OpenNvidiaResizableBarCheck(string officialUrl)
    {
        var choice = PostForDialog.Show("La confirmación fiable de Resizable BAR para una GPU NVIDIA está en Panel de control NVIDIA > Ayuda > Información del sistema > Resizable BAR.\n\nPostFor no lo marcará como activo usando una clave de registro no documentada.\n\nSí: abrir Panel de control NVIDIA.\nNo: abrir la guía oficial de NVIDIA.",
            "Comprobar Resizable BAR", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
        if (choice == MessageBoxResult.Yes) StartShell("nvcplui.exe");
        else if (choice == MessageBoxResult.No) OpenVerifiedReadinessUrl(officialUrl);
    }
    /// <summary>
    /// Opens a URL only if it passes exact official-URL validation; otherwise it explains the
    /// rejection reason and opens nothing, with no fallback search.
    /// </summary>
    private void OpenVerifiedReadinessUrl(string url)
    {
        var validation = _linkValidationService.ValidateExactOfficialUrl(url);
        if (validation.IsValid) OpenUrl(url);
        else PostForDialog.Show("No hay una página oficial exacta verificada para esta acción. " + validation.Reason + "\n\nPostFor no abrirá Google, resultados de búsqueda ni sitios de terceros.",
            "Fuente exacta no disponible", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Switches to the drivers tab and pre-fills the search with the first vendor name found in the
    /// combined title and evidence. Names are tested case-insensitively in the order written, so
    /// text that contains both the first and the third name yields the first. When no name matches,
    /// the search box is cleared.
    /// </summary>
    private void NavigateToDriversForHealthItem(string title, string evidence)
    {
        NavigateToTab("Controladores");
        var text = title + " " + evidence;
        DriverSearchBox.Text = text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA" :
            text.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD" :
            text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" :
            text.Contains("Realtek", StringComparison.OrdinalIgnoreCase) ? "Realtek" : string.Empty;
    }

    /// <summary>
    /// Informational only: shows how the data is gathered, then writes a log line and a history
    /// entry; nothing is downloaded.
    /// </summary>
    private void ShowSafeMonitoringSources_Click(object? sender, RoutedEventArgs e)
    {
        PostForDialog.Show(
            "PostFor obtiene los datos directamente desde Windows y las herramientas oficiales ya instaladas. No necesitas instalar otra aplicación para usar la sección Salud.\n\nSe revisan el rendimiento, los discos, la tarjeta gráfica, la red y los errores registrados por Windows. Si un fabricante no permite leer un dato, PostFor lo muestra como no disponible en lugar de inventar una estimación.",
            "Cómo se obtienen los datos", MessageBoxButton.OK, MessageBoxImage.Information);
        WriteLog("[Health] Usuario revisó fuentes seguras de monitoreo. No se descargó ningún proveedor externo.");
        WriteHistory("Salud", "Ver fuentes seguras de monitoreo", "Informativo",
            "PostFor usa Windows y herramientas oficiales instaladas; no descarga proveedores externos de sensores.");
    }

    /// <summary>
    /// Clears the incompatible-apps checkbox before `LoadCatalog`, so the reload sees the cleared
    /// state, then records the navigation in the log and history.
    /// </summary>
    private void OpenOfficialMonitoringTools_Click(object sender, RoutedEventArgs e)
    {
        NavigateToTab("Aplicaciones");
        ShowIncompatibleAppsCheck.IsChecked = false;
        LoadCatalog();
        StatusText.Text = "Revisa herramientas oficiales compatibles en Aplicaciones.";
        WriteLog("[Health] Usuario abrió herramientas oficiales compatibles desde Salud.");
        WriteHistory("Salud", "Abrir herramientas oficiales", "Abierto",
            "Se abrió Aplicaciones para instalar herramientas oficiales compatibles con el hardware detectado.");
    }

    /// <summary>
    /// Builds the dialog from the item's description and benefit, with the item title as the
    /// caption.
    /// </summary>
    private static void ShowHealthRecommendationDetails(HealthRecommendationItem item)
        => PostForDialog.Show(item.SimpleDescription + "\n\nResultado esperado:\n" + item.Benefit + "\n\nPostFor no modificará la BIOS ni el hardware automáticamente.",
            item.Title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Does nothing when no health report exists yet. Each unavailable metric becomes one block,
    /// and blocks are separated by a blank line; an empty list gives an empty dialog body.
    /// </summary>
    private void ShowUnavailableHealthMetrics_Click(object sender, RoutedEventArgs e)
    {
        if (_currentHealthReport is null) return;
        PostForDialog.Show(string.Join("\n\n", _currentHealthReport.UnavailableMetrics.Select(metric =>
            $"{metric.Name}\n{metric.Reason}\nImpacto: {metric.ImpactOnScore}\nCómo comprobar: {metric.PossibleSolution}")),
            "Datos no disponibles", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Controls are redrawn only while the window is visible and not minimized; a hidden window
    /// still samples and processes incidents.
    /// </summary>
    private async void HealthRuntimeTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshRuntimeHealthAsync(IsVisible && WindowState != WindowState.Minimized);
    }

    /// <summary>
    /// The flag is set before the first await and cleared in finally, so a tick that arrives during
    /// a running refresh returns at once instead of overlapping it. Each pass reads one sample,
    /// feeds the balance analysis and the session monitor, forwards new incidents, then redraws the
    /// panels if requested.
    /// </summary>
    private async Task RefreshRuntimeHealthAsync(bool updateVisibleControls = true)
    {
        if (_runtimeRefreshRunning) return;
        _runtimeRefreshRunning = true;
        try
        {
            var gameSafeMode = GameSafeModeService.Shared.Refresh();
            // The timer period depends on the game-safe state and is assigned only when it differs
            // from the current period.
            var healthRuntimeInterval = HealthRuntimeInterval(gameSafeMode.IsActive);
            if (_healthRuntimeTimer.Interval != healthRuntimeInterval) _healthRuntimeTimer.Interval = healthRuntimeInterval;
            // Background-safe means running in the background, hidden, or minimized.
            var backgroundSafeMode = _isRunningInBackground || !IsVisible || WindowState == WindowState.Minimized;
            // Detailed collection is also skipped when the Health page is not selected or
            // game-safe mode is active; only the passive reader is used then.
            var skipDetailedCollection = gameSafeMode.IsActive || backgroundSafeMode || !IsHealthPageSelected();
            _trayIconService?.SetGameSafeMode(gameSafeMode);
            var sample = skipDetailedCollection
                ? await RuntimeUsageService.ReadPassiveAsync()
                : await RuntimeUsageService.ReadAsync();
            // Stored on every successful pass, even when controls are not updated.
            _lastRuntimeSnapshot = sample;
            if (updateVisibleControls)
            {
                SetRuntimeMetric(HealthCpuUsageText, HealthCpuUsageBar, sample.CpuUsagePercent);
                // Temperatures show no decimals, so 63.6 becomes "64 °C"; null shows "Sin datos".
                HealthCpuTemperatureText.Text = sample.CpuTemperatureCelsius is null ? "Sin datos" : $"{sample.CpuTemperatureCelsius.Value:0} °C";
                SetRuntimeMetric(HealthRamUsageText, HealthRamUsageBar, sample.RamUsagePercent);
                SetRuntimeMetric(HealthGpuUsageText, HealthGpuUsageBar, sample.GpuUsagePercent);
                HealthGpuTemperatureText.Text = sample.GpuTemperatureCelsius is null ? "Sin datos" : $"{sample.GpuTemperatureCelsius.Value:0} °C";
                // The source tooltip is set only when a GPU temperature exists and is cleared
                // otherwise.
                HealthGpuTemperatureText.ToolTip = sample.GpuTemperatureCelsius is null ? null : sample.GpuTemperatureSource;
                SetRuntimeMetric(HealthDiskUsageText, HealthDiskUsageBar, sample.DiskUsagePercent);
                HealthNetworkUsageText.Text = sample.NetworkThroughputText;
                HealthNetworkLinkSpeedText.Text = sample.NetworkLinkSpeedText;
                HealthGpuUsageText.ToolTip = "Uso informado por Windows o por el fabricante de la tarjeta gráfica.";
                HealthDiskUsageText.ToolTip = "Actividad actual informada por Windows.";
                HealthNetworkUsageText.ToolTip = "Tráfico utilizado en este momento. No corresponde a una prueba de velocidad de Internet.";
                HealthNetworkLinkSpeedText.ToolTip = string.IsNullOrWhiteSpace(sample.NetworkInterfaceName) ? sample.NetworkUsageSource : $"Interfaz: {sample.NetworkInterfaceName}";
            }
            // In the background no sample is added to the balance analysis; an Unavailable result
            // is shown instead. Game-safe mode alone does not stop sampling.
            var balance = backgroundSafeMode
                ? SystemBalanceResult.Unavailable("Monitoreo pasivo", "PostFor pausó el análisis detallado porque está en segundo plano.")
                : _systemBalanceAnalysis.AddSample(sample);
            // Game-safe mode always captures, even in the background, so a minimized window with a
            // game running still records session data. The background summary is used only when
            // game-safe mode is off.
            var session = gameSafeMode.IsActive
                ? await _performanceSessionMonitor.CaptureAsync(sample)
                : backgroundSafeMode
                    ? _performanceSessionMonitor.BuildBackgroundSafeSummary()
                    : await _performanceSessionMonitor.CaptureAsync(sample);
            // Results are attached to the report only when one exists; without a report they are
            // only displayed.
            if (_currentHealthReport is not null)
            {
                _currentHealthReport.BalanceAnalysis = balance;
                _currentHealthReport.SessionMonitoring = session;
            }
            // Only incidents beyond the last notified count are forwarded, picked by position in
            // the incident list. For example, with 3 already notified and a count of 5, `Skip(3)`
            // yields the last two. `Math.Max` keeps the skip count from going negative.
            if (session.IncidentCount > _lastNotifiedIncidentCount)
            {
                var newIncidents = _performanceSessionMonitor.GetIncidents()
                    .Skip(Math.Max(0, _lastNotifiedIncidentCount))
                    .ToList();
                foreach (var incident in newIncidents)
                {
                    // An incident type that contains "cerr" in any case is classed as an external
                    // app crash with severity "error"; every other type is a performance incident
                    // with severity "warning".
                    var kind = incident.Type.Contains("cerr", StringComparison.OrdinalIgnoreCase)
                        ? "external_app_crash"
                        : "performance_incident";
                    TechnicalErrorQueue.EnqueueExternalIncident(
                        incident.Timestamp, kind, incident.ProcessName,
                        incident.Summary, incident.Evidence, kind == "external_app_crash" ? "error" : "warning");
                }
                // Sending runs without being awaited; the task is discarded and this method does
                // not observe its outcome.
                _ = _anonymousTelemetryService.SendPendingErrorsAsync();
                // The tray shows only the most recent new incident, and only while running in the
                // background.
                if (_isRunningInBackground)
                {
                    var latestIncident = newIncidents.LastOrDefault();
                    if (latestIncident is not null)
                        _trayIconService?.ShowIncident(latestIncident.Type, latestIncident.ProcessName);
                }
            }
            // The baseline follows the monitor's count on every successful pass. If the monitor
            // was reset and its count fell to 0, one new incident is compared with 0 and notified.
            _lastNotifiedIncidentCount = session.IncidentCount;
            if (updateVisibleControls)
            {
                UpdateSystemBalancePanel(balance);
                UpdateSessionMonitoringPanel(session);
            }
        }
        catch (Exception ex)
        {
            // On failure the error is logged and queued. The notified count is left unchanged, and
            // visible metrics are blanked so stale values are not shown.
            WriteLog("[Health] No se pudo actualizar monitoreo en tiempo real: " + ex.Message);
            QueueTechnicalError(ex, "health_runtime", "runtime-monitor");
            if (updateVisibleControls)
            {
                HealthCpuUsageText.Text = "Sin datos";
                HealthCpuTemperatureText.Text = "Sin datos";
                HealthRamUsageText.Text = "Sin datos";
                HealthGpuUsageText.Text = "Sin datos";
                HealthGpuTemperatureText.Text = "Sin datos";
                HealthDiskUsageText.Text = "Sin datos";
                HealthNetworkUsageText.Text = "Sin datos";
                HealthNetworkLinkSpeedText.Text = "Velocidad del enlace: sin datos";
                HealthCpuUsageBar.Value = 0;
                HealthRamUsageBar.Value = 0;
                HealthGpuUsageBar.Value = 0;
                HealthDiskUsageBar.Value = 0;
            }
        }
        finally
        {
            // Cleared even after an exception, so the next tick can run.
            _runtimeRefreshRunning = false;
        }
    }

    /// <summary>
    /// Shows "Sin datos" with an empty bar for null. Otherwise the text is rounded to a whole
    /// percent, so 42.7 shows "43%", while the bar gets the unrounded value.
    /// </summary>
    private static void SetRuntimeMetric(TextBlock text, ProgressBar bar, double? value)
    {
        if (value is null)
        {
            text.Text = "Sin datos";
            bar.Value = 0;
            return;
        }
        text.Text = $"{value.Value:0}%";
        bar.Value = value.Value;
    }

    private void StartBalanceMeasurement_Click(object sender, RoutedEventArgs e)
    {
        // The analysis is reset before the placeholder result is shown, so later samples start a
        // new measurement; the placeholder is stored in the report when one exists.
        _systemBalanceAnalysis.Reset();
        var result = new SystemBalanceResult
        {
            Status = "Midiendo",
            Summary = "Abre tu juego o programa habitual y úsalo durante unos 30 segundos.",
            Evidence = "Esperando muestras reales de CPU y GPU.",
            Confidence = "En proceso"
        };
        if (_currentHealthReport is not null) _currentHealthReport.BalanceAnalysis = result;
        UpdateSystemBalancePanel(result);
        WriteLog("[Health] Medición de equilibrio CPU/GPU reiniciada por el usuario.");
    }

    /// <summary>
    /// Copies the result's four text fields to the panel, prefixing the confidence label.
    /// </summary>
    private void UpdateSystemBalancePanel(SystemBalanceResult result)
    {
        HealthBalanceStatusText.Text = result.Status;
        HealthBalanceSummaryText.Text = result.Summary;
        HealthBalanceEvidenceText.Text = result.Evidence;
        HealthBalanceConfidenceText.Text = "Confianza: " + result.Confidence;
    }

    private void UpdateSessionMonitoringPanel(PerformanceSessionSummary session)
    {
        HealthSessionStatusText.Text = session.Status;
        // The label template and the process name are both passed through the current localization
        // before formatting.
        HealthSessionProcessText.Text = string.Format(AppLocalizationService.Current.Translate("Aplicación activa: {0}"), AppLocalizationService.Current.Translate(session.ForegroundProcess));
        HealthSessionSummaryText.Text = session.Summary;
        // Without evidence text, the line falls back to the sample count, the incident count and
        // the last incident.
        HealthSessionEvidenceText.Text = string.IsNullOrWhiteSpace(session.Evidence)
            ? $"{session.SampleCount} muestras · {session.IncidentCount} eventos · {session.LastIncident}"
            : $"{session.SampleCount} muestras · {session.Evidence}";
        // `StatusColor` must be a string that ColorConverter accepts, such as a named color or a
        // hex value.
        HealthSessionStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(session.StatusColor));
    }

    /// <summary>
    /// With no incidents, an explanatory dialog is shown; otherwise up to the 12 most recent
    /// incidents are listed, with times formatted as HH:mm:ss.
    /// </summary>
    private void ShowSessionIncidents_Click(object sender, RoutedEventArgs e)
    {
        var incidents = _performanceSessionMonitor.GetIncidents();
        if (incidents.Count == 0)
        {
            PostForDialog.Show("No hay saturaciones sostenidas confirmadas en esta sesión. Mantén PostFor abierto mientras reproduces el tirón o la caída de rendimiento.",
                "Monitoreo de sesión", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        PostForDialog.Show(string.Join("\n\n", incidents.TakeLast(12).Select(item =>
            $"{item.Timestamp:HH:mm:ss} · {item.Type}\nAplicación: {item.ProcessName}\n{item.Summary}")),
            "Eventos de rendimiento detectados", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ResetSessionMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // Resets the monitor and shows a default summary. The notified-incident baseline is
        // lowered on the next successful refresh, when it takes the monitor's new count.
        _performanceSessionMonitor.Reset();
        UpdateSessionMonitoringPanel(new PerformanceSessionSummary());
        StatusText.Text = "Monitoreo de sesión reiniciado";
    }

    private void RestartWindowsSafely()
    {
        // Collects running processes that look like games, de-duplicated case-insensitively, so
        // several instances of one game are listed once; the restart is refused while any remain,
        // and none are closed.
        var running = System.Diagnostics.Process.GetProcesses()
            .Where(process => PostFor.Services.GameStabilityDiagnosticService.IsLikelyGameProcess(process.ProcessName))
            .Select(process => process.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (running.Count > 0)
        {
            PostForDialog.Show("Cierra primero los juegos que siguen abiertos: " + string.Join(", ", running) + ". PostFor no los cerrará ni arriesgará su progreso.",
                "Reinicio pendiente", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var confirm = PostForDialog.Show("Windows tiene actualizaciones y cambios pendientes. Reiniciar es el primer paso seguro antes de reparar juegos o modificar drivers.\n\nGuarda tu trabajo. El reinicio comenzará 30 segundos después de confirmar.",
            "Completar cambios pendientes", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Only Yes continues; No or closing the dialog schedules nothing.
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            // shutdown.exe with "/r /t 30" schedules a restart after 30 seconds and shows the
            // quoted comment; the restart happens outside this process.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{ FileName = "shutdown.exe", Arguments = "/r /t 30 /c \"PostFor completará los cambios pendientes de Windows antes de volver a probar los juegos.\"", UseShellExecute = true });
            WriteLog("[Games] Reinicio solicitado por el usuario para completar cambios pendientes.");
            WriteHistory("Salud", "Reiniciar Windows", "Programado", "Reinicio en 30 segundos para completar cambios pendientes antes de reparar juegos.");
            StatusText.Text = "Reinicio programado en 30 segundos";
        }
        catch (Exception ex)
        {
            // A failure to start shutdown.exe is logged, and the user is told that no restart was
            // scheduled.
            WriteLog("[Games] No se pudo programar el reinicio: " + ex);
            // AppName is used as the dialog title.
            PostForDialog.Show("No se pudo programar el reinicio. No se realizó ningún cambio.", AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
