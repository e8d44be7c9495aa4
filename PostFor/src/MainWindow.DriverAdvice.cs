/*
 * Turns detected hardware data into plain-language driver advice for the main window. It maps
 * board names to support pages and builds explanation records from device category, manufacturer,
 * status, software coverage and source info. It filters device lists with keyword tests, sets the
 * two health summary labels, pulls a JSON payload out of mixed command output, and launches URLs
 * or tools through the shell, logging each outcome. BuildDriverExplanation calls
 * BuildFriendlyDriverName and BuildRecommendedAction before it branches, so every explanation it
 * returns carries the same name and action text.
 */
using System.Diagnostics;
using System.Windows;

namespace PostFor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks a support page by case-insensitive substring match on the board name. The tests run in
    /// order, so a name that contains more than one vendor string gets the first match. Any name
    /// that matches none of them falls through to the general update catalog address.
    /// </summary>
    private static string ResolveMotherboardSupportUrl(string boardName)
    {
        if (boardName.Contains("ASRock", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.asrock.com/support/index.asp";
        }

        if (boardName.Contains("ASUS", StringComparison.OrdinalIgnoreCase) ||
            boardName.Contains("ASUSTeK", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.asus.com/support/download-center/";
        }

        if (boardName.Contains("MSI", StringComparison.OrdinalIgnoreCase) ||
            boardName.Contains("Micro-Star", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.msi.com/support/download";
        }

        if (boardName.Contains("Gigabyte", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.gigabyte.com/Support";
        }

        return "https://www.catalog.update.microsoft.com/";
    }

    /// <summary>
    /// Branch order decides the text. The display-audio category is tested first, then the
    /// manufacturer match, then GPU, chipset, network and Bluetooth, and anything else gets the
    /// generic record. A display-audio device from the matched manufacturer therefore gets the
    /// display-audio text. Every record passes the friendly name first and the action last, with
    /// five fixed or interpolated texts between them.
    /// </summary>
    private static DriverExplanation BuildDriverExplanation(
        string device,
        string manufacturer,
        string category,
        string status,
        DriverSoftwareCoverage coverage,
        DriverSourceResolution sourceInfo)
    {
        string friendlyName = BuildFriendlyDriverName(device, manufacturer, category);
        string action = BuildRecommendedAction(status, category, coverage, sourceInfo);

        if (category.Equals("Audio de pantalla", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Permite enviar sonido al monitor o televisor usando HDMI o DisplayPort.",
                $"Dispositivo detectado como High Definition Audio asociado a {manufacturer}. No es el driver gráfico principal.",
                "Importa solo si usas audio por HDMI/DisplayPort.",
                "Instálalo o revísalo si no tienes sonido al conectar el PC a un monitor o televisor por HDMI/DisplayPort.",
                "Si usas audífonos, parlantes USB o el sonido funciona bien, normalmente no necesitas tocarlo.",
                action);
        }

        // This test is on the manufacturer, not the category, and it comes before the GPU and
        // later category checks. A device from this maker is explained here whatever its category,
        // unless it is display audio. Only the sixth text changes, depending on
        // coverage.IsCovered.
        if (manufacturer.Equals("Logitech", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Este dispositivo se administra normalmente con Logitech G Hub.",
                "Periférico Logitech detectado. El software Logitech G Hub controla perfiles, sonido, micrófono, luces y opciones del dispositivo.",
                "Permite configurar funciones del periférico desde el software del fabricante.",
                "Instala Logitech G Hub solo si no está instalado y necesitas configurar el dispositivo.",
                coverage.IsCovered
                    ? "Logitech G Hub ya está instalado. Si el headset funciona, no se recomienda instalar nada adicional."
                    : "Si el dispositivo funciona bien con Windows, no instales drivers manuales sin necesidad.",
                action);
        }

        if (category.Equals("GPU", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Controla la tarjeta gráfica. Es importante para juegos, edición de video, 3D y monitores de alta tasa de refresco.",
                $"GPU detectada con fabricante {manufacturer}.",
                "Afecta rendimiento gráfico, estabilidad en juegos y compatibilidad con pantallas.",
                "Revísalo después de formatear o si tienes errores gráficos o bajo rendimiento.",
                "Si todo funciona bien, usa versiones recomendadas estables y evita instalar por instalar.",
                action);
        }

        if (category.Equals("Chipset / Sistema", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Ayuda a Windows a comunicarse correctamente con la placa madre, el procesador y controladores internos.",
                "Controlador interno de plataforma o chipset.",
                "Puede afectar estabilidad, energía, USB, almacenamiento y comunicación interna del sistema.",
                "Revísalo después de formatear o si aparece un error real en Administrador de dispositivos.",
                "Si no hay errores y Windows funciona bien, no instales paquetes sin fuente exacta.",
                action);
        }

        if (category.Equals("Red Ethernet", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Permite que la conexión a internet funcione correctamente.",
                $"Adaptador de red detectado. Fuente actual: {manufacturer}.",
                "Importa si no tienes internet, hay cortes o Windows usa un controlador genérico.",
                "Instálalo si no tienes conexión, si hay errores o si acabas de formatear y falta el driver.",
                "Si internet funciona bien, no es necesario tocarlo sin una versión exacta verificada.",
                action);
        }

        if (category.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            return new DriverExplanation(
                friendlyName,
                "Permite conectar dispositivos Bluetooth como audífonos, mouse, teclado o controles.",
                "Controlador Bluetooth detectado.",
                "Importa si Bluetooth no aparece o no conecta bien.",
                "Revísalo si Bluetooth no funciona, no conecta o se desconecta.",
                "Si Bluetooth funciona bien, no instales manualmente sin necesidad.",
                action);
        }

        // The fallback echoes the raw device and category strings so an unrecognized component
        // still shows what Windows reported.
        return new DriverExplanation(
            friendlyName,
            "Controlador detectado por Windows.",
            $"Nombre técnico: {device}. Categoría: {category}.",
            "Ayuda a Windows a usar correctamente este componente.",
            "Revísalo si el dispositivo tiene errores o no funciona.",
            "Si funciona correctamente y no hay fuente exacta, es mejor no tocarlo.",
            action);
    }

    /// <summary>
    /// Only the display-audio category gets a new name. The manufacturer must equal the brand
    /// exactly, ignoring case, so a value such as "AMD Inc." gets the brand-less label. Every other
    /// category returns the device string unchanged.
    /// </summary>
    private static string BuildFriendlyDriverName(string device, string manufacturer, string category)
    {
        if (category.Equals("Audio de pantalla", StringComparison.OrdinalIgnoreCase))
        {
            if (manufacturer.Equals("AMD", StringComparison.OrdinalIgnoreCase)) return "Audio por HDMI/DisplayPort AMD";
            if (manufacturer.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase)) return "Audio por HDMI/DisplayPort NVIDIA";
            return "Audio por HDMI/DisplayPort";
        }
        return device;
    }

    /// <summary>
    /// Software coverage outranks every status, so status "Necesario" with coverage.IsCovered true
    /// still returns the coverage text. Statuses are matched as whole strings, ignoring case. Any
    /// unrecognized status, including an empty one, reaches the last line, where only
    /// HasExactInstaller chooses the text.
    /// </summary>
    private static string BuildRecommendedAction(
        string status,
        string category,
        DriverSoftwareCoverage coverage,
        DriverSourceResolution sourceInfo)
    {
        if (coverage.IsCovered) return $"{coverage.StatusText}. No requiere acción adicional si el dispositivo funciona correctamente.";
        if (status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)) return sourceInfo.HasExactInstaller ? "Instalar desde fuente oficial verificada." : "PostFor detectó un problema, pero no tiene un instalador exacto verificado. Revisa la fuente oficial manualmente.";
        // Three statuses share this branch. As with "Necesario", the wording depends only on
        // whether an exact installer is known.
        if (status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase) || status.Equals("Para gaming", StringComparison.OrdinalIgnoreCase) || status.Equals("Para diseño / creación", StringComparison.OrdinalIgnoreCase)) return sourceInfo.HasExactInstaller ? "Puede instalarse solo después de confirmar fuente, versión y punto de restauración." : "Hay una fuente oficial para revisar, pero no un instalador exacto. PostFor no lo instalará automáticamente.";
        if (status.Equals("Instalado", StringComparison.OrdinalIgnoreCase)) return "Ya está instalado y no requiere acción.";
        if (status.Equals("Sistema", StringComparison.OrdinalIgnoreCase)) return "Componente del sistema. Normalmente se instala con Windows, Windows Update o el paquete de chipset.";
        if (status.Equals("No tocar", StringComparison.OrdinalIgnoreCase)) return "PostFor no recomienda modificar este controlador salvo que tengas un problema específico.";
        if (status.Equals("Bloqueado", StringComparison.OrdinalIgnoreCase)) return "Este controlador no se instalará por seguridad.";
        return sourceInfo.HasExactInstaller ? "Actualizar solo si necesitas corregir un problema confirmado." : "PostFor encontró una fuente oficial, pero no un instalador exacto. No se instalará automáticamente.";
    }

    /// <summary>
    /// The checks form a priority chain. A stored health report replaces all other logic. Next, if
    /// neither CPU nor OS text was detected the score stays pending. Then any module error marks
    /// the data as partial, even when drivers report problems. For example, two drivers with
    /// HasConfirmedProblem and no module errors produce "2 problema(s) confirmado(s) por Windows".
    /// </summary>
    private void UpdateHealthScore(IReadOnlyCollection<string> moduleErrors)
    {
        if (_currentHealthReport is not null) { UpdateSummaryHealthFromReport(_currentHealthReport); return; }
        if (!HasDetectedValue(CpuText.Text) && !HasDetectedValue(OsText.Text)) { HealthScoreText.Text = "Pendiente"; HealthStatusText.Text = "Analiza el equipo"; return; }
        if (moduleErrors.Count > 0) { HealthScoreText.Text = "En revisión"; HealthStatusText.Text = "Datos parciales"; return; }
        var confirmedProblems = _drivers.Count(d => d.HasConfirmedProblem);
        if (confirmedProblems > 0) { HealthScoreText.Text = "Requiere atención"; HealthStatusText.Text = $"{confirmedProblems} problema(s) confirmado(s) por Windows"; return; }
        HealthScoreText.Text = "Sin alertas"; HealthStatusText.Text = "No se confirmaron problemas críticos";
    }

    /// <summary>
    /// Compares the device class as a whole string, ignoring case, against a fixed set of
    /// peripheral classes.
    /// </summary>
    private static bool IsPeripheralClass(string deviceClass) => deviceClass.Equals("Mouse", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("HIDClass", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("USB", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("AudioEndpoint", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("Camera", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("Image", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches substrings of the lowercased name, so the short keys "hid" and "usb" also match
    /// inside longer names.
    /// </summary>
    private static bool IsPeripheralName(string device) { string n = device.ToLowerInvariant(); return n.Contains("mouse") || n.Contains("keyboard") || n.Contains("teclado") || n.Contains("hid") || n.Contains("headset") || n.Contains("headphone") || n.Contains("audifono") || n.Contains("camera") || n.Contains("camara") || n.Contains("usb"); }
    /// <summary>
    /// The three fields are joined so a keyword in any of them counts. The noise filter runs first
    /// and wins over the keyword lists. For example, "Intel processor" contains "intel" but is
    /// rejected because "processor" is a noisy entry.
    /// </summary>
    private static bool IsUsefulDriverCandidate(string device, string source, string deviceClass)
    {
        string text = $"{device} {source} {deviceClass}".ToLowerInvariant();
        if (IsNoisyDriverDevice(device, source, deviceClass)) return false;
        string[] brands = ["nvidia", "amd", "radeon", "intel", "realtek", "logitech", "asrock", "asus", "msi", "gigabyte", "mediatek", "qualcomm", "killer"];
        string[] useful = ["geforce", "graphics", "audio", "headset", "microfono", "microphone", "wi-fi", "wifi", "wireless", "ethernet", "bluetooth", "chipset", "sata", "nvme", "storage", "camera", "webcam", "lan"];
        return brands.Any(text.Contains) || useful.Any(text.Contains);
    }
    private static bool IsNoisyDriverDevice(string device, string source, string deviceClass)
    {
        string text = $"{device} {source} {deviceClass}".ToLowerInvariant();
        // Entries such as "processor" and "enumerator" are broad substrings and exclude any device
        // whose joined text contains them. The System, Printer and Volume classes are excluded
        // whatever the text says.
        string[] noisy = ["generic software device", "generic usb hub", "generic volume shadow copy", "g hub virtual", "virtual mouse", "virtual keyboard", "virtual hid", "hid-compliant", "hid keyboard device", "local print queue", "microsoft acpi", "acpi fixed feature", "acpi power button", "acpi processor", "composite bus enumerator", "high precision event timer", "high definition audio controller", "audio endpoint", "processor", "controlador de host", "host controller", "usb root hub", "bluetooth device (personal area network)", "rfcomm protocol", "enumerador bluetooth", "bluetooth le enumerator", "system timer", "system speaker", "motherboard resources", "numeric data processor", "programmable interrupt controller", "system cmos", "direct memory access controller", "remote desktop", "root print queue", "wan miniport", "volume manager", "software component", "enumerator"];
        return noisy.Any(text.Contains) || deviceClass.Equals("System", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("Printer", StringComparison.OrdinalIgnoreCase) || deviceClass.Equals("Volume", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the outermost JSON object or array found in the text, or the fallback. For example,
    /// "WARNING {\"a\":1} trailing" is trimmed and cut from the first '{' to the last '}', giving
    /// {"a":1}.
    /// </summary>
    private static string ExtractJsonPayload(string value, string fallback = "{}")
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Text from the serialized-error marker onward is dropped so brackets inside that block
        // cannot extend the slice. The cut only happens when the marker appears after the first
        // character.
        int clixml = value.IndexOf("#< CLIXML", StringComparison.OrdinalIgnoreCase);
        if (clixml > 0) value = value[..clixml];
        string trimmed = value.Trim();
        int objectStart = trimmed.IndexOf('{');
        int arrayStart = trimmed.IndexOf('[');
        if (objectStart < 0 && arrayStart < 0) return fallback;
        // Whichever opening bracket comes first decides the kind. "[{...}]" has '[' at 0 and '{'
        // at 1, so the array is taken.
        bool useArray = arrayStart >= 0 && (objectStart < 0 || arrayStart < objectStart);
        int start = useArray ? arrayStart : objectStart;
        int end = useArray ? trimmed.LastIndexOf(']') : trimmed.LastIndexOf('}');
        // When the matching closer is missing or comes before the opener, as in "}{", the fallback
        // is returned instead of an invalid range.
        return end <= start ? fallback : trimmed[start..(end + 1)];
    }

    /// <summary>
    /// Blank input is ignored without a log entry. UseShellExecute hands the URL to the shell so
    /// the default handler opens it. Failures are logged and not rethrown, so callers never see an
    /// exception.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); WriteLog($"URL abierta: {url}"); }
        catch (Exception ex) { WriteLog($"ERROR abriendo URL {url}: {ex}"); }
    }

    /// <summary>
    /// Same shell launch as OpenUrl but without a blank check. A bad file name surfaces only as a
    /// logged error.
    /// </summary>
    private void StartShell(string fileName, string arguments = "")
    {
        try { Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true }); WriteLog($"Herramienta abierta: {fileName} {arguments}"); }
        catch (Exception ex) { WriteLog($"ERROR abriendo herramienta {fileName}: {ex}"); }
    }
}
