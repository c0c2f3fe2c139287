/*
 * Builds an SVG string for one symbol. GenerateSVGContent picks a shape element from the geometry
 * or the point draw form, drawn in a frame of about -100..100 around the origin. It then sizes a
 * viewBox, appends fill and stroke attributes and can add an RGB cube marker. Pie-slice forms call
 * GetSlicePath twice, for the outer wedge and for a small inner wedge. With ForGeoServer, fills
 * become param(...) placeholders and the viewBox is recentred on the shift point.
 */
using Torvoza.Common.Dictionary;
using System;
using System.Globalization;

namespace Torvoza.Common.SVG
{
    public static class SVGSymbolGenerator
    {
        /// <summary>
        /// Placeholders written instead of concrete fill colour and opacity in GeoServer mode; the
        /// names inside param(...) match ParamFill and ParamFillOpa.
        /// </summary>
        private const string FillConfigured = "fill='param(fillcolor)' ";
        private const string FillOpacityConfigured = "fill-opacity='param(fillopa)' ";
        internal const string ParamFill = "fillcolor";
        internal const string ParamFillOpa = "fillopa";

        /// <summary>
        /// Returns null for a null symbol and an empty string for an unhandled draw form. A nonzero
        /// buttonSize gives a square, origin-centred viewBox with no width or height; otherwise
        /// size, or a value derived from the shape scale, sets the pixel width and height.
        /// fillOverride replaces the symbol's fill except in GeoServer mode.
        /// </summary>
        public static string GenerateSVGContent(SymbologyDefinition symbol, int buttonSize = 0, int size = 0, bool ForGeoServer = false,
            RGBCubeTypeEnum cubeForConditionalColor = RGBCubeTypeEnum.None, FillDefinition fillOverride = null)
        {
            if (symbol == null)
            {
                return null;
            }

            // Explicit size wins, else Scale*2+1 (Scale 17 gives 35), else 35.
            int imageSize = size > 0 ? size : (symbol.Shape.Scale > 0 ? symbol.Shape.Scale * 2 + 1 : 35);
            // Integer division: with imageSize 35, 220/35 is 6, so weight 2 gives 12, and any
            // imageSize above 220 makes the factor 0. The floored result only pads the viewBox;
            // the drawn stroke width is computed separately below.
            int strokeWidth = symbol.HasStroke ? symbol.Stroke.Weight * (220 / imageSize) : 10;
            strokeWidth = strokeWidth < 10 ? 10 : strokeWidth;
            // Button viewBox side, buttonSize*130/Scale or buttonSize*10 without a scale; it is
            // enlarged below if the shape wouldn't fit.
            int shapeBase = symbol.Shape.Scale > 0 ? (buttonSize * 10 * 13) / symbol.Shape.Scale : (buttonSize * 10);
            // Half-extent of the shape plus stroke padding; the square raises it to 142 because
            // its corners lie about 141 units from the origin.
            int size_1_2 = 100 + strokeWidth;
            int shiftX = 0, shiftY = 0;
            string svgStart;
            // Second element, set only by the pie-slice forms; while empty it is left out of the
            // output.
            string fill = "";
            bool rgbCubeSmall;
            bool rgbCubeLarge;
            int vbBreadth;
            if (symbol.Geometry == GeometryType.Line)
            {
                svgStart = "<line x1='-100' y1='100' x2='100' y2='-100' ";
            }
            else if (symbol.Geometry == GeometryType.Polygon)
            {
                svgStart = "<polygon points='-100,-100 -100,100 50,100 100,-100 -100,-100' ";
            }
            else
            {
                switch (symbol.Shape.DrawForm)
                {
                    case ShapeDrawFormEnum.Unknown:
                    case ShapeDrawFormEnum.Circle:
                        svgStart = "<circle cx='0' cy='0' r='100' ";
                        break;
                    case ShapeDrawFormEnum.Cross:
                        svgStart = "<polygon points='-100,-33 -100,33 -33,33 -33,100 33,100 33,33 100,33 100,-33 33,-33 33,-100 -33,-100 -33,-33 -100,-33' ";
                        break;
                    case ShapeDrawFormEnum.Square:
                        svgStart = "<polygon points='-100,-100 -100,100 100,100 100,-100 -100,-100' ";
                        size_1_2 = 142 + strokeWidth;
                        break;
                    case ShapeDrawFormEnum.Star:
                        svgStart = "<polygon points='-100,0 -33,33 0,100 33,33 100,0 33,-33 0,-100 -33,-33 -100,0' ";
                        break;
                    case ShapeDrawFormEnum.Triangle:
                        if (buttonSize == 0)
                        {
                            svgStart = "<polygon points='-100,100 0,-100 100,100 -100,100' ";
                        }
                        else
                        {
                            svgStart = "<polygon points='-100,75 0,-125 100,75 -100,75' ";
                        }
                        break;
                    case ShapeDrawFormEnum.Diamond:
                        svgStart = "<polygon points='-100,0 0,100 100,0 0,-100 -100,0' ";
                        break;
                    case ShapeDrawFormEnum.X:
                        svgStart = "<polygon points='-67,-100 -100,-67 -33,0 -100,67 -67,100 0,33 67,100 100,67 33,0 100,-67 67,-100 0,-33 -67,-100' ";
                        break;
                    // The pin's tip is at (0,100), so shiftY 100 lets GeoServer mode centre the
                    // viewBox on it.
                    case ShapeDrawFormEnum.Pin1:
                        svgStart = "<polygon points='-50,-100 0,100 50,-100 -50,-100' ";
                        shiftY = 100;
                        break;
                    case ShapeDrawFormEnum.Pin2:
                        svgStart = "<path d='M0,-50 m-50,0 a50,50 0 1, 0 100,0 a50,50 0 1,0 -100,0 M-5,-1 V95 L0,100 L5,95 V-1' ";
                        shiftY = 100;
                        break;
                    // Outer wedge of radius 200 with its tip at (shiftX, shiftY), placed so the
                    // wedge falls back across the -100..100 frame; the second path is a radius-40
                    // wedge at the same tip.
                    case ShapeDrawFormEnum.PieSlice1Of6:
                        shiftX = -100;
                        shiftY = 100;
                        svgStart = $"<path d='{GetSlicePath(1, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(1, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    case ShapeDrawFormEnum.PieSlice2Of6:
                        shiftX = -100;
                        shiftY = 0;
                        svgStart = $"<path d='{GetSlicePath(2, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(2, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    case ShapeDrawFormEnum.PieSlice3Of6:
                        shiftX = -100;
                        shiftY = -100;
                        svgStart = $"<path d='{GetSlicePath(3, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(3, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    case ShapeDrawFormEnum.PieSlice4Of6:
                        shiftX = 100;
                        shiftY = -100;
                        svgStart = $"<path d='{GetSlicePath(4, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(4, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    case ShapeDrawFormEnum.PieSlice5Of6:
                        shiftX = 100;
                        shiftY = 0;
                        svgStart = $"<path d='{GetSlicePath(5, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(5, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    case ShapeDrawFormEnum.PieSlice6Of6:
                        shiftX = 100;
                        shiftY = 100;
                        svgStart = $"<path d='{GetSlicePath(6, 6, -Math.PI * 0.5, 200, shiftX, shiftY)}' ";
                        fill = $"<path d='{GetSlicePath(6, 6, -Math.PI * 0.5, 40, shiftX, shiftY)}' ";
                        break;
                    default:
                        return string.Empty;
                }
            }

            // A cube is added only if requested and the symbol has a conditional fill with a
            // nonzero attribute id; at most one of the two flags can be true.
            rgbCubeSmall = cubeForConditionalColor == RGBCubeTypeEnum.Small
                && symbol.ConditionalFill != null && symbol.ConditionalFill.AttributeId != 0;

            rgbCubeLarge = cubeForConditionalColor == RGBCubeTypeEnum.Large
                && symbol.ConditionalFill != null && symbol.ConditionalFill.AttributeId != 0;

            // 200 for the shape, stroke padding on both sides, and 90 more for the large cube,
            // which reaches x 170 and y 190.
            vbBreadth = 200 + (rgbCubeLarge ? 90 : 0) + 2 * strokeWidth;

            string bounds;
            if (buttonSize != 0)
            {
                // Keeps 8 units of margin past the shape: buttonSize 20 with no scale gives 200,
                // 200/2-8=92 is below 110 (padding 10), so shapeBase becomes 236 and the viewBox
                // is -118 -118 236 236.
                if (shapeBase / 2 - 8 < size_1_2)
                {
                    shapeBase = 2 * (size_1_2 + 8);
                }
                bounds = string.Format(CultureInfo.InvariantCulture, "<svg xmlns='http://www.w3.org/2000/svg' viewBox='{0} {0} {1} {1}'>", -shapeBase / 2, shapeBase);
            }
            else
            {
                // viewBoxWidth and viewBoxHeight end up as the pixel width and height attributes,
                // while width and height become the viewBox's own dimensions.
                int viewBoxWidth = imageSize;
                int viewBoxHeight = imageSize;
                int viewBoxMinX = -(100 + strokeWidth);
                int viewBoxMinY = viewBoxMinX;
                int width = vbBreadth;
                int height = vbBreadth;
                // Grows the viewBox by twice each shift and moves it for negative shifts, so its
                // centre is (shiftX, shiftY). For PieSlice1Of6 with padding 10, x runs -310..110
                // and y -110..310, and pixels grow from 35 to 70.
                if (ForGeoServer)
                {
                    viewBoxWidth += Math.Abs(shiftX) * viewBoxWidth / 100;
                    viewBoxHeight += Math.Abs(shiftY) * viewBoxHeight / 100;
                    width += 2 * Math.Abs(shiftX);
                    height += 2 * Math.Abs(shiftY);
                    if (shiftX < 0)
                    {
                        viewBoxMinX += shiftX * 2;
                    }
                    if (shiftY < 0)
                    {
                        viewBoxMinY += shiftY * 2;
                    }
                }
                if (ForGeoServer)
                {
                    bounds = "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' ";
                }
                else
                {
                    bounds = "<svg xmlns='http://www.w3.org/2000/svg' ";
                }
                bounds += string.Format(CultureInfo.InvariantCulture, "width='{0}' height='{1}' viewBox='{2} {3} {4} {5}'>",
                    viewBoxWidth, viewBoxHeight, viewBoxMinX, viewBoxMinY, width, height);
            }

            // Fill precedence is GeoServer placeholders, then fillOverride, then the symbol's
            // fill; without fill, lines get no fill attribute and other shapes get fill='none'.
            if (symbol.HasFill)
            {
                if (ForGeoServer)
                {
                    svgStart += FillConfigured;
                    svgStart += FillOpacityConfigured;
                }
                else if (fillOverride != null)
                {
                    svgStart += string.Format(CultureInfo.InvariantCulture, "fill='{0}' ", fillOverride.HexColor);
                    svgStart += string.Format(CultureInfo.InvariantCulture, "fill-opacity='{0}' ", fillOverride.Opacity);
                }
                else
                {
                    svgStart += string.Format(CultureInfo.InvariantCulture, "fill='{0}' ", symbol.Fill.HexColor);
                    svgStart += string.Format(CultureInfo.InvariantCulture, "fill-opacity='{0}' ", symbol.Fill.Opacity);
                }
            }
            else if (symbol.Geometry != GeometryType.Line)
            {
                svgStart += "fill='none' ";
            }

            if (symbol.HasStroke && symbol.Stroke.Weight > 0)
            {
                svgStart += string.Format(CultureInfo.InvariantCulture, "stroke='{0}' ", symbol.Stroke.HexColor);
                // Converts weight to viewBox units: weight 2, vbBreadth 220 and imageSize 35 give
                // about 18.86 units, rendered at about 3 px, i.e. 1.5 px per weight unit.
                svgStart += string.Format(CultureInfo.InvariantCulture, "stroke-width='{0}' ", symbol.Stroke.Weight * (1.5 * vbBreadth / imageSize));
                svgStart += string.Format(CultureInfo.InvariantCulture, "stroke-opacity='{0}' ", symbol.Stroke.Opacity);
            }
            else
            {
                svgStart += "stroke='none' ";
            }
            svgStart += "/>";

            // The inner wedge is drawn only for pie slices with a visible stroke, painted in the
            // stroke colour and opacity (or the fill placeholders for GeoServer) on top of the
            // outer wedge.
            if (fill != "" && symbol.HasStroke && symbol.Stroke.Weight > 0)
            {
                if (ForGeoServer)
                {
                    fill += FillConfigured;
                    fill += FillOpacityConfigured;
                }
                else
                {
                    fill += string.Format(CultureInfo.InvariantCulture, "fill='{0}' ", symbol.Stroke.HexColor);
                    fill += string.Format(CultureInfo.InvariantCulture, "fill-opacity='{0}' ", symbol.Stroke.Opacity);
                }
                fill += "/>";
                bounds += svgStart + fill;
            }
            else
            {
                bounds += svgStart;
            }

            // Three coloured faces plus a black outline, drawn last so they sit on top in the
            // lower right of the frame; the small cube stays within 10..90 by 10..100.
            if (rgbCubeSmall)
            {
                bounds += "<polygon points='50,100 10,80 10,30 50,50' fill='#FF0000'/>";
                bounds += "<polygon points='50,100 90,80 90,30 50,50' fill='#0000FF'/>";
                bounds += "<polygon points='50,50 10,30 50,10 90,30' fill='#00FF00'/>";
                bounds += "<path d='M 50,100 L 10,80 L10,30 L50,50 L90,30 L90,80 L50,100 L50,50 M 10,30 L50,10 L90,30' " +
                    "fill='none' stroke='#000000' stroke-width='5' stroke-linejoin='round'/>";
            }
            else if (rgbCubeLarge)
            {
                bounds += "<polygon points='80,190 10,150 10,50 80,80' fill='#FF0000'/>";
                bounds += "<polygon points='80,190 170,150 170,50 80,80' fill='#0000FF'/>";
                bounds += "<polygon points='80,80 10,50 80,10 170,50' fill='#00FF00'/>";
                bounds += "<path d='M 80,190 L 10,150 L10,50 L80,80 L170,50 L170,150 L80,190 L80,80 M 10,50 L80,10 L170,50' " +
                    "fill='none' stroke='#000000' stroke-width='5' stroke-linejoin='round'/>";
            }

            bounds += "</svg>";

            return bounds;
        }

        /// <summary>
        /// Path for slice sliceNumber (1-based) of totalSlices equal wedges from initialAngleRad:
        /// move to the arc start, arc with large-arc 0 and sweep 1 to the end, line to the tip,
        /// close. Coordinates are truncated to int and may be off by one unit. Slice 1 of 6 at
        /// radius 200, tip (-100,100), from -π/2 starts at y -100 and ends near (73,0).
        /// </summary>
        private static string GetSlicePath(int sliceNumber, int totalSlices, double initialAngleRad, double radius, double anchorX = 0, double anchorY = 0)
        {
            var partDegRadians = 2 * Math.PI / totalSlices;
            var initialPoint = initialAngleRad + (sliceNumber - 1) * (partDegRadians);
            var endPoint = initialPoint + (partDegRadians);

            double x1 = radius * Math.Cos(initialPoint) + anchorX;
            double y1 = radius * Math.Sin(initialPoint) + anchorY;
            double x2 = radius * Math.Cos(endPoint) + anchorX;
            double y2 = radius * Math.Sin(endPoint) + anchorY;

            return $"M{(int)x1},{(int)y1} A{(int)radius}, {(int)radius}, 0, 0, 1, {(int)x2}, {(int)y2} L {(int)anchorX}, {(int)anchorY} Z";
        }
    }
}
