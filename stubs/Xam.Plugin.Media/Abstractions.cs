// Stand-in for Xam.Plugin.Media's contracts (Plugin.Media.Abstractions): IMedia, MediaFile and the options, sizes, cameras and location the app names.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        Task<bool> Initialize();

        bool IsCameraAvailable { get; }

        bool IsTakePhotoSupported { get; }

        bool IsPickPhotoSupported { get; }

        bool IsTakeVideoSupported { get; }

        bool IsPickVideoSupported { get; }

        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default(CancellationToken));

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default(CancellationToken));

        Task<MediaFile> PickVideoAsync(CancellationToken token = default(CancellationToken));

        Task<MediaFile> TakeVideoAsync(StoreVideoOptions options, CancellationToken token = default(CancellationToken));
    }

    public sealed class MediaFile : IDisposable
    {
        readonly Func<Stream> m_StreamGetter;
        bool m_IsDisposed;

        public MediaFile(string path, Func<Stream> streamGetter, string albumPath = null)
        {
            Path = path;
            AlbumPath = albumPath;
            m_StreamGetter = streamGetter;
        }

        public string Path { get; }

        public string AlbumPath { get; set; }

        public Stream GetStream()
        {
            if (m_IsDisposed)
                throw new ObjectDisposedException(null);
            return m_StreamGetter();
        }

        public void Dispose()
        {
            m_IsDisposed = true;
        }
    }

    public enum CameraDevice
    {
        Rear,
        Front
    }

    public enum PhotoSize
    {
        /// <summary>25% of the original.</summary>
        Small,
        /// <summary>50% of the original.</summary>
        Medium,
        /// <summary>75% of the original.</summary>
        Large,
        Full,
        /// <summary>CustomPhotoSize percent of the original.</summary>
        Custom,
        /// <summary>At most MaxWidthHeight on the longer side.</summary>
        MaxWidthHeight
    }

    public enum VideoQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }

        public double HorizontalAccuracy { get; set; }

        public double Speed { get; set; }

        public double Direction { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public class StoreMediaOptions
    {
        protected StoreMediaOptions()
        {
        }

        public string Directory { get; set; }

        public string Name { get; set; }
    }

    public class StoreCameraMediaOptions : StoreMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }

        public bool SaveToAlbum { get; set; }

        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        public int CustomPhotoSize { get; set; } = 100;

        public int? MaxWidthHeight { get; set; }

        public int CompressionQuality { get; set; } = 100;

        public bool AllowCropping { get; set; }

        public bool SaveMetaData { get; set; } = true;

        public bool RotateImage { get; set; } = true;

        public Location Location { get; set; }
    }

    public class StoreVideoOptions : StoreCameraMediaOptions
    {
        public StoreVideoOptions()
        {
            Quality = VideoQuality.High;
            DesiredLength = TimeSpan.FromMinutes(10);
        }

        public TimeSpan DesiredLength { get; set; }

        public VideoQuality Quality { get; set; }

        public long DesiredSize { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;

        public int CustomPhotoSize { get; set; } = 100;

        public int? MaxWidthHeight { get; set; }

        public int CompressionQuality { get; set; } = 100;

        public bool RotateImage { get; set; } = true;

        public bool SaveMetaData { get; set; } = true;

        /// <summary>Named by the app (with a bool) though the published package has no such option; iOS only, so Android ignores it.</summary>
        public bool MaximumLossyCompressionQualityIOS { get; set; }
    }
}
