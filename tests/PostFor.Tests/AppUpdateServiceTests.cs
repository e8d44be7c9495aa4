/*
 * Tests AppUpdateService end to end without a network. Each test writes update-settings.json
 * pointing at a local feed folder, may publish a release into it, then drives check, download and
 * apply while watching State and StateChanged. The steps must come in that order: ApplyNow returns
 * false until a download has finished. A missing settings file, an unparsable one or one without
 * an update URL leaves the service Disabled, and it logs that once. Every folder lives under one
 * temp root that Dispose deletes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using PostFor.Models;
using PostFor.Services;
using Velopack.Locators;
using Xunit;

namespace PostFor.Tests;

/// <summary>
/// A temp folder plays the Velopack feed (releases.stable.json + a .nupkg), and
/// TestVelopackLocator makes a second temp folder count as PostFor 1.0.0 installed.
/// </summary>
public sealed class AppUpdateServiceTests : IDisposable
{
    /// <summary>
    /// A single root per test instance holds both the feed and the fake install, so one recursive
    /// delete cleans up everything.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "postfor-update-" + Guid.NewGuid().ToString("N"));
    private readonly string _feed;
    private readonly string _appDir;
    private readonly string _installRoot;
    private readonly string _settingsPath;

    public AppUpdateServiceTests()
    {
        _feed = Directory.CreateDirectory(Path.Combine(_root, "feed")).FullName;
        // The install root contains a "current" app folder and a "packages" folder. The settings
        // file sits in the app folder.
        _installRoot = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        _appDir = Directory.CreateDirectory(Path.Combine(_installRoot, "current")).FullName;
        Directory.CreateDirectory(Path.Combine(_installRoot, "packages"));
        _settingsPath = Path.Combine(_appDir, "update-settings.json");
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private TestVelopackLocator Locator()
    {
        // The "updater" is a script that exits at once, so applying starts a harmless process.
        var updateExe = Path.Combine(_installRoot, "Update.exe");
        File.WriteAllText(updateExe, "#!/bin/sh\nexit 0\n");
        // Off Windows the script needs the execute bit, or starting it fails.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(updateExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Presents the app as PostFor 1.0.0, with the packages, app and root folders from the
        // constructor and the script as its updater.
        return new TestVelopackLocator("PostFor", "1.0.0", Path.Combine(_installRoot, "packages"), _appDir, _installRoot, updateExe, null, null, null, Path.Combine(_appDir, "PostFor.exe"));
    }

    /// <summary>
    /// JsonSerializer.Serialize quotes and escapes the feed path, for example Windows backslashes,
    /// so the settings stay valid JSON. The "stable" channel matches the releases.stable.json file
    /// name.
    /// </summary>
    private void WriteSettings() => File.WriteAllText(_settingsPath, $$"""{ "UpdateUrl": {{System.Text.Json.JsonSerializer.Serialize(_feed)}}, "channel": "stable" }""");

    private void PublishRelease(string version, string notes)
    {
        // The name follows the full-package pattern id-version-full.nupkg that the assertions look
        // for under packages.
        var fileName = $"PostFor-{version}-full.nupkg";
        var path = Path.Combine(_feed, fileName);
        // The package is a zip holding a nuspec with the id and version, plus a 4096-byte payload
        // file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("PostFor.nuspec").Open()))
            {
                writer.Write($"""<?xml version="1.0"?><package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd"><metadata><id>PostFor</id><version>{version}</version><title>PostFor</title><authors>PostFor</authors><description>PostFor</description></metadata></package>""");
            }
            using (var writer = new StreamWriter(zip.CreateEntry("lib/app/PostFor.exe").Open())) writer.Write(new string('x', 4096));
        }
        // The bytes are read only after the zip is disposed, so the archive is complete and the
        // hashes and size describe the file as it sits in the feed.
        var bytes = File.ReadAllBytes(path);
        // The file is overwritten on every call, so the feed lists only the most recently
        // published release.
        File.WriteAllText(Path.Combine(_feed, "releases.stable.json"), $$"""
            {"Assets":[{"PackageId":"PostFor","Version":"{{version}}","Type":"Full","FileName":"{{fileName}}","SHA1":"{{Convert.ToHexString(SHA1.HashData(bytes))}}","SHA256":"{{Convert.ToHexString(SHA256.HashData(bytes))}}","Size":{{bytes.Length}},"NotesMarkdown":"{{notes}}"}]}
            """);
    }

    [Fact]
    public async Task FindsDownloadsAndReportsAnUpdateFromAFolderFeed()
    {
        WriteSettings();
        PublishRelease("1.5.0", "Mejoras de estabilidad");
        using var service = new AppUpdateService(_settingsPath, null, Locator());
        var phases = new List<AppUpdatePhase>();
        // StateChanged may be raised from other threads, so the list is locked.
        service.StateChanged += (_, state) => { lock (phases) phases.Add(state.Phase); };
        // A valid settings file gives Ready before any check, with the installed version taken
        // from the locator.
        Assert.Equal(AppUpdatePhase.Ready, service.State.Phase);
        Assert.Equal("1.0.0", service.State.InstalledVersion);

        var found = await service.CheckForUpdatesAsync(false);
        Assert.Equal(AppUpdatePhase.Available, found.Phase);
        Assert.Equal("1.5.0", found.AvailableVersion);
        Assert.Equal("Mejoras de estabilidad", found.ReleaseNotes);
        Assert.Equal("stable", found.Channel);

        var downloaded = await service.DownloadUpdateAsync(applyOnExit: true);

        Assert.Equal(AppUpdatePhase.Downloaded, downloaded.Phase);
        Assert.Equal(100, downloaded.Progress);
        Assert.True(File.Exists(Path.Combine(_installRoot, "packages", "PostFor-1.5.0-full.nupkg")));
        // Distinct collapses repeated reports of one phase, such as several progress updates, so
        // the check is on the order of the phases.
        Assert.Equal([AppUpdatePhase.Checking, AppUpdatePhase.Available, AppUpdatePhase.Downloading, AppUpdatePhase.Downloaded], phases.Distinct());
        // Calling download again after it has finished returns the very same state object and does
        // not download a second time.
        Assert.Same(downloaded, await service.DownloadUpdateAsync());
    }

    [Fact]
    public async Task ReportsCurrentWhenTheFeedHasNothingNewer()
    {
        WriteSettings();
        // The feed version equals the installed one, so the check must report Current.
        PublishRelease("1.0.0", "");
        using var service = new AppUpdateService(_settingsPath, null, Locator());

        var state = await service.CheckForUpdatesAsync(false);

        Assert.Equal(AppUpdatePhase.Current, state.Phase);
        Assert.Equal("PostFor está actualizado.", state.Message);
        Assert.True(state.CanCheck);
    }

    [Fact]
    public async Task AManualCheckAgainstABrokenFeedIsAnErrorButAnAutomaticOneIsNot()
    {
        WriteSettings();
        // A feed file that is not valid JSON.
        File.WriteAllText(Path.Combine(_feed, "releases.stable.json"), "{ roto");
        var logs = new List<string>();
        using var service = new AppUpdateService(_settingsPath, logs.Add, Locator());

        // The argument true makes the failure quiet and returns to Ready, while false reports
        // Error. Both failures are logged, which gives two entries.
        Assert.Equal(AppUpdatePhase.Ready, (await service.CheckForUpdatesAsync(true)).Phase);
        Assert.Equal(AppUpdatePhase.Error, (await service.CheckForUpdatesAsync(false)).Phase);
        Assert.Equal(2, logs.Count);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ no es json")]
    [InlineData("""{ "channel": "stable" }""")]
    public async Task AMissingOrInvalidSettingsFileDisablesUpdates(string? content)
    {
        // Null writes no file at all. The other cases are broken JSON and JSON with no update URL.
        if (content is not null) File.WriteAllText(_settingsPath, content);
        var logs = new List<string>();
        using var service = new AppUpdateService(_settingsPath, logs.Add, Locator());

        Assert.Equal(AppUpdatePhase.Disabled, service.State.Phase);
        Assert.False(service.State.CanCheck);
        Assert.Equal(AppUpdatePhase.Disabled, (await service.CheckForUpdatesAsync(false)).Phase);
        Assert.False(service.ApplyNow());
        // Only the disabling is logged. Neither the check nor ApplyNow adds another entry.
        Assert.Single(logs);
    }

    [Fact]
    public async Task ApplyNowStartsACopyOfTheUpdateWindowWithProcessVersionAndInstallRoot()
    {
        WriteSettings();
        PublishRelease("1.5.0", "Notas");
        // A fake update window whose text "ventana" identifies the copy that gets launched.
        File.WriteAllText(Path.Combine(_appDir, "PostFor.UpdateDisplay.exe"), "ventana");
        using var service = new AppUpdateService(_settingsPath, null, Locator());
        ProcessStartInfo? started = null;
        // Replaces the real process start, records the ProcessStartInfo and reports success.
        service.StartUpdateDisplay = info => { started = info; return true; };
        // Without a downloaded update, applying is refused.
        Assert.False(service.ApplyNow());
        await service.DownloadUpdateAsync();

        Assert.True(service.ApplyNow());

        Assert.Equal(AppUpdatePhase.Applying, service.State.Phase);
        Assert.NotNull(started);
        // The window receives the current process id, the target version and the install root, in
        // that order.
        Assert.Equal([Environment.ProcessId.ToString(), "1.5.0", _installRoot], started!.ArgumentList);
        // The program launched must be a copy outside the install root whose content matches the
        // shipped window.
        Assert.False(started.FileName.StartsWith(_installRoot, StringComparison.Ordinal));
        Assert.Equal("ventana", File.ReadAllText(started.FileName));
        // The test removes the copy's folder itself.
        Directory.Delete(Path.GetDirectoryName(started.FileName)!, true);
    }
}
