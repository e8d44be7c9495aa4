using System.IO;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace PostFor.Services;

/// <summary>
/// The notification-area icon PostFor hides to. Created on the UI thread; its events are raised
/// there by the window's message loop. The constructor never fails for a missing or unreadable
/// icon file, because a window hidden to a tray icon that does not exist could not be reached.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private const int MaxTooltipLength = 127;
    private static readonly TimeSpan IncidentBalloonInterval = TimeSpan.FromMinutes(2);

    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Drawing.Icon _icon;
    private GameSafeModeState? _lastGameState;
    private DateTimeOffset _lastIncidentBalloon = DateTimeOffset.MinValue;
    private bool _disposed;

    public TrayIconService(string iconPath)
    {
        var localization = AppLocalizationService.Current;
        _icon = LoadIcon(iconPath);
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add(localization.Translate("Abrir PostFor"), null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(localization.Translate("Configuración"), null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(localization.Translate("Salir de PostFor"), null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _icon,
            Text = "PostFor",
            ContextMenuStrip = _menu
        };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _notifyIcon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _notifyIcon.Visible = true;
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Called on every health tick; the tooltip changes only when the state does.
    /// </summary>
    public void SetGameSafeMode(GameSafeModeState state)
    {
        if (_disposed || state == _lastGameState) return;
        _lastGameState = state;
        var localization = AppLocalizationService.Current;
        var text = state.IsActive
            ? string.Format(localization.Translate("PostFor – modo juego seguro: {0}"), state.ProtectionName)
            : localization.Translate("PostFor – monitoreo activo");
        _notifyIcon.Text = text.Length <= MaxTooltipLength ? text : text[..MaxTooltipLength];
    }

    /// <summary>
    /// One balloon every two minutes at most, so a burst of incidents does not flood the desktop.
    /// </summary>
    public void ShowIncident(string type, string processName)
    {
        if (_disposed) return;
        var now = DateTimeOffset.UtcNow;
        if (now - _lastIncidentBalloon < IncidentBalloonInterval) return;
        _lastIncidentBalloon = now;

        var localization = AppLocalizationService.Current;
        var icon = type.Contains("cerr", StringComparison.OrdinalIgnoreCase) ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info;
        _notifyIcon.ShowBalloonTip(
            10000,
            localization.Translate(type),
            string.Format(localization.Translate("Aplicación: {0}. Abre PostFor para ver la evidencia."), processName),
            icon);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hidden first, so no ghost icon stays in the notification area after exit.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }

    /// <summary>
    /// The shipped .ico, else the executable's own icon, else the generic application icon.
    /// </summary>
    private static Drawing.Icon LoadIcon(string iconPath)
    {
        try
        {
            if (File.Exists(iconPath)) return new Drawing.Icon(iconPath);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        try
        {
            if (Environment.ProcessPath is { } processPath && Drawing.Icon.ExtractAssociatedIcon(processPath) is { } associated)
                return associated;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        return (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }
}
