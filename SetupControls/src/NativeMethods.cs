/*
 * Declares the user32 and gdi32 entry points and message constants called through P/Invoke:
 * mouse-capture release, message sending, rounded region creation and deletion, and process
 * DPI-awareness switches.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMethods {
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HTCAPTION tells a window that a left press landed on its
    /// caption area.
    /// </summary>
    internal const int WM_NCLBUTTONDOWN = 0x00A1;
    internal const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("gdi32.dll")]
    internal static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(IntPtr handle);

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
