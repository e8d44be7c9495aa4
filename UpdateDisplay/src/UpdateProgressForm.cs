/*
 * Shows a borderless, self-drawn progress window while another process installs an update, and
 * closes itself once the new version is running. A UI timer fires every 110 ms, polls the outside
 * world and moves `_milestone` and `_stage` forward: 35 when the old process has exited, 78 when a
 * matching executable exists under the install folder, and 100 when a matching process is running.
 * Each tick ends by repainting, and `OnPaint` draws every element from those fields plus
 * `_animationOffset`. Painting also records the caption-button and hide-button rectangles that
 * `FormMouseDown` uses for hit testing, so clicks only work after the first paint. Closing before
 * completion sends the window to the tray instead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal sealed class UpdateProgressForm : Form
{
    /// <summary>
    /// Layout size at which the drawing uses a scale of 1; `OnPaint` divides the client size by
    /// these numbers to get the scale.
    /// </summary>
    private const int DesignWidth = 1180;
    private const int DesignHeight = 720;
    /// <summary>
    /// Id of the process being replaced. It is watched until it exits, and it is skipped when
    /// looking for the new version among running processes.
    /// </summary>
    private readonly int _previousProcessId;
    private readonly string _targetVersion;
    private readonly string _installRoot;
    private readonly Timer _timer;
    /// <summary>
    /// Started when the form is constructed. After three minutes without completion, the tick swaps
    /// in a longer-wait stage message.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly Image _appIcon;
    private readonly Image _logo;
    private readonly Image _quatevex;
    /// <summary>
    /// Created lazily by `EnsureNotifyIcon` the first time the window is hidden, so it stays null
    /// if the user never hides it.
    /// </summary>
    private NotifyIcon _notifyIcon;
    /// <summary>
    /// Hit-test rectangles written during painting and read by `FormMouseDown`. They stay empty
    /// until the first paint, and `Contains` is false on an empty rectangle.
    /// </summary>
    private RectangleF _hideButton;
    private RectangleF _minimizeButton;
    private RectangleF _maximizeButton;
    private RectangleF _closeButton;
    /// <summary>
    /// Percentage shown on the bar and in the text. It only ever takes the values 8, 35, 78 and
    /// 100.
    /// </summary>
    private int _milestone = 8;
    /// <summary>
    /// Grows by 13 on every tick with no upper bound. The spinner angle and the position of the
    /// bar's shine are both derived from it.
    /// </summary>
    private float _animationOffset;
    /// <summary>
    /// One-way latches, so each stage transition in `TimerTick` happens once. The files check also
    /// waits for the first latch.
    /// </summary>
    private bool _previousProcessClosed;
    private bool _targetFilesReady;
    private bool _completed;
    /// <summary>
    /// UTC time when completion was detected. The tick waits 1.8 s past this before closing, so
    /// 100% stays visible briefly.
    /// </summary>
    private DateTime _completedAt;
    private string _stage = "Verificando archivos y preparando instalación";

    internal UpdateProgressForm(int previousProcessId, string targetVersion, string installRoot)
    {
        _previousProcessId = previousProcessId;
        _targetVersion = targetVersion;
        _installRoot = installRoot;
        // A missing resource yields a 1×1 placeholder instead of null, so the `DrawImage` calls in
        // painting never receive null.
        _appIcon = LoadEmbeddedImage("PostFor.UpdateDisplay.AppIcon.png");
        _logo = LoadEmbeddedImage("PostFor.UpdateDisplay.Logo.png");
        _quatevex = LoadEmbeddedImage("PostFor.UpdateDisplay.Quatevex.png");

        Text = "Actualización de PostFor";
        ClientSize = new Size(DesignWidth, DesignHeight);
        MinimumSize = new Size(900, 580);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(5, 13, 26);
        ForeColor = Color.White;
        // With no system border or caption, the header, caption buttons, dragging and the rounded
        // outline are all provided by this class.
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        // Double buffering avoids flicker, since the whole surface is redrawn on every 110 ms
        // tick.
        DoubleBuffered = true;
        KeyPreview = true;
        Font = new Font("Segoe UI", 10.0f, FontStyle.Regular, GraphicsUnit.Point);

        try
        {
            // A failure to extract the icon is ignored, which leaves the default form icon.
            // `EnsureNotifyIcon` still falls back to a system icon if `Icon` is null.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        // This is a Windows Forms timer, so `TimerTick` runs on the UI thread and can change
        // fields and call `Invalidate` without marshalling.
        _timer = new Timer();
        _timer.Interval = 110;
        _timer.Tick += TimerTick;
        _timer.Start();

        MouseDown += FormMouseDown;
        MouseDoubleClick += FormMouseDoubleClick;
        FormClosing += FormClosingHandler;
        // On every resize the clip region has to be rebuilt to the new size, and the layout has to
        // be repainted because the scale changes.
        Resize += delegate
        {
            UpdateWindowRegion();
            Invalidate();
        };
    }

    /// <summary>
    /// Applies the rounded region once the window handle exists, then pulls the window to the
    /// foreground.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        UpdateWindowRegion();
        Activate();
        BringToFront();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // The smaller of the two axis ratios is used so the layout keeps its proportions, with a
        // floor of 0.72. Example: at 900×580 the ratios are 0.763 and 0.806, so scale is 0.763 and
        // the header is (int)(74×0.763) = 56 px.
        float scale = Math.Min(ClientSize.Width / (float)DesignWidth, ClientSize.Height / (float)DesignHeight);
        scale = Math.Max(0.72f, scale);
        int headerHeight = (int)(74 * scale);
        int footerHeight = (int)(104 * scale);
        int contentTop = headerHeight;
        int contentBottom = ClientSize.Height - footerHeight;
        int margin = (int)(34 * scale);

        // Order matters: the background is drawn first and the border last, so the border overlays
        // the header and footer lines.
        DrawBackground(graphics);
        DrawHeader(graphics, scale, headerHeight);
        DrawBody(graphics, scale, margin, contentTop, contentBottom);
        DrawFooter(graphics, scale, footerHeight);
        DrawWindowBorder(graphics);
    }

    private void DrawBackground(Graphics graphics)
    {
        using (LinearGradientBrush background = new LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(6, 15, 30),
            Color.FromArgb(4, 11, 22),
            LinearGradientMode.ForwardDiagonal))
        {
            graphics.FillRectangle(background, ClientRectangle);
        }

        // Two large translucent radial glows, one near the top-left and one near the bottom-right.
        // Their sizes follow the window width.
        DrawGlow(graphics, new PointF(ClientSize.Width * 0.10f, ClientSize.Height * 0.05f), ClientSize.Width * 0.48f, Color.FromArgb(40, 55, 90, 255));
        DrawGlow(graphics, new PointF(ClientSize.Width * 0.76f, ClientSize.Height * 0.92f), ClientSize.Width * 0.44f, Color.FromArgb(32, 91, 38, 223));
    }

    private void DrawHeader(Graphics graphics, float scale, int headerHeight)
    {
        using (Pen divider = new Pen(Color.FromArgb(52, 78, 110), 1f))
        {
            graphics.DrawLine(divider, 0, headerHeight, ClientSize.Width, headerHeight);
        }

        float iconSize = 42f * scale;
        RectangleF iconBounds = new RectangleF(34f * scale, (headerHeight - iconSize) / 2f, iconSize, iconSize);
        graphics.DrawImage(_appIcon, iconBounds);

        using (Font titleFont = new Font("Segoe UI", 14f * scale, FontStyle.Regular))
        using (Brush titleBrush = new SolidBrush(Color.FromArgb(235, 242, 252)))
        {
            graphics.DrawString("Actualización de PostFor", titleFont, titleBrush, iconBounds.Right + (18f * scale), iconBounds.Top + (8f * scale));
        }

        // Caption buttons are laid out from right to left at full header height, and their
        // rectangles are stored for hit testing. Recomputing them on every paint keeps them
        // aligned after a resize.
        float buttonWidth = 54f * scale;
        _closeButton = new RectangleF(ClientSize.Width - buttonWidth, 0, buttonWidth, headerHeight);
        _maximizeButton = new RectangleF(_closeButton.Left - buttonWidth, 0, buttonWidth, headerHeight);
        _minimizeButton = new RectangleF(_maximizeButton.Left - buttonWidth, 0, buttonWidth, headerHeight);
        DrawCaptionGlyph(graphics, _minimizeButton, "-", scale);
        // The glyph reflects the current window state, and `ToggleMaximize` invalidates so this
        // updates after a change.
        DrawCaptionGlyph(graphics, _maximizeButton, WindowState == FormWindowState.Maximized ? "❐" : "□", scale);
        DrawCaptionGlyph(graphics, _closeButton, "×", scale);
    }

    private void DrawCaptionGlyph(Graphics graphics, RectangleF bounds, string glyph, float scale)
    {
        using (Font font = new Font("Segoe UI Light", 15f * scale, FontStyle.Regular))
        using (Brush brush = new SolidBrush(Color.FromArgb(215, 225, 239)))
        using (StringFormat format = CenterFormat())
        {
            graphics.DrawString(glyph, font, brush, bounds, format);
        }
    }

    /// <summary>
    /// Lays out the left column (icon and logo) and the right text block (title, version line,
    /// stage, bar, hint) in sequence. Each block's top is derived from the one above it, so moving
    /// one block shifts everything below it.
    /// </summary>
    private void DrawBody(Graphics graphics, float scale, int margin, int contentTop, int contentBottom)
    {
        float contentHeight = contentBottom - contentTop;
        // The column width is clamped between 292 and 375 scaled px. Example: at 1180 wide and
        // scale 1, 0.34×1180 = 401 is capped to 375. At 900×580 with scale 0.763, the result is
        // min(306, 286) = 286, which stays above the floor of 223.
        float columnWidth = Math.Max(292f * scale, Math.Min(ClientSize.Width * 0.34f, 375f * scale));
        float dividerX = margin + columnWidth;
        float columnCenterY = contentTop + (contentHeight * 0.49f);
        float iconSize = Math.Min(columnWidth * 0.72f, contentHeight * 0.52f);
        RectangleF iconRect = new RectangleF(
            margin + ((columnWidth - iconSize) / 2f),
            columnCenterY - (iconSize * 0.68f),
            iconSize,
            iconSize);
        graphics.DrawImage(_appIcon, iconRect);

        float logoWidth = Math.Min(columnWidth * 0.88f, 310f * scale);
        // Keeps the logo's aspect ratio. The 1×1 placeholder has a nonzero width, so this division
        // is always defined.
        float logoHeight = logoWidth * _logo.Height / _logo.Width;
        RectangleF logoRect = new RectangleF(
            margin + ((columnWidth - logoWidth) / 2f),
            iconRect.Bottom + (22f * scale),
            logoWidth,
            logoHeight);
        graphics.DrawImage(_logo, logoRect);

        using (Pen columnDivider = new Pen(Color.FromArgb(48, 73, 104), 1f))
        {
            graphics.DrawLine(columnDivider, dividerX, contentTop + (76f * scale), dividerX, contentBottom - (62f * scale));
        }

        float textX = dividerX + (54f * scale);
        float textWidth = ClientSize.Width - textX - margin;
        float titleTop = contentTop + (contentHeight * 0.27f);
        // A smaller title size is used below 1020 px of width so the title fits the narrower text
        // area.
        float titleSize = ClientSize.Width < 1020 ? 31f : 38f;
        using (Font titleFont = new Font("Segoe UI", titleSize * scale, FontStyle.Bold))
        using (Brush titleBrush = new SolidBrush(Color.FromArgb(243, 247, 253)))
        {
            graphics.DrawString("Instalando actualización", titleFont, titleBrush, textX, titleTop);
        }

        float lineTop = titleTop + (72f * scale);
        using (Font normalFont = new Font("Segoe UI", 16f * scale, FontStyle.Regular))
        using (Brush mutedBrush = new SolidBrush(Color.FromArgb(164, 179, 202)))
        using (Brush versionBrush = new SolidBrush(Color.FromArgb(117, 137, 255)))
        {
            // The sentence is drawn in three pieces so the version can have its own colour. Each
            // piece starts after the measured width of the previous ones, and the small scaled
            // subtractions take up the padding that `MeasureString` adds.
            string prefix = "Actualizando a la versión ";
            graphics.DrawString(prefix, normalFont, mutedBrush, textX, lineTop);
            float prefixWidth = graphics.MeasureString(prefix, normalFont).Width;
            graphics.DrawString(_targetVersion, normalFont, versionBrush, textX + prefixWidth - (3f * scale), lineTop);
            float versionWidth = graphics.MeasureString(_targetVersion, normalFont).Width;
            graphics.DrawString(", por favor espere...", normalFont, mutedBrush, textX + prefixWidth + versionWidth - (6f * scale), lineTop);
        }

        float statusTop = lineTop + (66f * scale);
        DrawSpinner(graphics, new PointF(textX + (13f * scale), statusTop + (13f * scale)), 12f * scale);
        using (Font stageFont = new Font("Segoe UI", 14f * scale, FontStyle.Regular))
        using (Brush stageBrush = new SolidBrush(Color.FromArgb(118, 164, 255)))
        {
            // The stage text is set by `TimerTick`. After three minutes without completion, the
            // tick overwrites it with the long-wait message.
            graphics.DrawString(_stage, stageFont, stageBrush, textX + (38f * scale), statusTop);
        }

        float barTop = statusTop + (58f * scale);
        float percentageWidth = 94f * scale;
        // The bar takes the text width minus the space reserved for the percentage, with an
        // unscaled floor of 250 px. The percentage is then drawn in the reserved box to its right.
        RectangleF barBounds = new RectangleF(textX, barTop, Math.Max(250f, textWidth - percentageWidth), 28f * scale);
        DrawProgressBar(graphics, barBounds);

        using (Font percentFont = new Font("Segoe UI", 22f * scale, FontStyle.Bold))
        using (Brush percentBrush = new SolidBrush(Color.FromArgb(129, 128, 255)))
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
        {
            graphics.DrawString(_milestone + "%", percentFont, percentBrush, new RectangleF(barBounds.Right + 8f, barBounds.Top - 5f, percentageWidth, barBounds.Height + 12f), format);
        }

        float helperTop = barBounds.Bottom + (43f * scale);
        DrawInfoIcon(graphics, new PointF(textX + (14f * scale), helperTop + (12f * scale)), 13f * scale);
        using (Font helperFont = new Font("Segoe UI", 13f * scale, FontStyle.Regular))
        using (Brush helperBrush = new SolidBrush(Color.FromArgb(126, 140, 163)))
        {
            graphics.DrawString("No cierres la aplicación durante el proceso", helperFont, helperBrush, textX + (38f * scale), helperTop);
        }
    }

    private void DrawProgressBar(Graphics graphics, RectangleF bounds)
    {
        using (GraphicsPath track = RoundedRectangle(bounds, bounds.Height / 2f))
        using (Brush trackBrush = new SolidBrush(Color.FromArgb(24, 38, 59)))
        using (Pen trackBorder = new Pen(Color.FromArgb(63, 86, 120), 1f))
        {
            graphics.FillPath(trackBrush, track);
            graphics.DrawPath(trackBorder, track);
        }

        // Clamps to a full bar. The fill is at least as wide as the bar is tall, so the rounded
        // path with radius height/2 never has its corner arcs overlap. Example: a 500×28 bar at 8%
        // is 40 wide; at 4% it would be 20, so 28 is used.
        float percentage = Math.Min(1f, _milestone / 100f);
        float fillWidth = Math.Max(bounds.Height, bounds.Width * percentage);
        RectangleF fill = new RectangleF(bounds.X, bounds.Y, fillWidth, bounds.Height);
        using (GraphicsPath fillPath = RoundedRectangle(fill, bounds.Height / 2f))
        using (LinearGradientBrush fillBrush = new LinearGradientBrush(fill, Color.FromArgb(123, 59, 255), Color.FromArgb(0, 218, 243), LinearGradientMode.Horizontal))
        {
            graphics.FillPath(fillBrush, fillPath);
        }

        float shineWidth = 80f;
        // The shine sweeps repeatedly from 80 px left of the bar to the end of the fill. Example:
        // fill 40 and offset 130 give 130 % 120 = 10, so shineX = X − 70. `Max(1, …)` keeps the
        // modulus away from zero.
        float shineX = bounds.X + (_animationOffset % Math.Max(1f, fillWidth + shineWidth)) - shineWidth;
        RectangleF shine = new RectangleF(shineX, bounds.Y - 4f, shineWidth, bounds.Height + 8f);
        using (GraphicsPath fillPath = RoundedRectangle(fill, bounds.Height / 2f))
        using (Region oldClip = graphics.Clip)
        using (LinearGradientBrush shineBrush = new LinearGradientBrush(shine, Color.Transparent, Color.FromArgb(150, 255, 255, 255), LinearGradientMode.Horizontal))
        {
            // The shine is clipped to the fill path so it only shows on the filled part. The saved
            // clip is restored afterwards so later drawing is not clipped.
            graphics.SetClip(fillPath);
            shineBrush.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.Transparent, Color.FromArgb(175, 255, 255, 255), Color.Transparent },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            graphics.FillRectangle(shineBrush, shine);
            graphics.Clip = oldClip;
        }
    }

    private void DrawFooter(Graphics graphics, float scale, int footerHeight)
    {
        int topY = ClientSize.Height - footerHeight;
        using (Pen divider = new Pen(Color.FromArgb(52, 78, 110), 1f))
        {
            graphics.DrawLine(divider, 0, topY, ClientSize.Width, topY);
        }

        float developerWidth = 268f * scale;
        float developerHeight = 72f * scale;
        // A rounded credit box in the footer, placed at a fixed scaled x and centred vertically in
        // the footer.
        RectangleF developerBox = new RectangleF(258f * scale, topY + ((footerHeight - developerHeight) / 2f), developerWidth, developerHeight);
        using (GraphicsPath devPath = RoundedRectangle(developerBox, 10f * scale))
        using (Brush devBrush = new SolidBrush(Color.FromArgb(15, 29, 49)))
        using (Pen devBorder = new Pen(Color.FromArgb(48, 76, 110), 1f))
        {
            graphics.FillPath(devBrush, devPath);
            graphics.DrawPath(devBorder, devPath);
        }

        using (Font topLabel = new Font("Segoe UI", 8.5f * scale))
        using (Brush blueBrush = new SolidBrush(Color.FromArgb(132, 167, 213)))
        {
            graphics.DrawString("Desarrollado por", topLabel, blueBrush, developerBox.X + (20f * scale), developerBox.Y + (10f * scale));
        }

        RectangleF quatevexRect = new RectangleF(developerBox.X + (18f * scale), developerBox.Y + (28f * scale), 154f * scale, 37f * scale);
        graphics.DrawImage(_quatevex, quatevexRect);
        // A new font is passed because `DrawTrackedText` disposes the font it receives.
        DrawTrackedText(graphics, "STUDIOS", new Font("Segoe UI", 6.2f * scale, FontStyle.Bold), Color.FromArgb(128, 166, 226), developerBox.X + (178f * scale), developerBox.Y + (42f * scale), 1.15f * scale);

        float hideWidth = 170f * scale;
        float hideHeight = 54f * scale;
        // The hide button is anchored 210 scaled px from the right edge, and its rectangle is
        // stored for hit testing.
        _hideButton = new RectangleF(ClientSize.Width - (210f * scale), topY + ((footerHeight - hideHeight) / 2f), hideWidth, hideHeight);
        DrawOutlineButton(graphics, _hideButton, "Ocultar", scale);
    }

    private void DrawOutlineButton(Graphics graphics, RectangleF bounds, string text, float scale)
    {
        using (GraphicsPath path = RoundedRectangle(bounds, 10f * scale))
        using (Brush fill = new SolidBrush(Color.FromArgb(18, 28, 45)))
        using (Pen border = new Pen(Color.FromArgb(123, 88, 255), 1.4f))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);
        }

        // Draws an eye-like outline with a diagonal stroke through it. The label is then centred
        // in the area to the right of this icon.
        float iconX = bounds.X + (24f * scale);
        float iconY = bounds.Y + (bounds.Height / 2f);
        using (Pen icon = new Pen(Color.FromArgb(224, 231, 242), 1.6f * scale))
        {
            graphics.DrawEllipse(icon, iconX, iconY - (6f * scale), 20f * scale, 12f * scale);
            graphics.DrawLine(icon, iconX - (2f * scale), iconY - (10f * scale), iconX + (24f * scale), iconY + (10f * scale));
        }

        using (Font font = new Font("Segoe UI", 13f * scale, FontStyle.Regular))
        using (Brush textBrush = new SolidBrush(Color.FromArgb(235, 241, 250)))
        using (StringFormat format = CenterFormat())
        {
            RectangleF textBounds = new RectangleF(bounds.X + (46f * scale), bounds.Y, bounds.Width - (50f * scale), bounds.Height);
            graphics.DrawString(text, font, textBrush, textBounds, format);
        }
    }

    /// <summary>
    /// Each check runs on every tick, in order, so several stages can advance in a single tick.
    /// Completion depends only on finding a running process with the target version, not on the
    /// earlier stages. After completion, the window stays for more than 1.8 s and then hides the
    /// tray icon and closes. It returns before `Invalidate`, so nothing is painted after closing.
    /// </summary>
    private void TimerTick(object sender, EventArgs e)
    {
        _animationOffset += 13f;
        // A non-positive id counts as not alive, so the first tick moves straight to 35%.
        if (!_previousProcessClosed && !IsProcessAlive(_previousProcessId))
        {
            _previousProcessClosed = true;
            _milestone = 35;
            _stage = "Aplicando archivos verificados";
        }

        // Only searched after the old process has gone. Until files are found, this directory scan
        // repeats on every tick.
        if (_previousProcessClosed && !_targetFilesReady && HasTargetFiles())
        {
            _targetFilesReady = true;
            _milestone = 78;
            _stage = "Finalizando la instalación";
        }

        if (!_completed && IsTargetVersionRunning())
        {
            _completed = true;
            _milestone = 100;
            _stage = "Actualización completada";
            _completedAt = DateTime.UtcNow;
        }

        if (_completed && DateTime.UtcNow - _completedAt > TimeSpan.FromSeconds(1.8))
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }

            CloseAfterCompletion();
            return;
        }

        // This runs after the stage updates on every tick, so once three minutes pass it replaces
        // whatever stage text they set, until completion.
        if (!_completed && _elapsed.Elapsed > TimeSpan.FromMinutes(3))
        {
            _stage = "PostFor sigue terminando la actualización";
        }

        Invalidate();
    }

    /// <summary>
    /// Searches the install folder and all subfolders for the executable and checks each copy's
    /// file version. Any I/O or permission exception counts as not found, and the check is retried
    /// on the next tick.
    /// </summary>
    private bool HasTargetFiles()
    {
        if (string.IsNullOrWhiteSpace(_installRoot) || !Directory.Exists(_installRoot))
        {
            return false;
        }

        try
        {
            string[] files = Directory.GetFiles(_installRoot, "PostFor.exe", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                if (VersionMatches(info.FileVersion))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Looks for a process with the watched name, other than the one being replaced, whose main
    /// module has the target version. Reading `MainModule` can throw for processes this one cannot
    /// inspect, so each such process is skipped on its own. Each `Process` object is disposed in
    /// the loop.
    /// </summary>
    private bool IsTargetVersionRunning()
    {
        try
        {
            foreach (Process process in Process.GetProcessesByName("PostFor"))
            {
                using (process)
                {
                    if (process.Id == _previousProcessId)
                    {
                        continue;
                    }

                    try
                    {
                        FileVersionInfo info = process.MainModule.FileVersionInfo;
                        if (VersionMatches(info.FileVersion))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private bool VersionMatches(string fileVersion)
    {
        if (string.IsNullOrWhiteSpace(fileVersion) || string.IsNullOrWhiteSpace(_targetVersion))
        {
            return false;
        }

        // Numeric parts are compared, so "1.4.1" does not match "1.4.10.0" and a prerelease
        // target such as "1.5.0-beta.1" matches the file version 1.5.0.0.
        Version file;
        Version target;
        if (!Version.TryParse(fileVersion.Split(' ')[0], out file) || !Version.TryParse(_targetVersion.Split('-', '+')[0], out target))
        {
            return false;
        }

        return file.Major == target.Major && file.Minor == target.Minor && Math.Max(file.Build, 0) == Math.Max(target.Build, 0);
    }

    /// <summary>
    /// `GetProcessById` throws when no process has that id, and the catch turns that into false. An
    /// exited process whose object can still be opened reports `HasExited`.
    /// </summary>
    private static bool IsProcessAlive(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using (Process process = Process.GetProcessById(processId))
            {
                return !process.HasExited;
            }
        }
        catch
        {
            return false;
        }
    }

    private void FormMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Both the close glyph and the hide button only send the window to the tray. The window
        // really closes only through `CloseAfterCompletion` or a non-user close reason.
        if (_closeButton.Contains(e.Location) || _hideButton.Contains(e.Location))
        {
            HideToTray();
            return;
        }

        if (_minimizeButton.Contains(e.Location))
        {
            WindowState = FormWindowState.Minimized;
            return;
        }

        if (_maximizeButton.Contains(e.Location))
        {
            ToggleMaximize();
            return;
        }

        // A press in the top 76 px (unscaled) outside the buttons starts a window drag. Mouse
        // capture is released, then a non-client button-down with the caption hit code is sent, so
        // the system runs its own move loop as if the caption had been grabbed.
        if (e.Y < 76)
        {
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, (IntPtr)NativeMethods.HTCAPTION, IntPtr.Zero);
        }
    }

    private void FormMouseDoubleClick(object sender, MouseEventArgs e)
    {
        // Double-clicking the header area toggles maximize, like a standard caption bar.
        if (e.Button == MouseButtons.Left && e.Y < 76)
        {
            ToggleMaximize();
        }
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        Invalidate();
    }

    private void HideToTray()
    {
        EnsureNotifyIcon();
        Hide();
    }

    /// <summary>
    /// Creates the tray icon and its menu only once. Later calls just make the existing icon
    /// visible again. Both double-click and the menu item restore the window.
    /// </summary>
    private void EnsureNotifyIcon()
    {
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = true;
            return;
        }

        _notifyIcon = new NotifyIcon();
        _notifyIcon.Text = "PostFor se está actualizando";
        _notifyIcon.Icon = Icon ?? SystemIcons.Application;
        _notifyIcon.Visible = true;
        _notifyIcon.DoubleClick += delegate
        {
            RestoreWindow();
        };

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Mostrar actualización", null, delegate
        {
            RestoreWindow();
        });
        _notifyIcon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// A maximized window has no region, so it fills the screen without clipped corners. Otherwise
    /// the window is clipped to a rounded rectangle with radius 24. The old region is disposed only
    /// after the new one has been assigned. `Max(1, …)` keeps the rectangle non-empty when the
    /// client size shrinks to zero, as it does when the window is minimized.
    /// </summary>
    private void UpdateWindowRegion()
    {
        Region oldRegion = Region;
        if (WindowState == FormWindowState.Maximized)
        {
            Region = null;
            if (oldRegion != null)
            {
                oldRegion.Dispose();
            }
            return;
        }

        RectangleF bounds = new RectangleF(0, 0, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        using (GraphicsPath path = RoundedRectangle(bounds, 24f))
        {
            Region = new Region(path);
        }

        if (oldRegion != null)
        {
            oldRegion.Dispose();
        }
    }

    private void RestoreWindow()
    {
        Show();
        // Setting `Normal` also undoes a maximized or minimized state, so the window always comes
        // back at its normal size.
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    private void FormClosingHandler(object sender, FormClosingEventArgs e)
    {
        // Only a user-initiated close before completion is turned into hiding. Shutdown and other
        // close reasons are let through.
        if (!_completed && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
        }
    }

    private void CloseAfterCompletion()
    {
        // The handler is unhooked first so nothing can cancel this close.
        FormClosing -= FormClosingHandler;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first so no tick runs against disposed images. The tray icon
            // is hidden before being disposed so it does not stay in the notification area. The
            // three images are owned by this form and are always non-null.
            _timer.Dispose();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            _appIcon.Dispose();
            _logo.Dispose();
            _quatevex.Dispose();
        }

        base.Dispose(disposing);
    }

    private void DrawWindowBorder(Graphics graphics)
    {
        using (Pen border = new Pen(Color.FromArgb(73, 102, 145), 1.2f))
        {
            graphics.DrawRectangle(border, 0.6f, 0.6f, ClientSize.Width - 1.4f, ClientSize.Height - 1.4f);
        }

        using (Pen accent = new Pen(Color.FromArgb(116, 75, 255), 1.4f))
        {
            // A short accent stripe on the left edge, from y = 70 down to 42% of the height.
            graphics.DrawLine(accent, 1, 70, 1, ClientSize.Height * 0.42f);
        }
    }

    private void DrawSpinner(Graphics graphics, PointF center, float radius)
    {
        using (Pen track = new Pen(Color.FromArgb(45, 72, 111), 3f))
        using (Pen active = new Pen(Color.FromArgb(104, 91, 255), 3f))
        {
            graphics.DrawArc(track, center.X - radius, center.Y - radius, radius * 2f, radius * 2f, 0f, 360f);
            // The 105° arc rotates 26° per tick, because the offset grows by 13 and is doubled
            // here.
            graphics.DrawArc(active, center.X - radius, center.Y - radius, radius * 2f, radius * 2f, _animationOffset * 2f, 105f);
        }
    }

    private void DrawInfoIcon(Graphics graphics, PointF center, float radius)
    {
        using (Pen border = new Pen(Color.FromArgb(151, 89, 255), 1.6f))
        using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
        using (Brush brush = new SolidBrush(Color.FromArgb(151, 89, 255)))
        using (StringFormat format = CenterFormat())
        {
            graphics.DrawEllipse(border, center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            // Uses a fixed 10 pt font rather than a scaled one, and shifts the box up 1 px for
            // optical centring.
            graphics.DrawString("i", font, brush, new RectangleF(center.X - radius, center.Y - radius - 1f, radius * 2f, radius * 2f), format);
        }
    }

    private static void DrawGlow(Graphics graphics, PointF center, float diameter, Color color)
    {
        RectangleF bounds = new RectangleF(center.X - (diameter / 2f), center.Y - (diameter / 2f), diameter, diameter);
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(bounds);
            using (PathGradientBrush brush = new PathGradientBrush(path))
            {
                // Fading from the colour at the centre to transparent at the ellipse edge gives a
                // soft radial glow.
                brush.CenterColor = color;
                brush.SurroundColors = new[] { Color.Transparent };
                graphics.FillEllipse(brush, bounds);
            }
        }
    }

    /// <summary>
    /// Draws the text one character at a time and advances by the measured width, minus 1 px of
    /// padding, plus `tracking`, which gives letter spacing `DrawString` lacks. This method takes
    /// ownership of `font` and disposes it at the end.
    /// </summary>
    private static void DrawTrackedText(Graphics graphics, string text, Font font, Color color, float x, float y, float tracking)
    {
        using (Brush brush = new SolidBrush(color))
        {
            foreach (char character in text)
            {
                string value = character.ToString();
                graphics.DrawString(value, font, brush, x, y);
                x += graphics.MeasureString(value, font).Width - 1f + tracking;
            }
        }
        font.Dispose();
    }

    /// <summary>
    /// Builds four clockwise quarter arcs, starting at the top-left corner, and closes them into
    /// one figure. The caller owns and disposes the path. The corners need a radius of at most half
    /// the smaller side, or the arcs overlap.
    /// </summary>
    private static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        float diameter = radius * 2f;
        GraphicsPath path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Returns a new instance on each call, so every caller disposes its own.
    /// </summary>
    private static StringFormat CenterFormat()
    {
        return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    }

    private static Image LoadEmbeddedImage(string resourceName)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                return new Bitmap(1, 1);
            }

            // The image is copied into a new bitmap because an image loaded from a stream depends
            // on that stream for its whole lifetime. The copy lets both the stream and the
            // temporary image be disposed here.
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
