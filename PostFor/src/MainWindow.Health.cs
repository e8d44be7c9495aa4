/*
 * Runs the health tab and the one-click recommended setup for the main window. The setup handler
 * narrows catalog components and manufacturer tools to entries with an exact winget source,
 * installs them, rescans drivers and then runs the health refresh. The health refresh fills in
 * missing hardware, driver and startup data and publishes a basic report. Deeper checks, each with
 * a time limit, are added only while the window is shown and in the foreground, and then the view
 * is rebound. The filter handler chooses which panels and lists each category shows, and the
 * action helpers run confirmed Windows changes and refresh health after a success. Two flags stop
 * the setup and the refresh from running twice at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using PostFor.Models;
using PostFor.Services;

namespace PostFor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void click handler. After the guards, every failure is caught below so it is
        /// logged, recorded in history and shown, rather than escaping the handler.
        /// </summary>
        private async void CompleteConfiguration_Click(object? sender, RoutedEventArgs e)
        {
            if (!RequireFeature(PostForFeature.InstallRecommended)) return;
            // Re-entry guard: a click while a run is in progress returns silently. The flag is set
            // just below and cleared only in the finally block, so an early return or a thrown
            // error still frees it.
            if (_automaticConfigurationRunning)
            {
                return;
            }

            _automaticConfigurationRunning = true;
            try
            {
                StatusText.Text = "Preparando una configuración segura...";
                WriteLog("[AutoSetup] Revisión automática iniciada.");

                // When the current profile is not usable, the hardware scan runs before the
                // catalog reload.
                if (!HasUsablePcProfile())
                {
                    await ScanHardwareAsync();
                }

                LoadCatalog();

                // The setup stops here when no winget executable path resolves. Nothing is
                // installed, and history records the run as not started.
                if (string.IsNullOrWhiteSpace(await ResolveWingetExecutableAsync()))
                {
                    PostForDialog.Show(
                        "PostFor no encontró el instalador oficial incluido con App Installer de Microsoft. Para proteger el equipo, la configuración automática no continuará.\n\nInstala o actualiza App Installer desde Microsoft Store y vuelve a intentarlo.",
                        "Falta el instalador oficial de Microsoft",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    WriteLog("[AutoSetup] Proceso detenido: Winget no está disponible.");
                    WriteHistory("Configuración", "Completar configuración", "No iniciado", "Winget no está disponible.");
                    return;
                }

                // A component must pass all five tests: enabled, recommended for this profile,
                // installable, backed by an automatic source, and with a non-blank WingetId.
                // Failing any one test excludes it.
                List<AppCatalogItem> safeComponents = _components
                    .Where(component => component.Enabled
                        && component.RecommendedByProfile
                        && component.CanInstall
                        && component.HasAutomaticSource
                        && !string.IsNullOrWhiteSpace(component.WingetId))
                    .ToList();

                // Manufacturer tools do not need a profile recommendation. They are matched by
                // category and compatibility text, case-insensitively, plus the same enabled,
                // installable, source and WingetId tests.
                List<AppCatalogItem> safeManufacturerApps = _apps
                    .Where(app => app.Enabled
                        && app.Category.Equals("Herramienta de fabricante", StringComparison.OrdinalIgnoreCase)
                        && app.CompatibilityStatus.Equals("Compatible", StringComparison.OrdinalIgnoreCase)
                        && app.CanInstall
                        && app.HasAutomaticSource
                        && !string.IsNullOrWhiteSpace(app.WingetId))
                    .ToList();

                // Merges both lists and removes duplicates by Id, ignoring case, keeping the first
                // item in each group. Components come first in the Concat, so they win. For
                // example, a component "Tool" and a manufacturer app "tool" give one plan entry,
                // the component.
                List<AppCatalogItem> safePlan = safeComponents
                    .Concat(safeManufacturerApps)
                    .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                // With an empty plan the user is told, history records no changes, and health is
                // still refreshed so the tab shows the current state.
                if (safePlan.Count == 0)
                {
                    PostForDialog.Show(
                        "No hay instalaciones automáticas pendientes con fuente exacta y compatible. PostFor no instalará aplicaciones opcionales ni controladores sin un instalador oficial verificado.",
                        "El PC no tiene tareas automáticas pendientes",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    WriteLog("[AutoSetup] No se encontraron elementos automáticos pendientes.");
                    WriteHistory("Configuración", "Completar configuración", "Sin cambios", "No había instalaciones seguras pendientes.");
                    await RefreshHealthAsync(false);
                    return;
                }

                // Logs each planned item as name plus WingetId in brackets before anything is
                // installed.
                WriteLog("[AutoSetup] Plan seguro: " + string.Join(", ", safePlan.Select(item => item.Name + " [" + item.WingetId + "]")));
                await InstallCatalogItemsAsync(safePlan, "configuración recomendada");

                // The catalog is reloaded after installing, so later counts see the post-install
                // state.
                LoadCatalog();
                // The driver rescan has its own try, so a failure there is only logged and the run
                // is still recorded as completed.
                try
                {
                    await ScanDriversAsync();
                }
                catch (Exception refreshError)
                {
                    WriteLog("[AutoSetup] La comprobación final de drivers no se completó: " + refreshError.Message);
                }

                // The count is the size of the plan, i.e. items handed to the installer, not a
                // count of confirmed installs.
                WriteHistory("Configuración", "Completar configuración", "Completado", $"{safePlan.Count} elementos oficiales procesados.");
                WriteLog("[AutoSetup] Revisión posterior iniciada.");
                await RefreshHealthAsync(false);
            }
            catch (Exception error)
            {
                // The log keeps the full exception text, while history and the dialog keep only
                // the message.
                WriteLog($"[AutoSetup] ERROR: {error}");
                WriteHistory("Configuración", "Completar configuración", "Error", error.Message);
                PostForDialog.Show(
                    "PostFor no pudo completar toda la configuración. No se instalaron elementos desde fuentes alternativas. Revisa el historial para conocer qué parte no se completó.",
                    "Configuración incompleta",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _automaticConfigurationRunning = false;
            }
        }

        /// <summary>
        /// Rebuilds the recommendation list from the engine, using the current profile converted to
        /// a hardware profile. When the engine returns nothing, one placeholder with id "none" is
        /// added, so the list is never empty afterwards.
        /// </summary>
        private void RefreshRecommendations()
        {
            _recommendations.Clear();
            foreach (PostForRecommendation recommendation in _recommendationEngine.Build(ToHardwareProfile(_currentProfile)))
            {
                _recommendations.Add(recommendation);
            }

            if (_recommendations.Count == 0)
            {
                _recommendations.Add(new PostForRecommendation("none", "Sin recomendaciones específicas", "Analiza el PC o conecta hardware compatible para generar recomendaciones reales.", "Informativo", "Sin acción"));
            }
        }

        private void RefreshDiagnostics()
        {
            _diagnostics.Clear();
            // Counts startup rows that are enabled and whose AppKey is not "empty". The bottleneck
            // analysis receives that count together with the current profile.
            int startupCount = _startupApps.Count(item => item.Enabled && item.AppKey != "empty");
            foreach (DiagnosticFinding finding in _bottleneckService.Analyze(_currentProfile, startupCount))
            {
                _diagnostics.Add(finding);
            }
        }

        /// <summary>
        /// Builds and shows the health report. showErrors only decides whether a failure dialog
        /// appears; logging and history happen either way. A call made while a refresh is running
        /// returns at once and is not queued, so that caller gets no new report.
        /// </summary>
        private async Task RefreshHealthAsync(bool showErrors)
        {
            if (_healthRefreshRunning)
            {
                return;
            }

            // Game-safe state is refreshed before the guard flag is set, and its IsActive value is
            // passed into the analysis below.
            GameSafeModeState gameSafeMode = GameSafeModeService.Shared.Refresh();
            _healthRefreshRunning = true;
            SetSummaryHealthAnalyzing();
            var healthStopwatch = Stopwatch.StartNew();
            StatusText.Text = "Analizando salud del PC...";
            WriteLog("[Health] Análisis de salud iniciado.");

            try
            {
                if (!HasUsablePcProfile())
                {
                    StatusText.Text = "Detectando hardware para Salud...";
                    WriteLog("[Health] PcProfile no contiene hardware válido. Se inicia detección antes del diagnóstico.");
                    await ScanHardwareAsync();
                }

                // Drivers are scanned only when the list is empty, so later refreshes reuse the
                // list already loaded. A scan failure is logged and queued as a warning, and the
                // analysis goes on with whatever data exists.
                if (_drivers.Count == 0)
                {
                    try
                    {
                        StatusText.Text = "Revisando controladores importantes...";
                        await ScanDriversAsync();
                    }
                    catch (Exception driverError)
                    {
                        WriteLog("[Health] No se pudo integrar Drivers: " + driverError.Message);
                        QueueTechnicalError(driverError, "health_module", "drivers", "warning");
                    }
                }

                // Startup apps follow the same rule: they load only when the list is empty, and a
                // failure becomes a queued warning instead of aborting.
                if (_startupApps.Count == 0)
                {
                    try
                    {
                        StatusText.Text = "Revisando aplicaciones de inicio...";
                        await LoadStartupAppsAsync();
                    }
                    catch (Exception startupError)
                    {
                        WriteLog("[Health] No se pudo integrar Inicio con Windows: " + startupError.Message);
                        QueueTechnicalError(startupError, "health_module", "startup-apps", "warning");
                    }
                }

                // Uses the same startup count rule as RefreshDiagnostics. Drivers count as needed
                // only when their status equals "Necesario", ignoring case.
                int startupCount = _startupApps.Count(item => item.Enabled && item.AppKey != "empty");
                int driversNeeded = _drivers.Count(driver => driver.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase));
                int recommendedComponentCount = _components.Count(component => component.RecommendedByProfile && component.CanInstall);
                // Compatible, installable manufacturer tools, sorted by name. The report gets
                // their full count but only the first four names. For example, six tools give a
                // count of 6 and a text listing the first four alphabetically.
                List<AppCatalogItem> manufacturerApps = _apps
                    .Where(app => app.Category.Equals("Herramienta de fabricante", StringComparison.OrdinalIgnoreCase)
                        && app.CompatibilityStatus.Equals("Compatible", StringComparison.OrdinalIgnoreCase)
                        && app.CanInstall)
                    .OrderBy(app => app.Name)
                    .ToList();

                HealthReport report = await _pcHealthService.AnalyzeAsync(
                    _currentProfile,
                    startupCount,
                    driversNeeded,
                    _drivers.Count,
                    recommendedComponentCount,
                    manufacturerApps.Count,
                    manufacturerApps.Count == 0
                        ? "Sin herramientas pendientes"
                        : string.Join(", ", manufacturerApps.Select(app => app.Name).Take(4)),
                    gameSafeMode.IsActive);
                // Strips the locked prefix from action labels before the report is shown. It runs
                // again after post-format checks add their own labels.
                NormalizeFreeActionLabels(report);
                _currentHealthReport = report;
                HealthRoot.DataContext = report;
                UpdateSummaryHealthFromReport(report);
                ApplyHealthRecommendationFilter("Todos");
                await RefreshRuntimeHealthAsync(true);

                // Deferred while running in the background, hidden or minimized. The else applies
                // directly to the try that follows, so that try and both its catch blocks belong
                // to the else branch.
                if (ShouldDeferAdvancedHealthAnalysis())
                {
                    WriteLog("[Health] Comprobaciones profundas aplazadas para mantener bajo el consumo durante una partida o en segundo plano.");
                }
                else
                try
                {
                    StatusText.Text = "Comprobando estabilidad y eventos recientes...";
                    // Both analyses start before anything is awaited, so they run at the same
                    // time. WaitAsync throws TimeoutException after 12 seconds but does not stop
                    // the tasks themselves.
                    Task<List<SystemDiagnosticResult>> systemDiagnosticsTask = _systemIncidentDiagnostics.AnalyzeAsync(_currentProfile);
                    Task<List<SystemDiagnosticResult>> gameDiagnosticsTask = _gameStabilityDiagnostics.AnalyzeAsync();
                    await Task.WhenAll(systemDiagnosticsTask, gameDiagnosticsTask).WaitAsync(TimeSpan.FromSeconds(12));
                    // WhenAll has already completed here, so reading Result does not block. A
                    // faulted task would already have thrown from the await above.
                    List<SystemDiagnosticResult> advancedDiagnostics = systemDiagnosticsTask.Result
                        .Concat(gameDiagnosticsTask.Result)
                        .ToList();
                    _pcHealthService.ApplySystemDiagnostics(report, advancedDiagnostics);
                    QueueDetectedApplicationIncident(_gameStabilityDiagnostics.LastReport);
                }
                catch (TimeoutException)
                {
                    WriteLog("[Health] La correlación avanzada superó 12 segundos. Se conserva el informe básico y se continuará en el próximo análisis.");
                }
                catch (Exception advancedError)
                {
                    WriteLog("[Health] No se pudo completar la correlación avanzada: " + advancedError.Message);
                    QueueTechnicalError(advancedError, "health_module", "advanced-correlation", "warning");
                }

                // The defer condition is checked again because the window may have been minimized
                // or hidden during the awaits above.
                if (!ShouldDeferAdvancedHealthAnalysis())
                {
                    try
                    {
                        StatusText.Text = "Comprobando configuración importante...";
                        // Readiness checks use the hardware probe stored in the report and have a
                        // 10-second limit. On timeout the report stays as it was and nothing
                        // partial is applied.
                        List<PostFormatReadinessCheck> postFormatChecks = await _postFormatReadinessService.AnalyzeAsync(
                                _currentProfile,
                                report.HardwareProbe)
                            .WaitAsync(TimeSpan.FromSeconds(10));
                        _pcHealthService.ApplyPostFormatReadiness(report, postFormatChecks);
                        NormalizeFreeActionLabels(report);
                    }
                    catch (TimeoutException)
                    {
                        WriteLog("[Health] La comprobación post-formateo superó 10 segundos. No se mostraron conclusiones incompletas.");
                    }
                    catch (Exception readinessError)
                    {
                        WriteLog("[Health] No se pudo completar la comprobación post-formateo: " + readinessError.Message);
                        QueueTechnicalError(readinessError, "health_module", "post-format-readiness", "warning");
                    }
                }

                // The same report object was changed in place. Setting DataContext to the same
                // instance again would not refresh WPF bindings, so it is cleared first to force
                // them to re-evaluate.
                HealthRoot.DataContext = null;
                HealthRoot.DataContext = report;
                UpdateSummaryHealthFromReport(report);
                ApplyHealthRecommendationFilter("Todos");

                // The elapsed time covers the whole refresh, including any hardware, driver and
                // startup scans done at the start.
                healthStopwatch.Stop();
                WriteLog($"[Health] Análisis finalizado en {healthStopwatch.ElapsedMilliseconds} ms. Puntaje: {report.OverallScoreText}; cobertura: {report.CoverageText}; recomendaciones: {report.Recommendations.Count}; métricas verificadas: {report.VerifiedMetricCount}.");
                foreach (OfficialMonitoringProviderInfo provider in report.HardwareProbe.MonitoringProviders)
                {
                    WriteLog($"[Health] Fuente de monitoreo: {provider.Name}; estado={provider.Status}; disponible={provider.Available}; capacidades={provider.Capabilities}");
                }

                foreach (SystemDiagnosticResult diagnostic in report.Diagnostics)
                {
                    WriteLog($"[Health] Diagnóstico {diagnostic.Id}: estado={diagnostic.Status}; fuente={diagnostic.Source}; evidencia={diagnostic.Evidence}");
                }

                foreach (PostFormatReadinessCheck check in report.PostFormatChecks)
                {
                    WriteLog($"[Health] Preparación post-formateo {check.Id}: estado={check.Status}; fuente={check.Source}; evidencia={check.Evidence}");
                }
                // GPU telemetry is optional, so its log line is written only when the probe
                // returned it.
                OfficialGpuTelemetryInfo? gpu = report.HardwareProbe.GpuTelemetry;
                if (gpu is not null)
                {
                    WriteLog($"[Health] GPU oficial: {gpu.Name}; driver={gpu.DriverVersion}; temperatura={gpu.TemperatureText}; uso={gpu.UtilizationText}; memoria={gpu.MemoryText}; consumo={gpu.PowerText}; reloj={gpu.ClockText}.");
                }
                foreach (UnavailableHealthMetric metric in report.UnavailableMetrics)
                {
                    WriteLog($"[Health] Métrica no disponible: {metric.Name}. Motivo: {metric.Reason}");
                }

                WriteHistory("Salud", "Analizar salud del PC", "Completado", $"Puntaje {report.OverallScoreText}. {report.CoverageText}. {report.Recommendations.Count} oportunidades.");
                StatusText.Text = "Salud actualizada";
            }
            catch (Exception error)
            {
                // Any failure not handled by an inner catch lands here. The score and status texts
                // are replaced so stale values are not shown as current.
                healthStopwatch.Stop();
                WriteLog($"[Health] ERROR durante el análisis: {error}");
                QueueTechnicalError(error, "health_analysis", "health", "error");
                WriteHistory("Salud", "Analizar salud del PC", "Error", error.Message);
                StatusText.Text = "No se pudo completar Salud";
                HealthScoreText.Text = "Sin resultado";
                HealthStatusText.Text = "El análisis no se completó";
                SummaryStatusMessageText.Text = "La aplicación sigue disponible. El diagnóstico quedó guardado localmente.";
                if (showErrors)
                {
                    PostForDialog.Show(
                        "No se pudo completar todo el análisis de salud. La aplicación sigue disponible y el diagnóstico quedó guardado localmente.",
                        AppName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Always cleared, so the next refresh can run even after an error.
                _healthRefreshRunning = false;
            }
        }

        /// <summary>
        /// True when any of the three holds: the app is flagged as running in the background, the
        /// window is not visible, or it is minimized.
        /// </summary>
        private bool ShouldDeferAdvancedHealthAnalysis()
        {
            return _isRunningInBackground
                || !IsVisible
                || WindowState == WindowState.Minimized;
        }

        private void HealthCategoryFilter_Click(object sender, RoutedEventArgs e)
        {
            string category = (sender as Button)?.Tag?.ToString() ?? "Todos";
            if (category.Equals("DetalleTecnico", StringComparison.OrdinalIgnoreCase) && !RequireFeature(PostForFeature.AdvancedHealth)) return;
            ApplyHealthRecommendationFilter(category);
        }

        /// <summary>
        /// Rewrites action labels in place on both recommendations and post-format checks of the
        /// given report.
        /// </summary>
        private static void NormalizeFreeActionLabels(HealthReport report)
        {
            foreach (HealthRecommendationItem item in report.Recommendations)
            {
                item.ActionLabel = FreeActionLabel(item.ActionLabel);
            }

            foreach (PostFormatReadinessCheck check in report.PostFormatChecks)
            {
                check.ActionLabel = FreeActionLabel(check.ActionLabel);
            }
        }

        private static string FreeActionLabel(string label)
        {
            // Ordinal removal of the locked prefix, then trimming. For example, "🔒 PRO · Abrir"
            // becomes "Abrir", and a label without the prefix is only trimmed.
            return label.Replace("🔒 PRO · ", "", StringComparison.Ordinal).Trim();
        }

        private void ApplyHealthRecommendationFilter(string category)
        {
            // Nothing changes until a report exists, so clicks on a filter before the first
            // analysis are ignored.
            if (_currentHealthReport is null)
            {
                return;
            }

            // Up to five problem diagnostics feed every view except the technical one, which lists
            // all diagnostics.
            var problems = _currentHealthReport.Diagnostics
                .Where(item => item.IsProblem)
                .Take(5)
                .ToList();
            bool showsUnavailable = category.Equals("NoDisponibles", StringComparison.OrdinalIgnoreCase);
            bool showsProblems = category.Equals("Problemas", StringComparison.OrdinalIgnoreCase);
            bool showsRecommendations = category.Equals("Recomendaciones", StringComparison.OrdinalIgnoreCase);
            bool showsTechnical = category.Equals("DetalleTecnico", StringComparison.OrdinalIgnoreCase);
            bool showsAll = category.Equals("Todos", StringComparison.OrdinalIgnoreCase);

            var recommendations = (showsUnavailable || showsProblems || showsTechnical
                ? new List<HealthRecommendationItem>()
                : _currentHealthReport.Recommendations
                    .Where(IsUsefulHealthRecommendation)
                    .GroupBy(item => item.ActionType + "|" + item.Title, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .Take(showsRecommendations ? 6 : 3))
                .ToList();

            HealthDiagnosticsList.ItemsSource = showsTechnical
                ? _currentHealthReport.Diagnostics
                : problems;
            // With an unrecognized category none of the flags is true, so this panel and the
            // recommendations panel are both collapsed, even though three recommendations are
            // still bound.
            HealthProblemsPanel.Visibility = (showsAll || showsProblems || showsTechnical) ? Visibility.Visible : Visibility.Collapsed;
            HealthNoProblemsMessage.Text = "No se detectaron problemas importantes con la evidencia disponible.";
            HealthNoProblemsText.Visibility = !showsTechnical && problems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HealthTechnicalPanel.Visibility = showsTechnical ? Visibility.Visible : Visibility.Collapsed;
            HealthMeasuredTechnicalPanel.Visibility = showsTechnical || showsAll ? Visibility.Visible : Visibility.Collapsed;
            HealthSessionPanel.Visibility = showsAll || showsTechnical ? Visibility.Visible : Visibility.Collapsed;
            HealthBalancePanel.Visibility = showsTechnical ? Visibility.Visible : Visibility.Collapsed;
            HealthMonitoringProvidersPanel.Visibility = showsTechnical ? Visibility.Visible : Visibility.Collapsed;
            HealthSystemSummaryPanel.Visibility = showsAll || showsTechnical ? Visibility.Visible : Visibility.Collapsed;
            HealthRecommendationsPanel.Visibility = (showsAll || showsRecommendations || showsUnavailable) ? Visibility.Visible : Visibility.Collapsed;
            HealthRecommendationsList.ItemsSource = recommendations;
            HealthRecommendationsCountText.Text = $"{recommendations.Count} priorizadas";
            // In the "NoDisponibles" view the recommendation list is swapped for the unavailable
            // list and the title changes. The empty-recommendations message is suppressed there.
            HealthRecommendationsList.Visibility = showsUnavailable ? Visibility.Collapsed : Visibility.Visible;
            HealthUnavailableList.Visibility = showsUnavailable ? Visibility.Visible : Visibility.Collapsed;
            HealthRecommendationsTitle.Text = showsUnavailable ? "Datos no disponibles y motivo" : "Recomendaciones útiles";
            HealthEmptyRecommendations.Visibility = !showsUnavailable && recommendations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HealthEmptyRecommendationsMessage.Text = "No se detectaron oportunidades confirmadas en esta categoría.";
        }

        /// <summary>
        /// Items that only point elsewhere are rejected first, whether by action type, a label
        /// phrase or a title phrase. Any remaining item is kept if it has evidence without "no
        /// confirmado", can be fixed automatically, or opens one of the six listed in-app or
        /// Windows views. For example, an "OpenDrivers" item with blank evidence is kept.
        /// </summary>
        private static bool IsUsefulHealthRecommendation(HealthRecommendationItem item)
        {
            if (item.ActionType.Equals("OpenOfficialUrl", StringComparison.OrdinalIgnoreCase)
                || item.ActionType.Equals("OpenNvidiaControlPanel", StringComparison.OrdinalIgnoreCase)
                || item.ActionType.Equals("OpenSensorProvider", StringComparison.OrdinalIgnoreCase)
                || item.ActionLabel.Contains("soporte oficial", StringComparison.OrdinalIgnoreCase)
                || item.ActionLabel.Contains("Comprobar con", StringComparison.OrdinalIgnoreCase)
                || item.Title.Contains("Monitoreo seguro", StringComparison.OrdinalIgnoreCase)
                || item.Title.Contains("herramientas oficiales compatibles", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool hasConfirmedEvidence = !string.IsNullOrWhiteSpace(item.Evidence)
                && !item.Evidence.Contains("no confirmado", StringComparison.OrdinalIgnoreCase);

            return hasConfirmedEvidence
                || item.CanAutoFix
                || item.ActionType is "OpenDrivers" or "OpenComponents" or "OpenControlPanel" or "OpenWindowsUpdate" or "OpenAdvancedDisplay" or "OpenTaskManager";
        }

        private void ShowMemoryPressureReview()
        {
            // Uses the last stored report rather than measuring again. With no report it only asks
            // the user to run an analysis first.
            HealthReport? report = _currentHealthReport;
            if (report is null)
            {
                PostForDialog.Show("Analiza la salud del PC para revisar el uso de memoria con datos actuales.", "Uso de memoria", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var builder = new StringBuilder();
            // The "0" format rounds to a whole percent, so 73.6 is shown as "74%".
            builder.AppendLine(report.RuntimeMetrics.RamUsagePercent.HasValue
                ? $"Uso total comprobado: {report.RuntimeMetrics.RamUsagePercent.Value:0}%"
                : "Uso total: no disponible");
            builder.AppendLine();

            // Lists at most eight processes, those with the largest memory use first. It only
            // informs and never closes anything.
            var heavyProcesses = report.HeavyProcesses
                .OrderByDescending(process => process.MemoryBytes)
                .Take(8)
                .ToList();
            if (heavyProcesses.Count == 0)
            {
                builder.AppendLine("PostFor no detectó procesos individuales por encima del umbral de revisión.");
            }
            else
            {
                builder.AppendLine("Procesos con mayor consumo detectado:");
                foreach (HeavyProcessInfo process in heavyProcesses)
                {
                    builder.AppendLine($"• {process.Name}: {process.MemoryText}");
                }
            }

            builder.AppendLine();
            builder.AppendLine("PostFor no cerrará procesos automáticamente. Guarda tu trabajo y cierra solo aplicaciones que reconozcas y no necesites.");
            PostForDialog.Show(builder.ToString(), "Revisión de memoria", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowStoragePressureReview(HealthRecommendationItem item)
        {
            // A fallback sentence stands in when TechnicalDetails is null, empty or whitespace.
            string details = string.IsNullOrWhiteSpace(item.TechnicalDetails)
                ? "PostFor no pudo obtener el detalle completo de la unidad."
                : item.TechnicalDetails;
            MessageBoxResult result = PostForDialog.Show(
                item.SimpleDescription + "\n\nDato comprobado:\n" + details +
                "\n\nPostFor no elimina archivos ni desinstala aplicaciones sin tu confirmación. Puedes revisar el uso del almacenamiento en Windows y decidir qué conservar.\n\n¿Quieres abrir ahora el panel oficial de almacenamiento de Windows?",
                "Revisión de espacio",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            // Only a Yes answer opens the Windows storage settings page through StartShell. Any
            // other answer leaves the system untouched.
            if (result == MessageBoxResult.Yes)
            {
                StartShell("ms-settings:storagesense", "");
            }
        }

        /// <summary>
        /// Runs one Windows change supplied as a delegate. The delegate runs only after the
        /// game-safe check passes and the user answers Yes. It receives CancellationToken.None, so
        /// nothing here cancels it, and exceptions it throws are not caught in this method.
        /// </summary>
        private async Task ApplyWindowsHealthActionAsync(
            HealthRecommendationItem item,
            string title,
            string confirmation,
            Func<CancellationToken, Task<WindowsHealthActionResult>> action)
        {
            if (!EnsureGameSafeOperationAvailable("cambios de configuración de Windows")) return;

            MessageBoxResult confirm = PostForDialog.Show(
                confirmation + "\n\nPostFor comprobó que esta acción es aplicable al equipo. No se realizará ningún otro cambio sin tu confirmación.\n\n¿Deseas continuar?",
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Declining is recorded as cancelled in history and the action never runs.
            if (confirm != MessageBoxResult.Yes)
            {
                WriteHistory("Salud", title, "Cancelado", "El usuario no confirmó el cambio.");
                return;
            }

            StatusText.Text = "Aplicando: " + title + "...";
            WindowsHealthActionResult result = await action(CancellationToken.None);
            // The result is checked in order: cancelled, then failed, then success. Only the
            // success path refreshes health.
            if (result.WasCancelled)
            {
                StatusText.Text = "Cambio cancelado";
                WriteHistory("Salud", title, "Cancelado", result.Message);
                PostForDialog.Show(result.Message, title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!result.Success)
            {
                StatusText.Text = "No se pudo aplicar el cambio";
                WriteLog($"[Health] ERROR aplicando {item.ActionType}: {result.Message}. {result.TechnicalDetail}");
                WriteHistory("Salud", title, "Error", result.Message);
                PostForDialog.Show(
                    result.Message + "\n\nNo se realizó ningún cambio adicional. Puedes revisar la configuración manualmente desde Windows.",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // History keeps the item's earlier evidence next to the result message, so the state
            // before the change can still be seen.
            WriteLog($"[Health] Cambio aplicado: {item.ActionType}. {result.Message}. {result.TechnicalDetail}");
            WriteHistory("Salud", title, "Completado", result.Message + " Evidencia previa: " + item.Evidence);
            // When a restart is required, the status and the dialog both say so, but no restart is
            // started.
            StatusText.Text = result.RequiresRestart ? "Cambio aplicado; reinicio pendiente" : "Cambio aplicado y comprobando";
            PostForDialog.Show(
                result.RequiresRestart
                    ? result.Message + "\n\nPostFor no reiniciará el PC automáticamente."
                    : result.Message,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // The refresh runs without error dialogs. If another refresh is already running, this
            // call returns at once because of the re-entry guard.
            await RefreshHealthAsync(showErrors: false);
        }
    }
}
