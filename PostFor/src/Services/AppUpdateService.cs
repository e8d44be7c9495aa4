/*
 * Checks for, downloads and installs PostFor updates. The constructor settles the starting phase:
 * Disabled, Ready, or Downloaded when an earlier download is waiting for a restart.
 * CheckForUpdatesAsync and the periodic timer lead to Available or Current, and
 * DownloadUpdateAsync moves an available update to Downloaded. ApplyNow or PrepareApplyOnExit then
 * hands the release to Velopack's updater. Phase, the found update, the downloaded asset and the
 * running check and download tasks are shared between threads under one lock, and concurrent
 * callers join the task already running instead of starting another.
 */
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using PostFor.Models;
using Velopack;
using Velopack.Locators;

namespace PostFor.Services;

/// <summary>
/// PostFor's own updates through Velopack. Settings come from update-settings.json beside the
/// executable (feed location and channel); a missing or invalid file, or a run that is not a
/// Velopack install, leaves the service Disabled. Every change replaces State and raises
/// StateChanged, possibly from a background thread.
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>
    /// PostFor looks for this executable beside the settings file. It is internal so tests can
    /// refer to the same name.
    /// </summary>
    internal const string UpdateDisplayExecutable = "PostFor.UpdateDisplay.exe";

    /// <summary>
    /// The lock guards _state, the task and token fields and the apply flags. Events are always
    /// raised after it is released.
    /// </summary>
    private readonly object _lock = new();
    private readonly Action<string>? _log;
    private readonly IVelopackLocator? _locator;
    private readonly UpdateManager? _manager;
    private readonly string _hostDirectory;
    /// <summary>
    /// These defaults hold whenever the settings file is missing or unreadable; the constructor
    /// overwrites them only from valid settings.
    /// </summary>
    private readonly bool _checkOnStartup = true;
    private readonly TimeSpan _checkInterval = TimeSpan.FromHours(6);
    private AppUpdateState _state;
    /// <summary>
    /// Holds the last update a check found. It is null before any check, after a check finds
    /// nothing, and when a download is started again after one.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Holds the release ready to install, taken either from a download left pending by an earlier
    /// run or from a finished download.
    /// </summary>
    private VelopackAsset? _downloadedAsset;
    private Task<AppUpdateState>? _checkTask;
    private Task<AppUpdateState>? _downloadTask;
    private CancellationTokenSource? _downloadCts;
    private Timer? _timer;
    /// <summary>
    /// _applyOnExit is only ever set to true. _applyStarted stops PrepareApplyOnExit from starting
    /// a second install after ApplyNow.
    /// </summary>
    private bool _applyOnExit;
    private bool _applyStarted;
    private bool _disposed;
    /// <summary>
    /// Holds the version the last automatic check found. PeriodicCheckAsync compares against it so
    /// AutomaticUpdateAvailable fires once per version.
    /// </summary>
    private string _lastAutomaticVersion = "";

    public AppUpdateService(string settingsPath, Action<string>? log = null)
        : this(settingsPath, log, null)
    {
    }

    /// <summary>
    /// The locator lets a test make a plain folder count as an installed PostFor.
    /// </summary>
    internal AppUpdateService(string settingsPath, Action<string>? log, IVelopackLocator? locator)
    {
        _log = log;
        _locator = locator;
        // Takes the settings file's folder as the host folder. GetDirectoryName returns null for a
        // root path, and then the app base directory is used.
        _hostDirectory = Path.GetDirectoryName(Path.GetFullPath(settingsPath)) ?? AppContext.BaseDirectory;
        var installedVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        _state = new AppUpdateState { Phase = AppUpdatePhase.Disabled, InstalledVersion = installedVersion };

        var settings = ReadSettings(settingsPath);
        if (settings is null)
        {
            _state = _state with { Message = "Las actualizaciones no están configuradas en esta copia de PostFor." };
            return;
        }
        // The interval and startup flag are taken even when updates are disabled, but without a
        // manager they are never used.
        _checkOnStartup = settings.CheckOnStartup;
        _checkInterval = settings.CheckInterval;
        _state = _state with { Channel = settings.Channel ?? "" };
        if (!settings.Enabled)
        {
            _state = _state with { Message = "Las actualizaciones automáticas están desactivadas." };
            return;
        }

        try
        {
            var options = new UpdateOptions { ExplicitChannel = settings.Channel };
            _manager = new UpdateManager(settings.UpdateUrl, options, locator);
            // IsInstalled is false when this run is not a Velopack install. In that case the
            // manager is dropped and the service stays Disabled.
            if (!_manager.IsInstalled)
            {
                _state = _state with { Message = "Las actualizaciones automáticas están disponibles en la versión instalada." };
                _manager = null;
                return;
            }

            _state = _state with
            {
                InstalledVersion = _manager.CurrentVersion?.ToString() ?? installedVersion,
                Channel = settings.Channel ?? "predeterminado"
            };
            // A download left by an earlier run starts the service at Downloaded, so ApplyNow can
            // install it without a new check. _applyOnExit stays false, so an exit install still
            // needs DownloadUpdateAsync to ask for one.
            var pending = _manager.UpdatePendingRestart;
            _state = pending is null
                ? _state with { Phase = AppUpdatePhase.Ready, Message = "Puedes buscar actualizaciones cuando quieras." }
                : _state with
                {
                    Phase = AppUpdatePhase.Downloaded,
                    AvailableVersion = pending.Version.ToString(),
                    ReleaseNotes = Notes(pending),
                    Progress = 100,
                    Message = "Hay una actualización descargada lista para instalar."
                };
            _downloadedAsset = pending;
        }
        catch (Exception ex)
        {
            // Any failure while building the manager leaves the service Disabled rather than
            // failing construction.
            _manager = null;
            _state = _state with { Phase = AppUpdatePhase.Disabled, Message = "Las actualizaciones no están disponibles en esta copia de PostFor." };
            Log("No se pudo preparar el actualizador: " + ex.Message);
        }
    }

    public AppUpdateState State
    {
        // Every change replaces the whole state through with-expressions, so a value a caller
        // already holds never changes after it is returned.
        get { lock (_lock) return _state; }
    }

    public event EventHandler<AppUpdateState>? StateChanged;

    /// <summary>
    /// Raised by the periodic check only, once per newly seen version.
    /// </summary>
    public event EventHandler<AppUpdateState>? AutomaticUpdateAvailable;

    /// <summary>
    /// automatic is the silent startup check: it honours checkOnStartup and only logs failures. A
    /// call made while a check runs gets that same check.
    /// </summary>
    public Task<AppUpdateState> CheckForUpdatesAsync(bool automatic)
    {
        // The silent startup check is skipped entirely when checkOnStartup is false, and the
        // current state is returned unchanged.
        if (automatic && !_checkOnStartup) return Task.FromResult(State);
        return StartCheck(automatic);
    }

    /// <summary>
    /// applyOnExit and background both mean "install when PostFor closes"; background only changes
    /// the wording while downloading.
    /// </summary>
    public async Task<AppUpdateState> DownloadUpdateAsync(bool applyOnExit = false, bool background = false)
    {
        Task<AppUpdateState>? running;
        lock (_lock)
        {
            if (_manager is null || _disposed) return _state;
            if (_state.Phase == AppUpdatePhase.Downloaded)
            {
                // A finished download can only be switched to install-on-exit here; a call without
                // either flag never clears an earlier request.
                if (applyOnExit || background) _applyOnExit = true;
                return _state;
            }
            // A download already running is joined, and that caller's own flags are ignored.
            running = _downloadTask is { IsCompleted: false } ? _downloadTask : null;
        }
        if (running is not null) return await running;

        // With no update known, a user-visible check runs first. If it finds nothing or fails, the
        // resulting Current or Error state is returned.
        if (_update is null)
        {
            await StartCheck(automatic: false);
            if (_update is null) return State;
        }

        lock (_lock)
        {
            // The conditions are tested again because another caller may have started a download,
            // or finished one, during the await above.
            if (_downloadTask is { IsCompleted: false })
            {
                running = _downloadTask;
            }
            else if (_state.Phase is AppUpdatePhase.Downloaded or AppUpdatePhase.Applying)
            {
                running = null;
            }
            else
            {
                // Started outside the lock, so StateChanged is never raised while it is held.
                var update = _update!;
                var cts = _downloadCts = new CancellationTokenSource();
                // The download runs on the thread pool and receives its own token source, so
                // CancelDownload and the finally block in RunDownloadAsync always act on this
                // download's source.
                running = _downloadTask = Task.Run(() => RunDownloadAsync(update, applyOnExit || background, background, cts));
            }
        }
        return running is null ? State : await running;
    }

    /// <summary>
    /// Starts the update window and Velopack's updater, which waits for PostFor to exit, installs
    /// and starts the new version. The caller shuts the app down afterwards.
    /// </summary>
    public bool ApplyNow()
    {
        VelopackAsset? asset;
        lock (_lock)
        {
            if (_manager is null || _disposed || _state.Phase != AppUpdatePhase.Downloaded) return false;
            // Prefers the asset recorded at download time and falls back to the check's target
            // release.
            asset = _downloadedAsset ?? _update?.TargetFullRelease;
        }
        return asset is not null && StartApply(asset, "Instalando la actualización. PostFor se cerrará y se abrirá de nuevo.");
    }

    /// <summary>
    /// Called on every real exit: installs a download the user left for later. Does nothing when
    /// there is none or ApplyNow already started.
    /// </summary>
    public void PrepareApplyOnExit()
    {
        try
        {
            VelopackAsset? asset;
            lock (_lock)
            {
                // The install on exit runs only when it was requested, a download is ready and no
                // install has started yet.
                if (_manager is null || _disposed || !_applyOnExit || _applyStarted || _state.Phase != AppUpdatePhase.Downloaded) return;
                asset = _downloadedAsset ?? _update?.TargetFullRelease;
            }
            if (asset is not null) StartApply(asset, "Instalando la actualización al cerrar. La app se abrirá de nuevo automáticamente.");
        }
        catch (Exception ex)
        {
            Log("No se pudo preparar la actualización al cerrar: " + ex.Message);
        }
    }

    public void CancelDownload()
    {
        lock (_lock)
        {
            // Cancelling a source that was already disposed is ignored; cancellation otherwise
            // ends in RunDownloadAsync's OperationCanceledException branch.
            try { _downloadCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The first periodic check runs one interval after this call; the startup check runs on its
    /// own right after it.
    /// </summary>
    public void StartPeriodicChecks()
    {
        lock (_lock)
        {
            if (_manager is null || _disposed || _timer is not null) return;
            // Both the due time and the period are _checkInterval. The task is discarded because
            // PeriodicCheckAsync catches its own errors.
            _timer = new Timer(_ => _ = PeriodicCheckAsync(), null, _checkInterval, _checkInterval);
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            // Dispose stops the timer and cancels a running download but does not wait for running
            // tasks to finish.
            _timer?.Dispose();
            _timer = null;
            try { _downloadCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Where the updater is started from. Tests replace it to look at the start without running it.
    /// </summary>
    internal Func<ProcessStartInfo, bool> StartUpdateDisplay { get; set; } = info => Process.Start(info) is not null;

    private Task<AppUpdateState> StartCheck(bool automatic)
    {
        lock (_lock)
        {
            if (_manager is null || _disposed) return Task.FromResult(_state);
            // Concurrent callers share one check, which keeps the automatic flag of the caller
            // that started it.
            if (_checkTask is { IsCompleted: false }) return _checkTask;
            // No check runs while a download is running or an update is ready, because publishing
            // Checking would overwrite those phases.
            if (_downloadTask is { IsCompleted: false } || _state.Phase is AppUpdatePhase.Downloading or AppUpdatePhase.Downloaded or AppUpdatePhase.Applying) return Task.FromResult(_state);
            var manager = _manager;
            _checkTask = Task.Run(() => RunCheckAsync(manager, automatic));
            return _checkTask;
        }
    }

    private async Task<AppUpdateState> RunCheckAsync(UpdateManager manager, bool automatic)
    {
        // The state before Checking is kept so that a failed silent check can restore it.
        var previous = State;
        Publish(previous with { Phase = AppUpdatePhase.Checking, Message = "Buscando actualizaciones...", Progress = 0 });
        try
        {
            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                // Clearing _update makes the next DownloadUpdateAsync run a fresh check.
                _update = null;
                return Publish(State with
                {
                    Phase = AppUpdatePhase.Current,
                    AvailableVersion = "",
                    ReleaseNotes = "",
                    Message = "PostFor está actualizado."
                });
            }

            _update = update;
            var version = update.TargetFullRelease.Version.ToString();
            // Only automatic checks record the version, so a check the user started never
            // suppresses the periodic notification.
            if (automatic) _lastAutomaticVersion = version;
            return Publish(State with
            {
                Phase = AppUpdatePhase.Available,
                AvailableVersion = version,
                ReleaseNotes = Notes(update.TargetFullRelease),
                Message = $"PostFor {version} está disponible."
            });
        }
        catch (Exception ex)
        {
            Log("No se pudo buscar actualizaciones: " + ex.Message);
            // A failed silent check goes back to where it was; only a check the user asked for
            // reports the error.
            return automatic
                ? Publish(previous with { Phase = previous.Phase == AppUpdatePhase.Checking ? AppUpdatePhase.Ready : previous.Phase })
                : Publish(State with { Phase = AppUpdatePhase.Error, Message = "No se pudo comprobar si hay actualizaciones. Revisa tu conexión e inténtalo más tarde." });
        }
    }

    private async Task<AppUpdateState> RunDownloadAsync(UpdateInfo update, bool applyOnExit, bool background, CancellationTokenSource cts)
    {
        // _manager is never null here, because DownloadUpdateAsync only starts this after checking
        // it under the lock.
        var manager = _manager!;
        var lastProgress = 0;
        Publish(State with
        {
            Phase = AppUpdatePhase.Downloading,
            Progress = 0,
            Message = background ? "Descargando en segundo plano..." : "Descargando la actualización..."
        });
        try
        {
            await manager.DownloadUpdatesAsync(update, progress =>
            {
                // Progress events are throttled to whole percents that moved forward.
                if (progress <= lastProgress || progress >= 100) return;
                // For example, reports of 10, 10, 12 and 100 publish 10 and 12 only. The 100 comes
                // from the Downloaded state below.
                lastProgress = progress;
                Publish(State with { Progress = progress });
            }, cts.Token);
            lock (_lock)
            {
                // The asset is stored before Downloaded is published, so a caller that sees
                // Downloaded always finds an asset for ApplyNow.
                _downloadedAsset = update.TargetFullRelease;
                if (applyOnExit) _applyOnExit = true;
            }
            return Publish(State with
            {
                Phase = AppUpdatePhase.Downloaded,
                Progress = 100,
                Message = applyOnExit
                    ? "Actualización descargada. Se instalará al cerrar PostFor y la app se abrirá de nuevo automáticamente."
                    : "Actualización descargada. Reinicia PostFor para instalarla."
            });
        }
        catch (OperationCanceledException)
        {
            // Cancelled is published briefly so listeners see it, then the phase moves on to
            // Available.
            Publish(State with { Phase = AppUpdatePhase.Cancelled, Progress = 0, Message = "Descarga cancelada." });
            // The found update is kept, so both windows can offer the download again.
            return Publish(State with { Phase = AppUpdatePhase.Available, Message = "Descarga cancelada. Puedes descargarla de nuevo cuando quieras." });
        }
        catch (Exception ex)
        {
            Log("No se pudo descargar la actualización: " + ex.Message);
            return Publish(State with { Phase = AppUpdatePhase.Error, Progress = 0, Message = "No se pudo descargar la actualización. Inténtalo más tarde." });
        }
        finally
        {
            lock (_lock)
            {
                // The field is cleared only if it still points to this download's source; the
                // source is disposed outside the lock.
                if (ReferenceEquals(_downloadCts, cts)) _downloadCts = null;
            }
            cts.Dispose();
        }
    }

    private async Task PeriodicCheckAsync()
    {
        try
        {
            var phase = State.Phase;
            // The periodic check is skipped while busy, and also once an update is downloaded,
            // since nothing newer would be acted on.
            if (phase is AppUpdatePhase.Checking or AppUpdatePhase.Downloading or AppUpdatePhase.Downloaded or AppUpdatePhase.Applying) return;
            // The previous version is read before the check, because RunCheckAsync overwrites it.
            // For example, finding 2.1.0 after "" raises the event, finding 2.1.0 again does not,
            // and finding 2.2.0 raises it.
            var previousVersion = _lastAutomaticVersion;
            var state = await StartCheck(automatic: true);
            if (state.Phase == AppUpdatePhase.Available && !string.Equals(state.AvailableVersion, previousVersion, StringComparison.OrdinalIgnoreCase))
            {
                AutomaticUpdateAvailable?.Invoke(this, state);
            }
        }
        catch (Exception ex)
        {
            Log("La comprobación periódica falló: " + ex.Message);
        }
    }

    /// <summary>
    /// The update window is copied out of the install folder first, because Velopack replaces that
    /// folder while the window is still open. Without the window, Velopack shows its own progress.
    /// </summary>
    private bool StartApply(VelopackAsset asset, string message)
    {
        try
        {
            // Applying is published first, so StartCheck and the periodic check stop acting on
            // this state.
            Publish(State with { Phase = AppUpdatePhase.Applying, Message = message });
            var displayStarted = false;
            try
            {
                var start = BuildUpdateDisplayStart(asset.Version.ToString());
                // The update window is optional: any failure to start it is only logged, and
                // Velopack's own progress is used instead.
                displayStarted = start is not null && StartUpdateDisplay(start);
            }
            catch (Exception ex)
            {
                Log("No se pudo abrir la ventana de actualización: " + ex.Message);
            }
            // With silent set, Velopack shows no progress of its own because the update window is
            // showing it. The updater waits for this process to exit, so the app still has to shut
            // down.
            _manager!.WaitExitThenApplyUpdates(asset, silent: displayStarted, restart: true);
            // Setting _applyStarted stops a later PrepareApplyOnExit from starting the updater a
            // second time.
            lock (_lock) _applyStarted = true;
            return true;
        }
        catch (Exception ex)
        {
            Log("No se pudo iniciar la instalación de la actualización: " + ex.Message);
            Publish(State with { Phase = AppUpdatePhase.Error, Message = "No se pudo iniciar la instalación. Inténtalo de nuevo más tarde." });
            return false;
        }
    }

    private ProcessStartInfo? BuildUpdateDisplayStart(string targetVersion)
    {
        var source = Path.Combine(_hostDirectory, UpdateDisplayExecutable);
        if (!File.Exists(source))
        {
            Log("No se encontró " + UpdateDisplayExecutable + "; se usará el progreso de Velopack.");
            return null;
        }
        // Each launch gets a new, uniquely named temporary folder. Nothing here deletes it.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PostFor.UpdateDisplay-" + Guid.NewGuid().ToString("N"))).FullName;
        var copy = Path.Combine(folder, UpdateDisplayExecutable);
        File.Copy(source, copy, overwrite: true);
        // A matching .config file is copied only when it exists beside the executable.
        if (File.Exists(source + ".config")) File.Copy(source + ".config", copy + ".config", overwrite: true);

        var start = new ProcessStartInfo(copy) { UseShellExecute = false, WorkingDirectory = folder };
        // The arguments are positional: this process id, the target version, then the install
        // root.
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(targetVersion);
        start.ArgumentList.Add(ResolveInstallRoot());
        return start;
    }

    private string ResolveInstallRoot()
    {
        try
        {
            // A test locator takes precedence over the current Velopack locator.
            var root = (_locator ?? VelopackLocator.Current).RootAppDir;
            if (!string.IsNullOrWhiteSpace(root)) return root;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
        }
        // Without a locator root, the folder one level above the app's base directory is used. The
        // trailing separator is trimmed so GetParent returns that folder and not the base
        // directory itself.
        return Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName
            ?? AppContext.BaseDirectory;
    }

    private AppUpdateState Publish(AppUpdateState state)
    {
        // The state is stored under the lock and the event is raised outside it, so handlers can
        // read State. A handler's exception is logged and never stops the update flow.
        lock (_lock) _state = state;
        try
        {
            StateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            Log("Un suscriptor del estado de actualización falló: " + ex.Message);
        }
        return state;
    }

    private void Log(string message) => _log?.Invoke("[Actualizaciones] " + message);

    private static string Notes(VelopackAsset asset)
        => string.IsNullOrWhiteSpace(asset.NotesMarkdown) ? "Sin notas de versión" : asset.NotesMarkdown.Trim();

    private UpdateSettings? ReadSettings(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                Log("No existe " + path + "; las actualizaciones quedan desactivadas.");
                return null;
            }
            // Comments and trailing commas are accepted in the settings file.
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException("Se esperaba un objeto JSON.");
            var url = Read(root, "updateUrl")?.GetString();
            // A missing or blank updateUrl throws here, and the catch below turns that into
            // disabled updates.
            if (string.IsNullOrWhiteSpace(url)) throw new JsonException("Falta updateUrl.");
            var channel = Read(root, "channel")?.GetString();
            // Only a JSON literal false disables updates. A missing key or the string "false"
            // leaves them enabled, and checkOnStartup reads the same way.
            var enabled = Read(root, "enabled") is not { } enabledValue || enabledValue.ValueKind != JsonValueKind.False;
            var checkOnStartup = Read(root, "checkOnStartup") is not { } startupValue || startupValue.ValueKind != JsonValueKind.False;
            // Non-number values give the default of 6 hours. The clamp keeps the interval between
            // 1 hour and 168 hours, so 0.5 becomes 1 and 500 becomes 168.
            var hours = Read(root, "checkIntervalHours") is { ValueKind: JsonValueKind.Number } hoursValue ? hoursValue.GetDouble() : 6;
            // A blank channel becomes null, which leaves ExplicitChannel unset, and the displayed
            // channel then reads "predeterminado".
            return new UpdateSettings(url.Trim(), string.IsNullOrWhiteSpace(channel) ? null : channel.Trim(), enabled, checkOnStartup, TimeSpan.FromHours(Math.Clamp(hours, 1, 24 * 7)));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log("update-settings.json no es válido (" + ex.Message + "); las actualizaciones quedan desactivadas.");
            return null;
        }
    }

    private static JsonElement? Read(JsonElement root, string name)
    {
        foreach (var property in root.EnumerateObject())
        {
            // Names match without regard to case, and with duplicate keys the first one wins.
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        }
        return null;
    }

    /// <summary>
    /// Holds the settings already validated by ReadSettings: a trimmed URL, a null or trimmed
    /// channel, and an interval clamped to 1–168 hours.
    /// </summary>
    private sealed record UpdateSettings(string UpdateUrl, string? Channel, bool Enabled, bool CheckOnStartup, TimeSpan CheckInterval);
}
