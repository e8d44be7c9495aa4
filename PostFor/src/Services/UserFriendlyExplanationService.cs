/*
 * Builds the fixed Spanish title, explanation and advice texts that the dialogs show for two
 * checks: whether OneDrive starts with Windows, and how the configured RAM speed compares with the
 * module's reported speed. Both methods pick one of a few prebuilt texts from their arguments, and
 * nothing is cached or shared between calls.
 */
namespace PostFor.Services;

/// <summary>
/// Title is the heading, Simple the plain explanation and Recommendation the advice; every method
/// here fills all three with non-empty text.
/// </summary>
public sealed record FriendlyExplanation(string Title, string Simple, string Recommendation);

/// <summary>
/// Plain-language explanations shown in PostFor's dialogs and status texts.
/// </summary>
public static class UserFriendlyExplanationService
{
    public static FriendlyExplanation OneDriveStartup(bool enabled)
    {
        // Only the flag picks the text; the title is the same in both cases, so either state shows
        // under one heading.
        return enabled
            ? new FriendlyExplanation(
                "OneDrive al iniciar Windows",
                "OneDrive se inicia con Windows para mantener tus archivos sincronizados. Desactivar su inicio es seguro, pero la sincronización se detendrá hasta que abras OneDrive.",
                "Mantenlo activado solo si sincronizas archivos con OneDrive.")
            : new FriendlyExplanation(
                "OneDrive al iniciar Windows",
                "OneDrive está instalado, pero no se inicia con Windows. Tus archivos se sincronizarán solo cuando abras OneDrive.",
                "Actívalo solo si sincronizas archivos con OneDrive.");
    }

    /// <summary>
    /// Same rule as PostFormatReadinessService.AnalyzeMemory: a configured speed more than
    /// 200 MT/s below the module's speed points to a memory profile that is off or a CPU/board
    /// limit; a configured speed above it means a faster profile is active.
    /// </summary>
    public static FriendlyExplanation RamSpeed(int? configuredMhz, int? reportedMhz, int moduleCount, string ramSummary)
    {
        const string title = "Velocidad de la memoria RAM";
        // A null or blank summary is replaced so every explanation still opens with a subject.
        var summary = string.IsNullOrWhiteSpace(ramSummary) ? "Memoria detectada" : ramSummary.Trim();
        // Appended to every branch below, so systems with one module get the hint whatever the
        // speeds are.
        var singleModule = moduleCount == 1
            ? " Se detectó un solo módulo; si el equipo tiene una ranura libre, un segundo módulo compatible podría mejorar el ancho de banda. Consulta el manual antes de comprar."
            : "";

        // The is-not-greater-than-zero pattern treats null, zero and negative values alike, so any
        // missing speed ends here before the comparisons.
        if (configuredMhz is not > 0 || reportedMhz is not > 0)
        {
            return new FriendlyExplanation(
                title,
                $"{summary}. Windows no publicó ambas velocidades, así que PostFor no puede comparar la velocidad configurada con la del módulo.{singleModule}",
                "No cambies la BIOS solo por este dato. Revisa la velocidad en la BIOS o en la herramienta del fabricante si notas un rendimiento bajo.");
        }

        var speeds = $"Velocidad configurada por Windows: {configuredMhz} MT/s. Velocidad del módulo reportada por Windows: {reportedMhz} MT/s.";
        // The 200 MT/s margin keeps small gaps from counting as slow. Configured 2400 against
        // reported 3200 gives 2600 < 3200, so the slow text is chosen. Configured 3100 against
        // 3200 gives 3300, which is not below, so it falls through.
        if (configuredMhz + 200 < reportedMhz)
        {
            return new FriendlyExplanation(
                title,
                $"{summary}. {speeds} La memoria funciona por debajo de la velocidad que reporta el módulo: un perfil de memoria (XMP/EXPO) puede estar desactivado o existir un límite de CPU/placa.{singleModule}",
                "Revisa en la BIOS si el perfil XMP/EXPO está disponible y es compatible con tu placa y tu CPU. PostFor no cambia la BIOS.");
        }

        if (configuredMhz > reportedMhz)
        {
            return new FriendlyExplanation(
                title,
                $"{summary}. {speeds} La memoria funciona por encima de su velocidad base reportada; un perfil de mayor velocidad probablemente ya está activo.{singleModule}",
                "No necesitas cambiar nada. Si notas cierres o inestabilidad, vuelve a la velocidad base en la BIOS.");
        }

        // Reached when the configured speed equals the reported one or sits less than 200 MT/s
        // below it, for example 3100 against 3200.
        return new FriendlyExplanation(
            title,
            $"{summary}. {speeds} La memoria funciona a la velocidad que reporta el módulo.{singleModule}",
            "No necesitas cambiar nada en la memoria.");
    }
}
