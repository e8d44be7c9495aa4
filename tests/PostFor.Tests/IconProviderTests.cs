/*
 * Checks IconProvider path resolution and StartupAppItem icons against a temporary assets tree
 * holding one system icon and two brand icons.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class IconProviderTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-icons-" + Guid.NewGuid().ToString("N"));

    public IconProviderTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "assets", "icons", "system"));
        Directory.CreateDirectory(Path.Combine(_folder, "assets", "icons", "brands"));
        File.WriteAllText(Path.Combine(_folder, "assets", "icons", "system", "startup.svg"), "<svg/>");
        File.WriteAllText(Path.Combine(_folder, "assets", "icons", "brands", "riot.svg"), "<svg/>");
        File.WriteAllText(Path.Combine(_folder, "assets", "icons", "brands", "steam.svg"), "<svg/>");
        // BaseDirectory is static, so each test instance points it at its own folder before any
        // lookup.
        IconProvider.BaseDirectory = _folder;
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void KeysResolveToSystemThenBrandIcons()
    {
        // A bare key is looked up in system first, then in brands. An empty key falls back to the
        // system default icon. A relative asset path is joined to the base as is, even though that
        // file does not exist.
        Assert.Equal(Path.Combine(_folder, "assets", "icons", "system", "startup.svg"), IconProvider.AbsolutePath("startup"));
        Assert.Equal(Path.Combine(_folder, "assets", "icons", "brands", "riot.svg"), IconProvider.AbsolutePath("riot"));
        Assert.Equal(Path.Combine(_folder, "assets", "icons", "system", "default.svg"), IconProvider.AbsolutePath(""));
        Assert.Equal(Path.Combine(_folder, "assets", "icons", "brands", "edge.svg"), IconProvider.AbsolutePath("assets/icons/brands/edge.svg"));
    }

    [Fact]
    public void StartupItemsUseTheirBrandOrFallBackToTheCategory()
    {
        // The brand is matched from the AppKey or the name, and an unmatched startup item gets the
        // system startup icon. ResolveApp with another category gives the default icon.
        Assert.Equal("assets/icons/brands/riot.svg", new PostFor.StartupAppItem { AppKey = "riotclient", Name = "Riot Client" }.IconPath);
        Assert.Equal("assets/icons/brands/steam.svg", new PostFor.StartupAppItem { AppKey = "valve", Name = "Steam (Valve)" }.IconPath);
        Assert.Equal("assets/icons/system/startup.svg", new PostFor.StartupAppItem { AppKey = "miapp", Name = "Mi app" }.IconPath);
        Assert.Equal("assets/icons/system/default.svg", IconProvider.ResolveApp("miapp", "Mi app", "Otra"));
    }
}
