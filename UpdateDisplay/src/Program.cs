/*
 * Starts the update window: it reads three positional arguments, sets DPI awareness before any
 * window exists, and runs UpdateProgressForm until it closes.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// Start of the update window. Arguments: previousProcessId targetVersion installRoot.
/// </summary>
internal static class Program {
    /// <summary>
    /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
    /// </summary>
    private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

    [STAThread]
    private static void Main(string[] args) {
        int previousProcessId = 0;
        if (args.Length > 0) {
            // A missing or non-numeric first argument leaves previousProcessId at 0; the invariant
            // culture keeps parsing independent of the locale.
            int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out previousProcessId);
        }
        // Absent arguments become empty strings, never null.
        string targetVersion = args.Length > 1 ? args[1] : "";
        string installRoot = args.Length > 2 ? args[2] : "";

        // Runs before the form is created, so the window is laid out under the chosen awareness.
        EnableDpiAwareness();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UpdateProgressForm(previousProcessId, targetVersion, installRoot));
    }

    /// <summary>
    /// Tries per-monitor v2 first. A false result or a missing entry point falls back to
    /// SetProcessDPIAware, while a missing DLL ends the attempt.
    /// </summary>
    private static void EnableDpiAwareness() {
        try {
            if (NativeMethods.SetProcessDpiAwarenessContext(PerMonitorAwareV2)) {
                return;
            }
        } catch (EntryPointNotFoundException) {
        } catch (DllNotFoundException) {
            return;
        }

        try {
            NativeMethods.SetProcessDPIAware();
        } catch (Exception exception) when (exception is EntryPointNotFoundException || exception is DllNotFoundException) {
        }
    }
}
