/*
 * Checks that InstalledComponentInventoryService.Discover turns uninstall entries into one item
 * per component identity and ignores applications that are not components.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class InstalledComponentInventoryServiceTests
{
    private static InstalledAppInfo Entry(string name, string version, string publisher = "Microsoft Corporation") =>
        new(name, version, publisher, "", "", "", "Registro Uninstall");

    [Fact]
    public void UninstallInventoryIsReducedToComponentIdentities()
    {
        var inventory = new[]
        {
            Entry("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.36.32532", "14.36.32532.0"),
            Entry("Microsoft Visual C++ 2022 X64 Minimum Runtime - 14.38.33135", "14.38.33135"),
            Entry("Steam", "2.10.91.91", "Valve Corporation"),
            Entry("Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.38.33135", "14.38.33135.0"),
            Entry("Microsoft Windows Desktop Runtime - 8.0.11 (x64)", "64.44.23423"),
            Entry("Microsoft .NET Host - 8.0.11 (x64)", "64.44.23423"),
            Entry("Java 8 Update 401 (64-bit)", "8.0.4010.10", "Oracle Corporation"),
            Entry("NVIDIA PhysX System Software 9.23.1019", "9.23.1019", "NVIDIA Corporation")
        };

        // Two redistributable versions and the minimum runtime collapse into one item, the desktop
        // runtime and the host share one identity, and the non-component entry is dropped. Four
        // identities remain.
        var found = new InstalledComponentInventoryService().Discover(inventory);

        Assert.Equal(["vcredist-2015-2022-x64", "dotnet-desktop-8-x64", "java-jre-8-x64", "physx"], found.Select(item => item.Identity));
        var visualCpp = found[0];
        // The item keeps the highest version, in its four-part form, rather than the first one
        // seen.
        Assert.Equal("14.38.33135.0", visualCpp.InstalledVersion);
        Assert.Equal("Visual C++ Redistributables", visualCpp.Family);
        Assert.Equal("Registro Uninstall", visualCpp.DetectionSource);
        Assert.Equal("Compatibilidad para juegos antiguos", found[3].Family);
        // Every item carries non-blank removal advice.
        Assert.All(found, item => Assert.False(string.IsNullOrWhiteSpace(item.RemovalAdvice)));
    }

    [Fact]
    public void OneEntryGivesTheSameIdentityAsTheWholeInventory()
    {
        // An entry's identity must not depend on the rest of the inventory, so an unrelated
        // browser entry next to it changes nothing.
        var entry = Entry("Microsoft ASP.NET Core 8.0.11 - Shared Framework (x86)", "8.0.11.24521");
        var service = new InstalledComponentInventoryService();

        var alone = Assert.Single(service.Discover([entry]));
        var inInventory = service.Discover([Entry("Brave", "131.1.73.97", "Brave Software Inc"), entry]);

        Assert.Equal("aspnet-runtime-8-x86", alone.Identity);
        Assert.Equal(alone.Identity, Assert.Single(inInventory).Identity);
        Assert.Equal(".NET", alone.Family);
    }
}
