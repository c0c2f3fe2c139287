/*
 * Manages the app's on-device folder tree and the files inside it: per-client and per-user
 * folders, project and feature class XML definitions, SQLite project databases, media attachments
 * with their candidates and thumbnails, map layer and geoid grid files, datum shift settings, raw
 * GNSS logs and debug trace files. One shared instance keeps the current root, client and user
 * folders as state. SetClientAndUser has to complete before any call that reaches UserIFolder,
 * ClientIFolder or GetCurrentProjectFolder. Access to shared files is serialized by one of three
 * single-slot semaphores. Methods that take a lock capture any exception, release the semaphore in
 * finally, and then rethrow the same exception object to the caller. Media cleanup deletes a media
 * file only when a matching .sent marker file sits beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Project;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using SQLite;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    /// <summary>
    /// Singleton whose folder properties are mutable state shared by every caller of Instance().
    /// Calling SetClientAndUser for another client or user therefore changes the paths that every
    /// later call resolves, including calls already in flight on other threads.
    /// </summary>
    public sealed class FileManager
    {
        // Prefixes
        public const string USER_PREFIX = "User.";
        /// <summary>
        /// Folder names are the prefix followed by the numeric id, so client 4 becomes folder
        /// "Client.4" and user 9 becomes "User.9". Existing folders are found only by these exact
        /// strings, so changing a prefix makes the data on disk unreachable.
        /// </summary>
        public const string CLIENT_PREFIX = "Client.";
        /// <summary>
        /// Used for the project folder "Project.7" and for the file names "Project.7.xml" and
        /// "Project.7.sqlite". GetProjectsIds reads the id back from the text that follows this
        /// prefix in the folder name.
        /// </summary>
        public const string PROJECT_PREFIX = "Project.";
        /// <summary>
        /// Feature class definitions are stored as "FeatureClass.42.xml" inside a FeatureClasses
        /// folder, at client level and at user level.
        /// </summary>
        public const string FEATURE_CLASS_PREFIX = "FeatureClass.";
        public const string FEATURE_CLASSES_FOLDER = "FeatureClasses";
        /// <summary>
        /// Unlike the prefixes above, this one has no trailing dot. GetLayerBinaryFilename inserts
        /// the dot to build "Layer.188.mbtiles", and GetCurrentLayerIds compares the first
        /// dot-separated part of a name with this string exactly.
        /// </summary>
        public const string LAYER_PREFIX = "Layer";
        /// <summary>
        /// Written without a trailing dot for the same reason. GetGeoidFilename adds the dot and
        /// the id, giving "Geoid.16", and an extension is appended after that.
        /// </summary>
        public const string GEOID_PREFIX = "Geoid";
        public const string ATTRIBUTES_FILES_FOLDER = "AttributeFiles";
        public const string HTML_FOLDER = "html";
        /// <summary>
        /// Both trace files are appended to inside a Debug subfolder of PublicUserIFolder, one line
        /// per call.
        /// </summary>
        public const string SYNC_TRACE_FILE = "Upload.json";
        public const string SQLITE_TRACE_FILE = "SQLiteHistory.csv";
        public const string THUMBNAIL_FILES_FOLDER = "Thumbnails";
        public string CANDIDATE_ATTRIBUTES_FILES_FOLDER { get; } = "Candidates";
        /// <summary>
        /// Media file names start with this string. GetInfoFromMediaFileName rejects any name whose
        /// first dot-separated part differs from it.
        /// </summary>
        public string ATTRIBUTE_FILE_PREFIX { get; } = "File";
        public string PHOTO_FILE_EXTENSION { get; } = ".jpg";
        public string VIDEO_FILE_EXTENSION { get; } = ".mp4";

        /// <summary>
        /// CreateVideoFileName uses this extension on iOS and VIDEO_FILE_EXTENSION on every other
        /// platform.
        /// </summary>
        public string VIDEO_FILE_EXTENSION_IOS { get; } = ".mov";
        public string SOUND_FILE_EXTENSION { get; } = ".m4a";
        /// <summary>
        /// Raw GNSS files are named "Raw.{project}.{session}.bin". GetInfoFromGNSSFileName checks
        /// both this prefix and the extension when it parses a name back.
        /// </summary>
        public string RAWGNSS_FILE_PREFIX { get; } = "Raw";
        public string RAWGNSS_FILE_EXTENSION { get; } = ".bin";
        /// <summary>
        /// GetGeoidManager tries these three extensions in this order, and each one selects a
        /// different grid reader class.
        /// </summary>
        private string GEOID_FILE_EXTENSION1 { get; } = ".bin";
        private string GEOID_FILE_EXTENSION2 { get; } = ".bin2008";
        private string GEOID_FILE_EXTENSION3 { get; } = ".surfer";
        public string LAYER_FILE_EXTENSION { get; } = ".mbtiles";
        // Private backup file names
        private string BACKUP_LAST_HISTORY_FILE { get; } = "LastHistory.txt";
        // Semaphore
        private readonly SemaphoreSlim semaphore;
        /// <summary>
        /// The raw GNSS appends and the last-history backup each have a lock of their own, so they
        /// never wait behind the general semaphore that guards XML, media and trace access. Each
        /// lock admits one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphoreRawGNSS;
        private readonly SemaphoreSlim semaphoreBackupFile;

        // Current IFolders
        public IFolder RootIFolder { get; private set; }       
        public IFolder RootIFolderDebug { get; private set; }
        /// <summary>
        /// Private per-client folder beneath RootIFolder. The client-wide feature class XML files
        /// are read from its FeatureClasses subfolder.
        /// </summary>
        public IFolder ClientIFolder { get; private set; }
        /// <summary>
        /// Private per-user folder beneath ClientIFolder. It holds the project folders scanned by
        /// GetProjectsIds, the project XML read by GetProjectXmlFile, the per-project thumbnails
        /// and the per-user feature class copies.
        /// </summary>
        public IFolder UserIFolder { get; private set; }
        /// <summary>
        /// User folder beneath the public Documents folder. When it is set, GetCurrentProjectFolder
        /// prefers it, so databases and history backups live here while project XML and thumbnails
        /// stay under UserIFolder. The Debug trace files are also written here.
        /// </summary>
        public IFolder PublicUserIFolder { get; private set; }

        /* ------------------------------------------------------------------------- */
        /* ------------------------------------------------------------------------- */

        // Singleton
        private static readonly FileManager _instance = new FileManager();
        // Private constructor
        private FileManager()
        {
            // Each semaphore starts with one free slot, so it acts as a non-reentrant mutex. Code
            // that holds one must not call another method that waits on the same semaphore, or
            // that call waits forever.
            semaphore = new SemaphoreSlim(1);
            semaphoreRawGNSS = new SemaphoreSlim(1);
            semaphoreBackupFile = new SemaphoreSlim(1);

            // While the instance is being constructed this property is still null, so the branch
            // always runs. The folder lookup is started but never awaited, so RootIFolder can
            // still be null when the first caller arrives; SetClientAndUser covers this by
            // fetching the folder again.
            if (this.RootIFolder == null)
            {
                // Try to initialize the Root folder here
                Task.Factory.StartNew(async () =>
                {
                    // 2020-01-08 : Changed it from "PersonalFolder" to "Application data folder"
                    // This way, the data could be added to the export and backup process
                    this.RootIFolder = await FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.PrivateInternalRoaming);
                });
            }
        }

        /// <summary>
        /// Returns the instance created when the type is initialized, so every caller shares its
        /// folder state and its semaphores.
        /// </summary>
        internal static FileManager Instance()
        {
            return _instance;
        }

        /* ------------------------------------------------------------------------- */
        /* ------------------------------------------------------------------------- */

        readonly IFileSystem FileAccessSys = FileSystemSingleton.GetSingleton();
        /// <summary>
        /// Field initializers run before the constructor body, so FileAccessSys is already set when
        /// the constructor starts its root-folder lookup. AppSettings.UseRemovableStorage is read
        /// again on each call below, so toggling it changes where later calls look for layers,
        /// media and raw GNSS files.
        /// </summary>
        readonly Settings.Application AppSettings = Settings.Application.Singleton();                

        /* ------------------------------------------------------------------------- */
        /* ------------------------------------------------------------------------- */

        // External Access
        public async Task<bool> SetClientAndUser(int _ClientID, int _UserID)
        {
            // If the Root folder is missing, try to initialize it
            // This situation can happen after a permission popup
            // 2020-01-08 : Changed it from "PersonalFolder" to "Application data folder"
            // This way, the data could be added to the export and backup process
            if (this.RootIFolder == null)
                this.RootIFolder = await FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.PrivateInternalRoaming);

            // This folder exist all the time
            IFolder PublicFolder = await FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Documents);

            // PublicUserIFolder is reassigned only when both the Documents folder and the client
            // folder are obtained. Otherwise it keeps its previous value, which can belong to an
            // earlier client or user.
            if (PublicFolder != null)
            {
                // Creates Documents/Client.{id}/User.{id} when absent; for example, client 4 and
                // user 9 give Client.4/User.9.
                IFolder ClientFolder = await PublicFolder.GetFolderAsync($"{CLIENT_PREFIX}{_ClientID}", true);

                if (ClientFolder != null)
                    this.PublicUserIFolder = await ClientFolder.GetFolderAsync($@"{USER_PREFIX}{_UserID}", true);
            }

            // Only the private branch decides the result. The method returns true only when
            // RootIFolder, Client.{id} and User.{id} beneath it are all obtained; a missing public
            // folder does not make it fail.
            if (this.RootIFolder != null)
                this.ClientIFolder = await this.RootIFolder.GetFolderAsync($"{CLIENT_PREFIX}{_ClientID}", true);
            else
                return false;

            if (this.ClientIFolder != null)
            {
                // We need to add the preferences folder
                this.UserIFolder = await this.ClientIFolder.GetFolderAsync($@"{USER_PREFIX}{_UserID}", true);

                if (this.UserIFolder != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the public user folder when it is set and falls back to UserIFolder otherwise, so
        /// it throws a NullReferenceException if neither has been assigned. The project folder is
        /// created when absent, so a non-null result does not prove the project existed before the
        /// call.
        /// </summary>
        public async Task<IFolder> GetCurrentProjectFolder(int projectId)
        {            
            IFolder projectIFolder;
            if (this.PublicUserIFolder != null)
                projectIFolder = await this.PublicUserIFolder.GetFolderAsync($@"{PROJECT_PREFIX}{projectId}", true);
            else
                projectIFolder = await this.UserIFolder.GetFolderAsync($@"{PROJECT_PREFIX}{projectId}", true);
                        
            return projectIFolder;
        }
        /// <summary>
        /// Blocking counterpart of GetCurrentProjectFolder with the same folder preference;
        /// GetDatabasePathSync uses it.
        /// </summary>
        public IFolder GetCurrentProjectFolderSync(int projectId)
        {
            IFolder projectIFolder;
            if (this.PublicUserIFolder != null)
                projectIFolder = this.PublicUserIFolder.GetFolder($@"{PROJECT_PREFIX}{projectId}", true);
            else
                projectIFolder = this.UserIFolder.GetFolder($@"{PROJECT_PREFIX}{projectId}", true);

            return projectIFolder;
        }


        public async Task<List<int>> GetProjectsIds()
        {
            // Instantiate the string to store the list
            List<int> ProjectIds = new List<int>();

            // The folder is present
            Exception exception = null;
            // Scans while holding the general semaphore. GetProjectXmlFile takes no lock of its
            // own, so calling it inside this block cannot deadlock.
            await this.semaphore.WaitAsync();
            try
            {
                IEnumerable<IFolder> ProjectIFolders = await this.UserIFolder.GetFoldersAsync();
                if (ProjectIFolders != null)
                {
                    foreach (IFolder ProjectIFolder in ProjectIFolders)
                    {
                        // Take only the one that start with the proper prefix
                        if (ProjectIFolder.Name.StartsWith(PROJECT_PREFIX))
                        {
                            // A folder counts only when the text after the prefix is an integer
                            // and the project XML exists. "Project.7" containing Project.7.xml
                            // yields 7, while "Project.7" without its XML, or "Project.abc", is
                            // skipped.
                            if (int.TryParse(ProjectIFolder.Name.Substring(PROJECT_PREFIX.Length), out int ProjectId) && await GetProjectXmlFile(ProjectId, false) != null)
                                ProjectIds.Add(ProjectId);
                        }
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            // ----------------- //

            // Clean
            return ProjectIds;
        }

        public async Task<bool> DeleteProjectData(int projectId)
        {         
            // Removal only goes ahead once the project XML is gone. The XML is looked up under
            // UserIFolder, whereas the database comes from GetCurrentProjectFolder, which prefers
            // PublicUserIFolder.
            if (await GetProjectXmlFile(projectId, false) == null)
            {
                var database = await GetDatabaseFile(projectId, false);

                if (database != null)
                { 
                    // -1 means not yet read. If either query throws, the exception leaves the
                    // method and nothing is deleted.
                    int NumberUnsentForms = -1;
                    bool thereWasRecentSend = false;
                    // The database is opened read-only, so inspecting the History table cannot
                    // change it before the decision is made. The using block closes the connection
                    // before any file is deleted.
                    using (SQLiteConnection DatabaseConnection = new SQLiteConnection(database.Path, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.SharedCache))
                    {
                        // Retrieve number of unsent forms
                        NumberUnsentForms = DatabaseConnection.ExecuteScalar<int>("SELECT Count(*) FROM History WHERE Sent = 0");

                        // Retrieve the latest history date
                        string maxDateTime = DatabaseConnection.ExecuteScalar<string>("SELECT MAX(UtcDateTime) FROM History");
                        // UtcDateTime is parsed with the invariant culture. A latest entry 10 days
                        // old makes thereWasRecentSend true and keeps the project; one 20 days old
                        // does not. A null or unparsable maximum, such as from an empty History
                        // table, counts as no recent activity.
                        if (maxDateTime != null && DateTime.TryParse(maxDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime maxUtcDateTime))
                            thereWasRecentSend = (DateTime.UtcNow - maxUtcDateTime) < TimeSpan.FromDays(14);
                    }

                    // if there is no more Xml associated with the project and no more unsent forms, and no recent activities delete the IFolder
                    if (NumberUnsentForms == 0 && ! thereWasRecentSend)
                    {
                        // Delete the whole folder
                        // It should contain a Database, a .xml and a the media                       
                        var projectFolder = await database.GetParentAsync();
                        // Only the files directly inside the project folder are deleted one by
                        // one, and then the folder itself is deleted.
                        var listOfFiles = await projectFolder.GetFilesAsync();
                        foreach (var file in listOfFiles)
                            await file.DeleteAsync();
                        await projectFolder.DeleteAsync();

                        // Media is kept in separate media folders, so it is cleaned up separately
                        // here. DeleteMediaForProject keeps any media file that has no .sent
                        // marker.
                        await this.DeleteMediaForProject(projectId);
                        return true;
                    }
                }
            }
            // false covers four cases: the XML still exists, there is no database, some forms are
            // unsent, or there was recent history.
            return false;
        }

        /* ------------------------------------------------------------------------- */
        /* Dealing with the .xml files (Projects) ---------------------------------- */

        private async Task<IFile> GetProjectXmlFile(int ProjectId, bool CreateIfAbsent = false)
        {
            IFile ReturnedFile = null;
            // Takes no semaphore, so locked callers can use it. It creates the project folder when
            // absent, even when CreateIfAbsent is false.
            IFolder ProjectIFolder = await this.UserIFolder.GetFolderAsync($@"{PROJECT_PREFIX}{ProjectId}", true);

            // When a subfolder named after the current two-letter language exists, such as "fr",
            // the file is taken from Project.7/fr/Project.7.xml and the root copy is ignored;
            // otherwise it is Project.7/Project.7.xml. Writes that pass CreateIfAbsent make the
            // same choice, so reads and writes reach the same file.
            if (ProjectIFolder != null)
            {
                // Take the current language for full name description
                string TwoLetterLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

                // Switch to the language specific dictionaire if it is present
                if (await ProjectIFolder.FolderExistAsync(TwoLetterLang))
                    ReturnedFile = await (await ProjectIFolder.GetFolderAsync(TwoLetterLang, false)).GetFileAsync($@"{PROJECT_PREFIX}{ProjectId}.xml", CreateIfAbsent);
                else
                    ReturnedFile = await ProjectIFolder.GetFileAsync($@"{PROJECT_PREFIX}{ProjectId}.xml", CreateIfAbsent);
            }

            return ReturnedFile;
        }
        

        public async Task<ProjectDefinition> GetProjectDefinitionFromXmlFile(int ProjectId)
        {
            // Instantiate the .xml DTO
            ProjectDefinition ProjectParameters = null;

            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                IFile XmlFile = await GetProjectXmlFile(ProjectId, false);

                // Returning here still runs the finally block, so the semaphore is released. A
                // null result means the project has no XML.
                if (XmlFile == null)
                    return null;
             
                using (Stream FileContents = await XmlFile.OpenAsync(OpenFileAccess.Read))
                {
                    // Fill the content
                    using (StreamReader sr = new StreamReader(FileContents))
                    {
                        // Rewinds the freshly opened stream before deserializing. A malformed
                        // document makes XmlSerializer throw, and that exception is rethrown after
                        // the lock is freed.
                        sr.BaseStream.Seek(0, SeekOrigin.Begin);
                        System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(ProjectDefinition));
                        ProjectParameters = (ProjectDefinition)x.Deserialize(sr);                       
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            return ProjectParameters;
        }

        /// <summary>
        /// Serializes the definition into the language-selected project XML and creates the file if
        /// needed. A negative id returns without writing anything. The method holds the general
        /// semaphore, so it must not be called from code that already holds it.
        /// </summary>
        public async Task SaveProjectXmlFile(int ProjectId, ProjectDefinition ProjectParameters)
        {
            // Exit if the project is not valid
            if (ProjectId < 0)
                return;

            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                System.Xml.Serialization.XmlSerializer ProjectSerializer = new System.Xml.Serialization.XmlSerializer(typeof(ProjectDefinition));

                // If the .xml is missing, create it
                IFile DestXml = await GetProjectXmlFile(ProjectId, true);

                if (DestXml != null)
                {
                    using (Stream DestFileStream = await DestXml.OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                        // Writes from the start of the file and then truncates at the end of the
                        // new content. Replacing a 900-byte file with 600 bytes of XML leaves
                        // exactly 600 bytes, with no stale tail that would break parsing.
                        DestFileStream.Position = 0;
                        ProjectSerializer.Serialize(DestFileStream, ProjectParameters);
                        DestFileStream.SetLength(DestFileStream.Position);
                    }
                    return;
                }
                // Reached only when no file could be obtained. The IOException is captured like
                // any other and rethrown after the semaphore is released.
                throw new IOException();
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;           
        }

        /// <summary>
        /// Stores the XML text as received, encoded in UTF-8, without parsing or checking it.
        /// Unlike the other overload, it does not reject negative ids.
        /// </summary>
        public async Task SaveProjectXmlFile(int ProjectId, string XmlContents)
        {
            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                // Convert the XmlContents to bytes
                byte[] ReceivedXmlBytes = System.Text.Encoding.UTF8.GetBytes(XmlContents);

                // If the .xml is missing, create it
                IFile DestXml = await GetProjectXmlFile(ProjectId, true);

                if (DestXml != null)
                {
                    using (Stream DestFileStream = await DestXml.OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                        // SetLength cuts the file to the number of bytes just written, so 1200
                        // bytes written over an old 2000-byte file leave a 1200-byte file.
                        await DestFileStream.WriteAsync(ReceivedXmlBytes, 0, ReceivedXmlBytes.Length);
                        DestFileStream.SetLength(ReceivedXmlBytes.Length);
                        return;
                    }
                }
                throw new IOException();
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
        }

        /// <summary>
        /// Once the XML is deleted, GetProjectsIds no longer lists the project and
        /// DeleteProjectData may remove its folder. A missing file is not treated as an error.
        /// </summary>
        public async Task DeleteProjectXmlFile(int ProjectId)
        {
            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                IFile DestXml = await GetProjectXmlFile(ProjectId, false);
                if (DestXml != null)
                    await DestXml.DeleteAsync();
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
        }

        /* ------------------------------------------------------------------------- */
        /* Dealing with the .xml files (FeatureClass) ------------------------------ */

        public async Task<List<int>> GetFeatureClassesIds()
        {
            // Instantiate the string to store the list
            List<int> FCIds = new List<int>();

            // The folder is present
            Exception exception = null;
            await this.semaphore.WaitAsync();
            try
            {
                // Reads ClientIFolder/FeatureClasses and creates it when absent. These definitions
                // are shared by every user of the client, unlike the per-user copies handled
                // further below.
                IFolder FCIFolder = await this.ClientIFolder.GetFolderAsync(FEATURE_CLASSES_FOLDER, true);
                if (FCIFolder != null)
                {
                    IEnumerable<IFile> FilesList = await FCIFolder.GetFilesAsync();

                    if (FilesList != null)
                    {
                        foreach (IFile TestFile in FilesList)
                        {
                            // Take only the one that start with the proper prefix
                            if (TestFile.Name.StartsWith(FEATURE_CLASS_PREFIX))
                            {
                                // Get only the Id from the feature description
                                // [1] -> Id ; [2] -> xml
                                if (int.TryParse(TestFile.Name.Substring(FEATURE_CLASS_PREFIX.Length).Split('.')[0], out int Id))
                                    FCIds.Add(Id);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            // ----------------- //

            // Clean
            return FCIds;
        }


        /// <summary>
        /// Uses the same language-subfolder fallback as GetProjectXmlFile, but in the client-wide
        /// FeatureClasses folder and while holding the general semaphore.
        /// </summary>
        public async Task<IFile> GetFeatureClassXmlFile(int FCId, bool CreateIfAbsent = false)
        {
            IFile ReturnedFile = null;

            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                IFolder FCIFolder = await ClientIFolder.GetFolderAsync(FEATURE_CLASSES_FOLDER, true);

                if (FCIFolder != null)
                {
                    // Take the current language for full name description
                    string TwoLetterLang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                    
                    //Try to get the localized file first, if its not there, read the default file             
                    if (await FCIFolder.FolderExistAsync(TwoLetterLang))
                    {
                        // Return the IFile
                        ReturnedFile = await (await FCIFolder.GetFolderAsync(TwoLetterLang, false)).GetFileAsync(FEATURE_CLASS_PREFIX + FCId + ".xml", CreateIfAbsent);
                    }
                    else
                        ReturnedFile = await FCIFolder.GetFileAsync(FEATURE_CLASS_PREFIX + FCId + ".xml", CreateIfAbsent);
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;


            // ----------------- //

            return ReturnedFile;
        }

        /// <summary>
        /// Returns the per-user copy in UserIFolder/FeatureClasses, with no language fallback. It
        /// takes no semaphore, so SaveUserFeatureClassXmlFile can call it while holding the lock.
        /// </summary>
        public async Task<IFile> GetUserFeatureClassXmlFile(int FCId, bool CreateIfAbsent = false)
        {
            IFile ReturnedFile = null;

            try
            {
                IFolder FCIFolder = await this.UserIFolder.GetFolderAsync(FEATURE_CLASSES_FOLDER, true);
                if (FCIFolder != null)
                {
                    ReturnedFile = await FCIFolder.GetFileAsync(FEATURE_CLASS_PREFIX + FCId + ".xml", CreateIfAbsent);
                }
            }
            catch (Exception e) { throw e; }
            finally { }

            // ----------------- //

            return ReturnedFile;
        }

        /// <summary>
        /// Does not create the folder. It returns false when the folder is not obtained, and true
        /// otherwise even if no file matched. Only files carrying the FeatureClass. prefix are
        /// deleted.
        /// </summary>
        public async Task<bool> DeleteUserFeatureClassXmlFiles()
        {
            try
            {
                IFolder FCIFolder = await this.UserIFolder.GetFolderAsync(FEATURE_CLASSES_FOLDER, false);
                if (FCIFolder != null)
                {
                    IEnumerable<IFile> featureClassFiles = await FCIFolder.GetFilesAsync();

                    foreach (IFile FCFile in featureClassFiles)
                    {
                        if (FCFile.Name.StartsWith(FEATURE_CLASS_PREFIX))
                            await FCFile.DeleteAsync();
                    }

                    return true;
                }
                return false;
           }
            catch (Exception e) { throw e; }
            finally { }
        }

        /// <summary>
        /// Uses the same write-then-truncate pattern as SaveProjectXmlFile, targeting the per-user
        /// feature class file under the general semaphore.
        /// </summary>
        public async Task SaveUserFeatureClassXmlFile(int FCId, FeatureDefinition FCParameters)
        {
            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                System.Xml.Serialization.XmlSerializer FCSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FeatureDefinition));

                // If the .xml is missing, create it
                IFile DestXml = await GetUserFeatureClassXmlFile(FCId, true);

                if (DestXml != null)
                {
                    using (Stream DestFileStream = await DestXml.OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                        DestFileStream.Position = 0;
                        FCSerializer.Serialize(DestFileStream, FCParameters);
                        DestFileStream.SetLength(DestFileStream.Position);
                    }
                    return;
                }
                throw new IOException();
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
        }
        /* ------------------------------------------------------------------------- */
        /* Dealing with the Layers files --------------------------------- */

        // Return the IFolder of the Downloads
        public async Task<IFolder> GetLayersFolder()
        {
            // Get the Download IFolder
            return await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);
        }

        // Return the IFile of the layer file or null if file not exists and createIfAbsent=false
        public async Task<IFile> GetLayerBinaryFile(int layerId, bool createIfAbsent = false)
        {
            // The file name comes from GetLayerBinaryFilename; id 188 looks up Layer.188.mbtiles
            // in the Layers folder on the storage selected by UseRemovableStorage.
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);

            if (downloadsIFolder != null)
            {
                // Retrieve the file Name
                string layerFilename = GetLayerBinaryFilename(layerId);
                // Get the layer File contained in the downloads folder
                return await downloadsIFolder.GetFileAsync(layerFilename, createIfAbsent);
            }

            return null;
        }

        /// <summary>
        /// Blocking counterpart of GetLayerBinaryFile that resolves the same folder and file name.
        /// </summary>
        public IFile GetLayerBinaryFileSync(int layerId, bool createIfAbsent = false)
        {
            IFolder downloadsIFolder = this.FileAccessSys.GetFolder(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);

            if (downloadsIFolder != null)
            {
                // Retrieve the file Name
                string layerFilename = GetLayerBinaryFilename(layerId);
                // Get the layer File contained in the downloads folder
                return downloadsIFolder.GetFile(layerFilename, createIfAbsent);
            }

            return null;
        }

        /// <summary>
        /// Always hands back an empty file. Any existing file with that name in Layers/Temporal is
        /// deleted first, and then the file is created anew.
        /// </summary>
        public async Task<IFile> CreateTemporalFile(string fileName)
        {
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);
            if (downloadsIFolder != null)
            {
                IFolder temporalIFolder = await downloadsIFolder.GetFolderAsync("Temporal", true);

                if (await temporalIFolder.FileExistAsync(fileName))
                    await (await temporalIFolder.GetFileAsync(fileName, false)).DeleteAsync();

                return await temporalIFolder.GetFileAsync(fileName, true);
            }

            return null;
        }

        /// <summary>
        /// Empties the Temporal folder, creating it first if it is missing, but leaves the folder
        /// itself in place.
        /// </summary>
        public async Task ClearTemporalFiles()
        {
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);
            if (downloadsIFolder != null)
            {
                foreach (var file in await (await downloadsIFolder.GetFolderAsync("Temporal", true)).GetFilesAsync())
                    await file.DeleteAsync();
            }
        }

        // Return true if an Layer file exist
        public async Task<bool> LayerBinaryFileExists(int layerId)
        {
            // Get the File contained in the downloads folder
            return await GetLayerBinaryFile(layerId, false) != null;
        }

        // Get the Layer file name
        public string GetLayerBinaryFilename(int layerId)
        {
            // Layer id 188 gives "Layer.188.mbtiles".
            return LAYER_PREFIX + "." + layerId + LAYER_FILE_EXTENSION;
        }

        // Return the List of current Layer Ids available in the downloads folder
        public async Task<List<int>> GetCurrentLayerIds()
        {
            List<int> listToReturn = new List<int>();

            IFolder layersIFolder = await this.GetLayersFolder();
            IEnumerable<IFile> layerFiles = await layersIFolder.GetFilesAsync();

            foreach (IFile layerFile in layerFiles)
            {
                // Splitting "Layer.188.mbtiles" gives three parts, so 188 is kept. Any extension
                // is accepted, so "Layer.188.zip" is listed too, and a layer present in two
                // formats yields its id twice.
                string[] nameParts = layerFile.Name.Split(new char[] { '.' });

                // Validate if the format is like "Layer.188.mbtiles" or "Layer.188.zip" and get the Id from the file name
                if (nameParts.Length > 2 && nameParts[0] == LAYER_PREFIX && int.TryParse(nameParts[1], out int layerId))
                {
                    listToReturn.Add(layerId);
                }
            }

            return listToReturn;
        }

        /* ------------------------------------------------------------------------- */
        /* Dealing with geoid -------------------------------------------- */

        // Return the Geoid file name
        public string GetGeoidFilename(int geoidId)
        {
            // The invariant culture keeps the id free of locale formatting. Id 16 gives
            // "Geoid.16", and the caller appends one of the three geoid extensions.
            return GEOID_PREFIX + "." + geoidId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Return the List of current Geoid Ids available in the downloads folder
        public async Task<List<int>> GetCurrentGeoidIds()
        {
            List<int> listToReturn = new List<int>();

            // Get the Download IFolder
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);
            IEnumerable<IFile> geoidFiles = await downloadsIFolder.GetFilesAsync();

            foreach (IFile layerFile in geoidFiles)
            {
                // Geoid grids share the Layers folder with map layers. "Geoid.16.bin" and
                // "Geoid.16.surfer" would each add 16, so the list can contain the same id twice.
                string[] nameParts = layerFile.Name.Split(new char[] { '.' });

                // Validate if the format is like "Geoid.16.bin" or "Geoid.16.surfer" and get the Id from the file name                
                if (nameParts.Length > 2 && nameParts[0] == GEOID_PREFIX && int.TryParse(nameParts[1], out int geoidId))
                {
                    listToReturn.Add(geoidId);
                }
            }

            return listToReturn;
        }

        // Return the Geoid Grid file (bin or surfer)
        internal async Task<Torvoza.Common.Grid.GeoidGridAbstract> GetGeoidManager(int geoidId)
        {
            // Tries Geoid.{id}.bin, then .bin2008, then .surfer. The first file found decides
            // which reader is used. If that file fails to load, the method returns null without
            // trying the remaining extensions.
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);

            if (downloadsIFolder != null)
            {
                // Retrieve the file Name
                string geoidFilename = GetGeoidFilename(geoidId);

                // Get the File contained in the downloads folder
                IFile geoidFile = await downloadsIFolder.GetFileAsync(geoidFilename + GEOID_FILE_EXTENSION1, false);
                if (geoidFile != null)
                {
                    Common.Grid.GeoidGridBin manager = new Common.Grid.GeoidGridBin();
                    // A false return from SetGridFile and an IsReadyToUse that stays false both
                    // yield null, so callers see the same result for a missing grid and an
                    // unreadable one.
                    if (manager.SetGridFile(geoidFile.Path) == false)
                        return null;

                    // Check that the file was loaded
                    if (manager.IsReadyToUse == false)
                        return null;

                    return manager;
                }

                // Try with the other extension name convention
                geoidFile = await downloadsIFolder.GetFileAsync(geoidFilename + GEOID_FILE_EXTENSION2, false);
                if (geoidFile != null)
                {
                    Common.Grid.GeoidGridBinEGM2008Based manager = new Common.Grid.GeoidGridBinEGM2008Based();
                    if (manager.SetGridFile(geoidFile.Path) == false)
                        return null;

                    // Check that the file was loaded
                    if (manager.IsReadyToUse == false)
                        return null;

                    return manager;
                }

                // Try with the other extension name convention
                geoidFile = await downloadsIFolder.GetFileAsync(geoidFilename + GEOID_FILE_EXTENSION3, false);
                if (geoidFile != null)
                {
                    // This reader takes the path in its constructor rather than through
                    // SetGridFile, so readiness is the only check applied.
                    Common.Grid.GeoidGridSurfer manager = new Common.Grid.GeoidGridSurfer(geoidFile.Path);
                    // Check that the file was loaded
                    if (manager.IsReadyToUse == false)
                        return null;

                    return manager;
                }

                return null;
            }

            return null;
        }

        /* ------------------------------------------------------------------------- */
        /* Dealing with datum shifts json file -------------------------------------- */
        private string DATUM_SHIFTS_FILE { get; } = "DatumShifts.json";

        /// <summary>
        /// DatumShifts.json lives in the Layers folder, next to the downloaded layers and geoid
        /// grids.
        /// </summary>
        public async Task<IFile> GetDatumShiftFile(bool createIfAbsent = false)
        {
            IFolder downloadsIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Layers, this.AppSettings.UseRemovableStorage);
            if (downloadsIFolder != null)
            {
                return await downloadsIFolder.GetFileAsync(DATUM_SHIFTS_FILE, createIfAbsent);
            }
            return null;
        }

        /// <summary>
        /// Reads the downloaded file when one exists and otherwise the copy embedded in the
        /// assembly. If no resource matches that name, GetManifestResourceStream returns null and
        /// the StreamReader constructor throws.
        /// </summary>
        public async Task<String> GetDatumShiftFileContents()
        {
            var datumShiftFile = await this.GetDatumShiftFile();
            if (datumShiftFile != null)
            {
                using (Stream stream = await datumShiftFile.OpenAsync(OpenFileAccess.Read))
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
            else
            {
                // load default Shift file from resources
                var assembly = typeof(FileManager).GetTypeInfo().Assembly;
                using (Stream stream = assembly.GetManifestResourceStream("Torvoza.Mobile.Application.EZCollector.Resources.DatumShifts.json"))
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }


        public async Task SaveDatumShiftFile(string fileContents)
        {
            try
            {
                // Convert the json to bytes
                byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(fileContents);

                // Get the IFile
                IFile datumShiftIFile = await GetDatumShiftFile(true);

                if (datumShiftIFile != null)
                {
                    using (Stream destFileStream = await datumShiftIFile.OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                        // Setting Position to 0 and then SetLength to the byte count makes this a
                        // full overwrite; 300 bytes written over a 500-byte file leave 300.
                        destFileStream.Position = 0;
                        await destFileStream.WriteAsync(contentBytes, 0, contentBytes.Length);
                        destFileStream.SetLength(contentBytes.Length);
                        return;
                    }
                }
                throw new IOException();
            }
            catch (Exception e) { throw e; }
        }

        public async Task SaveProjectsWithDatumShiftChange(IEnumerable<int> projectsWithShiftChange)
        {
            try
            {
                // Get the IFile
                IFolder privateFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.PrivateInternalRoaming, this.AppSettings.UseRemovableStorage);

                if (privateFolder != null)
                {
                    // An empty or null set deletes the file, so GetProjectsWithDatumShiftChange
                    // then returns null rather than an empty list.
                    if (projectsWithShiftChange == null || projectsWithShiftChange.Count() == 0)
                    {
                        await privateFolder.DeleteFileAsync(FORMS_WITH_DATUM_SHIFTS_CHANGE);
                    }
                    else
                    {
                        using (var fileStream = await (await privateFolder.GetFileAsync(FORMS_WITH_DATUM_SHIFTS_CHANGE, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                        using (StreamWriter sw = new StreamWriter(fileStream))
                        {
                            // Ids are written comma-separated on a single line, so {3, 7} becomes
                            // "3,7" followed by a line break. After the flush, SetLength cuts off
                            // any longer older content.
                            await sw.WriteLineAsync(string.Join(",", projectsWithShiftChange));
                            await sw.FlushAsync();
                            fileStream.SetLength(fileStream.Position);
                        }
                    }
                }
            }
            catch (Exception e) { throw e; }
        }

        private string FORMS_WITH_DATUM_SHIFTS_CHANGE { get; } = "FormsWithDatumShiftChange.csv";
        public async Task<IEnumerable<int>> GetProjectsWithDatumShiftChange()
        {
            try
            {
                // Get the IFile
                IFolder privateFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.PrivateInternalRoaming, this.AppSettings.UseRemovableStorage);
                if (privateFolder != null)
                {
                    var metadataIFile = await privateFolder.GetFileAsync(FORMS_WITH_DATUM_SHIFTS_CHANGE, false);
                    if (metadataIFile != null)
                    {
                        // "3,7" followed by a line break parses to [3, 7], because int.Parse
                        // accepts trailing whitespace. An empty or non-numeric entry makes
                        // int.Parse throw a FormatException, which propagates to the caller. A
                        // missing file returns null.
                        using (var fileStream = await metadataIFile.OpenAsync(OpenFileAccess.Read))
                        using (StreamReader sr = new StreamReader(fileStream))
                            return (await sr.ReadToEndAsync()).Split(',').Select(int.Parse).ToList();
                    }
                }
            }
            catch (Exception e) { throw e; }

            return null;
        }

        /* ------------------------------------------------------------------------- */
        /* Dealing with the Media files (sound, photo and video) --------------------- */

        public async Task<IFile> GetAttributeFile(int projectId, string fileName, bool createIfAbsent, AttributeFileTypeEnum attrFileType = AttributeFileTypeEnum.Photo)
        {
            IFile returnedFile = null;

            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                // The media folder is chosen by type, and then a per-project subfolder is created
                // when absent: "Project.5" on UWP and "5" elsewhere. GetAttributesFolder and
                // ConfirmCandidateAttributeFile build the same name, so all three must change
                // together.
                IFolder attrIFolder = await GetMediaFolderForAttributeType(attrFileType);
                if (attrIFolder != null)
                {
                    // Attributes/File.projectId.xxx.jpg
                    IFolder attrFilesIFolder = await attrIFolder.GetFolderAsync(Device.RuntimePlatform == "UWP" ? PROJECT_PREFIX + projectId : projectId.ToString(), true);
                    if (attrFilesIFolder != null)
                        returnedFile = await attrFilesIFolder.GetFileAsync(fileName, createIfAbsent);
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }


            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
                
            return returnedFile;
        }
        /// <summary>
        /// Returns the per-project media folder, creating it when absent, without taking the
        /// semaphore. The cleanup methods below call it in loops for that reason.
        /// </summary>
        public async Task<IFolder> GetAttributesFolder(int projectId, AttributeFileTypeEnum attrFileType = AttributeFileTypeEnum.Photo)
        {
            IFolder attrIFolder = await GetMediaFolderForAttributeType(attrFileType);
            if (attrIFolder != null)
            {
                // Attributes
                IFolder attrFilesIFolder = await attrIFolder.GetFolderAsync(Device.RuntimePlatform == "UWP" ? PROJECT_PREFIX + projectId : projectId.ToString(), true);
                if (attrFilesIFolder != null)
                    return attrFilesIFolder;
            }

            return null;
        }
        /// <summary>
        /// Maps Picture, Video and Sound formats to their media types; any other format returns
        /// null. attrDef is dereferenced directly, so null throws.
        /// </summary>
        public async Task<IFolder> GetAttributesFolder(int projectId, AttributeDefinition attrDef)
        {
            if (attrDef.Format == AttributeFormat.Picture)
                return await GetAttributesFolder(projectId, AttributeFileTypeEnum.Photo);
            if (attrDef.Format == AttributeFormat.Video)
                return await GetAttributesFolder(projectId, AttributeFileTypeEnum.Video);
            if (attrDef.Format == AttributeFormat.Sound)
                return await GetAttributesFolder(projectId, AttributeFileTypeEnum.Sound);

            return null;
        }

        // Query the Candidates
        public async Task<IFile> GetCandidateAttributeFile(int projectId, string fileName, bool createIfAbsent, AttributeFileTypeEnum attrFileType = AttributeFileTypeEnum.Photo)
        {
            IFile returnedFile = null;

            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                // Candidates are kept per media type but not per project. projectId is not used
                // here, so all projects share one Candidates folder per type.
                IFolder attrIFolder = await GetMediaFolderForAttributeType(attrFileType);
                if (attrIFolder != null)
                {
                    IFolder attrCandidateFilesIFolder = await attrIFolder.GetFolderAsync(CANDIDATE_ATTRIBUTES_FILES_FOLDER, true);
                    if (attrCandidateFilesIFolder != null)
                        returnedFile = await attrCandidateFilesIFolder.GetFileAsync(fileName, createIfAbsent);
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }


            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            return returnedFile;
        }

        public async Task<IFile> GetThumbnailFile(int projectId, string fileName, bool createIfAbsent)
        {

            IFile returnedFile = null;
            // Every thumbnail name ends in .jpg and keeps the media file's base name:
            // "File.3.g.5ab.mp4" gives "File.3.g.5ab.jpg", and a photo keeps its own name.
            string newfileName = fileName;
            //always for jpg thumbnail
            if (Path.GetExtension(fileName).ToLower() != "jpg" && Path.GetExtension(fileName).ToLower() != "jpeg")
                newfileName = Path.GetFileNameWithoutExtension(fileName) + ".jpg";


            // Lock other queries
            Exception exception = null;
            await this.semaphore.WaitAsync();

            try
            {
                // Thumbnails live in UserIFolder/Project.{id}/Thumbnails, even when
                // GetCurrentProjectFolder would choose the public folder for the database.
                var projectIFolder = await this.UserIFolder.GetFolderAsync($@"{PROJECT_PREFIX}{projectId}", true);

                if (projectIFolder != null)
                {
                    IFolder TmbImagesFolder = await projectIFolder.GetFolderAsync(THUMBNAIL_FILES_FOLDER, true);
                    if (TmbImagesFolder != null)
                        returnedFile = await TmbImagesFolder.GetFileAsync(newfileName, createIfAbsent);
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }


            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            return returnedFile;
        }


        /// <summary>
        /// Moves a capture from the shared Candidates folder into the per-project media folder.
        /// GetCandidateAttributeFile releases its lock before returning, so no semaphore is held
        /// during the move.
        /// </summary>
        public async Task<bool> ConfirmCandidateAttributeFile(int projectId, string fileName, AttributeFileTypeEnum attrFileType = AttributeFileTypeEnum.Photo)
        {
            IFile candidatePhoto = await GetCandidateAttributeFile(projectId, fileName, false, attrFileType);
            if (candidatePhoto != null)
            {
                IFolder attrIFolder = await GetMediaFolderForAttributeType(attrFileType);
                if (attrIFolder != null)
                {
                    IFolder attrFilesIFolder = await attrIFolder.GetFolderAsync(Device.RuntimePlatform == "UWP" ? PROJECT_PREFIX + projectId : projectId.ToString(), true);
                    if (attrFilesIFolder != null)
                    {
                        // Returns true once the move call completes. It returns false when the
                        // candidate file, the media folder or the project subfolder is not
                        // obtained.
                        await candidatePhoto.MoveToAsync(attrFilesIFolder, null);

                        return true;
                    }
                }
            }
            return false;
        }
        public async Task CreateThumbnail(int projectID, IFile originalPhoto)
        {
            try
            {
                using (var fileStream = await originalPhoto.OpenAsync(OpenFileAccess.Read))
                using (MemoryStream ms = new MemoryStream())
                {
                    fileStream.CopyTo(ms);
                    var imageBytes = ms.ToArray();
                    
                    // The target size is 256 on phones and 512 on every other idiom, and is passed
                    // to the platform IImageResizer as given.
                    float size = Device.Idiom == TargetIdiom.Phone ? 256 : 512;

                    byte[] resizedImage;
                    // UWP uses the async resizer and other platforms the blocking one. Both come
                    // from DependencyService, so a platform with no registered implementation ends
                    // in an exception that the empty catch swallows.
                    if (Device.RuntimePlatform == "UWP")  //impement async for UWP for size optimization
                        resizedImage = await DependencyService.Get<IImageResizer>().ResizeImageAsync(imageBytes, size);
                    else //its synchronous by default
                        resizedImage = DependencyService.Get<IImageResizer>().ResizeImage(imageBytes, size);


                    // The thumbnail path comes from GetThumbnailFile, which holds the general
                    // semaphore only for the lookup. Any failure while reading, resizing or
                    // writing is swallowed, so thumbnail creation never fails its caller.
                    using (var thumbFileStream = await (await GetThumbnailFile(projectID, originalPhoto.Name, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                         await thumbFileStream.WriteAsync(resizedImage, 0, resizedImage.Length);
                    }
                }
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Obtains a frame at time value 1 from the platform IThumbnailFromVideoGenerator. The
        /// frame is stored under the video's base name with .jpg, and errors are swallowed as in
        /// CreateThumbnail.
        /// </summary>
        public async Task CreateThumbnailFromVideo(int projectID, IFile originalVideo)
        {
            try
            {
                byte[] imageFromVideo;
                var time = 1L;
                if (Device.RuntimePlatform == "UWP")  //impement async for UWP for size optimization
                    imageFromVideo = await DependencyService.Get<IThumbnailFromVideoGenerator>().GetThumbnailFromVideoAsync(originalVideo.Path, time);
                else //its synchronous by default
                    imageFromVideo = DependencyService.Get<IThumbnailFromVideoGenerator>().GetThumbnailFromVideo(originalVideo.Path, time);


                using (var thumbFileStream = await (await GetThumbnailFile(projectID, originalVideo.Name, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                {
                    await thumbFileStream.WriteAsync(imageFromVideo, 0, imageFromVideo.Length);
                }
            }
            catch { }
        }


        /// <summary>
        /// Video maps to Movies and Sound to SoundRecording. Every other type, Photo included, maps
        /// to Pictures.
        /// </summary>
        public async Task<IFolder> GetMediaFolderForAttributeType(AttributeFileTypeEnum attrFileType)
        {
            IFolder attrIFolder = null;
            if (attrFileType == AttributeFileTypeEnum.Video)
                attrIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Movies, this.AppSettings.UseRemovableStorage);
            else if (attrFileType == AttributeFileTypeEnum.Sound)
                attrIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.SoundRecording, this.AppSettings.UseRemovableStorage);
            else
                attrIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Pictures, this.AppSettings.UseRemovableStorage);
            return attrIFolder;
        }

        /// <summary>
        /// Form 12, feature "g", attribute 3 and unique id U give "File.12.g.3U.jpg". The unique id
        /// is joined to the attribute id with no dot, and GetInfoFromMediaFileName separates them
        /// by taking the last 12 characters.
        /// </summary>
        public string CreatePhotoFileName(int FormID, string FeatureGuid, int AttributeId)
        {
            string UniqueID = SessionItem.CreatureUniqueID();
            return ATTRIBUTE_FILE_PREFIX + "." + FormID + "." + FeatureGuid + "." + AttributeId + (UniqueID) + PHOTO_FILE_EXTENSION;
        }

        public string CreateVideoFileName(int FormID, string FeatureGuid, int AttributeId)
        {
            string UniqueID = SessionItem.CreatureUniqueID();
            // Built like CreatePhotoFileName, but the extension is .mov on iOS and .mp4 everywhere
            // else.
            return ATTRIBUTE_FILE_PREFIX + "." + FormID.ToString() + "." + FeatureGuid + "." + AttributeId + (UniqueID) + (Device.RuntimePlatform == "iOS" ? VIDEO_FILE_EXTENSION_IOS : VIDEO_FILE_EXTENSION) ;
        }

        public string CreateRecordingFileName(int FormID, string FeatureGuid, int AttributeId, string differentFileExtension = null)
        {
            string UniqueID = SessionItem.CreatureUniqueID();
            // differentFileExtension must include its leading dot, such as ".wav", because it is
            // appended as is. Null falls back to .m4a.
            return ATTRIBUTE_FILE_PREFIX + "." + FormID.ToString() + "." + FeatureGuid + "." + AttributeId + (UniqueID) + (differentFileExtension ?? SOUND_FILE_EXTENSION);
        }
        
        /// <summary>
        /// Parses names built by the Create*FileName methods. The outputs are reset first, but
        /// FormId and FeatureGuid may already be filled when a later check fails and false is
        /// returned.
        /// </summary>
        public bool GetInfoFromMediaFileName(string mediaFileName, out int FormId, out string FeatureGuid, out int AttributeId, out string UniqueId)
        {
            FormId = -1;
            FeatureGuid = "";
            UniqueId = "";
            AttributeId = -1;

            string[] nameParts = mediaFileName.Split(new char[] { '.' });
            // At least five dot-separated parts are needed: prefix, form id, feature guid,
            // attribute id joined to the unique id, and extension. A guid containing dots shifts
            // the parts and makes parsing fail.
            if (nameParts.Length < 5)
                return false;
            
            if (nameParts[0] != ATTRIBUTE_FILE_PREFIX)
                return false;

            if (int.TryParse(nameParts[1], out FormId))
            {
                FeatureGuid = nameParts[2];
                // The last 12 characters of the fourth part are the unique id, and the rest must
                // parse as the attribute id. "3ABCDEFGHIJKL", 13 characters long, yields attribute
                // 3; a part of 12 characters or fewer is rejected.
                if (nameParts[3].Length > 12)
                {
                    UniqueId = nameParts[3].Substring(nameParts[3].Length - 12, 12);
                    if (int.TryParse(nameParts[3].Substring(0, nameParts[3].Length - 12), out AttributeId))
                        return true;
                }
            }

            return false;
        }

        // Delete all candidate attribute files (pictures, videos, sounds)
        public async Task<bool> DeleteAllCandidateAttributeFiles()
        {
            // Lock other queries
            Exception exception = null;
            // Clears the Candidates folder of all three media types under one lock. These folder
            // lookups pass false rather than the UseRemovableStorage setting used by
            // GetMediaFolderForAttributeType.
            await this.semaphore.WaitAsync();

            try
            {
                // Picture folder
                IFolder PictureIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Pictures, false);
                if (PictureIFolder != null)
                {
                    IFolder AttributesFilesIFolder = await PictureIFolder.GetFolderAsync(CANDIDATE_ATTRIBUTES_FILES_FOLDER, true);
                    if (AttributesFilesIFolder != null)
                    {
                        // Delete the files one by one                        
                        foreach (IFile DelImgFile in await AttributesFilesIFolder.GetFilesAsync())
                            await DelImgFile.DeleteAsync();
                    }
                }

                // Videos folder
                IFolder VideoIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.Movies, false);
                if (VideoIFolder != null)
                {
                    IFolder VideoFilesIFolder = await VideoIFolder.GetFolderAsync(CANDIDATE_ATTRIBUTES_FILES_FOLDER, true);
                    if (VideoFilesIFolder != null)
                    {
                        // Delete the video files one by one
                        IEnumerable<IFile> candidateVideoFiles = await VideoFilesIFolder.GetFilesAsync();
                        foreach (IFile DelVidFile in candidateVideoFiles)
                            await DelVidFile.DeleteAsync();
                    }
                }

                // Recordings folder
                IFolder RecordIFolder = await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.SoundRecording, false);
                if (RecordIFolder != null)
                { 
                    IFolder RecordFilesIFolder = await RecordIFolder.GetFolderAsync(CANDIDATE_ATTRIBUTES_FILES_FOLDER, true);
                    if (RecordFilesIFolder != null)
                    {
                        // Delete the recording files one by one
                        IEnumerable<IFile> candidateRecordingFiles = await RecordFilesIFolder.GetFilesAsync();
                        foreach (IFile DelRecFile in candidateRecordingFiles)
                            await DelRecFile.DeleteAsync();
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }


            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;

            // Returns true whenever no exception occurred, even when some folders were not
            // obtained.
            return true;
        }


        public async Task<bool> DeleteMediaForProject(int projectId)
        {
            // Visits every AttributeFileTypeEnum value. GetAttributesFolder creates the
            // per-project folder when absent, so a folder can be created only to be scanned and
            // then deleted.
            foreach (AttributeFileTypeEnum attrFileType in Enum.GetValues(typeof(AttributeFileTypeEnum)))
            {
                var mediaFilesIFolder = await GetAttributesFolder(projectId, attrFileType);
                if (mediaFilesIFolder != null)
                {
                    // Stays false only when every non-marker file had its marker, and in that case
                    // the folder is deleted. Orphaned .sent files on their own do not keep the
                    // folder.
                    bool unsentFilesStillPresent = false;
                    var listOfFiles = await mediaFilesIFolder.GetFilesAsync();
                    foreach (var mediaFile in listOfFiles)
                    {
                        // A media file's marker is its base name plus .sent, so "File.3.g.5ab.jpg"
                        // pairs with "File.3.g.5ab.sent". Marker files are skipped here, so they
                        // are deleted only together with their media.
                        if (mediaFile.Name.ToLower().EndsWith(".sent") == false)
                        {
                            // Check with the .sent file exists, otherwise do not delete the media
                            string sentFileName = Path.GetFileNameWithoutExtension(mediaFile.Name) + ".sent";
                            var sentIFile = await mediaFilesIFolder.GetFileAsync(sentFileName, false);

                            if (sentIFile != null)
                            {
                                // The media file and its marker are deleted before the thumbnail
                                // lookup. That lookup takes the general semaphore, and this method
                                // holds no lock itself.
                                await mediaFile.DeleteAsync();
                                await sentIFile.DeleteAsync();

                                // Recheck the thumbnail associated with this media... if present, remove it
                                var thumbnailIFile = await GetThumbnailFile(projectId, mediaFile.Name, false);
                                if (thumbnailIFile != null)
                                    await thumbnailIFile.DeleteAsync();
                            }
                            else
                            {
                                // The media file might not be uploaded, so keep the parent folder
                                unsentFilesStillPresent = true;
                            }
                        }
                    }

                    // Cleanup to be sure
                    if (unsentFilesStillPresent == false)
                        await mediaFilesIFolder.DeleteAsync();
                }
            }

            // Always returns true; failures surface only as exceptions.
            return true;
        }

        // Remove the media for a list of forms if the corresponding .sent file is present
        // This is made to clean up media without removing a whole project that might still be in use
        public async Task<bool> DeleteMediaForForms (int projectId, IEnumerable<FeatureClassDefinition> formsToRemove)
        {
            foreach (AttributeFileTypeEnum attrFileType in Enum.GetValues(typeof(AttributeFileTypeEnum)))
            {
                var mediaFilesIFolder = await GetAttributesFolder(projectId, attrFileType);
                if (mediaFilesIFolder != null)
                {
                    var listOfFiles = await mediaFilesIFolder.GetFilesAsync();
                    foreach (var mediaFile in listOfFiles)
                    {
                        if (mediaFile.Name.ToLower().EndsWith(".sent") == false)
                        {
                            bool conventionalFileName = true;
                            // A name that parses is skipped unless its form id is in
                            // formsToRemove. A name that does not parse is removable whatever its
                            // form, but it is still deleted only when its .sent marker exists.
                            if (this.GetInfoFromMediaFileName(mediaFile.Name, out int mediaFormId, out string mediaFeatureGuid, out int mediaAttributeId, out string uniqueId))
                            {
                                if (formsToRemove.Any(x => x.Id == mediaFormId) == false)
                                    continue;
                            }
                            else
                            {
                                // Those files are generated directly by the image providers and are temporal
                                conventionalFileName = false;
                            }

                            // Check with the .sent file exists, otherwise do not delete the media
                            string sentFileName = Path.GetFileNameWithoutExtension(mediaFile.Name) + ".sent";
                            var sentIFile = await mediaFilesIFolder.GetFileAsync(sentFileName, false);

                            // The thumbnail is looked up and deleted only for conventionally named
                            // files; unparsed names get their media and marker deleted and nothing
                            // else.
                            if (sentIFile != null)
                            {
                                await mediaFile.DeleteAsync();
                                await sentIFile.DeleteAsync();

                                // Recheck the thumbnail associated with this media... if present, remove it
                                if (conventionalFileName)
                                {
                                    var thumbnailIFile = await GetThumbnailFile(projectId, mediaFile.Name, false);
                                    if (thumbnailIFile != null)
                                        await thumbnailIFile.DeleteAsync();
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        // Remove the media for a list of features if the corresponding .sent file is present
        // This is made to clean up pictures without removing a whole project that might still be in use
        public async Task<bool> DeleteMediaForFeatures(int projectId, IEnumerable<FeatureItem> listOfFeaturesToDelete, DateTime? beforeThisDateInUTC = null)
        {
            // Each feature's attributes are deserialized first, because AttributesList is read
            // immediately afterwards.
            foreach (FeatureItem featureToDelete in listOfFeaturesToDelete)
            {
                // Load the values of the attributes
                featureToDelete.DeserializeAttributes();
                foreach (AttributeItem attr in featureToDelete.AttributesList)
                {
                    if (attr.AttributeValue != null)
                    {
                        string mediaFileName = attr.AttributeValue?.ToString();
                        IFolder mediaFilesIFolder;
                        // The media type is inferred from the extension of the attribute value.
                        // Values that are not media file names, such as numbers or free text,
                        // reach continue and are ignored.
                        if (this.IsPicture(mediaFileName))
                            mediaFilesIFolder = await GetAttributesFolder(projectId, AttributeFileTypeEnum.Photo);
                        else if (this.IsVideo(mediaFileName))
                            mediaFilesIFolder = await GetAttributesFolder(projectId, AttributeFileTypeEnum.Video);
                        else if (this.IsRecording(mediaFileName))
                            mediaFilesIFolder = await GetAttributesFolder(projectId, AttributeFileTypeEnum.Sound);
                        else
                            continue;

                        if (mediaFilesIFolder != null)
                        {
                            IFile mediaFile = await mediaFilesIFolder.GetFileAsync(mediaFileName, false);
                            if (mediaFile != null)
                            {
                                // Take in account the last creation of modification date of the media file
                                if (beforeThisDateInUTC != null)
                                {
                                    // With a cutoff, files modified after it are kept. A cutoff of
                                    // 10:00 UTC keeps a file changed at 10:05 and deletes one
                                    // changed at 09:55, provided its .sent marker exists.
                                    DateTimeOffset lastModifiedDate = (await mediaFile.GetLastModifiedAsync()).ToUniversalTime();
                                    if (lastModifiedDate > beforeThisDateInUTC.Value)
                                        continue;
                                }

                                // Check with the .sent file exists, otherwise do not delete the picture
                                string sentFileName = Path.GetFileNameWithoutExtension(mediaFile.Name) + ".sent";
                                var sentIFile = await mediaFilesIFolder.GetFileAsync(sentFileName, false);
                                if (sentIFile != null)
                                {
                                    await mediaFile.DeleteAsync();
                                    await sentIFile.DeleteAsync();

                                    // Recheck the thumbnail associated with this picture... if present, remove it
                                    var thumbnailIFile = await GetThumbnailFile(projectId, mediaFile.Name, false);
                                    if (thumbnailIFile != null)
                                        await thumbnailIFile.DeleteAsync();
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Uses a Download folder under the private root, fetched here instead of read from the
        /// RootIFolder property, which this local variable shadows. It therefore works before
        /// SetClientAndUser, and it creates the file by default.
        /// </summary>
        public async Task<IFile> GetTempDownloadedFile(string FileName, bool CreateIfAbsent = true)
        {
            IFolder RootIFolder = await FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.PrivateInternalRoaming, false);
            
            if (RootIFolder == null)
                return null;
            IFolder DownloadsIFolder = await RootIFolder.GetFolderAsync("Download", true);
            
            if (DownloadsIFolder == null)
                return null;
            
            return await DownloadsIFolder.GetFileAsync(FileName, CreateIfAbsent);
        }

        
        /* ------------------------------------------------------------------------- */

        // Doing extension base media type discovery, not ideal but fast
        public bool IsPicture(string fileName)
        {
            // Classification is by extension only and ignores case. A name without an extension
            // gives "" and is neither a picture, a video nor a recording.
            string extension = Path.GetExtension(fileName).ToLower();
            return extension == ".jpeg" || extension == ".jpg" || extension == ".png" || extension == ".gif" || extension == ".bmp";
        }

        public bool IsVideo(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            return extension == ".mov" || extension == ".mp4" || extension == ".wmv" || extension == ".avi";
        }

        public bool IsRecording(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            return extension == ".mp3" || extension == ".m4a" || extension == ".wav" || extension == ".ogg" || extension == ".wma";
        }

        /// <summary>
        /// Used to build plain file paths for SQLite, which opens paths directly instead of going
        /// through IFolder. UWP uses a backslash and other platforms a slash.
        /// </summary>
        private static string FolderSeparator
        {
            get
            {
                return Device.RuntimePlatform == "UWP" ? @"\" : @"/";
            }
        }

        public async Task<IFile> GetDatabaseFile(int projectId, bool createIfAbsent = false)
        {
            IFolder projectIFolder = await GetCurrentProjectFolder(projectId);

            // Any .sqlite file in the project folder is accepted whatever its name, and the first
            // one listed wins. Only when none exists is "Project.{id}.sqlite" created, for example
            // Project.7.sqlite.
            if (projectIFolder != null)
            {
                // Check if file already exist
                var databaseIFile = (await projectIFolder.GetFilesAsync()).FirstOrDefault(x => Path.GetExtension(x.Name).ToLower() == ".sqlite");
                if (databaseIFile != null)
                    return databaseIFile;
             
                if (createIfAbsent)
                {
                    // Doing this extra steps as SQLite do not support the encryption provided by IFolder SystemIO, etc...
                    string dbFilename = PROJECT_PREFIX + projectId + ".sqlite";

                    // Create the file
                    CreateSQlite(projectIFolder, dbFilename);
                    // The file is fetched through the folder again after SQLite has created it on
                    // disk, so the caller receives an IFile for the new database.
                    return await projectIFolder.GetFileAsync(dbFilename, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetDatabaseFile, but it returns a path string for SQLite. Any exception,
        /// including the one thrown when no user folder is set, yields null instead of propagating.
        /// </summary>
        public async Task<string> GetDatabasePath(int projectId, bool createIfAbsent = false)
        {
            try
            { 
                IFolder projectIFolder = await GetCurrentProjectFolder(projectId);

                if (projectIFolder != null)
                {
                    // Doing this extra steps as SQLite do not support the encryption provided by IFolder SystemIO, etc...
                    var databaseIFile = (await projectIFolder.GetFilesAsync()).FirstOrDefault(x => Path.GetExtension(x.Name).ToLower() == ".sqlite");

                    if (databaseIFile != null)
                        return databaseIFile.Path;

                    if (createIfAbsent)
                    {
                        // Doing this extra steps as SQLite do not support the encryption provided by IFolder SystemIO, etc...
                        string dbFilename = PROJECT_PREFIX + projectId + ".sqlite";

                        // Create the file
                        CreateSQlite(projectIFolder, dbFilename);
                        // The path is composed by hand, "<folder path>/Project.7.sqlite", or with
                        // a backslash on UWP.
                        return projectIFolder.Path + FolderSeparator + dbFilename;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Blocking counterpart of GetDatabasePath, using GetCurrentProjectFolderSync and the same
        /// null-on-exception rule.
        /// </summary>
        public string GetDatabasePathSync(int projectId, bool createIfAbsent = false)
        {
            try
            {
                IFolder projectIFolder = GetCurrentProjectFolderSync(projectId);

                if (projectIFolder != null)
                {
                    // Doing this extra steps as SQLite do not support the encryption provided by IFolder SystemIO, etc...
                    var databaseIFile = projectIFolder.GetFiles().FirstOrDefault(x => Path.GetExtension(x.Name).ToLower() == ".sqlite");

                    if (databaseIFile != null)
                        return databaseIFile.Path;

                    if (createIfAbsent)
                    {
                        // Doing this extra steps as SQLite do not support the encryption provided by IFolder SystemIO, etc...
                        string dbFilename = PROJECT_PREFIX + projectId + ".sqlite";

                        // Create the file
                        CreateSQlite(projectIFolder, dbFilename);
                        return projectIFolder.Path + FolderSeparator + dbFilename;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        // Create a file which will be used as a DB
        private void CreateSQlite(IFolder projectIFolder, string DBFileName)
		{
            // Create a sqlite if its not the case
            using (var dbAccess = new SQLite.SQLiteConnection(projectIFolder.Path + FolderSeparator + DBFileName, true))
            { 
                // Create / Update the tables
                dbAccess.CreateTable<FeatureItem>();
                // sqlite-net's CreateTable creates each table, or adds missing columns to an
                // existing one, so running this on an existing file keeps its rows. The true
                // passed when the connection was opened is sqlite-net's storeDateTimeAsTicks flag.
                // The final InsertOrReplace writes an InfoItem built with 1, replacing any row
                // with the same primary key.
                dbAccess.CreateTable<HistoryItem>();
                dbAccess.CreateTable<InfoItem>();
                dbAccess.CreateTable<TraceItem>();
                dbAccess.CreateTable<SessionItem>();

                // Save the current database parameters
                dbAccess.InsertOrReplace(new InfoItem(1));
            }
        }



        // Save the sync trace
		public async Task SaveSyncTraceFile(string DataToAppend)
        {
            // Lock other queries
            Exception exception = null;
            // Does nothing when PublicUserIFolder is unset. Otherwise it appends one line to
            // Debug/Upload.json under that folder, creating both the folder and the file as
            // needed.
            await this.semaphore.WaitAsync();

            try
            {
                if (this.PublicUserIFolder != null)
                {
                    IFolder debugFolder = await PublicUserIFolder.GetFolderAsync("Debug", true);
                    if (debugFolder != null)
                    {
                        // If missing, create it
                        using (Stream FileContents = await (await debugFolder.GetFileAsync(SYNC_TRACE_FILE, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                        using (StreamWriter TextContents = new StreamWriter(FileContents))
                        {
                            // Seeking to the current length before the first write turns this into
                            // an append. The StreamWriter writes at the stream position and is
                            // flushed when it is disposed.
                            long fileSize = FileContents.Length;
                            FileContents.Seek(fileSize, SeekOrigin.Begin);
                            await TextContents.WriteLineAsync(DataToAppend);
                        }
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
        }

        // Save error information
        public async Task SaveSQLiteTraceFileAsync(string DataToAppend)
        {
            // Lock other queries
            Exception exception = null;
            // Performs the same append as SaveSyncTraceFile, into Debug/SQLiteHistory.csv. Both
            // share the general semaphore, so tracing waits behind XML and media lookups.
            await this.semaphore.WaitAsync();

            try
            {
                if (this.PublicUserIFolder != null)
                {
                    IFolder debugFolder = await PublicUserIFolder.GetFolderAsync("Debug", true);
                    if (debugFolder != null)
                    {
                        // If missing, create it
                        using (Stream FileContents = await (await debugFolder.GetFileAsync(SQLITE_TRACE_FILE, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                        using (StreamWriter TextContents = new StreamWriter(FileContents))
                        {
                            long fileSize = FileContents.Length;
                            FileContents.Seek(fileSize, SeekOrigin.Begin);
                            await TextContents.WriteLineAsync(DataToAppend);
                        }
                    }
                }
            }
            catch (Exception e) { exception = e; }
            finally { this.semaphore.Release(); }

            // Throw the exception in the calling main thread
            if (exception != null)
                throw exception;
        }

        /* Save and delete Raw data */
        // Return the IFolder of GNSSRaw
        public async Task<IFolder> GetRawGNSSFolder()
        {
            // Raw GNSS files live in the GNSSData folder, on the storage selected by
            // UseRemovableStorage.
            return await this.FileAccessSys.GetFolderAsync(FileAccessor_FolderEnum.GNSSData, this.AppSettings.UseRemovableStorage);
        }

        // Create the filename
        public string GetRawGNSSFileName(int CurrentProjectId, string CurrentSessionGUID)
        {
            // Project 5 and session "abc" give "Raw.5.abc.bin". A session GUID containing dots
            // would not parse back with GetInfoFromGNSSFileName.
            return RAWGNSS_FILE_PREFIX + "." + CurrentProjectId.ToString() + "." + CurrentSessionGUID + RAWGNSS_FILE_EXTENSION;
        }

        // Return the infos contained in a file name
        public bool GetInfoFromGNSSFileName(string RawGNSSFileName, out int ProjectId, out string SessionGUID)
        {
            // To be safe
            ProjectId = -1;
            SessionGUID = "";

            // "Raw.5.abc.bin" splits into Raw, 5, abc and bin. Only the fourth part is compared
            // with the extension, so extra parts are tolerated only when they come after it.
            string[] CheckList = RawGNSSFileName.Split(new char[] { '.' });
            if (CheckList.Length < 4)
                return false;

            if ("." + CheckList[3] != RAWGNSS_FILE_EXTENSION)
                return false;

            if (CheckList[0] != RAWGNSS_FILE_PREFIX)
                return false;

            if (int.TryParse(CheckList[1], out ProjectId))
            {
                SessionGUID = CheckList[2];
                return true;
            }
            return false;
        }

        // Save Raw Data
        public async Task<bool> SaveRawGNSSData(string FileName, byte[] RawData)
        {
            // Uses its own semaphore, so frequent raw writes neither block nor are blocked by the
            // general lock. Every path returns a bool, and the semaphore is released in finally.
            await this.semaphoreRawGNSS.WaitAsync();

            try
            {
                IFolder RawFolder = await GetRawGNSSFolder();

                if (RawFolder != null)
                {
                    using (Stream FileContents = await (await RawFolder.GetFileAsync(FileName, true)).OpenAsync(OpenFileAccess.ReadAndWrite))
                    {
                        try
                        {
                            // Appends RawData to the end of the file and creates the file on the
                            // first call, so successive chunks for a session accumulate in the
                            // order of the calls.
                            FileContents.Seek(FileContents.Length, SeekOrigin.Begin);
                            FileContents.Write(RawData, 0, RawData.Length);
                        }
                        catch (Exception)
                        {
                            return false;
                        }

                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
            finally
            {
                this.semaphoreRawGNSS.Release();
            }
        }

        // Delete Raw Data
        public async Task DeleteRawGNSSFile(string FileName)
        {
            // Errors are swallowed and a missing file is ignored, so the caller gets no sign of
            // whether anything was deleted.
            await this.semaphoreRawGNSS.WaitAsync();

            try
            {
                IFolder RawFolder = await GetRawGNSSFolder();

                if (RawFolder != null)
                {
                    IFile ItemToDelete = await RawFolder.GetFileAsync(FileName, false);
                    if (ItemToDelete != null)
                        await ItemToDelete.DeleteAsync();
                }
            }
            catch { return; }
            finally
            {
                this.semaphoreRawGNSS.Release();
            }
        }

        /* ------------------------------------------------------------------------- */
        /* extra files */

        // Backup last history
        public async Task SaveLastHistoryBackup(int projectId, string historyContent)
        {
            // The project folder is resolved before semaphoreBackupFile is taken; when it is null
            // the call does nothing. The write replaces the whole file: the UTF-8 bytes are
            // written and the file is then cut to their count.
            IFolder projectIFolder = await GetCurrentProjectFolder(projectId);
            if (projectIFolder != null)
            {
                // Lock other queries
                Exception exception = null;
                await this.semaphoreBackupFile.WaitAsync();
                try
                {
                    // Convert the history content to bytes
                    byte[] historyContentBytes = System.Text.Encoding.UTF8.GetBytes(historyContent);

                    // If the backup file is missing, create it
                    IFile lastHistoryFile = await projectIFolder.GetFileAsync(BACKUP_LAST_HISTORY_FILE, true);
                    if (lastHistoryFile != null)
                    {
                        using (Stream destFileStream = await lastHistoryFile.OpenAsync(OpenFileAccess.ReadAndWrite))
                        {
                            await destFileStream.WriteAsync(historyContentBytes, 0, historyContentBytes.Length);
                            destFileStream.SetLength(historyContentBytes.Length);
                            // Returning inside the try block still releases the backup semaphore
                            // through finally.
                            return;
                        }
                    }

                    throw new IOException();
                }
                catch (Exception e) { exception = e; }
                finally { semaphoreBackupFile.Release(); }

                // Throw the exception in the calling main thread
                if (exception != null)
                    throw exception;
            }
        }

        // Load last history backup
        public async Task<string> LoadLastHistoryBackup(int projectId)
        {
            // Returns the full backup text, or null when the project folder or the backup file is
            // missing.
            IFolder projectIFolder = await GetCurrentProjectFolder(projectId);
            if (projectIFolder != null)
            {
                // Lock other queries
                Exception exception = null;
                await this.semaphoreBackupFile.WaitAsync();
                try
                {
                    IFile lastHistoryFile = await projectIFolder.GetFileAsync(BACKUP_LAST_HISTORY_FILE, false);
                    if (lastHistoryFile != null)
                    {
                        using (Stream destFileStream = await lastHistoryFile.OpenAsync(OpenFileAccess.Read))
                        using (StreamReader sr = new StreamReader(destFileStream))
                            return sr.ReadToEnd();
                    }
                }
                catch (Exception e) { exception = e; }
                finally { semaphoreBackupFile.Release(); }

                // Throw the exception in the calling main thread
                if (exception != null)
                    throw exception;
            }

            return null;
        }

        /// <summary>
        /// Removes the last-history backup under the same backup semaphore; a missing file is not
        /// an error.
        /// </summary>
        public async Task DeleteLastHistoryBackup(int projectId)
        {
            IFolder projectIFolder = await GetCurrentProjectFolder(projectId);
            if (projectIFolder != null)
            {
                // Lock other queries
                Exception exception = null;
                await this.semaphoreBackupFile.WaitAsync();
                try
                {
                    IFile lastHistoryFile = await projectIFolder.GetFileAsync(BACKUP_LAST_HISTORY_FILE, false);
                    if (lastHistoryFile != null)
                        await lastHistoryFile.DeleteAsync();
                }
                catch (Exception e) { exception = e; }
                finally { semaphoreBackupFile.Release(); }

                // Throw the exception in the calling main thread
                if (exception != null)
                    throw exception;
            }
        }

        /// <summary>
        /// Delegates to the file system layer's check for an external SD card.
        /// </summary>
        public bool RemovableStorageIsAvailable
        {
            get
            {
                return this.FileAccessSys.ExternalSDCardIsAvailable();
            }
        }

    }
}
