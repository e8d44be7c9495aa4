/*
 * Handles the catalog side of the main window: reloading and previewing the app list, choosing the
 * default install folder, selecting components by profile, filter, family or search, and
 * installing or opening single catalog entries. Each install path first checks a feature with
 * RequireFeature, then hands a list and a log label to InstallCatalogItemsAsync. That method turns
 * any exception into a log line, a queued technical error and a warning dialog. Selection handlers
 * only flip Selected flags on items from _apps, _components or GetVisibleComponents, then call
 * UpdateCatalogCounters so the counts follow.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using PostFor.Services;
using WpfFolderDialog = Microsoft.Win32.OpenFolderDialog;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace PostFor;

public partial class MainWindow
{
    private void ReloadCatalog_Click(object sender, RoutedEventArgs e)
    {
        LoadCatalog();
        WriteLog("Catalogo recargado.");
    }

    /// <summary>
    /// The preview lists every item with Selected set, including ones whose CanInstall is false, so
    /// its count can be higher than what InstallApps_Click would install.
    /// </summary>
    private void PreviewApps_Click(object sender, RoutedEventArgs e)
    {
        var selected = _apps.Where(a => a.Selected).ToList();
        PostForDialog.Show(BuildAppPreview(selected), "Previsualizacion");
        WriteLog($"Previsualizacion de apps: {selected.Count} seleccionadas.");
    }

    private void ChangeDefaultAppInstallFolder_Click(object sender, RoutedEventArgs e)
    {
        var current = _localPreferencesService.Preferences.DefaultApplicationInstallRoot;
        // Directory.Exists is false for a missing, null or empty stored path, so the dialog then
        // opens at Program Files. Cancelling leaves the preference untouched, while a chosen
        // folder is saved at once and shown through UpdateDefaultAppInstallFolderUi.
        var dialog = new WpfFolderDialog
        {
            Title = AppLocalizationService.Current.Translate("Selecciona la carpeta principal para las aplicaciones"),
            InitialDirectory = Directory.Exists(current)
                ? current
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        if (dialog.ShowDialog(this) != true) return;
        _localPreferencesService.Preferences.DefaultApplicationInstallRoot = dialog.FolderName;
        _localPreferencesService.SavePreferences(_localPreferencesService.Preferences);
        UpdateDefaultAppInstallFolderUi();
        WriteLog("[Apps] El usuario cambió la ubicación predeterminada de instalación.");
    }

    private void UpdateDefaultAppInstallFolderUi()
    {
        // The null check lets this run when the text element is not available. A null, empty or
        // whitespace preference shows the placeholder text and clears the tooltip; otherwise the
        // path fills both.
        if (DefaultAppInstallFolderText is null) return;
        var value = _localPreferencesService.Preferences.DefaultApplicationInstallRoot;
        DefaultAppInstallFolderText.Text = string.IsNullOrWhiteSpace(value) ? "La decide cada instalador" : value;
        DefaultAppInstallFolderText.ToolTip = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private async void InstallApps_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(PostForFeature.AutoInstallApps)) return;
        var selected = _apps.Where(a => a.Selected && a.CanInstall).ToList();
        // Only a single-app install goes through TryConfigureAppInstallation, and a false result
        // cancels it. With two or more apps selected, the batch starts with no per-app
        // configuration step.
        if (selected.Count == 1 && !TryConfigureAppInstallation(selected[0])) return;
        await InstallCatalogItemsAsync(selected, "aplicaciones");
    }

    private async void InstallComponents_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(PostForFeature.AutoInstallComponents)) return;
        await InstallCatalogItemsAsync(_components.Where(a => a.Selected && a.CanInstall).ToList(), "componentes");
    }

    private async void InstallRecommendedComponents_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFeature(PostForFeature.AutoInstallComponents)) return;
        // Unlike InstallComponents_Click, this ignores the Selected flag and takes every
        // installable component the active profile recommends; the profile name only feeds the log
        // label.
        var selected = _components.Where(a => a.RecommendedByProfile && a.CanInstall).ToList();
        await InstallCatalogItemsAsync(selected, $"componentes recomendados para {GetSelectedComponentProfile()}");
    }

    private void ComponentProfileChanged(object sender, WpfSelectionChangedEventArgs e) => ApplyComponentProfile(true);
    private void ComponentFilterChanged(object sender, WpfSelectionChangedEventArgs e) => RefreshComponentsView();
    private void ComponentProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the profile index as text; a Tag that is not a string or does
        // not parse as an integer makes the click do nothing.
        if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out var index))
        {
            ComponentProfileCombo.SelectedIndex = index;
            ApplyComponentProfile(true);
        }
    }

    private void SelectRecommendedComponents_Click(object sender, RoutedEventArgs e)
        => SelectRecommendedComponentsForActiveProfile(true, true);

    private void ToggleVisibleComponents_Click(object sender, RoutedEventArgs e)
    {
        // Candidates are the visible components that can be installed and whose status is not "No
        // requerido", compared ignoring case. An empty set shows a message instead of toggling.
        var visible = GetVisibleComponents()
            .Where(component => component.CanInstall &&
                !component.Status.Equals("No requerido", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (visible.Count == 0)
        {
            PostForDialog.Show(
                "No hay componentes necesarios, recomendados u opcionales para seleccionar con el filtro actual.",
                "Componentes");
            return;
        }
        // If any candidate is unselected, all become selected; only when every one is already
        // selected are they all cleared. With three candidates and two selected, one click selects
        // all three and the next clears all three.
        var selectAll = visible.Any(component => !component.Selected);
        foreach (var component in visible)
            component.Selected = selectAll;
        UpdateCatalogCounters();
        WriteLog(selectAll
            ? $"Componentes: seleccionados {visible.Count} elementos visibles instalables."
            : $"Componentes: deseleccionados {visible.Count} elementos visibles instalables.");
    }

    private void ToggleComponentFamily_Click(object sender, RoutedEventArgs e)
    {
        // The family comes from the button's Tag, and a missing or blank Tag ends the handler.
        // Family matching ignores case and uses the same select-all-unless-all-selected rule as
        // ToggleVisibleComponents_Click.
        if (sender is not Button { Tag: string family } ||
            string.IsNullOrWhiteSpace(family)) return;

        var section = GetVisibleComponents()
            .Where(component => component.CanInstall &&
                !component.Status.Equals("No requerido", StringComparison.OrdinalIgnoreCase) &&
                component.Family.Equals(family, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (section.Count == 0)
        {
            PostForDialog.Show($"No hay componentes instalables visibles en {family}.", "Componentes");
            return;
        }
        var selectAll = section.Any(component => !component.Selected);
        foreach (var component in section)
            component.Selected = selectAll;
        UpdateCatalogCounters();
        WriteLog(selectAll
            ? $"Componentes: seleccionada la seccion {family} ({section.Count})."
            : $"Componentes: deseleccionada la seccion {family} ({section.Count}).");
    }

    private void ComponentFilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out var index))
            ComponentStatusFilter.SelectedIndex = index;
    }

    private void ComponentSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (ComponentSearchHint is not null)
        {
            // A null search box gives a null Text through ?., which IsNullOrWhiteSpace treats as
            // empty, so the hint is shown.
            ComponentSearchHint.Visibility = string.IsNullOrWhiteSpace(ComponentSearchBox?.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        RefreshComponentsView();
    }

    private void ShowInstalledComponents_Click(object sender, RoutedEventArgs e)
    {
        ComponentStatusFilter.SelectedIndex = 5;
        InstalledComponentFilterButton.IsChecked = true;
        RefreshComponentsView();
    }

    private void ComponentSelectionChanged(object sender, WpfSelectionChangedEventArgs e) => UpdateCatalogCounters();

    private async void CatalogPrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        // Installable items are installed and non-installable components open details. Apps whose
        // Status does not start with "Instalad" and that have no automatic source open their page
        // only when ResolveCatalogPageUrl gives a non-blank URL that IsTrustedManualUrl accepts;
        // otherwise a dialog explains why. Remaining apps that cannot be opened show details, and
        // the rest are launched.
        if (sender is not Button { Tag: AppCatalogItem item }) return;
        if (item.CanInstall)
        {
            // Membership in _components decides both which feature gate applies and whether the
            // app configuration step runs; components skip that step.
            var isComponent = _components.Contains(item);
            var feature = isComponent
                ? PostForFeature.AutoInstallComponents
                : PostForFeature.AutoInstallApps;
            if (!RequireFeature(feature)) return;
            if (!isComponent && !TryConfigureAppInstallation(item)) return;
            await InstallCatalogItemsAsync([item], isComponent ? "componentes" : "aplicaciones");
            return;
        }
        if (_components.Contains(item))
        {
            CatalogDetails_Click(sender, e);
            return;
        }
        if (!item.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase) &&
            !item.HasAutomaticSource)
        {
            var pageUrl = ResolveCatalogPageUrl(item);
            if (!string.IsNullOrWhiteSpace(pageUrl) && IsTrustedManualUrl(pageUrl))
            {
                OpenUrl(pageUrl);
                WriteLog($"[Apps] Sitio oficial abierto para {item.Name}: {pageUrl}");
                return;
            }
            PostForDialog.Show(
                $"PostFor no encontró una descarga oficial verificada para {item.Name}.",
                "Sitio oficial no disponible");
            return;
        }
        if (!item.CanOpen)
        {
            CatalogDetails_Click(sender, e);
            return;
        }
        await LaunchInstalledAppAsync(item);
    }

    private async Task InstallCatalogItemsAsync(List<AppCatalogItem> selected, string label)
    {
        // Exceptions from the core install are caught here and not rethrown, so the async void
        // click handlers awaiting this never see them.
        try
        {
            await InstallCatalogItemsCoreAsync(selected, label);
        }
        catch (Exception ex)
        {
            WriteLog($"[{label}] Error no recuperable durante la instalación: {ex}");
            QueueTechnicalError(ex, "catalog_install", label);
            PostForDialog.Show(
                "PostFor detuvo la instalación de forma segura. El diagnóstico quedó guardado y puedes seguir usando la aplicación.",
                "Instalación detenida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
