using System.Diagnostics;

namespace PostFor.Services;

/// <summary>
/// Game-safe mode is on while a game runs: PostFor keeps analysing but defers installs and
/// system changes. ProtectionName names the game, "" when inactive.
/// </summary>
public sealed record GameSafeModeState(bool IsActive, string ProtectionName)
{
    public static GameSafeModeState Inactive { get; } = new(false, "");
}

/// <summary>
/// Thrown by an operation that refuses to change the system while a game runs.
/// </summary>
public sealed class GameSafeModeOperationBlockedException : InvalidOperationException
{
    public GameSafeModeOperationBlockedException(GameSafeModeState state, string operation)
        : base($"{operation} se aplazó mientras se ejecuta {state.ProtectionName}.")
    {
        State = state;
    }

    public GameSafeModeState State { get; }
}

public sealed class GameSafeModeService
{
    public static GameSafeModeService Shared { get; } = new();

    private GameSafeModeService()
    {
    }

    /// <summary>
    /// Checks the running processes now, by name only: game processes are never opened, so
    /// anti-cheat drivers see no handle requests from PostFor.
    /// </summary>
    public GameSafeModeState Refresh()
    {
        var processes = Process.GetProcesses();
        try
        {
            return Evaluate(processes.Select(process => process.ProcessName));
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// The first game found wins. Crash reporters are left out: they outlive a closed game, and
    /// the game is no longer there to protect.
    /// </summary>
    internal static GameSafeModeState Evaluate(IEnumerable<string> processNames)
    {
        foreach (var name in processNames)
        {
            if (string.IsNullOrWhiteSpace(name) ||
                GameStabilityDiagnosticService.IsCrashReporter(name, "") ||
                !GameStabilityDiagnosticService.IsLikelyGameProcess(name))
            {
                continue;
            }
            return new GameSafeModeState(true, FriendlyName(name));
        }
        return GameSafeModeState.Inactive;
    }

    /// <summary>
    /// VALORANT-Win64-Shipping becomes VALORANT, the same rule as the crash reports use.
    /// </summary>
    private static string FriendlyName(string processName)
        => processName.Replace("-Win64-Shipping", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_Win64_Shipping", "", StringComparison.OrdinalIgnoreCase);
}
