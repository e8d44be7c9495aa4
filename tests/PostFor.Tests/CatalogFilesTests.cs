/*
 * Checks the JSON catalogs that the build copies to the test output's catalogs folder. Ids must be
 * unique, and every id the code relies on must be present. Manufacturer tools must sit in their
 * category, and sources must use https with winget ids limited to a safe character set. Driver
 * source URLs must pass LinkValidationService. The id arrays below are the lists of record: adding
 * or renaming an app or tool means updating them, and the component list must match the file
 * exactly.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

/// <summary>
/// The catalogs shipped beside the executable (catalogs/*.json in the output folder).
/// </summary>
public sealed class CatalogFilesTests
{
    /// <summary>
    /// Each must exist in applications.json with the category "Herramienta de fabricante".
    /// </summary>
    private static readonly string[] ManufacturerTools =
    [
        "intel-dsa", "nvidia-app", "amd-software", "corsair-icue", "wd-dashboard", "asus-support", "logitech-ghub",
        "razer-synapse", "hyperx-ngenuity", "steelseries-gg", "asrock-support", "lenovo-vantage", "samsung-magician",
        "gigabyte-support", "acer-care-center", "crucial-storage-executive", "kingston-ssd-manager",
        "hp-support-assistant", "msi-support", "dell-supportassist"
    ];

    /// <summary>
    /// Each must exist in applications.json. Extra apps are allowed.
    /// </summary>
    private static readonly string[] Apps =
        ["chrome", "firefox", "brave", "steam", "discord", "epic", "riot", "battle-net", "spotify", "obs", "7zip", "vlc", "powertoys", "interception-driver"];

    /// <summary>
    /// Compared as the exact set of component ids, so extras, gaps and duplicates all fail.
    /// </summary>
    private static readonly string[] Components =
    [
        "vcredist", "vcredist-x86", "vcredist-2013-x64", "vcredist-2013-x86", "vcredist-2010-x64", "vcredist-2010-x86",
        "vcredist-2008-x64", "vcredist-2008-x86", "dotnet-desktop", "dotnet-runtime", "dotnet-sdk", "aspnet-runtime",
        "webview2", "directx", "openal", "xna", "physx", "physx-legacy", "java-jdk"
    ];

    /// <summary>
    /// Reads a catalog with the options MainWindow.LoadJsonCatalog uses.
    /// </summary>
    internal static List<T> LoadCatalog<T>(string fileName)
    {
        // The catalogs are read from the test output folder, not the source tree.
        var path = Path.Combine(AppContext.BaseDirectory, "catalogs", fileName);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), options)!;
    }

    [Fact]
    public void ApplicationsHoldEveryAppAndManufacturerToolTheCodeNames()
    {
        var apps = LoadCatalog<AppCatalogItem>("applications.json");

        // The distinct count ignores case, so "Steam" and "steam" would count as a duplicate.
        Assert.Equal(apps.Count, apps.Select(app => app.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(Apps, id => Assert.Contains(apps, app => app.Id == id));
        Assert.All(ManufacturerTools, id => Assert.Contains(apps, app => app.Id == id && app.Category == "Herramienta de fabricante"));
        AssertSources(apps);
    }

    [Fact]
    public void ComponentsHoldEveryIdTheProfilesUse()
    {
        var components = LoadCatalog<AppCatalogItem>("components.json");

        // Both sides are sorted, so the file order does not matter.
        Assert.Equal(Components.Order(), components.Select(component => component.Id).Order());
        AssertSources(components);
        // The versioned Visual C++ ids are found by keyword, then by architecture.
        Assert.Contains(components.Single(component => component.Id == "vcredist-2010-x64").DetectionKeywords,
            keyword => "Microsoft Visual C++ 2010  x64 Redistributable - 10.0.40219".Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void DriverSourcesPointAtOfficialVendorPages()
    {
        var sources = LoadCatalog<DriverSourceItem>("driverSources.json");
        var validator = new LinkValidationService();

        Assert.Contains(sources, source => source.Vendor == "NVIDIA");
        // The URL is passed as the failure message, so a failure names the offending entry.
        Assert.All(sources, source => Assert.True(validator.ValidateExactOfficialUrl(source.OfficialUrl).IsValid, source.OfficialUrl));
    }

    private static void AssertSources(IEnumerable<AppCatalogItem> items)
    {
        Assert.All(items, item =>
        {
            // Every entry needs an https official URL, even one with no winget id.
            Assert.StartsWith("https://", item.OfficialUrl);
            // The winget id goes straight into a command line, so it is limited to these characters.
            Assert.True(item.WingetId.Length == 0 || Regex.IsMatch(item.WingetId, @"^[\w.\-+]+$"), item.WingetId);
        });
    }
}
