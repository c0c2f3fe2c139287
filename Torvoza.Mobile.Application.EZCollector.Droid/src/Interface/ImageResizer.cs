/*
 * Decodes image bytes into a bitmap and scales it so its longer side equals the given limit,
 * keeping the aspect ratio. It returns the result as JPEG bytes at quality 100.
 */
using System;
using System.IO;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.ImageResizerAndroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    class ImageResizerAndroid : IImageResizer
    {
        public byte[] ResizeImage(byte[] imageData, float maximumPixelDimension)
        {
            // Load the bitmap   
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            // Calculate the size for the new image 
            int maxResizeDimension = (int)maximumPixelDimension;
            // The limit is truncated to an int, so 1024.9 becomes 1024.
            int outWidth;
            int outHeight;
            int originalWidth = originalImage.Width;
            int originalHeight = originalImage.Height;
            // Landscape images fix the width, while portrait and square ones fix the height. For
            // example, 4000x3000 with limit 1024 gives 1024x768 (3000*1024/4000), 3000x4000 gives
            // 768x1024, and a square gives 1024x1024. The longer side is set to the limit whether
            // that shrinks or enlarges the image.
            if (originalWidth > originalHeight)
            {
                outWidth = maxResizeDimension;
                // Integer division truncates, so the shorter side can land one pixel below the
                // exact ratio.
                outHeight = (originalHeight * maxResizeDimension) / originalWidth;
            }
            else
            {
                outHeight = maxResizeDimension;
                outWidth = (originalWidth * maxResizeDimension) / originalHeight;
            }

            //resize the image 
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, outWidth, outHeight, false);

            // Save the file
            using (var ms = new MemoryStream())
            {
                // JPEG at quality 100 keeps compression loss lowest at the cost of size, and any
                // transparency is dropped.
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);

                return ms.ToArray();
            }
        }

        Task<byte[]> IImageResizer.ResizeImageAsync(byte[] imageData, float maximumPixelDimension)
        {
            throw new NotImplementedException();
        }
    }
}
