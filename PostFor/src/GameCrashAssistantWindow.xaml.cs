/*
 * Runs a crash analysis when the window loads, shows the resulting report, and lets the user
 * approve its recovery plan. The order of each run is fixed: SetBusy(true) swaps in placeholder
 * text, the service call either renders the report or shows a failure state, and SetBusy(false)
 * re-enables the controls. The stored report is shared with the apply handler, which re-checks it
 * before exposing the plan through ApprovedPlan and closing with DialogResult true.
 */
using System.Windows;
using PostFor.Models;
using PostFor.Services;

namespace PostFor;

/// <summary>
/// Assistant diagnosis window. It analyzes and proposes actions, but performs
/// no mutation unless the user explicitly approves a plan.
/// </summary>
public partial class GameCrashAssistantWindow : Window
{
    private readonly GameCrashIntelligenceService _service;
    /// <summary>
    /// Holds the latest successful report. It is null after a failure, which makes the apply
    /// handler return without acting.
    /// </summary>
    private GameCrashReport? _report;

    /// <summary>
    /// Stays null unless the user approves an eligible plan. The caller reads it after the dialog
    /// returns true.
    /// </summary>
    public GameRecoveryPlan? ApprovedPlan { get; private set; }

    public GameCrashAssistantWindow(GameCrashIntelligenceService service)
    {
        InitializeComponent();
        _service = service;
        // Starting the analysis on Loaded rather than in the constructor means the named controls
        // exist and the window is already visible while the service call is awaited.
        Loaded += async (_, _) => await AnalyzeAsync();
        AppLocalizationService.Current.Attach(this);
    }

    private async Task AnalyzeAsync()
    {
        SetBusy(true);
        try
        {
            _report = await _service.AnalyzeAsync();
            RenderReport(_report);
        }
        catch (Exception)
        {
            // Clearing the report stops an earlier, now stale, report from being approved after a
            // failed rerun.
            _report = null;
            GameNameText.Text = "No se pudo completar el análisis";
            CrashMetaText.Text = "";
            ReportStatusText.Text = "Lectura incompleta";
            ReportStatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(72, 39, 28));
            ReportStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(151, 78, 43));
            ReportSummaryText.Text = "PostFor no modificó el equipo. Vuelve a intentarlo; algunas comprobaciones pueden no estar disponibles mientras el juego o Windows estén ocupados.";
            FooterStatusText.Text = "El diagnóstico no se completó. Puedes intentarlo nuevamente.";
            ReportContent.Visibility = Visibility.Collapsed;
            ApplyPlanButton.IsEnabled = false;
        }
        finally
        {
            // SetBusy(false) only hides the progress indicator and re-enables the analyze button.
            // The apply button's state comes from RenderReport or from the catch block.
            SetBusy(false);
        }
    }

    private void RenderReport(GameCrashReport report)
    {
        ReportContent.Visibility = Visibility.Visible;
        GameNameText.Text = report.CrashDetected
            ? report.GameName
            : "No se encontró un cierre o congelamiento confirmado";
        CrashMetaText.Text = report.CrashDetected
            ? $"{report.CrashTime:dd/MM/yyyy HH:mm}  ·  {FriendlyLauncher(report.Launcher)}  ·  Confianza {report.Confidence}"
            : "Se revisaron los eventos recientes de Windows y el monitoreo de PostFor.";
        ReportStatusText.Text = report.Status;
        ReportSummaryText.Text = report.Summary;
        IncidentTypeText.Text = report.IncidentType;
        LikelyOriginText.Text = report.LikelyOrigin;
        OriginExplanationText.Text = report.OriginExplanation;
        var crashDetected = report.CrashDetected;
        // The badge is amber-toned when a crash was detected and green-toned otherwise, with
        // matching border and text colors below.
        ReportStatusBadge.Background = new System.Windows.Media.SolidColorBrush(crashDetected ? System.Windows.Media.Color.FromRgb(64, 44, 18) : System.Windows.Media.Color.FromRgb(16, 53, 40));
        ReportStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(crashDetected ? System.Windows.Media.Color.FromRgb(146, 103, 31) : System.Windows.Media.Color.FromRgb(31, 118, 87));
        ReportStatusText.Foreground = new System.Windows.Media.SolidColorBrush(crashDetected ? System.Windows.Media.Color.FromRgb(255, 198, 77) : System.Windows.Media.Color.FromRgb(105, 230, 163));

        CauseItems.ItemsSource = report.Causes.Select(item => new CausePresentation(
            item.Title,
            item.Confirmed ? "Confirmada · " + item.Confidence : "Posible · " + item.Confidence,
            item.Explanation,
            item.Evidence,
            item.RecommendedAction)).ToList();

        // A placeholder line keeps the evidence list from showing up empty.
        EvidenceItems.ItemsSource = report.Evidence.Count > 0
            ? report.Evidence
            : new List<string> { "Windows no publicó evidencia técnica adicional para este análisis." };
        RecoveryStepsItems.ItemsSource = report.RecoveryPlan.Steps;
        // The hardware-instability check comes first, so its warning wins even when the plan also
        // has safe actions.
        if (report.RecoveryPlan.StopAutomaticChanges)
        {
            SafetySummaryText.Text = "Windows registró una señal de posible inestabilidad de hardware. PostFor conservará la evidencia y bloqueará cambios automáticos.";
        }
        else if (report.RecoveryPlan.HasSafeActions)
        {
            SafetySummaryText.Text = "Las acciones disponibles son reversibles: guardar el estado del driver, detener temporalmente overlays, comprobar archivos con el launcher oficial o abrir una revisión interna.";
        }
        else
        {
            SafetySummaryText.Text = "No hay evidencia suficiente para modificar el equipo. PostFor conservará el estado actual y seguirá recopilando datos.";
        }
        // All three conditions must hold for the button to be enabled. For example, a detected
        // crash with HasSafeActions true but StopAutomaticChanges also true leaves it disabled,
        // labelled "Sin reparación automática".
        ApplyPlanButton.IsEnabled = report.CrashDetected && report.RecoveryPlan.HasSafeActions && !report.RecoveryPlan.StopAutomaticChanges;
        ApplyPlanButton.Content = ApplyPlanButton.IsEnabled ? "Aplicar acciones seguras" : "Sin reparación automática";
        FooterStatusText.Text = report.CrashDetected
            ? "La conclusión separa probabilidad de confirmación; cada acción se confirma antes de ejecutarse."
            : "Mantén PostFor abierto mientras juegas para correlacionar mejor el próximo incidente.";
    }

    /// <summary>
    /// When busy, this overwrites the header texts and hides the report. When not busy, it leaves
    /// whatever RenderReport or the error path wrote.
    /// </summary>
    private void SetBusy(bool busy)
    {
        AnalysisProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AnalyzeAgainButton.IsEnabled = !busy;
        if (busy)
        {
            ApplyPlanButton.IsEnabled = false;
            GameNameText.Text = "Buscando el último cierre o congelamiento...";
            CrashMetaText.Text = "PostFor revisará el juego, la tarjeta gráfica, la memoria, el disco y los programas que se muestran sobre la partida.";
            ReportStatusText.Text = "Analizando...";
            ReportSummaryText.Text = "PostFor está reuniendo evidencia. No se realizarán cambios durante este análisis.";
            ReportContent.Visibility = Visibility.Collapsed;
            FooterStatusText.Text = "Leyendo fuentes de diagnóstico de Windows...";
        }
    }

    /// <summary>
    /// The analyze button is disabled while busy, so this handler cannot start a second run over an
    /// active one.
    /// </summary>
    private async void AnalyzeAgain_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    private void ApplyPlan_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the enable rule from RenderReport, so approval depends on the stored report and
        // not only on the button state.
        if (_report is null || !_report.CrashDetected || !_report.RecoveryPlan.HasSafeActions || _report.RecoveryPlan.StopAutomaticChanges)
        {
            return;
        }
        ApprovedPlan = _report.RecoveryPlan;
        // Setting DialogResult closes the dialog and returns true to the code that opened it.
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Blank values or "Desconocido" in any casing become a generic label. For example,
    /// "desconocido" shows as "Launcher no identificado".
    /// </summary>
    private static string FriendlyLauncher(string value) => string.IsNullOrWhiteSpace(value) || value.Equals("Desconocido", StringComparison.OrdinalIgnoreCase)
        ? "Launcher no identificado"
        : value;

    /// <summary>
    /// View model for each cause row. ConfidenceLabel prefixes the confidence with "Confirmada · "
    /// or "Posible · " depending on Confirmed.
    /// </summary>
    private sealed record CausePresentation(string Title, string ConfidenceLabel, string Explanation, string Evidence, string Action);
}
