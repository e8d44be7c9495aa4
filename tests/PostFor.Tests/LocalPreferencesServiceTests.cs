/*
 * Checks how LocalPreferencesService loads and saves preferences.json in a temporary folder:
 * normalization on load, defaults for a malformed file, and a failed rewrite. The last test shows
 * DownloadWorkspaceService resolving its root only when Root is read.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class LocalPreferencesServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-prefs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void SavedPreferencesAreReadBackNormalized()
    {
        var service = new LocalPreferencesService(_folder);
        var preferences = service.Preferences;
        preferences.Language = "en-US";
        preferences.ApplicationInstallPreferences["Firefox"] = new AppInstallPreference { InstallScope = "User" };
        service.SavePreferences(preferences);

        var reloaded = new LocalPreferencesService(_folder).Preferences;

        Assert.Equal("en-US", reloaded.Language);
        // The install-preference key comes back lowercased and the User scope reads back as auto.
        // ReportsRoot is derived from DownloadRoot.
        Assert.Equal("auto", reloaded.ApplicationInstallPreferences["firefox"].InstallScope);
        Assert.Equal(Path.Combine(reloaded.DownloadRoot, "Reports"), reloaded.ReportsRoot);
    }

    [Fact]
    public void MalformedFileFallsBackToDefaults()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "preferences.json"), "{ not json");

        var preferences = new LocalPreferencesService(_folder).Preferences;

        Assert.Equal("es-CL", preferences.Language);
        Assert.False(string.IsNullOrWhiteSpace(preferences.DownloadRoot));
    }

    [Fact]
    public void LoadedPreferencesSurviveAFailedRewrite()
    {
        // A folder named preferences.json.tmp blocks writing the temporary file, so any rewrite
        // during load fails. The loaded and normalized values must still be returned.
        Directory.CreateDirectory(Path.Combine(_folder, "preferences.json.tmp"));
        File.WriteAllText(Path.Combine(_folder, "preferences.json"), """{ "Language": "en-US", "ApplicationInstallPreferences": { "firefox": { "InstallScope": "User" } } }""");

        var preferences = new LocalPreferencesService(_folder).Preferences;

        Assert.Equal("en-US", preferences.Language);
        Assert.Equal("auto", preferences.ApplicationInstallPreferences["firefox"].InstallScope);
    }

    [Fact]
    public void DownloadWorkspaceStartsOnAnUnusableSavedRoot()
    {
        Directory.CreateDirectory(_folder);
        // The saved root contains a NUL character, which is invalid in a path.
        File.WriteAllText(Path.Combine(_folder, "preferences.json"), """{ "DownloadRoot": "bad\u0000root" }""");

        var workspace = new DownloadWorkspaceService(new LocalPreferencesService(_folder));

        // Building the workspace does not throw. The ArgumentException appears only when Root is
        // read.
        Assert.Throws<ArgumentException>(() => workspace.Root);
    }
}
