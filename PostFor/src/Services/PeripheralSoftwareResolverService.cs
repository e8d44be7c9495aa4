namespace PostFor.Services;

/// <summary>
/// The software action suggested for a device: ActionKind ("CatalogApp", "DisplaySettings",
/// "Drivers" or "None"), the catalog app id, its name and the default button label.
/// </summary>
public sealed record PeripheralSoftwareMatch(string ActionKind, string AppId, string SoftwareName, string DefaultActionLabel);

/// <summary>
/// Maps a device to its maker's tool in the catalog: the GPU vendors to their driver software and
/// the peripheral brands to their configuration apps. Displays lead to Windows display settings,
/// and the other common device types to the Drivers tab.
/// </summary>
public sealed class PeripheralSoftwareResolverService
{
    private static readonly PeripheralSoftwareMatch None = new("None", "", "", "");

    /// <summary>
    /// GPU vendors, tested in this order against the GPU name and maker.
    /// </summary>
    private static readonly (string[] Terms, string AppId, string SoftwareName)[] GpuTools =
    [
        (["NVIDIA", "GeForce"], "nvidia-app", "NVIDIA App"),
        (["AMD", "Radeon"], "amd-software", "AMD Software"),
        (["Intel"], "intel-dsa", "Intel Driver & Support Assistant")
    ];

    /// <summary>
    /// Peripheral brands and their configuration apps. G935/G933 are Logitech headsets that report
    /// no brand in their name.
    /// </summary>
    private static readonly (string[] Terms, string AppId, string SoftwareName)[] PeripheralTools =
    [
        (["Logitech", "G935", "G933"], "logitech-ghub", "Logitech G Hub"),
        (["Razer"], "razer-synapse", "Razer Synapse"),
        (["HyperX"], "hyperx-ngenuity", "HyperX NGENUITY"),
        (["Corsair"], "corsair-icue", "Corsair iCUE"),
        (["SteelSeries"], "steelseries-gg", "SteelSeries GG")
    ];

    private static readonly string[] DriverTypes = ["Red", "Bluetooth", "USB", "Cámara", "Camara", "Mouse", "Teclado"];

    public PeripheralSoftwareMatch Resolve(string type, string deviceName, string manufacturer)
    {
        type ??= "";
        if (string.IsNullOrWhiteSpace(deviceName)) return None;
        var text = $"{deviceName} {manufacturer}";
        bool Mentions(string[] terms) => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

        if (type.Contains("GPU", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (terms, appId, softwareName) in GpuTools)
                if (Mentions(terms)) return new PeripheralSoftwareMatch("CatalogApp", appId, softwareName, softwareName);
        }

        foreach (var (terms, appId, softwareName) in PeripheralTools)
            if (Mentions(terms)) return new PeripheralSoftwareMatch("CatalogApp", appId, softwareName, softwareName);

        if (type.Contains("Pantalla", StringComparison.OrdinalIgnoreCase))
            return new PeripheralSoftwareMatch("DisplaySettings", "", "Configuración de pantalla", "Abrir configuración de pantalla");

        if (DriverTypes.Any(driverType => type.Contains(driverType, StringComparison.OrdinalIgnoreCase)))
            return new PeripheralSoftwareMatch("Drivers", "", "", "Ver en Drivers");

        return None;
    }
}
