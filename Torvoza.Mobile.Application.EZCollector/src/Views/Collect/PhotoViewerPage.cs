/*
 * Shows one photo attribute full screen, finding its image by falling back from the project's
 * stored attribute file, to a candidate attribute file, to a download from the server. The
 * constructor builds a grid that stacks the image, a loading indicator and a hidden message panel,
 * then starts InitImage without awaiting it. After a successful download, the temp file is moved
 * into the project's photo folder and a ".sent" file is created beside it. The stored file is then
 * looked up again, so the image is shown from its final location. The message panel stays visible
 * whenever no image source gets set.
 */
using System;
using System.IO;
using System.Threading;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Library.FileAccess;
using FFImageLoading.Forms;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using Torvoza.Mobile.Application.EZCollector.Web;


namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public class PhotoViewerPage : ContentPage
    {
        //Members
        CachedImage photoImage;
        StackLayout stackInfo;
        AutoSizeLabel messageLabel;
        CustomActivityIndicator downloadingPhotoIndicator;

        readonly WebServicesManager webManager;
        readonly CollectManager collectManager;

        /// <summary>
        /// Created just before the server call and disposed and set to null in the finally block,
        /// so it is non-null only while a download is running.
        /// </summary>
        CancellationTokenSource DownloadPhotoCancellationTokenSource;
        /// <summary>
        /// Page displaying the photo of an attribute.
        /// </summary>
        /// <param name="photoAttribute">Photo attribute to display</param>
        /// <param name="formId">Form identifier used to download the photo</param>
        public PhotoViewerPage(AttributeItem photoAttribute, int formId)
        {
            webManager = WebServicesManager.Instance();
            collectManager = CollectManager.Instance();           

            Title = photoAttribute.Name;
            Content = new Grid
            {
                Children = {
                    new CachedImage{
                        // Makes FFImageLoading decode the picture at the view's size rather than
                        // at full resolution, which keeps memory use down for large photos.
                        DownsampleToViewSize = true
                    }
                    .FillExpandHorizontal().FillExpandVertical().Assign(out photoImage),
                    new CustomActivityIndicator(){
                        HeightRequest = 30,
                        WidthRequest = 30
                    }.CenterHorizontal().CenterExpandVertical()
                    .Bind(ActivityIndicator.IsRunningProperty, "IsLoading"),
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
                                Margin = new Thickness(20,0, 0, 20)
                            }.Assign(out messageLabel),
                            new CustomActivityIndicator
                            {
                                HeightRequest = 30,
                                WidthRequest = 30,
                                Color = Color.FromHex("#FF3333")
                            }.CenterHorizontal().Assign(out downloadingPhotoIndicator)
                        }
                    }.CenterHorizontal().CenterVertical().Assign(out stackInfo),
                }
            };
           
            // The call is not awaited, so the page is shown at once and the image appears later.
            // The cast keeps a null value null, and InitImage treats that the same as a blank
            // name.
            InitImage((string)photoAttribute.AttributeValue, formId);
        }

       

        /// <summary>
        /// Each successful branch sets photoImage.Source and hides stackInfo. Every failure path
        /// leaves stackInfo visible with a message, so the order of the lookups decides which copy
        /// of the photo is shown.
        /// </summary>
        async void InitImage(string photoFilename, int formId)
        {
            if (string.IsNullOrWhiteSpace(photoFilename))
            {
                stackInfo.IsVisible = true;
                messageLabel.Text = Language.Collecting_Image_Unavailable;
            }
            else
            {
                // The photo's filename is resolved inside the currently selected project's photo
                // storage; a null result means no stored copy exists.
                var AttrIFile = await collectManager.FileMngr.GetAttributeFile(collectManager.MySelectedProject.ID, photoFilename, false, AttributeFileTypeEnum.Photo);

                if (AttrIFile != null)                
                {
                    photoImage.Source = ImageSource.FromFile(AttrIFile.Path);
                    stackInfo.IsVisible = false;
                }
                else
                {
                    // This is tried only when no stored attribute file exists, with the same
                    // project, name and type arguments.
                    var candidateAttrIFile = await collectManager.FileMngr.GetCandidateAttributeFile(collectManager.MySelectedProject.ID, photoFilename, false, AttributeFileTypeEnum.Photo);

                    if(candidateAttrIFile !=null)
                    {
                        photoImage.Source = ImageSource.FromFile(candidateAttrIFile.Path);
                        stackInfo.IsVisible = false;
                    }
                    else
                    {
                        // The panel is shown before any awaited download work, so its message and
                        // spinner are visible while the download runs.
                        stackInfo.IsVisible = true;

                        // If no temp file can be obtained, no download is attempted and the panel
                        // stays visible.
                        var tempFile = await collectManager.FileMngr.GetTempDownloadedFile(photoFilename, true);
                            
                        if (tempFile != null)
                        {
                            DownloadPhotoCancellationTokenSource = new CancellationTokenSource();

                            try
                            {
                                messageLabel.Text = Language.Collecting_Image_Downloading;
                                downloadingPhotoIndicator.IsRunning = true;
                                // The server result is checked with IsSuccess. Any other outcome
                                // shows the no-download message and leaves tempFile where it is.
                                if ((await webManager.GetMediaFromServer(formId,photoFilename, tempFile, false, null, DownloadPhotoCancellationTokenSource.Token)).IsSuccess())
                                {
                               
                                    var AttrIFolder = await collectManager.FileMngr.GetAttributesFolder(collectManager.MySelectedProject.ID, AttributeFileTypeEnum.Photo);

                                    if (AttrIFolder != null)
                                    {
                                        // The move has to come before the second GetAttributeFile
                                        // lookup, because that lookup searches the photo folder.
                                        // The marker is named from the photo name without its
                                        // extension, so "IMG_01.jpg" gets "IMG_01.sent".
                                        await tempFile.MoveToAsync(AttrIFolder);
                                        await AttrIFolder.GetFileAsync(Path.GetFileNameWithoutExtension(photoFilename) + ".sent", true);

                                        AttrIFile = await collectManager.FileMngr.GetAttributeFile(collectManager.MySelectedProject.ID, photoFilename, false, AttributeFileTypeEnum.Photo);

                                        if (AttrIFile != null)
                                        {
                                            photoImage.Source = ImageSource.FromFile(AttrIFile.Path);
                                            stackInfo.IsVisible = false;
                                        }
                                    }
                                  
                                }
                                else
                                {
                                    messageLabel.Text = Language.Collecting_Image_NoDownload;
                                }                    
                            }
                            catch (Exception)
                            {
                                // Any exception thrown during the download or the file moves,
                                // including a cancellation, ends here and shows the unavailable
                                // message instead of the download message.
                                messageLabel.Text = Language.Collecting_Image_Unavailable;
                            }
                            
                            finally
                            {

                                // This runs on every path out of the try block, so the spinner
                                // always stops and the token source is released once the attempt
                                // is over.
                                downloadingPhotoIndicator.IsRunning = false;
                                DownloadPhotoCancellationTokenSource?.Dispose();
                                DownloadPhotoCancellationTokenSource = null;
                            }
                        }
                    }
                }
            }
        }
    }
}
