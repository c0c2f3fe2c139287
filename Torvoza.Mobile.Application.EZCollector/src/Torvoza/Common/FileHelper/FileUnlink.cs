using System;
using System.IO;

namespace Torvoza.Common.FileHelper
{
    /// <summary>
    /// Deletes a file when disposed, unless vRelease() was called: keeps half written files from staying behind.
    /// </summary>
    internal class FileUnlink : IDisposable
    {
        readonly string m_FilePath;
        bool m_Released = false;

        internal FileUnlink(string filePath)
        {
            m_FilePath = filePath;
        }

        /// <summary>
        /// The file is good: keep it.
        /// </summary>
        internal void vRelease()
        {
            m_Released = true;
        }

        public void Dispose()
        {
            // A released or pathless instance has nothing to remove.
            if (m_Released || string.IsNullOrEmpty(m_FilePath))
                return;

            // Delete errors are swallowed, so Dispose never throws out of a using block.
            try
            {
                if (File.Exists(m_FilePath))
                    File.Delete(m_FilePath);
            }
            catch
            {
            }
        }
    }
}
