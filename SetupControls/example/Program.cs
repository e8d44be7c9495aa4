/*
 * Shows every control of the library in one window: a column of three step rows, a laptop preview
 * with a generated image, one glyph per FeatureGlyph value, and a rounded panel holding a consent
 * check box and an accent button. Positions are fixed pixel coordinates in a 980 by 560 client
 * area, and no event handlers are attached here.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The library's one example: a window that shows each setup control.
/// </summary>
internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.Run(CreateWindow());
    }

    private static Form CreateWindow() {
        Form form = new Form {
            Text = "SetupControls",
            ClientSize = new Size(980, 560),
            BackColor = Color.FromArgb(5, 13, 26),
            ForeColor = Color.White,
            StartPosition = FormStartPosition.CenterScreen
        };

        FlowLayoutPanel steps = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Location = new Point(20, 20), Size = new Size(300, 190) };
        // One row per StepState value, so the look of each state can be compared side by side.
        steps.Controls.Add(new StepRow(1, "Paso completado", StepState.Complete));
        steps.Controls.Add(new StepRow(2, "Paso actual", StepState.Active));
        steps.Controls.Add(new StepRow(3, "Paso pendiente", StepState.Pending));
        form.Controls.Add(steps);

        LaptopPreviewControl preview = new LaptopPreviewControl { Location = new Point(340, 20), Size = new Size(460, 290), PreviewImage = CreatePreviewImage() };
        form.Controls.Add(preview);

        int x = 20;
        // Enum.GetValues adds a control for any new FeatureGlyph value without changes here. Each
        // 46-pixel glyph advances x by 56, leaving a 10-pixel gap, so the tenth glyph sits at x =
        // 524.
        foreach (FeatureGlyph glyph in Enum.GetValues(typeof(FeatureGlyph))) {
            form.Controls.Add(new FeatureGlyphControl(glyph) { Location = new Point(x, 330), Size = new Size(46, 46) });
            x += 56;
        }

        RoundedPanel panel = new RoundedPanel { Location = new Point(20, 400), Size = new Size(780, 130) };
        panel.Controls.Add(new ConsentCheckBox { Text = "Acepto los términos", Location = new Point(20, 20), Size = new Size(300, 32) });
        panel.Controls.Add(new AccentButton { Text = "Siguiente", Location = new Point(20, 70), Size = new Size(150, 38) });
        form.Controls.Add(panel);
        return form;
    }

    /// <summary>
    /// Draws a diagonal purple-to-cyan gradient in code, so the example needs no image file. The
    /// Graphics and the brush are disposed, while the bitmap is returned undisposed for the preview
    /// to display.
    /// </summary>
    private static Image CreatePreviewImage() {
        Bitmap image = new Bitmap(320, 200);
        using (Graphics graphics = Graphics.FromImage(image))
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, 320, 200), Color.FromArgb(113, 62, 235), Color.FromArgb(0, 218, 243), LinearGradientMode.ForwardDiagonal)) {
            graphics.FillRectangle(brush, 0, 0, 320, 200);
        }
        return image;
    }
}
