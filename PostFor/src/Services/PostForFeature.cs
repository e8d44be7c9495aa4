/*
 * Lists the application's named features, from system summaries, inventories and health checks to
 * automated installs, profiles, backups, history, catalog updates and reports.
 */
namespace PostFor.Services;

public enum PostForFeature
{
    SystemSummary,
    DriverInventory,
    ComponentInventory,
    AppRecommendations,
    OfficialManualLinks,
    BasicHealth,
    CreateRestorePoint,
    BasicReport,
    AutoInstallDrivers,
    AutoInstallApps,
    AutoInstallComponents,
    BatchInstall,
    InstallRecommended,
    InstallSelection,
    InstallProfiles,
    PreparePc,
    AdvancedHealth,
    GamingDesignRecommendations,
    AdvancedBackup,
    FullHistory,
    CatalogAutoUpdate,
    AdvancedReport
}
