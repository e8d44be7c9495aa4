/*
 * Checks how PeripheralSoftwareResolverService.Resolve maps a device type, name and manufacturer
 * to an action. A catalog match must name an app id that exists in the shipped applications.json.
 * Other devices get a default action kind and an empty AppId.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class PeripheralSoftwareResolverServiceTests
{
    private readonly PeripheralSoftwareResolverService _resolver = new();

    [Theory]
    [InlineData("GPU", "NVIDIA GeForce RTX 4070", "NVIDIA GeForce RTX 4070", "nvidia-app")]
    [InlineData("Audio / Headset", "G935 Gaming Headset", "Fabricante no identificado", "logitech-ghub")]
    public void VendorsMapToTheirCatalogTool(string type, string name, string manufacturer, string appId)
    {
        // In the second row the manufacturer is not recognised, so the catalog match has to come
        // from the device name alone.
        var match = _resolver.Resolve(type, name, manufacturer);

        Assert.Equal("CatalogApp", match.ActionKind);
        Assert.Equal(appId, match.AppId);
        // The id is checked against the real catalog file, so the resolver cannot point at an app
        // that the catalog does not ship.
        Assert.Contains(CatalogFilesTests.LoadCatalog<AppCatalogItem>("applications.json"), app => app.Id == appId);
    }

    [Theory]
    [InlineData("Pantalla principal", "DELL U2723QE", "DisplaySettings")]
    [InlineData("Mouse", "HID-compliant mouse", "Drivers")]
    [InlineData("Red", "", "None")]
    [InlineData("Audio / Headset", "Realtek High Definition Audio", "None")]
    public void OtherDevicesGetTheirDefaultAction(string type, string name, string actionKind)
    {
        // Manufacturer is always empty here. A blank name and a generic onboard-audio name both
        // fall through to None.
        var match = _resolver.Resolve(type, name, "");

        Assert.Equal(actionKind, match.ActionKind);
        Assert.Equal("", match.AppId);
    }
}
