namespace PostFor;

/// <summary>
/// The few facts RecommendationEngine reads, projected from PcProfile by MainWindow. Vendors are
/// canonical names from GuessVendor; the same vendor is added many times, so the set ignores case
/// and duplicates.
/// </summary>
public sealed class HardwareProfile
{
    public bool HasAmdGpu { get; set; }
    public bool HasNvidiaGpu { get; set; }
    public int RamConfiguredSpeed { get; set; }
    public int RamExpectedSpeed { get; set; }
    public int MonitorCurrentHz { get; set; }
    public int MonitorMaxHz { get; set; }
    public HashSet<string> Vendors { get; } = new(StringComparer.OrdinalIgnoreCase);
}
