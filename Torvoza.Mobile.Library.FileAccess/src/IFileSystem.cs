using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Library.FileAccess
{
	public class FileSystemSingleton
	{
		/// <summary>
		/// Generic interface to access filesystem independently of the os or the device
		/// </summary>
		/// <returns>The OS singleton, feed by Xamarin.Forms </returns>
		public static IFileSystem GetSingleton()
		{
			// Returns the platform registration, AndroidFileAccessor on Android, or null when none
			// is registered.
			return DependencyService.Get<IFileSystem>();
		}
	}

    /// <summary>   Values that represent FileAccessor_FolderEnum instance. </summary>

	public enum FileAccessor_FolderEnum
	{
        /// <summary>   An enum instance of this type. </summary>

		eLocal = 0,

        /// <summary>   An enum instance of this type. </summary>

		eTemporary,

        /// <summary>   An enum instance of this type. </summary>

		eDebugLocal,

        /// <summary>   An enum instance of this type. </summary>

		eDebugTemporary,

        /// <summary>   An enum instance of this type. </summary>

		eMyDocuments,

        /// <summary>   An enum instance of this type. </summary>

		eMyPictures,

        /// <summary>   An enum instance of this type. </summary>

		eDownload,

        /// <summary>   An enum instance of this type. </summary>

		eGNSSData,

        /// <summary>   An enum instance of this type. </summary>

		eMyVideos,

        /// <summary>   An enum instance of this type. </summary>

		eMyRecordings,

        /// <summary>   The same folders under the names the Android accessor, the GNSS driver and the app use
        ///             (Layers: the app's offline maps, geoids and datum shifts, kept with the downloads). </summary>

		PrivateInternalRoaming = eLocal,
		/// <summary>
		/// Values count up from eLocal = 0. The Android accessor treats every kind from
		/// eMyDocuments (4) on as external storage, so a new kind inserted before it would change
		/// that split.
		/// </summary>
		Temporary = eTemporary,
		DebugLocal = eDebugLocal,
		DebugTemporary = eDebugTemporary,
		Documents = eMyDocuments,
		Pictures = eMyPictures,
		Download = eDownload,
		GNSSData = eGNSSData,
		Movies = eMyVideos,
		SoundRecording = eMyRecordings,
		/// <summary>
		/// ceDataFiles and GNSSData are the same value, so both resolve to the GNSSData folder.
		/// </summary>
		ceDataFiles = eGNSSData,
		Environment_SpecialFolder_Root = eLocal,
		/// <summary>
		/// Layers has eDownload's value, so it resolves to the Downloads folder, on the removable
		/// card when asked.
		/// </summary>
		Layers = eDownload
	};

    /// <summary>   Specifies open file modes: read only or read/write. </summary>

	public enum OpenFileAccess
	{
        /// <summary>   An enum instance of this type. </summary>

		Read = 0,

        /// <summary>   An enum instance of this type. </summary>

		ReadWrite = 1,

        /// <summary>   The same modes under the names the GNSS driver and the app use. </summary>

		ReadOnly = Read,
		ReadAndWrite = ReadWrite,
		/// <summary>
		/// Write equals ReadWrite, so IFile.OpenAsync opens such a stream readable as well, and
		/// creates the file when missing.
		/// </summary>
		Write = ReadWrite
	}

    /// <summary>   Interface file system. </summary>

	public interface IFileSystem
	{
        /// <summary>   Gets a folder. </summary>
        /// <param name="eWhichOne">        The which one. </param>
        /// <param name="useRemovableCard"> true to use removable card. </param>
        /// <returns>   The folder. </returns>

		Task<IFolder> GetFolderAsync(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false);

        /// <summary>   Gets the folder. </summary>
        /// <param name="eWhichOne">        The which one. </param>
        /// <param name="useRemovableCard"> true to use removable card. </param>
        /// <returns>   The folder. </returns>

		IFolder GetFolder(FileAccessor_FolderEnum eWhichOne, bool useRemovableCard = false);

        /// <summary>   Determines whether the external sd card is available. </summary>
        /// <returns>   true if the external sd card is available, false if it is not. </returns>

		bool ExternalSDCardIsAvailable();
	}
}
