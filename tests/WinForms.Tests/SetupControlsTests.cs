/*
 * Checks the setup wizard's custom controls through ControlHarness: checkbox toggling and event
 * rules, image ownership in the laptop preview, rounded-path geometry, and that every control
 * draws something.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public sealed class SetupControlsTests {
    [Fact]
    public void ConsentCheckBoxTogglesOnClickAndSpaceAndReportsOnlyChanges() {
        using (ConsentCheckBox box = new ConsentCheckBox()) {
            int changes = 0;
            // Counts CheckedChanged events, so it can confirm events fire only on real state
            // changes.
            box.CheckedChanged += delegate { changes++; };

            ControlHarness.Invoke(box, "OnClick", EventArgs.Empty);
            Assert.True(box.Checked);

            KeyEventArgs space = new KeyEventArgs(Keys.Space);
            // Space toggles the box back off and marks the key press suppressed.
            ControlHarness.Invoke(box, "OnKeyDown", space);
            Assert.False(box.Checked);
            Assert.True(space.SuppressKeyPress);

            // Enter does not toggle, and setting Checked to its current false value raises no
            // event, leaving the count at 2.
            ControlHarness.Invoke(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            box.Checked = false;
            Assert.Equal(2, changes);
        }
    }

    [Fact]
    public void LaptopPreviewOwnsAndDisposesReplacedImages() {
        Bitmap first = new Bitmap(8, 8);
        Bitmap second = new Bitmap(8, 8);
        LaptopPreviewControl preview = new LaptopPreviewControl { PreviewImage = first };

        // Assigning the image it already holds must not dispose it.
        preview.PreviewImage = first;
        Assert.Equal(8, first.Width);

        preview.PreviewImage = second;
        // A disposed GDI+ Bitmap throws ArgumentException on Width, so this shows the replaced
        // image was disposed.
        Assert.Throws<ArgumentException>(() => first.Width);

        preview.Dispose();
        // Disposing the control also disposes its current image.
        Assert.Throws<ArgumentException>(() => second.Width);
    }

    [Fact]
    public void RoundedPathFitsItsBoundsAndKeepsAMinimumCorner() {
        Rectangle bounds = new Rectangle(10, 20, 100, 40);
        using (var path = RoundedPanel.CreateRoundedPath(bounds, 8)) {
            // The path's bounds match the rectangle to one decimal place on every side.
            RectangleF drawn = path.GetBounds();
            Assert.Equal(bounds.Left, drawn.Left, 1);
            Assert.Equal(bounds.Top, drawn.Top, 1);
            Assert.Equal(bounds.Right, drawn.Right, 1);
            Assert.Equal(bounds.Bottom, drawn.Bottom, 1);
            Assert.True(path.IsVisible(60, 40));
            // The centre (60, 40) is inside. A point half a pixel in from the top-left corner is
            // outside because that corner is rounded.
            Assert.False(path.IsVisible(10.5f, 20.5f));
        }
        // A radius of 0 still produces a path that spans the full width.
        using (var square = RoundedPanel.CreateRoundedPath(bounds, 0)) {
            Assert.Equal(bounds.Right, square.GetBounds().Right, 1);
        }
    }

    [Fact]
    public void EveryControlPaints() {
        Control[] controls = {
            new LaptopPreviewControl { Size = new Size(420, 270), PreviewImage = new Bitmap(16, 10) },
            new FeatureGlyphControl(FeatureGlyph.Hardware) { Size = new Size(46, 46) },
            new FeatureGlyphControl(FeatureGlyph.Driver) { Size = new Size(46, 46) },
            new FeatureGlyphControl(FeatureGlyph.Apps) { Size = new Size(46, 46) },
            new FeatureGlyphControl(FeatureGlyph.Shield) { Size = new Size(46, 46) },
            new FeatureGlyphControl(FeatureGlyph.Globe) { Size = new Size(46, 46) },
            new StepRow(1, "Listo", StepState.Complete),
            new StepRow(2, "Ahora", StepState.Active),
            new StepRow(3, "Luego", StepState.Pending),
            new ConsentCheckBox { Size = new Size(200, 30), Text = "Acepto", Checked = true },
            new AccentButton { Size = new Size(120, 36), Text = "Siguiente" }
        };
        foreach (Control control in controls) {
            // Each control is disposed after its check. The type name is the failure message.
            using (control)
            using (Bitmap bitmap = ControlHarness.Paint(control)) {
                Assert.True(ControlHarness.HasPaintedPixels(bitmap), control.GetType().Name);
            }
        }
        using (RoundedPanel panel = new RoundedPanel { Size = new Size(100, 60) })
        using (Bitmap bitmap = ControlHarness.Paint(panel, "OnPaintBackground")) {
            Assert.True(ControlHarness.HasPaintedPixels(bitmap));
        }
    }
}
