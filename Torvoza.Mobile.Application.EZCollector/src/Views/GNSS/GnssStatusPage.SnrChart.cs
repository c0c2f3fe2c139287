/*
 * Draws a satellite signal-strength bar chart on a SkiaSharp canvas from the view model's
 * SkyPlotList. Each satellite above the horizon gets one bar, colored by GetConstelColor, with its
 * PRN number below it, and each constellation's name is printed once beneath its first bar. The
 * paint handler copies and filters the list, sorts it by PrnSNODisplayOrder, draws three
 * gridlines, then draws bars against a ceiling of 50. A second method removes the page's handler
 * from the view model's PropertyChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Torvoza.Mobile.Library.GNSSDriver;
using Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS;
using SkiaSharp.Views.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.GNSS
{
    public partial class GnssStatusPage : ContentPage
    {
        void SKCanvasView_PaintSurface2(object sender, SKPaintSurfaceEventArgs e)
        {
            SkiaSharp.SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(SkiaSharp.SKColors.White);
            // The view's Width is in layout units while the clip bounds are in canvas pixels, so
            // their ratio becomes scalefact. For example, a Width of 360 with a clip width of 1080
            // gives 3. If the view has no width yet (1 or less), scalefact stays 1.
            double origw = m_SNRCanvas.Width;
            SkiaSharp.SKRect rt = new SkiaSharp.SKRect();

            if (canvas.GetLocalClipBounds(out rt))
            {
                float skw = rt.Width;
                float skh = rt.Height;
                float scalefact = 1.0f;

                if (origw != skw && origw > 1)
                {
                    scalefact = (float)(skw / origw);
                }

                float width = skw;
                float height = skh;

                // Sizes grow 1.5 times on non-phone idioms. On a phone at scale 3 the small font
                // is 21 and the stroke is 3.
                float smallFontSize = 7 * scalefact * ((Device.Idiom == TargetIdiom.Phone) ? 1 : 1.5f);
                float strokeWidth = 1 * scalefact * ((Device.Idiom == TargetIdiom.Phone) ? 1 : 1.5f);
                // The stroke never drops below one pixel, even when scalefact is below 1.
                if (strokeWidth < 1.0f)
                {
                    strokeWidth = 1.0f;
                }

                SkiaSharp.SKColor axismain = SkiaSharp.SKColors.RoyalBlue;

                SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint
                {
                    IsAntialias = true,
                    Style = SkiaSharp.SKPaintStyle.Stroke,
                    Color = SkiaSharp.SKColors.LightGray,
                    StrokeWidth = strokeWidth,
                    Typeface = SkiaSharp.SKTypeface.FromFamilyName("Arial"),
                    TextSize = smallFontSize * 1.6f
                };

                SkiaSharp.SKPaint cleaner = new SkiaSharp.SKPaint
                {
                    IsAntialias = true,
                    Style = SkiaSharp.SKPaintStyle.Fill,
                    Color = SkiaSharp.SKColors.White,
                    StrokeWidth = 1,
                    Typeface = SkiaSharp.SKTypeface.FromFamilyName("Arial"),
                    TextSize = smallFontSize * 1.5f
                };

                SkiaSharp.SKPaint fontForValues = new SkiaSharp.SKPaint
                {
                    IsAntialias = true,
                    Style = SkiaSharp.SKPaintStyle.Fill,
                    Color = SkiaSharp.SKColors.Black,
                    TextSize = smallFontSize * 2,
                    Typeface = SkiaSharp.SKTypeface.FromFamilyName("Arial"),
                    TextAlign = SkiaSharp.SKTextAlign.Left
                };

                float barchartY = 0.0f;
                float barchartHeight = skh;

                // The left margin holds the "0/20/40" axis labels and is 1.6 times the value font
                // size, which is itself twice smallFontSize.
                float rightmostBarX = fontForValues.TextSize * 1.6f;
                float graphWidth = width - 2 * 5 * scalefact;
                // This 48-slot width is only a starting value, because it is recomputed from the
                // satellite count once the list is known.
                float barwidth = (graphWidth - rightmostBarX) / 48;

                float barchartviewHeight = barchartHeight - barchartY;
                if (m_ViewModel != null)
                {
                    if (m_ViewModel.SkyPlotList != null)
                    {
                        // Building a new List copies the current elements, so the filter loop
                        // walks a snapshot rather than the view model's list.
                        List<SkyPlotInfo4Display> tempall = new List<SkyPlotInfo4Display>(m_ViewModel.SkyPlotList);
                        List<PRNInfoForSkyPlot> tempallProcessed = new List<PRNInfoForSkyPlot>();
                        foreach (SkyPlotInfo4Display obj in tempall)
                        {
                            // Satellites at or below 0.1 degrees of elevation, and those of
                            // Unknown constellation, get no bar.
                            if ((obj.ElevationDeg > 0.1) && (obj.Constel != Constellation.Unknown))
                            {
                                PRNInfoForSkyPlot info = new PRNInfoForSkyPlot  
                                {
                                    constel = obj.Constel,
                                    PRN = obj.PrnNumber.ToString("D2"),
                                    PRNNumber = obj.PrnNumber,
                                    SNo = obj.SNR
                                };
                                tempallProcessed.Add(info);
                            }
                        }

                        List<PRNInfoForSkyPlot> sortedprns = tempallProcessed.OrderBy(o => o.PrnSNODisplayOrder).ToList();
                        // At least 20 slots are used, so a few satellites don't get very wide
                        // bars. With a 600 px span, 8 satellites still get 30 px each, while 30
                        // satellites get 20 px.
                        barwidth = (graphWidth - rightmostBarX) / ((sortedprns.Count < 20) ? 20 : sortedprns.Count);
                        SkiaSharp.SKPaint fontPRNNos = new SkiaSharp.SKPaint
                        {
                            IsAntialias = true,
                            Style = SkiaSharp.SKPaintStyle.Fill,
                            Color = axismain,
                            TextSize = barwidth * 0.5f,
                            TextAlign = SkiaSharp.SKTextAlign.Center
                        };

                        SkiaSharp.SKPaint fontForLabels = new  SkiaSharp.SKPaint
                        {
                            IsAntialias = true,
                            Style = SkiaSharp.SKPaintStyle.Fill,
                            Color = axismain,
                            TextSize = barwidth * 0.5f,
                            TextAlign = SkiaSharp.SKTextAlign.Left
                        };

                        // Below the bars there is room for two text rows, the PRN numbers and the
                        // constellation names, each half a bar wide in text size plus 20% spacing.
                        float textHeightPRN = 2 * fontPRNNos.TextSize * 1.2f;
                        float barchartdataheight = barchartviewHeight - textHeightPRN;
                        float StartGraphAxis = barchartHeight - textHeightPRN;
                        float EndGraphAxis = barchartHeight;
                        // On the 0 to 50 scale, 20 sits at 0.4 and 40 at 0.8 of the data height,
                        // which is why the labels below read "20" and "40".
                        float HalfGraphAxis = StartGraphAxis - 0.4f * barchartdataheight;
                        float OneFifthGraphAxis = StartGraphAxis - 0.8f * barchartdataheight;
                        canvas.DrawLine( rightmostBarX, StartGraphAxis, graphWidth, StartGraphAxis, paint);
                        canvas.DrawLine( rightmostBarX, HalfGraphAxis, graphWidth, HalfGraphAxis, paint);
                        canvas.DrawLine( rightmostBarX, OneFifthGraphAxis, graphWidth, OneFifthGraphAxis, paint);

                        // Each label is shifted left of the margin by roughly its width, so "0"
                        // moves half as far as the two-digit labels, and it is lowered by about a
                        // third of the text size to center it on its line.
                        canvas.DrawText("0", rightmostBarX - 0.5f * fontForValues.TextSize * 1.2f, StartGraphAxis + fontForValues.TextSize / 2.4f, fontForValues);
                        canvas.DrawText("20", rightmostBarX - fontForValues.TextSize * 1.2f, HalfGraphAxis + fontForValues.TextSize / 2.4f, fontForValues);
                        canvas.DrawText("40", rightmostBarX - fontForValues.TextSize * 1.2f, OneFifthGraphAxis + fontForValues.TextSize / 2.4f, fontForValues);
                        int constelNameShowBits = 0;
                        int barCount = 0;
                        float xLabelMax = 0;
                        foreach (PRNInfoForSkyPlot info in sortedprns)
                        {
                            float val = info.SNo;

                            // SNR is clamped to the range 0 to 50, so a bar never grows past the
                            // top of the data area.
                            if (val < 0.0f)
                            {
                                val = 0.0f;
                            }

                            if (val > 50)
                            {
                                val = 50;
                            }

                            float hleft = barCount * barwidth + rightmostBarX;
                            float hright = ((barCount + 1 )* barwidth - 1) + rightmostBarX;
                            // Bar height is proportional to the clamped SNR. For example, 35 with
                            // a data height of 200 gives 140.
                            float actualred = (((val >  50) ? 50 : val) / 50) * (barchartdataheight);

                            cleaner.StrokeWidth = 1;
                            // The bar's bottom, height minus textHeightPRN, is the same y as the
                            // zero gridline, because barchartHeight equals the canvas height.
                            SkiaSharp.SKRect rect = new SkiaSharp.SKRect(hleft, height - textHeightPRN - actualred, hright, height - textHeightPRN);
                            cleaner.Color = axismain;
                            // The bar is first filled in the axis color, and a rectangle inset by
                            // one pixel is then filled in the constellation color, which leaves a
                            // one-pixel border.
                            canvas.DrawRect(rect, cleaner);

                            SkiaSharp.SKRect rect2 = rect;
                            rect2.Inflate(-1, -1);

                            cleaner.Color = GetConstelColor(info.constel);
                            canvas.DrawRect(rect2, cleaner);

                            fontPRNNos.Color = GetConstelColor(info.constel);
                            canvas.DrawText(info.PRNNumber.ToString("D2"), hleft + barwidth / 2, height - (textHeightPRN - fontPRNNos.TextSize), fontPRNNos);
                            // Constellation value n uses bit n-1 of the mask, so each
                            // constellation's name is drawn only at its first bar in sorted order.
                            if ((constelNameShowBits & (1 << ((int)info.constel - 1))) == 0)
                            {
                                // xLabelMax marks where the previous name ended. If that end
                                // overlaps this bar, the name moves right to the next whole bar
                                // boundary. For example, with bars 30 wide, an end at 125 and
                                // hleft at 90, the difference is 35, which rounds up to 2 bars, so
                                // the name goes at 150.
                                if ((xLabelMax < hleft))
                                {
                                    xLabelMax = hleft;
                                }
                                else
                                {
                                    float difference = xLabelMax - hleft;
                                    xLabelMax = hleft + (float)Math.Ceiling(difference / barwidth) * barwidth;
                                }

                                fontForLabels.Color = GetConstelColor(info.constel);
                                canvas.DrawText(GetConstelString(info.constel), xLabelMax, height - (textHeightPRN - 2 * fontPRNNos.TextSize), fontForLabels);
                                constelNameShowBits |= (1 << ((int)info.constel - 1));
                                // The name's width is estimated as character count times 0.7 times
                                // the text size, since the text is not measured.
                                xLabelMax += GetConstelString(info.constel).Count() * fontForLabels.TextSize * 0.7f; // to make it a bit closer to bar
                            }
                            barCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called before the page leaves the navigation stack, so the view model stops raising
        /// PropertyChanged into this page.
        /// </summary>
        public void CleanupBeforePop()
        {
            m_ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
    }
}
