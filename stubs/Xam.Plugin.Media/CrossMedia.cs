// Stand-in for Xam.Plugin.Media's CrossMedia and its Android implementation: the camera "takes" a blank JPEG of the asked size (made with SkiaSharp) or a tiny placeholder MP4 in the app's Pictures or Movies folder, and the gallery hands back a copy of a file a run names (else a fresh blank one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly Lazy<MediaImplementation> s_Implementation = new Lazy<MediaImplementation>(() => new MediaImplementation());

        public static bool IsSupported => true;

        public static IMedia Current => s_Implementation.Value;

        /// <summary>The stand-in camera and gallery, for a run to set what the user does.</summary>
        public static MediaImplementation StandIn => s_Implementation.Value;
    }

    public class MediaImplementation : IMedia
    {
        // The stand-in camera's sensor, held in portrait as the app's activity is.
        public const int SensorWidth = 1200;
        public const int SensorHeight = 1600;

        // An MP4 file-type box alone: enough for a file to read as MP4, with no tracks.
        static readonly byte[] s_PlaceholderVideo =
        {
            0x00, 0x00, 0x00, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p',
            (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0x00, 0x00, 0x02, 0x00,
            (byte)'i', (byte)'s', (byte)'o', (byte)'m', (byte)'m', (byte)'p', (byte)'4', (byte)'1'
        };

        readonly Queue<string> m_NextPicks = new Queue<string>();
        readonly List<string> m_Made = new List<string>();

        /// <summary>For a run: the phone has a camera (else TakePhotoAsync and TakeVideoAsync throw, as the plugin does).</summary>
        public bool CameraAvailable { get; set; } = true;

        /// <summary>For a run: the user backs out of the camera and the gallery, which then give null.</summary>
        public bool Cancel { get; set; }

        /// <summary>The files the camera and the gallery have handed to the app, in order.</summary>
        public IReadOnlyList<string> Made
        {
            get { lock (m_Made) return m_Made.ToArray(); }
        }

        /// <summary>For a run: the file the user picks in the gallery next time it opens.</summary>
        public void PickNext(string path)
        {
            lock (m_NextPicks)
                m_NextPicks.Enqueue(path);
        }

        public Task<bool> Initialize() => Task.FromResult(true);

        public bool IsCameraAvailable => CameraAvailable;

        public bool IsTakePhotoSupported => true;

        public bool IsPickPhotoSupported => true;

        public bool IsTakeVideoSupported => true;

        public bool IsPickVideoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default(CancellationToken))
        {
            if (!IsCameraAvailable)
                throw new NotSupportedException();
            VerifyOptions(options);
            if (Cancel || token.IsCancellationRequested)
                return Task.FromResult<MediaFile>(null);

            string path = GetOutputMediaFile(Android.OS.Environment.DirectoryPictures, options.Directory, options.Name, true);
            var (width, height) = Scale(SensorWidth, SensorHeight, options.PhotoSize, options.CustomPhotoSize, options.MaxWidthHeight);
            using (var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque))
            {
                bitmap.Erase(new SKColor(0x80, 0x80, 0x80));
                SaveJpeg(bitmap, path, options.CompressionQuality);
            }
            return Task.FromResult(Hand(path, options.SaveToAlbum ? CopyToAlbum(path, options.Directory) : null));
        }

        public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options, CancellationToken token = default(CancellationToken))
        {
            if (!IsCameraAvailable)
                throw new NotSupportedException();
            VerifyOptions(options);
            if (Cancel || token.IsCancellationRequested)
                return Task.FromResult<MediaFile>(null);

            string path = GetOutputMediaFile(Android.OS.Environment.DirectoryMovies, options.Directory, options.Name, false);
            File.WriteAllBytes(path, s_PlaceholderVideo);
            return Task.FromResult(Hand(path, options.SaveToAlbum ? CopyToAlbum(path, options.Directory) : null));
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default(CancellationToken))
        {
            options = options ?? new PickMediaOptions();
            if (Cancel || token.IsCancellationRequested)
                return Task.FromResult<MediaFile>(null);

            string source = NextPick();
            string path = GetOutputMediaFile(Android.OS.Environment.DirectoryPictures, "temp", source == null ? null : Path.GetFileName(source), true);
            SKBitmap bitmap = source == null
                ? Blank(SensorWidth, SensorHeight)
                : SKBitmap.Decode(source);
            if (bitmap == null)
            {
                // Not an image SkiaSharp reads: handed on as it is.
                File.Copy(source, path, true);
                return Task.FromResult(Hand(path, source));
            }
            using (bitmap)
            {
                var (width, height) = Scale(bitmap.Width, bitmap.Height, options.PhotoSize, options.CustomPhotoSize, options.MaxWidthHeight);
                if (source != null && width == bitmap.Width && height == bitmap.Height)
                {
                    File.Copy(source, path, true);
                }
                else
                {
                    using (SKBitmap resized = bitmap.Resize(new SKImageInfo(width, height), SKFilterQuality.Medium))
                        SaveJpeg(resized, path, options.CompressionQuality);
                }
            }
            return Task.FromResult(Hand(path, source));
        }

        public Task<MediaFile> PickVideoAsync(CancellationToken token = default(CancellationToken))
        {
            if (Cancel || token.IsCancellationRequested)
                return Task.FromResult<MediaFile>(null);

            string source = NextPick();
            string path = GetOutputMediaFile(Android.OS.Environment.DirectoryMovies, "temp", source == null ? null : Path.GetFileName(source), false);
            if (source == null)
                File.WriteAllBytes(path, s_PlaceholderVideo);
            else
                File.Copy(source, path, true);
            return Task.FromResult(Hand(path, source));
        }

        MediaFile Hand(string path, string albumPath)
        {
            lock (m_Made)
                m_Made.Add(path);
            return new MediaFile(path, () => File.OpenRead(path), albumPath);
        }

        string NextPick()
        {
            lock (m_NextPicks)
                return m_NextPicks.Count > 0 ? m_NextPicks.Dequeue() : null;
        }

        static SKBitmap Blank(int width, int height)
        {
            var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            bitmap.Erase(new SKColor(0x80, 0x80, 0x80));
            return bitmap;
        }

        static void SaveJpeg(SKBitmap bitmap, string path, int quality)
        {
            quality = Math.Max(1, Math.Min(100, quality));
            using (SKImage image = SKImage.FromBitmap(bitmap))
            using (SKData data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
            using (FileStream file = File.Create(path))
                data.SaveTo(file);
        }

        /// <summary>The size the plugin scales a photo to for the asked PhotoSize.</summary>
        static (int Width, int Height) Scale(int width, int height, PhotoSize size, int customPercent, int? maxWidthHeight)
        {
            double factor;
            switch (size)
            {
                case PhotoSize.Small:
                    factor = 0.25;
                    break;
                case PhotoSize.Medium:
                    factor = 0.5;
                    break;
                case PhotoSize.Large:
                    factor = 0.75;
                    break;
                case PhotoSize.Custom:
                    factor = Math.Max(1, Math.Min(100, customPercent)) / 100.0;
                    break;
                case PhotoSize.MaxWidthHeight:
                    int longer = Math.Max(width, height);
                    factor = maxWidthHeight.HasValue && maxWidthHeight.Value < longer ? (double)maxWidthHeight.Value / longer : 1;
                    break;
                default:
                    factor = 1;
                    break;
            }
            return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
        }

        static void VerifyOptions(StoreMediaOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            if (options.Directory != null && Path.IsPathRooted(options.Directory))
                throw new ArgumentException("options.Directory must be a relative path", nameof(options));
        }

        /// <summary>As the plugin does on Android: the app's own Pictures or Movies folder, the options' subfolder, the name (with .jpg or .mp4 when it has no extension), made unique with _1, _2, …</summary>
        static string GetOutputMediaFile(string environmentFolder, string subdir, string name, bool isPhoto)
        {
            string root = Android.App.Application.Context.GetExternalFilesDirs(environmentFolder)[0].AbsolutePath;
            string folder = string.IsNullOrEmpty(subdir) ? root : Path.Combine(root, subdir);
            Directory.CreateDirectory(folder);

            if (string.IsNullOrWhiteSpace(name))
                name = (isPhoto ? "IMG_" : "VID_") + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string extension = Path.GetExtension(name);
            if (extension == string.Empty)
                extension = isPhoto ? ".jpg" : ".mp4";
            name = Path.GetFileNameWithoutExtension(name);

            string fileName = name + extension;
            for (int i = 1; File.Exists(Path.Combine(folder, fileName)); i++)
                fileName = name + "_" + i + extension;
            return Path.Combine(folder, fileName);
        }

        /// <summary>SaveToAlbum: a copy in the phone's public Pictures folder.</summary>
        static string CopyToAlbum(string path, string subdir)
        {
            string folder = Path.Combine(Android.Runtime.DeviceStandIn.ExternalStorage, Android.OS.Environment.DirectoryPictures, subdir ?? string.Empty);
            Directory.CreateDirectory(folder);
            string albumPath = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, albumPath, true);
            return albumPath;
        }
    }
}
