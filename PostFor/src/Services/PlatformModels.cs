namespace PostFor.Services;

/// <summary>
/// Platform found by PostFormatReadinessService.DetectPlatform. CpuVendor is "AMD", "Intel",
/// "Qualcomm", "ARM" or "No confirmado"; unknown texts are "".
/// </summary>
public sealed record SystemPlatformInfo(
    string CpuVendor,
    string Socket,
    string Chipset,
    bool IsOem,
    string OemVendor,
    string OfficialSupportUrl,
    string CatalogId,
    string Evidence);

/// <summary>
/// AMD platform found by PostFormatReadinessService.DetectAmdPlatform. Chipset and Socket are ""
/// when unknown.
/// </summary>
public sealed record AmdPlatformInfo(
    bool IsAmd,
    string Socket,
    string Chipset,
    string OfficialPageUrl,
    bool IsPortable,
    string Evidence)
{
    public static AmdPlatformInfo NotApplicable() =>
        new(false, "", "", "", false, "El procesador no es AMD; no se aplica un paquete de chipset AMD.");
}

/// <summary>
/// The exact AMD chipset page and the installer link read from it.
/// </summary>
public sealed record AmdInstallerResolution(string OfficialPageUrl, string InstallerUrl);
