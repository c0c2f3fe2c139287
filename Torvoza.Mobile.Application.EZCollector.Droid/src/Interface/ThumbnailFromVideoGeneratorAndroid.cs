/*
 * Reads one frame from a video file at a given time and returns it as JPEG bytes, or null when no
 * frame can be read.
 */
using System;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Media;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.ThumbnailFromVideoGeneratorAndroid))]


namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{

    class ThumbnailFromVideoGeneratorAndroid : IThumbnailFromVideoGenerator
    {
        public byte[] GetThumbnailFromVideo(string filePath, long frameLocationInSeconds)
        {
            MediaMetadataRetriever mediaMetadataRetriever = new MediaMetadataRetriever();
            mediaMetadataRetriever.SetDataSource(filePath);

            // GetFrameAtTime takes microseconds, so the seconds are multiplied by 1,000,000; for
            // example, 3 seconds becomes 3000000.
            Bitmap frameAtTime = mediaMetadataRetriever.GetFrameAtTime(frameLocationInSeconds * 1000000);

            if (frameAtTime != null)
            {
                MemoryStream stream = new MemoryStream();
                frameAtTime.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);

                return stream.ToArray();
            }

            // Null means the retriever returned no frame at that time.
            return null;
        }

        public Task<byte[]> GetThumbnailFromVideoAsync(string filePath, long frameLocationInSeconds)
        {
            throw new NotImplementedException();
        }
    }
}
