/*
 * Round-trips install profiles through UserProfileService on disk. Saving and then loading with a
 * fresh service instance shows the load path trims, deduplicates and drops invalid data. A
 * missing, corrupt or literal-null file falls back to the default profiles.
 */
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class UserProfileServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-profiles-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void SavedProfilesAreLoadedBackCleaned()
    {
        var profiles = UserProfileService.DefaultProfiles();
        // App ids include a case variant with a leading space and a blank. The name has
        // surrounding spaces.
        profiles.Add(new InstallProfile { Id = "custom-1", Name = " Mío ", AppIds = ["steam", " Steam", "", "obs"] });
        // A profile with an empty id is dropped on load.
        profiles.Add(new InstallProfile { Id = "", Name = "Sin id" });

        new UserProfileService(_folder).SaveProfiles(profiles);
        var loaded = new UserProfileService(_folder).LoadProfiles();

        Assert.Equal(["gaming", "streaming", "navegacion", "custom-1"], loaded.Select(profile => profile.Id));
        Assert.Equal("Mío", loaded[3].Name);
        // " Steam" is trimmed and treated as a duplicate of "steam", and the blank id is removed.
        Assert.Equal(["steam", "obs"], loaded[3].AppIds);
        // The temporary file used while saving must be gone once the save completes.
        Assert.False(File.Exists(Path.Combine(_folder, "install-profiles.json.tmp")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrCorruptFileGivesTheDefaultProfiles(string? content)
    {
        Directory.CreateDirectory(_folder);
        // A null case writes no file at all, testing the missing-file path.
        if (content is not null) File.WriteAllText(Path.Combine(_folder, "install-profiles.json"), content);

        var loaded = new UserProfileService(_folder).LoadProfiles();

        Assert.Equal(UserProfileService.DefaultProfiles().Select(profile => profile.Id), loaded.Select(profile => profile.Id));
    }
}
