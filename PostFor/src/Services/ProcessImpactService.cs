using System.Diagnostics;
using System.Text.RegularExpressions;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Lists the programs that hold the most memory. Processes with the same name are added together;
/// only totals of 512 MB or more are kept, heaviest first, at most eight.
/// </summary>
public sealed class ProcessImpactService
{
    internal const long HeavyProcessThresholdBytes = 512L * 1024 * 1024;
    private const int MaxProcesses = 8;
    private static readonly TimeSpan CounterReadTimeout = TimeSpan.FromSeconds(2);
    private static readonly string[] IgnoredNames = ["Idle", "System", "Registry", "Memory Compression", "_Total"];
    private static readonly Regex InstanceSuffix = new(@"#\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Working set of every process; each process object is disposed after reading.
    /// </summary>
    public List<HeavyProcessInfo> GetHeavyProcesses()
    {
        var samples = new List<(string Name, long Bytes)>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                samples.Add((process.ProcessName, process.WorkingSet64));
            }
            catch
            {
                // The process ended or denies access; it is left out.
            }
            finally
            {
                process.Dispose();
            }
        }

        return SelectHeavyProcesses(samples, CurrentProcessName());
    }

    /// <summary>
    /// Passive read for use while a game runs: the Windows counter "Working Set - Private" is read
    /// without opening any process. Any failure, or no answer within 2 s, gives an empty list.
    /// </summary>
    public async Task<List<HeavyProcessInfo>> GetHeavyProcessesFromWindowsCountersAsync()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            var samples = await Task.Run(WindowsPdhProbe.TryReadProcessPrivateWorkingSets).WaitAsync(CounterReadTimeout).ConfigureAwait(false);
            return samples is null
                ? []
                : SelectHeavyProcesses(samples.Select(sample => (InstanceSuffix.Replace(sample.Instance, ""), sample.Bytes)), CurrentProcessName());
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Groups by name ignoring case (the first spelling is kept), skips Windows' own entries and
    /// PostFor, keeps totals from 512 MB and sorts heaviest first, at most eight.
    /// </summary>
    internal static List<HeavyProcessInfo> SelectHeavyProcesses(IEnumerable<(string Name, long Bytes)> samples, string ownProcessName)
    {
        return samples
            .Where(sample => !string.IsNullOrWhiteSpace(sample.Name)
                && !IgnoredNames.Contains(sample.Name, StringComparer.OrdinalIgnoreCase)
                && !sample.Name.Equals(ownProcessName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(sample => sample.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => new HeavyProcessInfo { Name = group.First().Name, MemoryBytes = group.Sum(sample => Math.Max(sample.Bytes, 0)) })
            .Where(process => process.MemoryBytes >= HeavyProcessThresholdBytes)
            .OrderByDescending(process => process.MemoryBytes)
            .Take(MaxProcesses)
            .ToList();
    }

    private static string CurrentProcessName()
    {
        using var current = Process.GetCurrentProcess();
        return current.ProcessName;
    }
}
