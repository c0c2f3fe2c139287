using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.FileAccess {
    /// <summary>   This class encapsulate information about a Folder. </summary>

    public class IFolder {
        /// <summary>   DirectoryInfo instance encapsulated. </summary>

        private readonly DirectoryInfo m_Folder;

        /// <summary>   Constructor. </summary>
        /// <param name="folder">   Pathname of the folder. </param>

        public IFolder(DirectoryInfo folder) {
            // The folder is kept as given, even when null. Name and Path then return an empty
            // string, and the other members end in their catch, returning null or false.
            m_Folder = folder;
        }

        /// <summary>   Property to get the name of the Folder (II). </summary>

        public string Name {
            get {
                try {
                    return m_Folder.Name;
                } catch (Exception) { }
                // An empty string stands for any failure to read the name, including a null
                // folder.
                return string.Empty;
            }
        }

        /// <summary>   Property to get the Folder path. </summary>

        public string Path {
            get {
                try {
                    return m_Folder.FullName;
                } catch (Exception e) {
                }
                return string.Empty;
            }
        }

        /// <summary>   Gets the folders in this collection in an asynchronous manner. </summary>
        /// <returns>
        /// An asynchronous result that yields an enumerable collection containing the folders.
        /// </returns>

        public async Task<IEnumerable<IFolder>> GetFoldersAsync() {
            IEnumerable<IFolder> result;
            try {
                // Only GetDirectories runs on the worker thread, and its errors land in the catch.
                // The Select is lazy, so new IFolder wrappers are built again on every enumeration
                // of the result.
                result = (await Task.Run(() => { return m_Folder.GetDirectories(); })).Select(d => {
                    return new IFolder(d);
                });
            } catch (Exception e) {
                // Null marks a failed listing, while an empty folder gives an empty sequence, so
                // callers must handle both.
                result = null;
            }
            return result;
        }

        /// <summary>   Gets the files in this collection in an asynchronous manner. </summary>
        /// <returns>
        /// An asynchronous result that yields an enumerable collection containing the files.
        /// </returns>

        public async Task<IEnumerable<IFile>> GetFilesAsync() {
            IEnumerable<IFile> result;
            try {
                result = (await Task.Run(() => { return m_Folder.GetFiles(); })).Select(d => {
                    return new IFile(d);
                });
            } catch (Exception e) {
                // Null marks a failed listing, while a folder with no files gives an empty
                // sequence.
                result = null;
            }
            return result;
        }

        /// <summary>   Gets file information if exist in an asynchronous manner. </summary>
        /// <param name="name">   The name. </param>
        /// <returns>
        /// An asynchronous result that yields the file information if exist.
        /// </returns>

        private async Task<FileInfo> GetFileInfoIfExistAsync(string name) {
            try {
                // Path.Combine returns name unchanged when it is rooted, so an absolute name is
                // looked up outside this folder; for example, combining "/data/app" with "/tmp/x"
                // gives "/tmp/x".
                string source = System.IO.Path.Combine(m_Folder.FullName, name);
                FileInfo info = new FileInfo(source);
                // A directory with the same name must not count as a file, so the attribute test
                // rejects it. Callers then get null, and a later create at that path fails into
                // its catch rather than touching the directory.
                if (await Task.Run(() => { return info.Exists; }) && ((info.Attributes & FileAttributes.Directory) != FileAttributes.Directory)) {
                    return info;
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets folder information if exist in an asynchronous manner. </summary>
        /// <param name="name"> The name. </param>
        /// <returns>
        /// An asynchronous result that yields the folder information if exist.
        /// </returns>

        private async Task<DirectoryInfo> GetFolderInfoIfExistAsync(string name) {
            try {
                string source = System.IO.Path.Combine(m_Folder.FullName, name);
                DirectoryInfo info = new DirectoryInfo(source);
                if (await Task.Run(() => { return info.Exists; })) {
                    return info;
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets a folder in an asynchronous manner. </summary>
        /// <param name="folder">           The folder. </param>
        /// <param name="createIfAbsent">   true to create if absent. </param>
        /// <returns>
        /// An asynchronous result that yields the folder.
        /// </returns>

        public async Task<IFolder> GetFolderAsync(string folder, bool createIfAbsent) {
            try {
                DirectoryInfo info = await GetFolderInfoIfExistAsync(folder);
                if (info != null) {
                    return new IFolder(info);
                }
                // A missing folder yields null unless createIfAbsent is true. Null also stands for
                // a failed lookup or create, so the two cases look the same to the caller.
                if (createIfAbsent) {
                    return await CreateFolderAsync(folder);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Creates the folder in an asynchronous manner. </summary>
        /// <param name="folder">   The folder. </param>
        /// <returns>
        /// An asynchronous result that yields the new created folder if created.
        /// </returns>

        private async Task<IFolder> CreateFolderAsync(string folder) {
            try {
                // CreateSubdirectory also creates missing intermediate folders for a name like
                // "a/b", and it succeeds when the folder already exists.
                DirectoryInfo info = await Task.Run(() => { return m_Folder.CreateSubdirectory(folder); });
                if (info != null) {
                    return new IFolder(info);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets a file in an asynchronous manner. </summary>
        /// <param name="file">             The file. </param>
        /// <param name="createIfAbsent">   true to create if absent. </param>
        /// <returns>
        /// An asynchronous result that yields the file.
        /// </returns>

        public async Task<IFile> GetFileAsync(string file, bool createIfAbsent) {
            try {
                FileInfo info = await GetFileInfoIfExistAsync(file);
                if (info != null) {
                    return new IFile(info);
                }
                // A missing file yields null unless createIfAbsent is true. Null also covers a
                // failed lookup or create, and a directory with this name.
                if (createIfAbsent) {
                    return await CreateFileAsync(file);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Creates the file asynchronouslyn. </summary>
        /// <param name="filename"> Filename of the file. </param>
        /// <returns>
        /// An asynchronous result that yields the initial new file if created.
        /// </returns>

        private async Task<IFile> CreateFileAsync(string filename) {
            try {
                return new IFile(await Task.Run(() => {
                    FileInfo fileInfo = new FileInfo(System.IO.Path.Combine(m_Folder.FullName, filename));
                    // Create truncates any existing file to zero length and returns an open
                    // stream. Disposing it at once releases the handle so the returned file can be
                    // opened later. GetFileAsync reaches this only after the lookup found no file.
                    using (fileInfo.Create()) { }
                    return fileInfo;
                }));
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Determine if the file exist asynchronously. </summary>
        /// <param name="file"> The file. </param>
        /// <returns>
        /// An asynchronous result that yields true if the file exists, false if it doesn't.
        /// </returns>

        public async Task<bool> FileExistAsync(string file) {
            try {
                // False covers a missing file, a failed check, and a directory with that name.
                return await GetFileInfoIfExistAsync(file) != null;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Determine if the folder exists asynchronously.. </summary>
        /// <param name="folder">   Pathname of the folder. </param>
        /// <returns>
        /// An asynchronous result that yields true if the folder exists, false if it doesn't.
        /// </returns>

        public async Task<bool> FolderExistAsync(string folder) {
            try {
                // False covers both a missing folder and a failed check.
                return await GetFolderInfoIfExistAsync(folder) != null;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Deletes the file asynchronously. </summary>
        /// <param name="file"> The file. </param>
        /// <returns>   An asynchronous result. </returns>

        public async Task DeleteFileAsync(string file) {
            try {
                FileInfo info = await GetFileInfoIfExistAsync(file);
                // A missing name, or one that names a directory, is silently skipped. Errors from
                // Delete are swallowed, so the task completes either way.
                if (info != null) {
                    info.Delete();
                }
            } catch (Exception e) {
            }
        }

        /// <summary>   Deletes the folder asynchronously. </summary>
        /// <returns>
        /// An asynchronous result that yields true if the Folder was deleted, false if it was not.
        /// </returns>

        public async Task<bool> DeleteAsync() {
            try {
                await Task.Run(() => {
                    // Delete without arguments removes only an empty folder. A folder that still
                    // holds files or subfolders throws, which ends as false.
                    m_Folder.Delete();
                });
                return true;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Gets the folders in this collection. </summary>
        /// <returns>   Collection of folders. </returns>

        public IEnumerable<IFolder> GetFolders() {
            try {
                // GetDirectories runs eagerly inside the try, so listing errors give null. The
                // wrappers are built lazily on each enumeration.
                return m_Folder.GetDirectories().Select(d => {
                    return new IFolder(d);
                });
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets the files. </summary>
        /// <returns>   Collection of files. </returns>

        public IEnumerable<IFile> GetFiles() {
            try {
                return m_Folder.GetFiles().Select(d => {
                    return new IFile(d);
                });
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets file information if exist. </summary>
        /// <param name="name"> The name of the file. </param>
        /// <returns>   FileInfo if exist, null otherwise. </returns>

        private FileInfo GetFileInfoIfExist(string name) {
            try {
                string source = System.IO.Path.Combine(m_Folder.FullName, name);
                FileInfo info = new FileInfo(source);
                // Same rule as the async lookup: only an existing entry that is not a directory
                // counts as a file.
                if (info.Exists && ((info.Attributes & FileAttributes.Directory) != FileAttributes.Directory)) {
                    return info;
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets folder information if exist. </summary>
        /// <param name="name">   The name of the DirectoryInfo. </param>
        /// <returns>   DirectoryInfo instance  if exist, null otherwise. </returns>

        private DirectoryInfo GetFolderInfoIfExist(string name) {
            try {
                string source = System.IO.Path.Combine(m_Folder.FullName, name);
                DirectoryInfo info = new DirectoryInfo(source);
                if (info.Exists) {
                    return info;
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Determines whether the file exist. </summary>
        /// <param name="file"> The file. </param>
        /// <returns>   true if the file exists, false if it doesn't. </returns>

        public bool FileExist(string file) {
            try {
                return GetFileInfoIfExist(file) != null;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Determines whether the folder exist. </summary>
        /// <param name="folder">   Pathname of the folder. </param>
        /// <returns>   true if the folder exists, false if it doesn't. </returns>

        public bool FolderExist(string folder) {
            try {
                return GetFolderInfoIfExist(folder) != null;
            } catch (Exception e) {
            }
            return false;
        }

        /// <summary>   Gets a folder. </summary>
        /// <param name="folder">           Pathname of the folder. </param>
        /// <param name="createIfAbsent">   true to create if absent. </param>
        /// <returns>   Null if it fails, else. </returns>

        public IFolder GetFolder(string folder, bool createIfAbsent) {
            try {
                DirectoryInfo info = GetFolderInfoIfExist(folder);
                if (info != null) {
                    return new IFolder(info);
                }
                if (createIfAbsent) {
                    return CreateFolder(folder);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Creates the folder. </summary>
        /// <param name="folder">   Pathname of the subdirectory. </param>
        /// <returns>   The new folder if created, else null. </returns>

        private IFolder CreateFolder(string folder) {
            try {
                // Nested names create every missing level. An existing folder is returned rather
                // than reported as an error.
                DirectoryInfo info = m_Folder.CreateSubdirectory(folder);
                if (info != null) {
                    return new IFolder(info);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Gets a file. </summary>
        /// <param name="file">             The file. </param>
        /// <param name="createIfAbsent">   true to create if absent. </param>
        /// <returns>   null if it fails, else the file. </returns>

        public IFile GetFile(string file, bool createIfAbsent) {
            try {
                FileInfo info = GetFileInfoIfExist(file);
                if (info != null) {
                    return new IFile(info);
                }
                if (createIfAbsent) {
                    return CreateFile(file);
                }
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Creates the file. </summary>
        /// <param name="filename"> Filename of the file. </param>
        /// <returns>   The new file if created. </returns>

        private IFile CreateFile(string filename) {
            try {
                FileInfo fileInfo = new FileInfo(System.IO.Path.Combine(m_Folder.FullName, filename));
                // Disposing the stream from Create releases the handle at once. Create would
                // truncate an existing file, but GetFile calls this only after the lookup found
                // none.
                using (fileInfo.Create()) { }
                return new IFile(fileInfo);
            } catch (Exception e) {
            }
            return null;
        }

        /// <summary>   Deletes the file. </summary>
        /// <param name="file"> Full pathname of the file. </param>

        public void DeleteFile(string file) {
            try {
                FileInfo info = GetFileInfoIfExist(file);
                if (info != null) {
                    info.Delete();
                }
            } catch (Exception e) {
            }
        }

        /// <summary>   Deletes the folder. </summary>
        /// <returns>   true if the folder was deleted, false if it was not. </returns>

        public bool Delete() {
            try {
                // Non-empty folders are not removed; the exception from Delete turns into false.
                m_Folder.Delete();
                return true;
            } catch (Exception e) {
            }
            return false;
        }
    }
}
