/*
 * Turns a hardware profile into suggestion rows, one for each condition that holds: a monitor
 * running well below its highest refresh rate, RAM running well below its reported speed, an
 * NVIDIA or AMD GPU, and each vendor in the table. Each condition is checked on its own, so any
 * number of rows can result, including none. The rows are then sorted by severity rank, most
 * severe first.
 */
namespace PostFor.Services;

/// <summary>
/// One row of the Recomendaciones grid. Id is the catalog id when the row points to an official
/// tool.
/// </summary>
public sealed record PostForRecommendation(string Id, string Title, string Description, string Severity, string Action);

/// <summary>
/// Recommendations from the hardware profile for the Recomendaciones view. Not the health
/// engine: this one reads vendors, GPU brand, RAM speeds and monitor Hz, and only points to
/// settings or official tools; it changes nothing.
/// </summary>
public sealed class RecommendationEngine
{
    /// <summary>
    /// Vendor (as GuessVendor names it) → catalog id and tool name, the same ids ApplyCompatibility
    /// checks.
    /// </summary>
    private static readonly (string Vendor, string CatalogId, string Tool)[] VendorTools =
    [
        ("Intel", "intel-dsa", "Intel Driver & Support Assistant"),
        ("Logitech", "logitech-ghub", "Logitech G HUB"),
        ("Razer", "razer-synapse", "Razer Synapse"),
        ("Corsair", "corsair-icue", "Corsair iCUE"),
        ("SteelSeries", "steelseries-gg", "SteelSeries GG"),
        ("HyperX", "hyperx-ngenuity", "HyperX NGENUITY"),
        ("ASRock", "asrock-support", "soporte oficial de ASRock"),
        ("ASUS", "asus-support", "soporte oficial de ASUS"),
        ("MSI", "msi-support", "soporte oficial de MSI"),
        ("Gigabyte", "gigabyte-support", "soporte oficial de Gigabyte"),
        ("Dell", "dell-supportassist", "Dell SupportAssist"),
        ("HP", "hp-support-assistant", "HP Support Assistant"),
        ("Lenovo", "lenovo-vantage", "Lenovo Vantage"),
        ("Acer", "acer-care-center", "Acer Care Center"),
        ("Samsung", "samsung-magician", "Samsung Magician")
    ];

    /// <summary>
    /// Each severity's position in this array is its sort rank, so Crítico sorts first and
    /// Informativo last.
    /// </summary>
    private static readonly string[] SeverityOrder = ["Crítico", "Alto", "Medio", "Bajo", "Informativo"];

    public IReadOnlyList<PostForRecommendation> Build(HardwareProfile hardware)
    {
        var items = new List<PostForRecommendation>();

        // The 10 Hz margin skips near-equal rates: a current rate of 60 with a maximum of 144 adds
        // the row, while 60 with 65 does not. A current rate of 0 is skipped.
        if (hardware.MonitorCurrentHz > 0 && hardware.MonitorMaxHz >= hardware.MonitorCurrentHz + 10)
        {
            items.Add(new PostForRecommendation(
                "display-refresh",
                $"Usar {hardware.MonitorMaxHz} Hz en la pantalla",
                $"La pantalla funciona a {hardware.MonitorCurrentHz} Hz y Windows ofrece {hardware.MonitorMaxHz} Hz a la resolución actual.",
                "Medio",
                "Elegir la frecuencia en Pantalla avanzada"));
        }

        // The gap must exceed 200 MT/s: 2400 configured against 3200 expected qualifies, while
        // 3000 against 3200 does not.
        if (hardware.RamConfiguredSpeed > 0 && hardware.RamExpectedSpeed > hardware.RamConfiguredSpeed + 200)
        {
            items.Add(new PostForRecommendation(
                "memory-profile",
                "Revisar el perfil de memoria (XMP/EXPO)",
                $"La RAM funciona a {hardware.RamConfiguredSpeed} MT/s y el módulo informa {hardware.RamExpectedSpeed} MT/s. El perfil se activa manualmente en la BIOS si la placa lo admite; PostFor no cambia la BIOS.",
                "Medio",
                "Revisión manual"));
        }

        // The NVIDIA and AMD rows are added independently, so a machine with both GPU brands gets
        // both rows.
        if (hardware.HasNvidiaGpu)
        {
            items.Add(new PostForRecommendation(
                "nvidia-app",
                "NVIDIA App",
                "Se detectó una GPU NVIDIA. La aplicación oficial mantiene el driver gráfico y sus ajustes al día.",
                "Bajo",
                "Instalar desde Aplicaciones"));
        }

        if (hardware.HasAmdGpu)
        {
            items.Add(new PostForRecommendation(
                "amd-software",
                "AMD Software: Adrenalin Edition",
                "Se detectó una GPU AMD Radeon. El software oficial mantiene el driver gráfico y sus ajustes al día.",
                "Bajo",
                "Instalar desde Aplicaciones"));
        }

        foreach (var (vendor, catalogId, tool) in VendorTools)
        {
            // Vendor rows follow the table order, and each uses its catalog id as the row Id.
            if (!hardware.Vendors.Contains(vendor)) continue;
            // Only the first letter of the tool name is capitalized, so "soporte oficial de ASUS"
            // reads "Soporte oficial de ASUS" at the start of the sentence.
            items.Add(new PostForRecommendation(
                catalogId,
                $"Herramienta oficial de {vendor}",
                $"Se detectó hardware {vendor}. {char.ToUpperInvariant(tool[0])}{tool[1..]} entrega drivers y ajustes del fabricante.",
                "Informativo",
                "Ver en Aplicaciones"));
        }

        // OrderBy is stable, so rows of equal severity keep their insertion order. A severity
        // missing from SeverityOrder would get index -1 and sort ahead of all others.
        return items.OrderBy(item => Array.IndexOf(SeverityOrder, item.Severity)).ToList();
    }
}
