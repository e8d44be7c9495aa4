using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using PostFor.Services;
using WpfFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reflects the 7-day feedback cooldown. The privacy text in FeedbackStatusText is left as it
    /// is; the cooldown notice goes to FeedbackNoticeText.
    /// </summary>
    private void UpdateFeedbackUi()
    {
        var nextAllowed = _feedbackService.NextAllowedUtc;
        var inCooldown = nextAllowed is { } next && next > DateTimeOffset.UtcNow;
        if (FeedbackMessageBox is not null)
        {
            FeedbackMessageBox.IsEnabled = !inCooldown;
            FeedbackMessageBox.MaxLength = FeedbackService.MaxCharacters;
        }
        if (SendFeedbackButton is not null) SendFeedbackButton.IsEnabled = !inCooldown;
        if (FeedbackNoticeText is not null)
        {
            FeedbackNoticeText.Text = inCooldown
                ? $"Podrás enviar otra sugerencia el {nextAllowed!.Value.ToLocalTime():dd/MM/yyyy HH:mm}."
                : "";
        }
    }

    private async void SendFeedback_Click(object sender, RoutedEventArgs e)
    {
        if (FeedbackMessageBox is null) return;
        if (SendFeedbackButton is not null) SendFeedbackButton.IsEnabled = false;
        try
        {
            var result = await _feedbackService.SendAsync(FeedbackMessageBox.Text, AppLocalizationService.Current.CurrentCode);
            UpdateFeedbackUi();
            if (result.Sent)
            {
                // The text is kept on failure so the user can retry; it is cleared only once sent.
                FeedbackMessageBox.Text = "";
                WriteLog("[Feedback] Sugerencia enviada.");
                PostForDialog.Show("Gracias. Tu sugerencia fue enviada.", "Sugerencias", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var message = result.Error
                ?? (result.NextAllowedUtc is { } next
                    ? $"Podrás enviar otra sugerencia el {next.ToLocalTime():dd/MM/yyyy HH:mm}."
                    : "No se pudo enviar la sugerencia. Inténtalo más tarde.");
            if (FeedbackNoticeText is not null) FeedbackNoticeText.Text = message;
            WriteLog("[Feedback] Sugerencia no enviada: " + message);
        }
        catch (Exception ex)
        {
            WriteLog("[Feedback] Error enviando sugerencia: " + ex);
            if (FeedbackNoticeText is not null) FeedbackNoticeText.Text = "No se pudo enviar la sugerencia. Inténtalo más tarde.";
        }
        finally
        {
            UpdateSendFeedbackButton();
        }
    }

    private void UpdateSendFeedbackButton()
    {
        if (SendFeedbackButton is null) return;
        SendFeedbackButton.IsEnabled = !(_feedbackService.NextAllowedUtc is { } next && next > DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Refreshes the storage section of the settings page.
    /// </summary>
    private void UpdateSettingsUi()
    {
        UpdateWorkspaceSettingsUi();
    }

    private void UpdateWorkspaceSettingsUi()
    {
        if (DownloadRootText is not null) DownloadRootText.Text = _downloadWorkspaceService.Root;
        if (ReportsRootText is not null) ReportsRootText.Text = _downloadWorkspaceService.ReportsRoot;
        if (DownloadCacheSizeText is not null) DownloadCacheSizeText.Text = FormatBytes(_downloadWorkspaceService.GetCacheSize());
        RefreshDownloadHistoryCard();
    }

    private void RefreshDownloadHistoryCard()
    {
        if (SidebarDownloadHistoryText is null) return;
        var entries = _downloadWorkspaceService.ReadHistory(3);
        SidebarDownloadHistoryText.Text = entries.Count == 0
            ? "Sin descargas recientes."
            : string.Join(Environment.NewLine, entries.Select(entry => $"{entry.Name} · {entry.Result} · {entry.CreatedAt.ToLocalTime():dd/MM HH:mm}"));
    }

    /// <summary>
    /// Raised by the download queue and the download history, possibly on a worker thread.
    /// </summary>
    private void DownloadQueueService_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshDownloadHistoryCard);
    }

    private void OpenDownloadFolder_Click(object sender, RoutedEventArgs e) => OpenManagedFolder(_downloadWorkspaceService.Root);

    private void OpenReportsFolder_Click(object sender, RoutedEventArgs e) => OpenManagedFolder(_downloadWorkspaceService.ReportsRoot);

    private void ChangeDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new WpfFolderDialog
        {
            Title = AppLocalizationService.Current.Translate("Selecciona la carpeta para descargas y reportes"),
            InitialDirectory = Directory.Exists(_downloadWorkspaceService.Root) ? _downloadWorkspaceService.Root : ""
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            _downloadWorkspaceService.ChangeRoot(dialog.FolderName);
            UpdateSettingsUi();
            WriteLog("[Storage] Carpeta de descargas cambiada.");
            WriteHistory("Configuración", "Cambiar carpeta de descargas", "Completado", _downloadWorkspaceService.Root);
        }
        catch (Exception ex)
        {
            WriteLog("[Storage] No se pudo cambiar la carpeta de descargas: " + ex);
            PostForDialog.Show("No se pudo usar esa carpeta. Elige una carpeta en la que tengas permiso de escritura.", "Carpeta no disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shared by the settings and control-panel toggles. Programmatic syncs set _syncingStartup
    /// and are ignored here.
    /// </summary>
    private void StartupToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingStartup || sender is not CheckBox toggle) return;
        var enabled = toggle.IsChecked == true;
        try
        {
            SetStartupEnabled(enabled);
            WriteLog(enabled ? "[Inicio] PostFor se iniciará con Windows." : "[Inicio] PostFor ya no se iniciará con Windows.");
            WriteHistory("Configuración", "Iniciar PostFor con Windows", enabled ? "Activado" : "Desactivado", "Valor PostFor en el inicio del usuario.");
        }
        catch (Exception ex)
        {
            WriteLog("[Inicio] No se pudo cambiar el inicio automático de PostFor: " + ex);
            PostForDialog.Show("No se pudo cambiar el inicio automático de PostFor.", AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Both toggles are re-read from the registry, so they show what Windows really has.
        SyncStartupToggles();
    }

    private void ShowPeripheralInventory_Click(object sender, RoutedEventArgs e)
    {
        ShowTextWindow("Periféricos detectados", _lastPeripheralDetails);
    }

    /// <summary>
    /// Read-only summary of one catalog app or component.
    /// </summary>
    private void CatalogDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AppCatalogItem item }) return;

        var builder = new StringBuilder();
        void Line(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) builder.AppendLine($"{label}: {value.Trim()}");
        }

        Line("Estado", item.Status);
        Line("Versión instalada", item.InstalledVersion);
        Line("Descripción", string.IsNullOrWhiteSpace(item.SimpleDescription) ? item.Description : item.SimpleDescription);
        Line("Cuándo instalar", item.WhenToInstall);
        Line("Cuándo no instalar", item.WhenNotToInstall);
        Line("Compatibilidad", string.IsNullOrWhiteSpace(item.CompatibilityReason)
            ? item.CompatibilityStatus
            : $"{item.CompatibilityStatus} — {item.CompatibilityReason}");
        Line("Arquitectura", item.ArchitectureDisplay);
        Line("Fuente", string.IsNullOrWhiteSpace(item.SourceTrust)
            ? item.SourceDisplayName
            : $"{item.SourceDisplayName} ({item.SourceTrust})");
        Line("Ubicación", string.IsNullOrWhiteSpace(item.ExecutablePath) ? item.InstallLocation : item.ExecutablePath);
        Line("Detectado por", item.DetectionSource);

        PostForDialog.Show(builder.ToString().TrimEnd(), item.Name, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenDeviceManager_Click(object? sender, RoutedEventArgs e)
    {
        StartShell("devmgmt.msc", "");
        WriteHistory("Herramientas", "Abrir Administrador de dispositivos", "Abierto", "Se abrió el Administrador de dispositivos de Windows.");
    }
}
