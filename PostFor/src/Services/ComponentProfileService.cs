/*
 * Fills catalog components with Spanish-language descriptive metadata and an install status for
 * one profile, keyed on each component's lowercased id. ApplyProfile walks the list once.
 * Inventory-only items are frozen as installed. Every other item first gets family, kind,
 * descriptions and source label from ApplyMetadata, then a status and reason from
 * ApplyStatusForProfile, which overwrites the defaults that metadata set. The profile name selects
 * the recommended and optional sets, and ids outside both end as not required. Most text resolvers
 * test substrings in a fixed order, so the first matching rule wins.
 */
namespace PostFor.Services;

public sealed class ComponentProfileService
{
    /// <summary>
    /// Profile names shown to the user. These exact strings are also the keys in the profile
    /// switches below, so a name changed here but not there matches no branch, and every component
    /// ends as not required.
    /// </summary>
    public static readonly string[] Profiles =
    [
        "Uso normal",
        "Gaming",
        "Juegos antiguos",
        "Diseño / edición",
        "Desarrollo",
        "Máxima compatibilidad"
    ];

    /// <summary>
    /// Mutates each component in place and returns nothing, so callers read the results from the
    /// same objects.
    /// </summary>
    public void ApplyProfile(IEnumerable<AppCatalogItem> components, string profile)
    {
        foreach (var component in components)
        {
            // Inventory-only entries describe something already present: every flag is cleared,
            // including Enabled, and metadata is not refreshed, so no profile can select or
            // reclassify them.
            if (component.IsInventoryOnly)
            {
                component.Selected = false;
                component.Recommended = false;
                component.RecommendedByProfile = false;
                component.Optional = false;
                component.Enabled = false;
                component.Status = "Instalado";
                continue;
            }

            // Metadata must run first because it resets RecommendedByProfile, Optional and
            // ProfileReason, which the status step then sets for the chosen profile.
            ApplyMetadata(component);
            ApplyStatusForProfile(component, profile);
        }
    }

    private static void ApplyMetadata(AppCatalogItem item)
    {
        // string.Contains without a comparison is ordinal and case-sensitive, so the id is
        // lowercased to match the lowercase literals used by the resolvers.
        var id = item.Id.ToLowerInvariant();
        item.Family = ResolveFamily(id);
        item.FamilyDescription = ResolveFamilyDescription(id);
        item.UseCases = ResolveUseCases(id);
        item.RiskLevel = "Bajo";
        item.ComponentKind = ResolveKind(id);
        item.SimpleDescription = ResolveSimpleDescription(id);
        item.WhenToInstall = ResolveWhenToInstall(id);
        item.WhenNotToInstall = ResolveWhenNotToInstall(id);
        item.PerformanceImpact = ResolvePerformanceImpact(id);
        item.ProfileReason = "Se recomienda según el perfil elegido, no como instalación universal.";
        item.RecommendedByProfile = false;
        item.Optional = false;

        // An existing source label is kept. Only a blank one is derived: Microsoft / Winget when a
        // winget id is present, otherwise the official-site label.
        if (string.IsNullOrWhiteSpace(item.SourceLabel))
        {
            item.SourceLabel = string.IsNullOrWhiteSpace(item.WingetId)
                ? "Sitio oficial"
                : "Microsoft / Winget";
        }
    }

    private static void ApplyStatusForProfile(AppCatalogItem item, string profile)
    {
        // Any status beginning with Instalad, in any case, counts as installed and is normalized
        // to the single label Instalado. Such items are never recommended or optional, whatever
        // the profile.
        if (item.Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase))
        {
            item.RecommendedByProfile = false;
            item.Optional = false;
            item.ProfileReason = "Ya está instalado y no requiere acción.";
            item.Status = "Instalado";
            return;
        }

        var id = item.Id.ToLowerInvariant();
        // The two sets are evaluated independently and recommended is checked first, so it takes
        // precedence. Example: under Gaming, vcredist-2008-x86 is in neither set and ends as No
        // requerido.
        var recommended = IsRecommendedForProfile(id, profile);
        var optional = IsOptionalForProfile(id, profile);

        item.RecommendedByProfile = recommended;
        item.Optional = optional;

        if (recommended)
        {
            item.Status = ResolveRecommendedStatus(id, profile);
            // Máxima compatibilidad gets a reason warning that its wide set is not all needed;
            // other profiles name the profile in the reason.
            item.ProfileReason = profile.Equals("Máxima compatibilidad", StringComparison.OrdinalIgnoreCase)
                ? "Este perfil instala más dependencias para reducir errores, pero no todas son necesarias para todos los usuarios."
                : $"Recomendado para el perfil {profile}.";
            return;
        }

        if (optional)
        {
            // Optional items are labelled by kind, legacy ids first, then development ids, else
            // plain optional. For example, java-jdk under Máxima compatibilidad becomes Para
            // desarrollo.
            item.Status = IsLegacy(id) ? "Para juegos antiguos" : IsDevelopment(id) ? "Para desarrollo" : "Opcional";
            item.ProfileReason = "No es obligatorio. Instálalo solo si un juego, programa o flujo de trabajo lo pide.";
            return;
        }

        item.Status = "No requerido";
        item.ProfileReason = "No hay una razón clara para instalarlo en este perfil.";
    }

    /// <summary>
    /// Profile keys are matched exactly and case-sensitively by the switch, and an unknown profile
    /// falls to false. Máxima compatibilidad is the inverse of its own optional list: every id
    /// except the four development and server runtimes is recommended.
    /// </summary>
    private static bool IsRecommendedForProfile(string id, string profile) => profile switch
    {
        "Uso normal" => IsCurrentVisualCpp(id) || IsExact(id, "dotnet-desktop", "webview2"),
        "Gaming" => IsCurrentVisualCpp(id) || IsExact(id, "dotnet-desktop", "vcredist-2013-x64", "vcredist-2013-x86", "directx", "webview2"),
        "Juegos antiguos" => IsExact(id,
            "directx", "openal", "xna", "physx-legacy",
            "vcredist-2013-x64", "vcredist-2013-x86",
            "vcredist-2010-x64", "vcredist-2010-x86",
            "vcredist-2008-x64", "vcredist-2008-x86"),
        "Diseño / edición" => IsCurrentVisualCpp(id) || IsExact(id, "dotnet-desktop", "webview2"),
        "Desarrollo" => IsExact(id, "dotnet-sdk", "java-jdk"),
        "Máxima compatibilidad" => !IsExact(id, "java-jdk", "aspnet-runtime", "dotnet-sdk", "dotnet-runtime"),
        _ => false
    };

    /// <summary>
    /// Optional sets for each profile. Under Juegos antiguos the current Visual C++ pair is only
    /// optional, while the older generations are recommended.
    /// </summary>
    private static bool IsOptionalForProfile(string id, string profile) => profile switch
    {
        "Uso normal" => IsExact(id, "directx", "dotnet-runtime"),
        "Gaming" => IsExact(id, "openal", "xna", "physx", "physx-legacy", "dotnet-runtime"),
        "Juegos antiguos" => IsCurrentVisualCpp(id) || IsExact(id, "physx", "webview2"),
        "Diseño / edición" => IsExact(id, "dotnet-runtime", "aspnet-runtime"),
        "Desarrollo" => IsCurrentVisualCpp(id) || IsExact(id, "webview2"),
        "Máxima compatibilidad" => IsExact(id, "java-jdk", "aspnet-runtime", "dotnet-sdk", "dotnet-runtime"),
        _ => false
    };

    /// <summary>
    /// Rules run in order and the first match wins. The current Visual C++ pair is Necesario in
    /// every profile except Juegos antiguos. Example: vcredist-2013-x64 under Gaming misses the
    /// first two rules, then matches IsLegacy through vcredist-2013 and returns Para juegos
    /// antiguos before the Gaming rule is reached. webview2 under Uso normal falls through to Para
    /// programas.
    /// </summary>
    private static string ResolveRecommendedStatus(string id, string profile)
    {
        if ((id.Equals("vcredist", StringComparison.OrdinalIgnoreCase) ||
             id.Equals("vcredist-x86", StringComparison.OrdinalIgnoreCase)) &&
            !profile.Equals("Juegos antiguos", StringComparison.OrdinalIgnoreCase))
        {
            return "Necesario";
        }

        if (profile.Equals("Desarrollo", StringComparison.OrdinalIgnoreCase) || IsDevelopment(id)) return "Para desarrollo";
        if (profile.Equals("Juegos antiguos", StringComparison.OrdinalIgnoreCase) || IsLegacy(id)) return "Para juegos antiguos";
        if (profile.Equals("Gaming", StringComparison.OrdinalIgnoreCase) || id.Contains("directx")) return "Para juegos";
        if (id.Contains("dotnet") || id.Contains("webview")) return "Para programas";
        return "Recomendado";
    }

    /// <summary>
    /// First match wins, so every vcredist id, old generations included, lands in the Visual C++
    /// family before the legacy test. Plain physx joins the legacy family through its own substring
    /// test.
    /// </summary>
    internal static string ResolveFamily(string id)
    {
        if (id.Contains("vcredist")) return "Visual C++ Redistributables";
        if (id.Contains("dotnet") || id.Contains("aspnet")) return ".NET";
        if (IsLegacy(id) || id.Contains("physx")) return "Compatibilidad para juegos antiguos";
        if (id.Contains("webview")) return "Apps modernas";
        if (IsDevelopment(id)) return "Desarrollo";
        return "Otros componentes";
    }

    /// <summary>
    /// Uses the same rule order as ResolveFamily, so each description pairs with its family name.
    /// </summary>
    private static string ResolveFamilyDescription(string id)
    {
        if (id.Contains("vcredist")) return "La versión actual x64 y x86 se complementan; las antiguas solo se instalan si hacen falta";
        if (id.Contains("dotnet") || id.Contains("aspnet")) return "Plataforma necesaria para aplicaciones modernas";
        if (IsLegacy(id) || id.Contains("physx")) return "Componentes para títulos clásicos y funciones heredadas";
        if (id.Contains("webview")) return "Dependencias usadas por aplicaciones modernas";
        if (IsDevelopment(id)) return "Runtimes para programación y herramientas técnicas";
        return "Dependencias oficiales adicionales";
    }

    /// <summary>
    /// Kinds test individual substrings rather than IsLegacy. As a result, physx-legacy takes the
    /// PhysX kind and old vcredist ids take the Microsoft runtime kind.
    /// </summary>
    private static string ResolveKind(string id)
    {
        if (id.Contains("vcredist")) return "Runtime Microsoft";
        if (id.Contains("dotnet") || id.Contains("aspnet")) return "Runtime .NET";
        if (id.Contains("directx")) return "Compatibilidad de juegos";
        if (id.Contains("webview")) return "Runtime web";
        if (id.Contains("openal")) return "Audio para juegos antiguos";
        if (id.Contains("xna")) return "Framework de juegos";
        if (id.Contains("physx")) return "Compatibilidad NVIDIA PhysX";
        if (IsDevelopment(id)) return "Herramienta de desarrollo";
        return "Dependencia";
    }

    /// <summary>
    /// Order matters. dotnet-desktop and dotnet-runtime are separated before the development rule,
    /// and directx is caught as Compatibilidad before the legacy rule. openal, for example, reaches
    /// that legacy rule and returns Juegos antiguos.
    /// </summary>
    internal static string ResolveUseCases(string id)
    {
        if (id.Contains("vcredist")) return "Juegos y programas";
        if (id.Contains("dotnet-desktop")) return "Apps modernas";
        if (id.Contains("dotnet-runtime")) return "Apps .NET";
        if (id.Contains("aspnet") || id.Contains("dotnet-sdk") || IsDevelopment(id)) return "Desarrollo";
        if (id.Contains("directx")) return "Compatibilidad";
        if (id.Contains("webview")) return "Apps modernas";
        if (IsLegacy(id) || id.Contains("physx")) return "Juegos antiguos";
        return "Compatibilidad";
    }

    private static string ResolveSimpleDescription(string id)
    {
        // The current x64 and x86 ids are matched exactly before the generic vcredist test, so
        // only older generations get the previous-version text.
        if (id.Equals("vcredist", StringComparison.OrdinalIgnoreCase))
            return "Bibliotecas de Microsoft para programas de 64 bits. En Windows de 64 bits se recomienda junto con x86 porque muchas apps y juegos siguen siendo de 32 bits.";
        if (id.Equals("vcredist-x86", StringComparison.OrdinalIgnoreCase))
            return "Bibliotecas de Microsoft para programas de 32 bits. También son útiles en Windows de 64 bits y pueden convivir con x64 sin conflicto.";
        if (id.Contains("vcredist"))
            return "Versión anterior de Visual C++ que algunos programas específicos todavía necesitan. No sustituye ni es sustituida por otra generación.";
        if (id.Contains("dotnet-desktop"))
            return ".NET Desktop Runtime permite ejecutar muchas aplicaciones modernas de escritorio.";
        if (id.Contains("dotnet-runtime"))
            return ".NET Runtime permite ejecutar aplicaciones creadas con .NET.";
        if (id.Contains("aspnet"))
            return "ASP.NET Core Runtime se usa principalmente para herramientas web y desarrollo.";
        if (id.Contains("dotnet-sdk"))
            return ".NET SDK sirve para crear y compilar aplicaciones. No es necesario para usuarios normales.";
        if (id.Contains("directx"))
            return "Algunos juegos antiguos necesitan componentes de DirectX que no vienen completos con Windows moderno.";
        if (id.Contains("webview"))
            return "Muchas apps modernas usan WebView2 para mostrar contenido web dentro de la aplicación.";
        if (id.Contains("openal"))
            return "Algunos juegos antiguos usan OpenAL para reproducir sonido.";
        if (id.Contains("xna"))
            return "Algunos juegos antiguos o independientes fueron creados con XNA y pueden necesitarlo para iniciar.";
        if (id.Contains("physx"))
            return "Algunos juegos, sobre todo antiguos, usan PhysX. No siempre hace falta instalarlo.";
        if (id.Contains("java"))
            return "Java permite ejecutar herramientas y programas creados para esa plataforma.";
        return "Dependencia oficial usada por algunos programas.";
    }

    private static string ResolveWhenToInstall(string id)
    {
        // Only the current pair gets the install-together advice; older vcredist ids fall to the
        // next rule.
        if (IsCurrentVisualCpp(id))
            return "Después de formatear, instala el par x64 y x86 en Windows de 64 bits. PostFor bloqueará x64 si Windows es de 32 bits.";
        if (id.Contains("vcredist"))
            return "Solo cuando el perfil elegido, un juego o un programa necesite específicamente esta versión anterior.";
        if (id.Contains("directx")) return "Si usas juegos, especialmente títulos antiguos.";
        if (id.Contains("webview")) return "Si una app moderna no abre bien o muestra paneles web vacíos.";
        if (IsLegacy(id) || id.Contains("physx")) return "Si juegas títulos antiguos que lo piden.";
        if (IsDevelopment(id) || id.Contains("aspnet") || id.Contains("dotnet-sdk"))
            return "Si desarrollas software o una herramienta de desarrollo lo solicita.";
        return "Cuando un programa lo pida o el perfil seleccionado lo recomiende.";
    }

    private static string ResolveWhenNotToInstall(string id)
    {
        // Development runtimes are checked before legacy ones; everything else gets the generic
        // reinstall note.
        if (IsDevelopment(id) || id.Contains("aspnet") || id.Contains("dotnet-sdk"))
            return "No lo instales en uso normal si no programas.";
        if (IsLegacy(id) || id.Contains("physx")) return "No lo instales si no juegas títulos antiguos o ningún juego lo solicita.";
        return "No hace falta reinstalarlo si ya aparece como instalado y el PC funciona bien.";
    }

    private static string ResolvePerformanceImpact(string id)
    {
        // Only the SDK and JDK are described as taking space, and webview gets its own note.
        // Everything else is treated as a library loaded on demand.
        if (id.Contains("dotnet-sdk") || id.Contains("java-jdk"))
            return "No se abre por sí solo con Windows, pero ocupa espacio y solo aporta valor para desarrollo.";
        if (id.Contains("webview"))
            return "Solo lo usan las aplicaciones que muestran contenido web; no debe consumir recursos de forma continua por sí solo.";
        return "Es una biblioteca de compatibilidad: no se abre al iniciar Windows y solo se carga cuando un programa la necesita.";
    }

    /// <summary>
    /// Substring match, so any id containing one of these terms counts, such as vcredist-2013-x86
    /// through vcredist-2013.
    /// </summary>
    private static bool IsLegacy(string id) => IsAny(id, "directx", "openal", "xna", "vcredist-2013", "vcredist-2010", "vcredist-2008", "physx-legacy");
    /// <summary>
    /// Also substring-based: java-jdk counts through java.
    /// </summary>
    private static bool IsDevelopment(string id) => IsAny(id, "java", "node", "python", "git");
    /// <summary>
    /// The current Visual C++ pair is identified by exact id, unlike the older generations.
    /// </summary>
    private static bool IsCurrentVisualCpp(string id) => IsExact(id, "vcredist", "vcredist-x86");
    private static bool IsExact(string value, params string[] ids) =>
        ids.Any(id => value.Equals(id, StringComparison.OrdinalIgnoreCase));
    private static bool IsAny(string value, params string[] terms) =>
        terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
