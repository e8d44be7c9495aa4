/*
 * Drives a safety-center window that shows a protection, recording, evidence and rollback
 * snapshot. It also lets the user run a native system check, start or stop session recording, and
 * undo the latest supported change. Each action handler checks and sets the shared _busy flag,
 * calls one service, reports the outcome in text or a dialog, clears the flag, and then rebuilds
 * the snapshot through RefreshSnapshotAsync. Failures go to the optional log callback, and some
 * are also queued as technical errors. Selecting a timeline row looks up entries within 90 minutes
 * of it, and a counter discards stale lookups.
 */
using System;
using System.Linq;
using System.Windows;
using PostFor.Models;
using PostFor.Services;

namespace PostFor;

public partial class SafetyCenterWindow : Window
{
    private readonly EmergencyRecoveryService _recoveryService;
    private readonly PerformanceSessionMonitorService _sessionMonitor;
    private readonly ChangeTimelineService _timelineService;
    private readonly Action<string>? _log;
    /// <summary>
    /// Re-entry guard shared by the action handlers and RefreshSnapshotAsync, which return at once
    /// while it is true. The timeline selection handler does not check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Sequence number of the latest timeline selection. Each selection increments it and then
    /// compares it again once its lookup returns.
    /// </summary>
    private int _timelineLookup;

    public SafetyCenterWindow(
        EmergencyRecoveryService recoveryService,
        PerformanceSessionMonitorService sessionMonitor,
        ChangeTimelineService timelineService,
        Action<string>? log = null)
    {
        InitializeComponent();
        _recoveryService = recoveryService;
        _sessionMonitor = sessionMonitor;
        _timelineService = timelineService;
        _log = log;
        // Called after InitializeComponent so the named elements already exist when the window is
        // attached.
        AppLocalizationService.Current.Attach(this);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshSnapshotAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshSnapshotAsync();
    }

    private async System.Threading.Tasks.Task RefreshSnapshotAsync()
    {
        // A refresh requested while the flag is set is dropped, not queued. This is why the
        // handlers clear the flag in their finally blocks before they call this method.
        if (_busy) return;
        SetBusy(true);
        try
        {
            var snapshot = await _recoveryService.BuildSnapshotAsync();
            ProtectionStatusText.Text = snapshot.ProtectionStatus;
            ProtectionSummaryText.Text = snapshot.ProtectionSummary;
            // Recording state is read live from the monitor, not from the snapshot, so the label
            // and the button caption always agree with each other.
            RecordingStatusText.Text = _sessionMonitor.IsRecording ? "Activo y local" : "Detenido";
            RecordingSummaryText.Text = snapshot.RecordingSummary;
            EvidenceStatusText.Text = snapshot.EvidenceStatus;
            EvidenceSummaryText.Text = snapshot.EvidenceSummary;
            RollbackSummaryText.Text = snapshot.RollbackSummary;
            RollbackButton.IsEnabled = snapshot.CanRollback;
            RecordingButton.Content = _sessionMonitor.IsRecording ? "Detener registro" : "Iniciar registro";
            TimelineGrid.ItemsSource = snapshot.Timeline;
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[SafetyCenter] No se pudo actualizar: {ex}");
            // On failure only the two evidence labels are overwritten. The other labels, the
            // rollback button state and the grid keep what the last successful refresh set.
            EvidenceStatusText.Text = "No se pudo actualizar";
            EvidenceSummaryText.Text = "El detalle técnico quedó registrado localmente.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ToggleRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            if (_sessionMonitor.IsRecording)
            {
                // Stopping is awaited and returns a summary, while starting is a plain synchronous
                // call.
                var summary = await _sessionMonitor.StopAsync();
                NativeCheckResultText.Text = $"Registro detenido: {summary.SampleCount} muestras y {summary.IncidentCount} evento(s).";
            }
            else
            {
                _sessionMonitor.Start("diagnóstico manual");
                NativeCheckResultText.Text = "Registro iniciado. Reproduce el problema y vuelve aquí para detenerlo.";
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[SafetyCenter] No se pudo cambiar el registro: {ex}");
            // Recording failures are queued with severity "error", while timeline failures below
            // use "warning".
            TechnicalErrorQueue.EnqueueException(ex, "safety_center", "session-recording", "error");
            NativeCheckResultText.Text = "No se pudo cambiar el registro. El diagnóstico quedó guardado.";
        }
        finally
        {
            SetBusy(false);
        }
        // Runs after the busy flag is cleared, as in the native check; the recording label and
        // button caption are rebuilt from IsRecording here rather than set directly.
        await RefreshSnapshotAsync();
    }

    private async void RunNativeCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        // Set before the try block so the message shows while the check runs. It is then replaced
        // by either the result line or the error text.
        NativeCheckResultText.Text = "Comprobando datos reales de Windows...";
        try
        {
            var baseline = await _recoveryService.RunNativeCheckAsync();
            var restart = baseline.PendingRestart ? "Sí" : "No";
            NativeCheckResultText.Text =
                $"Dispositivos con error: {baseline.DeviceIssueCount}. " +
                $"Recuperaciones gráficas: {baseline.DisplayRecoveryCount24Hours}. " +
                $"Apagados inesperados: {baseline.UnexpectedShutdownCount24Hours}. " +
                $"Reinicio pendiente: {restart}.";
            // The log line reuses the composed UI text, so the log and the window report the same
            // counts.
            _log?.Invoke("[SafetyCenter] Comprobación nativa: " + NativeCheckResultText.Text);
        }
        catch (Exception ex)
        {
            NativeCheckResultText.Text = "No se pudo completar la comprobación. Revisa el detalle en los registros técnicos.";
            _log?.Invoke($"[SafetyCenter] ERROR en comprobación nativa: {ex}");
        }
        finally
        {
            SetBusy(false);
        }
        // Runs even when the check failed, because the finally block has already cleared the flag
        // and the guard in RefreshSnapshotAsync lets it through.
        await RefreshSnapshotAsync();
    }

    private async void Rollback_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The confirmation comes before SetBusy. Declining returns without touching the flag and
        // without a refresh.
        var confirm = PostForDialog.Show(
            "PostFor solo retirará paquetes nuevos que haya agregado mediante una fuente exacta. " +
            "No eliminará drivers ni componentes anteriores por suposición.\n\n¿Continuar?",
            "Deshacer último cambio compatible",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        SetBusy(true);
        try
        {
            // Exceptions from the service land in the catch block and show a fixed warning. A
            // result with Success false is still shown through its own Summary and Detail.
            var result = await _recoveryService.RollbackLatestAsync();
            PostForDialog.Show(
                result.Summary + "\n\n" + result.Detail,
                "Recuperación de PostFor",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            _log?.Invoke("[SafetyCenter] Recuperación: " + result.Summary + " " + result.Detail);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[SafetyCenter] ERROR al recuperar: {ex}");
            PostForDialog.Show(
                "PostFor detuvo la recuperación porque no pudo comprobar todos los pasos. No se aplicó una alternativa no verificada.",
                "Recuperación detenida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
        // Rebuilds the snapshot so RollbackButton.IsEnabled reflects the new CanRollback value
        // after an undo.
        await RefreshSnapshotAsync();
    }

    private void OpenWindowsRecovery_Click(object sender, RoutedEventArgs e)
    {
        // Neither recovery shortcut checks _busy, so both stay usable while another operation
        // runs.
        SafeChangeTransactionService.OpenWindowsRecovery();
    }

    private void OpenSystemRestore_Click(object sender, RoutedEventArgs e)
    {
        SafeChangeTransactionService.OpenSystemRestore();
    }

    private async void TimelineGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TimelineGrid.SelectedItem is not TimelineEntry selected) return;
        // Only the newest selection's lookup writes the detail, so a slower earlier one cannot
        // overwrite it.
        var lookup = ++_timelineLookup;
        try
        {
            // The title is written before the await, so it changes at once even if this lookup
            // later turns out to be stale.
            TimelineDetailTitle.Text = selected.KindDisplay + ": " + selected.Title;
            var nearby = await _timelineService.FindNearAsync(selected.Timestamp, TimeSpan.FromMinutes(90));
            if (lookup != _timelineLookup) return;
            // The selected entry is removed by Id before Take(4). For example, six results that
            // include the selection leave five others, and only the first four in returned order
            // are shown.
            var nearbyOthers = nearby.Where(item => item.Id != selected.Id).Take(4).ToList();
            var near = nearbyOthers.Count == 0
                ? "No hay otros cambios o fallos registrados en los 90 minutos cercanos."
                : "Cerca de este evento: " + string.Join(" | ", nearbyOthers.Select(item => item.TimeDisplay + " " + item.Title));
            TimelineDetailText.Text =
                $"{selected.Summary}\nNivel de confianza: {selected.Confidence}.\n{near}\n" +
                "La cercanía temporal ayuda a investigar, pero no prueba por sí sola que un evento causó otro.";
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[SafetyCenter] No se pudo leer la línea temporal: {ex}");
            // A failed lookup replaces only the detail text. The title set above stays in place.
            TechnicalErrorQueue.EnqueueException(ex, "safety_center", "timeline", "warning");
            TimelineDetailText.Text = "No se pudo cargar el detalle. El diagnóstico quedó guardado.";
        }
    }

    /// <summary>
    /// Covers only the check and recording buttons. Refresh and rollback rely on the _busy flag
    /// instead.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RunCheckButton.IsEnabled = !busy;
        RecordingButton.IsEnabled = !busy;
    }
}
