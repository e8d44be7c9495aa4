namespace PostFor;

/// <summary>
/// One detected installation. ExecutablePath from the registry is the DisplayIcon path, and
/// CheckedPaths may be the caller's live list of probed paths.
/// </summary>
public sealed record InstalledAppInfo(
    string Name,
    string Version,
    string Publisher,
    string InstallLocation = "",
    string ExecutablePath = "",
    string LaunchArguments = "",
    string DetectionSource = "",
    IReadOnlyList<string>? CheckedPaths = null,
    string UninstallCommand = "");

/// <summary>
/// A launch target found for a catalog app: the executable, its arguments, where it was found and
/// its folder.
/// </summary>
public sealed record AppLaunchInfo(
    string ExecutablePath,
    string LaunchArguments,
    string DetectionSource,
    string InstallLocation);
