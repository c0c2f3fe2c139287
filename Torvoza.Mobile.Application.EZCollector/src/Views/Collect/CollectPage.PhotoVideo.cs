/*
 * Lets users attach, view and remove photo and video attributes on the collect form, and shows
 * each attribute entry's changed and invalid state. The capture and pick handlers follow one
 * sequence. The shared m_UserTappedEditPicture flag blocks overlapping taps, and permissions are
 * checked and then requested. A file name is built from the current feature and attribute, and the
 * media is moved into the candidate subfolder of the media folder. A thumbnail is made, and the
 * file name is stored as the attribute value. UpdateImageInContainer then works out, off the UI
 * thread, which image or placeholder to show, and posts only the final assignment back to the UI
 * thread.
 */
#region
using Plugin.Media;
using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Torvoza.Mobile.Application.EZCollector.DataManagement.CollectManager;
using static Plugin.BLE.Abstractions.Contracts.IBluetoothLE;
using Device = Xamarin.Forms.Device;
using Permissions = Xamarin.Essentials.Permissions;

#endregion

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, Interfaces.IJavaSriptCommand, Interfaces.ICollectorNavigation,
        Interfaces.ICollectorAlertMessage, Interfaces.ICollectorActionSheet
    {
        /// <summary>
        /// Refreshes one entry's status flags from its bound AttributeItem. When withUpdate is
        /// true, it also asks the model to recompute its overall changed state. It rebuilds the
        /// attribute list when this attribute feeds a display condition of other attributes.
        /// </summary>
        private void CheckAttributeContainerStatus(CustomControls.CustomFormEntryAbstract attributeContainer, bool withUpdate = true)
        {
            // The entry's BindingContext must be an AttributeItem; any other type throws
            // InvalidCastException here.
            DataModels.AttributeItem attrItem =
                (DataModels.AttributeItem)attributeContainer.BindingContext;
            // The ?? binds tighter than ?:, so this reads as (result ?? false) ? CHANGED :
            // UNCHANGED. With m_Model null the result is null, which becomes false and gives
            // UNCHANGED.
            attributeContainer.Status = m_Model?.CheckIfAttributeChanged(attrItem.Id) ?? false
                ? CustomControls.CustomFormEntryAbstract.EntryStatusEnum.CHANGED
                : CustomControls.CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            // The status is first reset to CHANGED or UNCHANGED, so an INVALID flag from an
            // earlier call is cleared and only set again when the item is still invalid.
            if (!attrItem.IsValidAttribute(false, null))
            {
                attributeContainer.WarningMessage = attrItem.InvalidityMessage;
                // The |= keeps the changed bit, so an edited but invalid entry ends up as CHANGED
                // | INVALID.
                attributeContainer.Status |= CustomControls.CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }

            // Passing false updates only this entry's look, with no model-wide recheck and no list
            // rebuild.
            if (withUpdate)
            {
                m_Model?.CheckIfAnyAttributeHasChanged();
                // Only attributes marked as a condition parameter trigger the rebuild, because
                // other attributes' visibility can depend on their value.
                if (attrItem.AttrDef.ParameterInACondition)
                {
                    // The rebuild runs on a thread pool thread and is not awaited, so this method
                    // returns at once and any exception inside the task goes unobserved.
                    _ = Task.Run(async () =>
                    {
                        await UpdateAttributeList(200);
                    });
                }
            }
        }

        /// <summary>
        /// Flags every visible entry whose item fails validation. It then expands the panel that
        /// holds the form and scrolls to the first flagged entry so the user sees it.
        /// </summary>
        private async Task HighlightInvalidAttributes()
        {
            CustomControls.CustomFormEntryAbstract firstInvalideAttributeView = null;
            // Children are walked in their layout order, which decides which invalid entry counts
            // as the first.
            foreach (View view in m_AttributesListView.Children)
            {
                // IsSubclassOf matches only derived types, so a child whose runtime type is
                // exactly CustomFormEntryAbstract is skipped.
                if (view.GetType().IsSubclassOf(typeof(CustomControls.CustomFormEntryAbstract)))
                {
                    CustomControls.CustomFormEntryAbstract attributeContainer =
                        (CustomControls.CustomFormEntryAbstract)view;
                    // The pattern match skips entries not yet bound to an AttributeItem instead of
                    // throwing as the cast in CheckAttributeContainerStatus would.
                    if (attributeContainer.BindingContext is DataModels.AttributeItem attrItem)
                    {
                        // Hidden entries are neither flagged nor scrolled to. Valid entries keep
                        // whatever status they already had, because this loop only adds the
                        // INVALID flag.
                        if (attributeContainer.IsVisible)
                            if (!attrItem.IsValidAttribute(false, null))
                            {
                                attributeContainer.WarningMessage = attrItem.InvalidityMessage;
                                attributeContainer.Status |= CustomControls.CustomFormEntryAbstract
                                                                   .EntryStatusEnum.INVALID;
                                // The ??= assigns only while the variable is still null, so later
                                // invalid entries don't replace the first one.
                                firstInvalideAttributeView ??= attributeContainer;
                            }
                    }
                }
            }

            // When every visible entry is valid, nothing is expanded or scrolled.
            if (firstInvalideAttributeView != null)
            {
                // A nested feature has its own sliding panel and scroll container, so the pair
                // chosen must match the form the entries live in.
                if (m_Model.IsNestedFeature)
                {
                    // The panel expansion is awaited before the scroll starts, so the animated
                    // scroll begins only after the panel has reached its expanded state.
                    await m_NestedFeatureView.Expand(CustomControls.SlidingPanelStateEnum.Expanded);
                    await AttributesScrollContainerNested.ScrollToAsync(0,
                        firstInvalideAttributeView.Y, true);
                }
                else
                {
                    await m_CurrentFeatureView.Expand(CustomControls.SlidingPanelStateEnum.Expanded);
                    await AttributesScrollContainer.ScrollToAsync(0,
                        firstInvalideAttributeView.Y, true);
                }
            }
        }

        /// <summary>
        /// Chooses the image for a media container by walking a chain of sources. The first is the
        /// cached thumbnail. For a feature not being created, it is next a thumbnail fetched from
        /// the server. Then come the local attribute file and the candidate file, and finally a
        /// cloud placeholder icon. The result is assigned on the main thread.
        /// </summary>
        private void UpdateImageInContainer(CustomControls.CustomFormImage container,
            string imageFileName, bool isVideo = false)
        {
            // The caller is not blocked: the lookup and any server download run on a thread pool
            // thread, and the method returns before the image changes.
            _ = Task.Run(async () =>
            {
                string imagePath = "";
                // Check if image file exists in cache
                Library.FileAccess.IFile attrIFile =
                    await Manager.FileMngr.GetThumbnailFile(Manager.MySelectedProject.ID,
                                                            imageFileName, false);
                // A cached thumbnail ends the lookup with no server or local-file check.
                if (attrIFile != null)
                {
                    imagePath = attrIFile.Path;
                }
                else
                {
                    // check local file if collect page is in edit mode only
                    bool checkLocalImage = m_Model.CurrentFeature.IsBeingCreated;
                    // A feature being created skips the server and goes straight to the local
                    // checks. An existing feature first shows the cloud placeholder and tries the
                    // server.
                    if (!m_Model.CurrentFeature.IsBeingCreated)
                    {
                        // This placeholder stays as the result when the second thumbnail lookup
                        // returns null. In that case checkLocalImage is still false, so no local
                        // check follows.
                        imagePath = isVideo ? "icon_Video_Cloud.png" : "icon_Picture_Cloud.png";
                        // If no local file then image has not been downloaded yet
                        attrIFile = await Manager.FileMngr.GetThumbnailFile
                            (Manager.MySelectedProject.ID, imageFileName, true);
                        // This second lookup passes true instead of false. The file it returns is
                        // the target that GetMediaFromServer writes the downloaded media into.
                        if (attrIFile != null)
                        {
                            // Retreive media from server
                            Web.WebServiceResponse webResult =
                                await m_WebManager.GetMediaFromServer(
                                    m_Model.CurrentFeature.FeatureClass.FeatureClassID,
                                    imageFileName, attrIFile, true);
                            // Example: a download that succeeds gives the thumbnail path. A failed
                            // one leads to the delete below and then to the local-file checks.
                            if (webResult.IsSuccess())
                            {
                                imagePath = attrIFile.Path;
                            }
                            else
                            {
                                // Deleting the target after a failed download means the first
                                // lookup on a later call won't find it and show it as the image.
                                await attrIFile.DeleteAsync();
                                // check local file image in case thumbnail has been deleted
                                checkLocalImage = true;
                            }
                        }
                    }

                    // Reached for a feature being created, or after a failed server download. The
                    // order is the saved attribute file, then the candidate file, then the
                    // placeholder.
                    if (checkLocalImage)
                    {
                        // if thumbnail has never been downloaded or missing
                        attrIFile = await Manager.FileMngr.GetAttributeFile
                            (Manager.MySelectedProject.ID,
                            imageFileName,
                            false,
                            isVideo ? DataManagement.AttributeFileTypeEnum.Video : DataManagement.AttributeFileTypeEnum.Photo);
                        // The file type passed must match isVideo, since photos and videos are
                        // looked up under separate attribute file types.
                        if (attrIFile != null)
                        {
                            imagePath = attrIFile.Path;
                        }
                        else
                        {
                            // be sure to check the candidate file
                            Library.FileAccess.IFile candidateFile = await Manager.FileMngr.GetCandidateAttributeFile
                            (Manager.MySelectedProject.ID,
                            imageFileName,
                            false,
                            isVideo ? DataManagement.AttributeFileTypeEnum.Video : DataManagement.AttributeFileTypeEnum.Photo);

                            // Example: a photo that exists only as a candidate file shows from
                            // that path. If neither file exists, icon_Picture_Cloud.png is shown,
                            // or icon_Video_Cloud.png for a video.
                            if (candidateFile != null)
                                imagePath = candidateFile.Path;
                            else
                                imagePath = isVideo ? "icon_Video_Cloud.png" : "icon_Picture_Cloud.png";
                        }
                    }
                }

                // Update image in UI thread
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The string converts implicitly to an image source. The assignment is posted
                    // to the main thread because the view's property must not be set from the
                    // worker thread.
                    container.ImageSource = imagePath;
                });
            });
        }
        /// <summary>
        /// Takes a photo with the rear camera for the photo attribute bound to the tapped button's
        /// container, saves it as a candidate file with a thumbnail, and stores its file name as
        /// the attribute value.
        /// </summary>
        private async void ActionTakePhoto_Clicked(object sender, System.EventArgs e)
        {
            // Taps that arrive while a capture, pick or viewer navigation is running are dropped,
            // because all of those handlers share this flag.
            if (m_UserTappedEditPicture)
                return;
            // The flag is set before the first await. Event handlers run on the UI thread, so no
            // other handler can slip in between the check and the set.
            m_UserTappedEditPicture = true;

            try
            {
                // Check permissions
                await CrossMedia.Current.Initialize();
                // Initialize must complete before IsCameraAvailable is read. Without a camera, the
                // user is told and the handler exits.
                if (!CrossMedia.Current.IsCameraAvailable)
                {
                    await DisplayAlert(null, EZCollector.Resources.Language.Collecting_NoCamera_Msg,
                                        EZCollector.Resources.Language.Alert_GenericOK);
                    // The finally block also clears the flag after its delay, so this early reset
                    // only ends the guard sooner.
                    m_UserTappedEditPicture = false;
                    return;
                }

                // The button's CommandParameter carries the image container, and the container's
                // BindingContext is the photo attribute.
                CustomControls.CustomFormImage sourceContainer =
                    (CustomControls.CustomFormImage)((ImageButton)sender).CommandParameter;
                DataModels.AttributeItem photoAttribute =
                    (DataModels.AttributeItem)sourceContainer.BindingContext;

                // The status is checked before any request, so a permission that is already
                // granted never shows a prompt.
                PermissionStatus cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (cameraStatus != PermissionStatus.Granted)
                    cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();

                PermissionStatus storageStatus = PermissionStatus.Granted;
                // Only Android versions below 10 need the storage write permission. Everywhere
                // else storageStatus stays Granted, so the check below depends on the camera
                // permission alone.
                if (Device.RuntimePlatform == Device.Android)
                    if (DeviceInfo.Version.Major < 10)
                    {
                        storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                        if (storageStatus != PermissionStatus.Granted)
                            storageStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }

                // Both must be granted. A refusal of either one leads to the settings prompt in
                // the else branch.
                if (cameraStatus == PermissionStatus.Granted && storageStatus == PermissionStatus.Granted)
                {
                    // IsBusy stays true for the whole capture and is reset in the finally block,
                    // even when the capture throws.
                    photoAttribute.IsBusy = true;
                    try
                    {
                        // The same name is passed to the camera plugin, the move and the candidate
                        // lookup. The three steps only find the same file because they share this
                        // name.
                        string photoFileName = Manager.FileMngr.CreatePhotoFileName(
                                m_Model.CurrentFeature.FeatureClass.FeatureClassID,
                                m_Model.CurrentFeature.FeatureGUID, photoAttribute.Id);

                        Plugin.Media.Abstractions.Location location = null;
                        // A zero latitude or longitude counts as no fix. Example: latitude 0 with
                        // longitude 12 attaches no location, while latitude 45.1 with longitude
                        // 7.6 attaches both, together with the ellipsoidal height.
                        if (Manager.LastPosition != null &&
                            Manager.LastPosition.LatitudeDegree != 0 &&
                            Manager.LastPosition.LongitudeDegree != 0)
                        {
                            location = new Plugin.Media.Abstractions.Location
                            {
                                Latitude = Manager.LastPosition.LatitudeDegree,
                                Longitude = Manager.LastPosition.LongitudeDegree,
                                Altitude = Manager.LastPosition.EllipsoidalHeight
                            };
                        }

                        // Take photo
                        Plugin.Media.Abstractions.MediaFile newPhoto = await CrossMedia.Current.TakePhotoAsync(
                            new Plugin.Media.Abstractions.StoreCameraMediaOptions()
                                {
                                    Directory = Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                    Name = photoFileName,
                                    DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                                    Location = location
                                });

                        // The result is null when the user cancels the camera. In that case the
                        // attribute and image stay unchanged, but CheckWiFiIOSCase below still
                        // runs.
                        if (newPhoto != null)
                        {
                            // Move the photo to collect images folder
                            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.UWP)
                            {
                                // Only iOS and UWP move the captured file into the photo media
                                // folder. On Android it stays where the plugin stored it.
                                Library.FileAccess.IFolder mediaFolder = await Manager.FileMngr.GetMediaFolderForAttributeType(
                                    DataManagement.AttributeFileTypeEnum.Photo);
                                if (mediaFolder != null)
                                {
                                    // File.Move does not create missing directories, so the
                                    // candidate subfolder is created first. CreateDirectory does
                                    // nothing when it already exists.
                                    System.IO.Directory.CreateDirectory(
                                        System.IO.Path.Combine(mediaFolder.Path,
                                        Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER));

                                    // The two-argument File.Move throws when the target already
                                    // exists. The inner catch then swallows the error, and the
                                    // attribute keeps its previous value.
                                    System.IO.File.Move(newPhoto.Path, System.IO.Path.Combine(
                                        mediaFolder.Path,
                                        Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                        photoFileName));
                                }
                            }

                            // Create thumbnail
                            Library.FileAccess.IFile imageFile =
                                await Manager.FileMngr.GetCandidateAttributeFile
                                    (Manager.MySelectedProject.ID, photoFileName, false,
                                    DataManagement.AttributeFileTypeEnum.Photo);
                            // The thumbnail is made before UpdateImageInContainer runs, and the
                            // first lookup there is the thumbnail.
                            await Manager.FileMngr.CreateThumbnail(Manager.MySelectedProject.ID, imageFile);

                            // Update attribute value
                            photoAttribute.AttributeValue = photoFileName;

                            // Not awaited: the image updates later on the main thread.
                            UpdateImageInContainer(sourceContainer, photoFileName, false);
                        }
                        // Runs after every capture attempt that doesn't throw, including a
                        // cancelled one.
                        m_Model.CheckWiFiIOSCase();
                    }
                    catch (Exception)
                    {
                        // Error trying to take the photo
                    }
                    finally
                    {
                        // Reset here so the busy state can't stick after a failed save or
                        // thumbnail.
                        photoAttribute.IsBusy = false;
                    }
                }
                else
                {
                    // User refused to give permission to the camera
                    string permissionMessage = Device.RuntimePlatform == Device.iOS ?
                                EZCollector.Resources.Language.Collecting_PhotoPermissionIos_Msg :
                                EZCollector.Resources.Language.Collecting_PhotoPermission_Msg;

                    // DisplayAlert returns true for the accept button, which is the Go to settings
                    // choice.
                    if (await DisplayAlert(null, permissionMessage,
                                        EZCollector.Resources.Language.Alert_Button_GoToSettings,
                                        EZCollector.Resources.Language.Alert_GenericOK))
                    {
                        // DependencyService resolves the platform implementation, which opens the
                        // device's privacy settings.
                        Interfaces.IDeviceSettings settings = DependencyService.Get<Interfaces.IDeviceSettings>();
                        settings.OpenPrivacySettings();
                    }
                }
            }
            catch (Exception)
            {
                // Error opening the camera
            }
            finally
            {
                // The half-second delay keeps the flag set a little longer, so a quick second tap
                // right after the camera closes is ignored as well.
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Picks an existing photo from the gallery for the tapped photo attribute. It follows the
        /// same naming, move, thumbnail and value steps as the camera handler, but uses the Photos
        /// permission instead of the camera.
        /// </summary>
        private async void ActionFromCameraRoll_Clicked(object sender, System.EventArgs e)
        {
            if (m_UserTappedEditPicture)
                return;
            m_UserTappedEditPicture = true;

            // The tapped button's CommandParameter carries the image container whose
            // BindingContext is the photo attribute.
            CustomControls.CustomFormImage sourceContainer =
                            (CustomControls.CustomFormImage)((ImageButton)sender).CommandParameter;

            try
            {
                DataModels.AttributeItem photoAttribute =
                    (DataModels.AttributeItem)sourceContainer.BindingContext;

                // Gallery access is governed by the Photos permission rather than Camera.
                PermissionStatus mediaLibraryStatus = await Permissions.CheckStatusAsync<Permissions.Photos>();
                if (mediaLibraryStatus != PermissionStatus.Granted)
                    mediaLibraryStatus = await Permissions.RequestAsync<Permissions.Photos>();

                PermissionStatus storageStatus = PermissionStatus.Granted;
                if (Device.RuntimePlatform == Device.Android)
                    if (DeviceInfo.Version.Major < 10)
                    {
                        storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                        if (storageStatus != PermissionStatus.Granted)
                            storageStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }

                if (mediaLibraryStatus == PermissionStatus.Granted && storageStatus == PermissionStatus.Granted)
                {
                    photoAttribute.IsBusy = true;
                    try
                    {
                        // The name is made before picking, so the picked photo is stored under the
                        // attribute's own name whatever its name was in the gallery.
                        string photoFileName = Manager.FileMngr.CreatePhotoFileName(
                                m_Model.CurrentFeature.FeatureClass.FeatureClassID,
                                m_Model.CurrentFeature.FeatureGUID, photoAttribute.Id);

                        // pick photo
                        Plugin.Media.Abstractions.MediaFile newPhoto = await CrossMedia.Current.PickPhotoAsync(
                            new Plugin.Media.Abstractions.PickMediaOptions
                            {
                                SaveMetaData = true, // default : false 
                                // Disable photo compression
                                MaximumLossyCompressionQualityIOS = AppSettings.SpecialJpegNoCompressionMode
                            });

                        // Null when the user cancels the picker. The attribute then keeps its
                        // value.
                        if (newPhoto != null)
                        {
                            // Get the media folder
                            Library.FileAccess.IFolder mediaFolder =
                                await Manager.FileMngr.GetMediaFolderForAttributeType(
                                    DataManagement.AttributeFileTypeEnum.Photo);
                            // Unlike the camera path, the move runs on every platform, since the
                            // picked file sits wherever the picker placed it.
                            if (mediaFolder != null)
                            {
                                System.IO.Directory.CreateDirectory(
                                    System.IO.Path.Combine(mediaFolder.Path,
                                    Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER));

                                // After the move, the candidate lookup below finds the photo under
                                // photoFileName in the candidate subfolder.
                                System.IO.File.Move(newPhoto.Path, System.IO.Path.Combine(
                                    mediaFolder.Path,
                                    Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                    photoFileName));
                            }

                            // Create thumbnail
                            Library.FileAccess.IFile imageFile =
                                await Manager.FileMngr.GetCandidateAttributeFile
                                    (Manager.MySelectedProject.ID, photoFileName, false,
                                    DataManagement.AttributeFileTypeEnum.Photo);
                            // The thumbnail exists before the container update, as in the camera
                            // handler.
                            await Manager.FileMngr.CreateThumbnail(Manager.MySelectedProject.ID, imageFile);

                            // Update attribute value
                            photoAttribute.AttributeValue = photoFileName;

                            // Not awaited: the container shows the new thumbnail once the
                            // background lookup finishes.
                            UpdateImageInContainer(sourceContainer, photoFileName, false);
                        }
                        // Runs whether or not a photo was picked.
                        m_Model.CheckWiFiIOSCase();
                    }
                    catch (Exception)
                    {
                        // Error trying to load the photo
                    }
                    finally
                    {
                        photoAttribute.IsBusy = false;
                    }
                }
                else
                {
                    // User refused to give permission to the gallery
                    string permissionMessage = Device.RuntimePlatform == Device.iOS ?
                                EZCollector.Resources.Language.Collecting_PhotoPermissionIos_Msg :
                                EZCollector.Resources.Language.Collecting_PhotoPermission_Msg;

                    // True means the user chose Go to settings, which opens the privacy settings.
                    if (await DisplayAlert(null, permissionMessage,
                                        EZCollector.Resources.Language.Alert_Button_GoToSettings,
                                        EZCollector.Resources.Language.Alert_GenericOK))
                    {
                        Interfaces.IDeviceSettings settings = DependencyService.Get<Interfaces.IDeviceSettings>();
                        settings.OpenPrivacySettings();
                    }
                }
            }
            catch
            {
                // Error opening the gallery
            }
            finally
            {
                // Same half-second hold on the shared flag as the other media handlers.
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Clears a photo attribute after the user confirms. This handler neither checks nor sets
        /// m_UserTappedEditPicture, and it deletes no file on disk.
        /// </summary>
        private async void ActionDeletePhoto_Clicked(object sender, System.EventArgs e)
        {
            // Only the Delete button yields true. Cancel leaves the value and the image untouched.
            if (await DisplayAlertMessage("", EZCollector.Resources.Language.Alert_Photo_Delete,
                EZCollector.Resources.Language.Alert_Delete, EZCollector.Resources.Language.Alert_GenericCancel))
            {
                CustomControls.CustomFormImage sourceContainer =
                    (CustomControls.CustomFormImage)((ImageButton)sender).CommandParameter;
                DataModels.AttributeItem photoAttribute =
                    (DataModels.AttributeItem)sourceContainer.BindingContext;

                // With the value null, PictureAttribute_Tapped no longer opens the viewer for this
                // attribute.
                photoAttribute.AttributeValue = null;

                // Update thumbnail
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Posted to the main thread, so the image clears on a later UI loop pass even
                    // when the handler already runs there.
                    sourceContainer.ImageSource = null;
                });
            }
        }
        /// <summary>
        /// Opens the photo viewer for a tapped attribute that holds a file name, under the same tap
        /// guard as the capture handlers.
        /// </summary>
        private async void PictureAttribute_Tapped(object sender, System.EventArgs e)
        {
            if (m_UserTappedEditPicture)
                return;
            m_UserTappedEditPicture = true;

            try
            {
                // The tap gesture's CommandParameter must be the AttributeItem; a different type
                // throws and the catch block swallows it.
                DataModels.AttributeItem photoAttribute = (DataModels.AttributeItem)((TappedEventArgs)e).Parameter;
                if (photoAttribute.AttributeValue != null)
                {
                    // A value that is not a string becomes null through as, and null or empty
                    // names open nothing.
                    string fileName = photoAttribute.AttributeValue as string;
                    if (fileName != null && fileName != "")
                    {
                        // The page push is awaited, so the guard holds until the viewer is shown,
                        // plus the half-second delay below.
                        await Navigation.PushAsync(new PhotoViewerPage(photoAttribute, m_Model.CurrentFeature.FeatureClassID));
                    }
                }
            }
            catch (Exception)
            {
                // Error trying to load the document
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Records a video with the rear camera for the tapped video attribute. It saves the video
        /// as a candidate file with a thumbnail and stores its file name as the value. On iOS the
        /// microphone permission is also required.
        /// </summary>
        private async void ActionTakeVideo_Clicked(object sender, System.EventArgs e)
        {
            if (m_UserTappedEditPicture)
                return;
            m_UserTappedEditPicture = true;

            try
            {
                // Check permissions
                await CrossMedia.Current.Initialize();
                if (!CrossMedia.Current.IsCameraAvailable)
                {
                    await DisplayAlert(null, EZCollector.Resources.Language.Collecting_NoCamera_Msg,
                                        EZCollector.Resources.Language.Alert_GenericOK);
                    // The finally block still runs on this return, so the flag is cleared after
                    // the delay.
                    return;
                }

                // The button's CommandParameter must be a video container, so this cast differs
                // from the photo handlers.
                CustomControls.CustomFormVideo sourceContainer =
                    (CustomControls.CustomFormVideo)((ImageButton)sender).CommandParameter;
                DataModels.AttributeItem videoAttribute =
                    (DataModels.AttributeItem)sourceContainer.BindingContext;

                // Statuses are checked here, but requests come later in the order camera, storage,
                // then microphone on iOS, and the prompts appear in that order.
                PermissionStatus cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();

                PermissionStatus microphoneStatus = PermissionStatus.Granted;

                // Only iOS checks the microphone. On other platforms microphoneStatus stays
                // Granted and doesn't affect the outcome.
                if (Device.RuntimePlatform == Device.iOS)
                    microphoneStatus = await Permissions.CheckStatusAsync<Permissions.Microphone>();

                if (cameraStatus != PermissionStatus.Granted)
                    cameraStatus = await Permissions.RequestAsync<Permissions.Camera>();

                PermissionStatus storageStatus = PermissionStatus.Granted;
                if (Device.RuntimePlatform == Device.Android)
                    if (DeviceInfo.Version.Major < 10)
                    {
                        storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                        if (storageStatus != PermissionStatus.Granted)
                            storageStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }

                if (Device.RuntimePlatform == Device.iOS)
                    if (microphoneStatus != PermissionStatus.Granted)
                        microphoneStatus = await Permissions.RequestAsync<Permissions.Microphone>();

                // The else below belongs to this camera and storage test, not to the microphone
                // test.
                if (cameraStatus == PermissionStatus.Granted && storageStatus == PermissionStatus.Granted)
                {
                    // On iOS with camera and storage granted but the microphone refused, the
                    // handler records nothing and shows no alert.
                    if (Device.RuntimePlatform != Device.iOS || microphoneStatus == PermissionStatus.Granted)
                    {
                        videoAttribute.IsBusy = true;
                        try
                        {
                            // The video's name comes from the same feature and attribute
                            // identifiers as a photo's, through CreateVideoFileName.
                            string videoFileName = Manager.FileMngr.CreateVideoFileName(
                                m_Model.CurrentFeature.FeatureClass.FeatureClassID,
                                m_Model.CurrentFeature.FeatureGUID, videoAttribute.Id);

                            // Take video
                            Plugin.Media.Abstractions.MediaFile newVideo = await CrossMedia.Current.TakeVideoAsync(
                                new Plugin.Media.Abstractions.StoreVideoOptions()
                                {
                                    Directory = Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                    Name = videoFileName,
                                    DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                                    SaveMetaData = true
                                });

                            // Null when the user cancels recording. The attribute keeps its value.
                            if (newVideo != null)
                            {
                                // Move the video to collect media folder
                                Library.FileAccess.IFolder mediaFolder =
                                    await Manager.FileMngr.GetMediaFolderForAttributeType
                                        (DataManagement.AttributeFileTypeEnum.Video);
                                // Unlike the photo capture, the video is moved on every platform
                                // into the video media folder's candidate subfolder.
                                if (mediaFolder != null)
                                {
                                    // The subfolder is created first because File.Move won't
                                    // create it.
                                    System.IO.Directory.CreateDirectory(
                                        System.IO.Path.Combine(mediaFolder.Path,
                                        Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER));

                                    System.IO.File.Move(newVideo.Path, System.IO.Path.Combine(
                                        mediaFolder.Path,
                                        Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                        videoFileName));
                                }

                                // Create thumbnail
                                Library.FileAccess.IFile videoFile =
                                    await Manager.FileMngr.GetCandidateAttributeFile
                                        (Manager.MySelectedProject.ID, videoFileName, false,
                                        DataManagement.AttributeFileTypeEnum.Video);
                                // The thumbnail is taken from the video file itself rather than
                                // made by CreateThumbnail.
                                await Manager.FileMngr.CreateThumbnailFromVideo(Manager.MySelectedProject.ID, videoFile);

                                // Update attribute value
                                videoAttribute.AttributeValue = videoFileName;

                                // Passing true makes any placeholder the video icon and makes the
                                // local lookups use the Video file type.
                                UpdateImageInContainer(sourceContainer, videoFileName, true);
                            }
                            // Runs whether or not a video was recorded.
                            m_Model.CheckWiFiIOSCase();
                        }
                        catch (Exception)
                        {
                            // Error trying to take the video
                        }
                        finally
                        {
                            // Reset in finally so a failed move or thumbnail can't leave the
                            // attribute busy.
                            videoAttribute.IsBusy = false;
                        }
                    }
                }
                else
                {
                    // User refused to give permission to the camera
                    string permissionMessage = Device.RuntimePlatform == Device.iOS ?
                                EZCollector.Resources.Language.Collecting_VideoPermissionIos_Msg :
                                EZCollector.Resources.Language.Collecting_PhotoPermission_Msg;

                    // iOS gets a video-specific message, while other platforms reuse the photo
                    // permission message.
                    if (await DisplayAlert(null, permissionMessage,
                                        EZCollector.Resources.Language.Alert_Button_GoToSettings,
                                        EZCollector.Resources.Language.Alert_GenericOK))
                    {
                        Interfaces.IDeviceSettings settings = DependencyService.Get<Interfaces.IDeviceSettings>();
                        settings.OpenPrivacySettings();
                    }
                }
            }
            catch (Exception ex)
            {
                // Error opening the camera
                _ = ex.Message;
            }
            finally
            {
                // Same half-second hold on the shared flag as the other media handlers.
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }
        /// <summary>
        /// Picks an existing video from the library for the tapped video attribute, with the same
        /// permission, naming, move, thumbnail and value steps as video capture. No microphone
        /// permission is needed.
        /// </summary>
        private async void ActionFromVideoLibrary_Clicked(object sender, System.EventArgs e)
        {
            if (m_UserTappedEditPicture)
                return;
            m_UserTappedEditPicture = true;

            try
            {
                CustomControls.CustomFormVideo sourceContainer =
                    (CustomControls.CustomFormVideo)((ImageButton)sender).CommandParameter;
                DataModels.AttributeItem videoAttribute =
                    (DataModels.AttributeItem)sourceContainer.BindingContext;

                // The library is reached through the Photos permission, the same one the photo
                // gallery uses.
                PermissionStatus mediaLibraryStatus = await Permissions.CheckStatusAsync<Permissions.Photos>();
                if (mediaLibraryStatus != PermissionStatus.Granted)
                    mediaLibraryStatus = await Permissions.RequestAsync<Permissions.Photos>();

                PermissionStatus storageStatus = PermissionStatus.Granted;
                if (Device.RuntimePlatform == Device.Android)
                    if (DeviceInfo.Version.Major < 10)
                    {
                        storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                        if (storageStatus != PermissionStatus.Granted)
                            storageStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }

                if (mediaLibraryStatus == PermissionStatus.Granted && storageStatus == PermissionStatus.Granted)
                {
                    videoAttribute.IsBusy = true;
                    try
                    {
                        // The name is built before picking, so the chosen video is stored under
                        // the attribute's own name.
                        string videoFileName = Manager.FileMngr.CreateVideoFileName(
                                m_Model.CurrentFeature.FeatureClass.FeatureClassID,
                                m_Model.CurrentFeature.FeatureGUID, videoAttribute.Id);

                        // Pick video
                        Plugin.Media.Abstractions.MediaFile newVideo = await CrossMedia.Current.PickVideoAsync();

                        // The picker is called without options and returns null when the user
                        // cancels, leaving the attribute unchanged.
                        if (newVideo != null)
                        {
                            // Move the video to collect media folder
                            Library.FileAccess.IFolder mediaFolder =
                                await Manager.FileMngr.GetMediaFolderForAttributeType
                                    (DataManagement.AttributeFileTypeEnum.Video);
                            // The picked video is moved on every platform into the video media
                            // folder's candidate subfolder.
                            if (mediaFolder != null)
                            {
                                System.IO.Directory.CreateDirectory(
                                    System.IO.Path.Combine(mediaFolder.Path,
                                    Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER));

                                System.IO.File.Move(newVideo.Path, System.IO.Path.Combine(
                                    mediaFolder.Path,
                                    Manager.FileMngr.CANDIDATE_ATTRIBUTES_FILES_FOLDER,
                                    videoFileName));
                            }

                            // Create thumbnail
                            Library.FileAccess.IFile videoFile =
                                await Manager.FileMngr.GetCandidateAttributeFile
                                    (Manager.MySelectedProject.ID, videoFileName, false,
                                    DataManagement.AttributeFileTypeEnum.Video);
                            // The thumbnail is made from the moved candidate video before the
                            // container is updated.
                            await Manager.FileMngr.CreateThumbnailFromVideo(Manager.MySelectedProject.ID, videoFile);

                            // Update attribute value
                            videoAttribute.AttributeValue = videoFileName;

                            // The isVideo flag selects the video placeholder and file type in the
                            // background image lookup.
                            UpdateImageInContainer(sourceContainer, videoFileName, true);
                        }
                        // Runs whether or not a video was picked.
                        m_Model.CheckWiFiIOSCase();
                    }
                    catch (Exception)
                    {
                        // Error trying to load the video
                    }
                    finally
                    {
                        videoAttribute.IsBusy = false;
                    }
                }
                else
                {
                    // User refused to give permission to the gallery
                    string permissionMessage = Device.RuntimePlatform == Device.iOS ?
                                EZCollector.Resources.Language.Collecting_VideoPermissionIos_Msg :
                                EZCollector.Resources.Language.Collecting_PhotoPermission_Msg;

                    // True means Go to settings was chosen, which opens the device's privacy
                    // settings.
                    if (await DisplayAlert(null, permissionMessage,
                                        EZCollector.Resources.Language.Alert_Button_GoToSettings,
                                        EZCollector.Resources.Language.Alert_GenericOK))
                    {
                        Interfaces.IDeviceSettings settings = DependencyService.Get<Interfaces.IDeviceSettings>();
                        settings.OpenPrivacySettings();
                    }
                }
            }
            catch (Exception ex)
            {
                // Error opening the gallery
                _ = ex.Message;
            }
            finally
            {
                // Same half-second hold on the shared flag as the other media handlers.
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }
    }
}
