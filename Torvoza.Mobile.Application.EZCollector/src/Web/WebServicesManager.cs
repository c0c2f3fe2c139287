using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Library.FileAccess; // to use IFolder, IFile, etc (emulating .NET standard 2.0 IO system)
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Web
{
	/// <summary>
	/// A class to use for getting/sending/updating datas,
	/// it keeps track of the access token
	/// cancel pending tasks,
	/// only one instance should be used across all the app
	/// </summary>
	internal sealed class WebServicesManager : IDisposable
    {
        /// <summary>
        /// Replaced in the constructor by a well-formed stored server or production. The default
        /// here only applies before that.
        /// </summary>
        public string WSUrl { get; private set; } = PRODUCTION_URL;
        public const string LATEST_URL = "https://test.fieldservice.example/Cloud/Api/Latest/";
        public const string RC_URL = "https://test.fieldservice.example/Cloud/Api/RC/";
        public const string PRODUCTION_URL = "https://workspace.fieldservice.example/Api/";

        /// <summary>
        /// prevent external code from creating a class outside of this one
        /// this class is a singleton
        /// </summary>
        static readonly WebServicesManager _instance = new WebServicesManager();
        private WebServicesManager()
        {
            // keep the server a run stored in LastServer (e.g. a local stand-in of the web API), else the production one
            WSUrl = AppSettings.LastServer = Uri.IsWellFormedUriString(AppSettings.LastServer, UriKind.Absolute) ? AppSettings.LastServer : PRODUCTION_URL;
            // This 15-minute limit is the ceiling for every call on the shared client. Shorter
            // per-call limits come from the callers' cancellation tokens.
            client.Timeout = new TimeSpan(0, 15, 00);
            var handler = new HttpClientHandler();
        }

        /// <summary>
        /// Returns the only instance of the WebServicesManager
        /// </summary>
        /// <returns></returns>
        internal static WebServicesManager Instance() { return _instance; }

        /// <summary>
        /// to plug onto the headers of all the subsequent calls
        /// </summary>
        /// <param name="AccessToken"></param>
        public void SetAccessToken(string AccessToken)
        {
            // Applies to every later request on the shared client, including downloads and
            // uploads.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        /// <summary>
        /// reset to logged off mode
        /// </summary>
        public void ResetAccessToken()
        {
            client.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// change the server used
        /// </summary>
        /// <param name="serverType">latest, rc, or default = PRODUCTION</param>
        public void ChangeServer(string serverType)
        {
            // Matching is case-insensitive and by substring, and "latest" is tested before "rc".
            // Any other text selects production. serverType must not be null.
            if (serverType.ToLowerInvariant().Contains("latest"))
            {
                WSUrl = LATEST_URL;
            }
            else if (serverType.ToLowerInvariant().Contains("rc"))
            {
                WSUrl = RC_URL;
            }
            else
            {
                WSUrl = PRODUCTION_URL;
            }
            // The choice is persisted so the next start uses the same server.
            AppSettings.LastServer = WSUrl;
        }

        // return the Token/ProfileId (IsError is: no error IFF Token is not null)
        public async Task<WebServiceResponse> Login(string Username, string Password)
        {
            // Form-encoded body, so the call is a POST.
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("username", Username),
                new KeyValuePair<string, string>("password", Password)
            });

            using (var cts = new CancellationTokenSource())
            {
                // Login gives up after 10 seconds. That ends in the TaskCanceledException branch,
                // reported as TIMED_OUT.
                cts.CancelAfter(TimeSpan.FromSeconds(10));

                return await CallWebServiceNew($"{WSUrl}v2/Users/Login", formContent, cts.Token);
            }
        }

        public async Task<WebServiceResponse> ForgotPassword(string email)
        {
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("Email", email)
            });

            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(10));

                return await CallWebServiceNew($"{WSUrl}v2/Users/RequestChangePassword", formContent, cts.Token);
            }
        }

        // latest released application version available on the Play Store
        //
        public async Task<WebServiceResponse> GetLatestVersionInfo()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(10));

                return await CallWebServiceNew($"{WSUrl}v2/Version/", null, cts.Token);
            }
        }

        // update warning/block
        public async Task<WebServiceResponse> GetMaintenanceInfo()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(10));

                return await CallWebServiceNew($"{WSUrl}v2/Maintenance/", null, cts.Token);
            }
        }

        // returns a JSON with all the new events
        // Since value is used to make a call on another server, we really need to escpape it
        //
        public async Task<WebServiceResponse> GetHistoryEntries(long ProjectId, string TimeStamp = "", CancellationToken cancelToken = default)
        {
            // The timestamp is URL-encoded because it goes in the query string. No timeout is
            // added here, so only the caller's token and the client limit apply.
            return await CallWebServiceNew($"{WSUrl}v2/History/{ProjectId}?" +
                $"UtcDateTimeSavedOnServer={System.Net.WebUtility.UrlEncode(TimeStamp)}", null, cancelToken);
        }

        public async Task<WebServiceResponse> GetLastHistoryUpdateDate(int ProjectId)
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                return await CallWebServiceNew($"{WSUrl}v2/History/{ProjectId}/LatestTime", null, cts.Token);
            }
        }

        // get history (lines + geometry)
        //
        public async Task<WebServiceResponse> GetHistoryForFeature(string featureGuid, CancellationToken cancelToken = default)
        {
            return await CallWebServiceNew($"{WSUrl}v2/History/Feature/{featureGuid}", null, cancelToken);
        }

        // get project xml
        //
        public async Task<WebServiceResponse> GetProjectXml(int projectId, CancellationToken cancelToken = default)
        {
            return await CallWebServiceNew($"{WSUrl}v2/Projects/{projectId}/xml", null, cancelToken);
        }

        public async Task<WebServiceResponse> GetFeatureClassXml(int FeatureClassId, CancellationToken cancelToken = default)
        {
            return await CallWebServiceNew($"{WSUrl}v2/Forms/{FeatureClassId}/Xml", null, cancelToken);
        }

        public async Task<WebServiceResponse> GetProjectsUpdates(CancellationToken cancelToken = default)
        {
            // basically this is a call that should be used to retreive the projects that should be flagged for update
            if (cancelToken == default(CancellationToken))
                using (var cts = new CancellationTokenSource())
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    return await CallWebServiceNew($"{WSUrl}v2/Updates", null, cts.Token);
                }
            else
                return await CallWebServiceNew($"{WSUrl}v2/Updates", null, cancelToken);
        }

        public async Task<WebServiceResponse> GetCurrentUserInfo()
        {
            using (var cts = new CancellationTokenSource())
            {
                // Only 2 seconds are allowed for the current user lookup.
                cts.CancelAfter(TimeSpan.FromSeconds(2));
                return await CallWebServiceNew($"{WSUrl}v2/Users/Current", null, cts.Token);
            }
        }

        public async Task<WebServiceResponse> GetAppleProducts()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                return await CallWebServiceNew($"{WSUrl}v2/Pomme/Products", null, cts.Token);
            }
        }

        public async Task<WebServiceResponse> ValidateAppleReceipt(string receiptAsBase64, bool isRestore = false)
        {
            HttpContent postContent =
                new StringContent("{\"Data\": \"" + receiptAsBase64 + "\", \"IsRestore\":" + (isRestore ? "true" : "false") + "}", Encoding.UTF8, "application/json");

            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(30));
                // StringContent derives from ByteArrayContent, so the cast holds. The non-null
                // content makes this a POST.
                return await CallWebServiceNew($"{WSUrl}v2/Pomme/Validate", (ByteArrayContent)postContent, cts.Token);
            }
        }

        public async Task<WebServiceResponse> GetSubscriptionsForClient()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                return await CallWebServiceNew($"{WSUrl}v2/Subscriptions", null, cts.Token);
            }
        }

        public async Task<WebServiceResponse> GetSubscriptionsSummary()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                return await CallWebServiceNew($"{WSUrl}v2/Subscriptions/Summary", null, cts.Token);
            }
        }

        public async Task<WebServiceResponse> GetOfflineMapFromServer(int mapId, IFile destinationIFile,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            return await DownloadFileFromServer($"{WSUrl}v2/Maps/{mapId}/Offline/", destinationIFile, progressReporter, cancelToken);
        }

        public async Task<WebServiceResponse> GetSQLiteFromServer(int projectId, IFile destinationIFile, bool zipped = false,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            // ReturnZip=true is the only difference between the two requests.
            if (zipped)
                return await DownloadFileFromServer($"{WSUrl}v2/History/{projectId}/SQLite?ReturnZip=true", destinationIFile, progressReporter,
                    cancelToken);
            else
                return await DownloadFileFromServer($"{WSUrl}v2/History/{projectId}/SQLite", destinationIFile, progressReporter, cancelToken);
        }

        public async Task<WebServiceResponse> GetGeometrySQLiteFromServer(int projectId, IFile destinationIFile, bool zipped = false,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            if (zipped)
                return await DownloadFileFromServer(
                    $"{WSUrl}v2/History/{projectId}/SQLite/Geometries?ReturnZip=true", destinationIFile, progressReporter,
                    cancelToken);
            else
                return await DownloadFileFromServer($"{WSUrl}v2/History/{projectId}/SQLite/Geometries",
                    destinationIFile, progressReporter, cancelToken);
        }

        public async Task<WebServiceResponse> GetDatumShiftsList()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                return await CallWebServiceNew($"{WSUrl}v2/Datums", null, cts.Token);
            }
        }

        public async Task<WebServiceResponse> GetDatumShiftsListVersion()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                return await CallWebServiceNew($"{WSUrl}v2/Datums/Version", null, cts.Token);
            }
        }

        /// <summary>
        /// Get a geoid from the server, given it's ID. Request the filename from the Content-Disposition header.
        /// </summary>
        /// <param name="geoidId">ID of the geoid file to download</param>
        /// <param name="destinationIFolder">Download the geoid ANH file to this IFolder</param>
        /// <param name="progressReporter"></param>
        /// <param name="cancelToken"></param>
        /// <returns>A tuple with the download response, and filename for the geoid from the Content-Disposition header.</returns>
        public async Task<Tuple<WebServiceResponse, string>> GetGeoidFromServer(int geoidId, IFolder destinationIFolder, IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            string fileName = "";
            try
            {
                // consider the default HttpCompletionOption.ResponseContentRead is called, which means the full
                // content is streamed before returning from the function
                // all in all, this is slow as the buffering delays the save process
                using (var response = await client.GetAsync($"{WSUrl}v2/Geoids/{geoidId}/Download/", HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // keep only the file name part, the geoid is always written inside the destination folder
                        fileName = Path.GetFileName(response.Content.Headers.ContentDisposition.FileName?.Replace('\\', '/') ?? "");
                        // The name is cut to its last segment after backslashes become slashes, so
                        // it cannot point outside the destination folder. An empty name, "." or
                        // ".." is refused before any file is made.
                        if (string.IsNullOrWhiteSpace(fileName) || fileName.Trim('"').Trim() == "." || fileName.Trim('"').Trim() == "..")
                            return new Tuple<WebServiceResponse, string>(
                                new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.LOCAL_EXCEPTION), fileName);
                        // always overwrite
                        var destinationIFile = await destinationIFolder.GetFileAsync(fileName, true);

                        // https://github.com/xamarin/monodroid-samples/issues/272
                        // The "monodroid_gc_wait_for_bridge_processing stalled for > 8s" is in fact a
                        // warning and not necessarily an indicator of an application not working.
                        //
                        // by using using(), this will call the dispose even if an exception is thrown
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = await destinationIFile.OpenAsync(OpenFileAccess.ReadWrite))

                        using (var registration = cancelToken.Register(() =>
                        {
                            fileStream?.Dispose();
                            contentStream?.Dispose();
                            // because most often we are disconnected in this case
                            response?.Dispose();
                        }))
                        {
                            // The file may already hold an older, longer download
                            fileStream.SetLength(0);

                            long receivedBytes = 0;
                            long? totalBytes = response.Content.Headers.ContentLength;

                            var buffer = new byte[8192];

                            // Reports about 50 times per download. For example, 10,000,000 bytes
                            // gives a step of 200,000. Max(1, …) keeps the step above zero when
                            // the length is under 50 bytes.
                            long ReportBytesReceived = Math.Max(1, (totalBytes ?? 500000000) / 50);
                            int ReportStep = 0; bool DoReport = false;
                            var hasMoreBytesToRead = true;

                            do
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                if (read == 0)
                                {
                                    hasMoreBytesToRead = false;
                                }
                                else
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    receivedBytes += read;
                                    // At most one report is queued per step boundary crossed. A
                                    // chunk that crosses two boundaries still triggers a single
                                    // report.
                                    if (receivedBytes / ReportBytesReceived > ReportStep)
                                    {
                                        ReportStep++; DoReport = true;
                                    }
                                    // No progress is reported when the server sends no
                                    // Content-Length.
                                    if (progressReporter != null && totalBytes.HasValue && DoReport)
                                    {
                                        var downloadProgress = new DownloadBytesProgress(destinationIFile.Name, receivedBytes, totalBytes.Value);

                                        progressReporter.Report(downloadProgress);
                                        DoReport = false;
                                    }
                                }
                            } while (hasMoreBytesToRead);

                            // Only a byte count equal to the declared length counts as complete. A
                            // download without Content-Length is reported as CANCELLED even when
                            // it ends normally.
                            if (receivedBytes == totalBytes && totalBytes != null)
                                return new Tuple<WebServiceResponse, string>(new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE),
                                    fileName);
                            else
                                return new Tuple<WebServiceResponse, string>(
                                    new WebServiceResponse(response.StatusCode, SyncErrorEnum.CANCELLED),
                                    fileName);
                        }
                    }
                    else
                        return new Tuple<WebServiceResponse, string>(
                            new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE), fileName);
                }
            }
            catch (HttpRequestException)
            {
                return new Tuple<WebServiceResponse, string>(
                    new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE), fileName);
            }
            catch (OperationCanceledException)
            {
                return new Tuple<WebServiceResponse, string>(
                    new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED), fileName);
            }
            catch (IOException)
            {
                return new Tuple<WebServiceResponse, string>(
                    new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.OUTOFSTORAGE), fileName);
            }
            catch (ObjectDisposedException)
            {
                return new Tuple<WebServiceResponse, string>(
                    new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED), fileName);
            }
            catch (Exception)
            {
                return new Tuple<WebServiceResponse, string>(
                    new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT), fileName);
            }
        }

        // used to send all the data and get the report back
        //
        public async Task<WebServiceResponse> UploadData(string DataInJson, CancellationToken cancelToken = default)
        {
            HttpContent content = new StringContent(DataInJson, Encoding.UTF8, "application/json");

            try
            {
                // The whole JSON is posted in one request. The status code is returned without
                // reading the body.
                using (var response = await client.PostAsync(WSUrl + "v2/Upload", content, cancelToken))
                {
                    return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                }
            }
            catch (HttpRequestException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
            catch (TaskCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT);
            }
            catch (OperationCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
            }
            catch (Exception)
            {
                // action dialog with error i/o if disconnected
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
        }

        public async Task<WebServiceResponse> UploadMediaFile(IFile fileToSend, int FormID,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            return await UploadFileToServer($"{WSUrl}v2/Media/{FormID}", fileToSend, progressReporter, cancelToken);
        }

        /// <summary>
        /// POST to the server a file containing the binary stream-formatted coordinates.
        /// </summary>
        /// <param name="fileToSend">Binary stream-formatted file</param>
        /// <param name="SessionGUID">The guid of the session.</param>
        /// <param name="progressReporter"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        public async Task<WebServiceResponse> UploadGNSSBinaryFile(IFile fileToSend, string SessionGUID,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            return await UploadFileToServer($"{WSUrl}v2/GNSS/{SessionGUID}", fileToSend, progressReporter, cancelToken);
        }

        /// <summary>
        /// Upload a file of generic type.
        /// </summary>
        /// <param name="fullUrl">The full url to POST to.</param>
        /// <param name="fileToUpload">Relative path to IFile.</param>
        /// <param name="progressReporter"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        public async Task<WebServiceResponse> UploadFileToServer(string fullUrl, IFile fileToUpload,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            using (Stream FileContentStream = await fileToUpload.OpenAsync(OpenFileAccess.Read))
            {
                var multipartContent = new MultipartFormDataContent();
                //I didn't find a way to add a progress reporting on .netstandard 2.0 (only adding a a progress to map task possible)
                if (Device.RuntimePlatform == "UWP")
                {
                    var fileContentStream = new StreamContent(FileContentStream);

                    // https://stackoverflow.com/questions/10573775/setting-mime-type-in-multipart-form-data-with-httpclient
                    fileContentStream.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    // the ASP.NET MVC URI binding first tries to match with the param named "file"
                    // then simply uses the first one in the multi part form
                    fileContentStream.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("attachment") { FileName = fileToUpload.Name };

                    multipartContent.Add(fileContentStream);
                }
                else
                {
                    // wrap in progress reporter content stream
                    var fileContentStream = new ProgressableStreamContent2(new StreamContent(FileContentStream),
                        progressReporter);

                    // https://stackoverflow.com/questions/10573775/setting-mime-type-in-multipart-form-data-with-httpclient
                    fileContentStream.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    // the ASP.NET MVC URI binding first tries to match with the param named "file"
                    // then simply uses the first one in the multi part form
                    fileContentStream.Headers.ContentDisposition =
                        new ContentDispositionHeaderValue("attachment") { FileName = fileToUpload.Name };

                    multipartContent.Add(fileContentStream);
                }
                try
                {
                    System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                    stopWatch.Start();
                    using (var response = await client.PostAsync(fullUrl, multipartContent, cancelToken))
                    {
                        // don't waste time streaming any output from result
                        stopWatch.Stop();

                        using (var registration = cancelToken.Register(() =>
                        {
                            response?.Dispose();
                        }))
                        {
                            // Both status outcomes carry NONE. Callers must read the status code
                            // to tell success from rejection.
                            if (response.IsSuccessStatusCode)
                                return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                            else return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                        }
                    }
                }
                catch (HttpRequestException)
                {
                    return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
                }
                catch (OperationCanceledException)
                {
                    return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
                }
                catch (ObjectDisposedException)
                {
                    return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
                }
                catch (Exception)
                {
                    // action dialog with error i/o if disconnected
                    return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT);
                }
            }
        }

        public async Task<WebServiceResponse> GetMediaFromServer(int FormId, string MediaFileName,
            IFile DestinationIFile, bool Thumbnail = false, IProgress<DownloadBytesProgress> progressReporter = null,
            CancellationToken cancelToken = default)
        {
            try
            {
                using (var response = await client.GetAsync(
                    $"{WSUrl}v2/Media?FormId={FormId}&MediaName={MediaFileName}&Preview={(Thumbnail ? "true" : "false")}",
                    HttpCompletionOption.ResponseHeadersRead, cancelToken))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = await DestinationIFile.OpenAsync(OpenFileAccess.ReadWrite))
                        {
                            // The file may already hold an older, longer download
                            fileStream.SetLength(0);

                            long receivedBytes = 0;
                            long? totalBytes = response.Content.Headers.ContentLength;

                            var buffer = new byte[8192];
                            var hasMoreBytesToRead = true;

                            using (var registration = cancelToken.Register(() =>
                            {
                                // simulate cancellation by ending loop
                                hasMoreBytesToRead = false;
                            }))
                            {
                                do
                                {
                                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancelToken);
                                    if (read == 0)
                                    {
                                        hasMoreBytesToRead = false;
                                    }
                                    else
                                    {
                                        await fileStream.WriteAsync(buffer, 0, read);
                                        receivedBytes += read;
                                        // Reports after every chunk, without the 1/50 throttling
                                        // used by the other downloads.
                                        if (progressReporter != null && totalBytes.HasValue)
                                        {
                                            var downloadProgress = new DownloadBytesProgress(DestinationIFile.Name,
                                                receivedBytes, totalBytes.Value);

                                            progressReporter.Report(downloadProgress);
                                        }
                                    }
                                } while (hasMoreBytesToRead);
                            }

                            if (receivedBytes == totalBytes && totalBytes != null)
                                return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                            else
                                return new WebServiceResponse(response.StatusCode, SyncErrorEnum.CANCELLED);
                        }
                    }
                    else
                        return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                }
            }
            catch (HttpRequestException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
            catch (OperationCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
            }
            catch (Exception)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT);
            }
        }

        /// <summary>
        /// Config'd to either POST or GET depending on whether the content parameter is provided.
        /// This also also web calls resulting in two types of Content-Type headers, application/json and binary 
        /// the application/json just encapsulates the result in a JSON; some can also be downloads in various formats.
        /// Error messages got as JSON done on uploads, etc
        /// </summary>
        /// <param name="FullUrl">Full web address URL</param>
        /// <param name="content">Content passed as a post. Leave null to GET only.</param>
        /// <param name="cancelToken"></param>
        /// <returns>The web response</returns>
        async Task<WebServiceResponse> CallWebServiceNew(string FullUrl, ByteArrayContent content = null, CancellationToken cancelToken = default)
        {
            try
            {
                // GetAsync throws an exception if the HttpClient failed to connect to the Uri.
                // Some processing of this is done at the GetJson level, here we NEVER stream the output from the server 
                // GetAsync disposes of the response being streamed
                // (this disables the buffering)
                HttpResponseMessage Response;
                // Null content sends a GET. Any content sends a POST.
                if (content == null)
                    Response = await client.GetAsync(FullUrl, cancelToken);
                else
                    Response = await client.PostAsync(FullUrl, content, cancelToken);

                using (Response)
                {
                    if (Response.IsSuccessStatusCode)
                    {
                        try
                        {
                            // A non-JSON content type is overwritten, and the body is still parsed
                            // as JSON. A body that does not parse ends in LOCAL_EXCEPTION. A
                            // response with no content type throws here and ends there too.
                            if (Response.Content.Headers.ContentType.MediaType != "application/json")
                            {
                                // if this assignment is necessary, it's a sign that the response was not declared correctly
                                //
                                Response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            }
                            JToken JObj = JToken.Parse(await Response.Content.ReadAsStringAsync());

                            // replace the stored token by the new one
                            //
                            if (JObj is JObject replyAsJson)
                            {
                                if (replyAsJson.TryGetValue("Token", out var tokenJson))
                                {
                                    if (((JObject)tokenJson).TryGetValue("access_token", out var accessTokenJson))
                                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)accessTokenJson);
                                }
                            }

                            return new WebServiceResponse(Response.StatusCode, SyncErrorEnum.NONE, JObj);
                        }
                        catch (Exception)
                        {
                            return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.LOCAL_EXCEPTION);
                        }
                    }
                    else
                        return new WebServiceResponse(Response.StatusCode, SyncErrorEnum.NONE);
                }
            }
            catch (HttpRequestException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
            catch (TaskCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT);
            }
            catch (OperationCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
            }
            catch (Exception)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
        }

        /// <summary>
        /// Utility calls for the server.
        /// </summary>
        /// <param name="fullUrl"></param>
        /// <param name="DestinationIFile">D estination IFile </param>
        /// <param name="progressReporter">Progress reporter </param>
        /// <param name="cancelToken">C ancel token </param>
        /// <returns></returns>
        public async Task<WebServiceResponse> DownloadFileFromServer(string fullUrl, IFile DestinationIFile,
            IProgress<DownloadBytesProgress> progressReporter = null, CancellationToken cancelToken = default)
        {
            try
            {
                // consider the default HttpCompletionOption.ResponseContentRead is called, which means the full
                // content is streamed before returning from the function
                // all in all, this is slow as the buffering delays the save process
                using (var response =
                    await client.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // https://github.com/xamarin/monodroid-samples/issues/272
                        // The "monodroid_gc_wait_for_bridge_processing stalled for > 8s" is in fact a
                        // warning and not necessarily an indicator of an application not working.
                        //
                        // by using using(), this will call the dispose even if an exception is thrown
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = await DestinationIFile.OpenAsync(OpenFileAccess.ReadWrite))

                        using (var registration = cancelToken.Register(() =>
                        {
                            fileStream?.Dispose();
                            contentStream?.Dispose();
                            // because most often we are disconnected in this case
                            response?.Dispose();
                        }))
                        {
                            // The file may already hold an older, longer download
                            fileStream.SetLength(0);

                            long receivedBytes = 0;
                            long? totalBytes = response.Content.Headers.ContentLength;

                            var buffer = new byte[8192];

                            // Same throttle as the geoid download. With unknown length the step is
                            // 500,000,000 / 50 = 10,000,000, but no report is sent without a
                            // length.
                            long ReportBytesReceived = Math.Max(1, (totalBytes ?? 500000000) / 50);
                            int ReportStep = 0; bool DoReport = false;
                            var hasMoreBytesToRead = true;

                            do
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                if (read == 0)
                                {
                                    hasMoreBytesToRead = false;
                                }
                                else
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    receivedBytes += read;
                                    if (receivedBytes / ReportBytesReceived > ReportStep)
                                    {
                                        ReportStep++; DoReport = true;
                                    }
                                    if (progressReporter != null && totalBytes.HasValue && DoReport)
                                    {
                                        var downloadProgress = new DownloadBytesProgress(DestinationIFile.Name, receivedBytes, totalBytes.Value);

                                        progressReporter.Report(downloadProgress);
                                        DoReport = false;
                                    }
                                }
                            } while (hasMoreBytesToRead);

                            // Complete only when the received count equals the declared
                            // Content-Length. A missing length reports CANCELLED.
                            if (receivedBytes == totalBytes && totalBytes != null)
                                return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                            else
                                return new WebServiceResponse(response.StatusCode, SyncErrorEnum.CANCELLED);
                        }
                    }
                    else
                        return new WebServiceResponse(response.StatusCode, SyncErrorEnum.NONE);
                }
            }
            catch (HttpRequestException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.NO_RESPONSE);
            }
            catch (OperationCanceledException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
            }
            catch (IOException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.OUTOFSTORAGE);
            }
            catch (ObjectDisposedException)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.CANCELLED);
            }
            catch (Exception)
            {
                return new WebServiceResponse(HttpStatusCode.InternalServerError, SyncErrorEnum.TIMED_OUT);
            }
        }

        public void Dispose()
        {
            // Disposes the shared client, so every later call on this single instance fails.
            client?.Dispose();
        }

        /// <summary>
        /// Singleton member to use the same client HTTP for all the API calls
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        // singleton to access the application settings from anywhere, no need to create multiple instances
        private readonly Settings.Application AppSettings = Settings.Application.Singleton();
    }

    public class DownloadBytesProgress
    {
        public DownloadBytesProgress(string fileName, long bytesReceived, long totalBytes)
        {
            Filename = fileName;
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long TotalBytes { get; private set; }
        public long BytesReceived { get; set; }
        /// <summary>
        /// This is a fraction, not a percent. For example, 250 of 1,000 bytes gives 0.25. A total
        /// of 0 gives NaN or infinity instead of throwing.
        /// </summary>
        public float PercentComplete => (float)BytesReceived / (float)TotalBytes;
        public string Filename { get; private set; }
        /// <summary>
        /// True only when the count exactly matches the declared total.
        /// </summary>
        public bool IsFinished => BytesReceived == TotalBytes;
    }
}
