/*
 * Manages the download workspace folder tree and a JSON download history stored in its root. Root
 * and ReportsRoot are read from the shared preferences on every access, so a root change applies
 * at once to every category path, the cache totals and the history file location. Folder creation,
 * history writes and cache clearing swallow I/O errors and give best-effort results. Only the two
 * root-changing methods throw to their callers.
 */
namespace PostFor.Services;

public sealed class DownloadWorkspaceService
{
    private readonly LocalPreferencesService _preferences;

    public event EventHandler? HistoryChanged;

    public DownloadWorkspaceService(LocalPreferencesService preferences)
    {
        _preferences = preferences;
        // A bad stored root makes Path.GetFullPath throw ArgumentException; it is caught so
        // construction still succeeds.
        try
        {
            EnsureFolders();
        }
        catch (ArgumentException)
        {
        }
    }

    public string Root => Path.GetFullPath(_preferences.Preferences.DownloadRoot);

    public string ReportsRoot => Path.GetFullPath(_preferences.Preferences.ReportsRoot);

    /// <summary>
    /// Unlisted enum values fall back to the Temp folder.
    /// </summary>
    public string GetPath(DownloadCategory category) => Path.Combine(Root, category switch
    {
        DownloadCategory.Drivers => "Drivers",
        DownloadCategory.Apps => "Apps",
        DownloadCategory.Components => "Components",
        DownloadCategory.Updates => "Updates",
        DownloadCategory.Temp => "Temp",
        DownloadCategory.Cache => "Cache",
        _ => "Temp"
    });

    public void ChangeRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Selecciona una carpeta válida.", nameof(path));

        // The folder is created, and a uniquely named probe file is written and removed before
        // anything is saved. A location that cannot be written therefore throws here, and the
        // preferences stay unchanged.
        var normalized = Path.GetFullPath(path);
        Directory.CreateDirectory(normalized);
        var probe = Path.Combine(normalized, $".postfor-write-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(probe, "PostFor");
        File.Delete(probe);

        _preferences.Preferences.DownloadRoot = normalized;
        // Changing the root also resets the reports folder to Reports under the new root,
        // replacing any custom reports location.
        _preferences.Preferences.ReportsRoot = Path.Combine(normalized, "Reports");
        _preferences.SavePreferences(_preferences.Preferences);
        EnsureFolders();
    }

    public void ChangeReportsRoot(string path)
    {
        var normalized = Path.GetFullPath(path);
        // GetRelativePath yields a path starting with .. when the target is above Root, or a
        // rooted path when it is on another drive; both are rejected. Example: Root C:\Data with
        // target D:\Reports gives the rooted D:\Reports and throws.
        var relative = Path.GetRelativePath(Root, normalized);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidOperationException("Los reportes deben permanecer dentro de la carpeta de datos de PostFor.");

        Directory.CreateDirectory(normalized);
        _preferences.Preferences.ReportsRoot = normalized;
        _preferences.SavePreferences(_preferences.Preferences);
    }

    public void EnsureFolders()
    {
        // Each directory is attempted separately, so one failure does not stop the rest.
        TryCreateDirectory(Root);
        TryCreateDirectory(ReportsRoot);
        foreach (var category in Enum.GetValues<DownloadCategory>()) TryCreateDirectory(GetPath(category));
    }

    private static void TryCreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public long GetCacheSize() => DirectorySize(GetPath(DownloadCategory.Cache)) + DirectorySize(GetPath(DownloadCategory.Temp));

    /// <summary>
    /// Returns the size measured before clearing, so files that could not be deleted are still
    /// counted.
    /// </summary>
    public long ClearCache()
    {
        var before = GetCacheSize();
        ClearDirectory(GetPath(DownloadCategory.Cache));
        ClearDirectory(GetPath(DownloadCategory.Temp));
        return before;
    }

    public void AppendHistory(DownloadHistoryEntry entry)
    {
        try
        {
            var path = Path.Combine(Root, "download-history.json");
            List<DownloadHistoryEntry> entries;
            try
            {
                // A missing, unreadable or malformed history starts a fresh list, so the previous
                // entries are dropped on the next write.
                entries = File.Exists(path)
                    ? System.Text.Json.JsonSerializer.Deserialize<List<DownloadHistoryEntry>>(File.ReadAllText(path)) ?? []
                    : [];
            }
            catch
            {
                entries = [];
            }

            entries.Add(entry);
            // Only the last 500 entries in insertion order are kept.
            if (entries.Count > 500) entries = entries.TakeLast(500).ToList();

            // Writing to a temporary file and then moving it over the original replaces the
            // history as a whole rather than leaving a partly written file.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(entries, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, path, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Text.Json.JsonException)
        {
        }


        // The event fires even when the write failed, and exceptions from handlers are swallowed
        // so they never reach the caller.
        try { HistoryChanged?.Invoke(this, EventArgs.Empty); }
        catch { }
    }

    public IReadOnlyList<DownloadHistoryEntry> ReadHistory(int maximumEntries = 300)
    {
        var path = Path.Combine(Root, "download-history.json");
        try
        {
            if (!File.Exists(path)) return [];
            var entries = System.Text.Json.JsonSerializer.Deserialize<List<DownloadHistoryEntry>>(File.ReadAllText(path)) ?? [];
            // Sorted newest first by CreatedAt. A limit of zero or less still returns one entry.
            return entries.OrderByDescending(entry => entry.CreatedAt).Take(Math.Max(1, maximumEntries)).ToList();
        }
        catch
        {
            return [];
        }
    }

    private static long DirectorySize(string path)
    {
        // A missing folder or any enumeration failure counts as zero bytes.
        try { return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length); }
        catch { return 0; }
    }

    private static void ClearDirectory(string path)
    {
        // Creating the folder first keeps enumeration from throwing when it is missing.
        Directory.CreateDirectory(path);
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try { File.Delete(file); }
            catch { }
        }
        // Longest paths first puts every subfolder before its parent, so the non-recursive delete
        // meets empty folders. A folder that still holds an undeletable file stays.
        foreach (var directory in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(value => value.Length))
        {
            try { Directory.Delete(directory, false); }
            catch { }
        }
    }
}

public sealed class DownloadHistoryEntry
{
    /// <summary>
    /// Defaults to the local time of construction and drives the newest-first ordering in
    /// ReadHistory.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public string Name { get; set; } = "";

    public string Category { get; set; } = "";

    public string SourceUrl { get; set; } = "";

    public string Destination { get; set; } = "";

    public string Result { get; set; } = "";

    public string Sha256 { get; set; } = "";
}
