/*
 * A dialog that mirrors AppUpdateService state and drives download, apply and cancel. It
 * subscribes to StateChanged on construction, unsubscribes on Closed, and redraws every control
 * from each state it receives. Update Now downloads first when only Available, then applies and
 * shuts the app down; Later starts a background download. Closing sets DialogResult, which WPF
 * accepts only on a window shown with ShowDialog.
 */
using System.Windows;
using PostFor.Models;
using PostFor.Services;

namespace PostFor;

public partial class UpdateAvailableWindow : Window
{
    private readonly AppUpdateService _updateService;

    public UpdateAvailableWindow(AppUpdateService updateService)
    {
        InitializeComponent();
        _updateService = updateService;
        _updateService.StateChanged += UpdateService_StateChanged;
        // Unsubscribing on close keeps the service from calling into a closed window.
        Closed += (_, _) => _updateService.StateChanged -= UpdateService_StateChanged;
        RenderState(_updateService.State);
        AppLocalizationService.Current.Attach(this);
    }

    /// <summary>
    /// InvokeAsync queues the redraw on the UI thread in case the event is raised elsewhere.
    /// </summary>
    private void UpdateService_StateChanged(object? sender, AppUpdateState state)
        => Dispatcher.InvokeAsync(() => RenderState(state));

    private void RenderState(AppUpdateState state)
    {
        InstalledVersionText.Text = state.InstalledVersion;
        AvailableVersionText.Text = state.AvailableVersion;
        ChannelText.Text = state.Channel;
        ReleaseNotesText.Text = state.ReleaseNotes;
        UpdateStatusText.Text = state.Message;
        DownloadProgress.Value = state.Progress;
        DownloadProgress.IsIndeterminate = state.Phase == AppUpdatePhase.Applying;
        // The bar shows only while downloading, downloaded or applying, and is indeterminate
        // during applying.
        DownloadProgress.Visibility = state.Phase is AppUpdatePhase.Downloading or AppUpdatePhase.Downloaded or AppUpdatePhase.Applying
            ? Visibility.Visible
            : Visibility.Collapsed;
        CancelDownloadButton.Visibility = state.CanCancel ? Visibility.Visible : Visibility.Collapsed;
        UpdateNowButton.IsEnabled = state.Phase is AppUpdatePhase.Available or AppUpdatePhase.Downloaded;
        LaterButton.IsEnabled = state.Phase == AppUpdatePhase.Available;
        UpdateNowButton.Content = state.Phase == AppUpdatePhase.Downloaded
            ? "Reiniciar y actualizar"
            : "Actualizar ahora";
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_updateService.State.Phase == AppUpdatePhase.Available)
        {
            var downloaded = await _updateService.DownloadUpdateAsync();
            // A download that ends cancelled or failed stops here; the window stays open showing
            // that state.
            if (downloaded.Phase != AppUpdatePhase.Downloaded) return;
        }

        // If applying cannot start the app keeps running.
        if (!_updateService.ApplyNow()) return;
        await Task.Delay(1100);
        (Owner as MainWindow)?.PrepareForSystemExit();
        Application.Current.Shutdown();
    }

    private async void Later_Click(object sender, RoutedEventArgs e)
    {
        var state = await _updateService.DownloadUpdateAsync(background: true);
        // The dialog closes only once a background download finishes; otherwise it stays open
        // showing the resulting state. A dialog the user already closed is left alone.
        if (state.Phase == AppUpdatePhase.Downloaded && IsVisible) DialogResult = false;
    }

    private void CancelDownload_Click(object sender, RoutedEventArgs e)
        => _updateService.CancelDownload();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing mid-download cancels it first so no download runs on after the dialog goes.
        if (_updateService.State.CanCancel) _updateService.CancelDownload();
        DialogResult = false;
    }
}
