/*
 * Builds the machine's software inventory from the Windows Uninstall registry keys and the Start
 * Menu shortcut folders, and matches those entries against catalog items by scoring normalized
 * names. Each scan is cached in static fields behind its own lock and rebuilt once its time window
 * expires, or when the uninstall cache is invalidated. Helper filters hide runtimes, drivers and
 * updates, label entries that are not in the catalog as game, system or application, fold Python
 * variants together and build a hyphenated key from the name. Catalog JSON loading falls back to
 * the built-in application, component and driver-source lists whenever a file is missing, empty or
 * unreadable.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Guards both uninstall cache fields; the timestamp starts at MinValue, so the first call
    /// always fails the freshness check and builds a list before the null-forgiving read can run.
    /// </summary>
    private static readonly object UninstallInventoryLock = new();
    private static IReadOnlyList<InstalledAppInfo>? _cachedUninstallInventory;
    private static DateTimeOffset _uninstallInventoryCachedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// A separate lock lets a Start Menu scan and a registry scan run at the same time without
    /// waiting on each other.
    /// </summary>
    private static readonly object StartMenuInventoryLock = new();
    private static IReadOnlyList<string>? _cachedStartMenuShortcuts;
    private static DateTimeOffset _startMenuInventoryCachedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Hides blank names and any entry whose lowercased name plus publisher contains one of these
    /// substrings, Spanish ones included; e.g. "NVIDIA Graphics Driver" contains "driver" and is
    /// hidden. Because the publisher is part of the text, a publisher containing "runtime" hides
    /// every one of its entries.
    /// </summary>
    private static bool IsUserFacingApplication(InstalledAppInfo app)
    {
        if (string.IsNullOrWhiteSpace(app.Name)) return false;
        var signal = $"{app.Name} {app.Publisher}".ToLowerInvariant();
        return !new[] { "redistributable", "runtime", "driver", "controlador", "hotfix", "security update", "actualización para", "update for", "webview2", "visual c++", ".net host", ".net targeting", ".net sdk", "directx", "openal", "chipset software" }
            .Any(signal.Contains);
    }

    /// <summary>
    /// Checks run in order: catalog membership wins outright, then game signals, then system names,
    /// and everything else is "application".
    /// </summary>
    private static string ClassifyAnonymousInventoryItem(InstalledAppInfo app, bool inCatalog)
    {
        if (inCatalog) return "application";
        var name = app.Name.Trim().ToLowerInvariant();
        var signal = $"{app.Name} {app.Publisher} {app.InstallLocation} {app.UninstallCommand}".ToLowerInvariant();
        if (new[] { "steam://uninstall", "\\steamapps\\", "\\epic games\\", "com.epicgames.launcher://apps/", "\\riot games\\", "\\gog galaxy\\games\\", "\\ubisoft game launcher\\games\\", "\\xboxgames\\", "counter-strike", "league of legends", "valorant", "project zomboid", "fortnite", "minecraft", "rocket league", "grand theft auto", "call of duty", "elden ring", "cyberpunk 2077", "baldur's gate", "dota 2", "apex legends", "overwatch", "warframe" }.Any(signal.Contains))
            return "game";
        // System names must equal a list item exactly, so "paint" matches only "Paint" and not
        // "Paint.NET"; "Windows Feature Experience Pack" also counts because it starts with
        // "windows " and contains "experience".
        if (new[] { "copilot", "microsoft 365 copilot", "microsoft store", "phone link", "your phone", "windows camera", "windows clock", "windows media player", "windows terminal", "windows web experience pack", "cross device experience host", "xbox game bar", "calculator", "notepad", "paint", "snipping tool", "microsoft photos", "dev home" }.Any(item => name.Equals(item, StringComparison.OrdinalIgnoreCase))
            || name.StartsWith("microsoft windows ", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("windows ", StringComparison.OrdinalIgnoreCase) && name.Contains("experience")))
            return "system";
        return "application";
    }

    /// <summary>
    /// Any Python Software Foundation entry whose name begins with "Python", such as "Python 3.12.1
    /// (64-bit)", becomes a copy named just "Python", so separate interpreter installs collapse
    /// into one name; other entries are returned unchanged.
    /// </summary>
    private static InstalledAppInfo NormalizeAnonymousInventoryItem(InstalledAppInfo app) =>
        app.Publisher.Contains("Python Software Foundation", StringComparison.OrdinalIgnoreCase) &&
        app.Name.StartsWith("Python", StringComparison.OrdinalIgnoreCase)
        ? app with { Name = "Python" }
        : app;

    /// <summary>
    /// Only the name feeds the key. Example: "Café Déjà-Vu 2" lowercases, decomposes and drops its
    /// accents, and each run of non-alphanumerics becomes one hyphen, giving
    /// "external:cafe-deja-vu-2".
    /// </summary>
    private static string BuildAnonymousApplicationKey(string name, string publisher)
    {
        var key = name.ToLowerInvariant();
        var normalized = new StringBuilder(key.Length);
        var requiresSeparator = false;
        // The inventory key collapses accented variants of the same
        // application name before display/count.
        foreach (var character in key.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(character))
            {
                // The length check keeps leading punctuation from producing a leading hyphen; a
                // trailing run only sets the flag, and the final Trim removes any hyphen left at
                // the ends.
                if (requiresSeparator && normalized.Length > 0) normalized.Append('-');
                normalized.Append(character);
                requiresSeparator = false;
            }
            else requiresSeparator = true;
            // Stops once the key reaches 180 characters; a separator and a letter appended
            // together can leave it one character past that.
            if (normalized.Length >= 180) break;
        }
        return "external:" + normalized.ToString().Trim('-');
    }

    /// <summary>
    /// Returns the cached list for 5 seconds after a scan; otherwise it rescans while holding the
    /// lock, so concurrent callers wait and then get the fresh list. The same program registered in
    /// more than one hive appears more than once, because nothing here removes duplicates.
    /// </summary>
    private static IReadOnlyList<InstalledAppInfo> GetUninstallInventory()
    {
        lock (UninstallInventoryLock)
        {
            if (DateTimeOffset.UtcNow - _uninstallInventoryCachedAt < TimeSpan.FromSeconds(5))
                return _cachedUninstallInventory!;

            var items = new List<InstalledAppInfo>();
            // Reads per-user, machine-wide and the 32-bit WOW6432Node view; roots that cannot be
            // opened come back null and are filtered out, and the using disposes each one after
            // its scan.
            foreach (var root in new[] { Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"), Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"), Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall") }.Where(root => root is not null))
            using (root)
            {
                string[] subKeyNames;
                // A root whose subkeys cannot be listed is skipped as a whole, while the inner
                // catch below skips only the single entry that failed.
                try { subKeyNames = root!.GetSubKeyNames(); }
                catch { continue; }

                foreach (var keyName in subKeyNames)
                {
                    try
                    {
                        using var key = root.OpenSubKey(keyName);
                        var name = key?.GetValue("DisplayName")?.ToString()?.Trim() ?? string.Empty;
                        // Entries without a DisplayName are skipped, since the name drives every
                        // later filter, match and key.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        var iconPath = CleanDisplayIconPath(key?.GetValue("DisplayIcon")?.ToString() ?? string.Empty);
                        var installLocation = key?.GetValue("InstallLocation")?.ToString() ?? string.Empty;
                        // The icon is kept only if the cleaned DisplayIcon path exists and
                        // IsAllowedLaunchExecutable accepts it; otherwise it is left empty.
                        var iconSource = File.Exists(iconPath) && IsAllowedLaunchExecutable(iconPath, string.Empty, string.Empty) ? iconPath : string.Empty;
                        items.Add(new InstalledAppInfo(
                            name,
                            key?.GetValue("DisplayVersion")?.ToString() ?? string.Empty,
                            key?.GetValue("Publisher")?.ToString() ?? string.Empty,
                            installLocation,
                            iconSource,
                            string.Empty,
                            "Registro Uninstall",
                            null,
                            key?.GetValue("UninstallString")?.ToString() ?? string.Empty));
                    }
                    catch { }
                }
            }
            // Only the timestamp decides freshness, so an empty scan result is also served from
            // cache for the full 5 seconds.
            _cachedUninstallInventory = items;
            _uninstallInventoryCachedAt = DateTimeOffset.UtcNow;
            return _cachedUninstallInventory;
        }
    }

    /// <summary>
    /// Stores an empty array rather than null and resets the timestamp to MinValue, so the next
    /// GetUninstallInventory call rescans.
    /// </summary>
    private static void InvalidateUninstallInventoryCache()
    {
        lock (UninstallInventoryLock)
        {
            _cachedUninstallInventory = Array.Empty<InstalledAppInfo>();
            _uninstallInventoryCachedAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Every shortcut visited is added to the caller's list before it is tested, so on a match the
    /// list ends with that shortcut and on no match it holds them all. That same list object is
    /// placed in the result. Example: "Discord.lnk" gives "Discord", which normalizes to the alias
    /// "discord" and scores 100.
    /// </summary>
    private static InstalledAppInfo? FindStartMenuEntry(AppCatalogItem app, List<string> checkedPaths)
    {
        foreach (var shortcut in GetStartMenuShortcutInventory())
        {
            checkedPaths.Add(shortcut);
            if (MatchesCatalogName(Path.GetFileNameWithoutExtension(shortcut), app))
                return new InstalledAppInfo(app.Name, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "Menú Inicio", checkedPaths, string.Empty);
        }
        return null;
    }

    /// <summary>
    /// Recursively collects .lnk files from the per-user and all-users Start Menu folders, caches
    /// them for 2 minutes and drops duplicate paths case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> GetStartMenuShortcutInventory()
    {
        lock (StartMenuInventoryLock)
        {
            if (DateTimeOffset.UtcNow - _startMenuInventoryCachedAt < TimeSpan.FromMinutes(2))
                return _cachedStartMenuShortcuts!;

            var shortcuts = new List<string>();
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) }.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                try { shortcuts.AddRange(Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories)); }
                catch { /* Some user profile locations may be unavailable. */ }
            }
            _cachedStartMenuShortcuts = shortcuts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            _startMenuInventoryCachedAt = DateTimeOffset.UtcNow;
            return _cachedStartMenuShortcuts;
        }
    }

    /// <summary>
    /// Returns the file's ProductVersion, or an empty string when the value is absent or the file
    /// cannot be read.
    /// </summary>
    private static string TryGetFileVersion(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path).ProductVersion ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static bool MatchesCatalogName(string value, AppCatalogItem app)
        => CatalogMatchScore(value, app) > 0;

    /// <summary>
    /// Scores a name against a catalog item as 100 for an exact alias match, 80 for a prefix match,
    /// 60 for a containment match and 0 for none, after app-specific exclusions.
    /// </summary>
    private static int CatalogMatchScore(string value, AppCatalogItem app)
    {
        var haystack = NormalizeName(value);
        if (string.IsNullOrWhiteSpace(haystack)) return 0;

        // Steam tooling such as SteamVR or SteamCMD is related to Steam
        // but is not Steam itself.
        var catalogId = app.Id.ToLowerInvariant();
        // Steam and Epic tooling is rejected before alias matching, so "SteamVR" scores 0 even
        // though it starts with "steam".
        if (catalogId == "steam" && ContainsAnyDriverTerm(haystack, ["steamworks", "steamvr", "dedicatedserver", "steamcmd"])) return 0;
        if (catalogId == "epic" && ContainsAnyDriverTerm(haystack, ["epiconlineservices", "epicwebhelper"])) return 0;
        // Riot Vanguard is anti-cheat support for VALORANT; Riot Client is the launcher.
        if (catalogId == "riot" && !haystack.Contains("riotclient", StringComparison.OrdinalIgnoreCase)) return 0;

        var registryTerms = catalogId switch
        {
            "steam" => new[] { "steam" },
            "brave" => new[] { "brave", "bravebrowser" },
            "discord" => new[] { "discord" },
            "epic" => new[] { "epicgameslauncher" },
            "chrome" => new[] { "googlechrome" },
            "spotify" => new[] { "spotify" },
            "riot" => new[] { "riotclient" },
            "battle-net" => new[] { "battlenet", "battle.net" },
            "firefox" => new[] { "mozillafirefox", "firefox" },
            "obs" => new[] { "obsstudio" },
            _ => Array.Empty<string>(),
        };
        // Aliases combine the built-in terms, the catalog name, the last WingetId segment (e.g.
        // "Firefox" from "Mozilla.Firefox") and the detection keywords, all normalized. Aliases
        // shorter than 4 characters are discarded, and duplicates are removed, so "battle.net"
        // folds into "battlenet".
        var aliases = registryTerms
            .Concat(new[] { app.Name, app.WingetId.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty })
            .Concat(app.DetectionKeywords)
            .Select(NormalizeName)
            .Where(alias => alias.Length >= 4)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (aliases.Any(alias => haystack.Equals(alias, StringComparison.OrdinalIgnoreCase))) return 100;
        // Longer minimums on the looser tiers stop short aliases from matching by accident:
        // "steam" (5 letters) can only score through the exact tier.
        // "mozillafirefoxprivatebrowsing" starts with "mozillafirefox" and scores 80.
        if (aliases.Any(alias => alias.Length >= 6 && haystack.StartsWith(alias, StringComparison.OrdinalIgnoreCase))) return 80;
        if (aliases.Any(alias => alias.Length >= 8 && haystack.Contains(alias, StringComparison.OrdinalIgnoreCase))) return 60;
        return 0;
    }

    /// <summary>
    /// Lowercases the name and keeps only letters and digits, so "OBS Studio 30.1" becomes
    /// "obsstudio301"; accented letters count as letters and are kept.
    /// </summary>
    private static string NormalizeName(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A missing file, a null result or an empty list such as "[]" logs a message and returns the
    /// fallback silently. Any exception, such as malformed JSON, is logged, shown to the user as a
    /// warning dialog and also yields the fallback. Property names match case-insensitively.
    /// </summary>
    private List<T> LoadJsonCatalog<T>(string path, List<T> fallback)
    {
        try
        {
            if (!File.Exists(path)) { WriteLog($"Catalogo no encontrado: {path}. Se usa fallback seguro."); return fallback; }
            var json = File.ReadAllText(path);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var data = JsonSerializer.Deserialize<List<T>>(json, options);
            if (data is null || data.Count == 0) { WriteLog($"Catalogo vacio: {path}. Se usa fallback seguro."); return fallback; }
            return data;
        }
        catch (Exception ex)
        {
            WriteLog($"ERROR cargando catalogo {path}: {ex}");
            PostForDialog.Show("No se pudo cargar toda la información disponible. PostFor aplicó una configuración segura para que puedas seguir usando la aplicación.", "Información parcialmente disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
            return fallback;
        }
    }

    /// <summary>
    /// Fallback application catalog; these Ids are the ones CatalogMatchScore switches on for extra
    /// registry terms, and "riot" has no WingetId.
    /// </summary>
    private static List<AppCatalogItem> DefaultApplications() => new()
    {
        new() { Id="chrome",    Name="Google Chrome",           Category="Navegador",     Type="Optional", WingetId="Google.Chrome",                OfficialUrl="https://www.google.com/chrome/",      Enabled=true },
        new() { Id="firefox",   Name="Mozilla Firefox",         Category="Navegador",     Type="Optional", WingetId="Mozilla.Firefox",              OfficialUrl="https://www.mozilla.org/firefox/",     Enabled=true },
        new() { Id="brave",     Name="Brave",                   Category="Navegador",     Type="Optional", WingetId="Brave.Brave",                  OfficialUrl="https://brave.com/download/",          Enabled=true },
        new() { Id="steam",     Name="Steam",                   Category="Gaming",        Type="Optional", WingetId="Valve.Steam",                  OfficialUrl="https://store.steampowered.com/about/",Enabled=true },
        new() { Id="discord",   Name="Discord",                 Category="Comunicación",  Type="Optional", WingetId="Discord.Discord",              OfficialUrl="https://discord.com/download",         Enabled=true },
        new() { Id="epic",      Name="Epic Games Launcher",     Category="Gaming",        Type="Optional", WingetId="EpicGames.EpicGamesLauncher",  OfficialUrl="https://store.epicgames.com/download", Enabled=true },
        new() { Id="riot",      Name="Riot Client",             Category="Gaming",        Type="Optional", OfficialUrl="https://www.riotgames.com/",   Enabled=true },
        new() { Id="battle-net",Name="Battle.net",              Category="Gaming",        Type="Optional", WingetId="Blizzard.BattleNet",           OfficialUrl="https://download.battle.net/",        Enabled=true },
        new() { Id="spotify",   Name="Spotify",                 Category="Multimedia",    Type="Optional", WingetId="Spotify.Spotify",              OfficialUrl="https://www.spotify.com/download/",    Enabled=true },
        new() { Id="obs",       Name="OBS Studio",              Category="Streaming",     Type="Optional", WingetId="OBSProject.OBSStudio",         OfficialUrl="https://obsproject.com/",             Enabled=true },
    };

    /// <summary>
    /// Fallback runtime components, each pointing at its winget package and official download page.
    /// </summary>
    private static List<AppCatalogItem> DefaultComponents() => new()
    {
        new() { Id="vcredist",     Name="Visual C++ Redistributable 2015-2022 x64", Category="Componentes", Type="Runtime", WingetId="Microsoft.VCRedist.2015+.x64", OfficialUrl="https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist", Enabled=true },
        new() { Id="vcredist-x86", Name="Visual C++ Redistributable 2015-2022 x86", Category="Componentes", Type="Runtime", WingetId="Microsoft.VCRedist.2015+.x86", OfficialUrl="https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist", Enabled=true },
        new() { Id="dotnet-desktop", Name=".NET Desktop Runtime 8",                       Category="Programas",    Type="Runtime", WingetId="Microsoft.DotNet.DesktopRuntime.8", OfficialUrl="https://dotnet.microsoft.com/download/dotnet/8.0", Enabled=true },
        new() { Id="webview2",      Name="Microsoft Edge WebView2 Runtime",               Category="Programas",    Type="Runtime", WingetId="Microsoft.EdgeWebView2Runtime", OfficialUrl="https://developer.microsoft.com/microsoft-edge/webview2/", Enabled=true },
        new() { Id="directx",       Name="DirectX End-User Runtime",                      Category="Juegos",       Type="Runtime", WingetId="Microsoft.DirectX", OfficialUrl="https://www.microsoft.com/download/details.aspx?id=35", Enabled=true },
    };

    /// <summary>
    /// Fallback list of driver vendors, each paired with an official support page.
    /// </summary>
    private static List<DriverSourceItem> DefaultDriverSources() => new()
    {
        new() { Vendor="NVIDIA",    OfficialUrl="https://www.nvidia.com/en-us/drivers/" },
        new() { Vendor="AMD",       OfficialUrl="https://www.amd.com/en/support/download/drivers.html" },
        new() { Vendor="Intel",     OfficialUrl="https://www.intel.com/content/www/us/en/download-center/home.html" },
        new() { Vendor="Realtek",   OfficialUrl="https://www.realtek.com/" },
        new() { Vendor="ASRock",    OfficialUrl="https://www.asrock.com/support/index.asp" },
        new() { Vendor="ASUS",      OfficialUrl="https://www.asus.com/support/download-center/" },
        new() { Vendor="MSI",       OfficialUrl="https://www.msi.com/support/download" },
        new() { Vendor="Gigabyte",  OfficialUrl="https://www.gigabyte.com/Support" },
        new() { Vendor="Dell",      OfficialUrl="https://www.dell.com/support/home" },
        new() { Vendor="HP",        OfficialUrl="https://support.hp.com/drivers" },
        new() { Vendor="Lenovo",    OfficialUrl="https://support.lenovo.com/" },
        new() { Vendor="Acer",      OfficialUrl="https://www.acer.com/support" },
        new() { Vendor="Logitech",  OfficialUrl="https://support.logi.com/" },
        new() { Vendor="Razer",     OfficialUrl="https://www.razer.com/support" },
        new() { Vendor="Corsair",   OfficialUrl="https://www.corsair.com/support" },
        new() { Vendor="SteelSeries",OfficialUrl="https://steelseries.com/support" },
        new() { Vendor="Microsoft", OfficialUrl="https://www.catalog.update.microsoft.com/" },
    };
}
