/*
 * Returns thumbnail bytes for a video file path at a frame position given in whole seconds, in
 * both a blocking form and an async form.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IThumbnailFromVideoGenerator
    {
        byte[] GetThumbnailFromVideo(string filePath, long frameLocationInSeconds);
        Task<byte[]> GetThumbnailFromVideoAsync(string filePath, long frameLocationInSeconds);
    }
}
