/*
 * Finds the most recent game crash or hang that Windows logged and turns it into a
 * Spanish-language report with ranked causes, a likely origin and a recovery plan.
 * CollectEvidenceAsync runs one PowerShell script that returns a JSON snapshot of the last seven
 * days: application crash events, nearby system events, restart flags, running processes and
 * installed games. AnalyzeCollectedEvidence adds performance incidents read from the local
 * monitoring folder. The static AnalyzeEvidence then filters the crash events, correlates other
 * events by time around the newest one, and scores causes. The sorted causes then drive
 * DetermineLikelyOrigin and BuildRecoveryPlan. Collection failures come back as CollectionErrors
 * on the snapshot rather than as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostFor.Models;

namespace PostFor.Services;

public sealed class GameCrashIntelligenceService
{
    /// <summary>
    /// Collects and then analyzes in sequence. CollectEvidenceAsync catches every exception and
    /// ReadRecentPerformanceIncidents swallows its own, so problems show up inside the report
    /// rather than as thrown errors from those steps.
    /// </summary>
    public async Task<GameCrashReport> AnalyzeAsync()
    {
        var evidence = await CollectEvidenceAsync();
        return AnalyzeCollectedEvidence(evidence);
    }

    /// <summary>
    /// This is an instance method only because the monitoring directory is an instance field.
    /// Callers that already hold a snapshot, for example from a test or a cached run, use this to
    /// get the local incidents merged in.
    /// </summary>
    public GameCrashReport AnalyzeCollectedEvidence(GameCrashEvidenceSnapshot evidence)
        => AnalyzeEvidence(evidence, ReadRecentPerformanceIncidents());

    /// <summary>
    /// Pure analysis with no I/O, so it can be called directly with hand-built evidence. A null
    /// incident list is treated as empty, which means only Windows events are considered.
    /// </summary>
    public static GameCrashReport AnalyzeEvidence(
        GameCrashEvidenceSnapshot evidence,
        IReadOnlyCollection<PerformanceIncident>? performanceIncidents = null)
    {
        performanceIncidents ??= Array.Empty<PerformanceIncident>();
        // Keeps only events that count as real crashes and are tied to a game, through executable
        // heuristics, a crash-reporter name or an installed-game match. They are sorted newest
        // first, so index 0 is the incident that gets the detailed analysis.
        var applicationCrashes = evidence.ApplicationCrashes
            .Where(IsConfirmedCrashEvidence)
            .Where(item => IsGameCrash(item, evidence.InstalledGames))
            .OrderByDescending(item => item.Time)
            .ToList();

        // If Windows logged no usable game crash, the newest monitoring incident whose Type
        // contains "juego" (any case) stands in as one. Only its time, process name, type and
        // evidence text are copied, so the module, path and exception-code checks below have
        // nothing extra to work with.
        if (applicationCrashes.Count == 0)
        {
            var performanceCrash = performanceIncidents
                .Where(item => item.Type.Contains("juego", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Timestamp)
                .FirstOrDefault();
            if (performanceCrash is not null)
            {
                applicationCrashes.Add(new GameApplicationCrashEvidence
                {
                    Time = performanceCrash.Timestamp,
                    AppName = performanceCrash.ProcessName,
                    EventName = performanceCrash.Type,
                    Raw = performanceCrash.Evidence
                });
            }
        }

        // Nothing to analyze. Any collection error turns the result into "Información
        // insuficiente" with "Baja" confidence and the errors as evidence. Otherwise it is "Sin
        // fallos confirmados". The single recovery step depends only on whether a restart is
        // pending.
        if (applicationCrashes.Count == 0)
        {
            return new GameCrashReport
            {
                Status = evidence.CollectionErrors.Count > 0 ? "Información insuficiente" : "Sin fallos confirmados",
                Summary = evidence.CollectionErrors.Count > 0
                    ? "PostFor no pudo leer todas las fuentes de diagnóstico; no se atribuyó una causa ni se habilitaron reparaciones."
                    : "No se encontraron cierres confirmados en los registros disponibles.",
                Confidence = evidence.CollectionErrors.Count > 0 ? "Baja" : "Sin datos",
                Evidence = evidence.CollectionErrors.ToList(),
                RecoveryPlan = new GameRecoveryPlan
                {
                    PendingRestart = evidence.PendingRestart,
                    Steps = evidence.PendingRestart
                        ? new List<string> { "Reiniciar Windows para completar cambios pendientes antes de evaluar estabilidad." }
                        : new List<string> { "Mantener el monitoreo activo durante una sesión de juego." }
                }
            };
        }

        // Only the newest crash is examined in depth. The older entries in applicationCrashes are
        // used only for the distinct-executable count further down.
        var crash = applicationCrashes[0];
        var isHang = IsApplicationHang(crash);
        var game = MatchInstalledGame(crash, evidence.InstalledGames);
        // Drops the directory and extension, so "C:\Games\cs2.exe" becomes "cs2". This name feeds
        // the report and the FriendlyProcessName fallback when no installed game matched.
        var processName = Path.GetFileNameWithoutExtension(crash.AppName);
        var gameName = game?.Name ?? FriendlyProcessName(processName);
        var causes = new List<GameCrashCause>();

        // Each window counts both before and after the crash, because Near uses the absolute
        // difference. For a crash at 20:00, a graphics event at 19:57 is kept (3 minutes, limit
        // 4). A hardware event at 20:06 is dropped (6 minutes, limit 5). Overlay crashes get the
        // tightest window, at 3 minutes.
        var overlayCrashes = Near(evidence.OverlayCrashes, crash.Time, item => item.Time, TimeSpan.FromMinutes(3));
        var graphicsEvents = Near(evidence.GraphicsEvents, crash.Time, item => item.Time, TimeSpan.FromMinutes(4));
        var hardwareEvents = Near(evidence.HardwareEvents, crash.Time, item => item.Time, TimeSpan.FromMinutes(5));
        var storageEvents = Near(evidence.StorageEvents, crash.Time, item => item.Time, TimeSpan.FromMinutes(5));
        var memoryEvents = Near(evidence.MemoryEvents, crash.Time, item => item.Time, TimeSpan.FromMinutes(5));
        // Monitoring incidents use the same 5-minute limit, computed inline in minutes rather than
        // through Near.
        var nearbyPerformance = performanceIncidents
            .Where(item => Math.Abs((item.Timestamp - crash.Time).TotalMinutes) <= 5)
            .ToList();

        // Overlay involvement can come from two places: a separate overlay crash near the same
        // time, or the game's own faulting module or module path containing an overlay term.
        var isOverlayModule = IsOverlayModule(crash.ModuleName) || IsOverlayModule(crash.ModulePath);
        var hasKnownOverlay = overlayCrashes.Count > 0 || isOverlayModule;
        if (hasKnownOverlay)
        {
            // For each overlay crash, the label source is the first of its app name, module name
            // or module path that contains an overlay term. Failing that, it is the first overlay
            // term found in its raw text, and failing that, an empty string. The crashed module is
            // added when it is itself an overlay. Blank labels are dropped and duplicates are
            // removed ignoring case, so the evidence line never repeats a name.
            var knownOverlays = overlayCrashes.Select(item => FriendlyOverlayName(new[] { item.AppName, item.ModuleName, item.ModulePath }.FirstOrDefault(IsOverlayModule) ??
                    OverlayTerms.FirstOrDefault(term => item.Raw.Contains(term, StringComparison.OrdinalIgnoreCase)) ?? ""))
                .Concat(isOverlayModule ? new[] { FriendlyOverlayName(crash.ModuleName) } : Array.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // A score of 92 maps to "Alta" in Cause. When no names could be derived, a generic
            // sentence replaces the empty list in the evidence.
            causes.Add(Cause("OverlayConflict", "Conflicto con una superposición", 92, true,
                "Un programa que dibuja contadores, grabación o información sobre el juego falló en la misma ventana de tiempo.",
                knownOverlays.Count == 0 ? "Se detectó una superposición activa durante el cierre." : string.Join(", ", knownOverlays),
                "Cerrar temporalmente las superposiciones y volver a probar sin modificar controladores."));
        }

        // At 96 this is the highest score in the method, so a correlated hardware event always
        // becomes the primary cause after sorting.
        if (hardwareEvents.Count > 0)
            causes.Add(Cause("HardwareInstability", "Windows registró un error de hardware", 96, true,
                "Windows registró un posible problema físico cerca del cierre. Conviene revisar el equipo antes de instalar controladores.",
                "Windows registró un posible error de hardware cerca del cierre.", "Detener cambios automáticos, conservar la evidencia y ejecutar comprobaciones de hardware seguras."));

        // The two graphics causes are mutually exclusive. A display event in the window gives the
        // confirmed driver-reset cause at 88. Only when there is none does a graphics-looking
        // faulting module add the weaker, unconfirmed 58 cause.
        if (graphicsEvents.Count > 0)
            causes.Add(Cause("GraphicsDriverReset", "El subsistema gráfico se reinició o informó un error", 88, true,
                "Windows registró un evento del controlador de pantalla cerca del cierre del juego.",
                $"Windows registró {graphicsEvents.Count} problema(s) de pantalla cerca del cierre.",
                "Guardar el controlador actual y preparar reinstalación o reversión oficial; no actualizar a ciegas."));
        else if (IsGraphicsModule(crash.ModuleName) || IsGraphicsModule(crash.ModulePath))
            causes.Add(Cause("GraphicsPath", "El cierre pasó por la ruta gráfica", 58, false,
                "Un componente gráfico aparece relacionado con el cierre, pero eso no demuestra por sí solo que el controlador sea la causa.",
                "El cierre pasó por un componente relacionado con los gráficos.",
                "Comprobar primero las superposiciones y los archivos del juego; conservar el controlador mientras no haya más evidencia."));

        // The cause is marked confirmed only when Windows itself logged a memory event. Monitoring
        // incidents with "RAM" in their Type can still raise it, but as unconfirmed. The evidence
        // joins event details and incident texts with "; " and skips blanks. If everything is
        // blank, Cause substitutes its default sentence.
        if (memoryEvents.Count > 0 || nearbyPerformance.Any(item => item.Type.Contains("RAM", StringComparison.OrdinalIgnoreCase)))
        {
            var processEvidence = nearbyPerformance.Where(item => item.Type.Contains("RAM", StringComparison.OrdinalIgnoreCase)).Select(item => item.Evidence).ToList();
            causes.Add(Cause("MemoryPressure", "Memoria insuficiente o presión de memoria", 82, memoryEvents.Count > 0,
                "Windows o el monitoreo de PostFor detectaron memoria sostenida al límite cerca del cierre.",
                string.Join("; ", memoryEvents.Select(item => item.Detail).Concat(processEvidence).Where(value => !string.IsNullOrWhiteSpace(value))),
                "Cerrar procesos pesados y repetir la sesión antes de cambiar controladores."));
        }

        // Same pattern as memory, with "Disco" in the incident Type and storage events from the
        // system log, scored at 79 ("Media").
        if (storageEvents.Count > 0 || nearbyPerformance.Any(item => item.Type.Contains("Disco", StringComparison.OrdinalIgnoreCase)))
        {
            var processEvidence = nearbyPerformance.Where(item => item.Type.Contains("Disco", StringComparison.OrdinalIgnoreCase)).Select(item => item.Evidence).ToList();
            causes.Add(Cause("StorageStall", "El almacenamiento se bloqueó o quedó saturado", 79, storageEvents.Count > 0,
                "El juego pudo quedarse sin respuesta mientras esperaba datos del disco.",
                string.Join("; ", storageEvents.Select(item => item.Detail).Concat(processEvidence).Where(value => !string.IsNullOrWhiteSpace(value))),
                "Revisar espacio, estado del disco y actividad sostenida antes de reinstalar el juego."));
        }

        // Besides the module name and path, this also checks the whole raw event text, so an
        // anti-cheat term appearing anywhere in the record is enough to add the cause.
        if (IsAntiCheatModule(crash.ModuleName) || IsAntiCheatModule(crash.ModulePath) || IsAntiCheatModule(crash.Raw))
            causes.Add(Cause("AntiCheatConflict", "Conflicto con el sistema antitrampas", 84, true,
                "El evento menciona un módulo de protección del juego. Suele repararse desde los archivos oficiales del propio launcher.",
                "El sistema de protección del juego aparece relacionado con el cierre.",
                "Verificar archivos con el launcher oficial y evitar inyectores, overlays o modificaciones durante la prueba."));

        // This is a substring match on the exception code text, so any formatting that contains
        // that code matches. At 56 the cause is "Media" and unconfirmed, so it ranks below every
        // correlated system cause.
        if (crash.ExceptionCode.Contains("c0000005", StringComparison.OrdinalIgnoreCase))
            causes.Add(Cause("ApplicationMemoryFault", "El juego intentó acceder a memoria no válida", 56, false,
                "Windows registró un acceso de memoria no válido. Puede deberse a archivos dañados, una superposición, una modificación, memoria inestable o un fallo interno del juego.",
                "Windows registró un problema de acceso a memoria durante el cierre.",
                "Comprobar primero los archivos oficiales y probar sin superposiciones antes de cambiar controladores o hardware."));

        // The restart flag applies to the machine rather than to this crash, so it is added
        // whenever it is set, regardless of timing.
        if (evidence.PendingRestart)
            causes.Add(Cause("PendingRestart", "Windows tiene cambios pendientes", 70, true,
                "Hay archivos, servicios o actualizaciones que todavía no terminaron de aplicarse.",
                "Windows informa que requiere reiniciar.",
                "Reiniciar antes de instalar o reemplazar controladores."));

        // This only applies when the matched installed game carries LastUpdated, which the script
        // fills only from launcher manifests that record it. The crash must fall between the
        // update and three days after it. An update on Monday at 10:00 followed by a crash on
        // Wednesday at 22:00 (2.5 days) qualifies. A crash before the update does not.
        if (game?.LastUpdated is { } updated && crash.Time >= updated &&
            (crash.Time - updated) <= TimeSpan.FromDays(3))
        {
            causes.Add(Cause("RecentGameUpdate", "El juego cambió antes del fallo", 62, false,
                "El cierre ocurrió poco después de una actualización del juego; puede haber archivos incompletos o cachés incompatibles.",
                $"Actualizado: {updated:dd/MM/yyyy HH:mm}; cierre: {crash.Time:dd/MM/yyyy HH:mm}",
                "Comprobar los archivos desde el launcher oficial."));
        }

        // Counts distinct executable names among all accepted crashes, ignoring case and
        // extension. For example, "a.exe", "A.EXE" and "b.exe" count as 2. Blank names are not
        // counted.
        var distinctGameCrashes = applicationCrashes
            .Select(item => Path.GetFileNameWithoutExtension(item.AppName))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        if (distinctGameCrashes >= 2)
            causes.Add(Cause("MultipleGamesAffected", "Más de un juego presentó fallos", 66, false,
                "Windows registró incidentes de varios ejecutables de juegos. Esto aumenta la probabilidad de un factor compartido del PC, aunque no identifica cuál.",
                $"Ejecutables de juego distintos detectados: {distinctGameCrashes}.",
                "Comparar GPU, RAM, almacenamiento, temperatura y programas superpuestos durante una sesión monitoreada."));

        // A fallback that guarantees causes is never empty, which causes[0] below relies on. A
        // confirmed hang gets 48 ("Baja", confirmed). Anything else gets "Unknown" at 25, with an
        // action that depends on whether an installed game matched.
        if (causes.Count == 0)
        {
            causes.Add(isHang
                ? Cause("ApplicationHang", "El juego dejó de responder", 48, true,
                    "Windows confirmó un congelamiento de la aplicación, pero no indicó si se originó en el juego, un controlador o el hardware.",
                    "Windows confirmó que el juego dejó de responder.",
                    "Repetir con monitoreo activo; si solo ocurre en este juego, comprobar primero sus archivos y configuración.")
                : Cause("Unknown", "Causa todavía no confirmada", 25, false,
                    "Windows registró el cierre, pero no publicó una causa suficiente para modificar el sistema con seguridad.",
                    "Windows registró el cierre sin identificar una causa concluyente.",
                    game is null ? "Conservar la evidencia y repetir con monitoreo activo." : "Comprobar archivos oficiales y recopilar otra sesión."));
        }

        // Sorting puts the highest score first. The fixed scores above are all distinct, so the
        // order is fully determined by which causes were added.
        causes = causes.OrderByDescending(item => item.ConfidenceScore).ToList();
        // The plan is built after sorting because BuildRecoveryPlan treats the first cause as
        // primary and summarizes only the top three titles.
        var plan = BuildRecoveryPlan(evidence, crash, game, causes);
        var primary = causes[0];
        var origin = DetermineLikelyOrigin(causes, isHang, distinctGameCrashes);

        // A hang sets the Status even when a confirmed cause exists. Otherwise the primary cause's
        // Confirmed flag chooses between the two remaining labels. The launcher falls back to
        // path-based detection when no installed game matched.
        return new GameCrashReport
        {
            CrashDetected = true,
            GameName = gameName,
            ProcessName = processName,
            ExecutablePath = crash.AppPath,
            Launcher = game?.Launcher ?? DetectLauncher(crash.AppPath),
            LauncherId = game?.LauncherId ?? "",
            CrashTime = crash.Time,
            Status = isHang ? "Congelamiento detectado" : primary.Confirmed ? "Causa probable detectada" : "Requiere más evidencia",
            Summary = $"{gameName}: {primary.Explanation}",
            Confidence = primary.Confidence,
            IncidentType = isHang ? "Congelamiento / dejó de responder" : "Cierre inesperado",
            LikelyOrigin = origin.Origin,
            OriginExplanation = origin.Explanation,
            Causes = causes,
            Evidence = BuildEvidence(crash, causes),
            RecoveryPlan = plan
        };
    }

    /// <summary>
    /// These are ordered heuristics, and the first one that fits returns true. Crash-reporter names
    /// count as games, because reporters are what launch when a game dies. The install-folder
    /// fragments need backslashes, so forward-slash paths miss that rule. When both inputs are null
    /// or blank, the result is false.
    /// </summary>
    public static bool IsLikelyGameExecutable(string? processName, string? executablePath = null)
    {
        var name = Path.GetFileNameWithoutExtension(processName ?? "");
        var path = executablePath ?? "";
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(path)) return false;
        // An empty window title is passed, so only the process name can match a reporter phrase
        // here.
        if (IsCrashReporter(name, "")) return true;
        if (KnownGameProcesses.Contains(name)) return true;
        if (path.Contains("steamapps\\common", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\Epic Games\\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\XboxGames\\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\Riot Games\\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\Ubisoft\\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\EA Games\\", StringComparison.OrdinalIgnoreCase)) return true;
        return name.Contains("Win64-Shipping", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("UnityPlayer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The exclusion markers are checked first and reject the event even when its ID would
    /// otherwise qualify. Events with ID 1002, or events that look like hangs, are accepted as is.
    /// ID 1000 needs a non-blank app name. Any other event needs one of the listed crash keywords
    /// in its event name or raw text.
    /// </summary>
    public static bool IsConfirmedCrashEvidence(GameApplicationCrashEvidence crash)
    {
        var text = crash.EventName + " " + crash.Raw;
        if (text.Contains("RADAR_PRE_LEAK", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("RADAR_PRE_LEAK_64", StringComparison.OrdinalIgnoreCase))
            return false;
        if (crash.EventId == 1002 || IsApplicationHang(crash)) return true;
        if (crash.EventId == 1000) return !string.IsNullOrWhiteSpace(crash.AppName);
        return text.Contains("APPCRASH", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("AppHang", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("BEX64", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("BEX", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("CLR20r3", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("MoAppCrash", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Name and title are joined with a space, and C# turns null operands into empty text, so
    /// either argument may be null. A phrase found in either one counts.
    /// </summary>
    public static bool IsCrashReporter(string? processName, string? windowTitle)
    {
        var value = (processName + " " + windowTitle);
        return value.Contains("Crash Reporter", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("CrashReporter", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("CrashReportClient", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Crash Dumper", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("CrashDumper", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("upload a crash dump", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("process has crashed", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("UnityCrashHandler", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring test against OverlayTerms. Null or whitespace input is false.
    /// </summary>
    public static bool IsOverlayModule(string? value)
        => !string.IsNullOrWhiteSpace(value) && OverlayTerms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Case-insensitive substring test against AntiCheatTerms. Null or whitespace input is false.
    /// </summary>
    public static bool IsAntiCheatModule(string? value)
        => !string.IsNullOrWhiteSpace(value) && AntiCheatTerms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any one of three signals ties an event to a game: executable or path heuristics, a
    /// crash-reporter name in the app name or event name, or a match against an installed game.
    /// </summary>
    private static bool IsGameCrash(GameApplicationCrashEvidence crash, IReadOnlyCollection<GameInstallationInfo> games)
        => IsLikelyGameExecutable(crash.AppName, crash.AppPath) ||
           IsCrashReporter(crash.AppName, crash.EventName) ||
           games.Any(game => MatchesGame(crash, game));

    /// <summary>
    /// Treats as a hang any event with ID 1002, any event whose name says hang, and any event whose
    /// raw text carries the Spanish or English "stopped responding" phrasing.
    /// </summary>
    private static bool IsApplicationHang(GameApplicationCrashEvidence crash)
        => crash.EventId == 1002 ||
           crash.EventName.Contains("AppHang", StringComparison.OrdinalIgnoreCase) ||
           crash.EventName.Contains("Application Hang", StringComparison.OrdinalIgnoreCase) ||
           crash.Raw.Contains("dejó de responder", StringComparison.OrdinalIgnoreCase) ||
           crash.Raw.Contains("stopped interacting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in priority order and the first match wins. For example, OverlayConflict plus
    /// PendingRestart yields "PC o Windows". A hang with one affected executable yields "game or
    /// its files", while a hang seen across two executables skips that branch and yields "PC
    /// environment". RecentGameUpdate outranks the multi-game check.
    /// </summary>
    private static (string Origin, string Explanation) DetermineLikelyOrigin(
        IReadOnlyCollection<GameCrashCause> causes,
        bool isHang,
        int distinctAffectedGames)
    {
        var codes = causes.Select(item => item.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (codes.Overlaps(new[] { "HardwareInstability", "GraphicsDriverReset", "MemoryPressure", "StorageStall", "PendingRestart" }))
        {
            return ("PC o Windows",
                "Hay evidencia temporal de hardware, controlador, memoria, disco o un reinicio pendiente junto al incidente del juego.");
        }

        if (codes.Overlaps(new[] { "OverlayConflict", "AntiCheatConflict" }))
        {
            return ("Conflicto externo al juego",
                "La evidencia apunta a una superposición o protección antitrampas que interactúa con el juego.");
        }

        if (codes.Contains("RecentGameUpdate") || (isHang && distinctAffectedGames <= 1))
        {
            return ("Probablemente el juego o sus archivos",
                "El incidente está aislado en este juego y Windows no registró una falla simultánea del sistema. Es una probabilidad, no una confirmación.");
        }

        if (distinctAffectedGames >= 2)
        {
            return ("Probablemente el entorno del PC",
                "Varios juegos distintos presentaron incidentes, lo que sugiere un factor compartido. Hace falta monitoreo para identificarlo.");
        }

        return ("No confirmado",
            "La evidencia disponible no permite separar con seguridad un fallo interno del juego de un problema del PC.");
    }

    /// <summary>
    /// A direct match wins. Otherwise a guess is made only for crash-reporter events, since the
    /// reporter's own name says nothing about the game. The guess is the game whose LastPlayed is
    /// closest to the crash, among games played no earlier than two days before it. With a crash at
    /// 12:00, a game last played at 11:40 beats one played 47 hours earlier.
    /// </summary>
    private static GameInstallationInfo? MatchInstalledGame(
        GameApplicationCrashEvidence crash,
        IReadOnlyCollection<GameInstallationInfo> games)
    {
        var explicitMatch = games.FirstOrDefault(game => MatchesGame(crash, game));
        if (explicitMatch is not null) return explicitMatch;
        if (!IsCrashReporter(crash.AppName, crash.EventName)) return null;

        return games
            .Where(game => game.LastPlayed is not null && game.LastPlayed >= crash.Time.AddDays(-2))
            .OrderBy(game => Math.Abs((game.LastPlayed!.Value - crash.Time).TotalMinutes))
            .FirstOrDefault();
    }

    /// <summary>
    /// Three tests, in order. First, the install folder is a prefix of the app path or module path;
    /// a blank folder is skipped, because every string starts with an empty one. Second, the launch
    /// executable's file name equals the crashing app's file name. Third, a word of at least five
    /// characters from the game's name appears in the raw text. "Big Racing Club" yields only
    /// "Racing".
    /// </summary>
    private static bool MatchesGame(GameApplicationCrashEvidence crash, GameInstallationInfo game)
    {
        if (!string.IsNullOrWhiteSpace(game.InstallLocation) &&
            (crash.AppPath.StartsWith(game.InstallLocation, StringComparison.OrdinalIgnoreCase) ||
             crash.ModulePath.StartsWith(game.InstallLocation, StringComparison.OrdinalIgnoreCase))) return true;
        if (!string.IsNullOrWhiteSpace(game.LaunchExecutable) &&
            Path.GetFileName(crash.AppName).Equals(Path.GetFileName(game.LaunchExecutable), StringComparison.OrdinalIgnoreCase)) return true;
        var tokens = game.Name.Split(new[] { ' ', ':', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length >= 5).ToList();
        return tokens.Count > 0 && tokens.Any(token => crash.Raw.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each flag comes from the set of cause codes. Verifying files additionally needs a recognized
    /// launcher and a primary cause that points at the game itself. The steps are appended in a
    /// fixed sequence, not in cause-score order, so a step's position in the list depends only on
    /// which flags are set.
    /// </summary>
    private static GameRecoveryPlan BuildRecoveryPlan(
        GameCrashEvidenceSnapshot evidence,
        GameApplicationCrashEvidence crash,
        GameInstallationInfo? game,
        IReadOnlyCollection<GameCrashCause> causes)
    {
        var codes = causes.Select(item => item.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The launcher comes from the matched game when there is one, and otherwise from path
        // fragments in the executable path. Its value decides officialLauncher on the next line.
        var launcher = game?.Launcher ?? DetectLauncher(crash.AppPath);
        var officialLauncher = launcher is "Steam" or "Epic Games" or "Xbox" or "Riot" or "EA" or "Ubisoft";
        // Causes arrive already sorted, so the first code is the highest-scoring one. An empty
        // collection gives "" and disables the file-verification step.
        var primaryCode = causes.FirstOrDefault()?.Code ?? "";
        var gameRelevant = primaryCode is "RecentGameUpdate" or "AntiCheatConflict" or "ApplicationMemoryFault" or "ApplicationHang";
        // Overlay process names are de-duplicated ignoring case. They are listed whether or not an
        // overlay cause was found.
        var overlayProcesses = evidence.ActiveOverlays.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no game matched, the install location falls back to the crashing executable's
        // folder, and to "" when the path has no directory part.
        var plan = new GameRecoveryPlan
        {
            GameName = game?.Name ?? FriendlyProcessName(Path.GetFileNameWithoutExtension(crash.AppName)),
            ProcessName = Path.GetFileNameWithoutExtension(crash.AppName),
            Launcher = launcher,
            LauncherId = game?.LauncherId ?? "",
            InstallLocation = game?.InstallLocation ?? Path.GetDirectoryName(crash.AppPath) ?? "",
            CauseSummary = string.Join("; ", causes.Take(3).Select(item => item.Title)),
            PendingRestart = evidence.PendingRestart,
            StopConflictingOverlays = codes.Contains("OverlayConflict"),
            VerifyOfficialGameFiles = officialLauncher && gameRelevant,
            CaptureDriverSnapshot = codes.Contains("GraphicsDriverReset") || codes.Contains("GraphicsPath") || codes.Contains("OverlayConflict"),
            PrepareDriverRecovery = codes.Contains("GraphicsDriverReset"),
            OpenStorageHealth = codes.Contains("StorageStall"),
            OpenProcessReview = codes.Contains("MemoryPressure"),
            StopAutomaticChanges = codes.Contains("HardwareInstability"),
            RelatedOverlayProcesses = overlayProcesses,
            RunningGameProcesses = evidence.RunningProcesses
                .Where(item => IsLikelyGameExecutable(item.Name, item.Path))
                .Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
        // Hardware evidence goes first so the advice to hold off on driver changes comes before
        // any step that touches drivers.
        if (plan.StopAutomaticChanges) plan.Steps.Add("Conservar el estado actual: no instalar ni revertir drivers mientras exista un evento WHEA correlacionado.");
        if (plan.PendingRestart) plan.Steps.Add("Reiniciar Windows para completar cambios pendientes.");
        if (plan.StopConflictingOverlays) plan.Steps.Add("Cerrar temporalmente overlays confirmados y guardar cuáles estaban activos.");
        if (plan.CaptureDriverSnapshot) plan.Steps.Add("Guardar versiones y paquetes del controlador gráfico antes de cualquier cambio.");
        if (plan.VerifyOfficialGameFiles) plan.Steps.Add("Comprobar los archivos desde " + launcher + ", sin usar descargas de terceros.");
        if (plan.PrepareDriverRecovery) plan.Steps.Add("Comparar la sesión posterior; solo ofrecer reinstalación o reversión oficial si el fallo gráfico se repite.");
        if (plan.OpenProcessReview) plan.Steps.Add("Revisar únicamente procesos que mantuvieron la memoria al límite.");
        if (plan.OpenStorageHealth) plan.Steps.Add("Revisar espacio, salud publicada por Windows y saturación sostenida del disco.");
        // Ensures the plan always has at least one step when no flag applied.
        if (plan.Steps.Count == 0) plan.Steps.Add("Guardar la evidencia y recopilar otra sesión antes de modificar el sistema.");
        return plan;
    }

    /// <summary>
    /// The script prints one compressed JSON object whose property names match the snapshot model.
    /// Parsing is case-insensitive. Every failure path returns a snapshot with CollectionErrors set
    /// instead of throwing.
    /// </summary>
    public async Task<GameCrashEvidenceSnapshot> CollectEvidenceAsync()
    {
        // The script suppresses errors, forces UTF-8 output and looks back seven days. EventFields
        // reads named event data. FirstValue prefers named fields and otherwise takes a positional
        // property chosen per event ID from the $ix table, where -1 means no fallback.
        // SystemEvents scans up to 1200 entries, filters by ID and provider regex, keeps 120 and
        // trims details to 900 characters. Application events are capped at 800, with raw text
        // trimmed to 1400 characters. Installed games come from launcher manifests and fixed
        // folders.
        const string script = @"$ErrorActionPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
$since = (Get-Date).AddDays(-7)

function EventFields($event) {
    $fields = @{}
    try {
        $xml = [xml]$event.ToXml()
        foreach($item in @($xml.Event.EventData.Data)) {
            $name = [string]$item.Name
            if(-not $name) { $name = 'Value' + $fields.Count }
            $fields[$name] = [string]$item.'#text'
        }
    } catch {}
    return $fields
}
function FirstValue($fields, [string[]]$names, [string[]]$fallback, [int]$fallbackIndex) {
    foreach($name in $names) { if($fields.ContainsKey($name) -and $fields[$name]) { return [string]$fields[$name] } }
    if($fallbackIndex -ge 0 -and $fallback.Count -gt $fallbackIndex) { return [string]$fallback[$fallbackIndex] }
    return ''
}
function SystemEvents([string]$logName, [int[]]$ids, [string]$providerPattern) {
    $items = @()
    Get-WinEvent -FilterHashtable @{ LogName=$logName; StartTime=$since } -MaxEvents 1200 | Where-Object {
        ($ids.Count -eq 0 -or $_.Id -in $ids) -and (!$providerPattern -or $_.ProviderName -match $providerPattern)
    } | Select-Object -First 120 | ForEach-Object {
        $detail = (@($_.Properties | ForEach-Object { [string]$_.Value }) -join ' | ')
        if($detail.Length -gt 900) { $detail = $detail.Substring(0,900) }
        $items += [pscustomobject]@{ Time=$_.TimeCreated.ToString('o'); Provider=[string]$_.ProviderName; EventId=[int]$_.Id; Detail=$detail }
    }
    return $items
}

$pending = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or
    (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') -or
    [bool](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue)

$crashes = @()
$overlayCrashes = @()
Get-WinEvent -FilterHashtable @{ LogName='Application'; StartTime=$since; Id=1000,1001,1002 } -MaxEvents 800 | ForEach-Object {
    $values = @($_.Properties | ForEach-Object { [string]$_.Value })
    $fields = EventFields $_
    $ix = if($_.Id -eq 1001) { @(5,-1,8,-1,2,11) } elseif($_.Id -eq 1002) { @(0,5,-1,-1,-1,-1) } else { @(0,10,3,11,-1,6) }
    $app = FirstValue $fields @('AppName','FaultingApplicationName','P1') $values $ix[0]
    $path = FirstValue $fields @('AppPath','FaultingApplicationPath','P2') $values $ix[1]
    $module = FirstValue $fields @('ModuleName','FaultingModuleName','P4') $values $ix[2]
    $modulePath = FirstValue $fields @('ModulePath','FaultingModulePath','P5') $values $ix[3]
    $eventName = if($_.Id -eq 1002) { 'Application Hang' } else { FirstValue $fields @('EventName') $values $ix[4] }
    $exception = FirstValue $fields @('ExceptionCode','P7') $values $ix[5]
    $raw = ($values -join ' | ')
    if($raw.Length -gt 1400) { $raw = $raw.Substring(0,1400) }
    $entry = [pscustomobject]@{ Time=$_.TimeCreated.ToString('o'); AppName=$app; AppPath=$path; ModuleName=$module; ModulePath=$modulePath; EventName=$eventName; ExceptionCode=$exception; EventId=[int]$_.Id; Raw=$raw }
    if(""$app $path $module $modulePath $raw"" -match 'FPSRunner|Razer.InGameOverlay|DiscordHook|GameOverlayRenderer|RTSSHooks|Overwolf|NahimicOSD|SonicStudio|SS2OSD|NVIDIA Share|nvsphelper|MedalEncoder|EOSOverlayRenderer') { $overlayCrashes += $entry }
    $crashes += $entry
}

$graphics = SystemEvents 'System' @(4101,153,14,13) 'Display|nvlddmkm|amdkmdag|amdwddmg|igfx|Intel.*Graphics'
$hardware = SystemEvents 'System' @(1,17,18,19,20,46) 'WHEA-Logger'
$storage = SystemEvents 'System' @(7,11,51,129,153,157) 'disk|storahci|stornvme|iaStor|volmgr|Ntfs'
$memory = SystemEvents 'System' @(2004) 'Resource-Exhaustion-Detector'

$overlayPattern = 'FPSRunner|Razer.InGameOverlay|RazerCortex|Overwolf|RTSS|MSIAfterburner|NVIDIA Share|nvsphelper|GameBar|DiscordSystemHelper|Discord|Nahimic|SonicStudio|Medal'
$overlays = @(Get-Process | Where-Object { $_.ProcessName -match $overlayPattern } | Select-Object -ExpandProperty ProcessName -Unique)
$processes = @(Get-Process | ForEach-Object {
    $path = ''
    try { $path = $_.Path } catch {}
    [pscustomobject]@{ Name=$_.ProcessName; Path=[string]$path }
})

$games = @()
$steamPath = (Get-ItemProperty 'HKCU:\Software\Valve\Steam' -Name SteamPath -ErrorAction SilentlyContinue).SteamPath
if([string]::IsNullOrWhiteSpace($steamPath)) { $steamPath = 'C:\Program Files (x86)\Steam' }
$steamRoots = @($steamPath)
$libraryFile = Join-Path $steamPath 'steamapps\libraryfolders.vdf'
if(Test-Path $libraryFile) {
    $libraryText = Get-Content $libraryFile -Raw
    [regex]::Matches($libraryText, '""path""\s+""([^""]+)""') | ForEach-Object { $steamRoots += $_.Groups[1].Value.Replace('\\','\') }
}
foreach($root in @($steamRoots | Select-Object -Unique)) {
    $apps = Join-Path $root 'steamapps'
    if(!(Test-Path $apps)) { continue }
    Get-ChildItem $apps -Filter 'appmanifest_*.acf' -File | ForEach-Object {
        $text = Get-Content $_.FullName -Raw
        $id = [regex]::Match($text, '""appid""\s+""(\d+)""').Groups[1].Value
        $name = [regex]::Match($text, '""name""\s+""([^""]+)""').Groups[1].Value
        $dir = [regex]::Match($text, '""installdir""\s+""([^""]+)""').Groups[1].Value
        $updated = [regex]::Match($text, '""LastUpdated""\s+""(\d+)""').Groups[1].Value
        $played = [regex]::Match($text, '""LastPlayed""\s+""(\d+)""').Groups[1].Value
        if($id -and $name) {
            $games += [pscustomobject]@{ Name=$name; Launcher='Steam'; LauncherId=$id; InstallLocation=(Join-Path $apps ""common\$dir""); LaunchExecutable=''; LastUpdated=if($updated){[DateTimeOffset]::FromUnixTimeSeconds([long]$updated).ToString('o')}else{$null}; LastPlayed=if($played -and [long]$played -gt 0){[DateTimeOffset]::FromUnixTimeSeconds([long]$played).ToString('o')}else{$null} }
        }
    }
}

$epicManifests = 'C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests'
if(Test-Path $epicManifests) {
    Get-ChildItem $epicManifests -Filter '*.item' -File | ForEach-Object {
        try {
            $item = Get-Content $_.FullName -Raw | ConvertFrom-Json
            if($item.DisplayName -and $item.InstallLocation) {
                $games += [pscustomobject]@{ Name=[string]$item.DisplayName; Launcher='Epic Games'; LauncherId=[string]$item.AppName; InstallLocation=[string]$item.InstallLocation; LaunchExecutable=[string]$item.LaunchExecutable; LastUpdated=$null; LastPlayed=$null }
            }
        } catch {}
    }
}

if(Test-Path 'C:\XboxGames') {
    Get-ChildItem 'C:\XboxGames' -Directory | ForEach-Object { $games += [pscustomobject]@{ Name=$_.Name; Launcher='Xbox'; LauncherId=''; InstallLocation=$_.FullName; LaunchExecutable=''; LastUpdated=$null; LastPlayed=$null } }
}
foreach($entry in @(
    @{Path='C:\Riot Games'; Launcher='Riot'}, @{Path='C:\Program Files\EA Games'; Launcher='EA'},
    @{Path='C:\Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games'; Launcher='Ubisoft'})) {
    if(Test-Path $entry.Path) { Get-ChildItem $entry.Path -Directory | ForEach-Object { $games += [pscustomobject]@{ Name=$_.Name; Launcher=$entry.Launcher; LauncherId=''; InstallLocation=$_.FullName; LaunchExecutable=''; LastUpdated=$null; LastPlayed=$null } } }
}

[pscustomobject]@{
    PendingRestart=[bool]$pending; ApplicationCrashes=@($crashes); GraphicsEvents=@($graphics);
    HardwareEvents=@($hardware); StorageEvents=@($storage); MemoryEvents=@($memory);
    OverlayCrashes=@($overlayCrashes); InstalledGames=@($games); RunningProcesses=@($processes); ActiveOverlays=@($overlays)
} | ConvertTo-Json -Depth 8 -Compress";

        try
        {
            // PowerShell errors are left out of the captured output, and the run is given 28
            // seconds.
            var output = await ProcessService.RunPowerShellAsync(script, includeErrors: false, timeoutSeconds: 28);
            // The JSON is cut from the first "{" to the last "}", so any text printed before or
            // after the object is ignored.
            var start = output.IndexOf('{');
            var end = output.LastIndexOf('}');
            // No object in the output. The error keeps up to 1200 characters of whatever was
            // printed, or a fixed message when nothing was printed at all.
            if (start < 0 || end <= start)
            {
                return new GameCrashEvidenceSnapshot
                {
                    CollectionErrors = new List<string>
                    {
                        string.IsNullOrWhiteSpace(output) ? "El proveedor de Windows no devolvió datos." : output[..Math.Min(output.Length, 1200)]
                    }
                };
            }

            // A JSON null deserializes to null, so it is replaced with an empty snapshot.
            var evidence = JsonSerializer.Deserialize<GameCrashEvidenceSnapshot>(output[start..(end + 1)], JsonOptions)
                           ?? new GameCrashEvidenceSnapshot();
            // The same title can be reported more than once, for example from overlapping library
            // roots. Entries are grouped by launcher plus ID, or by launcher plus folder when
            // there is no ID, and the most recently played entry is kept. A null LastPlayed sorts
            // last in descending order, so dated entries win.
            evidence.InstalledGames = evidence.InstalledGames
                .GroupBy(item => string.IsNullOrWhiteSpace(item.LauncherId) ? item.Launcher + "|" + item.InstallLocation : item.Launcher + "|" + item.LauncherId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.LastPlayed).First()).ToList();
            return evidence;
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a malformed JSON error, is reported as its
            // type name and message.
            return new GameCrashEvidenceSnapshot { CollectionErrors = new List<string> { ex.GetType().Name + ": " + ex.Message } };
        }
    }

    /// <summary>
    /// Reads at most the seven most recently written incident files, with one JSON incident per
    /// line. Lines that fail to parse are skipped, and incidents older than seven days are dropped.
    /// An error on the directory or a file stops reading and returns whatever was collected so far.
    /// </summary>
    private List<PerformanceIncident> ReadRecentPerformanceIncidents()
    {
        var incidents = new List<PerformanceIncident>();
        try
        {
            if (!Directory.Exists(_monitoringDirectory)) return incidents;
            var files = Directory.EnumerateFiles(_monitoringDirectory, "incidents-*.jsonl")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(7);
            foreach (var file in files)
            {
                foreach (var line in File.ReadLines(file))
                {
                    try
                    {
                        var incident = JsonSerializer.Deserialize<PerformanceIncident>(line, JsonOptions);
                        if (incident is not null && incident.Timestamp >= DateTimeOffset.Now.AddDays(-7))
                            incidents.Add(incident);
                    }
                    catch
                    {
                        // Ignorar una línea parcial o antigua sin detener el análisis.
                    }
                }
            }
        }
        catch
        {
            // La evidencia del sistema todavía puede analizarse sin el monitoreo.
        }
        return incidents;
    }

    /// <summary>
    /// The comparison is in seconds and inclusive, so an event exactly at the window edge counts.
    /// The test uses the absolute difference, so events before and after the crash count alike.
    /// </summary>
    private static List<T> Near<T>(IEnumerable<T> items, DateTimeOffset time, Func<T, DateTimeOffset> selector, TimeSpan window)
        => items.Where(item => Math.Abs((selector(item) - time).TotalSeconds) <= window.TotalSeconds).ToList();

    /// <summary>
    /// Labels the score: 85 and above is "Alta", 55 to 84 is "Media", below 55 is "Baja". So 92 is
    /// "Alta", 82 and 58 are "Media", and 48 is "Baja". Blank evidence is replaced by a default
    /// sentence, so every cause has some evidence text.
    /// </summary>
    private static GameCrashCause Cause(string code, string title, int score, bool confirmed, string explanation, string evidence, string action)
        => new()
        {
            Code = code,
            Title = title,
            ConfidenceScore = score,
            Confidence = score >= 85 ? "Alta" : score >= 55 ? "Media" : "Baja",
            Confirmed = confirmed,
            Explanation = explanation,
            Evidence = string.IsNullOrWhiteSpace(evidence) ? "Evidencia registrada sin detalle adicional." : evidence,
            RecommendedAction = action
        };

    /// <summary>
    /// Counts at most four events, so ten correlated events are still reported as four. An empty
    /// sequence produces the "no events" sentence.
    /// </summary>
    private static string EventEvidence(IEnumerable<GameSystemEventEvidence> events)
    {
        var list = events.Take(4).ToList();
        return list.Count == 0 ? "Windows no registró eventos relacionados en ese momento." :
            $"Windows registró {list.Count} evento(s) relacionado(s) cerca del fallo.";
    }

    /// <summary>
    /// Three fixed lines (time, application, method) come first, then one line per cause in the
    /// order passed, which AnalyzeEvidence gives already sorted by score.
    /// </summary>
    private static List<string> BuildEvidence(GameApplicationCrashEvidence crash, IEnumerable<GameCrashCause> causes)
    {
        var evidence = new List<string>
        {
            $"{(IsApplicationHang(crash) ? "Congelamiento" : "Cierre")}: {crash.Time:dd/MM/yyyy HH:mm:ss}",
            "Aplicación: " + FirstUseful(crash.AppName, "no informada"),
            "Windows registró el incidente y PostFor comparó los eventos ocurridos alrededor de ese momento."
        };
        evidence.AddRange(causes.Select(item => item.Title + ": " + item.Evidence));
        return evidence;
    }

    /// <summary>
    /// Case-insensitive substring test against a fixed list of graphics-driver and graphics-API
    /// module names. The short terms match any module name that contains them.
    /// </summary>
    private static bool IsGraphicsModule(string? value)
        => !string.IsNullOrWhiteSpace(value) && new[] { "nvwgf2umx", "nvlddmkm", "atidxx", "amdxx", "amdkmdag", "igc64", "igd", "dxgi", "d3d11", "d3d12" }
            .Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The checks run in a fixed order and the first hit decides, so a value containing two terms
    /// gets the earlier label. Unmatched values become their file name without extension, and an
    /// empty value stays empty, which AnalyzeEvidence then filters out.
    /// </summary>
    internal static string FriendlyOverlayName(string value)
        => value.Contains("Razer", StringComparison.OrdinalIgnoreCase) || value.Contains("FPSRunner", StringComparison.OrdinalIgnoreCase) ? "Razer Cortex" :
           value.Contains("Discord", StringComparison.OrdinalIgnoreCase) ? "Discord" :
           value.Contains("Overwolf", StringComparison.OrdinalIgnoreCase) ? "Overwolf" :
           value.Contains("RTSS", StringComparison.OrdinalIgnoreCase) ? "RivaTuner" :
           value.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || value.Contains("nvsphelper", StringComparison.OrdinalIgnoreCase) ? "Overlay de NVIDIA" :
           value.Contains("GameOverlayRenderer", StringComparison.OrdinalIgnoreCase) ? "Overlay de Steam" :
           value.Contains("Nahimic", StringComparison.OrdinalIgnoreCase) || value.Contains("Sonic", StringComparison.OrdinalIgnoreCase) ? "Overlay de audio" :
           Path.GetFileNameWithoutExtension(value);

    /// <summary>
    /// The first matching fragment wins and null is treated as empty. Unlike
    /// IsLikelyGameExecutable, no backslashes are required, so these matches are looser.
    /// </summary>
    private static string DetectLauncher(string? path)
    {
        path ??= "";
        if (path.Contains("steamapps", StringComparison.OrdinalIgnoreCase)) return "Steam";
        if (path.Contains("Epic Games", StringComparison.OrdinalIgnoreCase)) return "Epic Games";
        if (path.Contains("XboxGames", StringComparison.OrdinalIgnoreCase)) return "Xbox";
        if (path.Contains("Riot Games", StringComparison.OrdinalIgnoreCase)) return "Riot";
        if (path.Contains("EA Games", StringComparison.OrdinalIgnoreCase)) return "EA";
        if (path.Contains("Ubisoft", StringComparison.OrdinalIgnoreCase)) return "Ubisoft";
        return "Desconocido";
    }

    /// <summary>
    /// Strips either shipping suffix ignoring case, so "Foo-Win64-Shipping" becomes "Foo". Null or
    /// blank input gives a fixed placeholder.
    /// </summary>
    internal static string FriendlyProcessName(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Juego no identificado" : value.Replace("-Win64-Shipping", "", StringComparison.OrdinalIgnoreCase).Replace("_Win64_Shipping", "", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the first non-blank value, or "" when all are blank.
    /// </summary>
    private static string FirstUseful(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    /// <summary>
    /// A per-user folder under local application data. It is read by
    /// ReadRecentPerformanceIncidents, and a missing folder simply means no incidents.
    /// </summary>
    private readonly string _monitoringDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PostFor", "monitoring");
    /// <summary>
    /// Shared by snapshot and incident parsing, so property-name casing in the JSON does not
    /// matter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Compared against the process name without its extension, ignoring case, so "cs2.exe" matches
    /// "cs2".
    /// </summary>
    private static readonly HashSet<string> KnownGameProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "TslGame", "UAGame", "Unrailed", "UnrailedGame", "LeagueClient", "League of Legends",
        "VALORANT-Win64-Shipping", "FortniteClient-Win64-Shipping", "cs2", "csgo"
    };
    /// <summary>
    /// The script's overlay-crash regex lists these same thirteen terms, so a change here needs the
    /// matching change there for overlay crashes to be collected.
    /// </summary>
    private static readonly string[] OverlayTerms =
    {
        "FPSRunner", "Razer.InGameOverlay", "DiscordHook", "GameOverlayRenderer", "RTSSHooks", "Overwolf",
        "NahimicOSD", "SonicStudio", "SS2OSD", "NVIDIA Share", "nvsphelper", "MedalEncoder", "EOSOverlayRenderer"
    };
    /// <summary>
    /// Matched as case-insensitive substrings against the module name, the module path and the full
    /// raw event text.
    /// </summary>
    private static readonly string[] AntiCheatTerms =
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BattlEye", "BEDaisy", "BEService", "vgk", "Vanguard", "ACE-BASE",
        "AntiCheatExpert", "XIGNCODE", "mhyprot", "FACEIT"
    };
}
