/*
 * Samples two Windows performance counters through the native PDH API: total physical disk time as
 * a percentage, and each process's private working set in bytes. Each method opens its own query,
 * adds one counter by its English path, collects data and reads formatted values. It closes the
 * query in finally, so no handle or state survives between calls. Any non-success PDH status or
 * exception becomes null.
 */
using System.Runtime.InteropServices;

namespace PostFor.Services;

/// <summary>
/// Reads the Windows PDH physical disk time counter.
/// </summary>
internal static class WindowsPdhProbe
{
    /// <summary>
    /// This is the PDH_FMT_DOUBLE format flag, asking PDH for the counter value as a double.
    /// </summary>
    private const uint PdhFmtDouble = 0x00000200;
    private const uint ErrorSuccess = 0;

    /// <summary>
    /// A call takes at least 350 ms because of the wait between samples. It returns a value within
    /// 0–100, or null.
    /// </summary>
    public static async Task<double?> TryReadDiskUsageAsync()
    {
        if (!OperatingSystem.IsWindows()) return null;

        var query = IntPtr.Zero;
        try
        {
            if (PdhOpenQuery(null, IntPtr.Zero, out query) != ErrorSuccess || query == IntPtr.Zero) return null;

            // The English counter path resolves regardless of the Windows display language. The
            // counter handle belongs to the query and is released with it.
            if (PdhAddEnglishCounter(query, @"\PhysicalDisk(_Total)\% Disk Time", IntPtr.Zero, out var counter) != ErrorSuccess) return null;

            // PDH needs two samples to calculate a current rate. The short wait keeps the health scan snappy.
            if (PdhCollectQueryData(query) != ErrorSuccess) return null;
            // The await sits inside the try, so the finally block closes the query only after the
            // second sample has been read.
            await Task.Delay(350);
            if (PdhCollectQueryData(query) != ErrorSuccess) return null;

            // Three things are rejected: a failed call, a failed per-value status, and a NaN
            // value.
            if (PdhGetFormattedCounterValue(counter, PdhFmtDouble, out _, out var value) != ErrorSuccess
                || value.Status != ErrorSuccess
                || double.IsNaN(value.DoubleValue))
                return null;

            // Clamping guarantees callers a percentage between 0 and 100.
            return Math.Clamp(value.DoubleValue, 0, 100);
        }
        catch
        {
            return null;
        }
        finally
        {
            // This runs on every exit path, including the early returns of null.
            if (query != IntPtr.Zero) PdhCloseQuery(query);
        }
    }

    /// <summary>
    /// Reads \Process(*)\Working Set - Private for every process instance ("chrome#1"), without
    /// opening process handles. Null off Windows or on any failure.
    /// </summary>
    public static List<(string Instance, long Bytes)>? TryReadProcessPrivateWorkingSets()
    {
        if (!OperatingSystem.IsWindows()) return null;

        var query = IntPtr.Zero;
        try
        {
            if (PdhOpenQuery(null, IntPtr.Zero, out query) != ErrorSuccess || query == IntPtr.Zero) return null;
            if (PdhAddEnglishCounter(query, @"\Process(*)\Working Set - Private", IntPtr.Zero, out var counter) != ErrorSuccess) return null;
            // A raw byte counter: one sample is enough.
            if (PdhCollectQueryData(query) != ErrorSuccess) return null;

            uint bufferSize = 0;
            uint itemCount = 0;
            // The first call passes no buffer and only asks PDH for the required size in bytes.
            // Any status other than PdhMoreData, or a size of zero, yields null.
            if (PdhGetFormattedCounterArray(counter, PdhFmtLarge, ref bufferSize, ref itemCount, IntPtr.Zero) != PdhMoreData || bufferSize == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                // The second call fills the buffer and sets itemCount to the number of entries
                // written.
                if (PdhGetFormattedCounterArray(counter, PdhFmtLarge, ref bufferSize, ref itemCount, buffer) != ErrorSuccess) return null;
                var itemSize = Marshal.SizeOf<PdhFormattedCounterItem>();
                var result = new List<(string Instance, long Bytes)>((int)itemCount);
                for (var index = 0; index < itemCount; index++)
                {
                    // Items are laid out back to back, so entry n starts n * itemSize bytes into
                    // the buffer.
                    var item = Marshal.PtrToStructure<PdhFormattedCounterItem>(buffer + index * itemSize);
                    // Instances whose own status failed are skipped rather than failing the whole
                    // read.
                    if (item.Value.Status != ErrorSuccess) continue;
                    // PtrToStringUni copies the name into a managed string before the buffer is
                    // freed; a null pointer becomes an empty name.
                    result.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value.LargeValue));
                }
                return result;
            }
            finally
            {
                // The string copies above make freeing here safe for the returned list.
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            if (query != IntPtr.Zero) PdhCloseQuery(query);
        }
    }

    /// <summary>
    /// PdhFmtLarge is PDH_FMT_LARGE, a 64-bit integer result. PdhMoreData is the PDH_MORE_DATA
    /// status that the size query expects.
    /// </summary>
    private const uint PdhFmtLarge = 0x00000400;
    private const uint PdhMoreData = 0x800007D2;

    /// <summary>
    /// The wide-character entry point with CharSet.Unicode marshals strings as UTF-16.
    /// </summary>
    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, ref uint itemCount, IntPtr itemBuffer);

    /// <summary>
    /// PDH_FMT_COUNTERVALUE_ITEM_W with the 64-bit value of the union.
    /// </summary>
    private struct PdhFormattedCounterItem
    {
        /// <summary>
        /// Struct fields use sequential layout by default, so the name pointer comes first,
        /// followed by the value block, matching the native item.
        /// </summary>
        public IntPtr Name;
        public PdhFormattedLargeValue Value;
    }

    /// <summary>
    /// The 4-byte Status is followed by padding, so LargeValue lands on an 8-byte boundary as the
    /// native union member does.
    /// </summary>
    private struct PdhFormattedLargeValue
    {
        public uint Status;
        public long LargeValue;
    }

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint counterType, out PdhFormattedCounterValue value);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>
    /// This uses the same layout as PdhFormattedLargeValue, but reads the union as a double for
    /// PdhFmtDouble results.
    /// </summary>
    private struct PdhFormattedCounterValue
    {
        public uint Status;
        public double DoubleValue;
    }
}
