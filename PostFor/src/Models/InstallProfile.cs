namespace PostFor.Models;

/// <summary>
/// A named set of catalog app ids installed together.
/// </summary>
public sealed class InstallProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> AppIds { get; set; } = [];
}
