using System;
using System.IO;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.FileAccess {
    /// <summary>
    /// Thin wrapper over a FileInfo. Several methods catch exceptions and report failure as false
    /// or null instead of throwing.
    /// </summary>
    public class IFile {
        /// <summary>   FileInfo instance. encapsulated. </summary>

        private readonly FileInfo m_File;

        /// <summary>   Constructor. </summary>
        /// <param name="file"> The encapsulated FileInfo. </param>

        public IFile(FileInfo file) {
            m_File = file;
        }

        /// <summary>   return the name of the file. (I) </summary>

        public string Name {
            get { return m_File.Name; }
        }

        /// <summary>   return the full path name of the File. (I) </summary>

        public string Path {
            get { return m_File.FullName; }
        }

        /// <summary>   Deletes the asynchronously. </summary>
        /// <returns>   An asynchronous result that yields true if the file was deleted. </returns>

        public async Task<bool> DeleteAsync() {
            try {
                await Task.Run(() => {
                    // FileInfo.Delete does nothing when the file is absent, so true is also
                    // returned for a missing file.
                    m_File.Delete();
                });
                return true;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Gets the last time the file was modified asynchronously. </summary>
        /// <returns>   The last modified asynchronous result that yields the last modified time. </returns>

        public async Task<DateTimeOffset> GetLastModifiedAsync() {
            // LastWriteTimeUtc is already UTC, so the zero offset keeps the instant unchanged.
            return await Task.Run(() => new DateTimeOffset(m_File.LastWriteTimeUtc, TimeSpan.Zero));
        }

        /// <summary>   Gets the length in an asynchronous manner. </summary>
        /// <returns>   An asynchronous result that yields the length. in bytes </returns>

        public Task<ulong> GetLengthAsync() {
            try {
                return Task.Run(() => (ulong)(m_File.Length));
            } catch (Exception e) {
            }
            return Task.FromResult(0UL);
        }

        /// <summary>   Gets the parent folder asynchronously.. </summary>
        /// <returns>   An asynchronous result that yields the parent folder. </returns>

        public Task<IFolder> GetParentAsync() {
            try {
                // The parent is wrapped as is; whether it exists is not checked.
                return Task.FromResult(new IFolder(m_File.Directory));
            } catch (Exception e) {
            }
            return Task.FromResult<IFolder>(null);
        }

        /// <summary>   Opens the asynchronously. </summary>
        /// <param name="EffAccess">    The access parameter. </param>
        /// <returns>   An asynchronous result that yields a stream. </returns>

        public Task<Stream> OpenAsync(OpenFileAccess EffAccess) {
            try {
                // Every value other than Read opens read/write. Write is an alias of ReadWrite, so
                // there is no write-only mode.
                System.IO.FileAccess access = (EffAccess == OpenFileAccess.Read) ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
                // The caller owns and must dispose the stream, which starts at position 0.
                return Task.Run(() => (Stream)m_File.Open(FileMode.OpenOrCreate, access));
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Copy the file to another folder, optionnaly changing its filename. </summary>
        /// <param name="DestFolder">   The destination folder. </param>
        /// <param name="NewFilename">  (optional) The new filename. </param>
        /// <returns>   true if it succeeds, false if it fails. </returns>

        public async Task<bool> CopyToAsync(IFolder DestFolder, string NewFilename = null) {
            try {
                string new_name = NewFilename ?? Name;
                // Copying a file onto itself is refused, since truncating the destination below
                // would wipe the source first.
                if (DestFolder.Path == System.IO.Path.GetDirectoryName(Path) && new_name == Name) {
                    return false;
                }
                IFile DestFile = await DestFolder.GetFileAsync(NewFilename ?? Name, true);
                if (DestFile == null) {
                    return false;
                }
                using (Stream SourceStream = await OpenAsync(OpenFileAccess.Read)) {
                    using (Stream DestStream = await DestFile.OpenAsync(OpenFileAccess.ReadWrite)) {
                        // Truncates an existing destination so no stale tail remains. For example,
                        // a 4 KB source over a 10 KB file leaves 4 KB.
                        DestStream.SetLength(0);
                        byte[] buffer = new byte[1024];
                        int count;
                        // Copies in 1024-byte chunks until Read returns 0.
                        while ((count = SourceStream.Read(buffer, 0, 1024)) > 0) {
                            DestStream.Write(buffer, 0, count);
                        }
                        return true;
                    }
                }
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Move the file to another folder, optionnaly changing its filename asynchronously. </summary>
        /// <param name="DestFolder">   The destination folder. </param>
        /// <param name="NewFilename">  (optional) The new filename. </param>
        /// <returns>   An asynchronous result that yields true if it succeeds, false if it fails. </returns>

        public async Task<bool> MoveToAsync(IFolder DestFolder, string NewFilename = null) {
            try {
                // The source is deleted only after a complete copy, so a failed copy leaves the
                // original in place.
                if (await CopyToAsync(DestFolder, NewFilename)) {
                    await DeleteAsync();
                    return true;
                }
            } catch (Exception e) {
            }
            return false;
        }
    }
}
