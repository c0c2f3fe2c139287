/*
 * Resolves Android storage locations for each folder kind and wraps each one as an IFolder; the
 * assembly attribute below registers the class with the Xamarin.Forms dependency service. The
 * public GetFolderAsync and GetFolder switch on the requested kind. Special and temporary folders
 * are built directly, the two debug kinds go to a Debug subfolder under the private Documents
 * folder, and the media kinds go to a helper that picks one of the app-specific external files
 * directories. The async and blocking paths repeat the same logic step for step, so a change to
 * one needs the same change in the other. Exceptions inside the helpers are swallowed and come
 * back as a null result.
 */
using System;
using Android.App;
using Java.IO;
using System.IO;
using Android.OS;
using Environment = System.Environment;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Library.FileAccess.Droid.AndroidFileAccessor))]


namespace Torvoza.Mobile.Library.FileAccess.Droid
{
    /// <summary>
    /// Holds no instance state: every call recomputes its path from the Android application
    /// context, so nothing is cached between calls.
    /// </summary>
    public class AndroidFileAccessor : IFileSystem
    {
        /// <summary>
        /// Get the good old System.Environment.SpecialFolder paths
        /// </summary>
        private IFolder GetSpecialFolder(Environment.SpecialFolder specialFolder)
        {
            // Builds the folder straight from the .NET special-folder path, with no try block, so
            // anything thrown by the path lookup or the IFolder constructor reaches the caller.
            return new IFolder(new DirectoryInfo(Environment.GetFolderPath(specialFolder)));
        }
        /// <summary>
        /// Resolves Documents/Debug/sectionName on the primary private external storage, since
        /// useRemovableCard is left at its default of false.
        /// </summary>
        private async Task<IFolder> GetDebugFolderAsync(string sectionName)
        {
            try
            {
                // A null or empty section yields null before any storage is touched.
                if (string.IsNullOrEmpty(sectionName))
                    return null;

                // Each level can come back null, so each one is checked before descending;
                // DebugLocal ends at Debug/Local and DebugTemporary ends at Debug/Temporary.
                IFolder theDocuments = await GetPrivateExternalFolderAsync(FileAccessor_FolderEnum.Documents);
                if (theDocuments != null)
                {
                    IFolder theTopFolder = await theDocuments.GetFolderAsync("Debug", true);
                    if (theTopFolder != null)
                        return await theTopFolder.GetFolderAsync(sectionName, true);
                }
                return null;
            }
            catch
            {
            }
            // Any exception from the storage calls ends here as null, the same result as a folder
            // that could not be reached.
            return null;
        }
        /// <summary>
        /// Get one of the private external storage folders.
        /// A way to discover the available data memory is to use this code:
        /// Java.IO.File[] dirs = Android.App.Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryDownloads);
        /// foreach (Java.IO.File f in dirs)
        /// { 
        ///     System.Diagnostics.Debug.WriteLine("Available memory : " + f.AbsolutePath);
        /// }
        /// 
        /// !! WARNING !!
        /// Caution, as we worked with it, get folder is Asynchronous !
        /// !! WARNING !!
        /// 
        /// </summary>
        private async Task<IFolder> GetPrivateExternalFolderAsync(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false)
        {
            try
            {
                // This check depends on the enum's numeric order, so reordering its members
                // changes which kinds get past it.
                if (eWhichOne < FileAccessor_FolderEnum.Documents)
                    return null;

                string environmentPathName = null;
                // subFolderName stays empty except for GNSSData and SoundRecording, which each add
                // a named level under the chosen directory.
                string subFolderName = "";
                string externalPath = "";

                if (eWhichOne == FileAccessor_FolderEnum.Pictures)
                    environmentPathName = Android.OS.Environment.DirectoryPictures;
                else if (eWhichOne == FileAccessor_FolderEnum.Documents)
                    environmentPathName = Android.OS.Environment.DirectoryDocuments;
                else if (eWhichOne == FileAccessor_FolderEnum.Download)
                    environmentPathName = Android.OS.Environment.DirectoryDownloads;
                else if (eWhichOne == FileAccessor_FolderEnum.GNSSData)
                {
                    // A null type makes GetExternalFilesDirs return the root of each app-specific
                    // external files directory, so GNSSData sits beside the standard type folders
                    // rather than inside one.
                    environmentPathName = null;
                    subFolderName = "GNSSData";
                }
                else if (eWhichOne == FileAccessor_FolderEnum.Movies)
                    environmentPathName = Android.OS.Environment.DirectoryMovies;
                else if (eWhichOne == FileAccessor_FolderEnum.SoundRecording)
                {
                    // Recordings share the Documents type directory and end up as
                    // Documents/Recordings.
                    environmentPathName = Android.OS.Environment.DirectoryDocuments;
                    subFolderName = "Recordings";
                }
                else
                    return null;

                // The array has one entry per storage volume, with primary storage first.
                Java.IO.File[] arMyFiles = Android.App.Application.Context.GetExternalFilesDirs(environmentPathName);
                foreach (Java.IO.File f in arMyFiles)
                {
                    // The path is assigned before the tests, so if no entry matches the wanted
                    // kind, the loop ends holding the last entry's path. Example: with entries
                    // [internal, sd] and useRemovableCard true, the loop stops on sd; with only
                    // [internal] and useRemovableCard true, it falls back to internal.
                    externalPath = f.AbsolutePath;
                    if ((!useRemovableCard) && (Android.OS.Environment.InvokeIsExternalStorageRemovable(f) == false))
                        break;
                    if ((useRemovableCard) && (Android.OS.Environment.InvokeIsExternalStorageRemovable(f) == true))
                        break;
                }

                // Only an empty array leaves the initial empty string here, and that gives null.
                if (string.IsNullOrEmpty(externalPath))
                    return null;

                IFolder myPrivate = new IFolder(new DirectoryInfo(externalPath));

                if (myPrivate == null) return null;
                // Descends into subFolderName under the resolved directory; the kinds without a
                // named level still pass through this call, with the empty name.
                return await myPrivate.GetFolderAsync(subFolderName, true);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Get one of the storage folders, right?
        /// A way to discover the available data memory is to use this code:
        /// Java.IO.File[] dirs = Android.App.Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryDownloads);
        /// foreach (Java.IO.File f in dirs)
        /// { 
        ///     System.Diagnostics.Debug.WriteLine("Available memory : " + f.AbsolutePath);
        /// }
        /// </summary>
        public async Task<IFolder> GetFolderAsync(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false)
        {
            // Routes each kind to its builder, and unknown kinds fall to default and return null.
            // useRemovableCard only affects the media kinds, because the debug kinds always use
            // primary storage.
            switch (eWhichOne)
            {
                case FileAccessor_FolderEnum.PrivateInternalRoaming:
                    return GetSpecialFolder(Environment.SpecialFolder.LocalApplicationData);
                case FileAccessor_FolderEnum.Temporary:
                    // The temp path is wrapped as it is, with no subfolder.
                    return new IFolder(new DirectoryInfo(System.IO.Path.GetTempPath()));
                case FileAccessor_FolderEnum.DebugLocal:
                    return await GetDebugFolderAsync("Local");
                case FileAccessor_FolderEnum.DebugTemporary:
                    return await GetDebugFolderAsync("Temporary");
                case FileAccessor_FolderEnum.Documents:
                case FileAccessor_FolderEnum.Pictures:
                case FileAccessor_FolderEnum.Download:
                case FileAccessor_FolderEnum.GNSSData:
                case FileAccessor_FolderEnum.Movies:
                case FileAccessor_FolderEnum.SoundRecording:
                    return await GetPrivateExternalFolderAsync(eWhichOne, useRemovableCard);
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Verify if there is an SD card in the Android device
        /// </summary>
        public bool ExternalSDCardIsAvailable()
        {
            // Documents is asked for only to get one directory entry per volume.
            Java.IO.File[] arMyFiles = Android.App.Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryDocuments);
            bool bRetour = false;
            foreach (Java.IO.File f in arMyFiles)
            {
                // There is no early exit: every entry is checked, and any removable one makes the
                // result true, while an empty array leaves it false.
                if (Android.OS.Environment.InvokeIsExternalStorageRemovable(f) == true)
                    bRetour = true;
            }
            return bRetour;
        }

    #region BLOCKING APIs
        /// <summary>
        /// Get a debug sub folder under the private documents folder.
        /// </summary>
        private IFolder GetDebugFolder(string sectionName)
        {
            // Blocking twin of GetDebugFolderAsync: it builds the same Documents/Debug/sectionName
            // path with the synchronous GetFolder call on each level.
            try
            {
                if (string.IsNullOrEmpty(sectionName))
                    return null;

                IFolder theDocuments = GetPrivateExternalFolder(FileAccessor_FolderEnum.Documents);
                if (theDocuments != null)
                {
                    IFolder theTopFolder = theDocuments.GetFolder("Debug", true);
                    if (theTopFolder != null)
                        return theTopFolder.GetFolder(sectionName, true);
                }
                return null;
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Get one of the private external storage folders.
        /// A way to discover the available data memory is to use this code:
        /// Java.IO.File[] dirs = Android.App.Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryDownloads);
        /// foreach (Java.IO.File f in dirs)
        /// { 
        ///     System.Diagnostics.Debug.WriteLine("Available memory : " + f.AbsolutePath);
        /// }
        /// </summary>
        private IFolder GetPrivateExternalFolder(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false)
        {
            try
            {
                // Mirrors GetPrivateExternalFolderAsync except for the final synchronous
                // GetFolder. Keep the kind-to-directory mapping identical in both helpers, or the
                // two public entry points will return different folders for the same kind.
                if (eWhichOne < FileAccessor_FolderEnum.Documents)
                    return null;

                string environmentPathName = null;
                string subFolderName = "";
                string externalPath = "";

                if (eWhichOne == FileAccessor_FolderEnum.Pictures)
                    environmentPathName = Android.OS.Environment.DirectoryPictures;
                else if (eWhichOne == FileAccessor_FolderEnum.Documents)
                    environmentPathName = Android.OS.Environment.DirectoryDocuments;
                else if (eWhichOne == FileAccessor_FolderEnum.Download)
                    environmentPathName = Android.OS.Environment.DirectoryDownloads;
                else if (eWhichOne == FileAccessor_FolderEnum.GNSSData)
                {
                    environmentPathName = null;
                    subFolderName = "GNSSData";
                }
                else if (eWhichOne == FileAccessor_FolderEnum.Movies)
                    environmentPathName = Android.OS.Environment.DirectoryMovies;
                else if (eWhichOne == FileAccessor_FolderEnum.SoundRecording)
                {
                    environmentPathName = Android.OS.Environment.DirectoryDocuments;
                    subFolderName = "Recordings";
                }
                else
                    return null;

                Java.IO.File[] arMyFiles = Android.App.Application.Context.GetExternalFilesDirs(environmentPathName);
                foreach (Java.IO.File f in arMyFiles)
                {
                    // Same volume choice as the async helper: stop on the first entry that matches
                    // the removable flag, otherwise keep the last entry.
                    externalPath = f.AbsolutePath;
                    if ((!useRemovableCard) && (Android.OS.Environment.InvokeIsExternalStorageRemovable(f) == false))
                        break;
                    if ((useRemovableCard) && (Android.OS.Environment.InvokeIsExternalStorageRemovable(f) == true))
                        break;
                }

                if (string.IsNullOrEmpty(externalPath))
                    return null;

                IFolder myPrivate = new IFolder(new DirectoryInfo(externalPath));

                if (myPrivate == null) return null;
                // The synchronous descent; an exception from it is swallowed by the catch below
                // like any other.
                return myPrivate.GetFolder(subFolderName, true);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Get one of the storage folders, right?
        /// A way to discover the available data memory is to use this code:
        /// Java.IO.File[] dirs = Android.App.Application.Context.GetExternalFilesDirs(Android.OS.Environment.DirectoryDownloads);
        /// foreach (Java.IO.File f in dirs)
        /// { 
        ///     System.Diagnostics.Debug.WriteLine("Available memory : " + f.AbsolutePath);
        /// }
        /// </summary>
        public IFolder GetFolder(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false)
        {
            // Same routing as GetFolderAsync, but every branch, including the storage lookups,
            // runs to completion on the calling thread.
            switch (eWhichOne)
            {
                case FileAccessor_FolderEnum.PrivateInternalRoaming:
                    return GetSpecialFolder(Environment.SpecialFolder.LocalApplicationData);
                case FileAccessor_FolderEnum.Temporary:
                    return new IFolder(new DirectoryInfo(System.IO.Path.GetTempPath()));
                case FileAccessor_FolderEnum.DebugLocal:
                    return GetDebugFolder("Local");
                case FileAccessor_FolderEnum.DebugTemporary:
                    return GetDebugFolder("Temporary");
                case FileAccessor_FolderEnum.Documents:
                case FileAccessor_FolderEnum.Pictures:
                case FileAccessor_FolderEnum.Download:
                case FileAccessor_FolderEnum.GNSSData:
                case FileAccessor_FolderEnum.Movies:
                case FileAccessor_FolderEnum.SoundRecording:
                    return GetPrivateExternalFolder(eWhichOne, useRemovableCard);
                default:
                    break;
            }
            return null;
        }
    #endregion
    }
}
