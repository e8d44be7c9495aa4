/*
 * Feeds GameCrashIntelligenceService.AnalyzeEvidence with evidence snapshots and checks the
 * causes, confidence, likely origin and recovery plan it derives. Snapshots are either parsed from
 * the collection script's JSON or built by the Evidence and Crash helpers. Every case analyzes a
 * snapshot in memory, so nothing here reads Windows event logs. One test reads the service's own
 * source to get the script's fallback field positions for event 1000, so those positions and that
 * test must change together.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PostFor.Models;
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class GameCrashIntelligenceServiceTests
{
    /// <summary>
    /// Default time for helper-built crashes. It matches the crash time in EvidenceJson, so both
    /// kinds of evidence describe the same moment.
    /// </summary>
    private static readonly DateTimeOffset CrashTime = new(2026, 12, 10, 21, 0, 0, TimeSpan.FromHours(-3));

    // The evidence script's JSON (one compressed object), read with GameCrashIntelligenceService's options.
    private const string EvidenceJson = """
        {"PendingRestart":false,
         "ApplicationCrashes":[{"Time":"2026-12-10T21:00:00.0000000-03:00","AppName":"eldenring.exe","AppPath":"D:\\SteamLibrary\\steamapps\\common\\ELDEN RING\\Game\\eldenring.exe","ModuleName":"nvwgf2umx.dll","ModulePath":"C:\\Windows\\System32\\DriverStore\\FileRepository\\nv\\nvwgf2umx.dll","EventName":"","ExceptionCode":"c0000005","EventId":1000,"Raw":"eldenring.exe | 1.0"}],
         "GraphicsEvents":[null,{"Time":"2026-12-10T20:58:30.0000000-03:00","Provider":"Display","EventId":4101,"Detail":"nvlddmkm se recuperó"}],
         "HardwareEvents":[],"StorageEvents":[],"MemoryEvents":[],"OverlayCrashes":[],
         "InstalledGames":[{"Name":"ELDEN RING","Launcher":"Steam","LauncherId":"1245620","InstallLocation":"D:\\SteamLibrary\\steamapps\\common\\ELDEN RING","LaunchExecutable":"","LastUpdated":null,"LastPlayed":"2026-12-10T20:00:00.0000000-03:00"}],
         "RunningProcesses":[{"Name":"steam","Path":null}],"ActiveOverlays":["Discord"]}
        """;

    /// <summary>
    /// The JSON has a display driver recovery event ninety seconds before a crash in a graphics
    /// module. It also has a null entry in GraphicsEvents, a null LastUpdated and a null process
    /// path, so the test also checks that these gaps deserialize and analyze without failing.
    /// </summary>
    [Fact]
    public void ScriptEvidenceWithDisplayResetGivesDriverCauseAndPlan()
    {
        var evidence = JsonSerializer.Deserialize<GameCrashEvidenceSnapshot>(EvidenceJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        var report = GameCrashIntelligenceService.AnalyzeEvidence(evidence);

        Assert.True(report.CrashDetected);
        Assert.Equal("ELDEN RING", report.GameName);
        Assert.Equal("Steam", report.Launcher);
        Assert.Equal("1245620", report.LauncherId);
        // The confirmed driver reset comes before the memory fault from the same crash. The game,
        // launcher and id come from the InstalledGames entry, whose install folder contains the
        // crash's AppPath.
        Assert.Equal(["GraphicsDriverReset", "ApplicationMemoryFault"], report.Causes.Select(item => item.Code));
        Assert.Equal("Alta", report.Confidence);
        Assert.Equal("PC o Windows", report.LikelyOrigin);
        Assert.True(report.RecoveryPlan.CaptureDriverSnapshot && report.RecoveryPlan.PrepareDriverRecovery);
        // When the evidence points at the driver, the plan does not include game file
        // verification.
        Assert.False(report.RecoveryPlan.VerifyOfficialGameFiles);
        Assert.True(report.RecoveryPlan.HasSafeActions);
        // A JSON null Path is read back as an empty string, so code reading RunningProcesses needs
        // no null check.
        Assert.Equal("", evidence.RunningProcesses[0].Path);
    }

    /// <summary>
    /// Same graphics module as the first test but with no display event. The module alone yields
    /// one unconfirmed GraphicsPath cause, and the plan only captures a driver snapshot instead of
    /// preparing a recovery.
    /// </summary>
    [Fact]
    public void GraphicsModuleWithoutSystemEventStaysUnconfirmed()
    {
        var evidence = Evidence(Crash("eldenring.exe", @"D:\SteamLibrary\steamapps\common\ELDEN RING\Game\eldenring.exe", "nvwgf2umx.dll"));

        var report = GameCrashIntelligenceService.AnalyzeEvidence(evidence);

        var cause = Assert.Single(report.Causes);
        Assert.Equal("GraphicsPath", cause.Code);
        Assert.False(cause.Confirmed);
        Assert.Equal("Requiere más evidencia", report.Status);
        Assert.True(report.RecoveryPlan.CaptureDriverSnapshot);
        Assert.False(report.RecoveryPlan.PrepareDriverRecovery);
    }

    /// <summary>
    /// The crash is registered both as an application crash and as an overlay crash. The overlay
    /// cause is named from the module path, while the game name and launcher come from the
    /// executable path, because there is no installed-game entry.
    /// </summary>
    [Fact]
    public void CrashInOverlayModuleNamesTheOverlayNotTheGame()
    {
        var crash = Crash("VALORANT-Win64-Shipping.exe", @"C:\Riot Games\VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe",
            "DiscordHook64.dll", @"C:\Users\ana\AppData\Local\Discord\app-1.0.9\modules\discord_hook\DiscordHook64.dll");
        var evidence = Evidence(crash);
        evidence.OverlayCrashes = [crash];

        var report = GameCrashIntelligenceService.AnalyzeEvidence(evidence);

        var overlay = Assert.Single(report.Causes, item => item.Code == "OverlayConflict");
        Assert.Equal("Discord", overlay.Evidence);
        Assert.Equal("VALORANT", report.GameName);
        Assert.Equal("Riot", report.RecoveryPlan.Launcher);
        Assert.Equal("Conflicto externo al juego", report.LikelyOrigin);
        Assert.True(report.RecoveryPlan.StopConflictingOverlays);
    }

    /// <summary>
    /// Two different executables crash five hours apart. The report takes its process name from the
    /// newer one without the .exe suffix and raises an unconfirmed MultipleGamesAffected cause.
    /// </summary>
    [Fact]
    public void CrashesOfSeveralGamesPointAtTheSharedPc()
    {
        var evidence = Evidence(Crash("cs2.exe", ""), Crash("TslGame.exe", "", time: CrashTime.AddHours(-5)));

        var report = GameCrashIntelligenceService.AnalyzeEvidence(evidence);

        Assert.Equal("cs2", report.ProcessName);
        Assert.Contains(report.Causes, item => item.Code == "MultipleGamesAffected" && !item.Confirmed);
        Assert.Equal("Probablemente el entorno del PC", report.LikelyOrigin);
    }

    /// <summary>
    /// An empty snapshot and one holding only a collection error both report no crash. Only the
    /// second is reported as insufficient information with low confidence, and its evidence is
    /// exactly the error text.
    /// </summary>
    [Fact]
    public void NoCrashEvidenceAttributesNoCause()
    {
        var clean = GameCrashIntelligenceService.AnalyzeEvidence(new GameCrashEvidenceSnapshot());
        var unreadable = GameCrashIntelligenceService.AnalyzeEvidence(new GameCrashEvidenceSnapshot { CollectionErrors = ["Win32Exception: no se pudo iniciar"] });

        Assert.False(clean.CrashDetected);
        Assert.Equal("Sin fallos confirmados", clean.Status);
        Assert.Empty(clean.Causes);
        Assert.False(clean.RecoveryPlan.HasSafeActions);
        Assert.Equal("Información insuficiente", unreadable.Status);
        Assert.Equal("Baja", unreadable.Confidence);
        Assert.Equal(["Win32Exception: no se pudo iniciar"], unreadable.Evidence);
    }

    [Fact]
    public void AnApplicationErrorWithoutFieldNamesIsReadAtItsOwnPositions()
    {
        // Event 1000 as Windows 10 logs it, with no field names: application, version, time stamp,
        // module, version, time stamp, exception, offset, process, start, application path, module path.
        string[] values = ["dota2.exe", "7.35.0.0", "65a1b2c3", "engine2.dll", "1.0.0.0", "65a1b2c4", "c0000005", "00000000001a2b3c", "1f40",
            "01db4b2f", @"D:\SteamLibrary\steamapps\common\dota 2 beta\game\bin\win64\dota2.exe", @"D:\SteamLibrary\steamapps\common\dota 2 beta\game\bin\win64\engine2.dll", "5e2f"];
        // The evidence script's own fallback positions for event 1000.
        var positions = Regex.Match(File.ReadAllText(Path.Combine(AppLocalizationServiceTests.ProductFolder, "src", "Services", "GameCrashIntelligenceService.cs")), @"\$ix = .* else \{ @\(([-\d,]+)\) \}").Groups[1].Value.Split(',').Select(int.Parse).ToArray();
        // Negative or out-of-range positions read as an empty string, the same as a field missing
        // from the event.
        string At(int index) => index >= 0 && index < values.Length ? values[index] : "";
        // Positions are taken in this order: application, application path, module, module path,
        // event name, exception code. The module assertion below holds only while the script's
        // module position points at the fourth value.
        var crash = Crash(At(positions[0]), At(positions[1]), At(positions[2]), At(positions[3]));
        crash.EventName = At(positions[4]);
        crash.ExceptionCode = At(positions[5]);

        var report = GameCrashIntelligenceService.AnalyzeEvidence(Evidence(crash));

        Assert.True(report.CrashDetected);
        Assert.Equal("Steam", report.Launcher);
        Assert.Equal("engine2.dll", crash.ModuleName);
    }

    /// <summary>
    /// Builds a snapshot whose only evidence is the given application crashes, with every other
    /// list left at its default.
    /// </summary>
    private static GameCrashEvidenceSnapshot Evidence(params GameApplicationCrashEvidence[] crashes)
        => new() { ApplicationCrashes = crashes.ToList() };

    /// <summary>
    /// Builds an event 1000 crash at CrashTime unless another time is given. It has no exception
    /// code or event name, so only the module and paths drive the analysis.
    /// </summary>
    private static GameApplicationCrashEvidence Crash(string app, string path, string module = "", string modulePath = "", DateTimeOffset? time = null)
        => new()
        {
            Time = time ?? CrashTime,
            AppName = app,
            AppPath = path,
            ModuleName = module,
            ModulePath = modulePath,
            EventId = 1000,
            Raw = app + " | " + module
        };
}
