/*
 * Handles the buttons on the health, post-format and peripheral panels, where each button's Tag
 * carries either a category string or a model object. Each handler reads that Tag and dispatches
 * on a string action type. Depending on the type, it switches tabs, fills the driver search box,
 * launches a Windows settings URI or program, shows a dialog, or awaits an async recovery or
 * settings-change routine. Several action types are handled the same way in more than one handler,
 * so a new shared action type has to be added to each switch separately. Two sequential-layout
 * structs at the end describe a native monitor-info record and its rectangles.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using PostFor.Models;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Tag string picks the branch. GPU is the only category that goes through the software
    /// resolver and may run an action. Placa, RAM and all other categories only change tab and,
    /// except RAM, set the driver search text.
    /// </summary>
    private async void PeripheralAction_Click(object? sender, RoutedEventArgs e)
    {
        // A sender that is not a Button, or a Tag that is not a string, makes the click do
        // nothing.
        if ((sender as Button)?.Tag is not string category) return;
        if (category.Equals("GPU", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the first detected GPU's name, or the hardware label's text when the list is
            // empty or that name is null.
            var gpuName = _currentProfile.Gpus.FirstOrDefault()?.Name ?? HwGpuText.Text;
            var gpuMatch = _peripheralSoftwareResolver.Resolve("GPU", gpuName, gpuName);
            var gpuItem = new PeripheralSummaryItem
            {
                Type = "GPU",
                Name = gpuName,
                ActionKind = gpuMatch.ActionKind,
                AppId = gpuMatch.AppId,
                SoftwareName = gpuMatch.SoftwareName,
                ActionLabel = gpuMatch.DefaultActionLabel
            };
            // ActionKind is read only after ConfigurePeripheralAction has been given the item, so
            // any change it makes to the item decides the branch below.
            ConfigurePeripheralAction(gpuItem);
            if (gpuItem.ActionKind.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                NavigateToTab("Controladores");
                // NVIDIA is tested before AMD, and AMD before Intel. For example, "NVIDIA GeForce
                // RTX 3060" searches for "NVIDIA", while a name with none of the three keywords is
                // searched in full.
                DriverSearchBox.Text = gpuName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA" : gpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD" : gpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : gpuName;
            }
            else await ExecutePeripheralActionAsync(gpuItem);
            return;
        }
        if (category.Equals("Placa", StringComparison.OrdinalIgnoreCase))
        {
            // The motherboard manufacturer string becomes the search text as it stands, with no
            // vendor reduction.
            NavigateToTab("Controladores"); DriverSearchBox.Text = _currentProfile.Motherboard.Manufacturer; return;
        }
        if (category.Equals("RAM", StringComparison.OrdinalIgnoreCase))
        {
            // RAM has no driver page, so it opens the health tab on the technical detail, which
            // shows the measured memory use.
            NavigateToTab("Salud"); ApplyHealthRecommendationFilter("DetalleTecnico"); return;
        }
        // Every remaining category, including unrecognised ones, lands on the driver tab before
        // the search text is chosen.
        NavigateToTab("Controladores");
        DriverSearchBox.Text = category switch
        {
            "CPU" => _currentProfile.Cpu.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : _currentProfile.Cpu.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD" : string.IsNullOrWhiteSpace(_currentProfile.Cpu.Name) ? "Procesador" : _currentProfile.Cpu.Name,
            "Red" => _currentProfile.Network.FirstOrDefault()?.Name ?? HwNetworkText.Text,
            "Audio" => _currentProfile.Audio.FirstOrDefault()?.Name ?? HwAudioText.Text,
            "Bluetooth" => _currentProfile.Bluetooth.FirstOrDefault()?.Name ?? HwBluetoothText.Text,
            _ => category
        };
    }

    /// <summary>
    /// Post-format readiness checks carry their own action type and official URL. Apart from
    /// OpenDrivers, this handler shares its action types with the recommendation handler below, and
    /// both call the same helpers with that URL.
    /// </summary>
    private async void PostFormatAction_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not PostFormatReadinessCheck check) return;
        // The log line is written before the switch, so every click is recorded, even for unknown
        // action types.
        WriteLog($"[Health] Acción post-formateo: {check.ActionType}; {check.Title}; {check.Evidence}");
        switch (check.ActionType)
        {
            case "OpenDrivers":
                NavigateToDriversForHealthItem(check.Title, check.Evidence);
                break;
            case "InstallAmdChipset":
                await InstallAmdChipsetAsync(check.OfficialUrl);
                break;
            case "OpenAdvancedDisplay":
                StartShell("ms-settings:display-advanced");
                break;
            case "OpenNvidiaControlPanel":
                OpenNvidiaResizableBarCheck(check.OfficialUrl);
                break;
            case "ShowMemoryGuidance":
                ShowPostFormatMemoryGuidance();
                break;
            case "OpenOfficialUrl":
                OpenVerifiedReadinessUrl(check.OfficialUrl);
                break;
            case "OpenWindowsUpdate":
                StartShell("ms-settings:windowsupdate");
                break;
            case "InstallOfficialTool":
                await ExecuteOfficialToolActionAsync(check.RelatedCatalogId, check.OfficialUrl, check.Title);
                break;
            default:
                // Unknown action types only show the check's summary with a notice that nothing is
                // changed.
                PostForDialog.Show($"{check.Summary}\n\nPostFor comprobó esta recomendación con información de Windows. No se aplicará ningún cambio automáticamente.", check.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    /// <summary>
    /// Recommendation items support the widest set of actions. The click is logged and added to the
    /// Salud history as "Abierto" before dispatch, so the history records the opening whatever the
    /// action then does.
    /// </summary>
    private async void HealthRecommendationAction_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not HealthRecommendationItem item) return;
        WriteLog($"[Health] Acción abierta: {item.ActionType}. Recomendación: {item.Title}. Evidencia: {item.Evidence}");
        WriteHistory("Salud", item.ActionLabel, "Abierto", item.Title);
        switch (item.ActionType)
        {
            case "OpenDrivers": NavigateToDriversForHealthItem(item.Title, item.Evidence); break;
            case "OpenPower": StartShell("ms-settings:powersleep"); break;
            case "OpenGameModeSettings": StartShell("ms-settings:gaming-gamemode"); break;
            case "OpenMouseSettings": StartShell("control.exe", "main.cpl"); break;
            case "OpenPerformanceOptions": StartShell("SystemPropertiesPerformance.exe"); break;
            case "OpenWindowsSecurity": StartShell("windowsdefender:"); break;
            case "OpenWindowsUpdate": StartShell("ms-settings:windowsupdate"); break;
            // The original sender and event args are passed on, so the called click handler sees
            // the recommendation's button rather than its own.
            case "OpenDeviceManager": OpenDeviceManager_Click(sender, e); break;
            case "OpenNetworkSettings": StartShell("ms-settings:network-status"); break;
            case "OpenStorage": ShowStoragePressureReview(item); break;
            case "OpenDriverRecovery": PrepareDriverRecovery_Click(sender, e); break;
            case "RestartWindowsSafely": RestartWindowsSafely(); break;
            case "VerifySteamGames": await VerifySteamGamesAsync(item.ActionData); break;
            case "RecoverGameOverlayConflict": await RecoverGameOverlayConflictAsync(item.ActionData); break;
            case "RecoverGameCrash": await RecoverGameCrashAsync(item.ActionData); break;
            case "RecoverPostGameSlowdown": await RecoverPostGameSlowdownAsync(item.ActionData); break;
            case "OpenControlPanel": NavigateToTab("Panel de Control"); break;
            case "OpenComponents": NavigateToTab("Componentes"); break;
            case "OpenApps": NavigateToTab("Aplicaciones"); break;
            case "OpenTaskManager": StartShell("taskmgr.exe"); break;
            case "ReviewMemoryPressure": ShowMemoryPressureReview(); break;
            case "OpenSensorProvider": ShowSafeMonitoringSources_Click(sender, e); break;
            // Each of the four settings-changing actions passes a title, an explanatory text and a
            // token-taking delegate to ApplyWindowsHealthActionAsync. The service call runs only
            // when that helper invokes the delegate, not at this line.
            case "UseBalancedPowerPlan": await ApplyWindowsHealthActionAsync(item, "Usar plan Equilibrado", "PostFor cambiará el plan activo al plan Equilibrado oficial de Windows. No activará alto rendimiento ni modificará voltajes.", token => _windowsHealthActionService.UseBalancedPowerPlanAsync(token)); break;
            case "DisableMouseAcceleration": await ApplyWindowsHealthActionAsync(item, "Desactivar aceleración del puntero", "PostFor desactivará la aceleración del puntero de Windows para obtener un movimiento más consistente. El cambio no modifica DPI, polling rate ni perfiles del fabricante.", token => _windowsHealthActionService.DisableMouseAccelerationAsync(token)); break;
            case "EnableAutomaticPageFile": await ApplyWindowsHealthActionAsync(item, "Activar memoria virtual administrada por Windows", "PostFor permitirá que Windows administre automáticamente la memoria virtual. Windows solicitará permiso de administrador y puede requerir reiniciar para completar el cambio.", token => _windowsHealthActionService.EnableAutomaticPageFileAsync(token)); break;
            case "DisableGameMode": await ApplyWindowsHealthActionAsync(item, "Desactivar Modo Juego", "PostFor desactivará Modo Juego para tu cuenta de Windows. Este cambio es reversible y no modifica juegos, BIOS ni drivers.", token => _windowsHealthActionService.DisableGameModeAsync(token)); break;
            case "CompleteConfiguration":
                CompleteConfiguration_Click(sender, e);
                break;
            case "InstallAmdChipset":
                await InstallAmdChipsetAsync(item.OfficialUrl);
                break;
            case "OpenAdvancedDisplay":
                StartShell("ms-settings:display-advanced");
                break;
            case "OpenNvidiaControlPanel":
                OpenNvidiaResizableBarCheck(item.OfficialUrl);
                break;
            case "ShowMemoryGuidance":
                ShowPostFormatMemoryGuidance();
                break;
            case "OpenOfficialUrl":
                OpenVerifiedReadinessUrl(item.OfficialUrl);
                break;
            case "InstallOfficialTool":
                await ExecuteOfficialToolActionAsync(item.RelatedCatalogId, item.OfficialUrl, item.Title);
                break;
            default:
                // Action types with no case fall back to a details view of the item.
                ShowHealthRecommendationDetails(item);
                break;
        }
    }

    /// <summary>
    /// Diagnostic results use a separate set of action types. Here OpenStorage opens Storage Sense
    /// directly, while in the recommendation handler it shows a storage review.
    /// </summary>
    private async void HealthDiagnostic_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SystemDiagnosticResult result) return;
        switch (result.ActionType)
        {
            case "ShowNetworkDetails":
                PostForDialog.Show(
                    $"{result.Summary}\n\nResultado de la comprobación:\n{result.Evidence}",
                    "Diagnóstico de red",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                break;
            case "OpenStorage":
                StartShell("ms-settings:storagesense");
                break;
            case "OpenDrivers":
                NavigateToDriversForHealthItem(result.Title, result.Evidence);
                break;
            case "OpenDeviceManager":
                OpenDeviceManager_Click(sender, e);
                break;
            case "OpenDriverRecovery":
                PrepareDriverRecovery_Click(sender, e);
                break;
            case "RestartWindowsSafely":
                RestartWindowsSafely();
                break;
            case "VerifySteamGames":
                // The four game recovery routines are started without being awaited, so this
                // handler returns while they run.
                _ = VerifySteamGamesAsync(result.ActionData);
                break;
            case "RecoverGameOverlayConflict":
                _ = RecoverGameOverlayConflictAsync(result.ActionData);
                break;
            case "RecoverGameCrash":
                _ = RecoverGameCrashAsync(result.ActionData);
                break;
            case "RecoverPostGameSlowdown":
                _ = RecoverPostGameSlowdownAsync(result.ActionData);
                break;
            case "RetryNetworkTest":
                // Only this action is awaited, re-running the health refresh with true.
                await RefreshHealthAsync(true);
                break;
            default:
                PostForDialog.Show(
                    $"{result.Summary}\n\nPostFor utilizó información de Windows para llegar a esta conclusión.",
                    result.Title,
                    MessageBoxButton.OK,
                    result.IsProblem ? MessageBoxImage.Warning : MessageBoxImage.Information);
                break;
        }
    }

    /// <summary>
    /// The field order Size, Monitor, Work, Flags matches the Win32 MONITORINFO record. Win32
    /// expects Size to hold the structure's byte size before the call: 4 + 16 + 16 + 4 = 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    /// <summary>
    /// Without a layout attribute a C# struct is still sequential, so these four ints form the
    /// 16-byte Win32 RECT in left, top, right, bottom order.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
