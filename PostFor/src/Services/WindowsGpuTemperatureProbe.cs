/*
 * Reads GPU temperatures straight from the Windows display kernel interface in gdi32 and keeps the
 * last list in a short static cache. ReadAllAsync serves the cache while it is fresh; otherwise it
 * runs ReadAdapters on the thread pool under a one-at-a-time lock. ReadAdapters enumerates the
 * adapters, asks each one for its perf data and name, and closes every adapter handle it walks
 * through. Native failures yield fewer or no readings rather than an exception, and
 * SelectSummaryReading reduces the list to one value for display.
 */
using System.Runtime.InteropServices;

namespace PostFor.Services;

/// <summary>
/// GPU temperature published by a display driver through WDDM.
/// </summary>
internal sealed record WindowsGpuTemperatureReading(string AdapterName, double Celsius);

/// <summary>
/// Reads GPU temperatures that the display driver publishes to Windows (D3DKMT adapter perf data,
/// WDDM 2.4 / Windows 10 1803 and later). No PowerShell and no extra sensor driver.
/// </summary>
internal static class WindowsGpuTemperatureProbe
{
    private const int KmtQueryAdapterRegistryInfo = 8;
    private const int KmtQueryAdapterPerfData = 62;
    /// <summary>
    /// The perf data block is 64 bytes; the temperature is read as a 32-bit value at the offset
    /// below.
    /// </summary>
    private const int AdapterPerfDataSize = 64;
    private const int AdapterPerfDataTemperatureOffset = 56;
    /// <summary>
    /// Four blocks of 260 two-byte characters, 2080 bytes in all, which is a multiple of 4 as the
    /// zero-fill loop needs.
    /// </summary>
    private const int AdapterRegistryInfoSize = 4 * 260 * 2;
    private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serialises refreshes, so concurrent callers trigger one native read instead of one each.
    /// </summary>
    private static readonly SemaphoreSlim ReadLock = new(1, 1);
    /// <summary>
    /// Shared by all callers. It starts empty with a minimum timestamp, so the first call always
    /// reads.
    /// </summary>
    private static IReadOnlyList<WindowsGpuTemperatureReading> _cached = [];
    private static DateTimeOffset _cachedAt = DateTimeOffset.MinValue;

    public static async Task<IReadOnlyList<WindowsGpuTemperatureReading>> ReadAllAsync(TimeSpan? minimumCacheDuration = null)
    {
        if (!OperatingSystem.IsWindows()) return [];
        var cacheDuration = minimumCacheDuration ?? DefaultCacheDuration;
        // Fast path without the lock. A longer duration accepts older data; a zero duration makes
        // practically every call read again.
        if (DateTimeOffset.UtcNow - _cachedAt < cacheDuration) return _cached;

        await ReadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have refreshed the cache while this one
            // waited.
            if (DateTimeOffset.UtcNow - _cachedAt < cacheDuration) return _cached;
            // The native calls block, so they run on the thread pool.
            _cached = await Task.Run(ReadAdapters).ConfigureAwait(false);
            _cachedAt = DateTimeOffset.UtcNow;
            return _cached;
        }
        finally
        {
            ReadLock.Release();
        }
    }

    /// <summary>
    /// The hottest reading; the first one wins a tie. Null for an empty list.
    /// </summary>
    public static WindowsGpuTemperatureReading? SelectSummaryReading(IReadOnlyList<WindowsGpuTemperatureReading> readings) =>
        readings.Count == 0 ? null : readings.Aggregate((best, reading) => reading.Celsius > best.Celsius ? reading : best);

    private static List<WindowsGpuTemperatureReading> ReadAdapters()
    {
        var result = new List<WindowsGpuTemperatureReading>();
        try
        {
            var enumeration = new D3dkmtEnumAdapters2();
            // The first call has no buffer and only fills NumAdapters; an error or zero adapters
            // stops here with an empty list.
            if (D3DKMTEnumAdapters2(ref enumeration) != 0 || enumeration.NumAdapters == 0) return result;

            var infoSize = Marshal.SizeOf<D3dkmtAdapterInfo>();
            var adapters = Marshal.AllocHGlobal(infoSize * (int)enumeration.NumAdapters);
            try
            {
                enumeration.pAdapters = adapters;
                // The second call fills the allocated buffer with one D3dkmtAdapterInfo per
                // adapter.
                if (D3DKMTEnumAdapters2(ref enumeration) != 0) return result;
                for (var index = 0; index < enumeration.NumAdapters; index++)
                {
                    // Entries are read at a stride of the managed struct size, so that layout must
                    // match the native one.
                    var adapter = Marshal.PtrToStructure<D3dkmtAdapterInfo>(adapters + index * infoSize);
                    try
                    {
                        // A raw value of 653 becomes 65.3. A negative raw int turns huge through
                        // the uint cast (-1 gives 429496729.5), and the range check below drops
                        // it.
                        var celsius = ReadTemperature(adapter.hAdapter);
                        // 0 means no sensor or a sleeping dGPU; the range matches SensorService.
                        if (celsius is >= 1 and <= 124) result.Add(new WindowsGpuTemperatureReading(ReadAdapterName(adapter.hAdapter), celsius.Value));
                    }
                    finally
                    {
                        // Every handle reached by the loop is closed, also when the temperature
                        // read fails or falls outside the range.
                        var close = new D3dkmtCloseAdapter { hAdapter = adapter.hAdapter };
                        D3DKMTCloseAdapter(ref close);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(adapters);
            }
        }
        catch
        {
            // Older Windows or drivers without WDDM 2.4 do not export or answer these calls.
        }

        return result;
    }

    private static double? ReadTemperature(uint adapter)
    {
        var buffer = Marshal.AllocHGlobal(AdapterPerfDataSize);
        try
        {
            // AllocHGlobal memory is not cleared, so unused fields would hold leftover bytes;
            // steps of four bytes cover the whole 64-byte block.
            for (var offset = 0; offset < AdapterPerfDataSize; offset += 4) Marshal.WriteInt32(buffer, offset, 0);
            // PhysicalAdapterIndex (offset 0) stays 0: the first physical adapter of a linked group.
            var query = new D3dkmtQueryAdapterInfo { hAdapter = adapter, Type = KmtQueryAdapterPerfData, pPrivateDriverData = buffer, PrivateDriverDataSize = AdapterPerfDataSize };
            // A non-zero status means the query failed; null keeps this adapter out of the result.
            if (D3DKMTQueryAdapterInfo(ref query) != 0) return null;
            // Temperature is in tenths of a degree Celsius.
            return (uint)Marshal.ReadInt32(buffer, AdapterPerfDataTemperatureOffset) / 10d;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string ReadAdapterName(uint adapter)
    {
        var buffer = Marshal.AllocHGlobal(AdapterRegistryInfoSize);
        try
        {
            // Zero-filled so the string read below ends at a terminator even if the driver writes
            // nothing.
            for (var offset = 0; offset < AdapterRegistryInfoSize; offset += 4) Marshal.WriteInt32(buffer, offset, 0);
            var query = new D3dkmtQueryAdapterInfo { hAdapter = adapter, Type = KmtQueryAdapterRegistryInfo, pPrivateDriverData = buffer, PrivateDriverDataSize = AdapterRegistryInfoSize };
            // PtrToStringUni stops at the first null character, so only text at the start of the
            // buffer is read.
            var name = D3DKMTQueryAdapterInfo(ref query) == 0 ? Marshal.PtrToStringUni(buffer)?.Trim() : null;
            // A failed query or a blank name falls back to "GPU", so every reading has a label.
            return string.IsNullOrWhiteSpace(name) ? "GPU" : name;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTEnumAdapters2(ref D3dkmtEnumAdapters2 enumAdapters);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref D3dkmtQueryAdapterInfo queryAdapterInfo);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref D3dkmtCloseAdapter closeAdapter);

    /// <summary>
    /// These structs use sequential layout so field order and sizes match what the gdi32 calls
    /// expect; reordering or retyping fields breaks the calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtEnumAdapters2
    {
        public uint NumAdapters;
        public IntPtr pAdapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtAdapterInfo
    {
        public uint hAdapter;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint NumOfSources;
        public int bPrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtQueryAdapterInfo
    {
        public uint hAdapter;
        public int Type;
        public IntPtr pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3dkmtCloseAdapter
    {
        public uint hAdapter;
    }
}
