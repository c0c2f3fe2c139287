// Stand-in for Xamarin.Essentials.Share: no share sheet is shown; each request is kept in Share.Requests for a run to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Share
    {
        static readonly List<ShareFileRequest> s_Requests = new List<ShareFileRequest>();

        /// <summary>The file share requests made so far, in order.</summary>
        public static IReadOnlyList<ShareFileRequest> Requests
        {
            get { lock (s_Requests) return s_Requests.ToArray(); }
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (request.File == null)
                throw new ArgumentException("A file must be specified.", nameof(request));
            lock (s_Requests)
                s_Requests.Add(request);
            return Task.CompletedTask;
        }
    }

    public class ShareFileRequest
    {
        public ShareFileRequest()
        {
        }

        public ShareFileRequest(string title, ShareFile file)
        {
            Title = title;
            File = file;
        }

        public string Title { get; set; }

        public ShareFile File { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
            FileName = Path.GetFileName(fullPath);
        }

        public ShareFile(string fullPath, string contentType) : this(fullPath)
        {
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string FileName { get; set; }

        /// <summary>
        /// Left null unless given, whereas the library's ShareFile works out a content type from
        /// the file extension when none is set.
        /// </summary>
        public string ContentType { get; set; }
    }
}
