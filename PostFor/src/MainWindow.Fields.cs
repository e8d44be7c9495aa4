using System.Threading;
using System.Windows;
using PostFor.Models;
using Services = PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Name of the per-user data folder, of the HKCU Run value and the title of PostFor's dialogs.
    /// Services/StartupManager.cs keeps its own copy with the same value.
    /// </summary>
    private const string AppName = "PostFor";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// PostFor's store of Run entries it disabled: value name = the original value name, data =
    /// the original command, so the entry can be restored later.
    /// </summary>
    private const string DisabledStartupKeyPath = @"Software\PostFor\DisabledStartup";

    private static bool ManualInstallationsEnabled => true;

    private readonly string _appData;
    private readonly string _logDir;
    private readonly string _logFile;
    private readonly string _catalogsDir;
    private readonly string _applicationsPath;
    private readonly string _componentsPath;
    private readonly string _driverSourcesPath;
    private readonly string _updateSettingsPath;

    private readonly Services.FeedbackService _feedbackService;
    private readonly Services.AnonymousTelemetryService _anonymousTelemetryService;
    private readonly Services.FeatureGateService _featureGateService;
    private readonly Services.DownloadWorkspaceService _downloadWorkspaceService;
    private readonly Services.SecureDownloadService _secureDownloadService;
    private readonly Services.DownloadQueueService _downloadQueueService;
    private readonly Services.ChangeTimelineService _changeTimelineService;
    private readonly Services.SystemEvidenceService _systemEvidenceService;
    private readonly Services.EvidenceConfidenceService _evidenceConfidenceService;
    private readonly Services.SafeChangeTransactionService _safeChangeTransactionService;
    private readonly Services.EmergencyRecoveryService _emergencyRecoveryService;
    private readonly Services.AppUpdateService _updateService;

    // Created inside a SafeStartup step, so they stay null when that step fails.
    private Services.UserProfileService? _userProfileService;
    private Services.HistoryService? _historyService;

    private Services.TrayIconService? _trayIconService;
    private UpdateAvailableWindow? _updateWindow;
    private CancellationTokenSource? _uiWatchdogCts;
    private CancellationTokenSource? _catalogRefreshDebounceCts;

    private HealthReport? _currentHealthReport;
    private HealthRuntimeSnapshot? _lastRuntimeSnapshot;
    private int _lastNotifiedIncidentCount;
    private DateTime? _startupLastScanAt;

    /// <summary>
    /// Key (crash time and process) of the last application crash queued for the technical
    /// report, so each refresh of the same crash is queued once.
    /// </summary>
    private string _lastQueuedApplicationIncidentKey = "";

    private bool _allowApplicationExit;
    private bool _automaticConfigurationRunning;
    private bool _catalogStateRefreshRunning;
    private bool _healthRefreshRunning;
    private bool _isRunningInBackground;
    private bool _postShowInitializationStarted;
    private bool _runtimeRefreshRunning;
    private bool _syncingAnonymousStatistics;
    private bool _syncingStartup;
    private bool _telemetryConsentNeedsRenewal;
}
