using System.IO;
using System.Text;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Keeps the install profiles in install-profiles.json under the app data folder. A missing,
/// empty or unreadable file gives the built-in profiles, and saving replaces the whole file
/// atomically.
/// </summary>
public sealed class UserProfileService
{
    private readonly string _path;
    private readonly object _writeLock = new();

    public UserProfileService(string appDataDirectory)
    {
        _path = Path.Combine(appDataDirectory, "install-profiles.json");
    }

    public static List<InstallProfile> DefaultProfiles() =>
    [
        new() { Id = "gaming", Name = "Gaming", Description = "Tiendas de juegos y chat de voz.", AppIds = ["steam", "discord", "epic", "battle-net"] },
        new() { Id = "streaming", Name = "Streaming", Description = "Transmisión, chat y música.", AppIds = ["obs", "discord", "spotify"] },
        new() { Id = "navegacion", Name = "Navegación", Description = "Navegadores web.", AppIds = ["chrome", "firefox", "brave"] }
    ];

    /// <summary>
    /// Profiles without an id or a name are dropped, and each profile's app ids are trimmed,
    /// de-duplicated ignoring case and cleared of blanks.
    /// </summary>
    public List<InstallProfile> LoadProfiles()
    {
        List<InstallProfile>? stored;
        try
        {
            if (!File.Exists(_path)) return DefaultProfiles();
            var json = File.ReadAllText(_path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return DefaultProfiles();
            stored = JsonSerializer.Deserialize<List<InstallProfile>>(json);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is JsonException)
        {
            return DefaultProfiles();
        }

        var profiles = (stored ?? [])
            .Where(profile => profile is not null && !string.IsNullOrWhiteSpace(profile.Id) && !string.IsNullOrWhiteSpace(profile.Name))
            .Select(profile => new InstallProfile
            {
                Id = profile.Id.Trim(),
                Name = profile.Name.Trim(),
                Description = profile.Description?.Trim() ?? "",
                AppIds = (profile.AppIds ?? [])
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .ToList();
        return profiles.Count == 0 ? DefaultProfiles() : profiles;
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so a failed write leaves the previous
    /// file intact. IO and permission errors are ignored.
    /// </summary>
    public void SaveProfiles(IEnumerable<InstallProfile> profiles)
    {
        lock (_writeLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temporaryPath = _path + ".tmp";
                var json = JsonSerializer.Serialize(profiles.ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                File.Move(temporaryPath, _path, overwrite: true);
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException)
            {
            }
        }
    }
}
