/*
 * Applies four user-confirmed Windows changes: the Balanced power plan through powercfg, pointer
 * acceleration through SystemParametersInfo, an automatically managed page file through an
 * elevated PowerShell script, and Game Mode through the current user's registry. Each method
 * checks the token once before it changes anything, makes the change, then reads the setting again
 * and reports Ok or Failed from that read, not from the write. Exceptions become Failed results
 * with the exception type and message as detail, and a declined elevation prompt becomes
 * Cancelled.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace PostFor.Services;

/// <summary>
/// The Windows settings the health view can change after the user confirms. Each change is read
/// back before it is reported as done; expected failures come back as results, not exceptions.
/// </summary>
public sealed class WindowsHealthActionService
{
    /// <summary>
    /// Matched case-insensitively in powercfg output, both when listing schemes and when confirming
    /// the active one.
    /// </summary>
    private const string BalancedSchemeGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";
    /// <summary>
    /// SPI_GETMOUSE and SPI_SETMOUSE share a three-int array: two thresholds and the acceleration
    /// flag.
    /// </summary>
    private const uint SpiGetMouse = 0x0003;
    private const uint SpiSetMouse = 0x0004;
    /// <summary>
    /// Combined on write so the setting is stored in the user profile and broadcast to running
    /// programs.
    /// </summary>
    private const uint SpifUpdateIniFile = 0x01;
    private const uint SpifSendChange = 0x02;

    public async Task<WindowsHealthActionResult> UseBalancedPowerPlanAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is honoured only here; once powercfg runs, the token is not checked
            // again.
            cancellationToken.ThrowIfCancellationRequested();
            var schemes = await ProcessService.RunAsync("powercfg.exe", "/list", 20);
            // Without the official Balanced scheme nothing is activated; another plan is never
            // chosen in its place.
            if (!schemes.Contains(BalancedSchemeGuid, StringComparison.OrdinalIgnoreCase))
            {
                return WindowsHealthActionResult.Failed("Windows no tiene el plan Equilibrado oficial disponible.", "powercfg /list no incluye " + BalancedSchemeGuid);
            }
            // The output of this call is ignored; success is decided by the read-back below.
            await ProcessService.RunAsync("powercfg.exe", "/setactive " + BalancedSchemeGuid, 20);
            var active = await ProcessService.RunAsync("powercfg.exe", "/getactivescheme", 20);
            return active.Contains(BalancedSchemeGuid, StringComparison.OrdinalIgnoreCase)
                ? WindowsHealthActionResult.Ok("El plan Equilibrado de Windows quedó activo.", "powercfg /getactivescheme: " + active.Trim())
                : WindowsHealthActionResult.Failed("Windows no confirmó el cambio al plan Equilibrado.", "powercfg /getactivescheme: " + active.Trim());
        }
        catch (OperationCanceledException)
        {
            return WindowsHealthActionResult.Failed("El cambio se canceló antes de aplicarse.", "Cancelado");
        }
        catch (Exception ex)
        {
            return WindowsHealthActionResult.Failed("No se pudo cambiar el plan de energía.", ex.GetType().Name + ": " + ex.Message);
        }
    }

    public Task<WindowsHealthActionResult> DisableMouseAccelerationAsync(CancellationToken cancellationToken)
    {
        // Runs on the thread pool because SystemParametersInfo and its change broadcast are
        // synchronous.
        return Task.Run(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Thresholds and acceleration at 0 is "Mejorar precisión del puntero" turned off.
                var values = new int[3];
                if (!SystemParametersInfo(SpiSetMouse, 0, values, SpifUpdateIniFile | SpifSendChange))
                {
                    // SetLastError = true on the import lets GetLastWin32Error return this call's
                    // error code.
                    return WindowsHealthActionResult.Failed("Windows rechazó el cambio de aceleración del puntero.", "SPI_SETMOUSE error " + Marshal.GetLastWin32Error());
                }
                var readBack = new int[3];
                if (!SystemParametersInfo(SpiGetMouse, 0, readBack, 0))
                {
                    return WindowsHealthActionResult.Failed("No se pudo comprobar la aceleración del puntero.", "SPI_GETMOUSE error " + Marshal.GetLastWin32Error());
                }
                var detail = $"SPI_GETMOUSE = {readBack[0]}, {readBack[1]}, {readBack[2]}";
                // Only the third value decides the result; the thresholds appear in the detail but
                // do not change it.
                return readBack[2] == 0
                    ? WindowsHealthActionResult.Ok("La aceleración del puntero quedó desactivada.", detail)
                    : WindowsHealthActionResult.Failed("Windows mantiene la aceleración del puntero activa.", detail);
            }
            catch (OperationCanceledException)
            {
                return WindowsHealthActionResult.Failed("El cambio se canceló antes de aplicarse.", "Cancelado");
            }
            catch (Exception ex)
            {
                return WindowsHealthActionResult.Failed("No se pudo cambiar la aceleración del puntero.", ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    public async Task<WindowsHealthActionResult> EnableAutomaticPageFileAsync(CancellationToken cancellationToken)
    {
        // Stop turns cmdlet errors into exceptions so the try catches a failed write. The value is
        // then read again outside the try, so JSON with Enabled and Detail is printed even when
        // the write failed.
        const string script = """
$ErrorActionPreference = 'Stop'
$detail = ''
try {
    $system = Get-CimInstance Win32_ComputerSystem
    Set-CimInstance -InputObject $system -Property @{ AutomaticManagedPagefile = $true }
} catch { $detail = $_.Exception.Message }
$after = (Get-CimInstance Win32_ComputerSystem).AutomaticManagedPagefile
[ordered]@{ Enabled = [bool]$after; Detail = $detail } | ConvertTo-Json -Compress
""";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (exitCode, output) = await ElevatedPowerShell.RunAsync(script, 120, cancellationToken);
            // Output without parsable JSON throws here and ends in the generic Failed result.
            using var document = JsonDocument.Parse(ElevatedPowerShell.ExtractJsonObject(output));
            // Only a JSON true counts; false, null or a missing property all mean not enabled.
            var enabled = document.RootElement.TryGetProperty("Enabled", out var value) && value.ValueKind == JsonValueKind.True;
            // The exit code is only reported; success rests on Enabled alone.
            var detail = $"AutomaticManagedPagefile = {enabled}; código {exitCode}. " +
                (document.RootElement.TryGetProperty("Detail", out var error) ? error.ToString() : "");
            return enabled
                ? WindowsHealthActionResult.Ok("Windows administrará automáticamente la memoria virtual. El cambio se completa al reiniciar.", detail.Trim(), requiresRestart: true)
                : WindowsHealthActionResult.Failed("Windows no confirmó la memoria virtual administrada automáticamente.", detail.Trim());
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevatedPowerShell.CancelledByUser)
        {
            return WindowsHealthActionResult.Cancelled();
        }
        catch (OperationCanceledException)
        {
            return WindowsHealthActionResult.Failed("El cambio se canceló antes de aplicarse.", "Cancelado");
        }
        catch (Exception ex)
        {
            return WindowsHealthActionResult.Failed("No se pudo activar la memoria virtual administrada por Windows.", ex.GetType().Name + ": " + ex.Message);
        }
    }

    public Task<WindowsHealthActionResult> DisableGameModeAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // CreateSubKey opens the key or creates it when it is missing; the using block
                // closes it before the value is read back.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\GameBar", writable: true))
                {
                    key.SetValue("AutoGameModeEnabled", 0, RegistryValueKind.DWord);
                }
                // A separate read-only handle; if the key is missing, check is null and so is
                // value.
                using var check = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar");
                var value = check?.GetValue("AutoGameModeEnabled");
                var detail = @"HKCU\Software\Microsoft\GameBar\AutoGameModeEnabled = " + (value?.ToString() ?? "sin valor");
                // A DWORD comes back as an int, so only an int 0 counts. A missing value shows as
                // "sin valor" and gives Failed.
                return value is int number && number == 0
                    ? WindowsHealthActionResult.Ok("Modo Juego quedó desactivado para tu cuenta.", detail)
                    : WindowsHealthActionResult.Failed("Windows no confirmó la desactivación de Modo Juego.", detail);
            }
            catch (OperationCanceledException)
            {
                return WindowsHealthActionResult.Failed("El cambio se canceló antes de aplicarse.", "Cancelado");
            }
            catch (Exception ex)
            {
                return WindowsHealthActionResult.Failed("No se pudo desactivar Modo Juego.", ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);
}
