// Stand-in for Xamarin.Essentials.FilePicker: the user cancels the picker unless a run has named the file to pick with PickNext.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FilePicker
    {
        static readonly Queue<string> s_Next = new Queue<string>();

        /// <summary>For a run: the file the user picks the next time the picker opens.</summary>
        public static void PickNext(string fullPath)
        {
            lock (s_Next)
                s_Next.Enqueue(fullPath);
        }

        /// <summary>
        /// The options are ignored, so no title or type filter applies; an empty queue gives null,
        /// as a cancelled pick does in Essentials.
        /// </summary>
        public static Task<FileResult> PickAsync(PickOptions options = null)
        {
            lock (s_Next)
                return Task.FromResult(s_Next.Count > 0 ? new FileResult(s_Next.Dequeue()) : null);
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }

        public FilePickerFileType FileTypes { get; set; }
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>> m_FileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
            m_FileTypes = fileTypes;
        }

        public IEnumerable<string> Value =>
            m_FileTypes != null && m_FileTypes.TryGetValue(DevicePlatform.Android, out IEnumerable<string> types) ? types : new string[0];
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }
}
