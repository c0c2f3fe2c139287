// Stands in for ZXing.Net.Mobile.Forms (ZXingScannerView, ZXingScannerPage, ZXingDefaultOverlay) and its Android Platform.Init: the view scans what the camera is shown (BarcodeCamera) while IsScanning and IsAnalyzing, and raises OnScanResult with the code ZXing.Net decodes.
using System;
using ZXing;
using ZXing.Mobile;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View, BarcodeCamera.IScanner
    {
        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false,
            propertyChanged: (bindable, oldValue, newValue) => ((ZXingScannerView)bindable).OnIsScanningChanged((bool)newValue));
        public static readonly BindableProperty IsAnalyzingProperty = BindableProperty.Create(nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), true);
        public static readonly BindableProperty ResultProperty = BindableProperty.Create(nameof(Result), typeof(Result), typeof(ZXingScannerView), default(Result));

        public ZXingScannerView()
        {
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        public MobileBarcodeScanningOptions Options { get; set; } = MobileBarcodeScanningOptions.Default;

        // The camera is on and the view is looking.
        public bool IsScanning
        {
            get { return (bool)GetValue(IsScanningProperty); }
            set { SetValue(IsScanningProperty, value); }
        }

        // Frames are decoded (off: the camera shows but nothing is read).
        public bool IsAnalyzing
        {
            get { return (bool)GetValue(IsAnalyzingProperty); }
            set { SetValue(IsAnalyzingProperty, value); }
        }

        public Result Result
        {
            get { return (Result)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }

        public event ScanResultDelegate OnScanResult;

        // The camera sees this image: while scanning and analyzing, a code decoded in it becomes Result and OnScanResult fires (on the calling thread, as the analyzer's). Null when nothing was read.
        public Result ScanImage(byte[] imageBytes)
        {
            if (!IsScanning || !IsAnalyzing)
                return null;
            Result result = BarcodeCamera.Decode(imageBytes, Options);
            if (result == null)
                return null;
            Result = result;
            OnScanResult?.Invoke(result);
            return result;
        }

        bool BarcodeCamera.IScanner.SendBackPressed() => false;

        void OnIsScanningChanged(bool scanning)
        {
            if (scanning)
                BarcodeCamera.Open(this);
            else
                BarcodeCamera.Close(this);
        }

        public override string ToString() => "Barcode scanner view";
    }

    // The default overlay drawn over the camera: a grid of three rows (top band, viewfinder, bottom band).
    public class ZXingDefaultOverlay : Grid
    {
        public ZXingDefaultOverlay()
        {
            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }

    // A page with the scanner view under its overlay; it scans while it is shown.
    public class ZXingScannerPage : ContentPage
    {
        readonly ZXingScannerView m_ScannerView;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            m_ScannerView = new ZXingScannerView
            {
                Options = options ?? MobileBarcodeScanningOptions.Default,
            };
            m_ScannerView.OnScanResult += result => OnScanResult?.Invoke(result);
            Overlay = customOverlay ?? new ZXingDefaultOverlay();
            var grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            grid.Children.Add(m_ScannerView);
            grid.Children.Add(Overlay);
            Content = grid;
        }

        public View Overlay { get; }

        public ZXingScannerView ScannerView => m_ScannerView;

        public bool IsScanning
        {
            get { return m_ScannerView.IsScanning; }
            set { m_ScannerView.IsScanning = value; }
        }

        public bool IsAnalyzing
        {
            get { return m_ScannerView.IsAnalyzing; }
            set { m_ScannerView.IsAnalyzing = value; }
        }

        public Result Result => m_ScannerView.Result;

        public event ScanResultDelegate OnScanResult;

        // The camera sees this image (see ZXingScannerView.ScanImage).
        public Result ScanImage(byte[] imageBytes) => m_ScannerView.ScanImage(imageBytes);

        protected override void OnAppearing()
        {
            base.OnAppearing();
            m_ScannerView.IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            m_ScannerView.IsScanning = false;
            base.OnDisappearing();
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            IsInitialized = true;
        }
    }
}
