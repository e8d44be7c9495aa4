/*
 * Tests ComponentCompatibilityPolicy on the current Visual C++ x64/x86 pair. On 32-bit Windows a
 * pending x64 package is marked incompatible and stripped of its recommendation and install
 * option, while installed items keep their status. GetRecommendedSelection returns the pair
 * together on 64-bit Windows. MatchesInstalledArchitecture checks that an installed display name
 * matches the architecture the id implies.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class ComponentCompatibilityPolicyTests
{
    /// <summary>
    /// Each test builds a fresh pair with both entries not installed.
    /// </summary>
    private static List<AppCatalogItem> CurrentVisualCppPair() =>
    [
        new() { Id = "vcredist", WingetId = "Microsoft.VCRedist.2015+.x64", IsComponentCatalog = true, Status = "No instalado" },
        new() { Id = "vcredist-x86", WingetId = "Microsoft.VCRedist.2015+.x86", IsComponentCatalog = true, Status = "No instalado" }
    ];

    [Fact]
    public void On32BitWindowsThePendingX64PackageIsBlocked()
    {
        var components = CurrentVisualCppPair();
        var policy = new ComponentCompatibilityPolicy(is64BitOs: false);
        // The profile runs first, so the policy has to undo the x64 recommendation it sets.
        new ComponentProfileService().ApplyProfile(components, "Uso normal");

        // Applying the policy twice must give the same result as applying it once.
        policy.Apply(components);
        policy.Apply(components);

        var x64 = components[0];
        Assert.False(x64.IsCompatibleArchitecture);
        Assert.False(x64.CanInstall);
        Assert.False(x64.RecommendedByProfile);
        Assert.Equal("No compatible con Windows de 32 bits", x64.Status);
        Assert.Equal("x64", x64.ArchitectureDisplay);
        // Only the x86 package remains in the selection.
        Assert.Equal(new[] { components[1] }, policy.GetRecommendedSelection(components));
    }

    [Fact]
    public void InstalledItemsKeepTheirState()
    {
        var components = CurrentVisualCppPair();
        // An installed x64 entry keeps "Instalado" even on a 32-bit system.
        components[0].Status = "Instalado";

        new ComponentCompatibilityPolicy(is64BitOs: false).Apply(components);

        Assert.Equal("Instalado", components[0].Status);
    }

    [Fact]
    public void On64BitWindowsTheCurrentPairIsSelectedTogether()
    {
        var components = CurrentVisualCppPair();
        var policy = new ComponentCompatibilityPolicy(is64BitOs: true);
        policy.Apply(components);
        // Only x64 is flagged, yet both come back, because the pair is selected together.
        components[0].RecommendedByProfile = true;

        Assert.Equal(components, policy.GetRecommendedSelection(components));
        Assert.True(components[0].IsCompatibleArchitecture);
    }

    /// <summary>
    /// The plain "vcredist" id means x64. An id without an architecture suffix, such as "steam",
    /// accepts any name.
    /// </summary>
    [Theory]
    [InlineData("vcredist-x86", "Microsoft Visual C++ 2015-2022 Redistributable (x86)", true)]
    [InlineData("vcredist-x86", "Microsoft Visual C++ 2015-2022 Redistributable (x64)", false)]
    [InlineData("vcredist", "Microsoft Visual C++ 2015-2022 Redistributable (x86)", false)]
    [InlineData("vcredist-2010-x64", "Microsoft Visual C++ 2010  x64 Redistributable", true)]
    [InlineData("steam", "Steam (x86)", true)]
    public void InstalledEntriesMustMatchTheIdArchitecture(string id, string displayName, bool expected)
    {
        Assert.Equal(expected, ComponentCompatibilityPolicy.MatchesInstalledArchitecture(id, displayName));
    }
}
