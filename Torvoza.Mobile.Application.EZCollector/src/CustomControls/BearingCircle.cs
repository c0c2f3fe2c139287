/*
 * Draws a compass-style dial with SkiaSharp: four localized direction letters, a shaded circle
 * with cross lines, a large arrow for the current bearing and a smaller arrow for the initial
 * bearing. Bearings are degrees measured clockwise from the top of the view. The current-bearing
 * arrow switches from BearingOkColor to BearingWarningColor when it is 5 degrees or more from the
 * initial bearing, measured the short way round the circle. Changing either bearing, ArrowColor or
 * BearingOkColor calls InvalidateSurface, which makes SkiaSharp repaint through OnPaintSurface.
 */
using System;

using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class BearingCircle : SKCanvasView
    {
        

        public float BearingDegrees
        {
            get { return (float)GetValue(BearingDegreesProperty); }
            set { SetValue(BearingDegreesProperty, value); }
        }

        public float InitialBearingDegrees
        {
            get { return (float)GetValue(InitialBearingDegreesProperty); }
            set { SetValue(InitialBearingDegreesProperty, value); }
        }

        public Color ArrowColor
        {
            get { return (Color)GetValue(ArrowColorProperty); }
            set { SetValue(ArrowColorProperty, value); }
        }

        public Color BearingOkColor
        {
            get { return (Color)GetValue(BearingOkColorProperty); }
            set { SetValue(BearingOkColorProperty, value); }
        }

        public Color BearingWarningColor
        {
            get { return (Color)GetValue(BearingWarningColorProperty); }
            set { SetValue(BearingWarningColorProperty, value); }
        }

        public static readonly BindableProperty BearingDegreesProperty = BindableProperty.Create("BearingDegrees", typeof(float), typeof(BearingCircle), 0.0f, propertyChanged: null);
        public static readonly BindableProperty InitialBearingDegreesProperty = BindableProperty.Create("InitialBearingDegrees", typeof(float), typeof(BearingCircle), 0.0f, propertyChanged: null);
        public static readonly BindableProperty ArrowColorProperty = BindableProperty.Create("ArrowColor", typeof(Color), typeof(BearingCircle), Color.FromRgb(51, 136, 255), propertyChanged: null);
        public static readonly BindableProperty BearingOkColorProperty = BindableProperty.Create("BearingOkColor", typeof(Color), typeof(BearingCircle), Color.FromHex("#00c800"), propertyChanged: null);
        public static readonly BindableProperty BearingWarningColorProperty = BindableProperty.Create("BearingWarningColor", typeof(Color), typeof(BearingCircle), Color.FromRgb(255, 51, 51), propertyChanged: null);

        /// <summary>
        /// Threshold in degrees for the colour test in OnPaintSurface. The test is strictly
        /// less-than, so a difference exactly equal to this value already uses the warning colour.
        /// </summary>
        float maxBearingDifference = 5.0f;

        public BearingCircle()
        {
            // Requests a first paint. The bindable defaults are already in place, so the dial can
            // draw before any value is bound.
            InvalidateSurface();
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs args)
        {
            //Calculate Pixel sizes
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();

            // Ratio of canvas pixels to device-independent units, so stroke widths keep the same
            // visual thickness on dense screens. Example: a view 300 units wide rendered on 900
            // pixels gives scale 3, so the outer ring is 9 pixels thick.
            float scale = info.Width / (float)Width;
            // The halves use integer division, so on an odd pixel size the center is rounded down
            // by half a pixel.
            SKPoint DrawCenter = new SKPoint(info.Width / 2, info.Height / 2);

            // Letter height is a tenth of the canvas height. The ring radius leaves 1.2 letter
            // heights of space so the direction letters fit outside it. Example: a 400x400 canvas
            // gives StrSize 40 and DrawBorder 200 - 48 = 152.
            float StrSize = 0.1f * info.Height;
            float DrawBorder = System.Math.Min(info.Width / 2, info.Height / 2) - 1.2f * StrSize;

            //Draw Letters
            using (SKPaint paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = SKColors.Black,
                StrokeWidth = 1,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                TextSize = StrSize
            })

            {
                // Approximates one letter's width as 0.8 of its height. It is used to center the
                // top and bottom letters on the vertical axis and to keep the west letter left of
                // the ring.
                float StrOffset = 0.8f * StrSize;
                // DrawText takes the left end of the text baseline, so each y here is a baseline.
                // The north baseline sits half a letter height above the ring's top.
                canvas.DrawText(EZCollector.Resources.Language.View_GNSSPosition_North, DrawCenter.X - 0.5f * StrOffset, DrawCenter.Y - DrawBorder - 0.5f * StrSize, paint);
                canvas.DrawText(EZCollector.Resources.Language.View_GNSSPosition_East, DrawCenter.X + DrawBorder + 0.5f * StrOffset, DrawCenter.Y + 0.5f * StrSize, paint);
                // The south baseline is a full letter height below the ring's bottom, so the
                // letter hangs just under the ring.
                canvas.DrawText(EZCollector.Resources.Language.View_GNSSPosition_South, DrawCenter.X - 0.5f * StrOffset, DrawCenter.Y + DrawBorder + 1 * StrSize, paint);
                canvas.DrawText(EZCollector.Resources.Language.View_GNSSPosition_West, DrawCenter.X - DrawBorder - 1.5f * StrOffset, DrawCenter.Y + 0.5f * StrSize, paint);
            }

            //Draw orientation circle
            using (SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SkiaSharp.Views.Forms.Extensions.ToSKColor(Color.FromHex("#25282A")),
                StrokeWidth = 3 * scale
            })
            {
                canvas.DrawCircle(DrawCenter.X, DrawCenter.Y, DrawBorder, paint);
            }

            //Draw filling
            using (SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SkiaSharp.Views.Forms.Extensions.ToSKColor(Color.FromHex("#3325282A"))
            })
            {
                // Same colour as the ring, with alpha 0x33 in the #AARRGGBB form, giving a light
                // translucent fill over the same radius.
                canvas.DrawCircle(DrawCenter.X, DrawCenter.Y, DrawBorder, paint);
            }

            //Horizontal and vertical lines
            using (SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SkiaSharp.Views.Forms.Extensions.ToSKColor(Color.FromHex("#25282A")),
                StrokeWidth = 1 * scale
            })
            {
                // Vertical and horizontal diameters through the center mark the north-south and
                // east-west axes.
                canvas.DrawLine(DrawCenter.X, DrawCenter.Y - DrawBorder, DrawCenter.X, DrawCenter.Y + DrawBorder, paint);
                canvas.DrawLine(DrawCenter.X - DrawBorder, DrawCenter.Y, DrawCenter.X + DrawBorder, DrawCenter.Y, paint);
            }

            //Draw current bearing arrow
            float diff = System.Math.Abs(InitialBearingDegrees - BearingDegrees);
            // The absolute difference is folded into 0..180 so that bearings on either side of
            // north compare correctly. Example: initial 358 and current 3 give 355, folded to 5.
            // That is not below 5, so the warning colour is used.
            diff = diff > 180 ? 360.0f - diff : diff;
            Color BearingColor = diff < maxBearingDifference ? BearingOkColor : BearingWarningColor;

            using (SKPath path = new SKPath())
            {
                using (SKPaint paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = SkiaSharp.Views.Forms.Extensions.ToSKColor(BearingColor)
                })
                {
                    //Point 1
                    double rad = BearingDegrees * System.Math.PI / 180.0;
                    // The tip lies on the ring at the bearing angle. Sin gives the x offset and
                    // minus cos the y offset because screen y grows downward, so 0 degrees points
                    // up and 90 points right.
                    float Px = (float)(DrawCenter.X + DrawBorder * System.Math.Sin(rad));
                    float Py = (float)(DrawCenter.Y - DrawBorder * System.Math.Cos(rad));
                    path.MoveTo(Px, Py);

                    //Point 2
                    rad = rad + System.Math.PI / 2;
                    // The base corners lie at 0.3 of the radius, perpendicular to the bearing on
                    // each side of the center. The triangle therefore runs from a base through the
                    // center out to the tip on the ring.
                    Px = (float)(DrawCenter.X + 0.3 * DrawBorder * System.Math.Sin(rad));
                    Py = (float)(DrawCenter.Y - 0.3 * DrawBorder * System.Math.Cos(rad));
                    path.LineTo(Px, Py);

                    //Point 3
                    rad = rad - System.Math.PI;
                    // Subtracting pi from the +90 degree angle gives the opposite perpendicular,
                    // which is the second base corner.
                    Px = (float)(DrawCenter.X + 0.3 * DrawBorder * System.Math.Sin(rad));
                    Py = (float)(DrawCenter.Y - 0.3 * DrawBorder * System.Math.Cos(rad));
                    path.LineTo(Px, Py);

                    //Close path
                    path.Close();

                    canvas.Save();
                    canvas.DrawPath(path, paint);
                    canvas.Restore();
                }
            }

            //Draw Green Arrow
            using (SKPath path = new SKPath())
            {
                // This smaller arrow for the initial bearing is always drawn in BearingOkColor. It
                // is drawn after the current-bearing arrow, so it lies on top wherever the two
                // overlap.
                using (SKPaint paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = SkiaSharp.Views.Forms.Extensions.ToSKColor(BearingOkColor)
                })
                {
                    //Point 1
                    double rad = InitialBearingDegrees * System.Math.PI / 180.0;
                    float Px = (float)(DrawCenter.X + DrawBorder * System.Math.Sin(rad));
                    float Py = (float)(DrawCenter.Y - DrawBorder * System.Math.Cos(rad));
                    path.MoveTo(Px, Py);

                    //Point 2
                    double offsetx = 0.5 * DrawBorder * System.Math.Sin(rad);
                    double offsety = -0.5 * DrawBorder * System.Math.Cos(rad);
                    rad = rad + System.Math.PI / 2;
                    Px = (float)(DrawCenter.X + offsetx + 0.15 * DrawBorder * System.Math.Sin(rad));
                    Py = (float)(DrawCenter.Y + offsety - 0.15 * DrawBorder * System.Math.Cos(rad));
                    path.LineTo(Px, Py);

                    //Point 3
                    rad = rad - System.Math.PI;
                    Px = (float)(DrawCenter.X + offsetx + 0.15 * DrawBorder * System.Math.Sin(rad));
                    Py = (float)(DrawCenter.Y + offsety - 0.15 * DrawBorder * System.Math.Cos(rad));
                    path.LineTo(Px, Py);

                    //Close path
                    path.Close();

                    canvas.Save();
                    canvas.DrawPath(path, paint);
                    canvas.Restore();
                }
            }
        }
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // InvalidateSurface asks SkiaSharp to call OnPaintSurface again. Only the property
            // names listed here trigger that repaint.
            if(propertyName == BearingDegreesProperty.PropertyName || propertyName == ArrowColorProperty.PropertyName || propertyName == InitialBearingDegreesProperty.PropertyName || propertyName == BearingOkColorProperty.PropertyName)
            {
                if (this != null)
                {
                    this.InvalidateSurface();
                }
            }
        }
    }
}
