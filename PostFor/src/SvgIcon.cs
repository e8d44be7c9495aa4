/*
 * A Viewbox control that reads an SVG file, located through IconProvider.AbsolutePath, and
 * rebuilds its path, rect, circle, polygon, polyline, line and text elements as WPF shapes on a
 * Canvas sized to the viewBox, which the Viewbox then scales uniformly. Rendering runs on Loaded
 * and again whenever Icon or IconBrush changes on a loaded control. Parsed documents, path
 * geometries and brushes live in static caches shared by every instance, with geometries and
 * brushes frozen. Unstated fills fall back to IconBrush, and any exception while building leaves
 * an empty canvas.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using PostFor.Services;

namespace PostFor;

/// <summary>
/// Native SVG vector renderer.
/// </summary>
public sealed class SvgIcon : Viewbox
{
    /// <summary>
    /// Keyed by absolute path, case-insensitive; a file is loaded once and reused for the process
    /// lifetime, so later edits on disk are not seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, XDocument> DocumentCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key is the fill-rule prefix plus the raw path data; ordinal because path commands differ by
    /// case (relative vs absolute).
    /// </summary>
    private static readonly ConcurrentDictionary<string, Geometry> GeometryCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by the raw color text; shared by ReadPaint and ParseBrush.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Brush> BrushCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set by each RenderIcon before any shape is built and read by ReadPaint for currentColor;
    /// null means use IconBrush.
    /// </summary>
    private Brush? _documentCurrentColor;

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon),
        typeof(string),
        typeof(SvgIcon),
        new PropertyMetadata("default", OnIconChanged));

    public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register(
        nameof(IconBrush),
        typeof(Brush),
        typeof(SvgIcon),
        new PropertyMetadata(Brushes.White, OnIconChanged));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush IconBrush
    {
        get => (Brush)GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    public SvgIcon()
    {
        Width = 24;
        Height = 24;
        Stretch = Stretch.Uniform;
        // Rendering waits for Loaded because OnIconChanged skips unloaded controls; Loaded can
        // fire again after re-parenting, which re-renders.
        Loaded += (_, _) => RenderIcon();
    }

    /// <summary>
    /// Changes before load are ignored here and picked up by the Loaded handler.
    /// </summary>
    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SvgIcon icon && icon.IsLoaded)
            icon.RenderIcon();
    }

    private void RenderIcon()
    {
        // 512 x 512 is the canvas size whenever the file, root or viewBox is missing.
        var canvas = new Canvas { Width = 512, Height = 512 };

        try
        {
            var path = IconProvider.AbsolutePath(Icon);
            if (!File.Exists(path))
            {
                Child = canvas;
                return;
            }

            // If Load throws, GetOrAdd stores nothing, so the file is retried on the next render.
            var document = DocumentCache.GetOrAdd(
                path,
                file => XDocument.Load(file, LoadOptions.None));
            var svg = document.Root;
            if (svg is null)
            {
                Child = canvas;
                return;
            }

            // Only width and height are used, so a viewBox "0 0 24 24" gives a 24 x 24 canvas;
            // min-x and min-y do not offset the shapes.
            var viewBox = ParseViewBox(svg.Attribute("viewBox")?.Value);
            canvas.Width = viewBox.Width;
            canvas.Height = viewBox.Height;

            _documentCurrentColor = IsBrandAsset(path)
                ? ParseBrush(svg.Attribute("color")?.Value)
                : null;

            // Descendants yields document order, so later elements paint above earlier ones;
            // elements inside groups are drawn, but only from their own attributes.
            foreach (var node in svg.Descendants())
            {
                var name = node.Name.LocalName;
                if (name.Equals("path", StringComparison.OrdinalIgnoreCase))
                    AddPath(canvas, node);
                else if (name.Equals("rect", StringComparison.OrdinalIgnoreCase))
                    AddRect(canvas, node);
                else if (name.Equals("circle", StringComparison.OrdinalIgnoreCase))
                    AddCircle(canvas, node);
                else if (name.Equals("polygon", StringComparison.OrdinalIgnoreCase))
                    AddPolyline(canvas, node, true);
                else if (name.Equals("polyline", StringComparison.OrdinalIgnoreCase))
                    AddPolyline(canvas, node, false);
                else if (name.Equals("line", StringComparison.OrdinalIgnoreCase))
                    AddLine(canvas, node);
                else if (name.Equals("text", StringComparison.OrdinalIgnoreCase))
                    AddText(canvas, node);
            }
        }
        catch
        {
            // Clearing drops any shapes added before the failure, so a partial icon is never
            // shown.
            canvas.Children.Clear();
        }

        Child = canvas;
    }

    private void AddPath(Canvas canvas, XElement node)
    {
        var data = node.Attribute("d")?.Value;
        if (string.IsNullOrWhiteSpace(data)) return;

        // Geometry.Parse throws on malformed data; that escapes to RenderIcon and blanks the whole
        // icon. Path markup fills even-odd unless it starts with F1, and SVG's default is nonzero.
        var fillRule = node.Attribute("fill-rule")?.Value == "evenodd" ? "F0 " : "F1 ";
        // With fill-rule="evenodd" and d="M0 0L10 0L5 8Z" the key and parse input is "F0 M0 0L10
        // 0L5 8Z"; freezing lets one geometry serve every instance.
        var geometry = GeometryCache.GetOrAdd(fillRule + data, value =>
        {
            var parsed = Geometry.Parse(value);
            if (parsed.CanFreeze) parsed.Freeze();
            return parsed;
        });

        // Stretch.None keeps the geometry in viewBox units so the outer Viewbox does all scaling;
        // no stroke unless one is given.
        var shape = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = ReadPaint(node, "fill", IconBrush),
            Stroke = ReadPaint(node, "stroke", null),
            StrokeThickness = ReadDouble(node, "stroke-width", 1),
            Stretch = Stretch.None
        };
        canvas.Children.Add(shape);
    }

    private void AddRect(Canvas canvas, XElement node)
    {
        var x = ReadDouble(node, "x");
        var y = ReadDouble(node, "y");
        var width = ReadDouble(node, "width");
        var height = ReadDouble(node, "height");
        // Missing width or height reads as 0, so such a rect is skipped; rx and ry are read
        // independently, each defaulting to 0.
        if (width <= 0 || height <= 0) return;

        var rectangle = new Rectangle
        {
            Width = width,
            Height = height,
            RadiusX = ReadDouble(node, "rx"),
            RadiusY = ReadDouble(node, "ry"),
            Fill = ReadPaint(node, "fill", IconBrush),
            Stroke = ReadPaint(node, "stroke", null),
            StrokeThickness = ReadDouble(node, "stroke-width", 1)
        };

        Canvas.SetLeft(rectangle, x);
        Canvas.SetTop(rectangle, y);
        canvas.Children.Add(rectangle);
    }

    private void AddCircle(Canvas canvas, XElement node)
    {
        var r = ReadDouble(node, "r");
        if (r <= 0) return;

        var cx = ReadDouble(node, "cx");
        var cy = ReadDouble(node, "cy");
        var ellipse = new Ellipse
        {
            Width = r * 2,
            Height = r * 2,
            Fill = ReadPaint(node, "fill", IconBrush),
            Stroke = ReadPaint(node, "stroke", null),
            StrokeThickness = ReadDouble(node, "stroke-width", 1)
        };

        // The ellipse's top-left is the center minus the radius: r=5, cx=12, cy=12 gives a 10 x 10
        // ellipse at (7, 7).
        Canvas.SetLeft(ellipse, cx - r);
        Canvas.SetTop(ellipse, cy - r);
        canvas.Children.Add(ellipse);
    }

    private void AddPolyline(Canvas canvas, XElement node, bool close)
    {
        var points = ParsePoints(node.Attribute("points")?.Value);
        // Fewer than two valid numbers give no points and nothing is drawn.
        if (points.Count == 0) return;

        var polygon = new Polygon
        {
            Points = points,
            Fill = close ? ReadPaint(node, "fill", IconBrush) : Brushes.Transparent,
            Stroke = ReadPaint(node, "stroke", close ? null : IconBrush),
            StrokeThickness = ReadDouble(node, "stroke-width", 1)
        };

        // A polygon adds this filled Polygon and returns; a polyline continues below to an
        // unfilled Polyline whose stroke defaults to IconBrush.
        if (close)
        {
            canvas.Children.Add(polygon);
            return;
        }

        canvas.Children.Add(new Polyline
        {
            Points = points,
            Fill = Brushes.Transparent,
            Stroke = ReadPaint(node, "stroke", IconBrush),
            StrokeThickness = ReadDouble(node, "stroke-width", 1)
        });
    }

    private void AddLine(Canvas canvas, XElement node)
    {
        // A line has no fill, so its stroke, not its fill, defaults to IconBrush.
        var line = new Line
        {
            X1 = ReadDouble(node, "x1"),
            Y1 = ReadDouble(node, "y1"),
            X2 = ReadDouble(node, "x2"),
            Y2 = ReadDouble(node, "y2"),
            Stroke = ReadPaint(node, "stroke", IconBrush),
            StrokeThickness = ReadDouble(node, "stroke-width", 1)
        };
        canvas.Children.Add(line);
    }

    private void AddText(Canvas canvas, XElement node)
    {
        // Value concatenates the text of every child, so tspan contents are joined into one block.
        var text = node.Value;
        if (string.IsNullOrWhiteSpace(text)) return;

        var fontSize = ReadDouble(node, "font-size", 14);
        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = ReadPaint(node, "fill", IconBrush),
            FontSize = fontSize,
            FontFamily = new FontFamily(node.Attribute("font-family")?.Value?.Split(',')[0].Trim() ?? "Arial"),
            FontWeight = (node.Attribute("font-weight")?.Value ?? "").Contains("700", StringComparison.OrdinalIgnoreCase)
                         || (node.Attribute("font-weight")?.Value ?? "").Contains("bold", StringComparison.OrdinalIgnoreCase)
                ? FontWeights.Bold
                : FontWeights.Normal
        };
        // Measuring with unbounded size gives DesiredSize.Width, which text-anchor needs before
        // positioning.
        textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var x = ReadDouble(node, "x");
        var y = ReadDouble(node, "y");
        var anchor = node.Attribute("text-anchor")?.Value ?? "";
        // With x=100 and a 40-wide block, "middle" draws at 80, "end" at 60, and any other value
        // at 100.
        var drawX = anchor.Equals("middle", StringComparison.OrdinalIgnoreCase)
            ? x - textBlock.DesiredSize.Width / 2
            : anchor.Equals("end", StringComparison.OrdinalIgnoreCase)
                ? x - textBlock.DesiredSize.Width
                : x;

        Canvas.SetLeft(textBlock, drawX);
        // SVG y is the baseline while Canvas.Top is the block's top; font-size 14 at y=20 puts the
        // top at 20 - 14 * 0.86 = 7.96.
        Canvas.SetTop(textBlock, y - fontSize * 0.86);
        canvas.Children.Add(textBlock);
    }

    private static Rect ParseViewBox(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return new Rect(0, 0, 512, 512);

        // Unparseable parts become 0 rather than being dropped, so the count stays at four; a
        // negative width or height makes the Rect constructor throw, which RenderIcon catches as
        // an empty icon.
        var parts = value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : 0)
            .ToArray();

        return parts.Length == 4
            ? new Rect(parts[0], parts[1], parts[2], parts[3])
            : new Rect(0, 0, 512, 512);
    }

    private static double ReadDouble(XElement node, string attribute, double fallback = 0)
    {
        // Invariant culture makes "1.5" parse in any locale; a missing value or one like "12px"
        // returns the fallback.
        return double.TryParse(node.Attribute(attribute)?.Value,
                   NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Order matters: missing or blank returns the fallback, "none" returns null (no paint),
    /// currentColor uses the document color or IconBrush, and anything else goes through
    /// BrushConverter, returning the fallback if conversion throws.
    /// </summary>
    private Brush? ReadPaint(XElement node, string attribute, Brush? fallback)
    {
        var value = node.Attribute(attribute)?.Value;
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        if (value.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
            return _documentCurrentColor ?? IconBrush;

        try
        {
            return BrushCache.GetOrAdd(value, color =>
            {
                var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
                if (brush.CanFreeze) brush.Freeze();
                return brush;
            });
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Backslashes are normalized so the folder check works on Windows-style paths.
    /// </summary>
    private static bool IsBrandAsset(string path)
        => path.Replace('\\', '/').Contains("/assets/icons/brands/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null on a missing or unconvertible color so currentColor falls back to IconBrush.
    /// </summary>
    private static Brush? ParseBrush(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            return BrushCache.GetOrAdd(value, color =>
            {
                var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
                if (brush.CanFreeze) brush.Freeze();
                return brush;
            });
        }
        catch
        {
            return null;
        }
    }

    private static PointCollection ParsePoints(string? value)
    {
        var points = new PointCollection();
        if (string.IsNullOrWhiteSpace(value)) return points;

        var numbers = value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : double.NaN)
            .Where(number => !double.IsNaN(number))
            .ToArray();

        // Numbers pair in order and an odd trailing one is dropped: "1,2 3" gives only (1, 2);
        // dropped bad tokens shift the pairing of what follows.
        for (var i = 0; i + 1 < numbers.Length; i += 2)
            points.Add(new Point(numbers[i], numbers[i + 1]));
        return points;
    }
}
