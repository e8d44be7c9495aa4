using System.Diagnostics;
using System.IO;
using System.Reflection;
using Velopack.Locators;

namespace PostFor.Services;

/// <summary>
/// Tells an installed PostFor (a Velopack install) from a development run, such as one started
/// from the IDE or with dotnet run.
/// </summary>
public static class AppRuntimeMode
{
    private static readonly Lazy<bool> Development = new(DetectDevelopment);

    /// <summary>
    /// Computed once per process.
    /// </summary>
    public static bool IsDevelopment => Development.Value;

    /// <summary>
    /// The command that starts this very build: "dotnet" "PostFor.dll" when run through the
    /// dotnet host, otherwise the quoted executable. It deliberately ignores the stable install
    /// path that StartupManager uses for installed copies.
    /// </summary>
    public static string BuildDevelopmentLaunchCommand()
    {
        var processPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PostFor.exe");
        var host = Path.GetFileNameWithoutExtension(processPath);
        if (host.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var entry = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrWhiteSpace(entry)) return $"\"{processPath}\" \"{entry}\"";
        }
        return $"\"{processPath}\"";
    }

    private static bool DetectDevelopment()
    {
        if (Debugger.IsAttached || Environment.GetEnvironmentVariable("POSTFOR_DEVELOPMENT") == "1") return true;
        try
        {
            // VelopackApp.Run() sets the locator; an installed copy reports its version.
            if (VelopackLocator.IsCurrentSet) return VelopackLocator.Current.CurrentlyInstalledVersion is null;
        }
        catch (Exception)
        {
            // A locator that cannot read its install falls through to the folder test.
        }
        // Velopack installs the app under %LOCALAPPDATA%\PostFor\current.
        var folder = AppContext.BaseDirectory.Replace('\\', '/').TrimEnd('/');
        return !folder.EndsWith("/PostFor/current", StringComparison.OrdinalIgnoreCase);
    }
}
