/*
 * Turns uninstall-inventory entries into a deduplicated list of runtime and redistributable rows.
 * Discover passes each entry's display name to Recognize, which lowercases it and tries an ordered
 * chain of substring rules. A matching rule builds an identity from a family key, an optional year
 * or version and an optional architecture suffix, and names that match no rule are dropped. Family
 * and use cases are then looked up by that identity. Rows that share an identity collapse into one
 * slot, chosen by CompareVersions, and the output keeps the order in which each identity was first
 * seen.
 */
using System.Text.RegularExpressions;

namespace PostFor.Services;

/// <summary>
/// A runtime or redistributable found in the Windows uninstall inventory. Identity is a stable
/// lowercase key built from the entry alone, without the patch version.
/// </summary>
public sealed record DetectedComponentInfo(
    string Identity,
    string Name,
    string Family,
    string UseCases,
    string InstalledVersion,
    string Publisher,
    string InstallLocation,
    string DetectionSource,
    string Description,
    string Recommendation,
    string RemovalAdvice);

/// <summary>
/// Picks the runtimes and redistributables (Visual C++, .NET, WebView2, DirectX, OpenAL, XNA,
/// PhysX, Java, VSTO) out of the uninstall inventory and ignores everything else. Entries that
/// share an identity (the same package seen in several registry views) are merged, keeping the
/// highest version. Family and use cases come from ComponentProfileService, so detected rows join
/// the same groups as the catalog components.
/// </summary>
public sealed class InstalledComponentInventoryService
{
    /// <summary>
    /// Advice pairs: the Keep texts go to end-user runtimes and the Developer texts to SDKs, JDKs
    /// and the ASP.NET Core runtime, selected by Recognition.DeveloperTool.
    /// </summary>
    private const string KeepAdvice = "Consérvalo: algún programa puede depender de esta versión.";
    private const string KeepRemoval = "No lo desinstales sin identificar qué programa lo usa.";
    private const string DeveloperAdvice = "Consérvalo si desarrollas software o alguna herramienta lo pide.";
    private const string DeveloperRemoval = "Si no programas y ninguna herramienta lo usa, puedes desinstalarlo desde Configuración de Windows.";

    /// <summary>
    /// Matches whole-word years from 2000 to 2099 and is used only for Visual C++ names, which may
    /// carry two of them.
    /// </summary>
    private static readonly Regex YearPattern = new(@"\b(20\d\d)\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the first dotted pair in a name: Major takes group 1 and MajorMinor the full match,
    /// so "4.8.1" gives "4" or "4.8".
    /// </summary>
    private static readonly Regex MajorMinorPattern = new(@"(\d+)\.(\d+)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the first run of digits anywhere in the name and supplies the Java major, so "java 8
    /// update 401" gives "8".
    /// </summary>
    private static readonly Regex NumberPattern = new(@"\d+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Holds only what can be known from the name; version, publisher and location come from the
    /// inventory entry in Discover.
    /// </summary>
    private sealed record Recognition(string Identity, string Name, string Description, bool DeveloperTool);

    public IReadOnlyList<DetectedComponentInfo> Discover(IEnumerable<InstalledAppInfo> inventory)
    {
        var found = new List<DetectedComponentInfo>();
        // found holds one row per identity, and positions maps each identity to its index there,
        // so a repeat updates that row in place and first-seen order is kept.
        var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in inventory)
        {
            var recognition = Recognize(entry.Name);
            if (recognition is null) continue;

            // Version, publisher and location are trimmed, so whitespace-only values become empty
            // and count as missing in the merge below.
            var candidate = new DetectedComponentInfo(
                recognition.Identity,
                recognition.Name,
                ComponentProfileService.ResolveFamily(recognition.Identity),
                ComponentProfileService.ResolveUseCases(recognition.Identity),
                entry.Version.Trim(),
                entry.Publisher.Trim(),
                entry.InstallLocation.Trim(),
                entry.DetectionSource,
                recognition.Description,
                recognition.DeveloperTool ? DeveloperAdvice : KeepAdvice,
                recognition.DeveloperTool ? DeveloperRemoval : KeepRemoval);

            if (!positions.TryGetValue(candidate.Identity, out var position))
            {
                positions[candidate.Identity] = found.Count;
                found.Add(candidate);
                continue;
            }

            // For a duplicate identity the higher version wins. A tie keeps the stored row because
            // the comparison must be strictly positive, and an unparsable version loses to a
            // parsable one. Example: with 14.38.33135 stored, an arriving 14.40.33810 replaces it.
            var current = found[position];
            var kept = CompareVersions(candidate.InstalledVersion, current.InstalledVersion) > 0 ? candidate : current;
            var other = ReferenceEquals(kept, candidate) ? current : candidate;
            // The winner takes the publisher or install location from the loser only where its own
            // is blank, so a registry view that lacks those fields does not erase them.
            found[position] = kept with
            {
                Publisher = string.IsNullOrWhiteSpace(kept.Publisher) ? other.Publisher : kept.Publisher,
                InstallLocation = string.IsNullOrWhiteSpace(kept.InstallLocation) ? other.InstallLocation : kept.InstallLocation
            };
        }

        return found;
    }

    private static Recognition? Recognize(string displayName)
    {
        // Every rule below tests this lowercased text, so matching ignores case, and a null or
        // blank name is never recognized.
        var name = (displayName ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0) return null;
        var arch = ResolveArchitecture(name);
        // Architecture goes into the identity as "-x64" and into the name as " (x64)", so the x86
        // and x64 copies of one runtime stay separate rows.
        var archSuffix = arch.Length == 0 ? "" : "-" + arch;
        var archText = arch.Length == 0 ? "" : $" ({arch})";

        // Only the redistributable itself counts; its "Minimum Runtime" and "Additional Runtime"
        // sub-entries do not carry the word.
        if (name.Contains("visual c++") && name.Contains("redistributable"))
        {
            // Example: "microsoft visual c++ 2015-2022 redistributable (x64) - 14.40.33810" gives
            // years "2015-2022" and identity "vcredist-2015-2022-x64". Distinct keeps a repeated
            // year from appearing twice.
            var years = string.Join("-", YearPattern.Matches(name).Select(match => match.Value).Distinct());
            var yearKey = years.Length == 0 ? "" : "-" + years;
            var yearText = years.Length == 0 ? "" : " " + years;
            return new Recognition($"vcredist{yearKey}{archSuffix}", $"Microsoft Visual C++{yearText} Redistributable{archText}",
                "Bibliotecas de Microsoft Visual C++ que usan los juegos y programas creados con esa versión.", false);
        }

        if (name.Contains("webview2"))
            return new Recognition("webview2", "Microsoft Edge WebView2 Runtime",
                "Permite que las apps modernas muestren contenido web dentro de su ventana.", false);

        if (name.Contains("windows desktop runtime") || name.Contains(".net desktop runtime"))
        {
            // Example: "microsoft windows desktop runtime - 8.0.11 (x64)" gives major "8",
            // identity "dotnet-desktop-8-x64" and name ".NET Desktop Runtime 8 (x64)". With no
            // dotted number, both version parts are left out.
            var major = Major(name);
            return new Recognition($"dotnet-desktop{Key(major)}{archSuffix}", $".NET Desktop Runtime{Text(major)}{archText}",
                "Permite ejecutar aplicaciones de escritorio creadas con .NET.", false);
        }

        // This rule runs before the plain .NET runtime rule because "asp.net core runtime" also
        // contains ".net core runtime" and would otherwise be filed there.
        if (name.Contains("asp.net core") && (name.Contains("shared framework") || name.Contains("runtime")))
        {
            var major = Major(name);
            return new Recognition($"aspnet-runtime{Key(major)}{archSuffix}", $"ASP.NET Core Runtime{Text(major)}{archText}",
                "Runtime para aplicaciones y herramientas web creadas con ASP.NET Core.", true);
        }

        if (name.Contains(".net sdk") || name.Contains(".net core sdk"))
        {
            var major = Major(name);
            return new Recognition($"dotnet-sdk{Key(major)}{archSuffix}", $".NET SDK{Text(major)}{archText}",
                "Herramientas para crear y compilar aplicaciones .NET.", true);
        }

        if (name.Contains(".net runtime") || name.Contains(".net core runtime"))
        {
            var major = Major(name);
            return new Recognition($"dotnet-runtime{Key(major)}{archSuffix}", $".NET Runtime{Text(major)}{archText}",
                "Permite ejecutar aplicaciones creadas con .NET.", false);
        }

        // Framework identities use major.minor and no architecture, so "microsoft .net framework
        // 4.8.1" becomes "dotnet-framework-4.8".
        if (name.Contains(".net framework") && !ContainsAny(name, "targeting pack", "multi-targeting", "sdk", "language pack"))
        {
            var version = MajorMinor(name);
            return new Recognition($"dotnet-framework{Key(version)}", $".NET Framework{Text(version)}",
                "Plataforma clásica de Windows que usan muchos programas de escritorio.", false);
        }

        if (name.Contains("directx") && !name.Contains("sdk"))
            return new Recognition("directx", "DirectX",
                "Componentes gráficos y de sonido que usan algunos juegos, sobre todo antiguos.", false);

        if (name.Contains("openal"))
            return new Recognition("openal", "OpenAL",
                "Biblioteca de sonido que usan algunos juegos antiguos.", false);

        if (name.Contains("xna framework"))
        {
            var version = MajorMinor(name);
            return new Recognition($"xna-framework{Key(version)}", $"Microsoft XNA Framework{Text(version)}",
                "Framework con el que se crearon algunos juegos antiguos o independientes.", false);
        }

        if (name.Contains("physx"))
        {
            // A name containing "legacy" gets its own identity, so the legacy package and the
            // current system software are listed separately.
            return name.Contains("legacy")
                ? new Recognition("physx-legacy", "NVIDIA PhysX (Legacy)", "Física de NVIDIA PhysX que piden algunos juegos antiguos.", false)
                : new Recognition("physx", "NVIDIA PhysX System Software", "Física de NVIDIA PhysX que usan algunos juegos.", false);
        }

        if (name.Contains("java") || name.Contains("openjdk") || name.Contains("temurin"))
        {
            // The updater entry is never listed. The JDK test runs before the JRE test, so "java
            // se development kit 21.0.2 (64-bit)" becomes "java-jdk-21-x64".
            if (name.Contains("auto updater")) return null;
            var major = NumberPattern.Match(name) is { Success: true } number ? number.Value : "";
            if (ContainsAny(name, "jdk", "development kit"))
                return new Recognition($"java-jdk{Key(major)}{archSuffix}", $"Java JDK{Text(major)}{archText}",
                    "Kit de desarrollo de Java para crear y ejecutar programas Java.", true);
            if (name.Contains("java") && ContainsAny(name, "update", "runtime environment", "jre"))
                return new Recognition($"java-jre{Key(major)}{archSuffix}", $"Java{Text(major)}{archText}",
                    "Permite ejecutar programas creados para Java.", false);
            // Names without a JDK marker, and names that lack "java" or an update, runtime
            // environment or jre marker, return null here, so no later rule sees them.
            return null;
        }

        if (name.Contains("tools for office runtime") && !name.Contains("language pack"))
            return new Recognition($"vsto-runtime{archSuffix}", $"Visual Studio Tools for Office Runtime{archText}",
                "Permite que funcionen complementos de Microsoft Office.", false);

        return null;
    }

    private static string ResolveArchitecture(string name)
    {
        // The first match wins: arm64, then the 64-bit spellings, then the 32-bit spellings. A
        // name with none of them gets no suffix.
        if (name.Contains("arm64")) return "arm64";
        if (ContainsAny(name, "x64", "amd64", "64-bit", "64 bits")) return "x64";
        if (ContainsAny(name, "x86", "32-bit", "32 bits")) return "x86";
        return "";
    }

    private static string Major(string name) => MajorMinorPattern.Match(name) is { Success: true } match ? match.Groups[1].Value : "";

    private static string MajorMinor(string name) => MajorMinorPattern.Match(name) is { Success: true } match ? match.Value : "";

    /// <summary>
    /// Key and Text add a separator only for a non-empty part, so a missing version leaves no
    /// trailing dash or space.
    /// </summary>
    private static string Key(string part) => part.Length == 0 ? "" : "-" + part;

    private static string Text(string part) => part.Length == 0 ? "" : " " + part;

    private static bool ContainsAny(string value, params string[] terms) => terms.Any(value.Contains);

    /// <summary>
    /// Compares the leading numeric part of two version texts; a text that does not parse ranks
    /// below one that does.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        static Version? Parse(string value)
        {
            // Takes the first run of up to four dot-separated numbers and ignores the rest, so
            // "14.40.33810.0 (x64)" parses as 14.40.33810.0.
            var numeric = Regex.Match(value ?? "", @"\d+(\.\d+){0,3}").Value;
            if (numeric.Length == 0) return null;
            // Version.TryParse needs at least two components, so a bare "8" becomes "8.0".
            if (!numeric.Contains('.')) numeric += ".0";
            return Version.TryParse(numeric, out var version) ? version : null;
        }

        var a = Parse(left);
        var b = Parse(right);
        // Two unparsable versions compare equal, which makes Discover keep the row already stored.
        if (a is null) return b is null ? 0 : -1;
        if (b is null) return 1;
        return a.CompareTo(b);
    }
}
