namespace PostFor.Models;

/// <summary>
/// One entry of the manual installations list: a driver, component or app that PostFor cannot
/// install by itself. Built once and never changed; every text starts empty.
/// </summary>
public sealed class ManualInstallationItem
{
    public string Id { get; set; } = "";
    /// <summary>
    /// "Drivers", "Drivers avanzados", "Componentes" or "Aplicaciones".
    /// </summary>
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public string TechnicalName { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// "Necesario", "Recomendado", "Opcional" or "No necesario".
    /// </summary>
    public string Necessity { get; set; } = "";
    public string Description { get; set; } = "";
    public string WhenNeeded { get; set; } = "";
    public string WhenNotNeeded { get; set; } = "";
    public string Reason { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string OfficialUrl { get; set; } = "";
    public bool HasOfficialUrl { get; set; }
    public string IconPath { get; set; } = "";
}
