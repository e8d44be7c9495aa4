/*
 * Decides which startup entries, scheduled tasks and startup approvals appear in an inventory, and
 * keeps this program's own per-user Run registry value pointing at its executable.
 * StartupEntryPolicy lowercases a name plus the environment-expanded command into one string and
 * tests it against token lists in a fixed order, where earlier matches win.
 * ShouldIncludeInventoryEntry picks the rule set by source kind. StartupManager reads, writes and
 * deletes one value under the current user's Run key, and IsEnabled repairs a stale command before
 * reporting.
 */
using Microsoft.Win32;

namespace PostFor.Services;

public static class StartupEntryPolicy
{
    /// <summary>
    /// Tokens are lowercase because every haystack built by Combine is lowercased and matched with
    /// an ordinal Contains, so a mixed-case token here would never match.
    /// </summary>
    private static readonly string[] RecognizedApplicationTokens =
    [
        "onedrive", "discord", "teams", "steam", "epicgameslauncher", "epic games",
        "riot client", "riotclient", "spotify", "lghub", "logitech g hub",
        "chrome", "firefox", "brave", "battle.net", "battlenet", "ubisoft",
        "eadesktop", "ea app", "obs studio", "obs64", "docker desktop", "zoom",
        "whatsapp", "telegram", "twitch", "razer", "nvidia app", "radeonsoftware",
        "amd software", "intel driver", "intel dsa", "postfor", "adobe creative cloud",
        "dropbox", "slack", "notion", "corsair icue", "steelseries gg",
        "hyperx ngenuity", "overwolf", "medal", "parsec", "gog galaxy"
    ];

    /// <summary>
    /// Updater matches exclude an entry before the recognized-application list is consulted, so
    /// "brave update" drops an entry even though "brave" is also recognized.
    /// </summary>
    private static readonly string[] AuxiliaryUpdaterTokens =
    [
        "microsoft edge update", "microsoftedgeupdate", "microsoftedgeauto", "edgeupdate",
        "googleupdate", "google updater", "gupdate", "gupdatem",
        "braveupdate", "brave update", "opera autoupdate", "adobe updater",
        "adobe update service", "mozilla maintenance service"
    ];

    private static readonly string[] InternalComponentTokens =
    [
        "securityhealth", "rtkauduservice", "rtauduservice", "vgtray", "riot vanguard",
        "windows defender", "smartscreen", "ctfmon", "textinputhost", "sihost",
        "taskhost", "runtimebroker", "audiodg", "fontdrvhost", "dwm.exe", "explorer.exe",
        "svchost", "rundll32", "dllhost", "devicecensus"
    ];

    /// <summary>
    /// Broad words such as "update" are only checked after recognized applications, so name
    /// "Discord" with command "...\Discord\Update.exe --processStart Discord.exe" is kept by
    /// "discord" before "update" could drop it.
    /// </summary>
    private static readonly string[] ScheduledMaintenanceTokens =
    [
        "update", "updater", "maintenance", "telemetry", "diagnostic", "diagnostics",
        "cachetask", "cache task", "cleanup", "integrity check", "data integrity",
        "calibration loader", "memorydiagnostic", "memory diagnostic", "policy template",
        "automatic-device-join", "automaticdevicejoin", "offline memory", "defrag",
        "customer experience", "compatibility appraiser", "scheduled scan", "remediation"
    ];

    /// <summary>
    /// OneDrive is kept outright, updater and internal matches are dropped, recognized apps are
    /// kept and maintenance words are dropped; only then is the command parsed. Anything left is
    /// kept unless it runs a script or system host or lives under the Windows folder.
    /// </summary>
    public static bool ShouldIncludeConfiguredEntry(string name, string command)
    {
        if (IsOneDrive(name, command)) return true;
        var haystack = Combine(name, command);
        if (IsAuxiliaryUpdater(name, command) || InternalComponentTokens.Any(haystack.Contains))
        {
            return false;
        }
        if (IsRecognizedStartupApplication(name, command)) return true;
        if (ScheduledMaintenanceTokens.Any(haystack.Contains)) return false;

        var path = ExtractExecutablePath(command);
        // With no .exe in the command, only shortcut targets ending in .lnk or .url are kept; an
        // empty command ends here as excluded.
        if (string.IsNullOrWhiteSpace(path)) return command.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || command.EndsWith(".url", StringComparison.OrdinalIgnoreCase);

        var executableName = Path.GetFileName(path);
        // Matched by file name alone, so cmd.exe is dropped wherever it lives.
        if (ScriptOrSystemExecutables.Contains(executableName, StringComparer.OrdinalIgnoreCase)) return false;
        return !IsWindowsSystemPath(path);
    }

    /// <summary>
    /// Unlike configured entries, tasks default to excluded: one is kept only for OneDrive or a
    /// recognized application, after empty commands, tasks under \Microsoft\ and updater or
    /// internal matches are ruled out.
    /// </summary>
    public static bool ShouldIncludeScheduledTask(string taskName, string command)
    {
        if (IsOneDrive(taskName, command)) return true;
        if (string.IsNullOrWhiteSpace(command) || taskName.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)) return false;
        var haystack = Combine(taskName, command);
        if (IsAuxiliaryUpdater(taskName, command) || InternalComponentTokens.Any(haystack.Contains))
        {
            return false;
        }
        if (IsRecognizedStartupApplication(taskName, command)) return true;
        return false;
    }

    public static bool IsRecognizedStartupApplication(string name, string command)
    {
        var haystack = Combine(name, command);
        return RecognizedApplicationTokens.Any(haystack.Contains);
    }

    /// <summary>
    /// Only the name is inspected, with an empty command. Unrecognized names pass only when
    /// sourcePath ends with "StartupTasks" and the name has no Windows markers; with the default
    /// empty sourcePath they are rejected.
    /// </summary>
    public static bool IsRelevantOrphanApproval(string name, string sourcePath = "")
    {
        var haystack = Combine(name, "");
        if (IsAuxiliaryUpdater(name, "") ||
            InternalComponentTokens.Any(haystack.Contains) ||
            ScheduledMaintenanceTokens.Any(haystack.Contains))
        {
            return false;
        }

        if (IsRecognizedStartupApplication(name, "")) return true;
        return sourcePath.EndsWith("StartupTasks", StringComparison.OrdinalIgnoreCase) &&
               !haystack.Contains("microsoft.windows") &&
               !haystack.Contains("windows.") &&
               !haystack.Contains("systemsettings");
    }

    /// <summary>
    /// The updater check runs before dispatch, so here an updater match excludes even entries the
    /// branch rules would keep through their OneDrive shortcut. Unlisted kinds use the
    /// configured-entry rules; for "Task" the source path serves as the task name.
    /// </summary>
    public static bool ShouldIncludeInventoryEntry(
        string name,
        string command,
        string sourceKind,
        string sourcePath)
    {
        if (IsAuxiliaryUpdater(name, command)) return false;
        return sourceKind switch
        {
            "Task" => ShouldIncludeScheduledTask(sourcePath, command),
            "StartupApproved" => IsRelevantOrphanApproval(name, sourcePath),
            "KnownAppCandidate" => IsRecognizedStartupApplication(name, command),
            _ => ShouldIncludeConfiguredEntry(name, command)
        };
    }

    public static bool IsAuxiliaryUpdater(string name, string command)
    {
        var haystack = Combine(name, command);
        return AuxiliaryUpdaterTokens.Any(haystack.Contains);
    }

    private static bool IsOneDrive(string name, string command)
    {
        var value = Combine(name, command);
        return value.Contains("onedrive") || value.Contains("\\microsoft\\onedrive\\");
    }

    private static string Combine(string name, string command)
    {
        // A null command becomes empty; expanding variables lets tokens match paths written with
        // %LOCALAPPDATA% and similar.
        return $"{name} {Environment.ExpandEnvironmentVariables(command ?? "")}".ToLowerInvariant();
    }

    private static string ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "";
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        // Takes the leftmost of a quoted path ending in .exe, an unquoted drive path cut lazily at
        // the first .exe ("C:\Program Files\App\app.exe -min" yields "C:\Program
        // Files\App\app.exe"), or a bare name like "app.exe".
        var match = System.Text.RegularExpressions.Regex.Match(
            expanded,
            """(?i)(?:\"(?<path>[^\"]+\.exe)\"|(?<path>[A-Z]:\\[^|\r\n]*?\.exe)|(?<path>[\w.\-]+\.exe))""");
        return !match.Success ? "" : match.Groups["path"].Value.Trim();
    }

    private static bool IsWindowsSystemPath(string executable)
    {
        if (!Path.IsPathRooted(executable)) return false;
        // The trailing separator keeps sibling folders out: with "C:\Windows\",
        // "C:\WindowsApps\x.exe" does not match. Relative names already returned false above.
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return executable.StartsWith(windir, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] ScriptOrSystemExecutables =
    [
        "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe",
        "rundll32.exe", "regsvr32.exe", "schtasks.exe", "taskeng.exe", "taskhostw.exe",
        "svchost.exe", "dllhost.exe", "msiexec.exe"
    ];
}

public sealed class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "PostFor";

    /// <summary>
    /// Reading has a side effect: an existing value that differs from BuildStartupCommand is
    /// rewritten first, so the reported state reflects the repaired value.
    /// </summary>
    public bool IsEnabled()
    {
        RepairEnabledRegistration();

        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return runKey?.GetValue(StartupValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Enabling overwrites any existing value; disabling deletes it and does nothing if it is
    /// already absent.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true) ??
                           Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);

        if (enabled)
        {
            runKey.SetValue(StartupValueName, BuildStartupCommand(), RegistryValueKind.String);
            return;
        }

        runKey.DeleteValue(StartupValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Mantiene el inicio automático alineado con la ruta estable del instalador.
    /// Nunca crea una entrada nueva si el usuario no la tenía activada.
    /// </summary>
    public bool RepairEnabledRegistration()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (runKey?.GetValue(StartupValueName) is not string currentValue ||
            string.IsNullOrWhiteSpace(currentValue))
        {
            return false;
        }

        var expected = BuildStartupCommand();
        // Compared trimmed and case-insensitively against BuildStartupCommand, which outside
        // development is the quoted path, so an unquoted path to the same executable is still
        // rewritten.
        if (string.Equals(currentValue.Trim(), expected, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        runKey.SetValue(StartupValueName, expected, RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// El inicio apunta siempre al ejecutable instalado en la carpeta estable.
    /// Si esa copia no está disponible, el proceso actual se usa como referencia.
    /// </summary>
    public static string ResolveStartupExecutablePath()
    {
        // The folder name reuses StartupValueName, so renaming the registry value also changes
        // where the installed copy is looked for.
        var stablePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StartupValueName,
            "PostFor.exe");

        if (System.IO.File.Exists(stablePath)) return stablePath;
        return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PostFor.exe");
    }

    public static string BuildStartupCommand()
    {
        if (!AppRuntimeMode.IsDevelopment)
        {
            var stablePath = ResolveStartupExecutablePath();
            // Quoting keeps a path with spaces as one argument.
            return $"\"{stablePath}\"";
        }

        // En desarrollo el inicio automático usa el comando del lanzador.
        return AppRuntimeMode.BuildDevelopmentLaunchCommand();
    }
}
