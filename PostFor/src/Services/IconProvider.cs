using System.Collections.Concurrent;
using System.IO;

namespace PostFor.Services;

/// <summary>
/// Maps icon keys and relative asset paths to the SVG files shipped under assets/icons beside
/// the executable. A missing file is not an error: SvgIcon then draws a blank icon.
/// </summary>
public static class IconProvider
{
    private const string SystemFolder = "assets/icons/system/";
    private const string BrandFolder = "assets/icons/brands/";
    private const string DefaultIcon = SystemFolder + "default.svg";

    /// <summary>
    /// Names of the start-up apps that MainWindow groups, which may carry their own brand icon.
    /// </summary>
    private static readonly string[] KnownAppTokens =
    [
        "onedrive", "steam", "discord", "spotify", "epic", "battlenet", "ubisoft", "lghub",
        "zoom", "slack", "notion", "docker", "telegram", "riot"
    ];

    /// <summary>
    /// The categories callers pass: "Inicio" for start-up entries, the rest from the catalogs.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Inicio"] = SystemFolder + "startup.svg",
        ["Herramienta de fabricante"] = SystemFolder + "motherboard.svg",
        ["Componentes"] = SystemFolder + "drivers.svg",
        ["Navegador"] = SystemFolder + "network.svg",
        ["Comunicación"] = SystemFolder + "headset.svg",
        ["Multimedia"] = SystemFolder + "audio.svg",
        ["Streaming"] = SystemFolder + "webcam.svg",
        ["Gaming"] = SystemFolder + "gpu.svg",
        ["Juegos"] = SystemFolder + "gpu.svg",
        ["Utilidades"] = SystemFolder + "settings.svg",
        ["Programas"] = SystemFolder + "apps.svg",
        ["Desarrollo"] = SystemFolder + "apps.svg"
    };

    private static readonly ConcurrentDictionary<string, bool> ExistsCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folder the relative asset paths start from; tests point it elsewhere.
    /// </summary>
    internal static string BaseDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// A rooted path is returned as is, "assets/..." is resolved beside the executable, and a bare
    /// key such as "cpu" is looked up among the system icons, then the brand icons. The result may
    /// not exist.
    /// </summary>
    public static string AbsolutePath(string icon)
    {
        if (string.IsNullOrWhiteSpace(icon) || icon.Equals("default", StringComparison.OrdinalIgnoreCase))
            return ToAbsolute(DefaultIcon);
        if (Path.IsPathRooted(icon)) return icon;

        var relative = icon.Replace('\\', '/');
        if (relative.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)) return ToAbsolute(relative);

        var key = relative.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? relative[..^4] : relative;
        var system = SystemFolder + key + ".svg";
        if (Exists(system)) return ToAbsolute(system);
        var brand = BrandFolder + key + ".svg";
        return ToAbsolute(Exists(brand) ? brand : system);
    }

    /// <summary>
    /// A relative "assets/icons/..." path for an app: its own brand icon when one ships, else the
    /// brand of a known app named in <paramref name="name"/>, else the category icon, else the
    /// default icon.
    /// </summary>
    public static string ResolveApp(string appKey, string name, string category)
    {
        var key = Normalize(appKey);
        if (key.Length > 0 && Exists(BrandFolder + key + ".svg")) return BrandFolder + key + ".svg";

        var normalizedName = Normalize(name);
        foreach (var token in KnownAppTokens)
        {
            if (normalizedName.Contains(token) && Exists(BrandFolder + token + ".svg")) return BrandFolder + token + ".svg";
        }

        if (CategoryIcons.TryGetValue(category ?? "", out var categoryIcon) && Exists(categoryIcon)) return categoryIcon;
        return DefaultIcon;
    }

    /// <summary>
    /// Lowercase letters and digits only: "Battle.net" becomes "battlenet".
    /// </summary>
    private static string Normalize(string? value)
        => new((value ?? "").ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    private static bool Exists(string relative)
        => ExistsCache.GetOrAdd(ToAbsolute(relative), File.Exists);

    private static string ToAbsolute(string relative)
        => Path.Combine([BaseDirectory, .. relative.Split('/', StringSplitOptions.RemoveEmptyEntries)]);
}
