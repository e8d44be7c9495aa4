/*
 * Enumerates the display adapters attached to the desktop through user32 and records, for each
 * one, the current mode and the highest refresh rate offered at that same resolution. Read walks
 * adapter indexes until EnumDisplayDevices fails, and for each adapter walks mode indexes until
 * EnumDisplaySettings fails. It collects every mode before MaxRefreshRateAt filters them, and uses
 * the monitor's own description in place of the adapter's when Windows returns one. Frequencies of
 * 0 or 1 become 0, so callers can treat 0 as unknown.
 */
using System.Runtime.InteropServices;

namespace PostFor.Services;

/// <summary>
/// Current and best refresh rate of one desktop display, as Windows publishes them. DeviceName is
/// the GDI name ("\\.\DISPLAY1"), the same as Screen.DeviceName.
/// </summary>
public sealed record DisplayModeInfo(
    string Name,
    string DeviceName,
    int Width,
    int Height,
    int CurrentRefreshRate,
    int MaxRefreshRateAtCurrentResolution,
    bool IsPrimary);

/// <summary>
/// Reads the display modes through EnumDisplayDevices / EnumDisplaySettings (user32). Off Windows
/// or on failure the list is empty.
/// </summary>
public static class DisplayModeProbeService
{
    /// <summary>
    /// Passing this as the mode number makes EnumDisplaySettings return the mode in use now rather
    /// than an entry from the list.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    private const int DisplayDeviceAttachedToDesktop = 0x1;
    private const int DisplayDevicePrimaryDevice = 0x4;

    public static List<DisplayModeInfo> Read()
    {
        // Returning early here keeps the user32 calls from running on other platforms.
        if (!OperatingSystem.IsWindows()) return [];

        var result = new List<DisplayModeInfo>();
        try
        {
            // There is no fixed upper bound: the loop ends only when EnumDisplayDevices returns
            // false for the next index.
            for (uint index = 0; ; index++)
            {
                // A new struct is built on every pass, so cb is set and no field from the previous
                // device carries over.
                var adapter = NewDisplayDevice();
                if (!EnumDisplayDevices(null, index, ref adapter, 0)) break;
                // Adapters not attached to the desktop are skipped and add nothing to the result.
                if ((adapter.StateFlags & DisplayDeviceAttachedToDesktop) == 0) continue;

                var current = NewDevMode();
                // An adapter whose current mode cannot be read is left out rather than reported
                // with empty values.
                if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref current)) continue;

                var modes = new List<(int Width, int Height, int Frequency)>();
                for (var modeIndex = 0; ; modeIndex++)
                {
                    var mode = NewDevMode();
                    // Mode enumeration returns every resolution, not just the current one.
                    // Filtering by resolution happens later in MaxRefreshRateAt.
                    if (!EnumDisplaySettings(adapter.DeviceName, modeIndex, ref mode)) break;
                    modes.Add(((int)mode.dmPelsWidth, (int)mode.dmPelsHeight, (int)mode.dmDisplayFrequency));
                }

                var monitor = NewDisplayDevice();
                // Passing the adapter name with index 0 asks for the first monitor on that
                // adapter. If the call fails or returns a blank description, the adapter's
                // description is used instead.
                var name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) && !string.IsNullOrWhiteSpace(monitor.DeviceString)
                    ? monitor.DeviceString
                    : adapter.DeviceString;
                // Example: at a current 2560x1440 with listed modes 2560x1440 at 60, 144 and 165
                // Hz and 1920x1080 at 240 Hz, the maximum is 165; the 240 Hz mode has a different
                // resolution and is ignored.
                var width = (int)current.dmPelsWidth;
                var height = (int)current.dmPelsHeight;
                result.Add(new DisplayModeInfo(
                    name.Trim(),
                    adapter.DeviceName,
                    width,
                    height,
                    NormalizeFrequency((int)current.dmDisplayFrequency),
                    MaxRefreshRateAt(modes, width, height),
                    (adapter.StateFlags & DisplayDevicePrimaryDevice) != 0));
            }
        }
        catch
        {
            // Any exception throws away the adapters already read, so callers get either a full
            // list or an empty one.
            return [];
        }

        return result;
    }

    /// <summary>
    /// The highest frequency among the modes with exactly this resolution; 0 when none.
    /// </summary>
    internal static int MaxRefreshRateAt(IEnumerable<(int Width, int Height, int Frequency)> modes, int width, int height) =>
        modes.Where(mode => mode.Width == width && mode.Height == height)
            .Select(mode => NormalizeFrequency(mode.Frequency))
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// Windows reports 0 or 1 for "hardware default"; that is an unknown rate.
    /// </summary>
    private static int NormalizeFrequency(int frequency) => frequency <= 1 ? 0 : frequency;

    /// <summary>
    /// cb tells EnumDisplayDevices how large the struct is, and the call expects it to be set
    /// before use.
    /// </summary>
    private static DisplayDevice NewDisplayDevice() => new() { cb = Marshal.SizeOf<DisplayDevice>() };

    /// <summary>
    /// dmSize plays the same role for EnumDisplaySettings.
    /// </summary>
    private static DevMode NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DevMode>() };

    /// <summary>
    /// The W entry points match CharSet.Unicode, so the fixed string fields are marshalled as
    /// UTF-16.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DevMode lpDevMode);

    /// <summary>
    /// Field order and the fixed string lengths follow the Win32 DISPLAY_DEVICEW layout, which
    /// Marshal.SizeOf reports back to Windows through cb.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        /// <summary>
        /// The attached and primary bits of these flags are tested against the two constants
        /// declared above.
        /// </summary>
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Follows the display form of DEVMODEW. Every field before them must keep its size so that
    /// dmPelsWidth, dmPelsHeight and dmDisplayFrequency land at the offsets Windows writes to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public int dmDisplayFlags;
        public uint dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
