namespace PostFor;

/// <summary>
/// One card of the peripherals panel and the software action it offers. ActionKind is
/// "CatalogApp", "DisplaySettings", "Drivers" or "None". The cards are refreshed as a whole after
/// a change, so no change notification is needed.
/// </summary>
public sealed class PeripheralSummaryItem
{
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string ActionKind { get; set; } = "None";
    public string AppId { get; set; } = "";
    public string SoftwareName { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    public string ActionDescription { get; set; } = "";
}
