namespace PostFor.Models;

/// <summary>
/// Immutable snapshot of the update service; a new one replaces it on every change.
/// </summary>
public sealed record AppUpdateState
{
    public AppUpdatePhase Phase { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string AvailableVersion { get; init; } = "";
    public string Channel { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public string Message { get; init; } = "";
    public double Progress { get; init; }

    public bool CanCheck => Phase is not (AppUpdatePhase.Disabled or AppUpdatePhase.Checking or AppUpdatePhase.Downloading or AppUpdatePhase.Applying);

    public bool CanCancel => Phase == AppUpdatePhase.Downloading;
}
