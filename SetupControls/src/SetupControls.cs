/*
 * Owner-drawn WinForms controls in a dark palette: a laptop-shaped image preview, glyph tiles,
 * numbered step rows, a flat accent button, a custom checkbox and a rounded panel. Each control
 * paints itself with GDI+ in OnPaint or OnPaintBackground. All of them take their rounded outlines
 * from RoundedPanel.CreateRoundedPath, and each path, brush, pen and font made during a paint is
 * disposed within that paint. Appearance state is either fixed at construction (glyph, step
 * number, text, step state) or changed through setters and mouse or key events that call
 * Invalidate to schedule a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Draws a bezel, screen and base shaped like a laptop, with the screen area scaled to a 1.58
/// width-to-height ratio and filled by PreviewImage.
/// </summary>
internal sealed class LaptopPreviewControl : Control {
    private Image _previewImage;

    /// <summary>
    /// The control owns the assigned image: replacing it, setting null or disposing the control
    /// disposes the previous image, so callers must not keep using an image after handing it over.
    /// </summary>
    public Image PreviewImage {
        get { return _previewImage; }
        set {
            // Assigning the instance already held returns early; otherwise the image being kept
            // would be disposed.
            if (ReferenceEquals(_previewImage, value)) {
                return;
            }
            if (_previewImage != null) {
                _previewImage.Dispose();
            }
            _previewImage = value;
            Invalidate();
        }
    }

    public LaptopPreviewControl() {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.Transparent;
        MinimumSize = new Size(420, 270);
    }

    protected override void Dispose(bool disposing) {
        if (disposing && _previewImage != null) {
            _previewImage.Dispose();
            _previewImage = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The 1px inset and Width - 3 leave room for the border stroke; Math.Max(1, ...) keeps the
        // gradient brush rectangle non-empty on a tiny control.
        Rectangle panel = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using (GraphicsPath panelPath = RoundedPanel.CreateRoundedPath(panel, 12))
        using (LinearGradientBrush panelBrush = new LinearGradientBrush(panel, Color.FromArgb(17, 24, 55), Color.FromArgb(8, 18, 36), LinearGradientMode.Vertical))
        using (Pen panelBorder = new Pen(Color.FromArgb(50, 50, 102), 1f)) {
            e.Graphics.FillPath(panelBrush, panelPath);
            e.Graphics.DrawPath(panelBorder, panelPath);
        }

        // The screen is fitted inside the control minus margins, floored at 320x190. At 420x270:
        // maxWidth = 332, maxHeight = 190 (the floor), widthByHeight = 300, laptopWidth = 300,
        // laptopHeight = (int)(300 / 1.58) = 189.
        int maxWidth = Math.Max(320, Width - 88);
        int maxHeight = Math.Max(190, Height - 94);
        int widthByHeight = (int)(maxHeight * 1.58f);
        int laptopWidth = Math.Min(maxWidth, widthByHeight);
        int laptopHeight = (int)(laptopWidth / 1.58f);
        // Truncation in the casts can move the height off maxHeight, so in that case the height is
        // clamped and the width re-derived from it to keep the ratio.
        if (laptopHeight > maxHeight) {
            laptopHeight = maxHeight;
            laptopWidth = (int)(laptopHeight * 1.58f);
        }
        // Centers the screen horizontally and vertically, with 54px reserved below for the base
        // and never less than 22px from the top. At 420x270: left = 60, top = max(22, 13) = 22, so
        // displayOuter = (48, 10, 324, 213).
        int left = (Width - laptopWidth) / 2;
        int top = Math.Max(22, (Height - laptopHeight - 54) / 2);
        Rectangle displayOuter = new Rectangle(left - 12, top - 12, laptopWidth + 24, laptopHeight + 24);

        // A wide translucent stroke drawn before the bezel; the bezel fill then covers its inner
        // half, leaving only an outer halo.
        using (Pen glow = new Pen(Color.FromArgb(50, 120, 71, 239), 6f))
        using (GraphicsPath glowPath = RoundedPanel.CreateRoundedPath(displayOuter, 13)) {
            e.Graphics.DrawPath(glow, glowPath);
        }
        using (GraphicsPath displayPath = RoundedPanel.CreateRoundedPath(displayOuter, 13))
        using (SolidBrush lid = new SolidBrush(Color.FromArgb(3, 8, 17)))
        using (Pen lidBorder = new Pen(Color.FromArgb(113, 130, 156), 1.4f)) {
            e.Graphics.FillPath(lid, displayPath);
            e.Graphics.DrawPath(lidBorder, displayPath);
        }

        Rectangle image = new Rectangle(left, top, laptopWidth, laptopHeight);
        // Graphics.Clip returns a copy of the current clip, so the copy can be restored later and
        // then disposed.
        Region oldClip = e.Graphics.Clip;
        using (GraphicsPath imagePath = RoundedPanel.CreateRoundedPath(image, 6)) {
            // Clipping to the rounded path gives the preview image or the empty fill rounded
            // corners, whatever the image's own shape.
            e.Graphics.SetClip(imagePath);
            if (_previewImage != null) {
                e.Graphics.DrawImage(_previewImage, image);
            } else {
                using (SolidBrush empty = new SolidBrush(Color.FromArgb(8, 18, 36))) {
                    e.Graphics.FillRectangle(empty, image);
                }
            }
            // Restoring the clip is needed before drawing the camera dot and base, which lie
            // outside the screen area.
            e.Graphics.Clip = oldClip;
            oldClip.Dispose();
        }
        using (SolidBrush cameraDot = new SolidBrush(Color.FromArgb(104, 118, 143))) {
            // A 4px dot centered on the control, placed inside the 12px top bezel.
            e.Graphics.FillEllipse(cameraDot, Width / 2 - 2, displayOuter.Top + 4, 4, 4);
        }

        // The base sits 5px under the bezel, 68px wider than it but capped at 19px inside each
        // control edge. At width 420: baseWidth = min(382, 392) = 382, baseX = 19.
        int baseY = displayOuter.Bottom + 5;
        int baseWidth = Math.Min(Width - 38, displayOuter.Width + 68);
        int baseX = (Width - baseWidth) / 2;
        using (GraphicsPath basePath = new GraphicsPath())
        using (LinearGradientBrush baseBrush = new LinearGradientBrush(new Rectangle(baseX, baseY, baseWidth, 16), Color.FromArgb(180, 199, 221), Color.FromArgb(52, 65, 85), LinearGradientMode.Vertical))
        using (SolidBrush notch = new SolidBrush(Color.FromArgb(75, 110, 60, 236))) {
            // A trapezoid, 12px narrower on each side at the top and 14px tall.
            basePath.AddPolygon(new Point[] {
                new Point(baseX + 12, baseY),
                new Point(baseX + baseWidth - 12, baseY),
                new Point(baseX + baseWidth, baseY + 14),
                new Point(baseX, baseY + 14)
            });
            e.Graphics.FillPath(baseBrush, basePath);
            // A translucent ellipse spanning the middle three fifths of the base, starting 1px
            // above its lower edge; at baseWidth 382 it starts 76px in and is 229px wide.
            e.Graphics.FillEllipse(notch, baseX + baseWidth / 5, baseY + 13, baseWidth * 3 / 5, 8);
        }
    }
}

/// <summary>
/// Selects which icon FeatureGlyphControl draws; only Globe lacks its own case and is drawn by the
/// default branch.
/// </summary>
internal enum FeatureGlyph {
    Hardware,
    Driver,
    Apps,
    Shield,
    Globe
}

/// <summary>
/// Rounded tile with a line icon drawn at a fixed pixel size around the control's center; the icon
/// does not scale with the control.
/// </summary>
internal sealed class FeatureGlyphControl : Control {
    private readonly FeatureGlyph _glyph;

    public FeatureGlyphControl(FeatureGlyph glyph) {
        _glyph = glyph;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using (GraphicsPath outer = RoundedPanel.CreateRoundedPath(bounds, 10))
        using (SolidBrush box = new SolidBrush(Color.FromArgb(35, 27, 76)))
        using (Pen border = new Pen(Color.FromArgb(139, 92, 246), 1.4f)) {
            e.Graphics.FillPath(box, outer);
            e.Graphics.DrawPath(border, outer);
        }

        using (Pen pen = new Pen(Color.FromArgb(181, 139, 255), 2f)) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            int center = Width / 2;
            int middle = Height / 2;
            // Every shape is positioned from the center point (center, middle), so each icon spans
            // about 30px and stays centered at any size.
            switch (_glyph) {
                case FeatureGlyph.Hardware: {
                    Rectangle square = new Rectangle(center - 10, middle - 10, 20, 20);
                    e.Graphics.DrawRectangle(pen, square);
                    // Offsets -7, 0 and 7 put three 5px pins on each of the four sides of the 20px
                    // square.
                    for (int offset = -7; offset <= 7; offset += 7) {
                        e.Graphics.DrawLine(pen, center + offset, square.Top - 5, center + offset, square.Top);
                        e.Graphics.DrawLine(pen, center + offset, square.Bottom, center + offset, square.Bottom + 5);
                        e.Graphics.DrawLine(pen, square.Left - 5, middle + offset, square.Left, middle + offset);
                        e.Graphics.DrawLine(pen, square.Right, middle + offset, square.Right + 5, middle + offset);
                    }
                    break;
                }
                case FeatureGlyph.Driver: {
                    e.Graphics.DrawEllipse(pen, center - 8, middle - 8, 16, 16);
                    e.Graphics.DrawEllipse(pen, center - 2, middle - 2, 4, 4);
                    // Eight spokes at 45-degree steps (PI * i / 4), each from radius 10 to 15,
                    // just outside the 16px ring.
                    for (int i = 0; i < 8; i++) {
                        double angle = Math.PI * i / 4.0;
                        int x1 = center + (int)(Math.Cos(angle) * 10);
                        int y1 = middle + (int)(Math.Sin(angle) * 10);
                        int x2 = center + (int)(Math.Cos(angle) * 15);
                        int y2 = middle + (int)(Math.Sin(angle) * 15);
                        e.Graphics.DrawLine(pen, x1, y1, x2, y2);
                    }
                    break;
                }
                case FeatureGlyph.Apps: {
                    int size = 8;
                    e.Graphics.DrawRectangle(pen, center - 12, middle - 12, size, size);
                    e.Graphics.DrawRectangle(pen, center + 4, middle - 12, size, size);
                    e.Graphics.DrawRectangle(pen, center - 12, middle + 4, size, size);
                    e.Graphics.DrawRectangle(pen, center + 4, middle + 4, size, size);
                    break;
                }
                // A closed six-sided outline from the top point, with a two-segment check mark
                // inside it.
                case FeatureGlyph.Shield: {
                    using (GraphicsPath shield = new GraphicsPath()) {
                        shield.AddLines(new[] {
                            new Point(center, middle - 15),
                            new Point(center + 13, middle - 10),
                            new Point(center + 11, middle + 5),
                            new Point(center, middle + 16),
                            new Point(center - 11, middle + 5),
                            new Point(center - 13, middle - 10),
                            new Point(center, middle - 15)
                        });
                        e.Graphics.DrawPath(pen, shield);
                    }
                    e.Graphics.DrawLine(pen, center - 5, middle, center - 1, middle + 5);
                    e.Graphics.DrawLine(pen, center - 1, middle + 5, center + 7, middle - 5);
                    break;
                }
                // Also handles Globe and any value outside the named cases: a circle, a narrow
                // ellipse for a meridian, and two horizontal lines.
                default: {
                    e.Graphics.DrawEllipse(pen, center - 13, middle - 13, 26, 26);
                    e.Graphics.DrawEllipse(pen, center - 6, middle - 13, 12, 26);
                    e.Graphics.DrawLine(pen, center - 12, middle - 4, center + 12, middle - 4);
                    e.Graphics.DrawLine(pen, center - 12, middle + 4, center + 12, middle + 4);
                    break;
                }
            }
        }
    }
}

internal enum StepState {
    Pending,
    Active,
    Complete
}

/// <summary>
/// Fixed 286x56 row showing a step number or check mark in a circle beside the step text; number,
/// text and state are readonly, so a change of state needs a new row.
/// </summary>
internal sealed class StepRow : Control {
    private readonly int _number;
    private readonly string _text;
    private readonly StepState _state;

    public StepRow(int number, string text, StepState state) {
        _number = number;
        _text = text;
        _state = state;
        Width = 286;
        Height = 56;
        Margin = new Padding(0, 0, 0, 4);
        BackColor = Color.FromArgb(7, 17, 34);
        DoubleBuffered = true;
        Cursor = Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        bool active = _state == StepState.Active;
        bool complete = _state == StepState.Complete;
        // Only the active step gets a highlighted rounded background; the others show the plain
        // BackColor.
        if (active) {
            using (GraphicsPath activePath = RoundedPanel.CreateRoundedPath(new Rectangle(0, 2, Width - 1, Height - 4), 8))
            using (SolidBrush activeBrush = new SolidBrush(Color.FromArgb(34, 24, 77)))
            using (Pen activeBorder = new Pen(Color.FromArgb(121, 72, 236), 1f)) {
                e.Graphics.FillPath(activeBrush, activePath);
                e.Graphics.DrawPath(activeBorder, activePath);
            }
        }

        Rectangle dot = new Rectangle(13, 10, 36, 36);
        // Fill and border colors are chosen by state in the order complete, active, pending; the
        // active border is also thicker (2 px against 1.4 px).
        using (SolidBrush dotBrush = new SolidBrush(complete ? Color.FromArgb(18, 87, 71) : active ? Color.FromArgb(54, 31, 117) : Color.FromArgb(9, 22, 40)))
        using (Pen dotBorder = new Pen(complete ? Color.FromArgb(39, 211, 132) : active ? Color.FromArgb(139, 92, 246) : Color.FromArgb(97, 116, 145), active ? 2f : 1.4f)) {
            e.Graphics.FillEllipse(dotBrush, dot);
            e.Graphics.DrawEllipse(dotBorder, dot);
        }
        // Completed steps show a check mark in place of their number.
        string marker = complete ? "✓" : _number.ToString();
        using (Font markerFont = new Font("Segoe UI Variable Text", complete ? 12f : 11f, FontStyle.Bold)) {
            TextRenderer.DrawText(e.Graphics, marker, markerFont, dot, complete ? Color.FromArgb(39, 211, 132) : Color.FromArgb(225, 233, 244), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // Text starts at x = 64, clear of the 36px circle that ends at x = 49; EndEllipsis trims
        // text that does not fit.
        Rectangle textBounds = new Rectangle(64, 7, Width - 70, Height - 14);
        using (Font textFont = new Font("Segoe UI Variable Text", 10.5f, active ? FontStyle.Bold : FontStyle.Regular)) {
            TextRenderer.DrawText(e.Graphics, _text, textFont, textBounds, active ? Color.White : complete ? Color.FromArgb(211, 222, 237) : Color.FromArgb(145, 160, 182), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>
/// Flat button drawn entirely by its own OnPaint, with fill color switching on hover and fixed grey
/// colors when disabled.
/// </summary>
internal sealed class AccentButton : Button {
    private bool _hovered;
    public Color FillColor { get; set; }
    public Color HoverColor { get; set; }
    public Color BorderColor { get; set; }

    public AccentButton() {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        ForeColor = Color.White;
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI Variable Text", 10f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        FillColor = Color.FromArgb(113, 62, 235);
        HoverColor = Color.FromArgb(139, 92, 246);
        BorderColor = Color.FromArgb(139, 92, 246);
        // Hover state is tracked only through these two events; each one invalidates so the fill
        // color updates at once.
        MouseEnter += delegate { _hovered = true; Invalidate(); };
        MouseLeave += delegate { _hovered = false; Invalidate(); };
    }

    /// <summary>
    /// base.OnPaint is not called, so none of the standard flat button drawing appears underneath.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = RoundedPanel.CreateRoundedPath(bounds, 7))
        using (SolidBrush brush = new SolidBrush(Enabled ? (_hovered ? HoverColor : FillColor) : Color.FromArgb(30, 45, 65)))
        using (Pen pen = new Pen(Enabled ? BorderColor : Color.FromArgb(54, 70, 91), 1f)) {
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds, Enabled ? ForeColor : Color.FromArgb(119, 135, 157), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Checkbox drawn by hand: a rounded 21px box with a check mark, followed by its text, toggled by
/// click or the space key.
/// </summary>
internal sealed class ConsentCheckBox : Control {
    private bool _checked;

    public bool Checked {
        get { return _checked; }
        set {
            // Setting the same value is ignored, so CheckedChanged fires only on a real change.
            if (_checked == value) {
                return;
            }
            _checked = value;
            Invalidate();
            if (CheckedChanged != null) {
                CheckedChanged(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler CheckedChanged;

    public ConsentCheckBox() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(244, 247, 252);
        Font = new Font("Segoe UI Variable Text", 10f, FontStyle.Bold);
    }

    /// <summary>
    /// Toggles before base.OnClick so Click handlers already see the new state; Focus makes the
    /// focus cue appear after a mouse click.
    /// </summary>
    protected override void OnClick(EventArgs e) {
        Checked = !Checked;
        Focus();
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Space) {
            Checked = !Checked;
            // Marking the key handled and suppressing KeyPress keeps the space bar from doing
            // anything beyond the single toggle.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Box is centered vertically but never above y = 2; at Height 30 its top is (30 - 22) / 2
        // = 4.
        Rectangle box = new Rectangle(2, Math.Max(2, (Height - 22) / 2), 21, 21);
        using (GraphicsPath path = RoundedPanel.CreateRoundedPath(box, 5))
        using (SolidBrush inner = new SolidBrush(Checked ? Color.FromArgb(113, 62, 235) : Color.FromArgb(7, 18, 34)))
        using (Pen border = new Pen(Checked ? Color.FromArgb(139, 92, 246) : Color.FromArgb(64, 88, 119), 1.2f)) {
            e.Graphics.FillPath(inner, path);
            e.Graphics.DrawPath(border, path);
        }
        if (Checked) {
            using (Pen check = new Pen(Color.White, 2.2f)) {
                check.StartCap = LineCap.Round;
                check.EndCap = LineCap.Round;
                // Three points forming a check mark inside the 21px box.
                e.Graphics.DrawLines(check, new[] {
                    new Point(box.Left + 5, box.Top + 11),
                    new Point(box.Left + 9, box.Top + 15),
                    new Point(box.Left + 17, box.Top + 6)
                });
            }
        }
        // Text starts at x = 34, to the right of the box; the focus rectangle at x = 31 surrounds
        // the text only.
        Rectangle textBounds = new Rectangle(34, 0, Math.Max(0, Width - 36), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues) {
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(31, 4, Math.Max(1, Width - 34), Math.Max(1, Height - 8)));
        }
    }
}

/// <summary>
/// Panel that paints a rounded fill and border in place of its background; CreateRoundedPath is
/// shared by every control here.
/// </summary>
internal sealed class RoundedPanel : Panel {
    public Color FillColor { get; set; }
    public Color BorderColor { get; set; }
    public int CornerRadius { get; set; }

    public RoundedPanel() {
        FillColor = Color.FromArgb(12, 27, 49);
        BorderColor = Color.FromArgb(43, 67, 98);
        CornerRadius = 8;
        BackColor = Color.Transparent;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the right and bottom border pixels inside the client area.
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath path = CreateRoundedPath(bounds, CornerRadius))
        using (SolidBrush brush = new SolidBrush(FillColor))
        using (Pen pen = new Pen(BorderColor, 1f)) {
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left
    /// corner; the caller owns the returned path and must dispose it. The diameter is at least 2,
    /// so a radius of 0 or less still yields small arcs. For bounds (0, 0, 100, 40) and radius 8
    /// the 16px arcs sit at (0, 0), (84, 0), (84, 24) and (0, 24).
    /// </summary>
    public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius) {
        GraphicsPath path = new GraphicsPath();
        int diameter = Math.Max(2, radius * 2);
        Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        // Closing the figure adds the last straight edge from the bottom-left arc back to the
        // start.
        path.CloseFigure();
        return path;
    }
}
