// Stands in for ZXing.Mobile (ZXing.Net.Mobile): MobileBarcodeScanner opens the phone's full-screen camera scanner; here the camera sees only the images a run shows it (BarcodeCamera), decoded for real with ZXing.Net.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public MobileBarcodeScanningOptions()
        {
            PossibleFormats = new List<BarcodeFormat>();
        }

        // The formats to look for; empty means all.
        public List<BarcodeFormat> PossibleFormats { get; set; }

        /// <summary>
        /// An unset TryHarder or AutoRotate turns that search on here, while ZXing.Net.Mobile
        /// leaves the reader's own default when unset.
        /// </summary>
        public bool? TryHarder { get; set; }

        public bool? AutoRotate { get; set; }

        public static MobileBarcodeScanningOptions Default => new MobileBarcodeScanningOptions();

        // The reader for one camera image. The camera looks at a code from many angles over many frames; a single image gets
        // the harder search and rotation unless the options turn them off.
        public BarcodeReaderGeneric BuildBarcodeReader()
        {
            var reader = new BarcodeReaderGeneric();
            reader.AutoRotate = AutoRotate ?? true;
            reader.Options.TryHarder = TryHarder ?? true;
            if (PossibleFormats != null && PossibleFormats.Count > 0)
                reader.Options.PossibleFormats = PossibleFormats.ToList();
            return reader;
        }
    }

    // The phone's full-screen scanner (ZXing's scanning activity): Scan completes with the first code the camera decodes, or null when the user cancels (back).
    public class MobileBarcodeScanner : BarcodeCamera.IScanner
    {
        TaskCompletionSource<Result> m_Scan;

        public MobileBarcodeScanner()
        {
        }

        public bool IsScanning => m_Scan != null && !m_Scan.Task.IsCompleted;

        public MobileBarcodeScanningOptions Options { get; private set; }

        public Task<Result> Scan() => Scan(MobileBarcodeScanningOptions.Default);

        public Task<Result> Scan(MobileBarcodeScanningOptions options)
        {
            if (IsScanning)
                throw new InvalidOperationException("The scanner is already scanning.");
            Options = options ?? MobileBarcodeScanningOptions.Default;
            m_Scan = new TaskCompletionSource<Result>();
            BarcodeCamera.Open(this);
            return m_Scan.Task;
        }

        // Closes the scanner without a result (the user pressed back).
        public void Cancel()
        {
            TaskCompletionSource<Result> scan = m_Scan;
            if (scan == null || scan.Task.IsCompleted)
                return;
            BarcodeCamera.Close(this);
            scan.TrySetResult(null);
        }

        // The camera sees this image: when it holds a code the scanner closes and Scan completes with it; otherwise (null) it keeps looking.
        public Result ScanImage(byte[] imageBytes)
        {
            TaskCompletionSource<Result> scan = m_Scan;
            if (scan == null || scan.Task.IsCompleted)
                return null;
            Result result = BarcodeCamera.Decode(imageBytes, Options);
            if (result == null)
                return null;
            BarcodeCamera.Close(this);
            scan.TrySetResult(result);
            return result;
        }

        Result BarcodeCamera.IScanner.ScanImage(byte[] imageBytes) => ScanImage(imageBytes);

        bool BarcodeCamera.IScanner.SendBackPressed()
        {
            Cancel();
            return true;
        }

        public override string ToString() => "Barcode scanner (camera)";
    }

    // The phone's camera as the scanners see it: the scanners looking through it now (a MobileBarcodeScanner's full-screen scanner,
    // a ZXingScannerView that is scanning), newest last. A run shows the camera an image here.
    public static class BarcodeCamera
    {
        public interface IScanner
        {
            Result ScanImage(byte[] imageBytes);

            // The back key while the scanner has the screen; true when it took the key.
            bool SendBackPressed();
        }

        static readonly object s_lock = new object();
        static readonly List<IScanner> s_scanners = new List<IScanner>();

        public static IReadOnlyList<IScanner> Scanners
        {
            get
            {
                lock (s_lock)
                    return s_scanners.ToList();
            }
        }

        // The scanner in front (the newest), or null.
        public static IScanner Current
        {
            get
            {
                lock (s_lock)
                    return s_scanners.LastOrDefault();
            }
        }

        public static event Action<IScanner> Opened;
        public static event Action<IScanner> Closed;

        // Shows the image to the scanner in front; its decoded result, or null when it holds no code or no scanner is looking.
        public static Result ShowImage(byte[] imageBytes) => Current?.ScanImage(imageBytes);

        public static Result ShowImageFile(string path) => ShowImage(File.ReadAllBytes(path));

        // The back key: the full-screen scanner in front closes without a result (true); false when none has the screen.
        public static bool SendBackPressed()
        {
            IScanner current = Current;
            return current is MobileBarcodeScanner && current.SendBackPressed();
        }

        // Decodes an image (PNG, JPEG, …) with ZXing.Net: its pixels are read with SkiaSharp into an RGBLuminanceSource. Null when it holds no code.
        public static Result Decode(byte[] imageBytes, MobileBarcodeScanningOptions options = null)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                return null;
            using (SKBitmap decoded = SKBitmap.Decode(imageBytes))
            {
                if (decoded == null)
                    return null;
                using (SKBitmap bgra = decoded.ColorType == SKColorType.Bgra8888 ? decoded.Copy() : decoded.Copy(SKColorType.Bgra8888))
                {
                    if (bgra == null)
                        return null;
                    int width = bgra.Width, height = bgra.Height;
                    byte[] pixels = new byte[width * height * 4];
                    byte[] raw = bgra.Bytes;
                    int rowBytes = bgra.RowBytes;
                    for (int y = 0; y < height; y++)
                        Buffer.BlockCopy(raw, y * rowBytes, pixels, y * width * 4, width * 4);
                    var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    return (options ?? MobileBarcodeScanningOptions.Default).BuildBarcodeReader().Decode(source);
                }
            }
        }

        internal static void Open(IScanner scanner)
        {
            lock (s_lock)
            {
                if (s_scanners.Contains(scanner))
                    return;
                s_scanners.Add(scanner);
            }
            Opened?.Invoke(scanner);
        }

        internal static void Close(IScanner scanner)
        {
            lock (s_lock)
            {
                if (!s_scanners.Remove(scanner))
                    return;
            }
            Closed?.Invoke(scanner);
        }
    }
}
