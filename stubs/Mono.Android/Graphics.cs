// Stand-in for Android.Graphics and Android.Media's players: bitmaps hand on to SkiaSharp for decoding, scaling and JPEG; a video frame is blank; players play nothing.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Color Black => new Color(0, 0, 0);
        public static Color LightGray => new Color(0xD3, 0xD3, 0xD3);
        public static Color White => new Color(255, 255, 255);
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(SKBitmap bitmap) { Native = bitmap; }

        internal SKBitmap Native { get; }

        public int Width => Native.Width;

        public int Height => Native.Height;

        public enum CompressFormat { Jpeg, Png, Webp }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            SKEncodedImageFormat encoded = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (SKData data = SKImage.FromBitmap(Native).Encode(encoded, quality))
                data.SaveTo(stream);
            // Always true here, while Android returns false when the bitmap could not be
            // compressed.
            return true;
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            return new Bitmap(src.Native.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            SKBitmap decoded = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return decoded == null ? null : new Bitmap(decoded);
        }
    }
}

namespace Android.Media
{
    /// <summary>The device has no video decoder: a video's frame is a blank 640x480 image, once the file is there.</summary>
    public class MediaMetadataRetriever : Java.Lang.Object
    {
        string m_Path;

        public void SetDataSource(string path)
        {
            if (!File.Exists(path))
                throw new ArgumentException("No such file: " + path);
            m_Path = path;
        }

        public Graphics.Bitmap GetFrameAtTime(long timeUs)
        {
            if (m_Path == null)
                return null;
            var frame = new SKBitmap(640, 480);
            frame.Erase(SKColors.Black);
            return new Graphics.Bitmap(frame);
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        public interface IOnPreparedListener
        {
            void OnPrepared(MediaPlayer mp);
        }

        public bool Looping { get; set; }

        /// <summary>
        /// Moves only through SeekTo: unlike Android's player, Start does not advance it, and
        /// IsPlaying stays true until Pause.
        /// </summary>
        public int CurrentPosition { get; private set; }

        public bool IsPlaying { get; private set; }

        public void SeekTo(int msec) { CurrentPosition = msec; }

        public void Start() { IsPlaying = true; }

        public void Pause() { IsPlaying = false; }
    }
}
