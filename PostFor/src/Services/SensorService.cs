/*
 * Builds the list of temperature rows for the health screen, in a fixed order: processor, graphics
 * card or cards, disk, and system board. The processor row is always a placeholder with no value.
 * Graphics temperatures come from NVIDIA SMI and the Windows WDDM probe. Disk and board
 * temperatures come from PowerShell queries of storage reliability counters and ACPI thermal
 * zones. A source that yields nothing, including through an exception, produces a placeholder row
 * saying Windows does not expose the sensor, so every category always appears.
 */
using System.Linq;
using System.Text.Json;
using PostFor.Models;

namespace PostFor.Services;

public sealed class SensorService
{
    public async Task<List<HealthSensorItem>> ReadAvailableSensorsAsync()
    {
        var result = new List<HealthSensorItem>
        {
            new() { Name = "Procesador", Explanation = "Windows no entrega este sensor directamente. Esto no significa que exista un problema." }
        };

        // Both graphics probes are awaited one after the other before either result is used.
        var nvidiaTemperature = await NvidiaSmiProbe.TryReadGpuTemperatureAsync();
        var wddmGpuTemperatures = await WindowsGpuTemperatureProbe.ReadAllAsync();
        // When NVIDIA SMI answers, its reading stands for the NVIDIA card, and WDDM readings whose
        // adapter name contains NVIDIA or GeForce are dropped to avoid a duplicate row. For
        // example, WDDM readings for "NVIDIA GeForce RTX" and "Intel UHD" leave only the Intel
        // row.
        if (nvidiaTemperature.HasValue)
        {
            result.Add(Temperature(
                "Tarjeta gráfica NVIDIA",
                nvidiaTemperature.Value,
                "Leído desde NVIDIA SMI, herramienta oficial instalada con el driver NVIDIA."));

            var otherGpus = wddmGpuTemperatures
                .Where(reading => !reading.AdapterName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                                  !reading.AdapterName.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
                .ToList();
            result.AddRange(otherGpus.Select(reading => Temperature(
                reading.AdapterName,
                reading.Celsius,
                "Leído desde el controlador gráfico mediante Windows WDDM.")));
        }
        else if (wddmGpuTemperatures.Count > 0)
        {
            // Without an NVIDIA SMI reading, every WDDM adapter reading becomes a row.
            result.AddRange(wddmGpuTemperatures.Select(reading => Temperature(
                reading.AdapterName,
                reading.Celsius,
                "Leído desde el controlador gráfico mediante Windows WDDM. No se instala ningún controlador de sensores adicional.")));
        }
        else
        {
            result.Add(new HealthSensorItem
            {
                Name = "Tarjeta gráfica",
                Explanation = "Windows no entrega este sensor directamente. Esto no significa que exista un problema."
            });
        }

        var diskTemperature = await TryReadDiskTemperatureAsync();
        if (diskTemperature is not null)
        {
            result.Add(Temperature(
                "SSD / disco",
                diskTemperature.Value.Celsius,
                "Leído desde Windows Storage Reliability para " + diskTemperature.Value.DiskName + ". No requiere instalar proveedores externos."));
        }
        else
        {
            result.Add(new HealthSensorItem
            {
                Name = "SSD",
                Explanation = "Windows no entrega este sensor directamente. Esto no significa que exista un problema."
            });
        }

        var motherboardTemperature = await TryReadAcpiTemperatureAsync();
        if (motherboardTemperature is not null)
        {
            result.Add(Temperature(
                "Sistema / placa",
                motherboardTemperature.Value,
                "Leído desde la zona térmica ACPI que expone Windows. Puede representar la placa o una zona interna, no siempre el procesador."));
        }
        else
        {
            result.Add(new HealthSensorItem
            {
                Name = "Placa madre",
                Explanation = "Windows no entrega este sensor directamente. Esto no significa que exista un problema."
            });
        }

        return result;
    }

    /// <summary>
    /// The "0" format rounds to whole degrees, so 45.6 is shown as "46 °C".
    /// </summary>
    static HealthSensorItem Temperature(string name, double celsius, string explanation) => new()
    {
        Name = name,
        Value = $"{celsius:0} °C",
        Status = "Lectura",
        Explanation = explanation
    };

    /// <summary>
    /// Thermal zones report tenths of a kelvin. A raw 3100 becomes 310.0 K, about 36.85 °C before
    /// rounding to one decimal. Zones at zero, or outside 0 to 125 °C after conversion, are
    /// discarded, and the remaining zones are averaged into one value.
    /// </summary>
    static async Task<double?> TryReadAcpiTemperatureAsync()
    {
        try
        {
            var output = await ProcessService.RunPowerShellAsync("""
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
$temps = Get-CimInstance -Namespace root/wmi -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction SilentlyContinue |
  Where-Object { $_.CurrentTemperature -gt 0 } |
  ForEach-Object { [math]::Round(($_.CurrentTemperature / 10) - 273.15, 1) } |
  Where-Object { $_ -gt 0 -and $_ -lt 125 }
if ($temps) { ($temps | Measure-Object -Average).Average.ToString([Globalization.CultureInfo]::InvariantCulture) }
""", false, 5);

            // The script prints the average in the invariant culture, with a dot decimal in any
            // Windows locale, which the invariant parse reads. Empty output, meaning no valid
            // zone, fails the parse and gives null.
            return double.TryParse(output.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }
        catch
        {
            // Any failure running or reading the script gives null, which makes the caller show
            // the placeholder row.
            return null;
        }
    }

    /// <summary>
    /// The script keeps only disks whose reliability temperature lies strictly between 0 and 125.
    /// It emits just the first of them as compact JSON, so at most one disk is reported.
    /// </summary>
    static async Task<(string DiskName, double Celsius)?> TryReadDiskTemperatureAsync()
    {
        try
        {
            var output = await ProcessService.RunPowerShellAsync("""
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
$OutputEncoding = [System.Text.Encoding]::UTF8
$items = @()
$physicalDisks = @(Get-PhysicalDisk -ErrorAction SilentlyContinue)
foreach ($disk in $physicalDisks) {
  try {
    $rel = $disk | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue
    if ($rel -and $rel.Temperature -and $rel.Temperature -gt 0 -and $rel.Temperature -lt 125) {
      $items += [ordered]@{
        Name = $disk.FriendlyName
        Temperature = [double]$rel.Temperature
      }
    }
  } catch {}
}
$items | Select-Object -First 1 | ConvertTo-Json -Depth 3 -Compress
""", false, 6);
            // Empty output means no disk passed the filter.
            if (string.IsNullOrWhiteSpace(output))
                return null;

            using var document = JsonDocument.Parse(output.Trim());
            var root = document.RootElement;
            // The JSON may arrive as an array or as a single object. An array is reduced to its
            // first element, and an empty array gives null.
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0)
                    return null;
                root = root[0];
            }

            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // A missing, empty or blank name falls back to "disco"; any other name is trimmed.
            var name = root.TryGetProperty("Name", out var nameValue) ? nameValue.GetString() : "disco";
            // A missing or non-numeric temperature discards the whole reading, not just the value.
            if (!root.TryGetProperty("Temperature", out var tempValue) || !tempValue.TryGetDouble(out var temperature))
                return null;

            return (string.IsNullOrWhiteSpace(name) ? "disco" : name.Trim(), temperature);
        }
        catch
        {
            // Malformed JSON or a failed script lands here as null, which leads to the "SSD"
            // placeholder row.
            return null;
        }
    }
}
