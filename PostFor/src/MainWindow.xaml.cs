/*
 * Drives the main window's tab navigation and the actions triggered from it: keeping catalog
 * install states current, changing the language, pacing the health timer, the custom title bar,
 * wheel scrolling, and driver and catalog report buttons. A tab change notifies the error queue,
 * queues a debounced catalog refresh when an applications or components tab is shown, and
 * recalculates the health timer interval. Catalog refreshes share three fields:
 * _catalogStateRefreshRunning blocks overlapping runs, _lastCatalogStateRefreshAt enforces a
 * 30-second throttle, and _catalogRefreshDebounceCts lets a newer request cancel a pending one.
 * Install detection runs on a worker thread, and its results are applied back on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PostFor.Models;
using PostFor.Services;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;

namespace PostFor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A tab matches by its raw header, by the translated form of the requested header, or by
        /// MatchesOriginal, all case-insensitively, so callers can pass the Spanish source header
        /// in any UI language. If no tab matches, nothing happens.
        /// </summary>
        private void NavigateToTab(string header)
        {
            var localization = AppLocalizationService.Current;
            var tabItem = MainTabs.Items
                .OfType<TabItem>()
                .FirstOrDefault(item =>
                    string.Equals(item.Header?.ToString(), header, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Header?.ToString(), localization.Translate(header), StringComparison.OrdinalIgnoreCase) ||
                    localization.MatchesOriginal(item, header));

            // Hidden tabs are never selected, even when their header matches.
            if (tabItem is not null && tabItem.Visibility == Visibility.Visible)
            {
                MainTabs.SelectedItem = tabItem;
            }
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors nested inside tab content
            // also reach this handler. Only changes raised by MainTabs itself are handled.
            if (!ReferenceEquals(e.Source, MainTabs))
            {
                return;
            }

            // The named elements are null-checked because this handler can run before they are
            // assigned.
            if (SidebarSecureStatusCard is not null)
            {
                SidebarSecureStatusCard.Visibility = Visibility.Collapsed;
            }

            if (SidebarDownloadHistoryCard is not null)
            {
                SidebarDownloadHistoryCard.Visibility = Visibility.Visible;
            }

            if (MainTabs.SelectedItem is TabItem selectedTab)
            {
                TechnicalErrorQueue.SetActiveView(selectedTab.Header?.ToString());
                // BringIntoView is deferred to Loaded priority so the newly selected header has
                // been laid out before it is scrolled into view.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Loaded,
                    new Action(() => selectedTab.BringIntoView()));

                // The refresh is queued rather than awaited, so switching to a catalog tab does
                // not block while installed software is detected.
                if (IsCatalogPageSelected())
                {
                    QueueCatalogStateRefresh();
                }
            }

            // The health timer's interval depends on which tab is selected, so it is recalculated
            // on every tab change.
            UpdateHealthRuntimeCadence();
        }

        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            if (!IsLoaded || !IsCatalogPageSelected()) return;
            // Reactivating the window 20 seconds after the last successful refresh does nothing;
            // reactivating it 31 seconds after queues a new refresh.
            if (DateTimeOffset.UtcNow - _lastCatalogStateRefreshAt < TimeSpan.FromSeconds(30)) return;

            QueueCatalogStateRefresh();
        }

        private bool IsCatalogPageSelected()
        {
            if (MainTabs.SelectedItem is not TabItem selectedTab) return false;

            var selectedHeader = selectedTab.Header?.ToString() ?? string.Empty;
            var localization = AppLocalizationService.Current;
            // Both the Spanish source headers and their current translations are checked, so
            // detection works whatever language is active.
            return localization.MatchesOriginal(selectedTab, "Aplicaciones") ||
                   localization.MatchesOriginal(selectedTab, "Componentes") ||
                   selectedHeader.Equals(localization.Translate("Aplicaciones"), StringComparison.OrdinalIgnoreCase) ||
                   selectedHeader.Equals(localization.Translate("Componentes"), StringComparison.OrdinalIgnoreCase);
        }

        private void QueueCatalogStateRefresh()
        {
            // While a refresh is running, new requests are dropped rather than queued behind it.
            if (_catalogStateRefreshRunning) return;

            // Cancelling the previous source makes its pending Task.Delay throw, and the catch
            // below swallows that. This means several calls within 400 ms collapse into one
            // refresh.
            _catalogRefreshDebounceCts?.Cancel();
            _catalogRefreshDebounceCts?.Dispose();
            _catalogRefreshDebounceCts = new CancellationTokenSource();
            var cancellationToken = _catalogRefreshDebounceCts.Token;

            // The async lambda runs on the dispatcher at Background priority, so the awaits resume
            // on the UI thread, where the refresh updates collections and views.
            _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(400), cancellationToken);
                    await RefreshCatalogInstallationStatesAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// force skips only the 30-second throttle. A refresh that is already running, or an empty
        /// _apps or _components list, still makes the method return immediately.
        /// </summary>
        private async Task RefreshCatalogInstallationStatesAsync(
            CancellationToken cancellationToken = default,
            bool force = false)
        {
            if (_catalogStateRefreshRunning || _apps.Count == 0 || _components.Count == 0) return;
            if (!force && DateTimeOffset.UtcNow - _lastCatalogStateRefreshAt < TimeSpan.FromSeconds(30)) return;

            // The flag is set before the first await and cleared in finally, which keeps
            // QueueCatalogStateRefresh and Activated from starting a second run.
            _catalogStateRefreshRunning = true;
            TechnicalErrorQueue.SetOperation("Actualizar estado de aplicaciones y componentes");
            try
            {
                // Snapshots are taken on the UI thread, so the worker never enumerates the live
                // collections. Inventory-only components are left out of detection.
                var apps = _apps.ToArray();
                var components = _components.Where(item => !item.IsInventoryOnly).ToArray();
                // Detection runs off the UI thread. Cancellation is checked before any work and
                // again between apps and components, so a cancel during app detection skips the
                // component pass.
                var refreshed = await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The inventory cache is invalidated inside the worker, before any resolve
                    // call in this pass.
                    InvalidateUninstallInventoryCache();

                    var appStates = apps
                        .Select(app => (app, installed: ResolveInstalledApp(app)))
                        .ToArray();
                    cancellationToken.ThrowIfCancellationRequested();

                    var componentStates = components
                        .Select(component => (component, installed: FindInstalledComponent(component)))
                        .ToArray();
                    return (appStates, componentStates);
                }, cancellationToken);

                // Results are applied after the await, back on the UI thread. Each app also gets
                // its compatibility recomputed from the new installed info.
                foreach (var (app, installed) in refreshed.appStates)
                {
                    app.ApplyInstalledInfo(installed);
                    ApplyCompatibility(app);
                }

                foreach (var (component, installed) in refreshed.componentStates)
                {
                    component.ApplyInstalledInfo(installed);
                }

                // The component profile and compatibility policy are reapplied to the full
                // _components list, including inventory-only items, because the installed states
                // have just changed. Summaries, views and counters are then rebuilt from the
                // result.
                _componentProfileService.ApplyProfile(_components, GetSelectedComponentProfile());
                _componentCompatibilityPolicy.Apply(_components);
                UpdateComponentFamilySummaries();

                RefreshApplicationsView();
                RefreshComponentsView();
                UpdateCatalogCounters();
                // The timestamp is set only on success, so a failed or cancelled run does not
                // start the 30-second throttle window.
                _lastCatalogStateRefreshAt = DateTimeOffset.UtcNow;

                WriteLog("[Catalogo] Estado de aplicaciones y componentes actualizado desde Windows.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and queued as a technical error. The telemetry send
                // is fire-and-forget and is not awaited.
                WriteLog($"[Catalogo] No se pudo actualizar el estado en segundo plano: {ex}");
                TechnicalErrorQueue.EnqueueException(
                    ex,
                    "catalog_refresh",
                    "tab-navigation",
                    "error");
                _ = _anonymousTelemetryService.SendPendingErrorsAsync();
            }
            finally
            {
                // The finally block clears the operation label and the running flag on every exit
                // path, including cancellation, so later refreshes are not blocked.
                TechnicalErrorQueue.SetOperation(string.Empty);
                _catalogStateRefreshRunning = false;
            }
        }

        private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens unless the selector has a string value, including during
            // initialization when LanguageSelector may be null.
            if (LanguageSelector?.SelectedValue is not string selected) return;

            AppLocalizationService.Current.SetLanguage(selected);
            // The stored preference is the code reported by the localization service after
            // SetLanguage, not the raw selector value.
            _localPreferencesService.Preferences.Language = AppLocalizationService.Current.CurrentCode;
            _localPreferencesService.SavePreferences(_localPreferencesService.Preferences);
            // These two texts are assigned in code, so they are retranslated here explicitly.
            LanguageStatusText.Text = AppLocalizationService.Current.Translate("Idioma aplicado. No necesitas reiniciar PostFor.");
            FeedbackStatusText.Text = AppLocalizationService.Current.Translate("Se envían el mensaje, idioma, versión y un identificador aleatorio de esta instalación. No se envían datos del equipo.");
            UpdateFeedbackUi();
            WriteLog($"[Language] Idioma aplicado: {AppLocalizationService.Current.CurrentCode}.");
        }

        private void UpdateHealthRuntimeCadence()
        {
            // Before the window has loaded the timer is left untouched. After that it is started
            // if stopped but never stopped here; only its interval changes.
            if (!IsLoaded)
            {
                return;
            }

            var gameState = GameSafeModeService.Shared.Refresh();
            _healthRuntimeTimer.Interval = HealthRuntimeInterval(gameState.IsActive);
            if (!_healthRuntimeTimer.IsEnabled)
            {
                _healthRuntimeTimer.Start();
            }
        }

        /// <summary>
        /// Conditions are checked in priority order. A hidden, minimized or background window
        /// always gets 30 seconds, even with a protected game active; for example, a game running
        /// while the window is minimized still yields 30 seconds. Otherwise an active game gives
        /// 10, the health tab 6, and any other tab 18.
        /// </summary>
        private TimeSpan HealthRuntimeInterval(bool protectedGameActive)
        {
            if (_isRunningInBackground || !IsVisible || WindowState == WindowState.Minimized)
            {
                return TimeSpan.FromSeconds(30);
            }

            if (protectedGameActive)
            {
                return TimeSpan.FromSeconds(10);
            }

            return IsHealthPageSelected()
                ? TimeSpan.FromSeconds(6)
                : TimeSpan.FromSeconds(18);
        }

        private bool IsHealthPageSelected()
        {
            var selectedHeader = (MainTabs.SelectedItem as TabItem)?.Header?.ToString() ?? string.Empty;
            var localization = AppLocalizationService.Current;
            // The tab is matched by its Spanish source header or its current translation, as in
            // IsCatalogPageSelected.
            return MainTabs.SelectedItem is TabItem selectedTab &&
                   (localization.MatchesOriginal(selectedTab, "Salud") ||
                    selectedHeader.Equals(localization.Translate("Salud"), StringComparison.OrdinalIgnoreCase));
        }

        private void TitleBar_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e)
        {
            // A double click toggles maximize and returns before DragMove, so the second click
            // does not start a drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }

            DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button hides the window to the system tray instead of closing it.
            HideToSystemTray();
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            // The button glyph is updated from the new WindowState after the toggle.
            MaximizeButton.Content = WindowState == WindowState.Maximized ? "[_]" : "[ ]";
        }

        private void Window_PreviewMouseWheel(object sender, WpfMouseWheelEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // When the wheel is over the tab strip itself, falling back to the active tab's scroll
            // viewer is skipped so the header area does not scroll page content. IsAncestorOf throws
            // for content elements such as Run, so only visuals are passed to it.
            var isTabScroll = source is not null &&
                              (ReferenceEquals(source, MainTabs) ||
                               (source is Visual or System.Windows.Media.Media3D.Visual3D && MainTabs.IsAncestorOf(source)));
            // The nearest ancestor that can still move in the wheel direction is tried first. If
            // none is found, the active tab's scroll viewer is used, except when the wheel is over
            // the tab strip.
            var scrollViewer = FindScrollableParent(source, e.Delta);
            if (scrollViewer is null && !isTabScroll)
            {
                scrollViewer = FindActiveTabScrollViewer();
            }

            if (scrollViewer is null)
            {
                return;
            }

            // Each wheel event moves three lines regardless of its magnitude, so a Delta of -240
            // scrolls the same three lines as -120.
            for (var i = 0; i < 3; i++)
            {
                if (e.Delta < 0)
                {
                    scrollViewer.LineDown();
                }
                else
                {
                    scrollViewer.LineUp();
                }
            }

            // Marking the event handled stops WPF's own wheel handling from scrolling a second
            // time.
            e.Handled = true;
        }

        /// <summary>
        /// The walk skips viewers that have no scrollable height or are already at their limit in
        /// the wheel direction. For example, with Delta -120, VerticalOffset 500 and
        /// ScrollableHeight 500, canScroll is false, so the search moves on to an outer viewer.
        /// Null is returned when the root is reached.
        /// </summary>
        private static ScrollViewer? FindScrollableParent(DependencyObject? source, int delta)
        {
            while (source is not null)
            {
                if (source is ScrollViewer scrollViewer && scrollViewer.ScrollableHeight > 0)
                {
                    var canScroll = delta < 0
                        ? scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight
                        : scrollViewer.VerticalOffset > 0;

                    if (canScroll)
                    {
                        return scrollViewer;
                    }
                }

                // VisualTreeHelper.GetParent accepts only Visual and Visual3D, so content elements
                // such as Run are walked through the logical tree instead.
                source = source is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }

            return null;
        }

        private void ManualDriverSearch_Click(object sender, RoutedEventArgs e)
        {
            // The audio and bluetooth queries are built only when a board name is known. Empty
            // texts and texts containing "Pendiente" are dropped, which leaves at most five
            // queries, one search each.
            var queries = new[]
            {
                GpuText.Text,
                BoardText.Text,
                NetworkText.Text,
                string.IsNullOrWhiteSpace(BoardText.Text) ? "" : $"audio driver {BoardText.Text}",
                string.IsNullOrWhiteSpace(BoardText.Text) ? "" : $"bluetooth driver {BoardText.Text}"
            }.Where(text => !string.IsNullOrWhiteSpace(text) && !text.Contains("Pendiente", StringComparison.OrdinalIgnoreCase))
             .Take(5);

            foreach (var query in queries)
            {
                OpenOfficialDriverSearch(query);
            }

            WriteLog("Busqueda manual completa de drivers abierta en navegador.");
        }

        private void ManualDriverRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DriverReviewItem item)
            {
                return;
            }

            // A URL is opened only when it is non-empty and passes IsAllowedOfficialDriverUrl;
            // otherwise the user is told no exact source exists. The request is logged in both
            // cases.
            if (!string.IsNullOrWhiteSpace(item.OfficialUrl) && IsAllowedOfficialDriverUrl(item.OfficialUrl))
            {
                OpenUrl(item.OfficialUrl);
            }
            else
            {
                PostForDialog.Show(
                    "No hay una fuente oficial exacta verificada para este controlador. PostFor no abrirá búsquedas ni sitios alternativos.",
                    "Sin fuente exacta",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            WriteLog($"Fuente oficial solicitada para driver: {item.DeviceName}.");
        }

        private void ReportDriver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DriverReviewItem item)
            {
                return;
            }

            // The user may propose a replacement URL. The report records the kind, the device, its
            // current URL, the candidate and the item's Source.
            var candidate = PromptForSuggestedUrl(item.OfficialUrl);
            WriteReport("driver", item.DeviceName, item.OfficialUrl, candidate, item.Source);
        }

        private void ExportDriverReport_Click(object sender, RoutedEventArgs e)
        {
            // The directory is created first so the write cannot fail on a missing folder. Because
            // the file name holds only the date, a second export on the same day overwrites the
            // earlier one.
            Directory.CreateDirectory(_downloadWorkspaceService.ReportsRoot);
            var path = Path.Combine(_downloadWorkspaceService.ReportsRoot, $"postfor-drivers-{DateTime.Now:yyyy-MM-dd}.txt");
            var builder = new StringBuilder();
            builder.AppendLine("PostFor - Reporte de drivers");
            builder.AppendLine($"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine("Modo: Solo diagnóstico. Instalación automática de drivers deshabilitada.");
            builder.AppendLine();
            builder.AppendLine("Hardware principal:");
            builder.AppendLine($"SO: {OsText.Text} | {BuildText.Text}");
            builder.AppendLine($"CPU: {CpuText.Text} | {CpuSubText.Text}");
            builder.AppendLine($"GPU: {GpuText.Text} | {GpuSubText.Text}");
            builder.AppendLine($"Placa: {BoardText.Text}");
            builder.AppendLine($"Red: {NetworkText.Text}");
            builder.AppendLine();

            // Each driver gets one block closed by a 70-dash separator. Blank coverage and
            // blocking-reason values are written as readable placeholders instead of empty fields.
            foreach (var item in _drivers)
            {
                builder.AppendLine($"Dispositivo: {item.DeviceName}");
                builder.AppendLine($"Nombre técnico: {item.TechnicalDeviceName}");
                builder.AppendLine($"Fabricante: {item.Manufacturer}");
                builder.AppendLine($"Categoría: {item.Category}");
                builder.AppendLine($"Grupo: {item.ImportanceGroup}");
                builder.AppendLine($"Prioridad: {item.Priority}");
                builder.AppendLine($"Casos de uso: {item.UseCases}");
                builder.AppendLine($"Tipo recomendación: {item.RecommendationKind}");
                builder.AppendLine($"Principal: {item.IsPrincipal}");
                builder.AppendLine($"Avanzado: {item.IsAdvanced}");
                builder.AppendLine($"Software relacionado: {(string.IsNullOrWhiteSpace(item.SoftwareCoverageName) ? "No detectado" : item.SoftwareCoverageName)}");
                builder.AppendLine($"Driver actual: {item.DriverName}");
                builder.AppendLine($"Versión: {item.CurrentVersion}");
                builder.AppendLine($"Fuente actual: {item.Source}");
                builder.AppendLine($"Fuente recomendada: {item.RecommendedSourceName}");
                builder.AppendLine($"Tipo de fuente: {item.SourceType}");
                builder.AppendLine($"Método de instalación: {item.InstallMethod}");
                builder.AppendLine($"Firma: {item.Signature}");
                builder.AppendLine($"Estado: {item.Status}");
                builder.AppendLine($"Recomendación: {item.Recommendation}");
                builder.AppendLine($"Fuente oficial: {item.SourceVerification}");
                builder.AppendLine($"Link mostrado: {item.DisplayedSourceUrl}");
                builder.AppendLine($"Link usado para instalar: {item.InstallerUrlDisplay}");
                builder.AppendLine($"Motivo bloqueo: {(string.IsNullOrWhiteSpace(item.ReasonCannotAutoInstall) ? "No aplica" : item.ReasonCannotAutoInstall)}");
                builder.AppendLine($"Beneficio posible: {item.Benefit}");
                builder.AppendLine($"Motivo simple: {item.SimpleDescription}");
                builder.AppendLine(new string('-', 70));
            }

            // The report is written as UTF-8 so the Spanish accented labels are preserved.
            File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            WriteLog($"Reporte de drivers exportado: {path}");
            PostForDialog.Show(
                $"Informe de controladores guardado en:\n{path}",
                "PostFor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void DriverDetails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DriverReviewItem item)
            {
                return;
            }

            // The dialog shows a subset of the exported fields plus the guidance on when to
            // install the driver and when to keep the current one.
            PostForDialog.Show(
                $"Dispositivo: {item.DeviceName}\n" +
                $"Fabricante: {item.Manufacturer}\n" +
                $"Tipo: {item.Category}\n" +
                $"Estado: {item.Status}\n" +
                $"Versión instalada: {item.CurrentVersion}\n" +
                $"Fuente recomendada: {item.RecommendedSourceName}\n\n" +
                $"Qué hace:\n{item.SimpleDescription}\n\n" +
                $"Recomendación:\n{item.Recommendation}\n\n" +
                $"Beneficio posible:\n{item.Benefit}\n\n" +
                $"Cuándo instalar:\n{item.WhenToInstall}\n\n" +
                $"Cuándo conservarlo:\n{item.WhenNotToInstall}",
                "Detalle del controlador",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ShowHealthExplanation_Click(object sender, RoutedEventArgs e)
        {
            PostForDialog.Show(
                "PostFor calcula el estado general después de analizar el equipo. Tiene en cuenta problemas confirmados por Windows, controladores importantes, componentes recomendados y análisis que no pudieron completarse.\n\nLos datos que no se pueden confirmar no se consideran errores: quedan marcados para revisión.",
                "Cómo se calcula",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ShowRamExplanation_Click(object sender, RoutedEventArgs e)
        {
            // The explanation is derived from the configured and reported RAM speeds, the module
            // count, and the RAM summary shown on screen.
            var explanation = UserFriendlyExplanationService.RamSpeed(
                _currentProfile.Ram.ConfiguredSpeedMhz,
                _currentProfile.Ram.ReportedSpeedMhz,
                _currentProfile.Ram.ModuleCount,
                RamText.Text);
            PostForDialog.Show(
                explanation.Simple + "\n\nRecomendación:\n" + explanation.Recommendation,
                explanation.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ReportCatalogItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not AppCatalogItem item) return;

            var candidate = PromptForSuggestedUrl(item.OfficialUrl);
            // Catalog reports reuse the driver report format, putting WingetId in the position
            // where driver reports put Source.
            WriteReport("catalogo", item.Name, item.OfficialUrl, candidate, item.WingetId);
        }
    }
}
