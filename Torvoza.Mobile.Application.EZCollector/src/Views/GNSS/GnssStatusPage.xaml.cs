/*
 * Shows a GNSS status page whose sky plot is drawn with SkiaSharp from a view model obtained
 * through ViewModelManager. The view model's PropertyChanged events are marshalled to the main
 * thread. They either trigger a redraw of the sky-plot and SNR canvases or show and fade the alarm
 * backgrounds. OnAppearing and OnDisappearing keep a shared on-screen flag in step with the view
 * model's IsPresentOnScreen, so redraws happen only while the page is visible. On the first
 * appearance, the page checks location and Bluetooth and can prompt the user to open the device
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Library.GNSSDriver;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.GNSS
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GnssStatusPage : ContentPage
    {
        /// <summary>
        /// Shared view model that serves as the binding context; it is assigned once in the
        /// constructor and its change events drive all redraws and alarm animations.
        /// </summary>
        private readonly GnssStatusViewModel m_ViewModel;
        /// <summary>
        /// Cleared on the first OnAppearing so the location and Bluetooth prompts run only once per
        /// page instance.
        /// </summary>
        private bool m_FirstTimeLoad = true;
        /// <summary>
        /// Localized constellation prefixes and sky-plot captions, cached once by Initialize before
        /// the page is built.
        /// </summary>
        private string m_strConstelGPS;
        private string m_strConstelGlonass;
        private string m_strConstelSBAS;
        private string m_strConstelBeidou;
        private string m_strConstelGalileo;
        private string m_strConstelQZSS;
        private string m_strConstelUnknown;
        private string m_strUsed;
        private string m_strTotal;
        private string m_strPDOP;
        private string m_strHDOP;
        private string m_strSignalStrength;
        /// <summary>
        /// True between OnAppearing and OnDisappearing; read through PresentOnScreen to skip canvas
        /// redraws while the page is hidden.
        /// </summary>
        private bool m_boAppeared = false;
        private bool PresentOnScreen => m_boAppeared;
        /// <summary>
        /// Full or abbreviated caption for ellipsoidal height, switched by OnSizeAllocated on UWP.
        /// </summary>
        private string m_EllHeightLabel = Language.View_GNSSPosition_EllHeight;
        public string EllHeightLabel
        {
            get => m_EllHeightLabel;
            set
            {
                // Notification is raised only when the text differs, so repeated size allocations
                // in the same width class produce no change events.
                var hasChanged = m_EllHeightLabel != value;
                m_EllHeightLabel = value;
                if (hasChanged){OnPropertyChanged();}
            }
        }

        /// <summary>
        /// Full or abbreviated caption for horizontal accuracy, switched together with
        /// EllHeightLabel.
        /// </summary>
        private string m_HorAccLabel = Language.View_GNSSPosition_HorizontalAcc;
        public string HorAccLabel
        {
            get => m_HorAccLabel;
            set
            {
                var hasChanged = m_HorAccLabel != value;
                m_HorAccLabel = value;
                if (hasChanged){OnPropertyChanged();}
            }
        }
        
        /// <summary>
        /// Initialize runs first so the cached strings exist before anything draws. UpdateSize must
        /// follow InitializeComponent, which creates the named elements it sets.
        /// </summary>
        public GnssStatusPage()
        {
            Initialize();
            InitializeComponent();
            m_ViewModel = ViewModelManager.GetGnssStatusViewModel();
            BindingContext = m_ViewModel;
            m_ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            UpdateSize();
        }
        
        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);
            // Only UWP switches captions by width: below 400 units both labels use their
            // abbreviated forms, at 400 or more the full forms.
            if (Device.RuntimePlatform == Device.UWP) {
                if (width < 400) {
                    EllHeightLabel = Language.View_GNSSPosition_EllHeight_Abbr;
                    HorAccLabel = Language.View_GNSSPosition_HorizontalAcc_Abbr;
                }
                else{
                    EllHeightLabel = Language.View_GNSSPosition_EllHeight;
                    HorAccLabel = Language.View_GNSSPosition_HorizontalAcc;
                }
            }
            UpdateSize();
        }

        /// <summary>
        /// Sets the sky-plot row height from the display dimension chosen by rotation, converted
        /// from pixels to units by dividing by Density, minus a fixed 44. Example: 1080 px at
        /// density 2.75 gives about 392.7, so the row becomes about 348.7.
        /// </summary>
        private void UpdateSize(){
            double screenHeight = DeviceDisplay.MainDisplayInfo.Width;
            if (DeviceDisplay.MainDisplayInfo.Rotation == DisplayRotation.Rotation90 || DeviceDisplay.MainDisplayInfo.Rotation == DisplayRotation.Rotation270) {
                screenHeight = DeviceDisplay.MainDisplayInfo.Height;
            }
            rowHeightForSkyPlot.Height = screenHeight/DeviceDisplay.MainDisplayInfo.Density - 44;
        }

        private void Initialize()
        {
            m_strConstelGPS = Language.View_SkyPlot_Const_Prefix_GPS;
            m_strConstelGlonass = Language.View_SkyPlot_Const_Prefix_GLONASS;
            m_strConstelSBAS = Language.View_SkyPlot_Const_Prefix_SBAS;
            m_strConstelBeidou = Language.View_SkyPlot_Const_Prefix_BEIDOU;
            m_strConstelGalileo = Language.View_SkyPlot_Const_Prefix_Galileo;
            m_strConstelQZSS = Language.View_SkyPlot_Const_Prefix_QZSS;
            m_strConstelUnknown = Language.View_SkyPlot_Const_Prefix_Unknown;
            m_strUsed = Language.View_SkyPlot_UsedSatellites;
            m_strTotal = Language.View_SkyPlot_TotalSatellites;
            m_strPDOP = Language.View_SkyPlot_PDOP;
            m_strHDOP = Language.View_SkyPlot_HDOP;
            m_strSignalStrength = Language.View_SkyPlot_SignalStrength;
        }
        
        /// <summary>
        /// Marks the page visible for both itself and the view model, then on first load only
        /// checks the services the configured GNSS connection needs.
        /// </summary>
        protected override async void OnAppearing()
        {
            // This should be called when the page is displayed
            base.OnAppearing();
            m_boAppeared = true;
            if(m_ViewModel != null) {
                m_ViewModel.IsPresentOnScreen = true;
            }
            if (m_FirstTimeLoad) {
                // The flag is cleared before the first await, so an OnAppearing that arrives while
                // an alert is open does not start a second round of prompts.
                m_FirstTimeLoad = false;
                var AppSettings = Mobile.Application.EZCollector.Settings.Application.Singleton();
                // On UWP the location check is asynchronous and prompts whatever the connection
                // type; on other platforms it prompts only when the receiver is the internal API,
                // with a separate message for iOS.
                if (Device.RuntimePlatform == Device.UWP) {
                    bool isLocationEnabled = await DependencyService.Get<IDeviceSettings>().IsLocationEnabledAsync();;
                    if (!isLocationEnabled) {
                        bool answer = await DisplayAlert(Language.Alert_Location_Needed, Language.Alert_Location_GoToSettings_UWP, Language.Alert_LocationSettings, Language.Alert_GenericCancel);
                        // Settings are opened only when the user picks the accept button of the
                        // alert.
                        if (answer) {
                            DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                        }
                    }
                }
                else{
                    if (!DependencyService.Get<IDeviceSettings>().IsLocationEnabled() && AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI) {
                        string txtAlert = Language.Alert_Location_GoToSettings;
                        if (Device.RuntimePlatform == Device.iOS) {
                            txtAlert = Language.Alert_Location_GoToSettings_iOS;
                        }
                        bool answer = await DisplayAlert(Language.Alert_Location_Needed, txtAlert, Language.Alert_LocationSettings, Language.Alert_GenericCancel);
                        if (answer) {
                            DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                        }
                    }
                }
                // The Bluetooth prompt appears only for a Bluetooth connection; UWP again uses the
                // asynchronous check.
                if (Device.RuntimePlatform == Device.UWP) {
                    if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth) {
                        bool isBlueToothEnabled = await DependencyService.Get<IDeviceSettings>().IsBluetoothEnabledAsync();;
                        if (!isBlueToothEnabled) {
                            bool answer = await DisplayAlert(Language.Alert_Bluetooth_Needed, Language.Alert_Bluetooth_GoToSettings, Language.Alert_GenericOK, Language.Alert_GenericCancel );
                            if (answer) {
                                DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
                            }
                        }
                    }
                }
                else{
                    if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth && !DependencyService.Get<IDeviceSettings>().IsBluetoothEnabled()) {
                        bool answer = await DisplayAlert(Language.Alert_Bluetooth_Needed, Language.Alert_Bluetooth_GoToSettings, Language.Alert_GenericOK, Language.Alert_GenericCancel );
                        if (answer) {
                            DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the alarm editor unless one is already on top of the navigation stack, so
        /// repeated taps do not stack duplicate copies.
        /// </summary>
        private async void AlarmSettings_Tapped(object sender, EventArgs e) {
            var navStack = Navigation.NavigationStack;
            if (!(navStack.Count > 0 && navStack[navStack.Count - 1].GetType() == typeof(AlarmDopEditView))) {
                await Navigation.PushAsync(new AlarmDopEditView());
            }
        }
        
        /// <summary>
        /// Same guard as AlarmSettings_Tapped, applied to the GNSS device page.
        /// </summary>
        private async void PPWarning_Tapped(object sender, EventArgs e) {
            var navStack = Navigation.NavigationStack;
            if (!(navStack.Count > 0 && navStack[navStack.Count - 1].GetType() == typeof(GNSSDevicePage))) {
                await Navigation.PushAsync(new GNSSDevicePage());
            }
        }
        
        /// <summary>
        /// Clears the visibility flag so pending sky-plot updates no longer invalidate the canvases
        /// while the page is hidden.
        /// </summary>
        protected override void OnDisappearing()
        {
            // This should be called when the page is closed
            base.OnDisappearing();
            m_boAppeared = false;
            if(m_ViewModel != null) {
                m_ViewModel.IsPresentOnScreen = false;
            }
        }
         

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The view model may raise events off the UI thread, so every reaction is posted to
            // the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.PropertyName == nameof(m_ViewModel.SkyPlotList))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Visibility is read when the posted redraw runs, not when the event was
                        // raised.
                        if (PresentOnScreen)
                        {
                            m_SkyPlotCanvas.InvalidateSurface();
                            m_SNRCanvas.InvalidateSurface();
                        }
                    });
                }
                else if(e.PropertyName == nameof(m_ViewModel.HasHorizAccuracyAlarm)) {
                    // A fade still running from an earlier clear would keep lowering the opacity
                    // after it is set to 1, so animations are cancelled first. Each alarm then
                    // shows at once or fades out over 1000 ms.
                    bckdColorHorizAcc.CancelAnimations();
                    if(m_ViewModel.HasHorizAccuracyAlarm) {
                        bckdColorHorizAcc.Opacity = 1.0f;
                    }
                    else {
                        bckdColorHorizAcc.FadeTo(0, 1000);
                    }
                }
                else if(e.PropertyName == nameof(m_ViewModel.HasNbsatAlarm)) {
                    bckdColorNbSat.CancelAnimations();
                    if(m_ViewModel.HasNbsatAlarm) {
                        bckdColorNbSat.Opacity = 1.0f;
                    }
                    else {
                        bckdColorNbSat.FadeTo(0, 1000);
                    }
                }
                else if(e.PropertyName == nameof(m_ViewModel.HasPDOPAlarm)) {
                    bckdColorPDOP.CancelAnimations();
                    if(m_ViewModel.HasPDOPAlarm) {
                        bckdColorPDOP.Opacity = 1.0f;
                    }
                    else {
                        bckdColorPDOP.FadeTo(0, 1000);
                    }
                }
                else if(e.PropertyName == nameof(m_ViewModel.HasHDOPAlarm)) {
                    bckdColorHDOP.CancelAnimations();
                    if(m_ViewModel.HasHDOPAlarm) {
                        bckdColorHDOP.Opacity = 1.0f;
                    }
                    else {
                        bckdColorHDOP.FadeTo(0, 1000);
                    }
                }
            });
        }
        
        /// <summary>
        /// Maps each constellation to a fixed dot color; Unknown and any unlisted value fall back
        /// to slate gray.
        /// </summary>
        private SKColor GetConstelColor(Constellation constel) {
            switch (constel) {
                case Constellation.GPS:
                    return SKColor.Parse("#483df6");
                case Constellation.GLONASS:
                    return SKColor.Parse("#40b5bc");
                case Constellation.SBAS:
                    return SKColor.Parse("#051e28");
                case Constellation.BEIDOU:
                    return SKColor.Parse("#86759f");
                case Constellation.Galileo:
                    return SKColor.Parse("#3a8841");
                case Constellation.QZSS:
                    return SKColors.Azure;
                default:
                    return SKColors.SlateGray;
            }
        }
        /// <summary>
        /// English constellation names; any value not listed gives an empty string.
        /// </summary>
        private string GetConstelString(Constellation constel) {
            switch (constel) {
                case Constellation.GPS:
                    return "GPS";
                case Constellation.GLONASS:
                    return "GLONASS";
                case Constellation.SBAS:
                    return "SBAS";
                case Constellation.BEIDOU:
                    return "BeiDou";
                case Constellation.Galileo:
                    return "Galileo";
                case Constellation.QZSS:
                    return "QZSS";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Draws str1 above str2, each centred horizontally on the wider of the two. Example:
        /// widths 40 and 20 give str2 an extra offset of 10. With right alignment, X is the right
        /// edge, so drawing starts at X minus the wider width.
        /// </summary>
        private void DisplayTwoLineOfText(string str1, string str2, float X, float Y, HorDir hd, VerDir vd, SKPaint Paint, SKCanvas canvas) {
            var MeasurementOfStr1 = new SKRect();
            var MeasurementOfStr2 = new SKRect();
            Paint.MeasureText(str1, ref MeasurementOfStr1);
            Paint.MeasureText(str2, ref MeasurementOfStr2);
            float str1Width = MeasurementOfStr1.Width;
            float str2Width = MeasurementOfStr2.Width;
            var strWidth = Math.Max(str1Width, str2Width);
            float extraX1 = 0f;
            float extraX2 = 0f;
            if (str1Width > str2Width) {
                extraX2 = (str1Width - str2Width) / 2f;
            }
            else {
                extraX1 = (str2Width - str1Width) / 2f;
            }
            float newx = X;
            if (hd == HorDir.right) {
                newx = newx - strWidth;
            }
            float lowerLine;
            float upperLine;
            // With top alignment, Y is the top edge: str1's baseline is one text height below Y
            // and str2's baseline is 1.3 of its height lower. With bottom alignment, str2's
            // baseline is at Y and str1 sits 1.3 of str2's height above it.
            if (vd == VerDir.top) {
                lowerLine = Y +  MeasurementOfStr1.Height;
                upperLine = lowerLine + MeasurementOfStr2.Height * 1.3f;
            }
            else
            {
                upperLine = Y;
                lowerLine = upperLine - 1.3f * MeasurementOfStr2.Height;
            }
            canvas.DrawText(str1, newx + extraX1, lowerLine, Paint);
            canvas.DrawText(str2, newx + extraX2, upperLine, Paint);
        }

        /// <summary>
        /// Builds a label from the localized constellation prefix followed by the PRN as plain
        /// decimal, so PRN 7 gives the prefix then 7, without the two-digit padding used on the sky
        /// plot.
        /// </summary>
        private string strGetPRNWithConstel(SkyPlotInfo4Display prnInfo) {
            string constel;
            switch (prnInfo.Constel) {
                case Constellation.GPS:
                    constel = m_strConstelGPS;
                    break;
                case Constellation.GLONASS:
                    constel = m_strConstelGlonass;
                    break;
                case Constellation.SBAS:
                    constel = m_strConstelSBAS;
                    break;
                case Constellation.BEIDOU:
                    constel = m_strConstelBeidou;
                    break;
                case Constellation.Galileo:
                    constel = m_strConstelGalileo;
                    break;
                case Constellation.QZSS:
                    constel = m_strConstelQZSS;
                    break;
                default:
                    constel = m_strConstelUnknown;
                    break;
            }
            return constel+prnInfo.PrnNumber.ToString();
        }
        /// <summary>
        /// Paints the sky plot: range rings, a cross, the total-satellite caption and one coloured
        /// dot with a PRN label for each satellite above the horizon.
        /// </summary>
        private void SKCanvasView_PaintSurface1(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
	        canvas.Clear(SKColors.White);
            double viewWidth = m_SkyPlotCanvas.Width;
            SKRect clipRect = new SKRect();
	        // Nothing is drawn beyond the white background when the clip bounds are empty.
	        if(canvas.GetLocalClipBounds(out clipRect)) {
                var imageWidth = clipRect.Width;
                var imageHeight = clipRect.Height;
                float displayCoef = 1.0f;
                // displayCoef is pixels per view unit, used to scale font sizes. Example: a 1000
                // px canvas in a 400-unit view gives 2.5; a width of 1 or less keeps 1.
                if (viewWidth != imageWidth && viewWidth > 1) {
                    displayCoef = (float)(imageWidth / viewWidth);
                }
		        // Padding is 5% of the smaller canvas side. Example: 400 x 600 px gives min(20,
		        // 30) = 20, so radius = (400 - 3.5 * 20) / 2 = 165.
		        float paddingWidth = imageWidth * 0.05f;
		        float paddingHeight = imageHeight * 0.05f;
                float padding = paddingWidth < paddingHeight ? paddingWidth : paddingHeight;
                float heightUsed = imageWidth;
                float widthUsed = imageWidth - padding;
		        float Middle_Width = imageWidth / 2.0f;
		        float Middle_Height = heightUsed / 2.0f;
		        float radius1 = (imageWidth - 3.5f * padding) / 2;
		        float radius2 = (heightUsed - 3.5f * padding) / 2;
		        float radius = radius1;
		        if(radius2 < radius)
			        radius = radius2;
                // Base font is 7 units scaled to pixels, and 1.5 times larger on non-phone idioms;
                // the other text and dot sizes are multiples of it.
                float newFontSize = 7.0f*displayCoef * (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? 1.0f : 1.5f);
                // Stroke width grows with the plot, one pixel per 90 pixels of radius, but never
                // below 1.
                float strokeWidth = radius / 90f;
                if (strokeWidth < 1.0f) {
                    strokeWidth = 1.0f;
                }
		        var paint_dark = new SKPaint
		        {
			        IsAntialias = true,
			        Style = SKPaintStyle.Stroke,
			        Color = SKColors.LightGray,
			        StrokeWidth = strokeWidth,
			        Typeface = SKTypeface.FromFamilyName("Arial"),
			        TextSize = newFontSize*1.6f
		        };
		        var satellitePaint = new SKPaint
		        {
			        IsAntialias = true,
			        Style = SKPaintStyle.Fill,
			        Color = SKColors.White,
			        StrokeWidth = 1.0f,
			        Typeface = SKTypeface.FromFamilyName("Arial"),
			        TextSize = newFontSize*1.5f
		        };
                var text_paint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    Color = SKColors.Black,
                    TextSize = newFontSize*2.0f,
                    Typeface = SKTypeface.FromFamilyName("Arial"),
                    TextAlign = SKTextAlign.Left
                };
		        // Because distance from the centre is linear in elevation, the three rings mark 0,
		        // 30 and 60 degrees of elevation, and the centre marks 90.
		        canvas.DrawCircle(Middle_Width, Middle_Height, radius, paint_dark);
		        canvas.DrawCircle(Middle_Width, Middle_Height, radius/3*2, paint_dark);
		        canvas.DrawCircle(Middle_Width, Middle_Height, radius/3, paint_dark);
		        canvas.DrawLine(Middle_Width - radius, Middle_Height, Middle_Width + radius, Middle_Height, paint_dark);
		        canvas.DrawLine(Middle_Width, Middle_Height - radius, Middle_Width, Middle_Height + radius, paint_dark);
                if (m_ViewModel != null) {
                    // The total caption is drawn only for a non-empty count, right-aligned and
                    // bottom-aligned inside the padding at the lower right.
                    if (m_ViewModel.SatellitesTotal != "") {
                        DisplayTwoLineOfText(m_strTotal, m_ViewModel.SatellitesTotal, widthUsed, heightUsed - padding, HorDir.right, VerDir.bottom, text_paint, canvas);
                    }
                }
                if (m_ViewModel != null && m_ViewModel.SkyPlotList != null) {
                    // The loop runs over its own copy of the view model's list, not the list
                    // itself.
                    List<SkyPlotInfo4Display> tempSkyPlotList = new List<SkyPlotInfo4Display>(m_ViewModel.SkyPlotList);
                    var allConstelList = new List<PRNInfoForSkyPlot>();
                    foreach (SkyPlotInfo4Display tempSkyPlotInfo4Display in tempSkyPlotList) {
                        double azimuth = tempSkyPlotInfo4Display.AzimuthDeg;
                        double eleva = tempSkyPlotInfo4Display.ElevationDeg;
                        // Satellites at or below 0.1 degrees of elevation, and those of unknown
                        // constellation, are not plotted.
                        if (eleva > 0.1 && tempSkyPlotInfo4Display.Constel != Constellation.Unknown) {
                            // Elevation maps linearly to distance from the centre, and azimuth is
                            // measured clockwise from north at the top. Example: radius 90,
                            // elevation 30 and azimuth 90 give len 60, x = 60 and y = 0, a dot to
                            // the right of the centre.
                            double len = radius - (radius/90 * eleva);
                            double angle = (azimuth / 180) * Math.PI;
                            double sin1 = Math.Sin(angle);
                            double cos1 = Math.Cos(angle);
                            
                            double x = sin1 * len;
                            double y = -cos1 * len;

                            var prnInfo4Skyplot = new PRNInfoForSkyPlot() {
                                X = Middle_Width + (float)x,
                                Y = Middle_Height + (float)y,
                                constel = tempSkyPlotInfo4Display.Constel,
                                PRN  = tempSkyPlotInfo4Display.PrnNumber.ToString("D2"),
                                PRNNumber = tempSkyPlotInfo4Display.PrnNumber,
                                SNo = tempSkyPlotInfo4Display.SNR
                            };
                            allConstelList.Add(prnInfo4Skyplot);
                        }
                    }
                    // Satellites are sorted by PrnCircleDisplayOrder before drawing, so those
                    // later in that order are painted over earlier ones.
                    var allConstelListFinal = allConstelList.OrderBy(o=>o.PrnCircleDisplayOrder).ToList();
                    // All dots are drawn in one pass and all labels in a second, so no dot covers
                    // another satellite's label. Each dot has radius newFontSize - 1.
                    foreach (var satellite in allConstelListFinal) {
                        satellitePaint.Color = GetConstelColor(satellite.constel);
                        canvas.DrawCircle(satellite.X, satellite.Y, newFontSize - 1.0f, satellitePaint);
                    }

                    foreach (var satellite in allConstelListFinal) {
                        satellitePaint.Color = GetConstelColor(satellite.constel);
                        // Labels use the constellation color and sit 1.5 font sizes above the dot
                        // centre.
                        canvas.DrawText(satellite.PRN, satellite.X, satellite.Y - (newFontSize * 1.5f), satellitePaint);
                    }
                }
            }
        }
    }
}
