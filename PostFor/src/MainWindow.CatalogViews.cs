/*
 * Drives the main window's component, manual-installation, application and profile views. A
 * component profile and a compatibility policy are applied to the catalog, and a status label is
 * derived for each component family. The WPF collection views behind the grids are then filtered
 * and grouped. Components that are neither installed nor automatically installable stay out of the
 * components grid. They are rebuilt into a manual-installations list together with drivers and
 * manual-only catalog apps, each carrying an official link only when that link passes the URL
 * checks. Application filtering, running and saving install profiles, and buttons that refresh
 * recommendations, diagnostics and health or open the game crash assistant complete the file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using PostFor.Services;
using PostFor.Models;

namespace PostFor;

public partial class MainWindow : Window
{
        /// <summary>
        /// The steps run in a fixed order: profile statuses, then compatibility overrides, then
        /// family summaries computed from those statuses, then the optional recommended selection.
        /// Only after that do the view, the counters and the manual list refresh, so each step
        /// reads what the one before it wrote.
        /// </summary>
        private void ApplyComponentProfile(bool selectRecommended = false)
        {
            // With an empty catalog there is nothing to profile, but the counters are still
            // updated so they match the empty list.
            if (_components.Count == 0)
            {
                UpdateCatalogCounters();
                return;
            }

            _componentProfileService.ApplyProfile(_components, GetSelectedComponentProfile());
            _componentCompatibilityPolicy.Apply(_components);
            UpdateComponentFamilySummaries();
            if (selectRecommended)
                SelectRecommendedComponentsForActiveProfile(clearExisting: true, refreshView: false);
            RefreshComponentsView();

            // Only an empty selection is filled; a row the user already picked survives a profile
            // change.
            if (ComponentsGrid is not null && ComponentsGrid.SelectedItem is null)
                ComponentsGrid.SelectedItem = _components.FirstOrDefault();

            UpdateCatalogCounters();
            // The manual list depends on the statuses just recomputed, so it is rebuilt last.
            RefreshManualInstallations();
        }

        /// <summary>
        /// With clearExisting false, recommendations are added on top of the current picks.
        /// selectedCount counts every recommended item set to true, including ones that were
        /// already selected, so the logged number is the size of the recommendation, not the number
        /// of new picks.
        /// </summary>
        private void SelectRecommendedComponentsForActiveProfile(bool clearExisting, bool refreshView = true)
        {
            if (clearExisting)
                foreach (var component in _components)
                    component.Selected = false;

            var recommended = _componentCompatibilityPolicy.GetRecommendedSelection(_components);
            var selectedCount = 0;
            foreach (var item in recommended)
            {
                item.Selected = true;
                selectedCount++;
            }

            // Callers that refresh the view themselves pass false, so the grid is not refreshed
            // twice.
            if (refreshView)
            {
                RefreshComponentsView();
                UpdateCatalogCounters();
            }

            WriteLog($"Componentes: perfil {GetSelectedComponentProfile()} selecciono {selectedCount} componentes instalables recomendados.");
        }

        /// <summary>
        /// Returns rows in the view's filtered and grouped order, which is what the user sees. It
        /// returns an empty list when the grid is unbound and the whole catalog when no default
        /// view exists.
        /// </summary>
        private List<AppCatalogItem> GetVisibleComponents()
        {
            if (ComponentsGrid?.ItemsSource is null)
                return [];

            var view = CollectionViewSource.GetDefaultView(ComponentsGrid.ItemsSource);
            return view is not null
                ? view.Cast<object>().OfType<AppCatalogItem>().ToList()
                : _components.ToList();
        }

        /// <summary>
        /// Families are grouped case-insensitively and every member gets the same FamilyStatus.
        /// Outside the Visual C++ family the precedence is: all installed, then any "Necesario",
        /// then any item that is both recommended and installable, else "Opcional".
        /// </summary>
        private void UpdateComponentFamilySummaries()
        {
            foreach (var group in _components.GroupBy(component => component.Family, StringComparer.OrdinalIgnoreCase))
            {
                var items = group.ToList();

                string familyStatus;
                // The two redistributables are judged together. The x64 package counts only when
                // its item exists and IsCompatibleArchitecture is true. Example: x64 compatible
                // and installed, x86 not installed, gives "Falta x86". When x64 does not apply,
                // only x86 decides, giving "Instalado" or "Falta x86".
                if (group.Key.Equals("Visual C++ Redistributables", StringComparison.OrdinalIgnoreCase))
                {
                    var x64 = items.FirstOrDefault(item => item.Id.Equals("vcredist", StringComparison.OrdinalIgnoreCase));
                    var x86 = items.FirstOrDefault(item => item.Id.Equals("vcredist-x86", StringComparison.OrdinalIgnoreCase));
                    var x64Installed = x64?.Status.Equals("Instalado", StringComparison.OrdinalIgnoreCase) == true;
                    var x86Installed = x86?.Status.Equals("Instalado", StringComparison.OrdinalIgnoreCase) == true;
                    var requiresX64 = x64?.IsCompatibleArchitecture == true;

                    // The first true branch wins. The last two branches cover the case where x64
                    // is required: both installed gives "Instalado", and neither installed gives
                    // "Faltan x64 y x86".
                    familyStatus = !requiresX64 && x86Installed ? "Instalado"
                        : !requiresX64 && !x86Installed ? "Falta x86"
                        : x64Installed && !x86Installed ? "Falta x86"
                        : !x64Installed && x86Installed ? "Falta x64"
                        : x64Installed && x86Installed ? "Instalado"
                        : "Faltan x64 y x86";
                }
                else if (items.All(item => item.Status.Equals("Instalado", StringComparison.OrdinalIgnoreCase)))
                {
                    familyStatus = "Instalado";
                }
                else if (items.Any(item => item.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)))
                {
                    familyStatus = "Necesario";
                }
                else if (items.Any(item => item.RecommendedByProfile && item.CanInstall))
                {
                    familyStatus = "Recomendado";
                }
                else
                {
                    familyStatus = "Opcional";
                }

                foreach (var item in items)
                    item.FamilyStatus = familyStatus;
            }
        }

        /// <summary>
        /// DeferRefresh batches the filter assignment and the grouping into one refresh when the
        /// using block ends. The group description is added only once, so repeated calls do not
        /// stack duplicate grouping levels.
        /// </summary>
        private void RefreshComponentsView()
        {
            if (ComponentsGrid?.ItemsSource is null)
                return;

            var view = CollectionViewSource.GetDefaultView(ComponentsGrid.ItemsSource);
            if (view is null)
                return;

            using (view.DeferRefresh())
            {
                view.Filter = ComponentFilter;
                if (view.GroupDescriptions.Count == 0)
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AppCatalogItem.Family)));
            }
        }

        /// <summary>
        /// Checks run in order: a visibility rule, then the status combo box, then the search text.
        /// Objects that are not catalog items pass through unfiltered.
        /// </summary>
        private bool ComponentFilter(object item)
        {
            if (item is not AppCatalogItem component)
                return true;

            // Items that are neither installed nor automatically installable are hidden from this
            // grid. They appear in the manual installations list instead, where the condition in
            // RefreshManualInstallations is the complement of this one.
            if (!component.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase)
                && !component.HasAutomaticSource)
                return false;

            var filter = (ComponentStatusFilter?.SelectedItem as ComboBoxItem)?.Content as string ?? "Todos";
            // "Juegos" checks "Juego" in UseCases and "juego" in Status case-insensitively, so a
            // status such as "Para juegos" also matches.
            var matchesFilter = filter switch
            {
                "Esenciales" => component.Status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)
                    || component.RecommendedByProfile,
                "Juegos" => component.UseCases.Contains("Juego", StringComparison.OrdinalIgnoreCase)
                    || component.Status.Contains("juego", StringComparison.OrdinalIgnoreCase),
                "Programas" => component.UseCases.Contains("Programa", StringComparison.OrdinalIgnoreCase)
                    || component.Status.Equals("Para programas", StringComparison.OrdinalIgnoreCase),
                "Desarrollo" => component.UseCases.Contains("Desarrollo", StringComparison.OrdinalIgnoreCase)
                    || component.Status.Equals("Para desarrollo", StringComparison.OrdinalIgnoreCase),
                "Instalados" => component.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase),
                "Opcionales" => component.Optional || component.Status.Equals("Opcional", StringComparison.OrdinalIgnoreCase),
                _ => true
            };

            // The search text is trimmed, and whitespace-only input means no text filter.
            // Otherwise a case-insensitive substring match on any of the five fields keeps the
            // row.
            var search = ComponentSearchBox?.Text?.Trim();
            return matchesFilter
                && (string.IsNullOrWhiteSpace(search)
                    || component.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || component.Family.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || component.UseCases.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || component.SourceDisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || component.Status.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The list is rebuilt from scratch on each call, from drivers, then components, then
        /// manual-only apps. Ids carry a source prefix, so only repeats within the same source are
        /// dropped, and the first entry wins. When the feature is disabled, the list is emptied and
        /// the tab is hidden, and the user is moved to Componentes if the tab was open.
        /// </summary>
        private void RefreshManualInstallations()
        {
            if (ManualInstallationsGrid is null)
                return;

            if (!ManualInstallationsEnabled)
            {
                _manualInstallations.Clear();
                ManualInstallationsTab.Visibility = Visibility.Collapsed;
                if (MainTabs.SelectedItem == ManualInstallationsTab)
                    NavigateToTab("Componentes");
                return;
            }

            _manualInstallations.Clear();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only drivers that cannot be auto-installed and are not already correct need a manual
            // step.
            foreach (var driver in _drivers.Where(driver => !driver.CanAutoInstall && !driver.IsCorrect))
            {
                var id = $"driver:{driver.DeviceName}:{driver.Category}";
                if (!used.Add(id)) continue;

                // A driver URL that fails the allow check is blanked, which sets HasOfficialUrl to
                // false, so the open button shows a message instead of navigating.
                var url = IsAllowedOfficialDriverUrl(driver.OfficialUrl) ? driver.OfficialUrl : "";
                _manualInstallations.Add(new PostFor.Models.ManualInstallationItem
                {
                    Id = id,
                    Group = driver.IsAdvanced ? "Drivers avanzados" : "Drivers",
                    Name = driver.DeviceName,
                    TechnicalName = driver.TechnicalDeviceName,
                    Category = driver.Category,
                    Necessity = ManualNecessity(driver.Status),
                    Description = driver.SimpleDescription,
                    WhenNeeded = driver.WhenToInstall,
                    WhenNotNeeded = driver.WhenNotToInstall,
                    Reason = string.IsNullOrWhiteSpace(driver.ReasonCannotAutoInstall) ? "No existe un instalador exacto y verificado para este dispositivo." : driver.ReasonCannotAutoInstall,
                    SourceName = string.IsNullOrWhiteSpace(driver.RecommendedSourceName) ? driver.Manufacturer : driver.RecommendedSourceName,
                    OfficialUrl = url,
                    HasOfficialUrl = !string.IsNullOrWhiteSpace(url),
                    IconPath = driver.IconPath
                });
            }

            // This is the complement of the visibility rule in ComponentFilter. Of these
            // components, only ones recommended by the profile or marked optional are listed.
            foreach (var component in _components.Where(component => !component.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase) && !component.HasAutomaticSource && (component.RecommendedByProfile || component.Optional)))
            {
                var id = $"component:{component.Id}";
                if (!used.Add(id)) continue;

                var url = ResolveCatalogPageUrl(component);
                // IsTrustedManualUrl accepts a URL that passes either the driver allow check or
                // the catalog trust check.
                var trustedUrl = IsTrustedManualUrl(url) ? url : "";
                _manualInstallations.Add(new PostFor.Models.ManualInstallationItem
                {
                    Id = id,
                    Group = "Componentes",
                    Name = component.Name,
                    Category = component.Family,
                    Necessity = ManualNecessity(component.Status),
                    Description = component.SimpleDescription,
                    WhenNeeded = component.WhenToInstall,
                    WhenNotNeeded = component.WhenNotToInstall,
                    Reason = "Este componente no tiene un instalador automático exacto configurado en PostFor.",
                    SourceName = component.SourceDisplayName,
                    OfficialUrl = trustedUrl,
                    HasOfficialUrl = !string.IsNullOrWhiteSpace(trustedUrl),
                    IconPath = component.IconPath
                });
            }

            foreach (var app in _manualCatalogApps)
            {
                var id = $"app:{app.Id}";
                if (!used.Add(id)) continue;
                var url = ResolveCatalogPageUrl(app);
                var trustedUrl = IsTrustedManualUrl(url) ? url : "";
                // Apps never map to "Necesario": an "Essential" type becomes "Recomendado" and
                // every other type becomes "Opcional", so apps always count toward the optional
                // total.
                _manualInstallations.Add(new PostFor.Models.ManualInstallationItem
                {
                    Id = id,
                    Group = "Aplicaciones",
                    Name = app.Name,
                    Category = app.Category,
                    Necessity = app.Type.Equals("Essential", StringComparison.OrdinalIgnoreCase) ? "Recomendado" : "Opcional",
                    Description = string.IsNullOrWhiteSpace(app.Description) ? "Aplicación disponible únicamente mediante instalación manual." : app.Description,
                    WhenNeeded = app.CompatibilityReason,
                    WhenNotNeeded = "No la instales si ya tienes una alternativa o no necesitas sus funciones.",
                    Reason = "No hay un instalador automático exacto y verificado configurado.",
                    SourceName = app.SourceDisplayName,
                    OfficialUrl = trustedUrl,
                    HasOfficialUrl = !string.IsNullOrWhiteSpace(trustedUrl),
                    IconPath = app.IconPath
                });
            }

            // The groupings are cleared before being added because this method runs repeatedly on
            // the same collection.
            var view = CollectionViewSource.GetDefaultView(_manualInstallations);
            using (view.DeferRefresh())
            {
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PostFor.Models.ManualInstallationItem.Group)));
                view.Filter = ManualInstallationFilter;
            }

            ManualTotalText.Text = _manualInstallations.Count.ToString();
            // Needed counts entries marked "Necesario" and optional counts all the rest, so the
            // two numbers always add up to the total.
            ManualNeededText.Text = _manualInstallations.Count(item => item.Necessity.Equals("Necesario", StringComparison.OrdinalIgnoreCase)).ToString();
            ManualOptionalText.Text = _manualInstallations.Count(item => !item.Necessity.Equals("Necesario", StringComparison.OrdinalIgnoreCase)).ToString();
            ManualInstallationsGrid.SelectedItem = _manualInstallations.FirstOrDefault();
            // The tab is shown only when there is something to install by hand, and the user is
            // moved off it once it empties.
            ManualInstallationsTab.Visibility = _manualInstallations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_manualInstallations.Count == 0 && MainTabs.SelectedItem == ManualInstallationsTab)
                NavigateToTab("Componentes");
        }

        /// <summary>
        /// The mapping is case-insensitive and returns fixed spellings. Examples: "para juegos"
        /// gives "Recomendado", "Opcional" gives "Opcional", and "Instalado" or any unknown status
        /// gives "No necesario".
        /// </summary>
        private static string ManualNecessity(string status)
        {
            if (status.Equals("Necesario", StringComparison.OrdinalIgnoreCase))
                return "Necesario";
            if (status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase) || status.StartsWith("Para ", StringComparison.OrdinalIgnoreCase))
                return "Recomendado";
            if (status.Equals("Opcional", StringComparison.OrdinalIgnoreCase))
                return "Opcional";
            return "No necesario";
        }

        /// <summary>
        /// Unlike ComponentFilter, objects that are not manual entries are rejected. The category
        /// matches by prefix, so "Drivers" keeps both "Drivers" and "Drivers avanzados".
        /// </summary>
        private bool ManualInstallationFilter(object item)
        {
            if (item is not PostFor.Models.ManualInstallationItem installation)
                return false;

            var term = ManualInstallationSearchBox?.Text?.Trim() ?? "";
            var category = (ManualInstallationCategoryFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todos";
            var categoryMatches = category.Equals("Todos", StringComparison.OrdinalIgnoreCase) || installation.Group.StartsWith(category, StringComparison.OrdinalIgnoreCase);
            var matchesText = string.IsNullOrWhiteSpace(term)
                || installation.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || installation.TechnicalName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || installation.Category.Contains(term, StringComparison.OrdinalIgnoreCase)
                || installation.SourceName.Contains(term, StringComparison.OrdinalIgnoreCase);
            return categoryMatches && matchesText;
        }

        /// <summary>
        /// Only re-runs the filter already installed on the view, because that filter reads the
        /// search box and combo box each time it is evaluated.
        /// </summary>
        private void ManualInstallationFilterChanged(object sender, EventArgs e)
        {
            if (ManualInstallationsGrid?.ItemsSource is not null)
                CollectionViewSource.GetDefaultView(ManualInstallationsGrid.ItemsSource)?.Refresh();
        }

        private void ManualInstallationSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The URL is checked again at click time instead of relying on HasOfficialUrl alone. When
        /// it fails, no page of any kind is opened.
        /// </summary>
        private void OpenManualInstallation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PostFor.Models.ManualInstallationItem installation })
                return;

            if (!installation.HasOfficialUrl || !IsTrustedManualUrl(installation.OfficialUrl))
            {
                PostForDialog.Show("PostFor no encontró una página oficial exacta y segura para este elemento. No se abrirá ninguna búsqueda ni sitio de terceros.", "Sin enlace oficial verificado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            OpenUrl(installation.OfficialUrl);
            WriteLog($"[Instalación manual] Página oficial abierta: {installation.Name} | {installation.OfficialUrl}");
        }

        private static bool IsTrustedManualUrl(string url)
            => IsAllowedOfficialDriverUrl(url) || IsTrustedCatalogUrl(url);

        /// <summary>
        /// Toggling incompatible apps reloads the whole catalog instead of only re-filtering the
        /// view.
        /// </summary>
        private void ShowIncompatibleAppsChanged(object sender, RoutedEventArgs e)
        {
            LoadCatalog();
        }

        private void AppsFilterChanged(object sender, RoutedEventArgs e)
        {
            RefreshApplicationsView();
        }

        /// <summary>
        /// Checking one radio button and unchecking another both raise this event. Only the checked
        /// button acts, so the filter changes once, and a null Tag falls back to "Todas".
        /// </summary>
        private void AppsCategoryFilterChanged(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton { IsChecked: true, Tag: var tag })
            {
                _appsCategoryFilter = tag?.ToString() ?? "Todas";
                RefreshApplicationsView();
            }
        }

        /// <summary>
        /// The filter closure captures the search text and category when this method runs, so it is
        /// rebuilt on every change. Category is an exact case-insensitive match, and search is a
        /// substring match on name, publisher or category.
        /// </summary>
        private void RefreshApplicationsView()
        {
            if (AppsGrid is null)
                return;

            var search = AppsSearchBox?.Text?.Trim() ?? string.Empty;
            var category = _appsCategoryFilter;
            var defaultView = CollectionViewSource.GetDefaultView(_apps);

            defaultView.Filter = value =>
            {
                if (value is not AppCatalogItem app)
                    return false;

                if (!category.Equals("Todas", StringComparison.OrdinalIgnoreCase)
                    && !app.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                    return false;

                return string.IsNullOrWhiteSpace(search)
                    || app.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || app.PublisherDisplay.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || app.Category.Contains(search, StringComparison.OrdinalIgnoreCase);
            };

            defaultView.Refresh();
        }

        /// <summary>
        /// The collection is cleared first so a reload does not duplicate entries. Without a
        /// profile service, the built-in default profiles are loaded.
        /// </summary>
        private void LoadInstallProfiles()
        {
            _installProfiles.Clear();
            foreach (var profile in _userProfileService?.LoadProfiles() ?? PostFor.Services.UserProfileService.DefaultProfiles())
                _installProfiles.Add(profile);
        }

        /// <summary>
        /// Only the profile's apps that CanInstall are run, and ids are matched case-insensitively.
        /// The history entry is written once the install call returns, and it reports how many apps
        /// were attempted.
        /// </summary>
        private async void RunProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PostFor.Models.InstallProfile profile })
                return;

            var selected = _apps
                .Where(a => profile.AppIds.Contains(a.Id, StringComparer.OrdinalIgnoreCase) && a.CanInstall)
                .ToList();

            if (selected.Count == 0)
            {
                PostForDialog.Show("No hay aplicaciones pendientes para este perfil. Puede que ya estén instaladas o que no sean compatibles con este PC.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                WriteHistory("Perfiles", $"Ejecutar perfil {profile.Name}", "Sin cambios", "No había apps pendientes o compatibles.");
                return;
            }

            await InstallCatalogItemsAsync(selected, $"perfil {profile.Name}");
            WriteHistory("Perfiles", $"Ejecutar perfil {profile.Name}", "Completado", $"{selected.Count} apps procesadas.");
        }

        private void SaveSelectionAsProfile_Click(object sender, RoutedEventArgs e)
        {
            // Distinct ids, compared case-insensitively, keep the saved profile from listing an
            // app twice.
            var appIds = _apps.Where(a => a.Selected).Select(a => a.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (appIds.Count == 0)
            {
                PostForDialog.Show("Selecciona aplicaciones en la sección Aplicaciones antes de guardar un perfil.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The new profile is appended to a copy of the current list, which is saved whole and
            // then reloaded so the bound collection reflects what was stored.
            var profiles = _installProfiles.ToList();
            profiles.Add(new PostFor.Models.InstallProfile
            {
                Id = $"custom-{DateTime.Now:yyyyMMdd-HHmmss}",
                Name = $"Personalizado {DateTime.Now:HH:mm}",
                Description = "Perfil creado desde selección actual.",
                AppIds = appIds
            });
            _userProfileService?.SaveProfiles(profiles);
            LoadInstallProfiles();
            WriteHistory("Perfiles", "Guardar perfil personalizado", "Completado", $"{appIds.Count} apps guardadas.");
        }

        /// <summary>
        /// Recommendations are refreshed before diagnostics.
        /// </summary>
        private void RefreshModuleViews()
        {
            RefreshRecommendations();
            RefreshDiagnostics();
        }

        private void RefreshRecommendations_Click(object sender, RoutedEventArgs e)
        {
            RefreshRecommendations();
        }

        private void RefreshDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            RefreshDiagnostics();
        }

        private async void RefreshHealth_Click(object sender, RoutedEventArgs e)
        {
            await RefreshHealthAsync(true);
        }

        /// <summary>
        /// Recovery runs only when the dialog is accepted and returns an approved plan. The plan is
        /// encoded before it is handed to recovery, and health is refreshed afterwards.
        /// </summary>
        private async void OpenGameCrashAssistant_Click(object sender, RoutedEventArgs e)
        {
            var window = new GameCrashAssistantWindow(_gameCrashIntelligence) { Owner = this };
            if (window.ShowDialog() != true || window.ApprovedPlan is null)
                return;
            await RecoverGameCrashAsync(PostFor.Models.GameRecoveryPlanCodec.Encode(window.ApprovedPlan));
            await RefreshHealthAsync(false);
        }
}
