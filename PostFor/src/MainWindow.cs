/*
 * Builds and runs the main window of a Windows tool that scans a PC's hardware, drivers, startup
 * apps and catalog apps, and that manages privacy consent, downloads and updates. The constructor
 * moves health panels into place, wires window, display and timer events, and sets up local paths
 * and services in dependency order. It binds the observable collections to their grids and defers
 * heavy work until the window has been shown. Once Loaded fires, startup steps run one at a time
 * at Background priority, each wrapped by SafeStartup so a failing step is logged instead of
 * stopping the sequence. After that come update checks, a one-time consent prompt, a heartbeat and
 * a UI hang watchdog, while scans run their modules in order and collect partial errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using PostFor.Models;
using Window = System.Windows.Window;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Services = PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// These observable collections are the ItemsSource of the grids and card lists assigned at the
    /// end of the constructor, so changing their contents updates the bound view directly.
    /// </summary>
    private readonly ObservableCollection<AppCatalogItem> _apps = new();
    private readonly ObservableCollection<AppCatalogItem> _components = new();
    private readonly ObservableCollection<DriverReviewItem> _drivers = new();
    private readonly ObservableCollection<ManualInstallationItem> _manualInstallations = new();
    /// <summary>
    /// A plain list rather than an observable collection, so it is not bound to any grid here and
    /// changes to it do not notify the UI.
    /// </summary>
    private readonly List<AppCatalogItem> _manualCatalogApps = new();
    private readonly ObservableCollection<StartupAppItem> _startupApps = new();
    /// <summary>
    /// StartupAppsGrid is bound to this collection, not to _startupApps, so only the entries copied
    /// here (such as the current page or filter result) are shown.
    /// </summary>
    private readonly ObservableCollection<StartupAppItem> _visibleStartupApps = new();
    private readonly ObservableCollection<PeripheralSummaryItem> _peripheralCards = new();
    private readonly ObservableCollection<PeripheralDetailItem> _peripheralDetails = new();
    private readonly ObservableCollection<InstallProfile> _installProfiles = new();
    private readonly ObservableCollection<DiagnosticFinding> _diagnostics = new();
    private readonly ObservableCollection<BenchmarkResult> _benchmarkResults = new();
    private readonly ObservableCollection<Services.PostForRecommendation> _recommendations = new();
    private readonly ObservableCollection<HistoryViewItem> _historyItems = new();
    private readonly List<DriverSourceItem> _driverSources = new();
    private string _lastPeripheralDetails = "Analiza el equipo para ver el detalle completo de periféricos.";
    private PcProfile _currentProfile = new();
    private readonly Services.BottleneckAnalysisService _bottleneckService = new();
    private readonly Services.PcHealthService _pcHealthService = new();
    private readonly Services.PeripheralSoftwareResolverService _peripheralSoftwareResolver = new();
    private readonly Services.SystemBalanceAnalysisService _systemBalanceAnalysis = new();
    private readonly Services.SystemIncidentDiagnosticService _systemIncidentDiagnostics = new();
    private readonly Services.GameStabilityDiagnosticService _gameStabilityDiagnostics = new();
    private readonly Services.GameCrashIntelligenceService _gameCrashIntelligence = new();
    private readonly Services.GameOverlayIsolationService _gameOverlayIsolationService = new();
    private readonly Services.PerformanceSessionMonitorService _performanceSessionMonitor = new();
    private readonly Services.DriverRecoveryService _driverRecoveryService = new();
    private readonly Services.WindowsHealthActionService _windowsHealthActionService = new();
    private readonly Services.PostFormatReadinessService _postFormatReadinessService = new();
    private readonly Services.LinkValidationService _linkValidationService = new();
    private readonly Services.BenchmarkService _benchmarkService = new();
    private readonly Services.RecommendationEngine _recommendationEngine = new();
    private readonly Services.ComponentProfileService _componentProfileService = new();
    private readonly Services.ComponentCompatibilityPolicy _componentCompatibilityPolicy = new();
    private readonly Services.InstalledComponentInventoryService _installedComponentInventoryService = new();
    /// <summary>
    /// Fires every four seconds once started; its Tick handler is attached in the constructor, and
    /// UpdateHealthRuntimeCadence is called again each time the window state changes.
    /// </summary>
    private readonly DispatcherTimer _healthRuntimeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(4)
    };
    /// <summary>
    /// MinValue means no catalog state refresh has been recorded yet, so any elapsed-time
    /// comparison against it treats the state as stale.
    /// </summary>
    private DateTimeOffset _lastCatalogStateRefreshAt = DateTimeOffset.MinValue;
    private string _lastPromptedUpdateVersion = "";
    /// <summary>
    /// Startup app paging is one-based and starts at the first page, while both filters start at
    /// the catch-all value "Todas".
    /// </summary>
    private int _startupPage = 1;
    private string _startupStateFilter = "Todas";
    private string _appsCategoryFilter = "Todas";

    public MainWindow()
    {
        InitializeComponent();
        // The Remove and Insert pairs move the summary panel to just after the tabs panel and the
        // measured panel to just after the summary. The index is looked up after the Remove, so it
        // already reflects the shorter child list.
        HealthMainPanel.Children.Remove(HealthSystemSummaryPanel);
        HealthMainPanel.Children.Insert(HealthMainPanel.Children.IndexOf(HealthTabsPanel) + 1, HealthSystemSummaryPanel);
        HealthMainPanel.Children.Remove(HealthMeasuredTechnicalPanel);
        HealthMainPanel.Children.Insert(HealthMainPanel.Children.IndexOf(HealthSystemSummaryPanel) + 1, HealthMeasuredTechnicalPanel);
        Services.AppLocalizationService.Current.Attach(this);
        ApplyInstalledVersionLabels();
        LoadBrandAssets();
        // SourceInitialized is the first point where the window has a native handle, which both
        // the DWM styling and the monitor lookup in FitWindowToWorkingArea need.
        SourceInitialized += (_, _) =>
        {
            ApplyNativeWindowStyle();
            FitWindowToWorkingArea();
        };
        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        App.LogBootstrap("MainWindow: XAML inicializado.");
        _healthRuntimeTimer.Tick += HealthRuntimeTimer_Tick;
        StateChanged += (_, _) =>
        {
            UpdateHealthRuntimeCadence();
            if (WindowState == WindowState.Normal)
            {
                // Queued rather than called directly, so the fit runs after the restore has been
                // processed and reads the restored Width, Height, Left and Top.
                Dispatcher.BeginInvoke(FitWindowToWorkingArea, DispatcherPriority.Normal);
            }
        };
        Activated += MainWindow_Activated;

        // All per-user data, logs and preferences live under a folder named after AppName
        // in local app data; catalogs and update settings are read from beside the executable.
        _appData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), AppName);
        _logDir = Path.Combine(_appData, "logs");
        // One log file per local calendar day, named with year, month and day, so every write on
        // the same day appends to the same file.
        _logFile = Path.Combine(_logDir, $"postfor-{System.DateTime.Now:yyyy-MM-dd}.log");
        _catalogsDir = Path.Combine(AppContext.BaseDirectory, "catalogs");
        _applicationsPath = Path.Combine(_catalogsDir, "applications.json");
        _componentsPath = Path.Combine(_catalogsDir, "components.json");
        _driverSourcesPath = Path.Combine(_catalogsDir, "driverSources.json");
        _updateSettingsPath = Path.Combine(AppContext.BaseDirectory, "update-settings.json");
        _localPreferencesService = new Services.LocalPreferencesService(_appData);
        _feedbackService = new Services.FeedbackService(_localPreferencesService);
        UpdateFeedbackUi();
        UpdateDefaultAppInstallFolderUi();
        _anonymousTelemetryService = new Services.AnonymousTelemetryService(_localPreferencesService, WriteLog);
        ApplyPendingInstallerTelemetryConsent();
        var localPreferences = _localPreferencesService.Preferences;
        // Backfills the decision version for a user who already enabled statistics under the
        // current consent version but has no recorded decision. That case is then not treated as
        // needing renewal.
        if (localPreferences.AnonymousStatisticsEnabled &&
            string.Equals(localPreferences.AnonymousConsentVersion, Services.AnonymousTelemetryService.ConsentVersion, StringComparison.Ordinal) &&
            string.IsNullOrWhiteSpace(localPreferences.AnonymousConsentDecisionVersion))
        {
            localPreferences.AnonymousConsentDecisionVersion = Services.AnonymousTelemetryService.ConsentVersion;
        }
        // Renewal is needed whenever the recorded decision version differs from the current one.
        // For example, a blank decision with statistics disabled still differs, so the prompt in
        // EnsureCurrentTelemetryConsent will appear after startup.
        _telemetryConsentNeedsRenewal = !string.Equals(
            localPreferences.AnonymousConsentDecisionVersion,
            Services.AnonymousTelemetryService.ConsentVersion,
            StringComparison.Ordinal);
        // Statistics stay off until the user answers the new prompt, so nothing is sent under
        // consent that described different information.
        if (_telemetryConsentNeedsRenewal && localPreferences.AnonymousStatisticsEnabled)
        {
            localPreferences.AnonymousStatisticsEnabled = false;
            WriteLog("[Privacidad] Se requiere una nueva autorización porque cambió la información descrita en el consentimiento.");
        }
        var currentAppVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        // The previous run's version is passed to ConfigureRun before it is overwritten on the
        // next line. Reversing the two lines would hand it the current version instead.
        Services.TechnicalErrorQueue.ConfigureRun(_localPreferencesService.Preferences.LastStartedAppVersion);
        _localPreferencesService.Preferences.LastStartedAppVersion = currentAppVersion;
        _localPreferencesService.Preferences.Language = Services.AppLocalizationService.Current.CurrentCode;
        _localPreferencesService.SavePreferences(_localPreferencesService.Preferences);
        // The flag brackets only this programmatic IsChecked assignment and is cleared right
        // after, so the assignment can be told apart from a user click.
        _syncingAnonymousStatistics = true;
        AnonymousStatisticsCheck.IsChecked = _localPreferencesService.Preferences.AnonymousStatisticsEnabled;
        _syncingAnonymousStatistics = false;
        UpdateAnonymousStatisticsUi();
        LanguageSelector.ItemsSource = Services.AppLocalizationService.Current.SupportedLanguages;
        LanguageSelector.SelectedValue = Services.AppLocalizationService.Current.CurrentCode;
        LanguageStatusText.Text = Services.AppLocalizationService.Current.Translate("El instalador y PostFor usan la misma preferencia.");
        // The services are built so that each one exists before it is passed to another: workspace
        // before secure download, secure download before the queue, and timeline, evidence and
        // confidence before the transaction service, which the recovery service then receives.
        _featureGateService = new Services.FeatureGateService();
        _downloadWorkspaceService = new Services.DownloadWorkspaceService(_localPreferencesService);
        UpdateWorkspaceSettingsUi();
        _secureDownloadService = new Services.SecureDownloadService(_downloadWorkspaceService);
        _downloadQueueService = new Services.DownloadQueueService(_secureDownloadService);
        // Queue changes and workspace history changes share one handler, so either source triggers
        // the same refresh.
        _downloadQueueService.Changed += DownloadQueueService_Changed;
        _downloadWorkspaceService.HistoryChanged += DownloadQueueService_Changed;
        _changeTimelineService = new Services.ChangeTimelineService(_appData);
        _systemEvidenceService = new Services.SystemEvidenceService(_driverRecoveryService);
        _evidenceConfidenceService = new Services.EvidenceConfidenceService();
        _safeChangeTransactionService = new Services.SafeChangeTransactionService(
            _appData,
            _changeTimelineService,
            _systemEvidenceService,
            _evidenceConfidenceService);
        _emergencyRecoveryService = new Services.EmergencyRecoveryService(
            _safeChangeTransactionService,
            _changeTimelineService,
            _systemEvidenceService);
        _performanceSessionMonitor.AttachTimeline(_changeTimelineService);

        // Failures here are caught by SafeStartup, so a folder that cannot be created is logged
        // rather than aborting window construction.
        SafeStartup("Crear carpetas locales", () =>
        {
            Directory.CreateDirectory(_logDir);
            Directory.CreateDirectory(_downloadWorkspaceService.ReportsRoot);
        });

        SafeStartup("Servicios locales", () =>
        {
            // If either constructor throws, the step is logged and its field stays unassigned, and
            // the rest of the constructor keeps running.
            _userProfileService = new Services.UserProfileService(_appData);
            _historyService = new Services.HistoryService(_appData);
        });

        _updateService = new Services.AppUpdateService(_updateSettingsPath, WriteLog);
        _updateService.StateChanged += UpdateService_StateChanged;
        _updateService.AutomaticUpdateAvailable += UpdateService_AutomaticUpdateAvailable;
        Closing += MainWindow_Closing;
        InitializeTrayIcon();

        AppsGrid.ItemsSource = _apps;
        ComponentsGrid.ItemsSource = _components;
        DriversGrid.ItemsSource = _drivers;
        ManualInstallationsGrid.ItemsSource = _manualInstallations;
        StartupAppsGrid.ItemsSource = _visibleStartupApps;
        PeripheralsCards.ItemsSource = _peripheralCards;
        ProfilesGrid.ItemsSource = _installProfiles;
        DiagnosticsGrid.ItemsSource = _diagnostics;
        BenchmarkGrid.ItemsSource = _benchmarkResults;
        RecommendationsGrid.ItemsSource = _recommendations;
        HistoryGrid.ItemsSource = _historyItems;

        // Loaded can fire more than once for a WPF window, so the flag ensures the post-show
        // initialization and the health refresh start only once.
        Loaded += async (_, __) =>
        {
            if (_postShowInitializationStarted)
            {
                return;
            }

            _postShowInitializationStarted = true;

            FitWindowToWorkingArea();
            UpdateHealthRuntimeCadence();
            ApplyResponsiveLayout();

            await Dispatcher.InvokeAsync(() =>
            {
                // Setting Topmost to true and back to false brings the window to the foreground
                // without leaving it pinned above other windows. Running at ApplicationIdle waits
                // until pending layout and rendering are done.
                Activate();
                Topmost = true;
                Topmost = false;
                Focus();
            }, DispatcherPriority.ApplicationIdle);

            // Yielding at idle lets the window paint before InitializeAfterWindowShownAsync begins
            // loading catalogs and profiles.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await InitializeAfterWindowShownAsync();
            // Not awaited, so the delayed health refresh runs in the background and the handler
            // finishes right away.
            _ = ScheduleInitialHealthRefreshAsync();
        };
    }

    /// <summary>
    /// Returns true when no game protection is active. Otherwise it logs the deferred action, tells
    /// the user changes must wait until the game is closed, and returns false so the caller can
    /// stop before changing anything.
    /// </summary>
    private bool EnsureGameSafeOperationAvailable(string action)
    {
        var gameState = Services.GameSafeModeService.Shared.Refresh();
        if (!gameState.IsActive)
        {
            return true;
        }

        WriteLog($"[Game] Cambio aplazado durante {gameState.ProtectionName}: {action}.");
        PostForDialog.Show(
            Services.AppLocalizationService.Current.Translate("Puedes analizar el PC mientras juegas. Las instalaciones y los cambios del sistema estarán disponibles al cerrar el juego."),
            AppName,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private bool RequireFeature(Services.PostForFeature feature)
    {
        return true;
    }

    /// <summary>
    /// A missing PNG leaves the matching image source null, and the window icon is replaced only
    /// when the .ico file exists.
    /// </summary>
    private void LoadBrandAssets()
    {
        var brandDir = Path.Combine(AppContext.BaseDirectory, "assets", "branding");
        var iconPath = Path.Combine(brandDir, "PostFor.ico");
        TitleBrandImage.Source = LoadBrandBitmap(Path.Combine(brandDir, "postfor-mark-24.png"));
        SidebarBrandImage.Source = LoadBrandBitmap(Path.Combine(brandDir, "postfor-logo-horizontal.png"));
        if (File.Exists(iconPath))
        {
            Icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }
    }

    private void ApplyInstalledVersionLabels()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "No disponible";
        SidebarVersionText.Text = "v" + version;
        InstalledAppVersionText.Text = version;
    }

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, so the file is not held open afterwards.
    /// Freeze makes the bitmap immutable and usable from any thread.
    /// </summary>
    private static BitmapImage? LoadBrandBitmap(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Any exception from the native calls is swallowed, so on systems that reject these attributes
    /// the window simply keeps its default frame.
    /// </summary>
    private void ApplyNativeWindowStyle()
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            var borderColor = -2;
            DwmSetWindowAttribute(handle, 34, ref borderColor, sizeof(int));
            // The channels are packed as red in the low byte, then green, then blue: 7 | 17<<8 |
            // 31<<16 = 7 + 4352 + 2031616 = 2035975.
            var color = ColorRef(7, 17, 31);
            DwmSetWindowAttribute(handle, 35, ref color, sizeof(int));
        }
        catch
        {
            // The WPF theme remains authoritative if this optional DWM hint is unavailable.
        }
    }

    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(FitWindowToWorkingArea, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Shrinks and repositions the restored window so it fits inside the work area of the monitor
    /// it is on. Maximized or minimized windows are left alone, and missing handles or monitor data
    /// end the method quietly.
    /// </summary>
    private void FitWindowToWorkingArea()
    {
        if (WindowState != WindowState.Normal)
        {
            return;
        }

        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var monitor = MonitorFromWindow(handle, 2);
            var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref monitorInfo))
            {
                return;
            }

            // The monitor rectangle is in device pixels, while WPF sizes are in device-independent
            // units, so both corners are converted. At 150% scaling a 2560 by 1392 pixel work area
            // becomes about 1706.7 by 928 units. Without a composition target the identity matrix
            // leaves the values unchanged.
            var dpiTransform = HwndSource.FromHwnd(handle)?.CompositionTarget?.TransformFromDevice
                ?? System.Windows.Media.Matrix.Identity;
            var workTopLeft = dpiTransform.Transform(new Point(monitorInfo.Work.Left, monitorInfo.Work.Top));
            var workBottomRight = dpiTransform.Transform(new Point(monitorInfo.Work.Right, monitorInfo.Work.Bottom));
            var workArea = new Rect(workTopLeft, workBottomRight);

            MaxWidth = workArea.Width;
            MaxHeight = workArea.Height;
            Width = Math.Min(Width, workArea.Width);
            Height = Math.Min(Height, workArea.Height);

            // A NaN position means none has been set yet, so the window is centered. For a 1706.7
            // wide area and a 1200 wide window, Left becomes (1706.7 - 1200) / 2, about 253.3.
            var restoredLeft = double.IsNaN(Left) ? workArea.Left + (workArea.Width - Width) / 2 : Left;
            var restoredTop = double.IsNaN(Top) ? workArea.Top + (workArea.Height - Height) / 2 : Top;
            // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws
            // when its minimum exceeds its maximum.
            Left = Math.Clamp(restoredLeft, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
            Top = Math.Clamp(restoredTop, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
        }
        catch
        {
            // An intermediate DPI notification is not a startup failure.
        }
    }

    private static int ColorRef(byte red, byte green, byte blue)
    {
        return red | (green << 8) | (blue << 16);
    }

    /// <summary>
    /// Steps run in a fixed order: catalogs, install profiles, the startup toggles, then the
    /// startup summary that follows them. Update checks, the consent prompt, the heartbeat and the
    /// watchdog start only after the status reads ready.
    /// </summary>
    private async Task InitializeAfterWindowShownAsync()
    {
        App.LogBootstrap("MainWindow: inicialización posterior a la ventana iniciada.");
        StatusText.Text = "Preparando PostFor...";
        await RunPostShowStartupStepAsync("Cargar catálogos", LoadCatalog);
        await RunPostShowStartupStepAsync("Cargar perfiles de instalación", LoadInstallProfiles);
        await RunPostShowStartupStepAsync("Sincronizar inicio con Windows", SyncStartupToggles);
        await RunPostShowStartupStepAsync("Actualizar inicio con Windows", UpdateStartupControlSummary);
        await RunPostShowStartupStepAsync("Registrar inicio", () => WriteLog("PostFor iniciado."));
        StatusText.Text = "PostFor listo.";
        App.LogBootstrap("MainWindow: inicialización posterior completada.");
        UpdateUpdateUi(_updateService.State);
        _updateService.StartPeriodicChecks();
        _ = CheckForUpdatesOnStartupAsync();
        EnsureCurrentTelemetryConsent();
        _ = _anonymousTelemetryService.SendHeartbeatAsync();
        StartUiResponsivenessWatchdog();
    }

    /// <summary>
    /// Clearing the flag first means the prompt appears at most once per run, even if this method
    /// is called again.
    /// </summary>
    private void EnsureCurrentTelemetryConsent()
    {
        if (!_telemetryConsentNeedsRenewal)
        {
            return;
        }

        _telemetryConsentNeedsRenewal = false;
        var answer = PostForDialog.Show(
            "¿Quieres que este equipo aparezca de forma anónima en las estadísticas de PostFor? Esto nos permite saber qué versiones y configuraciones necesitan atención.\n\n" +
            "PostFor también puede adjuntar diagnósticos técnicos anonimizados para detectar cierres y bloqueos.\n\n" +
            "Incluye el tipo y mensaje del error, nombre de la aplicación afectada cuando Windows lo informa, una traza técnica abreviada sin rutas personales, versión actual y anterior de PostFor, sección activa, operación, tiempo de uso y memoria aproximada.\n\n" +
            "No incluye archivos, contraseñas, nombre del equipo, usuario de Windows, correo, rutas locales ni números de serie. ¿Quieres autorizar este envío opcional?",
            "Diagnósticos anónimos opcionales",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // As in the constructor, the flag marks this IsChecked change as programmatic.
        _syncingAnonymousStatistics = true;
        AnonymousStatisticsCheck.IsChecked = answer == MessageBoxResult.Yes;
        _syncingAnonymousStatistics = false;
        if (answer == MessageBoxResult.Yes)
        {
            _anonymousTelemetryService.Enable();
            // With no usable PC profile only a heartbeat is sent; otherwise the hardware profile
            // and the app inventory are sent.
            if (!HasUsablePcProfile())
            {
                _ = _anonymousTelemetryService.SendHeartbeatAsync();
            }
            else
            {
                _ = _anonymousTelemetryService.SendHardwareAsync(_currentProfile, BuildAnonymousApplicationInventory());
            }
            WriteLog("[Privacidad] El usuario autorizó los diagnósticos técnicos anonimizados.");
        }
        else
        {
            // Declining clears the consent fields but records the current decision version, so the
            // next start does not ask again. Already queued technical errors are deleted.
            var preferences = _localPreferencesService.Preferences;
            preferences.AnonymousStatisticsEnabled = false;
            preferences.AnonymousConsentVersion = "";
            preferences.AnonymousConsentDecisionVersion = Services.AnonymousTelemetryService.ConsentVersion;
            preferences.AnonymousConsentGrantedUtc = null;
            _localPreferencesService.SavePreferences(preferences);
            Services.TechnicalErrorQueue.DeleteAll();
            WriteLog("[Privacidad] El usuario no autorizó los diagnósticos técnicos anonimizados.");
        }
        UpdateAnonymousStatisticsUi();
    }

    /// <summary>
    /// Every two seconds a background loop posts a callback at Send priority, the highest
    /// dispatcher priority. If the UI thread has not run it within twelve seconds, one hang is
    /// queued, sent and logged. The loop then waits until that same callback finally runs, so one
    /// freeze is reported only once. A non-null token source means the watchdog is already running.
    /// </summary>
    private void StartUiResponsivenessWatchdog()
    {
        if (_uiWatchdogCts is not null)
        {
            return;
        }

        _uiWatchdogCts = new CancellationTokenSource();
        var cancellationToken = _uiWatchdogCts.Token;
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    var responded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _ = Dispatcher.BeginInvoke(() => responded.TrySetResult(true), DispatcherPriority.Send);
                    var timeout = Task.Delay(TimeSpan.FromSeconds(12), cancellationToken);
                    if (await Task.WhenAny(responded.Task, timeout) == timeout && !cancellationToken.IsCancellationRequested)
                    {
                        Services.TechnicalErrorQueue.EnqueueHang(TimeSpan.FromSeconds(12));
                        _ = _anonymousTelemetryService.SendPendingErrorsAsync(cancellationToken);
                        WriteLog("[Diagnóstico] La interfaz permaneció bloqueada durante al menos 12 segundos.");
                        await Task.WhenAny(responded.Task, Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken));
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    WriteLog("[Diagnóstico] El monitor de respuesta no pudo completar una comprobación: " + exception.Message);
                }
            }
        }, cancellationToken);
    }

    private async Task ScheduleInitialHealthRefreshAsync()
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1500));
        // After the 1.5 second delay the refresh is skipped if the window has been unloaded or
        // exit has been allowed in the meantime.
        if (!IsLoaded || _allowApplicationExit)
        {
            return;
        }

        await RefreshHealthAsync(showErrors: false);
    }

    private async Task RunPostShowStartupStepAsync(string step, Action action)
    {
        App.LogBootstrap($"MainWindow: {step} iniciado.");
        // Keep each step at lower priority so input while this sequence runs is not
        // starved: WPF will process pending input between steps.
        await Dispatcher.InvokeAsync(() => SafeStartup(step, action), DispatcherPriority.Background);
        App.LogBootstrap($"MainWindow: {step} completado.");
        // Yielding at Background priority after each step gives queued input and rendering a turn
        // before the next step starts.
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs one startup action and turns any exception into a queued technical error plus a log
    /// line, so the caller always carries on. The log line is written straight to the file, and if
    /// that write fails too it is ignored.
    /// </summary>
    private void SafeStartup(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Services.TechnicalErrorQueue.EnqueueException(ex, "startup_step", step, "error");
            try
            {
                Directory.CreateDirectory(_logDir);
                File.AppendAllText(_logFile, $"[{System.DateTime.Now:HH:mm:ss}] [Startup] {step}: {ex}{Environment.NewLine}", Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Shows the message in the status bar and logs it. Any exception from the UI or the log is
    /// swallowed so this notification cannot raise a second error.
    /// </summary>
    public void NotifyRecoveredUiError(string message)
    {
        try
        {
            StatusText.Text = message;
            WriteLog("[UI recuperada] " + message);
        }
        catch
        {
        }
    }

    private async void ScanAll_Click(object sender, RoutedEventArgs e)
    {
        await ScanAllAsync();
    }

    /// <summary>
    /// Modules run one after another in a fixed order, each isolated by RunAnalysisModuleAsync, so
    /// a failure only adds an entry to errors. Views, the health score and the history are
    /// refreshed even when some modules failed, and the score receives the error list.
    /// </summary>
    private async Task ScanAllAsync()
    {
        await RunUiAction("Analizando el sistema...", async () =>
        {
            var errors = new List<string>();
            await RunAnalysisModuleAsync("hardware", ScanHardwareAsync, errors);
            await RunAnalysisModuleAsync("catalogos y apps instaladas", () =>
            {
                LoadCatalog();
                return Task.CompletedTask;
            }, errors);
            await RunAnalysisModuleAsync("apps de inicio", LoadStartupAppsAsync, errors);
            await RunAnalysisModuleAsync("drivers", ScanDriversAsync, errors);
            await RunAnalysisModuleAsync("restauración", LoadRestoreStatusAsync, errors);
            RefreshModuleViews();
            UpdateHealthScore(errors);
            RefreshHistory();
            if (errors.Count > 0)
            {
                ControlOutput.Text = "Analisis completado con datos parciales." + Environment.NewLine + string.Join(Environment.NewLine, errors.Select(e => "- " + e));
            }

            WriteLog(errors.Count == 0
                ? "Analisis general completado."
                : "Analisis general completado con errores parciales: " + string.Join(" | ", errors));
        });
    }

    /// <summary>
    /// On failure the user-facing message names only the module, while the full exception goes to
    /// the log and the technical error queue. The send of pending errors is not awaited, so the
    /// scan goes on without waiting for the network.
    /// </summary>
    private async Task RunAnalysisModuleAsync(string moduleName, Func<Task> action, List<string> errors)
    {
        try
        {
            WriteLog("Iniciando módulo de análisis: " + moduleName + ".");
            await action();
            WriteLog("Modulo completado: " + moduleName + ".");
        }
        catch (Exception ex)
        {
            var message = "No se pudo completar el modulo " + moduleName + ".";
            errors.Add(message);
            WriteLog($"{message} {ex}");
            Services.TechnicalErrorQueue.EnqueueException(ex, "analysis_module", moduleName, "error");
            _ = _anonymousTelemetryService.SendPendingErrorsAsync();
        }
    }

    /// <summary>
    /// Event handlers must return void, so the hardware scan is awaited here inside RunUiAction
    /// with its own status text.
    /// </summary>
    private async void ScanHardware_Click(object sender, RoutedEventArgs e)
    {
        await RunUiAction("Escaneando hardware...", ScanHardwareAsync);
    }
}
