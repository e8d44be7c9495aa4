using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace PostFor.Services;

/// <summary>
/// PostFor's texts are written in Spanish (es-CL); other languages come from one flat table per
/// language, Localization/&lt;code&gt;.json beside the executable, mapping each Spanish text to its
/// translation. A text with no entry is shown in Spanish. The language is the one preference
/// shared with the installer: HKCU\Software\PostFor, value Language.
/// </summary>
public sealed class AppLocalizationService
{
    public const string SourceLanguageCode = "es-CL";
    private const string SharedKeyPath = @"Software\PostFor";
    private const string SharedValueName = "Language";

    private static readonly Lazy<AppLocalizationService> Instance = new(() => new AppLocalizationService(
        Path.Combine(AppContext.BaseDirectory, "Localization"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor"),
        useSharedRegistry: OperatingSystem.IsWindows()));

    private readonly string _tablesDirectory;
    private readonly bool _useSharedRegistry;
    private readonly object _sync = new();
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, string> _table = new Dictionary<string, string>();
    private bool _hasAttachedWindows;

    /// <summary>
    /// tablesDirectory holds the &lt;code&gt;.json tables; appDataDirectory holds preferences.json,
    /// read when the shared value is missing.
    /// </summary>
    internal AppLocalizationService(string tablesDirectory, string appDataDirectory, bool useSharedRegistry)
    {
        _tablesDirectory = tablesDirectory;
        _useSharedRegistry = useSharedRegistry;
        CurrentCode = SourceLanguageCode;
        var code = MatchSupported(ReadSharedLanguage())
                   ?? MatchSupported(ReadPreferencesLanguage(appDataDirectory))
                   ?? MatchSupported(CultureInfo.CurrentUICulture.Name)
                   ?? SourceLanguageCode;
        Apply(code);
    }

    public static AppLocalizationService Current => Instance.Value;

    public IReadOnlyList<AppLanguageOption> SupportedLanguages { get; } =
    [
        new AppLanguageOption { Code = SourceLanguageCode, DisplayName = "Español" },
        new AppLanguageOption { Code = "en-US", DisplayName = "English" }
    ];

    public string CurrentCode { get; private set; }

    /// <summary>
    /// Never null: a text with no translation comes back unchanged.
    /// </summary>
    public string Translate(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        IReadOnlyDictionary<string, string> table;
        lock (_sync) table = _table;
        if (table.Count == 0) return text;
        if (table.TryGetValue(text, out var translated)) return translated;

        // Surrounding spaces and line breaks are kept around the translated core.
        var trimmed = text.Trim();
        if (trimmed.Length == text.Length || !table.TryGetValue(trimmed, out translated)) return text;
        var start = text.IndexOf(trimmed, StringComparison.Ordinal);
        return text[..start] + translated + text[(start + trimmed.Length)..];
    }

    /// <summary>
    /// An unsupported code keeps the current language. The choice is written back to the shared
    /// preference and every attached window is translated again.
    /// </summary>
    public void SetLanguage(string code)
    {
        var resolved = MatchSupported(code) ?? CurrentCode;
        Apply(resolved);
        WriteSharedLanguage(resolved);
        if (_hasAttachedWindows) ReapplyWindows();
    }

    /// <summary>
    /// Translates the window's texts now and those of elements loaded later, and keeps them in
    /// step with SetLanguage.
    /// </summary>
    public void Attach(Window window)
    {
        _hasAttachedWindows = true;
        LocalizedWindowTexts.Attach(this, window);
    }

    /// <summary>
    /// True when the element's Spanish text (Header, Content or Text) is originalText, whatever
    /// language it shows now.
    /// </summary>
    public bool MatchesOriginal(FrameworkElement element, string originalText)
        => LocalizedWindowTexts.MatchesOriginal(element, originalText);

    /// <summary>
    /// Kept apart so that the WPF part loads only once a window is attached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReapplyWindows() => LocalizedWindowTexts.ReapplyAll(this);

    private void Apply(string code)
    {
        var table = code.Equals(SourceLanguageCode, StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, string>()
            : LoadTable(code);
        lock (_sync)
        {
            CurrentCode = code;
            _table = table;
        }
    }

    private IReadOnlyDictionary<string, string> LoadTable(string code)
    {
        lock (_sync)
        {
            if (_tables.TryGetValue(code, out var cached)) return cached;
        }

        IReadOnlyDictionary<string, string> table;
        try
        {
            var path = Path.Combine(_tablesDirectory, code + ".json");
            table = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable table leaves the texts in Spanish.
            table = new Dictionary<string, string>();
        }

        lock (_sync) _tables[code] = table;
        return table;
    }

    /// <summary>
    /// Exact code first, then the same language: "en-GB" and "en" give en-US, "es-ES" gives es-CL.
    /// </summary>
    private string? MatchSupported(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var value = code.Trim().Replace('_', '-');
        var exact = SupportedLanguages.FirstOrDefault(option => option.Code.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;
        var language = value.Split('-')[0];
        return SupportedLanguages.FirstOrDefault(option => option.Code.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    private string? ReadSharedLanguage()
    {
        if (!_useSharedRegistry || !OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SharedKeyPath, writable: false);
            return key?.GetValue(SharedValueName) as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteSharedLanguage(string code)
    {
        if (!_useSharedRegistry || !OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SharedKeyPath, writable: true);
            key.SetValue(SharedValueName, code, RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // The language still applies to this session.
        }
    }

    /// <summary>
    /// The Language property of preferences.json, which MainWindow keeps equal to CurrentCode.
    /// </summary>
    private static string? ReadPreferencesLanguage(string appDataDirectory)
    {
        try
        {
            var path = Path.Combine(appDataDirectory, "preferences.json");
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("Language", out var language) &&
                   language.ValueKind == JsonValueKind.String
                ? language.GetString()
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
