/*
 * Runs the game-related recovery actions for the main window and updates its health summary and
 * layout. VerifySteamGamesAsync asks Steam to validate one or more AppIds.
 * RecoverGameOverlayConflictAsync builds a plan, encodes it and passes it to
 * RecoverGameCrashAsync, which decodes it, runs a series of checks and a confirmation, then
 * applies each requested step and reports what was done and what is still pending.
 * RecoverPostGameSlowdownAsync checks each process named in a decoded plan against the live system
 * and closes only the ones that are still hung, after the user confirms. All of them report
 * through StatusText, WriteLog, WriteHistory and PostForDialog.
 */
using PostFor.Models;
using PostFor.Services;
using System.Diagnostics;
using System.Windows;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when a validate request was launched for every accepted AppId. It returns
    /// false when a game is running, no AppId is accepted, the confirmation is cancelled or a
    /// launch throws. actionData is a comma-separated list of AppIds. RecoverGameCrashAsync passes
    /// confirmationAlreadyShown as true because its own Yes/No dialog already covered this step.
    /// gameName is shown only when exactly one AppId remains.
    /// </summary>
    private async Task<bool> VerifySteamGamesAsync(
        string actionData,
        bool confirmationAlreadyShown = false,
        string? gameName = null)
    {
        // Any running process the heuristic treats as a game blocks verification, not just the
        // requested one. Names are deduplicated without regard to case, so two instances of the
        // same executable are listed once.
        var openGames = Process.GetProcesses()
            .Where(process => GameStabilityDiagnosticService.IsLikelyGameProcess(process.ProcessName))
            .Select(process => process.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (openGames.Count > 0)
        {
            PostForDialog.Show(
                "Cierra primero los juegos que siguen abiertos: " + string.Join(", ", openGames) +
                ". Steam no puede comprobar correctamente archivos que están en uso.",
                "Verificación de juegos",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        // A token is kept only if it has at most 12 characters and all of them are digits. For
        // example, "440, abc, 440,,730" becomes ["440", "730"]: entries are trimmed, empty ones
        // dropped, "abc" rejected and the repeated "440" removed.
        var appIds = actionData
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => value.Length <= 12 && value.All(char.IsDigit))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (appIds.Count == 0)
        {
            PostForDialog.Show(
                "No se encontró un juego de Steam elegible para comprobar.",
                "Verificación de juegos",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        // One AppId plus a name gives [name]. Otherwise each id becomes "Steam App <id>", e.g.
        // "Steam App 440". The same list is reused for the history entry.
        var names = appIds.Count == 1 && !string.IsNullOrWhiteSpace(gameName)
            ? [gameName]
            : appIds.Select(id => "Steam App " + id).ToList();

        // Because of short-circuit evaluation, the dialog is never shown when
        // confirmationAlreadyShown is true.
        if (!confirmationAlreadyShown &&
            PostForDialog.Show(
                "Steam comprobará los archivos oficiales de:\n\n• " +
                string.Join("\n• ", names) +
                "\n\nSolo reemplazará archivos dañados o incompletos. PostFor no descargará drivers ni borrará configuraciones.",
                "Comprobar archivos oficiales",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return false;
        }

        try
        {
            // If a launch throws partway through, the AppIds launched before it stay requested.
            // The method still returns false, and no history entry is written.
            foreach (var appId in appIds)
            {
                Process.Start(new ProcessStartInfo("steam://validate/" + appId)
                {
                    UseShellExecute = true
                });
                WriteLog("[Games] Verificación oficial de Steam solicitada para AppId " + appId + ".");
                // The pause also follows the last request, so three AppIds take about 3.6 s in
                // total.
                await Task.Delay(1200);
            }

            // History and status are written only after every AppId has launched without an
            // exception.
            WriteHistory("Salud", "Comprobar juegos", "Iniciado", string.Join(", ", names));
            StatusText.Text = "Steam está comprobando los juegos seleccionados";
            return true;
        }
        catch (Exception ex)
        {
            WriteLog($"[Games] No se pudo abrir la verificación de Steam: {ex}");
            PostForDialog.Show(
                "No se pudo iniciar la comprobación desde Steam. No se modificó ningún archivo.",
                AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// The first token made entirely of digits becomes the AppId, with no length limit here. When
    /// there is none, the launcher is "Desconocido" and file verification is turned off. The plan
    /// is encoded and then decoded again inside RecoverGameCrashAsync, so it passes through the
    /// same checks and dialogs as any other recovery plan.
    /// </summary>
    private async Task RecoverGameOverlayConflictAsync(string actionData)
    {
        var steamAppId = actionData
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(value => value.All(char.IsDigit)) ?? "";

        var plan = new GameRecoveryPlan
        {
            GameName = "Juego afectado",
            Launcher = string.IsNullOrWhiteSpace(steamAppId) ? "Desconocido" : "Steam",
            LauncherId = steamAppId,
            CauseSummary = "Conflicto con una superposición",
            StopConflictingOverlays = true,
            CaptureDriverSnapshot = true,
            VerifyOfficialGameFiles = !string.IsNullOrWhiteSpace(steamAppId),
            Steps = new List<string>
            {
                "Cerrar temporalmente las superposiciones activas.",
                "Guardar el estado del controlador gráfico.",
                "Comprobar los archivos desde el launcher oficial cuando esté identificado."
            }
        };

        await RecoverGameCrashAsync(GameRecoveryPlanCodec.Encode(plan));
    }

    /// <summary>
    /// The guards run in order: the safe-operation check, decoding, the hardware-block flag,
    /// running games and finally the Yes/No confirmation. Each guard that fails returns before
    /// anything on the system is changed.
    /// </summary>
    private async Task RecoverGameCrashAsync(string actionData)
    {
        if (!EnsureGameSafeOperationAvailable("reparaciones y comprobaciones de procesos"))
        {
            return;
        }

        if (!GameRecoveryPlanCodec.TryDecode(actionData, out var plan))
        {
            PostForDialog.Show(
                "El plan de recuperación no contiene datos válidos. PostFor no realizará cambios.",
                "Recuperación de juegos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // When this flag is set, no step of the plan runs, whatever the other flags say.
        if (plan.StopAutomaticChanges)
        {
            PostForDialog.Show(
                "Windows registró un posible error de hardware cerca del cierre. Para proteger el equipo, " +
                "PostFor bloqueó cambios automáticos de drivers y conservará la evidencia.",
                "Cambios bloqueados por seguridad",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // A process is matched either by exact name against plan.ProcessName or by the heuristic,
        // so a game the heuristic misses still blocks recovery.
        var gameProcesses = GetRunningGameProcesses(plan);
        if (gameProcesses.Count > 0)
        {
            PostForDialog.Show(
                "Cierra primero los juegos que siguen abiertos: " + string.Join(", ", gameProcesses) +
                ". PostFor no forzará su cierre ni arriesgará partidas o archivos en uso.",
                "Finaliza el juego",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // This list is only a preview for the dialog. Overlays are actually stopped later by
        // StopForTestAsync, so the set that gets closed can differ from the set shown.
        var overlaysPreview = plan.StopConflictingOverlays
            ? _gameOverlayIsolationService.InspectRunningOverlays()
            : [];

        var overlayNames = overlaysPreview
            .Select(item => item.DisplayName)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // A plan with no steps still shows one fallback bullet in the dialog.
        var steps = plan.Steps.Count == 0
            ? "• Conservar y comparar la evidencia."
            : "• " + string.Join("\n• ", plan.Steps);

        var overlayText = overlayNames.Count == 0
            ? "No hay superposiciones abiertas en este momento."
            : "Superposiciones que se cerrarán temporalmente: " + string.Join(", ", overlayNames) + ".";

        if (PostForDialog.Show(
                $"Juego: {plan.GameName}\nCausa evaluada: {plan.CauseSummary}\n\n{steps}\n\n{overlayText}\n\n" +
                "PostFor no borrará DLL, no instalará drivers de terceros y no cambiará BIOS. ¿Aplicar las acciones seguras disponibles?",
                "Diagnosticar y reparar juego",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Steps run in a fixed order: driver snapshot, overlays, launcher repair, the tool
        // windows, then the notes. An exception from any step skips the remaining ones and shows
        // the incomplete dialog; steps already done are not undone.
        try
        {
            StatusText.Text = "Preparando recuperación de " + plan.GameName + "...";
            var completed = new List<string>();
            var pending = new List<string>();
            // Stays an empty string when no snapshot is requested, and is logged that way.
            var driverSnapshot = "";

            if (plan.CaptureDriverSnapshot)
            {
                driverSnapshot = await _driverRecoveryService.CaptureSnapshotAsync();
                completed.Add("Se guardó el estado de los drivers instalados.");
            }

            // A null result means overlay stopping was not requested. That is different from a
            // result whose Stopped list is empty.
            var isolation = plan.StopConflictingOverlays
                ? await _gameOverlayIsolationService.StopForTestAsync()
                : null;

            if (isolation is not null)
            {
                completed.Add(
                    isolation.Stopped.Count == 0
                        ? "No había superposiciones activas que cerrar."
                        : "Se cerraron temporalmente: " + string.Join(", ", isolation.Stopped) + ".");

                if (isolation.Remaining.Count > 0)
                {
                    pending.Add(
                        "No se pudieron cerrar: " + string.Join(", ", isolation.Remaining) +
                        ".");
                }
            }

            // Set only when a launcher repair was actually opened. It changes the wording of the
            // restart note and is written to the log.
            var opensLauncherRepair = false;

            if (plan.VerifyOfficialGameFiles)
            {
                // The Steam branch needs a non-empty LauncherId made only of digits. A Steam plan
                // without one falls through to TryOpenOfficialLauncherForRepair, which opens the
                // library instead. If VerifySteamGamesAsync returns false, nothing is added to
                // either list and the other launcher path is not tried.
                if (plan.Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(plan.LauncherId) &&
                    plan.LauncherId.All(char.IsDigit))
                {
                    // Any failure inside VerifySteamGamesAsync is handled and reported there, and
                    // the step is recorded as completed only when Steam was opened.
                    if (await VerifySteamGamesAsync(plan.LauncherId, confirmationAlreadyShown: true, gameName: plan.GameName))
                    {
                        opensLauncherRepair = true;
                        completed.Add("Steam abrió la comprobación oficial de archivos.");
                    }
                }
                else if (TryOpenOfficialLauncherForRepair(plan, out var launcherMessage))
                {
                    opensLauncherRepair = true;
                    completed.Add(launcherMessage);
                }
                else
                {
                    // Reached when the launcher name is unknown or none of its candidate
                    // executables exists.
                    pending.Add("El launcher no ofrece una comprobación automática documentada; no se abrió ninguna página ni descarga alternativa.");
                }
            }

            // Starting these shell targets can throw, and that exception goes to the catch below.
            if (plan.OpenProcessReview)
            {
                StartShell("taskmgr.exe");
                completed.Add("Se abrió el Administrador de tareas para revisar presión de memoria.");
            }

            if (plan.OpenStorageHealth)
            {
                StartShell("ms-settings:storagesense");
                completed.Add("Se abrió el estado de almacenamiento de Windows.");
            }

            // This flag only adds a note; no driver action is taken here.
            if (plan.PrepareDriverRecovery)
            {
                pending.Add("El driver quedó respaldado. PostFor solo ofrecerá reinstalar o volver atrás si el error gráfico se repite después de esta prueba.");
            }

            // A restart note is added if the plan says a restart is pending or if the registry
            // shows one pending right now.
            if (plan.PendingRestart || IsRestartPending())
            {
                pending.Add(opensLauncherRepair
                    ? "Cuando termine la comprobación del launcher, reinicia Windows antes de volver a jugar."
                    : "Reinicia Windows antes de volver a jugar.");
            }

            WriteLog(
                $"[Games] Plan universal aplicado. Juego={plan.GameName}; launcher={plan.Launcher}; causa={plan.CauseSummary}; " +
                $"overlays={string.Join(",", isolation?.Stopped ?? [])}; snapshot={driverSnapshot}; verificacion={opensLauncherRepair}.");

            WriteHistory("Salud", "Recuperación de juego", "Aplicado", plan.GameName + ": " + plan.CauseSummary);

            // When nothing completed, DefaultIfEmpty supplies a single fallback bullet.
            var message = "Acciones completadas:\n• " + string.Join(
                "\n• ",
                completed.DefaultIfEmpty("Se conservó la evidencia sin modificar el sistema."));

            if (pending.Count > 0)
            {
                message += "\n\nSiguiente comprobación:\n• " + string.Join("\n• ", pending);
            }

            PostForDialog.Show(message, "Recuperación preparada", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText.Text = "Recuperación preparada para " + plan.GameName;
        }
        catch (Exception ex)
        {
            WriteLog($"[Games] Falló el plan universal de recuperación: {ex}");
            PostForDialog.Show(
                "No se completaron todos los pasos. PostFor conservó el driver y no usó descargas alternativas.",
                "Recuperación incompleta",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusText.Text = "No se completó la recuperación del juego";
        }
    }

    /// <summary>
    /// Nothing is closed unless a process from the plan still passes every check now. The same
    /// process ID must have a matching identity, must not be protected, must look like a game or
    /// crash reporter, and must have a visible window that is not responding.
    /// </summary>
    private async Task RecoverPostGameSlowdownAsync(string actionData)
    {
        if (!PostGameSlowdownPlanCodec.TryDecode(actionData, out var plan))
        {
            PostForDialog.Show(
                "El diagnóstico ya no contiene un plan válido. PostFor no cerrará ningún proceso.",
                "Recuperación de rendimiento",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var recoverable = new List<Process>();

        foreach (var target in plan.ProcessTargets)
        {
            Process? process = null;
            try
            {
                // GetProcessById throws when the ID no longer exists. The catch below disposes the
                // process, if any, and skips the target.
                process = Process.GetProcessById(target.ProcessId);
                // Guards against a reused process ID. The name must match without regard to case,
                // and when a start time was recorded, the live StartTime must be within 2 s of it
                // in local time. A recorded time of 10:00:00 against a live 10:00:01.5 matches; a
                // live 10:00:05 does not. Reading StartTime can throw for processes that deny
                // access, which also leads to the catch.
                var sameProcess =
                    process.ProcessName.Equals(target.Name, StringComparison.OrdinalIgnoreCase) &&
                    (target.StartedAt is null ||
                     Math.Abs((process.StartTime - target.StartedAt.Value.LocalDateTime).TotalSeconds) <= 2);

                // Anti-cheat modules and one named client process are never closed, even when they
                // are hung.
                var protectedProcess =
                    GameCrashIntelligenceService.IsAntiCheatModule(process.ProcessName) ||
                    process.ProcessName.Equals("RiotClientServices", StringComparison.OrdinalIgnoreCase);
                var likelyGameProcess =
                    GameStabilityDiagnosticService.IsLikelyGameProcess(process.ProcessName) ||
                    GameStabilityDiagnosticService.IsCrashReporter(process.ProcessName, process.MainWindowTitle);

                // Only processes with a main window that Windows reports as not responding
                // qualify. Background processes and ones that are responding are skipped.
                var blockedVisibleProcess = process.MainWindowHandle != IntPtr.Zero && !process.Responding;

                // Process objects added here are kept open. This method owns them and disposes
                // them on every path below.
                if (sameProcess && !protectedProcess && likelyGameProcess && blockedVisibleProcess)
                {
                    recoverable.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }
            catch
            {
                process?.Dispose();
            }
        }

        // When no process qualifies, the plan flags decide the outcome in this order: restart,
        // then the memory listing, then a message that nothing needed closing.
        if (recoverable.Count == 0)
        {
            if (plan.PendingRestart)
            {
                RestartWindowsSafely();
                return;
            }

            if (plan.ReviewProcesses)
            {
                PostForDialog.Show(
                    "Ya no hay procesos del juego confirmados como bloqueados. La carga actual puede venir de otra aplicación.\n\n" +
                    GetTopProcessUsageText(),
                    "Procesos con mayor uso de memoria",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            PostForDialog.Show(
                "Los procesos bloqueados ya terminaron. No fue necesario cerrar nada y PostFor no modificó drivers ni servicios.",
                "Sin procesos bloqueados",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var processNames = recoverable
            .Select(process => process.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var confirmation = PostForDialog.Show(
            "Windows confirma que estos procesos no responden: " + string.Join(", ", processNames) + ".\n\n" +
            "PostFor intentará cerrarlos de forma normal y solo finalizará el proceso si continúa bloqueado. " +
            "No cerrará anticheats, servicios de Windows ni otras aplicaciones.\n\n¿Recuperar el rendimiento ahora?",
            "Recuperación segura después de un bloqueo",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            // On cancel, every Process kept open is released before returning.
            foreach (var process in recoverable)
            {
                process.Dispose();
            }

            return;
        }

        var closed = new List<string>();
        var skipped = new List<string>();

        try
        {
            StatusText.Text = "Cerrando procesos bloqueados y comprobando el rendimiento...";

            // Each process first gets CloseMainWindow and 700 ms to exit, and Refresh updates
            // HasExited and Responding. One that is still running and still hung has its process
            // tree killed, with a wait of up to 4 s; on timeout WaitAsync throws, and that is
            // recorded as skipped. One that responds again is skipped, not killed. One that has
            // exited counts as closed.
            foreach (var process in recoverable)
            {
                try
                {
                    process.CloseMainWindow();
                    await Task.Delay(700);
                    process.Refresh();

                    if (!process.HasExited)
                    {
                        if (process.MainWindowHandle != IntPtr.Zero && !process.Responding)
                        {
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4));
                        }
                        else
                        {
                            skipped.Add(process.ProcessName + ": volvió a responder");
                            continue;
                        }
                    }

                    closed.Add(process.ProcessName);
                }
                catch (Exception closeError)
                {
                    skipped.Add(process.ProcessName + ": " + closeError.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }

            // Waits before reading usage again, so the "after" figures are taken once the closures
            // have had time to take effect.
            await Task.Delay(1200);
            var runtimeAfter = await RuntimeUsageService.ReadAsync();

            var runtimeBeforeText =
                $"Antes: CPU {FormatRuntimePercent(plan.CpuBefore)}, RAM {FormatRuntimePercent(plan.RamBefore)}, disco {FormatRuntimePercent(plan.DiskBefore)}";
            var runtimeAfterText =
                $"Después: CPU {FormatRuntimePercent(runtimeAfter.CpuUsagePercent)}, RAM {FormatRuntimePercent(runtimeAfter.RamUsagePercent)}, disco {FormatRuntimePercent(runtimeAfter.DiskUsagePercent)}";

            // Duplicate names are shown once in the dialog, while the log below gets the raw list.
            var detail = closed.Count == 0
                ? "No fue necesario forzar el cierre de ningún proceso."
                : "Procesos bloqueados cerrados: " + string.Join(", ", closed.Distinct(StringComparer.OrdinalIgnoreCase)) + ".";

            if (skipped.Count > 0)
            {
                detail += "\nNo modificados: " + string.Join("; ", skipped) + ".";
            }

            WriteLog(
                $"[Health] Recuperación posterior a juego. Juego={plan.GameName}; cerrados={string.Join(",", closed)}; " +
                $"{runtimeBeforeText}; {runtimeAfterText}");
            WriteHistory("Salud", "Recuperar rendimiento después de un juego", "Completado", detail);

            PostForDialog.Show(
                $"{detail}\n\n{runtimeBeforeText}\n{runtimeAfterText}\n\n" +
                "PostFor no cambió drivers ni configuraciones. Si el equipo sigue lento, ejecuta Analizar PC nuevamente para correlacionar la carga restante.",
                "Recuperación completada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            StatusText.Text = "Rendimiento comprobado después del bloqueo";
            await RefreshHealthAsync(false);
        }
        catch (Exception ex)
        {
            // Covers failures outside the per-process handling, such as reading usage or writing
            // the report.
            foreach (var process in recoverable)
            {
                process.Dispose();
            }

            WriteLog($"[Health] No se completó la recuperación posterior al juego: {ex}");
            PostForDialog.Show(
                "No se pudo completar la recuperación. PostFor no modificó drivers ni servicios. Ejecuta Analizar PC para volver a comprobar el estado.",
                "Recuperación incompleta",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Lists up to six processes whose working set is at least 512 MiB (536,870,912 bytes), largest
    /// first, rounded to whole MB. For example, 1,610,612,736 bytes shows as "1536 MB". Processes
    /// whose data cannot be read are skipped silently, and every Process object is disposed.
    /// </summary>
    private static string GetTopProcessUsageText()
    {
        var candidates = new List<(string Name, long MemoryBytes)>();

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.WorkingSet64 >= 512L * 1024L * 1024L)
                {
                    candidates.Add((process.ProcessName, process.WorkingSet64));
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        var lines = candidates
            .OrderByDescending(item => item.MemoryBytes)
            .Take(6)
            .Select(item => $"{item.Name}: {item.MemoryBytes / 1024d / 1024d:0} MB")
            .ToList();

        return lines.Count == 0
            ? "No hay aplicaciones usando más de 512 MB en este momento."
            : string.Join("\n", lines);
    }

    /// <summary>
    /// A null value gives "Sin datos". Otherwise the "0" format rounds, so 42.6 becomes "43%".
    /// </summary>
    private static string FormatRuntimePercent(double? value)
    {
        return value is { } actual ? $"{actual:0}%" : "Sin datos";
    }

    /// <summary>
    /// Returns the names of running processes that match plan.ProcessName exactly (ignoring case)
    /// or that the heuristic treats as games. Names are deduplicated, processes that fail to read
    /// are ignored, and each Process is disposed.
    /// </summary>
    private static List<string> GetRunningGameProcesses(GameRecoveryPlan plan)
    {
        var matched = new List<string>();

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var explicitMatch =
                    !string.IsNullOrWhiteSpace(plan.ProcessName) &&
                    process.ProcessName.Equals(plan.ProcessName, StringComparison.OrdinalIgnoreCase);

                if (explicitMatch || GameStabilityDiagnosticService.IsLikelyGameProcess(process.ProcessName))
                {
                    matched.Add(process.ProcessName);
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return matched.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Tries two tiers. First, three launcher names map to a library URI; the names are compared in
    /// lowercase, so "STEAM" also matches. Otherwise, three other names map to one fixed executable
    /// path each, which is started only if the file exists. It returns false with an empty message
    /// for any other name or a missing file. Exceptions from Process.Start reach the caller.
    /// </summary>
    private static bool TryOpenOfficialLauncherForRepair(GameRecoveryPlan plan, out string message)
    {
        message = "";

        var libraryUri = plan.Launcher.ToLowerInvariant() switch
        {
            "steam" => "steam://open/library",
            "epic games" => "com.epicgames.launcher://library",
            "xbox" => "ms-windows-store://library",
            _ => null
        };

        if (libraryUri is not null)
        {
            Process.Start(new ProcessStartInfo(libraryUri) { UseShellExecute = true });
            message = $"Se abrió la biblioteca oficial de {plan.Launcher} para reparar {plan.GameName}.";
            return true;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var candidates = plan.Launcher.ToLowerInvariant() switch
        {
            "riot" => new[] { @"C:\Riot Games\Riot Client\RiotClientServices.exe" },
            "ea" =>
            [
                Path.Combine(programFiles, "Electronic Arts", "EA Desktop", "EA Desktop", "EADesktop.exe")
            ],
            "ubisoft" =>
            [
                Path.Combine(programFilesX86, "Ubisoft", "Ubisoft Game Launcher", "UbisoftConnect.exe")
            ],
            _ => Array.Empty<string>()
        };

        // FirstOrDefault on the empty array gives null, so unknown launchers end here as well.
        var launcherPath = candidates.FirstOrDefault(File.Exists);
        if (launcherPath is null)
        {
            return false;
        }

        Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = true });
        message =
            $"Se abrió el launcher oficial de {plan.Launcher}; este launcher requiere confirmar la reparación desde su biblioteca.";
        return true;
    }

    /// <summary>
    /// Returns true if either reboot-marker key exists or if Session Manager has a
    /// PendingFileRenameOperations value. Any registry error yields false, so the restart note is
    /// simply left out.
    /// </summary>
    private static bool IsRestartPending()
    {
        try
        {
            using var componentServicing = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            using var windowsUpdate = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            using var sessionManager = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");

            return componentServicing is not null ||
                   windowsUpdate is not null ||
                   sessionManager?.GetValue("PendingFileRenameOperations") is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// In an async void handler, exceptions not caught would be raised on the dispatcher. The catch
    /// below keeps a failed snapshot limited to a log entry and a warning dialog.
    /// </summary>
    private async void PrepareDriverRecovery_Click(object? sender, RoutedEventArgs e)
    {
        var confirmation = PostForDialog.Show(
            "PostFor guardará la lista actual de controladores, versiones, proveedores e INF del Driver Store. No desinstalará ni cambiará nada.\n\n¿Crear el respaldo técnico ahora?",
            "Preparar recuperación de drivers",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            StatusText.Text = "Guardando el estado actual de los controladores...";
            var snapshotPath = await _driverRecoveryService.CaptureSnapshotAsync();
            WriteLog("[Drivers] Estado previo guardado: " + snapshotPath);

            PostForDialog.Show(
                "Se guardó el estado actual de los drivers. Este respaldo permite comparar exactamente qué versión cambió si aparece un problema.\n\n" + snapshotPath,
                "Recuperación preparada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            StatusText.Text = "Estado de los controladores guardado";
        }
        catch (Exception ex)
        {
            WriteLog($"[Drivers] No se pudo guardar el estado previo: {ex}");
            PostForDialog.Show(
                "No se pudo guardar el estado actual de los controladores. No se realizó ningún cambio.",
                AppName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows placeholder text and the same review icon used when a report has no score.
    /// </summary>
    private void SetSummaryHealthAnalyzing()
    {
        HealthScoreText.Text = "Analizando";
        HealthStatusText.Text = "Comprobando datos reales";
        SummaryStatusMessageText.Text = "PostFor está revisando el equipo.";
        SummaryStatusIcon.Icon = "assets/icons/system/status-review.svg";
    }

    /// <summary>
    /// With no score, the summary shows the verified-metric count and the review icon. Otherwise
    /// the icon is chosen by threshold: 85 and above is ordered, 60 to 84 is attention, below 60 is
    /// review; a score of 72 gives attention. Partial reports add a marker to the status and show
    /// the verified and unavailable counts.
    /// </summary>
    private void UpdateSummaryHealthFromReport(PostFor.Models.HealthReport report)
    {
        if (!report.OverallScore.HasValue)
        {
            HealthScoreText.Text = "Sin puntaje";
            HealthStatusText.Text = "Información insuficiente";
            SummaryStatusMessageText.Text =
                $"{report.VerifiedMetricCount} métricas verificadas. Faltan datos para una conclusión confiable.";
            SummaryStatusIcon.Icon = "assets/icons/system/status-review.svg";
            return;
        }

        HealthScoreText.Text = $"{report.OverallScore}/100";
        HealthStatusText.Text = report.IsPartial
            ? report.OverallStatus + " · resultado parcial"
            : report.OverallStatus;
        SummaryStatusMessageText.Text = report.IsPartial
            ? $"{report.VerifiedMetricCount} verificadas · {report.UnavailableMetricCount} no disponibles"
            : report.OverallSummary;
        SummaryStatusIcon.Icon = report.OverallScore >= 85
            ? "assets/icons/system/status-ordered.svg"
            : report.OverallScore >= 60
                ? "assets/icons/system/status-attention.svg"
                : "assets/icons/system/status-review.svg";
    }

    /// <summary>
    /// True when total RAM is above zero, any GPU was found, or the CPU name is non-empty and does
    /// not contain the "No detectado" marker.
    /// </summary>
    private bool HasUsablePcProfile()
    {
        return _currentProfile.Ram.TotalBytes > 0 ||
               _currentProfile.Gpus.Count > 0 ||
               (_currentProfile.Cpu.Name.Length > 0 &&
                !_currentProfile.Cpu.Name.Contains("No detectado", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Queued at Loaded priority, which is below WPF layout and render, so the layout runs after
    /// the resize's own layout pass. Each size change queues a separate call.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        Dispatcher.BeginInvoke(new Action(ApplyResponsiveLayout), System.Windows.Threading.DispatcherPriority.Loaded);
    }
    
    /// <summary>
    /// Applies the eight section layouts in a fixed order, starting with the shell.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        ApplyShellResponsiveLayout();
        ApplySummaryResponsiveLayout();
        ApplyDriversResponsiveLayout();
        ApplyComponentsResponsiveLayout();
        ApplyManualInstallationsResponsiveLayout();
        ApplyApplicationsResponsiveLayout();
        ApplyHealthResponsiveLayout();
        ApplyUtilityResponsiveLayout();
    }
}
