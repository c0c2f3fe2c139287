/*
 * HttpContent wrapper that copies an inner content to the request stream in 8192-byte chunks and
 * reports the running byte count after each chunk to an optional progress sink. The length it
 * advertises comes from the inner content's Content-Length header, and disposing the wrapper also
 * disposes the inner content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Web
{
    /// <summary>
    /// Wraps the content of an upload to report, while it is sent, how many bytes went out.
    /// The caller sets the headers of the upload on this wrapper.
    /// </summary>
    internal class ProgressableStreamContent2 : HttpContent
    {
        private const int BUFFER_SIZE = 8192;

        private readonly HttpContent m_Content;
        private readonly IProgress<DownloadBytesProgress> m_Progress;

        public ProgressableStreamContent2(HttpContent content, IProgress<DownloadBytesProgress> progress)
        {
            m_Content = content ?? throw new ArgumentNullException(nameof(content));
            m_Progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            using (Stream source = await m_Content.ReadAsStreamAsync())
            {
                // Progress is reported only when the source stream knows its length; a
                // non-seekable source gives -1 and no reports at all.
                long total = source.CanSeek ? source.Length : -1;
                long sent = 0;
                byte[] buffer = new byte[BUFFER_SIZE];
                int read;

                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read);
                    sent += read;

                    if (m_Progress != null && total > 0)
                    {
                        // The file name is read from this wrapper's own Content-Disposition
                        // header, or is empty when none is set. A 20000-byte file reports 8192,
                        // 16384, then 20000.
                        m_Progress.Report(new DownloadBytesProgress(Headers.ContentDisposition?.FileName ?? "", sent, total));
                    }
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            long? contentLength = m_Content.Headers.ContentLength;
            // With no Content-Length on the inner content, this returns false and the length is
            // reported as unknown (-1).
            length = contentLength ?? -1;
            return contentLength.HasValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wrapper owns the inner content, so it disposes it.
                m_Content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
