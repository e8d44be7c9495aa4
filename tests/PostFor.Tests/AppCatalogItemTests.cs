/*
 * Tests how AppCatalogItem reports installed state, how ComponentProfileService sets component
 * statuses, when CanInstall is true, and what defaults JSON loading gives. Each test builds items
 * with object initializers and checks the Spanish display strings the model exposes.
 * ApplyInstalledInfo is called with a record and then with null. For components the profile is
 * applied again after each installed-state change, because their Status comes from that profile
 * pass.
 */
using System.ComponentModel;
using System.Text.Json;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class AppCatalogItemTests
{
    [Fact]
    public void InstalledInfoMarksTheAppInstalledAndNullMarksItNotInstalled()
    {
        var app = new AppCatalogItem { Id = "steam", Name = "Steam", WingetId = "Valve.Steam" };
        // Collects every PropertyChanged name. This proves the derived CanInstall and CanOpen
        // properties raise their own notifications, not only Status.
        var changed = new List<string?>();
        app.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // The empty second argument produces the fallback text "Versión no informada" checked
        // below. The executable path given here is cleared again by the null call.
        app.ApplyInstalledInfo(new InstalledAppInfo("Steam", "", "Valve", @"C:\Steam", @"C:\Steam\steam.exe", "", "Ruta conocida"));

        Assert.Equal("Instalada", app.Status);
        Assert.Equal("Versión no informada", app.InstalledVersion);
        Assert.Equal("Valve", app.PublisherDisplay);
        Assert.False(app.CanInstall);
        Assert.True(app.CanOpen);
        Assert.Contains(nameof(AppCatalogItem.CanInstall), changed);
        Assert.Contains(nameof(AppCatalogItem.CanOpen), changed);

        // Null means not installed. It must reset Status, clear ExecutablePath and make the item
        // installable again.
        app.ApplyInstalledInfo(null);

        // Only checks that Status no longer starts with "Instalad", which covers both the
        // "Instalada" and "Instalado" forms, instead of pinning the exact not-installed text.
        Assert.False(app.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("", app.ExecutablePath);
        Assert.True(app.CanInstall);
        Assert.False(app.CanOpen);
    }

    [Fact]
    public void UninstalledComponentIsProfiledAgain()
    {
        // IsComponentCatalog switches the item to component wording, which is why the status below
        // is "Instalado" and not the app form "Instalada".
        var component = new AppCatalogItem { Id = "vcredist", Name = "Visual C++ x64", WingetId = "Microsoft.VCRedist.2015+.x64", IsComponentCatalog = true };
        var profiles = new ComponentProfileService();

        component.ApplyInstalledInfo(new InstalledAppInfo("Microsoft Visual C++ 2015-2022 Redistributable (x64)", "14.38", "Microsoft Corporation"));
        profiles.ApplyProfile([component], "Uso normal");
        Assert.Equal("Instalado", component.Status);

        // After an uninstall, running the same profile again must give "Necesario" and a
        // recommendation. A status from an earlier pass must not stick.
        component.ApplyInstalledInfo(null);
        profiles.ApplyProfile([component], "Uso normal");

        Assert.Equal("Necesario", component.Status);
        Assert.True(component.RecommendedByProfile);
        Assert.True(component.CanInstall);
    }

    [Fact]
    public void DotnetRuntimesAreOfferedByTheGamingAndMaximumProfiles()
    {
        var desktop = new AppCatalogItem { Id = "dotnet-desktop", IsComponentCatalog = true };
        var runtime = new AppCatalogItem { Id = "dotnet-runtime", IsComponentCatalog = true };
        var profiles = new ComponentProfileService();

        // Each runtime is checked under a different profile. "dotnet-desktop" under "Gaming" is
        // recommended as "Para juegos", and "dotnet-runtime" under "Máxima compatibilidad" is
        // "Opcional" with Optional set.
        profiles.ApplyProfile([desktop], "Gaming");
        profiles.ApplyProfile([runtime], "Máxima compatibilidad");

        Assert.Equal(("Para juegos", true), (desktop.Status, desktop.RecommendedByProfile));
        Assert.Equal(("Opcional", true), (runtime.Status, runtime.Optional));
    }

    [Fact]
    public void CanInstallNeedsAWingetSourceAndACompatibleCatalogEntry()
    {
        // Each false case breaks one condition: no winget id, the incompatible status text,
        // inventory-only, or disabled.
        Assert.False(new AppCatalogItem { Id = "riot" }.CanInstall);
        Assert.False(new AppCatalogItem { WingetId = "Nvidia.X", CompatibilityStatus = "No compatible con este PC" }.CanInstall);
        Assert.False(new AppCatalogItem { WingetId = "Microsoft.X", IsInventoryOnly = true }.CanInstall);
        Assert.False(new AppCatalogItem { WingetId = "Microsoft.X", Enabled = false }.CanInstall);
        // A status such as "No detectado" does not block installation; only the incompatible text
        // in the case above does.
        Assert.True(new AppCatalogItem { WingetId = "Microsoft.X", CompatibilityStatus = "No detectado" }.CanInstall);
    }

    [Fact]
    public void JsonNullsBecomeEmptyValuesAndEnabledDefaultsToTrue()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // The explicit JSON nulls must come out as "" and as an empty keyword list. Because
        // "enabled" is absent, Enabled must take its default of true.
        var items = JsonSerializer.Deserialize<List<AppCatalogItem>>(
            """[{"id":"x","Name":null,"wingetId":null,"detectionKeywords":null}]""", options)!;

        var item = Assert.Single(items);
        Assert.Equal("", item.Name);
        Assert.Empty(item.DetectionKeywords);
        Assert.True(item.Enabled);
        // With no source field in the JSON, SourceDisplayName falls back to "Sitio oficial".
        Assert.Equal("Sitio oficial", item.SourceDisplayName);
    }
}
