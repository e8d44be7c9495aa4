/*
 * Holds user settings: language, usage mode, folders, update channel, anonymous-statistics consent
 * and hashes, feedback identifiers, and per-application install choices.
 */
namespace PostFor.Models;

public sealed class UserPreferences
{
    public string Language { get; set; } = "es-CL";
    public string UsageMode { get; set; } = "Normal";
    /// <summary>
    /// Path and identifier strings default to empty rather than null, so readers must treat "" as
    /// unset.
    /// </summary>
    public string DownloadRoot { get; set; } = "";
    public string ReportsRoot { get; set; } = "";
    public string UpdateChannel { get; set; } = "stable";
    public bool AnonymousStatisticsEnabled { get; set; }
    public DateTimeOffset? AnonymousConsentGrantedUtc { get; set; }
    public string AnonymousInstallationId { get; set; } = "";
    public string AnonymousDeletionToken { get; set; } = "";
    public string AnonymousConsentVersion { get; set; } = "";
    public string AnonymousConsentDecisionVersion { get; set; } = "";
    public DateTimeOffset? LastAnonymousHeartbeatUtc { get; set; }
    public string LastAnonymousHardwareHash { get; set; } = "";
    public string LastAnonymousApplicationsHash { get; set; } = "";
    public DateTimeOffset? LastFeedbackSentUtc { get; set; }
    public string FeedbackInstallationId { get; set; } = "";
    public string LastStartedAppVersion { get; set; } = "";
    /// <summary>
    /// The collection expression starts this list empty, never null.
    /// </summary>
    public List<string> ApplicationsInstalledByPostFor { get; set; } = [];
    public string DefaultApplicationInstallRoot { get; set; } = "";
    /// <summary>
    /// Keys compare ordinally ignoring case, so "App" and "app" address the same entry.
    /// </summary>
    public Dictionary<string, AppInstallPreference> ApplicationInstallPreferences { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Install options for one application, stored as values of ApplicationInstallPreferences.
/// </summary>
public sealed class AppInstallPreference
{
    public bool CreateDesktopShortcut { get; set; }
    public bool OpenAfterInstall { get; set; }
    public bool UseAsDefaultRoot { get; set; }
    public string InstallLocation { get; set; } = "";
    public string InstallScope { get; set; } = "auto";
}
