/*
 * Builds the list of programs that start with Windows and turns one off on request. The scan reads
 * the Run, RunOnce, WOW6432Node and policy registry keys, the StartupApproved keys and the user
 * and common startup folders. It then copies each StartupApproved enabled flag onto the entries it
 * matches and removes those approvals. After that it adds scheduled tasks with logon or boot
 * triggers, the disabled store and known installed apps not already listed. A final policy filter
 * and a sort produce the result. DisableStartupApp disables an item's enabled entries, rescans
 * through LoadStartupApps and reports whether the item still shows as enabled.
 */
using System.Text;
using PostFor.Services;
using Microsoft.Win32;
using System.Text.Json;
using Window = System.Windows.Window;
using Path = System.IO.Path;

namespace PostFor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each reader below catches its own exceptions, so a missing key, a missing folder or a
        /// denied read only makes the list shorter and never fails the scan. The order of the steps
        /// matters, as the later comments show.
        /// </summary>
        private List<StartupAppItem> ScanStartupEntries()
        {
            List<StartupAppItem> startupApps = [];

            // HKLM sources pass requiresAdmin true and HKCU sources false. ApprovalMatchesEntry
            // also uses that flag to tell the hives apart, so it must stay consistent between the
            // Run readers and the StartupApproved readers.
            AddRegistryStartupEntries(startupApps, Registry.CurrentUser, RunKeyPath, "Registro HKCU Run", false);
            AddRegistryStartupEntries(startupApps, Registry.LocalMachine, RunKeyPath, "Registro HKLM Run", true);
            AddRegistryStartupEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "Registro HKCU RunOnce", false);
            AddRegistryStartupEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", "Registro HKLM RunOnce", true);
            AddRegistryStartupEntries(startupApps, Registry.CurrentUser, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Registro HKCU WOW6432 Run", false);
            AddRegistryStartupEntries(startupApps, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Registro HKLM WOW6432 Run", true);
            // Policy keys get SourceKind "Policy" and isModifiable false, so they are listed but
            // cannot be edited. No approval is ever matched to them.
            AddRegistryStartupEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", "Política HKCU Explorer Run", false, "Policy", false);
            AddRegistryStartupEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", "Política HKLM Explorer Run", true, "Policy", false);

            // Each StartupApproved value first becomes its own item that carries only an enabled
            // flag. These items wait in the list until ReconcileStartupApprovedStates folds them
            // into the entries they describe.
            AddStartupApprovedEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "StartupApproved HKCU Run", false);
            AddStartupApprovedEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "StartupApproved HKLM Run", true);
            AddStartupApprovedEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "StartupApproved HKCU Run32", false);
            AddStartupApprovedEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "StartupApproved HKLM Run32", true);
            AddStartupApprovedEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", "StartupApproved carpeta usuario", false);
            AddStartupApprovedEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", "StartupApproved carpeta comun", true);
            AddStartupApprovedEntries(startupApps, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupTasks", "Startup Apps de Windows", false);
            AddStartupApprovedEntries(startupApps, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupTasks", "Startup Apps del sistema", true);

            // GetFolderPath may return an empty string when the folder is not defined.
            // AddStartupFolderEntries treats that as nothing to read.
            AddStartupFolderEntries(
                startupApps,
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "Carpeta Inicio usuario",
                false);

            AddStartupFolderEntries(
                startupApps,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                "Carpeta Inicio comun",
                true);

            // This step must run after every Run and folder entry is in the list, because
            // approvals only match those kinds. It must also run before the orphan filter below,
            // which relies on every matched approval having already been removed.
            ReconcileStartupApprovedStates(startupApps);
            // Any StartupApproved item still present here matched no entry. It is kept only if the
            // policy marks that orphan approval as relevant.
            startupApps.RemoveAll(entry => entry.SourceKind == "StartupApproved" &&
                !StartupEntryPolicy.IsRelevantOrphanApproval(entry.ValueName, entry.SourcePath));
            AddScheduledStartupEntries(startupApps);
            AddDisabledStartupEntries(startupApps);
            // Candidates are added last because a candidate is skipped when any entry already in
            // the list has the same AppKey. That includes scheduled tasks and disabled-store
            // entries.
            AddKnownInstalledStartupCandidates(startupApps);
            // This final filter applies to every source, including the candidates and the orphan
            // approvals that survived the earlier filter.
            startupApps.RemoveAll(entry => !StartupEntryPolicy.ShouldIncludeInventoryEntry(
                entry.ValueName,
                entry.Command,
                entry.SourceKind,
                entry.SourcePath));
            // Sorts by display name first, so entries for one app from several sources end up next
            // to each other, ordered by source label.
            return startupApps.OrderBy(e => e.Name).ThenBy(e => e.Source).ToList();
        }

        /// <summary>
        /// Each value under the key becomes one entry marked enabled, because a value present in a
        /// Run key is active. A matching StartupApproved value may later override that flag.
        /// </summary>
        private static void AddRegistryStartupEntries(
            List<StartupAppItem> entries,
            RegistryKey root,
            string path,
            string source,
            bool requiresAdmin,
            string sourceKind = "Registry",
            bool isModifiable = true)
        {
            // Any exception ends this source quietly. Entries added before the failure stay in the
            // list, because they are appended straight to the shared list.
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                if (key is null)
                    return;

                foreach (string valueName in key.GetValueNames())
                {
                    // Values that are not strings are stored in their ToString form, and a missing
                    // value becomes "".
                    string command = key.GetValue(valueName)?.ToString() ?? "";
                    if (!StartupEntryPolicy.ShouldIncludeConfiguredEntry(valueName, command))
                        continue;

                    // IsModifiable is false for paths ending in "RunOnce". For example,
                    // "...\CurrentVersion\RunOnce" gives false, while "...\WOW6432Node\...\Run"
                    // stays true unless the caller passed false.
                    entries.Add(new StartupAppItem
                    {
                        Name = NormalizeStartupDisplayName(valueName, command),
                        AppKey = ResolveStartupAppKey(valueName, command),
                        Command = command,
                        Enabled = true,
                        Source = source,
                        SourceKind = sourceKind,
                        SourcePath = path,
                        ValueName = valueName,
                        RequiresAdmin = requiresAdmin,
                        IsModifiable = isModifiable && !path.EndsWith("RunOnce", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch
            {
            }
        }

        private static void AddStartupFolderEntries(
            List<StartupAppItem> entries,
            string folder,
            string source,
            bool requiresAdmin)
        {
            // If the folder path is empty or the folder does not exist, the method returns before
            // any file access.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            try
            {
                // Only files directly in the folder are read; subfolders are not searched.
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    FileAttributes attributes = File.GetAttributes(file);
                    string extension = Path.GetExtension(file);
                    if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Hidden and system files are skipped even when their extension would pass.
                    if (attributes.HasFlag(FileAttributes.Hidden) || attributes.HasFlag(FileAttributes.System))
                        continue;
                    // Path.GetExtension includes the dot, and the comparison ignores case, so
                    // "App.LNK" passes while a file with no extension does not.
                    if (!new[] { ".lnk", ".url", ".exe", ".cmd", ".bat" }.Contains(extension, StringComparer.OrdinalIgnoreCase))
                        continue;

                    string displayName = Path.GetFileNameWithoutExtension(file);
                    if (!StartupEntryPolicy.ShouldIncludeConfiguredEntry(displayName, file))
                        continue;

                    // ValueName keeps the full file name with its extension, because StartupFolder
                    // approvals are keyed by that name. For example, an approval named "tool.lnk"
                    // matches the file tool.lnk whatever its case.
                    entries.Add(new StartupAppItem
                    {
                        Name = displayName,
                        AppKey = ResolveStartupAppKey(displayName, file),
                        Command = file,
                        Enabled = true,
                        Source = source,
                        SourceKind = "StartupFolder",
                        SourcePath = folder,
                        ValueName = Path.GetFileName(file),
                        RequiresAdmin = requiresAdmin,
                        IsModifiable = true
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads approval flags only. None of these items has a real command, and the fixed Command
        /// text is a label for display.
        /// </summary>
        private static void AddStartupApprovedEntries(
            List<StartupAppItem> entries,
            RegistryKey root,
            string path,
            string source,
            bool requiresAdmin)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                if (key is null)
                    return;

                foreach (string valueName in key.GetValueNames())
                {
                    // A value that is not binary yields a disabled item with empty Details. A
                    // binary value continues below, where a zero-length array also counts as
                    // disabled and Details holds its uppercase hex; for example, bytes 03 00 give
                    // "0300".
                    if (key.GetValue(valueName) is not byte[] state)
                    {
                        entries.Add(new StartupAppItem
                        {
                            Name = NormalizeStartupDisplayName(valueName, ""),
                            AppKey = ResolveStartupAppKey(valueName, ""),
                            Command = "Estado aprobado por Windows",
                            Enabled = false,
                            Source = source,
                            SourceKind = "StartupApproved",
                            SourcePath = path,
                            ValueName = valueName,
                            RequiresAdmin = requiresAdmin,
                            IsModifiable = true,
                            Details = ""
                        });
                        continue;
                    }

                    // An even first byte (0x02, 0x06) records the app as enabled, an odd one (0x03,
                    // 0x07) as disabled.
                    entries.Add(new StartupAppItem
                    {
                        Name = NormalizeStartupDisplayName(valueName, ""),
                        AppKey = ResolveStartupAppKey(valueName, ""),
                        Command = "Estado aprobado por Windows",
                        Enabled = state.Length > 0 && (state[0] & 0x01) == 0,
                        Source = source,
                        SourceKind = "StartupApproved",
                        SourcePath = path,
                        ValueName = valueName,
                        RequiresAdmin = requiresAdmin,
                        IsModifiable = true,
                        Details = Convert.ToHexString(state)
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each approval, every matching entry takes the approval's Enabled and IsModifiable
        /// values and gets a status line added to its Details. The approval item is then removed.
        /// Approvals that match nothing stay in the list for the orphan filter in
        /// ScanStartupEntries.
        /// </summary>
        private static void ReconcileStartupApprovedStates(List<StartupAppItem> entries)
        {
            // The approvals are copied with ToList before the loop, so removing them from entries
            // inside the loop does not change the sequence being walked.
            foreach (StartupAppItem approval in entries.Where(entry => entry.SourceKind == "StartupApproved").ToList())
            {
                // ReferenceEquals keeps an approval from matching itself. Other approvals never
                // match either, because every branch of ApprovalMatchesEntry requires a Registry
                // or StartupFolder entry.
                List<StartupAppItem> matchingEntries = entries.Where(entry =>
                    !ReferenceEquals(entry, approval) &&
                    ApprovalMatchesEntry(approval, entry)).ToList();

                if (matchingEntries.Count == 0)
                    continue;

                foreach (StartupAppItem entry in matchingEntries)
                {
                    entry.Enabled = approval.Enabled;
                    entry.IsModifiable = approval.IsModifiable;
                    // Blank parts are dropped before the join. An entry with empty Details
                    // therefore gets only the status line, with no leading newline.
                    entry.Details = string.Join(Environment.NewLine,
                        new[]
                        {
                            entry.Details,
                            $"Estado de Apps de inicio de Windows: {(approval.Enabled ? "activo" : "desactivado")}."
                        }.Where(value => !string.IsNullOrWhiteSpace(value)));
                }

                entries.Remove(approval);
            }
        }

        /// <summary>
        /// Matches an approval to an entry by value name, ignoring case, by hive (RequiresAdmin is
        /// set for HKLM and the common folder) and by the location family the approval key covers.
        /// </summary>
        private static bool ApprovalMatchesEntry(StartupAppItem approval, StartupAppItem entry)
        {
            // Value names are compared without regard to case. Equal RequiresAdmin values keep
            // HKCU approvals on HKCU entries and the user folder, and HKLM approvals on HKLM
            // entries and the common folder.
            if (!approval.ValueName.Equals(entry.ValueName, StringComparison.OrdinalIgnoreCase) ||
                approval.RequiresAdmin != entry.RequiresAdmin)
                return false;

            // A StartupFolder approval matches only folder entries. RequiresAdmin, checked above,
            // decides between the user folder and the common folder.
            if (approval.SourcePath.EndsWith("StartupFolder", StringComparison.OrdinalIgnoreCase))
                return entry.SourceKind == "StartupFolder";

            // A Run32 approval matches only Registry entries under WOW6432Node. For example, HKLM
            // Run32 "Foo" matches HKLM WOW6432Node Run "foo".
            if (approval.SourcePath.EndsWith("Run32", StringComparison.OrdinalIgnoreCase))
            {
                return entry.SourceKind == "Registry" &&
                    entry.SourcePath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase);
            }

            // Plain Run approvals only apply to non-WOW6432Node Run entries, not RunOnce. Policy
            // entries carry SourceKind "Policy" and StartupTasks paths end with neither suffix, so
            // neither ever matches here.
            return approval.SourcePath.EndsWith("Run", StringComparison.OrdinalIgnoreCase) &&
                entry.SourceKind == "Registry" &&
                entry.SourcePath.EndsWith("Run", StringComparison.OrdinalIgnoreCase) &&
                !entry.SourcePath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every value in the HKCU disabled store becomes a disabled DisabledStore entry.
        /// RequiresAdmin is left at its default here.
        /// </summary>
        private static void AddDisabledStartupEntries(List<StartupAppItem> entries)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(DisabledStartupKeyPath);
                if (key is null)
                    return;

                foreach (string valueName in key.GetValueNames())
                {
                    string command = key.GetValue(valueName)?.ToString() ?? "";
                    string name = NormalizeStartupDisplayName(valueName, command);
                    // The name is normalized before this check because
                    // IsCorruptedDisabledStartupRecord receives it together with the raw value
                    // name and command.
                    if (IsCorruptedDisabledStartupRecord(valueName, name, command))
                        continue;
                    if (!StartupEntryPolicy.ShouldIncludeConfiguredEntry(valueName, command))
                        continue;

                    entries.Add(new StartupAppItem
                    {
                        Name = name,
                        AppKey = ResolveStartupAppKey(valueName, command),
                        Command = command,
                        Enabled = false,
                        Source = "Desactivado por PostFor",
                        SourceKind = "DisabledStore",
                        SourcePath = DisabledStartupKeyPath,
                        ValueName = valueName,
                        IsModifiable = true
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists scheduled tasks that have a logon, boot or startup trigger by running PowerShell
        /// and parsing its JSON output. Each task's actions are joined into one command, separated
        /// by " | ".
        /// </summary>
        private static void AddScheduledStartupEntries(List<StartupAppItem> entries)
        {
            try
            {
                // Each action contributes its executable and arguments joined by a space and
                // trimmed, so an action without arguments leaves no trailing space.
                const string script = """
                    $result = foreach ($task in Get-ScheduledTask -ErrorAction SilentlyContinue) {
                      $startupTriggers = @($task.Triggers | Where-Object {
                        $_.CimClass.CimClassName -in @('MSFT_TaskLogonTrigger','MSFT_TaskBootTrigger','MSFT_TaskStartupTrigger')
                      })
                      if ($startupTriggers.Count -eq 0) { continue }
                      $commands = @($task.Actions | ForEach-Object { (($_.Execute, $_.Arguments) -join ' ').Trim() }) -join ' | '
                      [pscustomobject]@{
                        TaskName = "$($task.TaskPath)$($task.TaskName)"
                        Enabled = $task.State -ne 'Disabled'
                        Command = $commands
                      }
                    }
                    @($result) | ConvertTo-Json -Compress
                    """;
                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                // GetAwaiter().GetResult() blocks the calling thread until the PowerShell process
                // returns.
                string json = RunProcessAsync(
                    "powershell.exe",
                    $"-NoProfile -NonInteractive -EncodedCommand {encoded}",
                    20).GetAwaiter().GetResult();

                using JsonDocument document = JsonDocument.Parse(ExtractJsonPayload(json, "[]"));
                // The root element goes to Items. ConvertTo-Json can emit either an array or, when
                // exactly one task matches, a single object.
                foreach (JsonElement element in Items(document.RootElement))
                {
                    string taskName = Text(element, "TaskName");
                    string command = Text(element, "Command");
                    // Tasks with a blank name are skipped before the policy sees them.
                    if (string.IsNullOrWhiteSpace(taskName) || !StartupEntryPolicy.ShouldIncludeScheduledTask(taskName, command))
                        continue;

                    // The name comes from the last segment of the task path. For example,
                    // "\Vendor\Updater" is trimmed to "Vendor\Updater", and GetFileName then gives
                    // "Updater". A missing Enabled field falls back to "False", so the task counts
                    // as disabled. Every task is marked RequiresAdmin.
                    entries.Add(new StartupAppItem
                    {
                        Name = NormalizeStartupDisplayName(Path.GetFileName(taskName.Trim('\\')), command),
                        AppKey = ResolveStartupAppKey(Path.GetFileName(taskName.Trim('\\')), command),
                        Command = command,
                        Enabled = Text(element, "Enabled", "False").Equals("True", StringComparison.OrdinalIgnoreCase),
                        Source = "Tarea programada",
                        SourceKind = "Task",
                        SourcePath = taskName,
                        ValueName = taskName,
                        RequiresAdmin = true,
                        IsModifiable = true
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Offers known apps that are installed but not set to start as disabled candidates aimed
        /// at the HKCU Run key, together with a prepared command line. An app appears only if an
        /// executable is found and no entry already in the list has its AppKey.
        /// </summary>
        private static void AddKnownInstalledStartupCandidates(List<StartupAppItem> entries)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // The Uninstall data is read once and shared by every lookup below.
            List<(string DisplayName, string InstallLocation, string DisplayIcon)> installedApplications = ReadInstalledStartupApplications();
            // In each list of paths the first existing one wins, so fixed install locations are
            // tried before the Uninstall data. Every argument, including the Uninstall lookup, is
            // evaluated before FirstExistingStartupExecutable runs.
            List<(string Name, string AppKey, string ValueName, string Path, string Arguments)> candidates =
            [
                ("OneDrive", "onedrive", "OneDrive", FindOneDriveExecutable() ?? "", "/background"),
                ("Steam", "steam", "Steam",
                    FirstExistingStartupExecutable(
                        ReadRegistryText(Registry.CurrentUser, @"Software\Valve\Steam", "SteamExe"),
                        Path.Combine(programFilesX86, "Steam", "steam.exe"),
                        Path.Combine(programFiles, "Steam", "steam.exe"),
                        FindInstalledStartupExecutable(installedApplications, "steam")),
                    "-silent"),
                ("Discord", "discord", "Discord",
                    FirstExistingStartupExecutable(
                        Path.Combine(localAppData, "Discord", "Update.exe"),
                        FindInstalledStartupExecutable(installedApplications, "discord")),
                    "--processStart Discord.exe"),
                ("Spotify", "spotify", "Spotify",
                    FirstExistingStartupExecutable(
                        Path.Combine(appData, "Spotify", "Spotify.exe"),
                        Path.Combine(localAppData, "Microsoft", "WindowsApps", "Spotify.exe"),
                        FindInstalledStartupExecutable(installedApplications, "spotify")),
                    "--autostart"),
                ("Epic Games Launcher", "epic", "EpicGamesLauncher",
                    FirstExistingStartupExecutable(
                        Path.Combine(programFilesX86, "Epic Games", "Launcher", "Portal", "Binaries", "Win64", "EpicGamesLauncher.exe"),
                        Path.Combine(programFiles, "Epic Games", "Launcher", "Portal", "Binaries", "Win64", "EpicGamesLauncher.exe"),
                        FindInstalledStartupExecutable(installedApplications, "epic")),
                    "-silent"),
                ("Battle.net", "battlenet", "Battle.net",
                    FirstExistingStartupExecutable(
                        Path.Combine(programFilesX86, "Battle.net", "Battle.net Launcher.exe"),
                        Path.Combine(programFiles, "Battle.net", "Battle.net Launcher.exe"),
                        FindInstalledStartupExecutable(installedApplications, "battlenet")),
                    "--autostarted"),
                ("Ubisoft Connect", "ubisoft", "UbisoftConnect",
                    FirstExistingStartupExecutable(
                        Path.Combine(programFilesX86, "Ubisoft", "Ubisoft Game Launcher", "upc.exe"),
                        Path.Combine(programFiles, "Ubisoft", "Ubisoft Game Launcher", "upc.exe"),
                        FindInstalledStartupExecutable(installedApplications, "ubisoft")),
                    "-silent"),
                ("Logitech G Hub", "lghub", "LGHUB",
                    FirstExistingStartupExecutable(
                        Path.Combine(programFiles, "LGHUB", "lghub.exe"),
                        FindInstalledStartupExecutable(installedApplications, "lghub")),
                    "--background"),
                ("Zoom", "zoom", "Zoom",
                    FirstExistingStartupExecutable(
                        Path.Combine(appData, "Zoom", "bin", "Zoom.exe"),
                        FindInstalledStartupExecutable(installedApplications, "zoom")),
                    "--autoStart"),
                ("Slack", "slack", "Slack",
                    FirstExistingStartupExecutable(
                        Path.Combine(localAppData, "slack", "slack.exe"),
                        FindInstalledStartupExecutable(installedApplications, "slack")),
                    "--startup"),
                ("Notion", "notion", "Notion",
                    FirstExistingStartupExecutable(
                        Path.Combine(localAppData, "Programs", "Notion", "Notion.exe"),
                        FindInstalledStartupExecutable(installedApplications, "notion")),
                    ""),
                ("Docker Desktop", "docker", "Docker Desktop",
                    FirstExistingStartupExecutable(
                        Path.Combine(programFiles, "Docker", "Docker", "Docker Desktop.exe"),
                        FindInstalledStartupExecutable(installedApplications, "docker")),
                    "--autostart"),
                ("Telegram", "telegram", "Telegram",
                    FirstExistingStartupExecutable(
                        Path.Combine(appData, "Telegram Desktop", "Telegram.exe"),
                        FindInstalledStartupExecutable(installedApplications, "telegram")),
                    "-autostart"),
            ];

            // A candidate is dropped when its path is empty or its file does not exist. For
            // OneDrive, a null result from FindOneDriveExecutable becomes "", so it is dropped
            // too.
            foreach (var candidate in candidates.Where(c => !string.IsNullOrWhiteSpace(c.Path) && File.Exists(c.Path)))
            {
                // The AppKey comparison ignores case and checks every entry gathered so far.
                if (entries.Any(entry => entry.AppKey.Equals(candidate.AppKey, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // The path is quoted so that paths with spaces still work. For example,
                // C:\Apps\steam.exe with "-silent" gives "\"C:\Apps\steam.exe\" -silent", while
                // Notion, which has no arguments, gets only the quoted path.
                string command = string.IsNullOrWhiteSpace(candidate.Arguments)
                    ? $"\"{candidate.Path}\""
                    : $"\"{candidate.Path}\" {candidate.Arguments}";
                // Candidates start disabled because they are not yet registered anywhere.
                entries.Add(new StartupAppItem
                {
                    Name = candidate.Name,
                    AppKey = candidate.AppKey,
                    Command = command,
                    Enabled = false,
                    Source = "Aplicación instalada",
                    SourceKind = "KnownAppCandidate",
                    SourcePath = RunKeyPath,
                    ValueName = candidate.ValueName,
                    RequiresAdmin = false,
                    IsModifiable = true,
                    Details = "La aplicación está instalada y PostFor conoce un comando de inicio seguro."
                });
            }
        }

        /// <summary>
        /// Null and blank values are allowed and skipped. The method returns the first path whose
        /// file exists, or "" if none does.
        /// </summary>
        private static string FirstExistingStartupExecutable(params string?[] candidates)
        {
            return candidates
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)) ?? "";
        }

        /// <summary>
        /// Hives are read in this order: HKCU, then HKLM, then HKLM WOW6432Node.
        /// FindInstalledStartupExecutable returns the first hit in that order.
        /// </summary>
        private static List<(string DisplayName, string InstallLocation, string DisplayIcon)> ReadInstalledStartupApplications()
        {
            List<(string DisplayName, string InstallLocation, string DisplayIcon)> applications = [];
            AddInstalledStartupApplications(applications, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            AddInstalledStartupApplications(applications, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            AddInstalledStartupApplications(applications, Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            return applications;
        }

        /// <summary>
        /// Each Uninstall subkey with a non-blank DisplayName and SystemComponent other than "1"
        /// adds one tuple, with environment variables expanded. An exception stops this hive but
        /// keeps the tuples already added.
        /// </summary>
        private static void AddInstalledStartupApplications(
            List<(string DisplayName, string InstallLocation, string DisplayIcon)> applications,
            RegistryKey root,
            string path)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                if (key is null)
                    return;

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using RegistryKey? appKey = key.OpenSubKey(subKeyName);
                    // A subkey that cannot be opened leaves appKey null. That gives an empty name,
                    // so the subkey is skipped.
                    string displayName = appKey?.GetValue("DisplayName")?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(displayName) || appKey?.GetValue("SystemComponent")?.ToString() == "1")
                        continue;

                    applications.Add((
                        displayName,
                        Environment.ExpandEnvironmentVariables(appKey?.GetValue("InstallLocation")?.ToString() ?? ""),
                        Environment.ExpandEnvironmentVariables(appKey?.GetValue("DisplayIcon")?.ToString() ?? "")));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for the executable through the Uninstall entries whose display name contains one
        /// of the app's tokens. An appKey with no case in the switch gets empty arrays, so nothing
        /// matches and the result is "".
        /// </summary>
        private static string FindInstalledStartupExecutable(
            IReadOnlyCollection<(string DisplayName, string InstallLocation, string DisplayIcon)> applications,
            string appKey)
        {
            var (nameTokens, executableNames, relativePaths) = appKey switch
            {
                "steam" => (new[] { "steam" }, new[] { "steam.exe" }, new[] { "steam.exe" }),
                "discord" => (new[] { "discord" }, new[] { "update.exe", "discord.exe" }, new[] { "Update.exe", "Discord.exe" }),
                "spotify" => (new[] { "spotify" }, new[] { "spotify.exe" }, new[] { "Spotify.exe" }),
                "epic" => (new[] { "epic games launcher" }, new[] { "epicgameslauncher.exe" }, new[] { @"Portal\Binaries\Win64\EpicGamesLauncher.exe", "EpicGamesLauncher.exe" }),
                "battlenet" => (new[] { "battle.net" }, new[] { "battle.net launcher.exe" }, new[] { "Battle.net Launcher.exe" }),
                "ubisoft" => (new[] { "ubisoft connect", "ubisoft game launcher" }, new[] { "upc.exe", "ubisoftconnect.exe" }, new[] { "upc.exe", "UbisoftConnect.exe" }),
                "lghub" => (new[] { "logitech g hub" }, new[] { "lghub.exe" }, new[] { "lghub.exe" }),
                "zoom" => (new[] { "zoom" }, new[] { "zoom.exe" }, new[] { @"bin\Zoom.exe", "Zoom.exe" }),
                "slack" => (new[] { "slack" }, new[] { "slack.exe" }, new[] { "slack.exe" }),
                "notion" => (new[] { "notion" }, new[] { "notion.exe" }, new[] { "Notion.exe" }),
                "docker" => (new[] { "docker desktop" }, new[] { "docker desktop.exe" }, new[] { @"Docker\Docker Desktop.exe", "Docker Desktop.exe" }),
                "telegram" => (new[] { "telegram" }, new[] { "telegram.exe" }, new[] { "Telegram.exe" }),
                _ => (Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>())
            };

            // A token only has to appear inside DisplayName, ignoring case, so longer display
            // names that contain it also match.
            foreach (var application in applications.Where(app =>
                nameTokens.Any(token => app.DisplayName.Contains(token, StringComparison.OrdinalIgnoreCase))))
            {
                // DisplayIcon is used only when the file exists and its name is one of the
                // expected executables. An icon path such as C:\App\app.ico is therefore rejected,
                // and the method falls back to InstallLocation.
                string iconExecutable = ExtractDisplayIconExecutable(application.DisplayIcon);
                if (File.Exists(iconExecutable) &&
                    executableNames.Contains(Path.GetFileName(iconExecutable), StringComparer.OrdinalIgnoreCase))
                    return iconExecutable;

                if (string.IsNullOrWhiteSpace(application.InstallLocation))
                    continue;

                // Relative paths are tried in order under the install folder. If none exists, the
                // search moves on to the next matching application.
                foreach (string relativePath in relativePaths)
                {
                    string candidatePath = Path.Combine(application.InstallLocation, relativePath);
                    if (File.Exists(candidatePath))
                        return candidatePath;
                }
            }

            return "";
        }

        /// <summary>
        /// Turns a DisplayIcon value into a file path. For example, "\"C:\App\x.exe\",0" loses its
        /// leading quote to become C:\App\x.exe",0. The ",0" is cut because "0" parses as an
        /// integer, and the remaining quote is trimmed, leaving C:\App\x.exe.
        /// </summary>
        private static string ExtractDisplayIconExecutable(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon))
                return "";

            string path = Environment.ExpandEnvironmentVariables(displayIcon.Trim().Trim('"'));
            int commaIndex = path.LastIndexOf(',');
            // The suffix is cut only when the comma lies past index 2 and the text after it parses
            // as an integer, which includes negative indexes such as ",-101". A comma inside a
            // folder name followed by text is kept.
            if (commaIndex > 2 && int.TryParse(path[(commaIndex + 1)..], out _))
                path = path[..commaIndex];

            return path.Trim().Trim('"');
        }

        /// <summary>
        /// Returns the value with environment variables expanded. A missing key or value, or any
        /// exception, gives "".
        /// </summary>
        private static string ReadRegistryText(RegistryKey root, string path, string valueName)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                return Environment.ExpandEnvironmentVariables(key?.GetValue(valueName)?.ToString() ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A grouped item is handled through its Entries, and an ungrouped one through itself. Only
        /// entries currently enabled are passed to TryDisableStartupEntry. OneDrive also gets
        /// DisableOneDriveStartupSources. The list is then reloaded, and the reloaded state decides
        /// the message shown.
        /// </summary>
        private void DisableStartupApp(StartupAppItem item)
        {
            List<StartupAppItem> entries = item.Entries.Count > 0 ? item.Entries : [item];
            WriteLog($"[StartupManager] Usuario solicito desactivar {item.Name}.");
            IEnumerable<StartupAppItem> enabledEntries = entries.Where(entry => entry.Enabled);
            foreach (StartupAppItem entry in enabledEntries)
                TryDisableStartupEntry(entry);
            if (item.AppKey.Equals("onedrive", StringComparison.OrdinalIgnoreCase))
                DisableOneDriveStartupSources(true);
            LoadStartupApps();
            // The lookup uses an exact ordinal AppKey match, unlike the case-insensitive
            // comparisons used during the scan.
            StartupAppItem? refreshedItem = _startupApps.FirstOrDefault(i => i.AppKey == item.AppKey);
            // If the item no longer appears after reloading, refreshedItem is null, stillEnabled
            // is false, and the item is reported as disabled and verified.
            bool stillEnabled = refreshedItem?.Enabled == true;
            WriteLog(stillEnabled
                ? $"[StartupManager] Resultado: {item.Name} sigue activo en alguna fuente."
                : $"[StartupManager] Resultado: {item.Name} desactivado y verificado.");
            ControlOutput.Text = stillEnabled
                ? $"{item.Name}: cambio aplicado parcialmente o no confirmado. Revisa si queda activo en otra fuente o requiere reiniciar sesión."
                : $"{item.Name}: inicio desactivado y verificado.";
        }
    }
}
