/*
 * Keeps user preferences in a JSON file inside the given app-data directory, loading it once at
 * construction and rewriting it when normalization changed something or a caller saves. Load falls
 * back to defaults on any read or parse failure, and Normalize repairs missing or invalid fields
 * and resets the download and reports roots. WritePreferences writes a temporary file and moves it
 * over the real one. Saves hold a lock and ignore I/O, access and JSON errors, so the in-memory
 * copy stays current even when the disk write fails.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services
{
    public sealed class LocalPreferencesService
    {
        private readonly string _path;
        /// <summary>
        /// Makes each save's assignment, normalization and file write finish before the next save
        /// starts.
        /// </summary>
        private readonly object _writeLock = new();

        public LocalPreferencesService(string appDataPath)
        {
            _path = Path.Combine(appDataPath, "preferences.json");
            try
            {
                Directory.CreateDirectory(appDataPath);
                Preferences = Load();
                // The file is written back only when normalization changed something, so a file
                // that is already normal is not rewritten on every start.
                if (Normalize()) WritePreferences();
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is JsonException
            )
            {
                // Reached when the directory or write fails; preferences already loaded are kept,
                // otherwise the defaults are. Either stays in memory only and is not written.
                Preferences ??= new UserPreferences();
                // Fresh defaults from the line above still need their roots and dictionary filled
                // in, so normalization runs again here.
                Normalize();
            }
        }

        public UserPreferences Preferences { get; private set; }

        public void SavePreferences(UserPreferences preferences)
        {
            lock (_writeLock)
            {
                // The caller's object becomes the stored instance and is normalized in place, so
                // the caller sees the repaired values too.
                Preferences = preferences;
                Normalize();
                try
                {
                    // If this fails, memory holds the new preferences while the file keeps the
                    // last written ones.
                    WritePreferences();
                }
                catch (Exception exception) when (
                    exception is IOException
                    || exception is UnauthorizedAccessException
                    || exception is JsonException
                ) { }
            }
        }

        private void WritePreferences()
        {
            var temporaryPath = _path + ".tmp";
            var json = JsonSerializer.Serialize(
                Preferences,
                new JsonSerializerOptions { WriteIndented = true }
            );
            // UTF-8 without a BOM keeps the file a clean text file.
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
            // Moving a finished file over the target means a failed write leaves the previous
            // preferences.json whole, at worst with a stray .tmp file.
            File.Move(temporaryPath, _path, overwrite: true);
        }

        private UserPreferences Load()
        {
            try
            {
                // A missing file, a JSON null literal, or unreadable or malformed content all give
                // defaults, because the catch below takes every exception.
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<UserPreferences>(
                          File.ReadAllText(_path, Encoding.UTF8)
                      )
                        ?? new UserPreferences()
                    : new UserPreferences();
            }
            catch
            {
                return new UserPreferences();
            }
        }

        /// <summary>
        /// Restores defaults needed by current features.
        /// </summary>
        private bool Normalize()
        {
            var changed = false;
            if (Preferences.ApplicationInstallPreferences is null)
            {
                Preferences.ApplicationInstallPreferences = new Dictionary<string, AppInstallPreference>(
                    StringComparer.OrdinalIgnoreCase
                );
                changed = true;
            }
            else if (Preferences.ApplicationInstallPreferences.Comparer != StringComparer.OrdinalIgnoreCase)
            {
                // Deserialized dictionaries compare keys case-sensitively, so they are copied into
                // a case-insensitive one; keys that differ only in case make this copy throw
                // ArgumentException.
                Preferences.ApplicationInstallPreferences = new Dictionary<string, AppInstallPreference>(
                    Preferences.ApplicationInstallPreferences,
                    StringComparer.OrdinalIgnoreCase
                );
                changed = true;
            }

            foreach (
                var preference in Preferences.ApplicationInstallPreferences.Values
            )
            {
                // Null entries are skipped and stay null in the dictionary.
                if (preference is null)
                    continue;
                if (preference.InstallLocation is null)
                {
                    preference.InstallLocation = "";
                    changed = true;
                }

                // The match is case-sensitive: "User" or null becomes "auto".
                if (
                    preference.InstallScope
                    is not ("auto" or "user" or "machine")
                )
                {
                    preference.InstallScope = "auto";
                    changed = true;
                }
            }

            if (Preferences.DefaultApplicationInstallRoot is null)
            {
                Preferences.DefaultApplicationInstallRoot = "";
                changed = true;
            }

            var localAppDataRoot = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "PostFor",
                "Data"
            );
            var legacyDownloadRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads",
                "PostFor"
            );
            // An empty root or the old Downloads\PostFor folder is replaced with
            // LocalAppData\PostFor\Data.
            if (
                string.IsNullOrWhiteSpace(Preferences.DownloadRoot)
                || PathsEqual(Preferences.DownloadRoot, legacyDownloadRoot)
            )
            {
                Preferences.DownloadRoot = localAppDataRoot;
                changed = true;
            }

            var defaultReportsRoot = Path.Combine(
                Preferences.DownloadRoot,
                "Reports"
            );
            // The reports root is always forced to DownloadRoot\Reports, so any custom value is
            // overwritten; a blank value counts as different because PathsEqual returns false.
            if (!PathsEqual(Preferences.ReportsRoot, defaultReportsRoot))
            {
                Preferences.ReportsRoot = defaultReportsRoot;
                changed = true;
            }

            return changed;
        }

        private static bool PathsEqual(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;
            try
            {
                // Both sides become full paths without a trailing separator and are compared
                // ignoring case, so "C:\Data\" equals "c:\data"; a path that GetFullPath rejects
                // compares unequal.
                return Path.GetFullPath(left)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(
                        Path.GetFullPath(right)
                            .TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase
                    );
            }
            catch
            {
                return false;
            }
        }
    }
}
