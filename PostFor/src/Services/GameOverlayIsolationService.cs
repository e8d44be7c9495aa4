using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace PostFor.Services;

/// <summary>
/// Finds the overlay programs that draw over games (the same names the crash evidence lists as
/// active overlays) and closes them temporarily for a test session, keeping a record of what was
/// closed so it can be opened again.
/// </summary>
public sealed class GameOverlayIsolationService
{
    // Same process-name terms as $overlayPattern in GameCrashIntelligenceService's evidence script.
    internal static readonly string[] OverlayProcessTerms =
    {
        "FPSRunner", "Razer.InGameOverlay", "RazerCortex", "Overwolf", "RTSS", "MSIAfterburner", "NVIDIA Share",
        "nvsphelper", "GameBar", "DiscordSystemHelper", "Discord", "Nahimic", "SonicStudio", "Medal"
    };

    private readonly string _monitoringDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor", "monitoring");

    public IReadOnlyList<GameOverlayProcessInfo> InspectRunningOverlays()
    {
        var overlays = new List<GameOverlayProcessInfo>();
        int currentSession;
        using (var current = Process.GetCurrentProcess()) currentSession = current.SessionId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Services and other sessions' processes (session 0 holds the Nahimic and NVIDIA
                // helper services) are never touched.
                if (process.SessionId != currentSession || process.SessionId == 0) continue;
                if (!IsOverlayProcess(process.ProcessName)) continue;
                overlays.Add(new GameOverlayProcessInfo
                {
                    ProcessName = process.ProcessName,
                    ProcessId = process.Id,
                    DisplayName = GameCrashIntelligenceService.FriendlyOverlayName(process.ProcessName),
                    ExecutablePath = TryGetPath(process)
                });
            }
            catch
            {
                // A process that exits or denies access during the scan is skipped.
            }
            finally
            {
                process.Dispose();
            }
        }
        return overlays;
    }

    /// <summary>
    /// Asks each overlay to close, waits briefly and ends it only if it is still running. The
    /// closed ones are saved to monitoring\overlay-isolation.json.
    /// </summary>
    public async Task<GameOverlayIsolationResult> StopForTestAsync()
    {
        var result = new GameOverlayIsolationResult();
        var record = new List<GameOverlayProcessInfo>();
        foreach (var overlay in InspectRunningOverlays())
        {
            try
            {
                using var process = Process.GetProcessById(overlay.ProcessId);
                if (!process.ProcessName.Equals(overlay.ProcessName, StringComparison.OrdinalIgnoreCase)) continue;
                process.CloseMainWindow();
                await Task.Delay(1500);
                process.Refresh();
                if (!process.HasExited)
                {
                    process.Kill();
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4));
                }
                record.Add(overlay);
                AddOnce(result.Stopped, overlay.DisplayName);
            }
            catch (ArgumentException)
            {
                // The process had already ended: nothing left to close.
            }
            catch
            {
                AddOnce(result.Remaining, overlay.DisplayName);
            }
        }
        // A name closed in one process but still running in another stays in Remaining only.
        result.Stopped.RemoveAll(name => result.Remaining.Contains(name, StringComparer.CurrentCultureIgnoreCase));

        if (record.Count > 0)
        {
            try
            {
                Directory.CreateDirectory(_monitoringDirectory);
                var stoppedAt = DateTimeOffset.Now;
                var json = JsonSerializer.Serialize(record.Select(item => new { item.ProcessName, item.DisplayName, item.ExecutablePath, StoppedAt = stoppedAt }));
                await File.WriteAllTextAsync(Path.Combine(_monitoringDirectory, "overlay-isolation.json"), json);
            }
            catch
            {
                // The overlays are closed either way; the record only helps to reopen them.
            }
        }
        return result;
    }

    /// <summary>
    /// An overlay name, never a game or an anti-cheat process.
    /// </summary>
    internal static bool IsOverlayProcess(string processName)
        => !string.IsNullOrWhiteSpace(processName) &&
           OverlayProcessTerms.Any(term => processName.Contains(term, StringComparison.OrdinalIgnoreCase)) &&
           !GameStabilityDiagnosticService.IsLikelyGameProcess(processName) &&
           !GameCrashIntelligenceService.IsAntiCheatModule(processName);

    private static void AddOnce(List<string> names, string name)
    {
        if (!names.Contains(name, StringComparer.CurrentCultureIgnoreCase)) names.Add(name);
    }

    private static string TryGetPath(Process process)
    {
        try
        {
            return process.MainModule?.FileName ?? "";
        }
        catch
        {
            return "";
        }
    }
}

public sealed class GameOverlayProcessInfo
{
    public string ProcessName { get; set; } = "";
    public int ProcessId { get; set; }
    public string DisplayName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
}

public sealed class GameOverlayIsolationResult
{
    public List<string> Stopped { get; } = [];
    public List<string> Remaining { get; } = [];
}
