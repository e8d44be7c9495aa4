/*
 * Tests AppLocalizationService, which maps Spanish source texts to other languages through JSON
 * tables. It uses the real tables from the source tree and a temporary app-data folder for
 * preferences, and every instance is built with useSharedRegistry: false. One test checks language
 * resolution and fallback. The last test scans the product's XAML and C# sources for user-visible
 * Spanish texts and requires each to have an English entry, so a new window text, Translate
 * literal or dialog literal without a table entry makes it fail.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class AppLocalizationServiceTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh temp folder, because xUnit creates a new class instance per test.
    /// Dispose removes it.
    /// </summary>
    private readonly string _appData = Path.Combine(Path.GetTempPath(), "postfor-lang-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// PostFor in the source tree, found from this file's own path.
    /// </summary>
    internal static readonly string ProductFolder = FindProductFolder();

    /// <summary>
    /// The table shipped with the app, PostFor/Localization/en-US.json.
    /// </summary>
    private static readonly string ShippedTables = Path.Combine(ProductFolder, "Localization");

    public void Dispose()
    {
        // Some tests never create the folder, hence the existence check.
        if (Directory.Exists(_appData)) Directory.Delete(_appData, true);
    }

    [Fact]
    public void SavedLanguageIsResolvedAndTranslatesFromSpanish()
    {
        Directory.CreateDirectory(_appData);
        // The preference is written before construction, so the constructor itself must read it
        // and start in English.
        File.WriteAllText(Path.Combine(_appData, "preferences.json"), """{ "Language": "en-US" }""");

        var localization = new AppLocalizationService(ShippedTables, _appData, useSharedRegistry: false);

        Assert.Equal("en-US", localization.CurrentCode);
        Assert.Equal("Health", localization.Translate("Salud"));
        // The {0} placeholder must survive translation so string.Format still works. "Steam"
        // translates to itself.
        Assert.Equal("Active application: Steam", string.Format(localization.Translate("Aplicación activa: {0}"), localization.Translate("Steam")));
        // A text with no table entry comes back unchanged.
        Assert.Equal("Texto sin traducción", localization.Translate("Texto sin traducción"));
    }

    [Fact]
    public void CodesResolveByLanguageAndUnknownOnesKeepTheCurrentLanguage()
    {
        var localization = new AppLocalizationService(ShippedTables, _appData, useSharedRegistry: false);
        // es-CL is the source language, so texts pass through untouched.
        localization.SetLanguage("es-CL");
        Assert.Equal("Salud", localization.Translate("Salud"));

        // en-GB has no table of its own and resolves by its language part to en-US. fr-FR matches
        // nothing, so the current language stays en-US.
        localization.SetLanguage("en-GB");
        Assert.Equal("en-US", localization.CurrentCode);
        localization.SetLanguage("fr-FR");
        Assert.Equal("en-US", localization.CurrentCode);
        // Exactly two languages are offered, Spanish first.
        Assert.Equal(["es-CL", "en-US"], localization.SupportedLanguages.Select(option => option.Code));
    }

    [Fact]
    public void MissingTableLeavesTextsInSpanish()
    {
        // The tables folder does not exist, so switching to en-US finds no table and texts stay in
        // Spanish.
        var localization = new AppLocalizationService(Path.Combine(_appData, "none"), _appData, useSharedRegistry: false);

        localization.SetLanguage("en-US");

        Assert.Equal("Salud", localization.Translate("Salud"));
    }

    [Fact]
    public void ShippedTableCoversTheWindowsAndTheTranslatedCodeTexts()
    {
        var localization = new AppLocalizationService(ShippedTables, _appData, useSharedRegistry: false);
        localization.SetLanguage("en-US");
        var source = Path.Combine(ProductFolder, "src");
        // ComboBoxItem contents are logic keys and TextBox texts are input: both stay as written.
        var windowTexts = Directory.GetFiles(source, "*.xaml")
            .SelectMany(file => XDocument.Load(file).Descendants())
            .Where(element => element.Name.LocalName != "ComboBoxItem")
            .SelectMany(element => element.Attributes())
            .Where(attribute => attribute.Name.LocalName is "Title" or "Content" or "Header" or "ToolTip" ||
                                attribute.Name.LocalName == "Text" && attribute.Parent!.Name.LocalName != "TextBox")
            .Select(attribute => attribute.Value)
            .Where(value => !value.StartsWith('{') && value.Any(char.IsLetter) && value.Length > 1);
        // Captures the argument of Translate("...") or NavigateToTab("...") calls only when it is
        // a single plain literal with no embedded quote.
        var codeTexts = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "(?:Translate|NavigateToTab)\\(\"([^\"]+)\"\\)"))
            .Select(match => match.Groups[1].Value);
        // The literal message and title of every dialog, "a" + "b" joined and \n resolved; $"..." and other expressions are skipped.
        string Literal(string group) => $@"""(?<{group}>(?:[^""\\]|\\.)*)""(?:\s*\+\s*""(?<{group}>(?:[^""\\]|\\.)*)"")*\s*[,)]";
        // After PostForDialog.Show( or new PostForDialogWindow(, the first optional lookahead
        // captures the message if the first argument is a literal, joined by "+" pieces. The
        // second skips over the first argument, stepping over quoted strings and counting
        // parentheses with a balancing group so that (?(open)(?!)) rejects an unclosed one, up to
        // a top-level comma, and then captures a literal title. For example, Show("Error " +
        // "grave", "Aviso") gives message "Error grave" and title "Aviso", while $"..." arguments
        // capture nothing.
        var dialogTexts = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), $@"(?:PostForDialog\.Show|new PostForDialogWindow)\((?=\s*{Literal("message")})?(?=(?:""(?:[^""\\]|\\.)*""|(?<open>\()|(?<-open>\))|[^""();])*?(?(open)(?!)),\s*{Literal("title")})?"))
            .SelectMany(match => new[] { match.Groups["message"], match.Groups["title"] })
            .Where(group => group.Success)
            .Select(group => Regex.Unescape(string.Concat(group.Captures)));
        // Names and words that English writes the same way.
        string[] sameInEnglish = ["No", "PostFor", "OneDrive", "Audio", "Bluetooth", "Gaming", "Multimedia", "Streaming", "Total", "AMD Chipset Driver"];
        // Except also removes duplicates. The combined list holds each untranslated candidate
        // once, so a failure lists each offending text once.
        var texts = windowTexts.Concat(codeTexts).Concat(dialogTexts).Except(sameInEnglish).Distinct().ToList();

        // A text counts as untranslated when Translate returns it unchanged.
        Assert.DoesNotContain(texts, text => localization.Translate(text) == text);
    }

    /// <summary>
    /// CallerFilePath is fixed when this file is compiled. The product folder is therefore found
    /// two levels above the test folder, and the source tree must exist at that path when the tests
    /// run.
    /// </summary>
    private static string FindProductFolder([CallerFilePath] string testFile = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "PostFor"));
}
