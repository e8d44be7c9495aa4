/*
 * Defines download categories and numeric priorities, from NetworkRecovery at 0 in steps of ten to
 * Applications at 50, then Optional at 100.
 */
namespace PostFor.Services;

public enum DownloadCategory
{
    Drivers,
    Apps,
    Components,
    Updates,
    Temp,
    Cache
}

public enum DownloadPriority
{
    NetworkRecovery = 0,
    ChipsetAndPlatform = 10,
    Graphics = 20,
    AudioAndPeripherals = 30,
    Components = 40,
    Applications = 50,
    Optional = 100
}
