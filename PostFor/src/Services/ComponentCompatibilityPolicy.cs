namespace PostFor.Services;

/// <summary>
/// Decides which catalog components fit the Windows architecture. x64 packages are blocked on a
/// 32-bit Windows, and the current Visual C++ x64/x86 pair is selected together. Apply runs right
/// after ComponentProfileService.ApplyProfile and gives the same result when run again.
/// </summary>
public sealed class ComponentCompatibilityPolicy
{
    private const string CurrentVisualCppX64 = "vcredist";
    private const string CurrentVisualCppX86 = "vcredist-x86";

    private readonly bool _is64BitOs;

    public ComponentCompatibilityPolicy() : this(Environment.Is64BitOperatingSystem)
    {
    }

    internal ComponentCompatibilityPolicy(bool is64BitOs)
    {
        _is64BitOs = is64BitOs;
    }

    public void Apply(IEnumerable<AppCatalogItem> components)
    {
        foreach (var component in components)
        {
            if (component.IsInventoryOnly) continue;

            var id = component.Id.ToLowerInvariant();
            var isX64 = IsX64Id(id);
            var isX86 = IsX86Id(id);
            var compatible = !isX64 || _is64BitOs;
            component.IsCompatibleArchitecture = compatible;
            component.ArchitectureDisplay = isX64 ? "x64" : isX86 ? "x86" : "Independiente de la arquitectura";
            component.SelectionRelationship = id switch
            {
                CurrentVisualCppX64 => "Se instala junto con la versión x86; en Windows de 64 bits se recomiendan ambas.",
                CurrentVisualCppX86 when _is64BitOs => "Se instala junto con la versión x64; en Windows de 64 bits se recomiendan ambas.",
                CurrentVisualCppX86 => "En Windows de 32 bits solo se instala la versión x86.",
                _ => "Independiente"
            };

            // An installed item keeps its state; only pending x64 packages are blocked.
            if (compatible || component.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
            {
                component.CompatibilityNotice = "";
                continue;
            }

            component.RecommendedByProfile = false;
            component.Optional = false;
            component.Selected = false;
            component.Status = "No compatible con Windows de 32 bits";
            component.CompatibilityNotice = "Este paquete es de 64 bits y Windows es de 32 bits. PostFor no lo instalará; usa la versión x86.";
        }
    }

    /// <summary>
    /// The installable items the profile recommends, in catalog order. When one half of the
    /// current Visual C++ pair is chosen, the other half is added if it can be installed too.
    /// </summary>
    public IReadOnlyList<AppCatalogItem> GetRecommendedSelection(IEnumerable<AppCatalogItem> components)
    {
        var all = components.ToList();
        var chosen = all
            .Where(item => item.RecommendedByProfile && item.CanInstall && item.Enabled && !item.IsInventoryOnly)
            .ToHashSet();

        foreach (var (first, second) in new[] { (CurrentVisualCppX64, CurrentVisualCppX86), (CurrentVisualCppX86, CurrentVisualCppX64) })
        {
            if (!chosen.Any(item => item.Id.Equals(first, StringComparison.OrdinalIgnoreCase))) continue;
            var partner = all.FirstOrDefault(item => item.Id.Equals(second, StringComparison.OrdinalIgnoreCase) && item.CanInstall);
            if (partner is not null) chosen.Add(partner);
        }

        return all.Where(chosen.Contains).ToList();
    }

    /// <summary>
    /// True when an installed entry's display name fits the architecture of the catalog id.
    /// Ids without an architecture (every app, .NET, WebView2...) always match.
    /// </summary>
    public static bool MatchesInstalledArchitecture(string catalogId, string installedDisplayName)
    {
        var id = catalogId.ToLowerInvariant();
        var name = installedDisplayName.ToLowerInvariant();
        if (IsX86Id(id))
            return (name.Contains("x86") || name.Contains("32-bit")) && !name.Contains("x64");
        if (IsX64Id(id))
            return (name.Contains("x64") || name.Contains("amd64") || name.Contains("64-bit")) && !name.Contains("x86");
        return true;
    }

    private static bool IsX64Id(string id) => id == CurrentVisualCppX64 || id.EndsWith("-x64", StringComparison.Ordinal);

    private static bool IsX86Id(string id) => id.EndsWith("-x86", StringComparison.Ordinal);
}
