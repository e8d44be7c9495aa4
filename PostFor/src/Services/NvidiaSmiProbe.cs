using System.Globalization;
using System.IO;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Reads the first NVIDIA GPU through nvidia-smi, the tool installed with the NVIDIA driver.
/// Results, including a failed read, are cached because several health probes ask at once.
/// </summary>
internal static class NvidiaSmiProbe
{
    private const string QueryArguments = "--query-gpu=name,driver_version,temperature.gpu,utilization.gpu,memory.total,memory.used,power.draw,clocks.gr,clocks.mem --format=csv,noheader,nounits";
    private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MissingToolRetry = TimeSpan.FromMinutes(10);
    private static readonly SemaphoreSlim ReadLock = new(1, 1);
    private static OfficialGpuTelemetryInfo? _cached;
    private static DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    private static bool _hasRead;
    private static DateTimeOffset _missingUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// With runIfMissing false, nvidia-smi is never started for a first read: null is returned
    /// until another caller has read once. Later reads refresh only when the cache is older than
    /// minimumCacheDuration (5 s by default).
    /// </summary>
    public static async Task<OfficialGpuTelemetryInfo?> ReadSnapshotAsync(bool runIfMissing = true, TimeSpan? minimumCacheDuration = null)
    {
        var cacheDuration = minimumCacheDuration ?? DefaultCacheDuration;
        if (!runIfMissing && !_hasRead) return null;
        if (_hasRead && DateTimeOffset.UtcNow - _cachedAt < cacheDuration) return _cached;

        await ReadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_hasRead && DateTimeOffset.UtcNow - _cachedAt < cacheDuration) return _cached;
            _cached = await ReadUncachedAsync().ConfigureAwait(false);
            _cachedAt = DateTimeOffset.UtcNow;
            _hasRead = true;
            return _cached;
        }
        finally
        {
            ReadLock.Release();
        }
    }

    public static async Task<double?> TryReadGpuTemperatureAsync() => (await ReadSnapshotAsync().ConfigureAwait(false))?.TemperatureCelsius;

    private static async Task<OfficialGpuTelemetryInfo?> ReadUncachedAsync()
    {
        if (!OperatingSystem.IsWindows() || DateTimeOffset.UtcNow < _missingUntil) return null;
        var path = ResolveExecutable();
        if (path is null)
        {
            // No NVIDIA driver tool: looking again on every health pass would only cost disk
            // checks, so the absence is remembered for a while.
            _missingUntil = DateTimeOffset.UtcNow + MissingToolRetry;
            return null;
        }

        try
        {
            return ParseCsv(await ProcessService.RunAsync(path, QueryArguments, 5).ConfigureAwait(false));
        }
        catch
        {
            return null;
        }
    }

    private static string? ResolveExecutable()
    {
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string[] candidates =
        [
            Path.Combine(systemRoot, "System32", "nvidia-smi.exe"),
            Path.Combine(programFiles, "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe")
        ];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Parses the first line of the csv,noheader,nounits output. "[N/A]", "[Not Supported]" and
    /// "N/A" become null; numbers use a dot. A line with fewer than nine fields gives null.
    /// </summary>
    internal static OfficialGpuTelemetryInfo? ParseCsv(string output)
    {
        var line = (output ?? "").Split('\n').Select(item => item.Trim()).FirstOrDefault(item => item.Length > 0);
        if (line is null) return null;
        var fields = line.Split(',').Select(item => item.Trim()).ToArray();
        if (fields.Length < 9) return null;

        return new OfficialGpuTelemetryInfo
        {
            Provider = "NVIDIA SMI",
            Name = TextOrDefault(fields[0]),
            DriverVersion = TextOrDefault(fields[1]),
            TemperatureCelsius = NumberOrNull(fields[2]),
            UtilizationPercent = NumberOrNull(fields[3]),
            MemoryTotalMb = NumberOrNull(fields[4]),
            MemoryUsedMb = NumberOrNull(fields[5]),
            PowerWatts = NumberOrNull(fields[6]),
            GraphicsClockMhz = NumberOrNull(fields[7]),
            MemoryClockMhz = NumberOrNull(fields[8])
        };
    }

    private static bool IsMissing(string value) => value.Length == 0
        || value.Equals("N/A", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith('[');

    private static string TextOrDefault(string value) => IsMissing(value) ? "No disponible" : value;

    private static double? NumberOrNull(string value) =>
        !IsMissing(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
}
