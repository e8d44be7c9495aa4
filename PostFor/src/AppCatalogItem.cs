/*
 * Holds one catalog row and tells bindings when any of its values change. Every setter goes
 * through Set, which skips unchanged values and then calls Raise. Raise announces the property
 * itself and then each derived property that Dependents lists for it. Derived values such as
 * CanInstall, CanOpen, SourceDisplayName and IconPath are recomputed on every read, so these
 * notifications only ask bindings to read them again. ApplyInstalledInfo copies one detection
 * result into the installation fields and sets Status last, so the derived flags are recomputed
 * from complete data.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PostFor.Services;

namespace PostFor;

/// <summary>
/// One application or component of the catalog. It stays a class with reference equality: the
/// window tells a component from an app by membership in its component collection. Rows are bound
/// and changed in place, so every settable property notifies, and the derived ones notify when an
/// input changes. Null strings and lists from the JSON catalog become empty values.
/// </summary>
public sealed class AppCatalogItem : INotifyPropertyChanged
{
    /// <summary>
    /// Derived properties raised again when one of their inputs changes.
    /// </summary>
    private static readonly Dictionary<string, string[]> Dependents = new()
    {
        [nameof(Id)] = [nameof(IconPath)],
        [nameof(Name)] = [nameof(IconPath)],
        [nameof(Category)] = [nameof(IconPath)],
        [nameof(WingetId)] = [nameof(HasAutomaticSource), nameof(CanInstall), nameof(SourceDisplayName)],
        [nameof(SourceLabel)] = [nameof(SourceDisplayName)],
        [nameof(Publisher)] = [nameof(PublisherDisplay)],
        [nameof(Enabled)] = [nameof(CanInstall)],
        [nameof(IsInventoryOnly)] = [nameof(CanInstall)],
        [nameof(IsCompatibleArchitecture)] = [nameof(CanInstall)],
        [nameof(CompatibilityStatus)] = [nameof(CanInstall)],
        [nameof(Status)] = [nameof(CanInstall), nameof(CanOpen)],
        [nameof(ExecutablePath)] = [nameof(CanOpen)]
    };

    /// <summary>
    /// Backing fields start as empty strings, never null, so derived properties can call StartsWith
    /// on Status and CompatibilityStatus without a null check.
    /// </summary>
    private string _id = "";
    private string _name = "";
    private string _category = "";
    private string _type = "";
    private string _wingetId = "";
    private string _officialUrl = "";
    private bool _enabled = true;
    private string _description = "";
    private string _publisher = "";
    private string _sourceLabel = "";
    /// <summary>
    /// Starts as an empty list, and the DetectionKeywords setter turns null into an empty list, so
    /// readers can always enumerate it.
    /// </summary>
    private List<string> _detectionKeywords = [];
    private bool _isComponentCatalog;
    private bool _isInventoryOnly;
    private string _status = "";
    private string _installedVersion = "";
    private string _installLocation = "";
    private string _executablePath = "";
    private string _launchArguments = "";
    private string _detectionSource = "";
    private bool _selected;
    private bool _recommended;
    private bool _optional;
    private bool _recommendedByProfile;
    private string _profileReason = "";
    private bool _showWhenCompatibleOnly;
    private string _compatibilityStatus = "";
    private string _compatibilityReason = "";
    private string _sourceTrust = "";
    private string _family = "";
    private string _familyDescription = "";
    private string _familyStatus = "";
    private string _useCases = "";
    private string _riskLevel = "";
    private string _componentKind = "";
    private string _simpleDescription = "";
    private string _whenToInstall = "";
    private string _whenNotToInstall = "";
    private string _performanceImpact = "";
    private bool _isCompatibleArchitecture = true;
    private string _architectureDisplay = "";
    private string _selectionRelationship = "";
    private string _compatibilityNotice = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Id, Name and Category all feed IconPath, so changing any of them also raises IconPath and
    /// the icon is resolved again.
    /// </summary>
    public string Id { get => _id; set => Set(ref _id, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Category { get => _category; set => Set(ref _category, value); }
    public string Type { get => _type; set => Set(ref _type, value); }
    /// <summary>
    /// Setting WingetId from "" to "7zip.7zip" raises WingetId, HasAutomaticSource, CanInstall and
    /// SourceDisplayName in that order.
    /// </summary>
    public string WingetId { get => _wingetId; set => Set(ref _wingetId, value); }
    public string OfficialUrl { get => _officialUrl; set => Set(ref _officialUrl, value); }
    /// <summary>
    /// True by default, so a catalog entry that omits it stays usable.
    /// </summary>
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public string Description { get => _description; set => Set(ref _description, value); }
    public string Publisher { get => _publisher; set => Set(ref _publisher, value); }
    public string SourceLabel { get => _sourceLabel; set => Set(ref _sourceLabel, value); }
    /// <summary>
    /// The default comparer compares lists by reference. Assigning a new list with the same
    /// contents still raises, but adding to the current list in place raises nothing.
    /// </summary>
    public List<string> DetectionKeywords { get => _detectionKeywords; set => Set(ref _detectionKeywords, value ?? []); }
    public bool IsComponentCatalog { get => _isComponentCatalog; set => Set(ref _isComponentCatalog, value); }
    public bool IsInventoryOnly { get => _isInventoryOnly; set => Set(ref _isInventoryOnly, value); }

    /// <summary>
    /// Status is only tested by prefix, through IsInstalled. A change raises CanInstall and CanOpen
    /// as well.
    /// </summary>
    public string Status { get => _status; set => Set(ref _status, value); }
    public string InstalledVersion { get => _installedVersion; set => Set(ref _installedVersion, value); }
    public string InstallLocation { get => _installLocation; set => Set(ref _installLocation, value); }
    public string ExecutablePath { get => _executablePath; set => Set(ref _executablePath, value); }
    public string LaunchArguments { get => _launchArguments; set => Set(ref _launchArguments, value); }
    public string DetectionSource { get => _detectionSource; set => Set(ref _detectionSource, value); }

    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public bool Recommended { get => _recommended; set => Set(ref _recommended, value); }
    public bool Optional { get => _optional; set => Set(ref _optional, value); }
    public bool RecommendedByProfile { get => _recommendedByProfile; set => Set(ref _recommendedByProfile, value); }
    public string ProfileReason { get => _profileReason; set => Set(ref _profileReason, value); }
    public bool ShowWhenCompatibleOnly { get => _showWhenCompatibleOnly; set => Set(ref _showWhenCompatibleOnly, value); }
    public string CompatibilityStatus { get => _compatibilityStatus; set => Set(ref _compatibilityStatus, value); }
    public string CompatibilityReason { get => _compatibilityReason; set => Set(ref _compatibilityReason, value); }
    public string SourceTrust { get => _sourceTrust; set => Set(ref _sourceTrust, value); }

    public string Family { get => _family; set => Set(ref _family, value); }
    public string FamilyDescription { get => _familyDescription; set => Set(ref _familyDescription, value); }
    public string FamilyStatus { get => _familyStatus; set => Set(ref _familyStatus, value); }
    public string UseCases { get => _useCases; set => Set(ref _useCases, value); }
    public string RiskLevel { get => _riskLevel; set => Set(ref _riskLevel, value); }
    public string ComponentKind { get => _componentKind; set => Set(ref _componentKind, value); }
    public string SimpleDescription { get => _simpleDescription; set => Set(ref _simpleDescription, value); }
    public string WhenToInstall { get => _whenToInstall; set => Set(ref _whenToInstall, value); }
    public string WhenNotToInstall { get => _whenNotToInstall; set => Set(ref _whenNotToInstall, value); }
    public string PerformanceImpact { get => _performanceImpact; set => Set(ref _performanceImpact, value); }

    /// <summary>
    /// True by default: only the component policy turns it off, and apps are never touched by it.
    /// </summary>
    public bool IsCompatibleArchitecture { get => _isCompatibleArchitecture; set => Set(ref _isCompatibleArchitecture, value); }
    public string ArchitectureDisplay { get => _architectureDisplay; set => Set(ref _architectureDisplay, value); }
    public string SelectionRelationship { get => _selectionRelationship; set => Set(ref _selectionRelationship, value); }
    public string CompatibilityNotice { get => _compatibilityNotice; set => Set(ref _compatibilityNotice, value); }

    /// <summary>
    /// Winget is the only automatic install path.
    /// </summary>
    public bool HasAutomaticSource => !string.IsNullOrWhiteSpace(WingetId);

    /// <summary>
    /// Every condition must hold. For example, WingetId "7zip.7zip", Enabled true and Status "No
    /// instalada" give true. Setting Status to "Instalada" gives false, and so does a
    /// CompatibilityStatus such as "No compatible con ARM64".
    /// </summary>
    public bool CanInstall => Enabled
        && !IsInventoryOnly
        && HasAutomaticSource
        && IsCompatibleArchitecture
        && !IsInstalled
        && !CompatibilityStatus.StartsWith("No compatible", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs both an installed status and a non-blank executable path. Whether the file exists is
    /// not checked here.
    /// </summary>
    public bool CanOpen => IsInstalled && !string.IsNullOrWhiteSpace(ExecutablePath);

    /// <summary>
    /// A non-blank SourceLabel always wins. Otherwise a row with a WingetId shows "Winget", and one
    /// without shows "Sitio oficial".
    /// </summary>
    public string SourceDisplayName => !string.IsNullOrWhiteSpace(SourceLabel)
        ? SourceLabel
        : HasAutomaticSource ? "Winget" : "Sitio oficial";

    /// <summary>
    /// Never a placeholder text, because telemetry sends it as it is.
    /// </summary>
    public string PublisherDisplay => Publisher;

    /// <summary>
    /// Resolved on every read rather than cached, which is why Id, Name and Category raise it
    /// again.
    /// </summary>
    public string IconPath => IconProvider.ResolveApp(Id, Name, Category);

    /// <summary>
    /// Both "Instalado" (components) and "Instalada" (apps) count as installed.
    /// </summary>
    private bool IsInstalled => Status.StartsWith("Instalad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies a detected installation, or clears it when nothing was found. The cleared status
    /// must not start with "Instalad", or the profile service would keep the item installed.
    /// </summary>
    public void ApplyInstalledInfo(InstalledAppInfo? installed)
    {
        // No detection result resets every installation field, so a row that was uninstalled loses
        // its old path and version.
        if (installed is null)
        {
            InstalledVersion = "";
            ExecutablePath = "";
            LaunchArguments = "";
            InstallLocation = "";
            DetectionSource = "";
            // The text depends on the row kind: components use the masculine form and apps the
            // feminine one.
            Status = IsComponentCatalog ? "No instalado" : "No instalada";
            return;
        }

        // A blank detected version becomes "Versión no informada", so an installed row never shows
        // an empty version.
        InstalledVersion = string.IsNullOrWhiteSpace(installed.Version) ? "Versión no informada" : installed.Version;
        // The paths and source are copied as given. Status is only set afterwards, so the CanOpen
        // notification raised by Status reads the new ExecutablePath.
        ExecutablePath = installed.ExecutablePath;
        LaunchArguments = installed.LaunchArguments;
        InstallLocation = installed.InstallLocation;
        DetectionSource = installed.DetectionSource;
        // A publisher supplied by the catalog is kept.
        if (string.IsNullOrWhiteSpace(Publisher)) Publisher = installed.Publisher;
        // Set last, after every field it depends on has been filled in.
        Status = IsComponentCatalog ? "Instalado" : "Instalada";
    }

    /// <summary>
    /// The string overload turns null into "", which keeps the non-null rule for every string
    /// property, including values coming from the JSON catalog.
    /// </summary>
    private void Set(ref string field, string? value, [CallerMemberName] string propertyName = "")
    {
        value ??= "";
        // Ordinal equality, so a change that only alters letter case still counts and raises a
        // notification.
        if (field == value) return;
        field = value;
        Raise(propertyName);
    }

    /// <summary>
    /// Used for bools and for the keyword list, which comes through the setter already non-null.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        // An unchanged value returns early, so neither the property nor its dependents are
        // announced.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(propertyName);
    }

    private void Raise(string propertyName)
    {
        // Takes one copy of the handler, so the property and all of its dependents go to the same
        // set of subscribers.
        var handler = PropertyChanged;
        // With no subscribers nothing is raised at all, dependents included.
        if (handler is null) return;
        handler(this, new PropertyChangedEventArgs(propertyName));
        // Raise does not recurse. Dependents must therefore list indirect dependents directly:
        // WingetId names SourceDisplayName itself, although it only reaches it through
        // HasAutomaticSource.
        if (Dependents.TryGetValue(propertyName, out var dependents))
            foreach (var dependent in dependents)
                handler(this, new PropertyChangedEventArgs(dependent));
    }
}
