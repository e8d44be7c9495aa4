using System.ComponentModel;

namespace PostFor;

/// <summary>
/// One row of the drivers grid. Every value is set once when the row is built, except Selected,
/// which the grid and "select all" change in place. Strings start empty because the filters call
/// Contains and Equals on them.
/// </summary>
public sealed class DriverReviewItem : INotifyPropertyChanged
{
    private static readonly string[] CorrectStatuses = ["Instalado", "Correcto", "Sistema", "No tocar", "No recomendado"];
    private static readonly string[] RecommendedStatuses = ["Necesario", "Recomendado", "Para gaming", "Para diseño / creación"];

    private bool _selected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DeviceName { get; set; } = "";
    public string TechnicalDeviceName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Category { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string RecommendedVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string Source { get; set; } = "";
    public string RecommendedSourceName { get; set; } = "";
    public string OfficialUrl { get; set; } = "";
    public string DisplayedSourceUrl { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    /// <summary>
    /// "AMD Official Resolver" and "Official Catalog Tool" are the machine values the batch
    /// install compares.
    /// </summary>
    public string InstallMethod { get; set; } = "";
    public string SourceType { get; set; } = "";
    public string SourceVerification { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Status { get; set; } = "";
    public string Recommendation { get; set; } = "";
    public string SimpleDescription { get; set; } = "";
    public string TechnicalDescription { get; set; } = "";
    public string WhyItMatters { get; set; } = "";
    public string WhenToInstall { get; set; } = "";
    public string WhenNotToInstall { get; set; } = "";
    public bool CanAutoInstall { get; set; }
    public bool IsPrincipal { get; set; }
    public bool IsAdvanced { get; set; }
    public string ImportanceGroup { get; set; } = "";
    public string SoftwareCoverageName { get; set; } = "";
    public bool HasConfirmedProblem { get; set; }
    public string DetectionEvidence { get; set; } = "";
    public string DecisionConfidence { get; set; } = "";
    public string ReasonCannotAutoInstall { get; set; } = "";
    public string Priority { get; set; } = "";
    /// <summary>
    /// The use cases joined with ", ".
    /// </summary>
    public string UseCases { get; set; } = "";
    public string Benefit { get; set; } = "";
    public string RecommendationKind { get; set; } = "";

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    /// <summary>
    /// Only rows that can install may be ticked.
    /// </summary>
    public bool IsSelectable => CanAutoInstall;

    public bool IsCorrect => !HasConfirmedProblem && CorrectStatuses.Contains(Status, StringComparer.OrdinalIgnoreCase);

    public bool IsRecommendedAction => RecommendedStatuses.Contains(Status, StringComparer.OrdinalIgnoreCase);

    public string RiskLevel => IsAdvanced || Category.Equals("Chipset / Sistema", StringComparison.OrdinalIgnoreCase)
        ? "Alto"
        : HasConfirmedProblem ? "Medio" : "Bajo";

    public string SimpleMessage => string.IsNullOrWhiteSpace(ReasonCannotAutoInstall) ? Benefit : ReasonCannotAutoInstall;

    public string InstallerUrlDisplay => string.IsNullOrWhiteSpace(InstallerUrl) ? "Sin instalador exacto verificado" : InstallerUrl;

    /// <summary>
    /// The same system icons as the peripheral cards, chosen by category.
    /// </summary>
    public string IconPath
    {
        get
        {
            if (Category is "GPU" or "Monitor") return "assets/icons/system/monitor.svg";
            if (Category == "Audio / Headset") return "assets/icons/system/headset.svg";
            if (Category.StartsWith("Audio", StringComparison.OrdinalIgnoreCase)) return "assets/icons/system/audio.svg";
            if (Category is "Red Ethernet" or "Wi-Fi") return "assets/icons/system/network.svg";
            if (Category == "Bluetooth") return "assets/icons/system/bluetooth.svg";
            if (Category == "Mouse") return "assets/icons/system/mouse.svg";
            if (Category == "Teclado") return "assets/icons/system/keyboard.svg";
            if (Category == "Webcam") return "assets/icons/system/webcam.svg";
            return "assets/icons/system/default.svg";
        }
    }
}

/// <summary>
/// The plain-language texts of one driver row.
/// </summary>
public sealed record DriverExplanation(
    string FriendlyName,
    string SimpleDescription,
    string TechnicalDescription,
    string WhyItMatters,
    string WhenToInstall,
    string WhenNotToInstall,
    string RecommendedAction);

/// <summary>
/// Whether an installed vendor tool manages the device. StatusText has no trailing period,
/// because callers append a sentence after it.
/// </summary>
public sealed record DriverSoftwareCoverage(bool IsCovered, string SoftwareName, string StatusText);

/// <summary>
/// Where a driver comes from: the official page shown, the exact installer when there is one,
/// and how it is installed.
/// </summary>
public sealed record DriverSourceResolution(
    string SourceName,
    string DisplayedSourceUrl,
    string InstallerUrl,
    string InstallMethod,
    string SourceType,
    string VerificationLabel,
    bool HasExactInstaller);
