/*
 * Derives labels for the driver advisor from a device's category, name and manufacturer: use-case
 * tags, a priority level, a benefit sentence and a recommendation kind. Every method is static and
 * depends only on its arguments. BuildBenefit and BuildRecommendationKind take the tags produced
 * by ResolveUseCases as input. Categories are matched against fixed Spanish strings, so a category
 * outside the known set mostly falls to each method's generic result.
 */
namespace PostFor.Services;

public static class DriverIntelligenceService
{
    public static IReadOnlyList<string> ResolveUseCases(string category, string device, string manufacturer)
    {
        // The combined lowercase text is searched only in the peripheral branch, so a brand in the
        // device or manufacturer name can add the Gaming tag.
        var text = $"{category} {device} {manufacturer}".ToLowerInvariant();
        var cases = new List<string>();

        // Keeps tags unique regardless of case while preserving insertion order.
        void Add(string name)
        {
            if (!cases.Contains(name, StringComparer.OrdinalIgnoreCase))
                cases.Add(name);
        }

        if (category.Equals("GPU", StringComparison.OrdinalIgnoreCase))
        {
            Add("Gaming");
            Add("Diseño");
            Add("Edición de video");
            Add("Streaming");
            Add("Rendimiento");
        }
        else if (category.Equals("Chipset / Sistema", StringComparison.OrdinalIgnoreCase) ||
                 category.Equals("Controlador interno", StringComparison.OrdinalIgnoreCase))
        {
            Add("Sistema");
            Add("Estabilidad");
            Add("Rendimiento");
        }
        else if (category.Equals("Red Ethernet", StringComparison.OrdinalIgnoreCase))
        {
            Add("Internet");
            Add("Estabilidad");
        }
        else if (category.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase))
        {
            Add("Internet");
            Add("Wi-Fi");
        }
        else if (category.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            Add("Bluetooth");
            Add("Periféricos");
        }
        else if (category.Equals("Audio", StringComparison.OrdinalIgnoreCase) || category.Equals("Audio de pantalla", StringComparison.OrdinalIgnoreCase))
        {
            Add("Audio");
        }
        else if (category.Equals("Audio / Headset", StringComparison.OrdinalIgnoreCase) ||
                 category.Equals("Teclado", StringComparison.OrdinalIgnoreCase) ||
                 category.Equals("Mouse", StringComparison.OrdinalIgnoreCase))
        {
            Add("Periféricos");
            // Example: category Mouse with manufacturer Razer yields Periféricos then Gaming; a
            // keyboard with no matching keyword gets only Periféricos.
            if (text.Contains("gamer") || text.Contains("gaming") || text.Contains("razer") || text.Contains("logitech"))
                Add("Gaming");
        }
        else if (category.Equals("Almacenamiento", StringComparison.OrdinalIgnoreCase))
        {
            Add("Almacenamiento");
            Add("Estabilidad");
        }
        else if (category.Equals("Monitor", StringComparison.OrdinalIgnoreCase))
        {
            Add("Monitor");
            Add("Gaming");
            Add("Diseño");
        }

        // Unknown categories, such as Webcam, still get one tag, so the result is never empty.
        if (cases.Count == 0) Add("Sistema");
        return cases;
    }

    public static string ResolvePriority(string category, bool hasProblem, bool isPrincipal, bool isAdvanced, bool coveredBySoftware)
    {
        // Checks run in strict order: a problem outranks everything, advanced devices are
        // informational, and software coverage caps the level at Media. Example: a GPU covered by
        // software returns Media, not Alta.
        if (hasProblem) return "Crítica";
        if (isAdvanced) return "Informativa";
        if (coveredBySoftware) return "Media";
        // These is patterns compare exactly and case-sensitively, unlike the case-insensitive
        // category checks in the other methods.
        if (category is "GPU" or "Chipset / Sistema" or "Red Ethernet" or "Wi-Fi" or "Bluetooth" or "Audio") return "Alta";
        if (category is "Audio / Headset" or "Almacenamiento" or "Monitor" or "Webcam") return "Media";
        // isPrincipal only affects categories not listed above: Baja when false, Media when true.
        if (!isPrincipal) return "Baja";
        return "Media";
    }

    public static string BuildBenefit(string category, string manufacturer, IReadOnlyCollection<string> useCases)
    {
        if (category.Equals("GPU", StringComparison.OrdinalIgnoreCase))
        {
            // Only NVIDIA GPUs get the Studio and Game Ready advice; any other manufacturer gets
            // the generic graphics text.
            if (!manufacturer.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase))
                return "Puede mejorar compatibilidad, estabilidad y rendimiento gráfico cuando existe una versión oficial adecuada.";
            return "Puede mejorar compatibilidad, estabilidad y rendimiento en juegos, edición y creación. Para diseño conviene evaluar NVIDIA Studio; para juegos, Game Ready.";
        }

        if (category.Equals("Chipset / Sistema", StringComparison.OrdinalIgnoreCase))
            return "Ayuda a la estabilidad del sistema, energía, USB, almacenamiento y comunicación con la placa madre.";
        if (category.Equals("Red Ethernet", StringComparison.OrdinalIgnoreCase) ||
            category.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase))
            return "Puede corregir problemas de internet, conexión o estabilidad de red.";
        // Substring match, so Audio / Headset and Audio de pantalla take the sound text before the
        // peripheral rule.
        if (category.Contains("Audio", StringComparison.OrdinalIgnoreCase))
            return "Puede corregir problemas de sonido o activar funciones del dispositivo de audio.";
        // Uses the default case-sensitive comparer, so the tag must match Periféricos exactly as
        // ResolveUseCases writes it. Teclado and Mouse reach this rule.
        if (useCases.Contains("Periféricos"))
            return "Puede activar perfiles, botones, sonido, luces o funciones del periférico si el software del fabricante no está instalado.";

        return "Puede mejorar compatibilidad o estabilidad solo si hay un problema confirmado.";
    }

    public static string BuildRecommendationKind(string status, IReadOnlyCollection<string> useCases)
    {
        // Known status labels map to fixed kinds. An unmapped status becomes Útil para gaming when
        // the tags include Gaming, and is otherwise returned unchanged.
        if (status.Equals("Necesario", StringComparison.OrdinalIgnoreCase)) return "Necesario";
        if (status.Equals("Recomendado", StringComparison.OrdinalIgnoreCase)) return "Recomendado estable";
        if (status.Equals("Para gaming", StringComparison.OrdinalIgnoreCase)) return "Perfil gaming";
        if (status.Equals("Para diseño / creación", StringComparison.OrdinalIgnoreCase)) return "Perfil diseño / creación";
        if (status.Equals("Sistema", StringComparison.OrdinalIgnoreCase)) return "Componente de sistema";
        if (status.Equals("No tocar", StringComparison.OrdinalIgnoreCase)) return "No modificar manualmente";
        if (status.Equals("No recomendado", StringComparison.OrdinalIgnoreCase)) return "No requiere cambios";
        if (useCases.Contains("Gaming")) return "Útil para gaming";
        return status;
    }
}
