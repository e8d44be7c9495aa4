using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PostFor.Services;

/// <summary>
/// Lowers PostFor's footprint while its window is hidden in the tray: below-normal priority
/// (PowerShell children inherit it), EcoQoS on Windows 11 and a trimmed working set. Every
/// failure is ignored; the app simply keeps its normal footprint.
/// </summary>
public static class BackgroundResourceService
{
    private const int ProcessPowerThrottling = 4;
    private const uint PowerThrottlingCurrentVersion = 1;
    private const uint PowerThrottlingExecutionSpeed = 0x1;
    private static readonly object Sync = new();
    private static bool _lowResourceMode;

    public static void EnterLowResourceMode()
    {
        lock (Sync)
        {
            if (_lowResourceMode) return;
            _lowResourceMode = true;
        }

        SetPriority(ProcessPriorityClass.BelowNormal);
        SetExecutionSpeedThrottling(true);
        try
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            if (OperatingSystem.IsWindows())
            {
                using var process = Process.GetCurrentProcess();
                // -1, -1 asks Windows to page out as much of the working set as it can.
                SetProcessWorkingSetSize(process.Handle, -1, -1);
            }
        }
        catch
        {
        }
    }

    public static void LeaveLowResourceMode()
    {
        lock (Sync)
        {
            if (!_lowResourceMode) return;
            _lowResourceMode = false;
        }

        SetPriority(ProcessPriorityClass.Normal);
        SetExecutionSpeedThrottling(false);
    }

    private static void SetPriority(ProcessPriorityClass priority)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            process.PriorityClass = priority;
        }
        catch
        {
        }
    }

    /// <summary>
    /// On: EcoQoS. Off: the control bit is cleared, handing the decision back to Windows, which is
    /// where the process started.
    /// </summary>
    private static void SetExecutionSpeedThrottling(bool enabled)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299)) return;
        try
        {
            var state = new ProcessPowerThrottlingState
            {
                Version = PowerThrottlingCurrentVersion,
                ControlMask = enabled ? PowerThrottlingExecutionSpeed : 0,
                StateMask = enabled ? PowerThrottlingExecutionSpeed : 0
            };
            using var process = Process.GetCurrentProcess();
            SetProcessInformation(process.Handle, ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<ProcessPowerThrottlingState>());
        }
        catch
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessPowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(IntPtr process, int processInformationClass, ref ProcessPowerThrottlingState processInformation, uint processInformationSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimumWorkingSetSize, nint maximumWorkingSetSize);
}
