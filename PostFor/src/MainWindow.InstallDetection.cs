/*
 * Works out whether catalog apps and components are installed, and where. It draws on the
 * Uninstall inventory, fixed per-id executable and folder paths, Start menu entries, the dotnet
 * install folders and the EdgeUpdate client keys. After an install, a rescan retries detection a
 * few times, can confirm a component through winget, then updates the item, re-applies component
 * rules and logs the outcome. ResolveInstalledApp tries its sources in a fixed order and passes
 * one checkedPaths list through each helper, so the result carries every path that was probed. The
 * rest builds an anonymous inventory of installed applications and keeps the list of catalog ids
 * installed by this program in local preferences.
 */
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using PostFor.Services;

namespace PostFor;

public partial class MainWindow : Window
{
    private static InstalledAppInfo? FindWebView2Runtime()
    {
        // The per-user key is read before the machine keys. Keys that do not exist are skipped,
        // and the first client whose name contains "WebView" is returned. Each key is opened only
        // when its turn comes, so an early return leaves none of them open.
        foreach (var rootKey in new Func<RegistryKey?>[]
        {
            () => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients"),
            () => Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients"),
            () => Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\EdgeUpdate\Clients")
        }.Select(open => open()).Where(key => key != null))
        {
            // The Where filter has already dropped null keys, so the null-forgiving operator
            // holds. Disposing parent closes the root key when its iteration ends or when the
            // method returns from inside the loop.
            using var parent = rootKey!;
            foreach (var child in parent.GetSubKeyNames())
            {
                using var key = parent.OpenSubKey(child);
                // A subkey that cannot be opened, or that has no "name" value, gives an empty
                // string, which never contains "WebView", so that client is skipped.
                var name = key?.GetValue("name")?.ToString() ?? "";
                if (name.Contains("WebView", StringComparison.OrdinalIgnoreCase))
                {
                    // The "pv" value becomes the version, or an empty string if it is missing. The
                    // publisher is fixed and no install path is set.
                    return new InstalledAppInfo(name, key?.GetValue("pv")?.ToString() ?? "", "Microsoft");
                }
            }
        }

        // Reached when none of the three roots exists or no client name matches.
        return null;
    }

    /// <summary>
    /// The component Id picks the folder to scan under each dotnet root. "sdk" wins over everything
    /// else, then "aspnet" over "desktop", and any other Id means the base runtime. For example, an
    /// Id of "dotnet-desktop" leads to shared\Microsoft.WindowsDesktop.App.
    /// </summary>
    private static InstalledAppInfo? FindDotNetRuntime(AppCatalogItem component)
    {
        try
        {
            var sdk = component.Id.Contains("sdk", StringComparison.OrdinalIgnoreCase);
            var desktop = component.Id.Contains("desktop", StringComparison.OrdinalIgnoreCase);
            var aspNet = component.Id.Contains("aspnet", StringComparison.OrdinalIgnoreCase);
            // Special folders that resolve to an empty path are dropped. Distinct keeps a single
            // root when both folders give the same path.
            var roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet")
            }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase);

            // Roots are tried in order, Program Files before the x86 folder. The first root with
            // any parseable version folder wins, even if the other root holds a higher version.
            foreach (var root in roots)
            {
                var target = sdk
                    ? Path.Combine(root, "sdk")
                    : Path.Combine(root, "shared", aspNet ? "Microsoft.AspNetCore.App" : desktop ? "Microsoft.WindowsDesktop.App" : "Microsoft.NETCore.App");
                if (!Directory.Exists(target))
                {
                    continue;
                }

                // Folders whose names don't parse are ignored, and the highest parsed version is
                // kept. The folder name is what gets returned, so a suffix stays visible. With
                // folders "8.0.1" and "9.0.0-rc.1", the result is "9.0.0-rc.1".
                var version = Directory.EnumerateDirectories(target)
                    .Select(path => new { Path = path, Name = Path.GetFileName(path), Version = TryParseRuntimeVersion(Path.GetFileName(path)) })
                    .Where(item => item.Version != null)
                    .OrderByDescending(item => item.Version)
                    .FirstOrDefault();
                if (version != null)
                {
                    return new InstalledAppInfo(component.Name, version.Name, "Microsoft", version.Path, "", "", "Instalación oficial de .NET");
                }
            }

            return null;
        }
        catch
        {
            // Any exception while reading the folders, such as access denied, reports the
            // component as not found instead of failing the scan.
            return null;
        }
    }

    /// <summary>
    /// Everything from the first hyphen on is discarded before parsing: "9.0.100-rc.1" becomes
    /// 9.0.100. A lone number such as "8" fails Version.TryParse, which needs at least two parts,
    /// so it yields null.
    /// </summary>
    private static Version? TryParseRuntimeVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var clean = value.Split('-', 2, StringSplitOptions.TrimEntries)[0];
        return Version.TryParse(clean, out var version) ? version : null;
    }

    /// <summary>
    /// Supplies the stored preferences, including the list of catalog ids installed by this
    /// program, and persists changes to them.
    /// </summary>
    private readonly LocalPreferencesService _localPreferencesService;

    /// <summary>
    /// Makes up to four detection attempts, 700 ms apart, with no wait after the last, so at most
    /// 2.1 s is spent waiting on top of the scans. Each attempt runs on the thread pool and first
    /// clears the cached Uninstall inventory, so newly written entries are picked up.
    /// </summary>
    private async Task RescanCatalogItemAsync(AppCatalogItem item, bool verifyWithWinget)
    {
        // Items found in _components go through component detection; anything else goes through
        // app detection.
        var isComponent = _components.Contains(item);
        InstalledAppInfo? refreshed = null;
        for (var attempt = 0; attempt < 4 && refreshed == null; attempt++)
        {
            refreshed = await Task.Run(() =>
            {
                InvalidateUninstallInventoryCache();
                return isComponent ? FindInstalledComponent(item) : ResolveInstalledApp(item);
            });

            // The condition on attempt skips the pointless delay after the fourth try.
            if (refreshed == null && attempt < 3)
            {
                await Task.Delay(700);
            }
        }

        // The winget check runs only for components, only when the caller asks for it, and only
        // when the id consists of word characters, dots, hyphens and plus signs. Because the id is
        // put straight into the command line, this keeps it a single token with no spaces or
        // quotes.
        if (refreshed == null && isComponent && verifyWithWinget && !string.IsNullOrWhiteSpace(item.WingetId) &&
            Regex.IsMatch(item.WingetId, @"^[\w.\-+]+$"))
        {
            var wingetExe = await ResolveWingetExecutableAsync();
            if (!string.IsNullOrWhiteSpace(wingetExe))
            {
                // The item counts as installed only when the exit code is 0 and the output
                // contains the id, compared case-insensitively. Any other result leaves refreshed
                // null.
                var (exitCode, output) = await RunProcessWithExitCodeAsync(
                    wingetExe,
                    $"list --id {item.WingetId} --exact --source winget --accept-source-agreements --disable-interactivity",
                    45);
                if (exitCode == 0 && output.Contains(item.WingetId, StringComparison.OrdinalIgnoreCase))
                {
                    // The version field holds a marker text rather than a number, and no path or
                    // executable is known.
                    refreshed = new InstalledAppInfo(item.Name, "Detectado por Winget", "", "", "", "", "Winget oficial");
                }
            }
        }

        // Also called with null when nothing was confirmed, so the item reflects the failed rescan
        // as well as a successful one.
        item.ApplyInstalledInfo(refreshed);
        if (isComponent)
        {
            // For a component, the selected profile is applied to this single item first and the
            // compatibility policy second, both after its installed info has changed.
            _componentProfileService.ApplyProfile([item], GetSelectedComponentProfile());
            _componentCompatibilityPolicy.Apply([item]);
        }
        // The selection is cleared whatever the outcome.
        item.Selected = false;
        WriteLog(refreshed == null
            ? $"[Apps] Rescan post-instalacion: {item.Name} no confirmado."
            : $"[Apps] Rescan post-instalacion: {item.Name} detectado. Estado={item.Status}, Version={item.InstalledVersion}, Ejecutable={item.ExecutablePath}");
    }

    /// <summary>
    /// The Uninstall entry is looked up first because its name, version and publisher enrich
    /// whichever later source wins. The sources are then tried in order: known executable paths, an
    /// executable under the registry's paths, a known install folder, a Start menu entry, and
    /// finally the bare registry entry. Each step runs only if the earlier ones found nothing.
    /// </summary>
    private static InstalledAppInfo? ResolveInstalledApp(AppCatalogItem app)
    {
        var checkedPaths = new List<string>();
        var registry = FindUninstallEntry(app);

        var known = ResolveKnownExecutable(app, checkedPaths);
        if (known != null)
        {
            // The file version of the executable beats the registry version, and a missing install
            // location falls back to the executable's folder.
            var fileVersion = TryGetFileVersion(known.ExecutablePath);
            return new InstalledAppInfo(
                registry?.Name ?? app.Name,
                !string.IsNullOrWhiteSpace(fileVersion) ? fileVersion : registry?.Version ?? "",
                registry?.Publisher ?? "",
                !string.IsNullOrWhiteSpace(known.InstallLocation) ? known.InstallLocation : Path.GetDirectoryName(known.ExecutablePath) ?? "",
                known.ExecutablePath,
                known.LaunchArguments,
                known.DetectionSource,
                checkedPaths);
        }

        var registryExe = TryResolveRegistryExecutable(registry, app, checkedPaths);
        if (registryExe != null)
        {
            var fileVersion = TryGetFileVersion(registryExe.ExecutablePath);
            // registryExe is non-null only when registry is non-null, because the helper returns
            // null for a null entry. The `with` copy keeps the entry's name, publisher and install
            // location.
            return registry! with
            {
                Version = string.IsNullOrWhiteSpace(fileVersion) ? registry.Version : fileVersion,
                ExecutablePath = registryExe.ExecutablePath,
                LaunchArguments = registryExe.LaunchArguments,
                DetectionSource = registryExe.DetectionSource,
                CheckedPaths = checkedPaths
            };
        }

        var folder = ResolveKnownInstallFolder(app, checkedPaths);
        if (folder != null)
        {
            // A folder alone proves installation but gives no executable. The version falls back
            // to a marker text when the registry has none.
            return new InstalledAppInfo(
                registry?.Name ?? app.Name,
                registry?.Version ?? "Version no confirmada",
                registry?.Publisher ?? "",
                folder,
                "",
                "",
                "Instalacion detectada por carpeta",
                checkedPaths);
        }

        var startMenu = FindStartMenuEntry(app, checkedPaths);
        if (startMenu != null)
        {
            // Values from the Start menu entry win, and the registry only fills fields that are
            // blank.
            return startMenu with
            {
                Version = string.IsNullOrWhiteSpace(startMenu.Version) ? registry?.Version ?? "" : startMenu.Version,
                Publisher = string.IsNullOrWhiteSpace(startMenu.Publisher) ? registry?.Publisher ?? "" : startMenu.Publisher,
                InstallLocation = string.IsNullOrWhiteSpace(startMenu.InstallLocation) ? registry?.InstallLocation ?? "" : startMenu.InstallLocation,
                CheckedPaths = checkedPaths
            };
        }

        // The last resort returns the Uninstall entry alone, with a default detection label. The
        // method returns null only when every source failed.
        return registry != null
            ? registry with
            {
                DetectionSource = string.IsNullOrWhiteSpace(registry.DetectionSource) ? "Registro Uninstall" : registry.DetectionSource,
                CheckedPaths = checkedPaths
            }
            : null;
    }

    /// <summary>
    /// Builds an ordered list of candidate executables for the app id and returns the first one
    /// that exists and passes IsAllowedLaunchExecutable. Each candidate probed is added to
    /// checkedPaths. Ids without an entry produce no candidates and return null.
    /// </summary>
    private static AppLaunchInfo? ResolveKnownExecutable(AppCatalogItem app, List<string> checkedPaths)
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var appId = app.Id.ToLowerInvariant();
        var candidates = new List<AppLaunchInfo>();

        // For the "discord" id, Update.exe with a start argument comes first. It is followed by
        // Discord.exe from up to three app-* folders, newest write time first. Update.exe is
        // accepted only because its arguments name Discord.exe.
        if (appId == "discord")
        {
            var updateExe = Path.Combine(localApp, "Discord", "Update.exe");
            candidates.Add(new AppLaunchInfo(updateExe, "--processStart Discord.exe", "Ruta conocida Discord Update", Path.GetDirectoryName(updateExe) ?? ""));
            var discordRoot = Path.Combine(localApp, "Discord");
            if (Directory.Exists(discordRoot))
            {
                try
                {
                    // ToArray runs inside the try, so enumeration errors are caught here instead
                    // of surfacing later in the probe loop.
                    foreach (var exe in Directory.EnumerateDirectories(discordRoot, "app-*", SearchOption.TopDirectoryOnly)
                                 .Select(directory => Path.Combine(directory, "Discord.exe"))
                                 .Where(File.Exists)
                                 .OrderByDescending(File.GetLastWriteTimeUtc)
                                 .Take(3)
                                 .ToArray())
                    {
                        candidates.Add(new AppLaunchInfo(exe, "", "Ruta conocida Discord app-*", Path.GetDirectoryName(exe) ?? ""));
                    }
                }
                catch
                {
                    // Best-effort scan for Discord's versioned app folders.
                }
            }
        }
        else
        {
            // Within each array, the order is the order in which paths are probed. For "steam",
            // for example, the x86 folder comes before Program Files.
            var possible = appId switch
            {
                "steam" => new[] { Path.Combine(programFilesX86, "Steam", "steam.exe"), Path.Combine(programFiles, "Steam", "steam.exe") },
                "chrome" => new[] { Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe"), Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"), Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe") },
                "brave" => new[] { Path.Combine(localApp, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"), Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"), Path.Combine(programFilesX86, "BraveSoftware", "Brave-Browser", "Application", "brave.exe") },
                "firefox" => new[] { Path.Combine(localApp, "Mozilla Firefox", "firefox.exe"), Path.Combine(programFiles, "Mozilla Firefox", "firefox.exe"), Path.Combine(programFilesX86, "Mozilla Firefox", "firefox.exe") },
                "spotify" => new[] { Path.Combine(roaming, "Spotify", "Spotify.exe"), Path.Combine(localApp, "Microsoft", "WindowsApps", "Spotify.exe"), Path.Combine(localApp, "Packages", "SpotifyAB.SpotifyMusic_zpdnekdrzrea0", "Spotify.exe") },
                "7zip" => new[] { Path.Combine(programFiles, "7-Zip", "7zFM.exe"), Path.Combine(programFilesX86, "7-Zip", "7zFM.exe") },
                "vlc" => new[] { Path.Combine(programFiles, "VideoLAN", "VLC", "vlc.exe"), Path.Combine(programFilesX86, "VideoLAN", "VLC", "vlc.exe") },
                "obs" => new[] { Path.Combine(programFiles, "obs-studio", "bin", "64bit", "obs64.exe"), Path.Combine(programFiles, "obs-studio", "bin", "32bit", "obs32.exe"), Path.Combine(programFilesX86, "obs-studio", "bin", "64bit", "obs64.exe") },
                "powertoys" => new[] { Path.Combine(localApp, "PowerToys", "PowerToys.exe"), Path.Combine(programFiles, "PowerToys", "PowerToys.exe") },
                "logitech-ghub" => new[] { Path.Combine(programFiles, "LGHUB", "lghub.exe"), Path.Combine(programFiles, "Logitech Gaming Software", "LCore.exe"), Path.Combine(programFilesX86, "Logitech Gaming Software", "LCore.exe") },
                "razer-synapse" => new[] { Path.Combine(programFilesX86, "Razer", "Synapse3", "WPFUI", "Framework", "Razer Synapse 3.exe"), Path.Combine(programFiles, "Razer", "Synapse", "Razer Synapse.exe") },
                "nvidia-app" => new[] { Path.Combine(programFiles, "NVIDIA Corporation", "NVIDIA app", "CEF", "NVIDIA app.exe"), Path.Combine(programFiles, "NVIDIA Corporation", "NVIDIA GeForce Experience", "NVIDIA GeForce Experience.exe"), Path.Combine(programFiles, "WindowsApps", "NVIDIACorp.NVIDIAControlPanel_8.1.968.0_x64__56jybvy8sckqj", "nvcplui.exe") },
                "amd-software" => new[] { Path.Combine(programFiles, "AMD", "CNext", "CNext", "RadeonSoftware.exe"), Path.Combine(programFiles, "AMD", "CNext", "CNext", "AMDSoftware.exe") },
                "intel-dsa" => new[] { Path.Combine(programFilesX86, "Intel", "Driver and Support Assistant", "DSATray.exe"), Path.Combine(programFiles, "Intel", "Driver and Support Assistant", "DSATray.exe") },
                "riot" => new[] { Path.Combine(@"C:\Riot Games", "Riot Client", "RiotClientServices.exe"), Path.Combine(programFiles, "Riot Games", "Riot Client", "RiotClientServices.exe") },
                "epic" => new[] { Path.Combine(programFilesX86, "Epic Games", "Launcher", "Portal", "Binaries", "Win32", "EpicGamesLauncher.exe"), Path.Combine(programFiles, "Epic Games", "Launcher", "Portal", "Binaries", "Win64", "EpicGamesLauncher.exe") },
                "battle-net" => new[] { Path.Combine(programFilesX86, "Battle.net", "Battle.net Launcher.exe"), Path.Combine(programFiles, "Battle.net", "Battle.net Launcher.exe") },
                _ => Array.Empty<string>()
            };
            // All fixed paths share one detection label, and each uses its own folder as the
            // install location.
            candidates.AddRange(possible.Select(path => new AppLaunchInfo(path, "", "Ruta conocida", Path.GetDirectoryName(path) ?? "")));

            // Both registry candidates are inserted at index 0, so the SteamPath one, inserted
            // last, ends up first. The resulting order is SteamPath\steam.exe, then the SteamExe
            // value, then the fixed paths.
            if (appId == "steam")
            {
                // Prefer Steam's own registry locations, but only accept steam.exe itself.
                var registryExe = ReadRegistryText(Registry.CurrentUser, @"Software\Valve\Steam", "SteamExe").Trim().Trim('"');
                var registryPath = ReadRegistryText(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath").Trim().Trim('"');
                // If the first check throws ArgumentException, the SteamPath candidate is skipped
                // as well, and only the fixed paths remain.
                try
                {
                    if (!string.IsNullOrWhiteSpace(registryExe) &&
                        Path.GetFileName(registryExe).Equals("steam.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        candidates.Insert(0, new AppLaunchInfo(registryExe, "", "Registro oficial de Steam", Path.GetDirectoryName(registryExe) ?? ""));
                    }

                    // SteamPath is treated as a folder, and steam.exe is appended to it without
                    // checking that the file name is valid.
                    if (!string.IsNullOrWhiteSpace(registryPath))
                    {
                        candidates.Insert(0, new AppLaunchInfo(Path.Combine(registryPath, "steam.exe"), "", "Registro oficial de Steam", registryPath));
                    }
                }
                catch (ArgumentException)
                {
                    // Ignore malformed registry strings.
                }
            }
        }

        foreach (var candidate in candidates)
        {
            // The path is recorded before the existence check, so checkedPaths lists every failure
            // plus the path that matched.
            checkedPaths.Add(candidate.ExecutablePath);
            if (File.Exists(candidate.ExecutablePath) && IsAllowedLaunchExecutable(candidate.ExecutablePath, app.Id, candidate.LaunchArguments))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Candidates are the entry's own executable path, then each known name in the install
    /// location, then each name in up to 40 first-level subfolders. Duplicates are removed
    /// case-insensitively, keeping their first position. Folder candidates need the install
    /// location to exist. An unknown id has no names, so only the entry's own path is tried.
    /// </summary>
    private static AppLaunchInfo? TryResolveRegistryExecutable(InstalledAppInfo? registry, AppCatalogItem app, List<string> checkedPaths)
    {
        if (registry == null)
        {
            return null;
        }

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(registry.ExecutablePath))
        {
            candidates.Add(registry.ExecutablePath);
        }

        if (!string.IsNullOrWhiteSpace(registry.InstallLocation) && Directory.Exists(registry.InstallLocation))
        {
            var names = KnownExecutableNames(app.Id);
            foreach (var name in names)
            {
                candidates.Add(Path.Combine(registry.InstallLocation, name));
            }

            try
            {
                // Take(40) caps how many subfolders are probed. If enumeration throws, no
                // subfolder candidates are added at all.
                var subDirs = Directory.EnumerateDirectories(registry.InstallLocation, "*", SearchOption.TopDirectoryOnly).Take(40).ToArray();
                foreach (var subDir in subDirs)
                {
                    foreach (var name in names)
                    {
                        candidates.Add(Path.Combine(subDir, name));
                    }
                }
            }
            catch
            {
                // Ignore inaccessible folders.
            }
        }

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            checkedPaths.Add(candidate);
            // The arguments are empty here, so an update.exe candidate is always rejected on this
            // path.
            if (File.Exists(candidate) && IsAllowedLaunchExecutable(candidate, app.Id, ""))
            {
                // GetDirectoryName returns null only for a root path, in which case the install
                // location is used instead.
                return new AppLaunchInfo(candidate, "", "Registro / carpeta de instalacion", Path.GetDirectoryName(candidate) ?? registry.InstallLocation);
            }
        }

        return null;
    }

    /// <summary>
    /// Only six ids have known folders. The first one that exists is returned, and every probed
    /// path is recorded. No executable or version is derived from it.
    /// </summary>
    private static string? ResolveKnownInstallFolder(AppCatalogItem app, List<string> checkedPaths)
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var paths = app.Id.ToLowerInvariant() switch
        {
            "obs" => new[] { Path.Combine(programFiles, "obs-studio"), Path.Combine(programFilesX86, "obs-studio") },
            "discord" => new[] { Path.Combine(localApp, "Discord") },
            "steam" => new[] { Path.Combine(programFilesX86, "Steam"), Path.Combine(programFiles, "Steam") },
            "spotify" => new[] { Path.Combine(roaming, "Spotify"), Path.Combine(localApp, "Packages", "SpotifyAB.SpotifyMusic_zpdnekdrzrea0") },
            "logitech-ghub" => new[] { Path.Combine(programFiles, "LGHUB") },
            "razer-synapse" => new[] { Path.Combine(programFilesX86, "Razer"), Path.Combine(programFiles, "Razer") },
            _ => Array.Empty<string>()
        };

        foreach (var path in paths)
        {
            checkedPaths.Add(path);
            if (Directory.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// The id is matched case-insensitively, and unknown ids give an empty array. Callers probe the
    /// names in the order listed.
    /// </summary>
    private static string[] KnownExecutableNames(string appId) =>
        appId.ToLowerInvariant() switch
        {
            "chrome" => new[] { "chrome.exe" },
            "brave" => new[] { "brave.exe" },
            "firefox" => new[] { "firefox.exe" },
            "steam" => new[] { "steam.exe" },
            "discord" => new[] { "Discord.exe", "Update.exe" },
            "spotify" => new[] { "Spotify.exe" },
            "vlc" => new[] { "vlc.exe" },
            "7zip" => new[] { "7zFM.exe", "7z.exe" },
            "obs" => new[] { "obs64.exe", "obs32.exe" },
            "powertoys" => new[] { "PowerToys.exe" },
            "logitech-ghub" => new[] { "lghub.exe", "LCore.exe" },
            "razer-synapse" => new[] { "Razer Synapse 3.exe", "Razer Synapse.exe" },
            "nvidia-app" => new[] { "NVIDIA app.exe", "NVIDIA GeForce Experience.exe", "nvcplui.exe" },
            "amd-software" => new[] { "RadeonSoftware.exe", "AMDSoftware.exe" },
            "intel-dsa" => new[] { "DSATray.exe" },
            "riot" => new[] { "RiotClientServices.exe" },
            "epic" => new[] { "EpicGamesLauncher.exe" },
            "battle-net" => new[] { "Battle.net Launcher.exe", "Battle.net.exe" },
            _ => Array.Empty<string>()
        };

    /// <summary>
    /// Judges only the file name, not where the file is or what it contains. Files that are not
    /// .exe are rejected, as are the listed uninstaller and setup names. update.exe passes only for
    /// the "discord" id with arguments containing Discord.exe, so "--processStart Discord.exe"
    /// passes and empty arguments fail.
    /// </summary>
    private static bool IsAllowedLaunchExecutable(string path, string appId, string arguments)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (name is "uninstall.exe" or "unins000.exe" or "unins001.exe" or "setup.exe" or "installer.exe")
        {
            return false;
        }

        if (name == "update.exe")
        {
            return appId.Equals("discord", StringComparison.OrdinalIgnoreCase) &&
                   arguments.Contains("Discord.exe", StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// Strips surrounding quotes and a trailing icon index, then expands environment variables.
    /// Given "\"%ProgramFiles%\\X\\x.exe\",-101", the result is the expanded
    /// %ProgramFiles%\X\x.exe. A bare trailing comma is also stripped, because All is true for an
    /// empty suffix. A comma within the first three characters is left alone.
    /// </summary>
    private static string CleanDisplayIconPath(string value)
    {
        value = value.Trim().Trim('"');
        var comma = value.LastIndexOf(',');
        if (comma > 2 && value[(comma + 1)..].All(c => char.IsDigit(c) || c == '-'))
        {
            value = value[..comma].Trim().Trim('"');
        }

        return Environment.ExpandEnvironmentVariables(value);
    }

    /// <summary>
    /// Scores every cached Uninstall entry by name and keeps those with a positive score whose name
    /// also passes the architecture check for this id. The highest score wins. Ties go to an entry
    /// with an executable path, then to one with an install location. Null means no entry matched.
    /// </summary>
    private static InstalledAppInfo? FindUninstallEntry(AppCatalogItem app)
    {
        return GetUninstallInventory()
            .Select(item => new { Item = item, Score = CatalogMatchScore(item.Name, app) })
            .Where(match => match.Score > 0 && ComponentCompatibilityPolicy.MatchesInstalledArchitecture(app.Id, match.Item.Name))
            .OrderByDescending(match => match.Score)
            .ThenByDescending(match => !string.IsNullOrWhiteSpace(match.Item.ExecutablePath))
            .ThenByDescending(match => !string.IsNullOrWhiteSpace(match.Item.InstallLocation))
            .Select(match => match.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Merges three sources into one dictionary keyed case-insensitively by catalog id or by a
    /// derived key. Uninstall entries and profile apps go through AddApplication's filter and
    /// replacement rules. Catalog items whose status starts with "Instalad" then overwrite
    /// unconditionally. The result is sorted by name and capped at 500, so the entries dropped are
    /// the ones that sort last.
    /// </summary>
    private IReadOnlyCollection<AnonymousApplicationSnapshot> BuildAnonymousApplicationInventory()
    {
        // Copied into a case-insensitive set for the per-item lookups below.
        var installedByPostFor = _localPreferencesService.Preferences.ApplicationsInstalledByPostFor
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, AnonymousApplicationSnapshot>(StringComparer.OrdinalIgnoreCase);

        void AddApplication(InstalledAppInfo installed)
        {
            if (!IsUserFacingApplication(installed))
            {
                return;
            }

            installed = NormalizeAnonymousInventoryItem(installed);

            // The first catalog app whose name matches supplies the key, name and publisher. The
            // item is then counted as a catalog app.
            var catalogItem = _apps.FirstOrDefault(app => MatchesCatalogName(installed.Name, app));
            var id = catalogItem?.Id ?? BuildAnonymousApplicationKey(installed.Name, installed.Publisher);
            var category = ClassifyAnonymousInventoryItem(installed, catalogItem != null);
            var candidate = new AnonymousApplicationSnapshot(
                id,
                catalogItem?.Name ?? installed.Name,
                installed.Version,
                catalogItem?.PublisherDisplay ?? installed.Publisher,
                category,
                catalogItem != null,
                catalogItem != null && installedByPostFor.Contains(catalogItem.Id));

            // A key seen for the first time is added. An existing entry is replaced by the whole
            // candidate only when it lacks a version the candidate has, or lacks a publisher the
            // candidate has. For example, an entry with an empty version is replaced by a later
            // one with version "1.2".
            if (!result.TryGetValue(id, out var existing) ||
                (string.IsNullOrWhiteSpace(existing.Version) && !string.IsNullOrWhiteSpace(candidate.Version)) ||
                (string.IsNullOrWhiteSpace(existing.Publisher) && !string.IsNullOrWhiteSpace(candidate.Publisher)))
            {
                result[id] = candidate;
            }
        }

        foreach (var installed in GetUninstallInventory())
        {
            AddApplication(installed);
        }

        // Profile apps carry no executable or detection source. They pass through the same filter
        // and normalization as Uninstall entries.
        foreach (var installed in _currentProfile.InstalledApps)
        {
            AddApplication(new InstalledAppInfo(
                installed.Name,
                installed.Version,
                installed.Publisher,
                installed.InstallLocation,
                "",
                "",
                "",
                null,
                installed.UninstallCommand));
        }

        // Catalog items detected as installed always win over earlier entries with the same id.
        // They are always marked as catalog apps with the fixed "application" category.
        foreach (var catalogItem in _apps.Where(app => app.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase)))
        {
            result[catalogItem.Id] = new AnonymousApplicationSnapshot(
                catalogItem.Id,
                catalogItem.Name,
                catalogItem.InstalledVersion,
                catalogItem.PublisherDisplay,
                "application",
                true,
                installedByPostFor.Contains(catalogItem.Id));
        }

        // Sorting happens before Take(500), so which entries get cut depends on name order.
        return result.Values
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(500)
            .ToArray();
    }

    /// <summary>
    /// Blank ids and ids already listed, compared case-insensitively, return early. Preferences are
    /// therefore saved only when the list actually grows.
    /// </summary>
    private void RecordApplicationInstalledByPostFor(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId))
        {
            return;
        }

        var preferences = _localPreferencesService.Preferences;
        if (preferences.ApplicationsInstalledByPostFor.Contains(appId, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        preferences.ApplicationsInstalledByPostFor.Add(appId);
        _localPreferencesService.SavePreferences(preferences);
    }
}
