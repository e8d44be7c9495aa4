/*
 * Helpers that let tests drive Windows Forms controls without a message loop. They call protected
 * handlers and read or write private fields by reflection, and they paint a control onto a black
 * bitmap so tests can check that something was drawn.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Calls the protected handlers of a control, as Windows Forms does when a message arrives.
/// </summary>
internal static class ControlHarness {
    /// <summary>
    /// The method name must be unique on the type. An overloaded name makes GetMethod throw
    /// AmbiguousMatchException.
    /// </summary>
    internal static void Invoke(object target, string method, params object[] arguments) {
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);
    }

    /// <summary>
    /// Only fields declared on the runtime type are found. A private field of a base class is not,
    /// and it makes the call throw.
    /// </summary>
    internal static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    internal static void SetField(object target, string name, object value) {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// Paints the control onto a blank bitmap and returns it.
    /// </summary>
    internal static Bitmap Paint(Control control, string method = "OnPaint") {
        // The caller owns the returned bitmap and must dispose it.
        Bitmap bitmap = new Bitmap(control.Width, control.Height);
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
            // A black background makes any drawn pixel differ, which is how HasPaintedPixels
            // detects output.
            graphics.Clear(Color.Black);
            Invoke(control, method, new PaintEventArgs(graphics, new Rectangle(Point.Empty, control.Size)));
        }
        return bitmap;
    }

    internal static bool HasPaintedPixels(Bitmap bitmap) {
        // Samples every second row and column. Drawing that only touches odd rows or columns is
        // not detected.
        for (int y = 0; y < bitmap.Height; y += 2) {
            for (int x = 0; x < bitmap.Width; x += 2) {
                if (bitmap.GetPixel(x, y).ToArgb() != Color.Black.ToArgb()) {
                    return true;
                }
            }
        }
        return false;
    }
}
