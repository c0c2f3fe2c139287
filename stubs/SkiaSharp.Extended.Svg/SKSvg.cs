// Stand-in for SkiaSharp.Extended.Svg.SKSvg: reads an SVG document's basic shapes (svg, g, rect, circle, ellipse, line, polyline, polygon, path with fill, stroke and their opacities) and records them into a real SKPicture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        public const float DefaultPPI = 160f;

        public SKSvg() : this(DefaultPPI, SKSize.Empty)
        {
        }

        public SKSvg(float pixelsPerInch) : this(pixelsPerInch, SKSize.Empty)
        {
        }

        public SKSvg(SKSize canvasSize) : this(DefaultPPI, canvasSize)
        {
        }

        public SKSvg(float pixelsPerInch, SKSize canvasSize)
        {
            PixelsPerInch = pixelsPerInch;
            CanvasSize = canvasSize;
        }

        /// <summary>
        /// Stored but never read in this stub, so lengths given in in, cm, mm, pt or pc fall back
        /// to their defaults, unlike the library, which converts those units with this value.
        /// </summary>
        public float PixelsPerInch { get; set; }

        public bool ThrowOnUnsupportedElement { get; set; }

        public SKRect ViewBox { get; private set; }

        public SKSize CanvasSize { get; private set; }

        public SKPicture Picture { get; private set; }

        public string Title { get; private set; }

        public string Description { get; private set; }

        public string Version { get; private set; }

        public SKPicture Load(string filename)
        {
            using (var stream = File.OpenRead(filename))
                return Load(stream);
        }

        public SKPicture Load(Stream stream)
        {
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true }))
                return Load(reader);
        }

        public SKPicture Load(XmlReader reader)
        {
            XDocument document = XDocument.Load(reader);
            XElement svg = document.Root;
            if (svg == null || svg.Name.LocalName != "svg")
                throw new InvalidOperationException("The document is not an SVG document.");

            Version = (string)svg.Attribute("version");
            Title = svg.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value;
            Description = svg.Elements().FirstOrDefault(e => e.Name.LocalName == "desc")?.Value;

            ViewBox = ReadViewBox((string)svg.Attribute("viewBox"));
            if (CanvasSize.IsEmpty)
            {
                float width = ReadLength((string)svg.Attribute("width"), ViewBox.Width);
                float height = ReadLength((string)svg.Attribute("height"), ViewBox.Height);
                CanvasSize = new SKSize(width, height);
            }

            using (var recorder = new SKPictureRecorder())
            {
                SKCanvas canvas = recorder.BeginRecording(SKRect.Create(CanvasSize));
                if (!ViewBox.IsEmpty)
                {
                    // preserveAspectRatio xMidYMid meet: the view box fills the canvas as far as it can, centred, and is cropped to.
                    float scale = Math.Min(CanvasSize.Width / ViewBox.Width, CanvasSize.Height / ViewBox.Height);
                    if ((string)svg.Attribute("preserveAspectRatio") == "none")
                    {
                        canvas.Scale(CanvasSize.Width / ViewBox.Width, CanvasSize.Height / ViewBox.Height);
                    }
                    else
                    {
                        canvas.Translate((CanvasSize.Width - ViewBox.Width * scale) / 2, (CanvasSize.Height - ViewBox.Height * scale) / 2);
                        canvas.Scale(scale);
                    }
                    canvas.Translate(-ViewBox.Left, -ViewBox.Top);
                    canvas.ClipRect(ViewBox);
                }

                DrawChildren(canvas, svg, Style.Initial);
                Picture = recorder.EndRecording();
            }
            return Picture;
        }

        void DrawChildren(SKCanvas canvas, XElement parent, Style inherited)
        {
            foreach (XElement element in parent.Elements())
            {
                Style style = inherited.With(element);
                // A transform attribute on an element or group is never read here, so every shape
                // draws in the parent's coordinates, unlike the library, which applies transforms.
                switch (element.Name.LocalName)
                {
                    case "g":
                        DrawChildren(canvas, element, style);
                        break;
                    case "rect":
                        {
                            float x = ReadNumber(element, "x"), y = ReadNumber(element, "y");
                            float rx = ReadNumber(element, "rx", float.NaN), ry = ReadNumber(element, "ry", float.NaN);
                            if (float.IsNaN(rx))
                                rx = float.IsNaN(ry) ? 0 : ry;
                            if (float.IsNaN(ry))
                                ry = rx;
                            var rect = SKRect.Create(x, y, ReadNumber(element, "width"), ReadNumber(element, "height"));
                            using (var path = new SKPath())
                            {
                                if (rx > 0 || ry > 0)
                                    path.AddRoundRect(rect, rx, ry);
                                else
                                    path.AddRect(rect);
                                Draw(canvas, path, style, true);
                            }
                        }
                        break;
                    case "circle":
                        using (var path = new SKPath())
                        {
                            path.AddCircle(ReadNumber(element, "cx"), ReadNumber(element, "cy"), ReadNumber(element, "r"));
                            Draw(canvas, path, style, true);
                        }
                        break;
                    case "ellipse":
                        using (var path = new SKPath())
                        {
                            float cx = ReadNumber(element, "cx"), cy = ReadNumber(element, "cy");
                            float rx = ReadNumber(element, "rx"), ry = ReadNumber(element, "ry");
                            path.AddOval(new SKRect(cx - rx, cy - ry, cx + rx, cy + ry));
                            Draw(canvas, path, style, true);
                        }
                        break;
                    case "line":
                        using (var path = new SKPath())
                        {
                            path.MoveTo(ReadNumber(element, "x1"), ReadNumber(element, "y1"));
                            path.LineTo(ReadNumber(element, "x2"), ReadNumber(element, "y2"));
                            Draw(canvas, path, style, false);
                        }
                        break;
                    case "polyline":
                    case "polygon":
                        {
                            SKPoint[] points = ReadPoints((string)element.Attribute("points"));
                            if (points.Length == 0)
                                break;
                            using (var path = new SKPath())
                            {
                                path.AddPoly(points, element.Name.LocalName == "polygon");
                                Draw(canvas, path, style, true);
                            }
                        }
                        break;
                    case "path":
                        {
                            string data = (string)element.Attribute("d");
                            if (string.IsNullOrWhiteSpace(data))
                                break;
                            using (SKPath path = SKPath.ParseSvgPathData(data))
                            {
                                if (path == null)
                                    throw new FormatException($"Bad path data: {data}");
                                Draw(canvas, path, style, true);
                            }
                        }
                        break;
                    case "title":
                    case "desc":
                    case "metadata":
                    // Children of defs are skipped without being read, so anything another element
                    // points to with url(#id) or use never resolves in this stub, unlike the
                    // library, which reads defs for gradients and use targets.
                    case "defs":
                        break;
                    // Elements such as text, use and image land here and are skipped, or throw
                    // when ThrowOnUnsupportedElement is set, while the library draws them.
                    default:
                        if (ThrowOnUnsupportedElement)
                            throw new NotSupportedException($"SVG element '{element.Name.LocalName}' is not supported.");
                        break;
                }
            }
        }

        static void Draw(SKCanvas canvas, SKPath path, Style style, bool canFill)
        {
            if (canFill && style.Fill.HasValue)
            {
                path.FillType = style.FillRule == "evenodd" ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
                using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
                {
                    paint.Color = WithOpacity(style.Fill.Value, style.FillOpacity * style.Opacity);
                    canvas.DrawPath(path, paint);
                }
            }
            if (style.Stroke.HasValue && style.StrokeWidth > 0)
            {
                using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = style.StrokeWidth })
                {
                    paint.Color = WithOpacity(style.Stroke.Value, style.StrokeOpacity * style.Opacity);
                    paint.StrokeJoin = style.LineJoin == "round" ? SKStrokeJoin.Round : style.LineJoin == "bevel" ? SKStrokeJoin.Bevel : SKStrokeJoin.Miter;
                    paint.StrokeCap = style.LineCap == "round" ? SKStrokeCap.Round : style.LineCap == "square" ? SKStrokeCap.Square : SKStrokeCap.Butt;
                    canvas.DrawPath(path, paint);
                }
            }
        }

        static SKColor WithOpacity(SKColor color, float opacity)
        {
            opacity = Math.Max(0, Math.Min(1, opacity));
            return color.WithAlpha((byte)Math.Round(color.Alpha * opacity));
        }

        static SKRect ReadViewBox(string value)
        {
            float[] numbers = ReadNumbers(value);
            if (numbers.Length != 4 || numbers[2] <= 0 || numbers[3] <= 0)
                return SKRect.Empty;
            return SKRect.Create(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        static SKPoint[] ReadPoints(string value)
        {
            float[] numbers = ReadNumbers(value);
            var points = new SKPoint[numbers.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new SKPoint(numbers[2 * i], numbers[2 * i + 1]);
            return points;
        }

        static float[] ReadNumbers(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new float[0];
            return value.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(n => float.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture))
                        .ToArray();
        }

        static float ReadNumber(XElement element, string name, float defaultValue = 0) =>
            ReadLength((string)element.Attribute(name), defaultValue);

        /// <summary>A length in user units; px and no unit are the same, percentages and other units fall back to the default.</summary>
        static float ReadLength(string value, float defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            value = value.Trim();
            if (value.EndsWith("px", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 2);
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : defaultValue;
        }

        /// <summary>The presentation attributes, inherited down the tree as SVG does.</summary>
        sealed class Style
        {
            public static readonly Style Initial = new Style { Fill = SKColors.Black };

            public SKColor? Fill;
            public SKColor? Stroke;
            public float FillOpacity = 1;
            public float StrokeOpacity = 1;
            public float StrokeWidth = 1;
            public float Opacity = 1;
            public string LineJoin = "miter";
            public string LineCap = "butt";
            public string FillRule = "nonzero";

            public Style With(XElement element)
            {
                var values = new Dictionary<string, string>();
                foreach (XAttribute attribute in element.Attributes())
                    values[attribute.Name.LocalName] = attribute.Value.Trim();
                string css = (string)element.Attribute("style");
                if (css != null)
                {
                    foreach (string declaration in css.Split(';'))
                    {
                        int colon = declaration.IndexOf(':');
                        if (colon > 0)
                            values[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
                    }
                }

                var style = (Style)MemberwiseClone();
                // Opacity is not inherited: it applies to the element as a whole.
                style.Opacity = Opacity;
                if (values.TryGetValue("fill", out string fill))
                    style.Fill = ReadPaint(fill, Fill);
                if (values.TryGetValue("stroke", out string stroke))
                    style.Stroke = ReadPaint(stroke, Stroke);
                if (values.TryGetValue("fill-opacity", out string fillOpacity))
                    style.FillOpacity = ReadLength(fillOpacity, 1);
                if (values.TryGetValue("stroke-opacity", out string strokeOpacity))
                    style.StrokeOpacity = ReadLength(strokeOpacity, 1);
                if (values.TryGetValue("opacity", out string opacity))
                    style.Opacity = Opacity * ReadLength(opacity, 1);
                if (values.TryGetValue("stroke-width", out string strokeWidth))
                    style.StrokeWidth = ReadLength(strokeWidth, 1);
                if (values.TryGetValue("stroke-linejoin", out string lineJoin))
                    style.LineJoin = lineJoin;
                if (values.TryGetValue("stroke-linecap", out string lineCap))
                    style.LineCap = lineCap;
                if (values.TryGetValue("fill-rule", out string fillRule))
                    style.FillRule = fillRule;
                return style;
            }

            static SKColor? ReadPaint(string value, SKColor? inherited)
            {
                if (value == "none" || value == "transparent")
                    return null;
                if (value == "inherit" || value == "currentColor")
                    return inherited;
                if (SKColor.TryParse(value, out SKColor color))
                    return color;
                if (value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && value.EndsWith(")", StringComparison.Ordinal))
                {
                    string[] parts = value.Substring(4, value.Length - 5).Split(',');
                    if (parts.Length == 3)
                        return new SKColor(ReadChannel(parts[0]), ReadChannel(parts[1]), ReadChannel(parts[2]));
                }
                FieldInfo named = typeof(SKColors).GetField(value, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (named != null)
                    return (SKColor)named.GetValue(null);
                // A paint the stand-in cannot read (a pattern, a gradient, a template parameter) is ignored, as SVG ignores a bad value.
                return inherited;
            }

            static byte ReadChannel(string value)
            {
                value = value.Trim();
                if (value.EndsWith("%", StringComparison.Ordinal))
                    return (byte)Math.Round(Math.Max(0, Math.Min(100, ReadLength(value.TrimEnd('%'), 0))) * 2.55);
                return (byte)Math.Max(0, Math.Min(255, ReadLength(value, 0)));
            }
        }
    }
}
