/*
 * Resizes image bytes to fit a maximum pixel dimension, in both a blocking form and a
 * Task-returning form.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IImageResizer
    {
        byte[] ResizeImage(byte[] imageData, float maximumPixelDimension);
        Task<byte[]> ResizeImageAsync(byte[] imageData, float maximumPixelDimension);
    }
}
