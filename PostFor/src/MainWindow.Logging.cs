using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PostFor.Models;

namespace PostFor;

public partial class MainWindow : Window
{
    private Services.AppLogger? _logger;

    /// <summary>
    /// Path of winget.exe once it answered; an unresolved lookup is not cached, so installing App
    /// Installer while PostFor runs is picked up on the next try.
    /// </summary>
    private static string? _resolvedWingetExecutable;

    /// <summary>
    /// Appends "[HH:mm:ss] message" to the daily log. Safe from any thread; it never touches the
    /// UI and never throws.
    /// </summary>
    private void WriteLog(string message)
    {
        // Before the constructor has set the log path, the shared default file is the same one.
        var logger = _logFile is null
            ? Services.AppLogger.Default
            : _logger ??= new Services.AppLogger(_logFile);
        logger.Write(message);
    }

    /// <summary>
    /// Records a user-visible action in the history and in the log. Safe from any thread; the
    /// caller refreshes the history grid itself.
    /// </summary>
    private void WriteHistory(string module, string action, string result, string detail)
    {
        try
        {
            _historyService?.Add(module, action, result, detail);
        }
        catch (Exception ex)
        {
            WriteLog("[Historial] No se pudo guardar la entrada: " + ex.Message);
        }

        WriteLog($"[{module}] {action}: {result}. {detail}");
    }

    /// <summary>
    /// Keeps a user's report of a wrong official link in this PC's reports folder. A cancelled or
    /// unchanged suggestion records nothing.
    /// </summary>
    private void WriteReport(string kind, string name, string currentUrl, string suggestedUrl, string reference)
    {
        suggestedUrl = suggestedUrl?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(suggestedUrl) || string.Equals(suggestedUrl, currentUrl?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_downloadWorkspaceService.ReportsRoot);
            var path = Path.Combine(_downloadWorkspaceService.ReportsRoot, "link-reports.jsonl");
            var line = JsonSerializer.Serialize(new
            {
                utc = DateTimeOffset.UtcNow,
                kind,
                name,
                currentUrl = currentUrl ?? "",
                suggestedUrl,
                reference = reference ?? ""
            });
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
            WriteHistory("Reportes", "Reportar enlace de " + name, "Guardado", $"Actual: {currentUrl} · Sugerido: {suggestedUrl}");
            PostForDialog.Show(
                "Gracias. El reporte quedó guardado en este equipo para revisar el enlace oficial.",
                "Reporte guardado",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            WriteLog("[Reportes] No se pudo guardar el reporte de enlace: " + ex);
            PostForDialog.Show(
                "No se pudo guardar el reporte. Comprueba que la carpeta de reportes siga disponible.",
                "Reporte no guardado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static string PromptForSuggestedUrl(string currentUrl)
    {
        return PostForDialog.Prompt(
            "Escribe la dirección oficial correcta. PostFor guardará el reporte en este equipo.",
            "Reportar enlace incorrecto",
            currentUrl);
    }

    /// <summary>
    /// Runs a UI action with a status message and a wait cursor. Every failure is logged, queued
    /// and shown here, never rethrown, so callers can rely on the action ending normally.
    /// </summary>
    private async Task RunUiAction(string statusMessage, Func<Task> action)
    {
        StatusText.Text = statusMessage;
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await action();
            // A message the action wrote itself is kept.
            if (StatusText.Text == statusMessage)
            {
                StatusText.Text = "Listo";
            }
        }
        catch (Exception ex)
        {
            WriteLog($"[UI] No se pudo completar \"{statusMessage}\": {ex}");
            QueueTechnicalError(ex, "ui_action", statusMessage);
            StatusText.Text = "No se pudo completar la acción.";
            PostForDialog.Show(
                "No se pudo completar la acción. El diagnóstico quedó guardado y puedes seguir usando PostFor.\n\nDetalle: " + ex.Message,
                AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }

    /// <summary>
    /// Modal window with long read-only text that can be scrolled and copied.
    /// </summary>
    private void ShowTextWindow(string title, string text)
    {
        var window = new Window
        {
            Title = title,
            Width = 640,
            Height = 520,
            MinWidth = 420,
            MinHeight = 300,
            ShowInTaskbar = false,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.FromRgb(7, 17, 31))
        };
        if (IsVisible) window.Owner = this;

        var content = new TextBox
        {
            Text = text ?? "",
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = new SolidColorBrush(Color.FromRgb(13, 30, 51)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12),
            FontSize = 13
        };
        var close = new Button
        {
            Content = "Cerrar",
            MinWidth = 108,
            Height = 36,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsCancel = true,
            IsDefault = true
        };
        close.Click += (_, _) => window.Close();

        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(close, Dock.Bottom);
        layout.Children.Add(close);
        layout.Children.Add(content);
        window.Content = layout;
        Services.AppLocalizationService.Current.Attach(window);
        window.ShowDialog();
    }

    /// <summary>
    /// Binary units with one decimal at most: 512 → "512 B", 1_468_006 → "1,4 MB" (es-CL).
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);
        return value.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    private void QueueTechnicalError(Exception ex, string source, string operation, string severity = "error")
    {
        Services.TechnicalErrorQueue.EnqueueException(ex, source, operation, severity);
        // Not awaited: a report is sent only with consent, and never holds up the caller.
        _ = _anonymousTelemetryService.SendPendingErrorsAsync();
    }

    /// <summary>
    /// Queues a crash of another application found by the health analysis, once per crash.
    /// </summary>
    private void QueueDetectedApplicationIncident(GameCrashReport? report)
    {
        if (report?.CrashDetected != true)
        {
            return;
        }

        var key = report.CrashTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) + "|" + report.ProcessName;
        if (key == _lastQueuedApplicationIncidentKey)
        {
            return;
        }

        _lastQueuedApplicationIncidentKey = key;
        Services.TechnicalErrorQueue.EnqueueExternalIncident(report.CrashTime, "external_app_crash", report.ProcessName, report.Summary, "", "error");
        _ = _anonymousTelemetryService.SendPendingErrorsAsync();
    }

    private void WriteActivity(string message)
    {
        StatusText.Text = message;
        WriteLog(message);
    }

    /// <summary>
    /// Runs a PowerShell script hidden and returns its output. The exit code is not checked, so
    /// partial output can still be parsed; every caller passes requireSuccess false or leaves it out.
    /// </summary>
    private static Task<string> RunPowerShellAsync(string script, bool requireSuccess = false)
    {
        // The hardware inventory is a long script, hence the generous limit.
        return Services.ProcessService.RunPowerShellAsync(script, false, 120);
    }

    /// <summary>
    /// Runs a program hidden and returns its output; a time-out kills it and throws
    /// TimeoutException. Some callers block on the result, also on the UI thread, so the work runs
    /// on the thread pool and never needs the caller's thread to finish.
    /// </summary>
    private static Task<string> RunProcessAsync(string fileName, string arguments, int timeoutSeconds)
    {
        return Task.Run(() => Services.ProcessService.RunAsync(fileName, arguments, timeoutSeconds));
    }

    private static Task<(int ExitCode, string Output)> RunProcessWithExitCodeAsync(string fileName, string arguments, int timeoutSeconds)
    {
        return Services.ProcessService.RunWithExitCodeAsync(fileName, arguments, timeoutSeconds);
    }

    /// <summary>
    /// Full path of a working winget.exe, or "" when App Installer is missing. The App Installer
    /// alias is tried first, then the PATH, then the newest App Installer package folder.
    /// </summary>
    private static async Task<string> ResolveWingetExecutableAsync()
    {
        if (!string.IsNullOrWhiteSpace(_resolvedWingetExecutable))
        {
            return _resolvedWingetExecutable;
        }

        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe")
        };
        try
        {
            var (exitCode, output) = await Services.ProcessService.RunWithExitCodeAsync("where.exe", "winget", 10).ConfigureAwait(false);
            if (exitCode == 0)
            {
                candidates.AddRange(output
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(line => line.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (Exception)
        {
            // where.exe is missing or failed: the other candidates remain.
        }

        try
        {
            var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            candidates.AddRange(Directory.EnumerateDirectories(windowsApps, "Microsoft.DesktopAppInstaller_*")
                .OrderByDescending(folder => Version.TryParse(Path.GetFileName(folder).Split('_')[1], out var version) ? version : new Version())
                .Select(folder => Path.Combine(folder, "winget.exe")));
        }
        catch (Exception)
        {
            // The package folder is usually closed to normal users.
        }

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            try
            {
                var (exitCode, _) = await Services.ProcessService.RunWithExitCodeAsync(candidate, "--version", 15).ConfigureAwait(false);
                if (exitCode == 0)
                {
                    _resolvedWingetExecutable = candidate;
                    return candidate;
                }
            }
            catch (Exception)
            {
                // This copy does not start; try the next one.
            }
        }

        return "";
    }
}
