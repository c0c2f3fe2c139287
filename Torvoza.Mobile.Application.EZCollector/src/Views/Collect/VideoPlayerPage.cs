/*
 * Shows a video attribute in a full-page media player, finding the file locally or downloading it
 * first. The constructor lays a MediaElement and a hidden info panel (message label plus activity
 * indicator) over each other in one grid, then starts InitVideo. InitVideo tries the stored
 * attribute file, then the candidate file, and only then downloads to a temp file, moves it into
 * the project's video attribute folder and reloads it from there. Whenever no source gets set, the
 * info panel stays visible and its label says why.
 */
using System;
using System.IO;
using System.Threading;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using CT = Xamarin.CommunityToolkit.Core;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.CustomControls;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public class VideoPlayerPage : ContentPage
    {
        MediaElement videoPlayer;
        readonly WebServicesManager webManager;
        readonly CollectManager collectManager;
        StackLayout stackInfo;
        AutoSizeLabel messageLabel;
        CustomActivityIndicator downloadingVideoIndicator;
        /// <summary>
        /// Exists only while a download runs: created just before the server call and disposed and
        /// cleared in the finally block.
        /// </summary>
        CancellationTokenSource DownloadVideoCancellationTokenSource = null;

        public VideoPlayerPage(AttributeItem videoAttribute, int formId)
        {
            webManager = WebServicesManager.Instance();
            collectManager = CollectManager.Instance();
            
            Title = videoAttribute.Name;
            
            this.Content = new Grid
            {
                Children =
                {
                    new MediaElement
                    {
                        AutoPlay = true,
                        ShowsPlaybackControls = true
                    }
                    .FillExpandHorizontal()
                    .FillExpandVertical()
                    .Assign(out videoPlayer),
                    new StackLayout
                    {
                        IsVisible = false,
                        HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                                new AutoSizeLabel
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    FontAttributes = FontAttributes.Italic,
                                    TextColor = Color.DarkGray,
                                    HeightRequest = 60,
                                    PhoneFontSize = 16,
                                    Margin = new Thickness(20, 0, 0, 20)
                                }
                                .Assign(out messageLabel),
                                new CustomActivityIndicator
                                {
                                    HeightRequest = 30,
                                    WidthRequest = 30,
                                    Color = Color.FromHex("#FF3333")
                                }
                                .CenterHorizontal()
                                .Assign(out downloadingVideoIndicator)
                        }
                    }
                    .CenterHorizontal()
                    .CenterVertical()
                    .Assign(out stackInfo)
                }
            };

            // InitVideo is async void and not awaited, so the constructor returns at once and the
            // player or message fills in later as each lookup completes.
            InitVideo((string)videoAttribute.AttributeValue, formId);
        }

        private async void InitVideo(string videoFilename, int formId)
        {
            // A null, empty or whitespace name goes straight to the unavailable message with no
            // file lookup or download.
            if (string.IsNullOrWhiteSpace(videoFilename))
            {
                stackInfo.IsVisible = true;
                messageLabel.Text = Language.Collecting_Video_Unavailable;
                return;
            }

            // First choice is the stored attribute file for the selected project; when found it
            // plays at once and the panel stays hidden.
            IFile videoFile = await collectManager.FileMngr.GetAttributeFile(collectManager.MySelectedProject.ID, videoFilename,
                false, AttributeFileTypeEnum.Video);
            if (videoFile != null)
            {
                videoPlayer.Source = CT.MediaSource.FromFile(videoFile.Path);
                stackInfo.IsVisible = false;
                return;
            }
            
            // Second choice is the candidate file, reached only when no attribute file exists,
            // with the same play-and-hide handling.
            var cadidateFile = await collectManager.FileMngr.GetCandidateAttributeFile(collectManager.MySelectedProject.ID, videoFilename,
                false, AttributeFileTypeEnum.Video);
            if (cadidateFile != null)
            {
                videoPlayer.Source = CT.MediaSource.FromFile(cadidateFile.Path);
                stackInfo.IsVisible = false;
                return;
            }

            // else, try to get it from the server
            stackInfo.IsVisible = true;
            // A temp file to receive the download; the panel is already visible here but its label
            // has no text yet.
            IFile tempFile = await collectManager.FileMngr.GetTempDownloadedFile(videoFilename, true);
            if (tempFile == null)
            {
                // Without a temp file the method stops with the panel shown, no message and no
                // spinner.
                return;
            }
            try
            {
                // A fresh source for this download, passed as the token to GetMediaFromServer.
                DownloadVideoCancellationTokenSource = new CancellationTokenSource();
                messageLabel.Text = Language.Collecting_Video_Downloading;

                downloadingVideoIndicator.IsRunning = true;

                // Get the video from the server in the temp folder
                
                var result = await webManager.GetMediaFromServer(formId, videoFilename, tempFile, false, null, DownloadVideoCancellationTokenSource.Token);
                // On failure the label switches to the no-download message; the spinner stops in
                // finally either way.
                if (result.IsSuccess())
                {
                    IFolder AttrIFolder = await collectManager.FileMngr.GetAttributesFolder(collectManager.MySelectedProject.ID, AttributeFileTypeEnum.Video);
                    if (AttrIFolder != null)
                    {
                        // Moving the file into the attribute folder lets the GetAttributeFile call
                        // below find it, so playback goes through the same path as a locally
                        // stored video.
                        await tempFile.MoveToAsync(AttrIFolder, null);

                        // Create a dummy SENT file, since it's downloaded from the server
                        await AttrIFolder.GetFileAsync(Path.GetFileNameWithoutExtension(videoFilename) + ".sent", true);

                        // And we can display the video!
                        videoFile = await collectManager.FileMngr.GetAttributeFile(collectManager.MySelectedProject.ID, videoFilename,
                            false, AttributeFileTypeEnum.Video);
                        // If the folder or this reload comes back null, the method falls through
                        // with the downloading message still shown but the spinner stopped.
                        if (videoFile != null)
                        {
                            videoPlayer.Source = CT.MediaSource.FromFile(videoFile.Path);
                            stackInfo.IsVisible = false;
                            return;
                        }
                    }
                }
                else
                {
                    messageLabel.Text = Language.Collecting_Video_NoDownload;
                }
            }
            catch (Exception)
            {
                // Any exception from the download, move or reload replaces the downloading text
                // with the unavailable message.
                messageLabel.Text = Language.Collecting_Video_Unavailable;

            }
            finally
            {
                // Runs after the success return inside try as well, so the spinner always stops
                // and the token source is released.
                downloadingVideoIndicator.IsRunning = false;
                DownloadVideoCancellationTokenSource?.Dispose();
                DownloadVideoCancellationTokenSource = null;
            }
        }
    }
}
