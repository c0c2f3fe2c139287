/*
 * Code-behind for the map collection page: it handles page lifecycle, navigation requests from the
 * view model, and moving between the feature list, the current-feature form and the nested-feature
 * form. On the first appearance, OnAppearing adapts the layout to the platform, sizes the save
 * buttons, and checks location and Bluetooth availability for the selected GNSS connection.
 * GoToCollectMode and LeaveCollectMode toggle the three sliding panels, using the shared
 * IsInCollectMode flag and m_AttributesListView to track which form is active. Selection,
 * cancel-tap and ribbon work is serialised with locks or boolean flags, because taps and list
 * events can arrive again before the async work they start has finished. CleanupBeforePop unhooks
 * every subscription and releases the web view, so a popped page stops receiving messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;

using Torvoza.Mobile.Application.EZCollector.DataModels;
using SkiaSharp.Views.Forms;
using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using ZXing;
using Rg.Plugins.Popup.Extensions;
using Plugin.Media.Abstractions;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Library.GNSSDriver;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Plugin.SimpleAudioPlayer;


namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    /// <summary>
    /// Page to collect features on the map
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage, ICollectorActionSheet
    {
        #region Private methods

        /// <summary>
        /// Runs on every tab switch, but everything except setting m_boAppeared happens only on the
        /// first appearance, guarded by m_FirstTimeLoad.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing(); // this appearing event happens at every tab swapping
            // Records that the page is on screen; OnDisappearing clears it again.
            m_boAppeared = true;

            if (m_FirstTimeLoad)
            {
                // ~~~~~~~~~~~~~~~ Modification of UI depending on platform ~~~~~~~~~~~~~~~~~
                if (Xamarin.Essentials.DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // On iOS the status bar overlays the page, so the top safe-area inset becomes
                    // the amount by which the overlay buttons are shifted down.
                    var SafeAreaInsets = this.On<iOS>().SafeAreaInsets();
                    m_StatusBarHeight = SafeAreaInsets.Top; // because status bar is translucent, we need to actively add padding below it
                    // Each translation is awaited before the next one starts, so the six 250 ms
                    // animations run one after another, about 1.5 s in total.
                    await ShowLayersButton.TranslateTo(0, m_StatusBarHeight, 250);
                    await FilterFeaturesButton.TranslateTo(0, m_StatusBarHeight, 250);
                    await CenterToPositionButton.TranslateTo(0, m_StatusBarHeight, 250);
                    await m_NoGNSSButton.TranslateTo(0, m_StatusBarHeight, 250);
                    await m_AlarmButton.TranslateTo(0, m_StatusBarHeight, 250);
                    await ScanAndSearchButton.TranslateTo(0, m_StatusBarHeight, 250);
                    // Gives the three sliding panels the same top offset, so that when fully
                    // expanded they stop below the status bar instead of under it.
                    m_FeaturesListView.ExpandedHeightOffset = m_StatusBarHeight;
                    m_CurrentFeatureView.ExpandedHeightOffset = m_StatusBarHeight;
                    m_NestedFeatureView.ExpandedHeightOffset = m_StatusBarHeight;
                }

                // Starts all panels in the collapsed Intermediate1 state so the map is visible;
                // the helpers do nothing while the page height is still 0.
                await ScrollDownToShowMap(); // scroll up feature list and collect page
                await ScrollDownNested();

                // Cleared before the permission dialogs below, so the setup block runs only once
                // even if a dialog causes the page to appear again.
                m_FirstTimeLoad = false;

                // ~~~~~~~~~~~~~~~ Modification of UI for capture buttons ~~~~~~~~~~~~~~~~~
                if (EZCollector.Resources.Language.Collecting_Feature_Save.Length <= 6)
                {
                    // The font shrinks as the localized save label gets longer: up to 6 characters
                    // gives 16 on phones and 24 otherwise, 7 to 8 gives 14/20, 9 to 10 falls to
                    // the final else with 12/18, and more than 10 gives 10/15.
                    buttonSave.FontSize = buttonSave2.FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24;
                }
                else if (EZCollector.Resources.Language.Collecting_Feature_Save.Length <= 8)
                {
                    buttonSave.FontSize = buttonSave2.FontSize = Device.Idiom == TargetIdiom.Phone ? 14 : 20;
                }
                else if (EZCollector.Resources.Language.Collecting_Feature_Save.Length > 10)
                {
                    buttonSave.FontSize = buttonSave2.FontSize = Device.Idiom == TargetIdiom.Phone ? 10 : 15;
                }
                else
                {
                    buttonSave.FontSize = buttonSave2.FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18;
                }

                // ~~~~~~~~~~~~~~~ Check location and bluetooth mode availability ~~~~~~~~~~~~~~~~~
                if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI)
                {
                    // Both location permission levels are read; the when-in-use status decides
                    // whether to ask, and the always status decides whether to warn.
                    var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

                    var statusAlways = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();

                    bool permissionRequested = false;

                    // If when-in-use access is missing, the stronger always permission is
                    // requested, and its answer replaces statusAlways for the check below.
                    if (status != PermissionStatus.Granted)
                    { 
                        statusAlways = await Permissions.RequestAsync<Permissions.LocationAlways>();
                        permissionRequested = true;
                    }
                    
                    // On UWP only the device-wide location switch is checked, with the async
                    // service call; the permission statuses are not used on this branch.
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        bool enabled = await DependencyService.Get<IDeviceSettings>().IsLocationEnabledAsync();

                        if (!enabled)
                        {
                            if (await DisplayAlert(EZCollector.Resources.Language.Alert_Location_Needed, EZCollector.Resources.Language.Alert_Location_GoToSettings_UWP, EZCollector.Resources.Language.Alert_LocationSettings, EZCollector.Resources.Language.Alert_GenericCancel))
                            {
                                DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                            }
                        }
                    } 
                    else if (!(DependencyService.Get<IDeviceSettings>().IsLocationEnabled() && statusAlways == PermissionStatus.Granted) || (permissionRequested && Device.RuntimePlatform == Device.iOS))
                    {
                        string message = Device.RuntimePlatform == Device.iOS ? EZCollector.Resources.Language.Alert_Location_GoToSettings_iOS : EZCollector.Resources.Language.Alert_Location_GoToSettings;

                        if (await DisplayAlert(EZCollector.Resources.Language.Alert_Location_Needed, message, EZCollector.Resources.Language.Alert_LocationSettings, EZCollector.Resources.Language.Alert_GenericCancel))
                        {
                            DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
                        }
                    }

                    // After a new permission request, the GNSS manager is stopped and started
                    // again so that it picks up the changed permission.
                    if (permissionRequested)
                    {
                        GNSSManager.Singleton().Stop();
                        GNSSManager.Singleton().Start();
                    }
                }

                // Bluetooth is checked only when the GNSS receiver is connected by Bluetooth; UWP
                // uses the async query and other platforms the synchronous one.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth)
                    {
                        bool enabled = await DependencyService.Get<IDeviceSettings>().IsBluetoothEnabledAsync();

                        if (!enabled)
                        {
                            if (await DisplayAlert(EZCollector.Resources.Language.Alert_Bluetooth_Needed, EZCollector.Resources.Language.Alert_Bluetooth_GoToSettings, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
                            {
                                DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
                            }
                        }
                    }
                }
                else if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth && !DependencyService.Get<IDeviceSettings>().IsBluetoothEnabled())
                {
                    if (await DisplayAlert(EZCollector.Resources.Language.Alert_Bluetooth_Needed, EZCollector.Resources.Language.Alert_Bluetooth_GoToSettings, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
                    {
                        DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
                    }
                }

                // on UWP the map needs to be reset once the webview is ready
                if (Device.RuntimePlatform == Device.UWP)
                {
                    // Fire and forget: after 500 ms the panels are collapsed again on the main
                    // thread, once the web view has had time to load.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await Task.Delay(500);

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await ScrollDownToShowMap();
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Also runs on every tab switch; outside collect mode, the map selection is cleared so no
        /// feature stays highlighted while another tab is shown.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing(); // this happens at every tab swapping
            m_boAppeared = false;

            if (!IsInCollectMode)
            {
                m_Model.ChangeSelection("none");
            }
        }

        /// <summary>
        /// Handles named navigation requests from the view model; unknown identifiers are ignored.
        /// The page pushes are posted to the main thread, so the returned completed task does not
        /// wait for navigation to finish.
        /// </summary>
        public Task NavigateTo(string navigateIdentifier, object optionalParameter = null)
        {
            if (navigateIdentifier == "GNSSStatus")
            {
                var tabbedPage = Parent as TabbedPage;
                // Switches the parent tabbed page to its third child, index 2.
                tabbedPage.CurrentPage = tabbedPage.Children[2]; //GNSSStatus tab Number
            }
            else if (navigateIdentifier == "AlarmSettings")
            {
                var navigationStack = Navigation.NavigationStack;

                // Pushes the alarm editor only when it is not already on top of the stack, so
                // repeated requests do not stack duplicate editors.
                if (navigationStack.Count == 0 || navigationStack[navigationStack.Count - 1].GetType() != typeof(AlarmDopEditView))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(new AlarmDopEditView());
                    });
                }
            }
            else if (navigateIdentifier == "FeatureFilterPage")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsync(new FeatureFilterPage());
                });
            }
            else if (navigateIdentifier == "MultiFeatureSelectorPopup")
            {
                // The popup opens only when the parameter is a List<FeatureItem>; a null parameter
                // or one of any other type is silently ignored.
                if (optionalParameter != null)
                {
                    var l_listOfFeatures = optionalParameter as List<FeatureItem>;
                    if (l_listOfFeatures != null)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PushPopupAsync(new MultiFeatureSelectorPopup(l_listOfFeatures));
                        });
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the attribute form for the main feature, the parent of a nested feature, or the
        /// nested feature itself. The vertex-edit button, vertex slider and snap button are
        /// re-bound to the collecting status of the chosen level, so they reflect the feature being
        /// edited.
        /// </summary>
        private async Task GoToCollectMode(NestedModeEnum nestedMode, bool scrollUpToPresentForm = true)
        {
            // hide the edit vertex button if on previous feature, we were in edit mode
            editVertexModeButton.IsVisible = false;

            // make sure to start collect-mode from the top of the form, it's awkward if we re-enter collect-mode at the bottom of the form
            await AttributesScrollContainer.ScrollToAsync(0, 0, false);

            // make sure that alarms are not given if keeping open the ViewNested screen
            await EvalJavaScriptCommand("stopMeasuringTool()", false);

            // MAIN is entry from the list or map: the current-feature panel is shown, the nested
            // panel hidden, the nested ribbon and attribute list rebuilt, and the panel expanded
            // unless the caller asks otherwise.
            if (nestedMode == NestedModeEnum.MAIN)
            {
                // Setup visibility binding for the edit vertex button. 
                editVertexModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.CanEnterVertexEditMode");

                // Setup toggling binding for the edit vertex button. 
                editVertexModeButton.SetBinding(RoundSwitchButton.IsOnProperty, "CollectingStatusMainFeature.VertexEditMode");

                // Setup visibility binding for the vertex slider view. 
                vertexSliderView.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.CanShowVertexSlider");

                // Setup visibility binding for the snapping toggle.
                SnapModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.IsWaitingForTap");

                // Points the shared attribute list reference at the parent form, so that
                // FillAttributeList fills this form.
                m_AttributesListView = AttributesListViewParent;

                // Toggle between current (parent or child) and nested feature view
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    m_CurrentFeatureView.IsVisible = true;
                    m_NestedFeatureView.IsVisible = false;
                });

                // make sure that nested button state is restored
                ConstructNestedFormsRibbon();

                // Fill attribute list
                FillAttributeList();

                if (scrollUpToPresentForm)
                {
                    await m_CurrentFeatureView.Expand(SlidingPanelStateEnum.Expanded);
                }

                // When the nested-forms stack is shown and switched on, a second intermediate stop
                // is placed 10 units below its bottom edge. For example, IntermediateHeight1 = 300
                // with a stack 120 high gives 430; otherwise 0 is used.
                if (viewNestedStack.IsVisible && NestedFormSwitch.IsToggled)
                {
                    m_CurrentFeatureView.IntermediateHeight2 = m_CurrentFeatureView.IntermediateHeight1 + viewNestedStack.Height + 10;
                }
                else
                {
                    m_CurrentFeatureView.IntermediateHeight2 = 0;
                }
            }
            else if (nestedMode == NestedModeEnum.PARENT)
            {
                // Setup visibility binding for the edit vertex button. 
                editVertexModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.CanEnterVertexEditMode");

                // Setup toggling binding for the edit vertex button. 
                editVertexModeButton.SetBinding(RoundSwitchButton.IsOnProperty, "CollectingStatusMainFeature.VertexEditMode");

                // Setup visibility binding for the vertex slider view. 
                vertexSliderView.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.CanShowVertexSlider");

                // Setup visibility binding for the snapping toggle.
                SnapModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusMainFeature.IsWaitingForTap");

                // PARENT returns from a nested feature to its parent; the parent form is not
                // refilled here, only made visible again.
                m_AttributesListView = AttributesListViewParent;

                // Toggle between current (parent or child) and nested feature view
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    m_CurrentFeatureView.IsVisible = true;

                    // The nested panel is collapsed before it is hidden, and the size handler runs
                    // afterwards, so the parent panel's layout is recalculated from the final
                    // state.
                    await ScrollDownNested();

                    m_NestedFeatureView.IsVisible = false;

                    SlidingPanelSizeChanged(m_CurrentFeatureView);
                });
            }
            else
            {
                // Setup visibility binding for the edit vertex button. 
                editVertexModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusNestedFeature.CanEnterVertexEditMode");

                // Setup toggling binding for the edit vertex button. 
                editVertexModeButton.SetBinding(RoundSwitchButton.IsOnProperty, "CollectingStatusNestedFeature.VertexEditMode");

                // Setup visibility binding for the vertex slider view. 
                vertexSliderView.SetBinding(View.IsVisibleProperty, "CollectingStatusNestedFeature.CanShowVertexSlider");

                // Setup visibility binding for the snapping toggle.
                SnapModeButton.SetBinding(View.IsVisibleProperty, "CollectingStatusNestedFeature.IsWaitingForTap");

                // Nested mode fills the nested form. The nested panel is made visible and expanded
                // before the parent panel is hidden, so there is never a moment with neither form
                // on screen.
                m_AttributesListView = AttributesListViewNested;

                // Toggle between current (parent or child) and nested feature view
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    m_NestedFeatureView.IsVisible = true;
                });

                FillAttributeList();
                await m_NestedFeatureView.Expand(SlidingPanelStateEnum.Expanded);

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    m_CurrentFeatureView.IsVisible = false;
                });
            }

            // The collect-mode flag is set only after the panels have switched; OnDisappearing
            // reads it to decide whether to clear the selection.
            IsInCollectMode = true;

            // The feature list is collapsed before it is hidden, so it is already in its collapsed
            // state when LeaveCollectMode shows it again.
            await ScrollDownFeatureList();
            m_FeaturesListView.IsVisible = false;

            // Estimates a font size from twice the label box width divided by the number of
            // characters, with an empty label counted as 1. For example, width 100 with a
            // 4-character label gives 50: phones snap this to 18 and other devices to 26.
            double fontsize = 2 * textFeatureLabel.Width / (m_Model.CurrentFeature.Label.Length == 0 ? 1 : m_Model.CurrentFeature.Label.Length); // twice feature square size divided by nbre of caracters
            // The estimate is snapped to fixed sizes; once it reaches 17, phones are capped at 18,
            // while other devices step up through 20, 22 and 24 to at most 26.
            if (fontsize < 15)
                fontsize = 14; // if tiny smartphone
            else if (fontsize < 17)
                fontsize = 16;
            else if (Device.Idiom == TargetIdiom.Phone)
                fontsize = 18;
            else if (fontsize < 21)
                fontsize = 20;
            else if (fontsize < 23)
                fontsize = 22;
            else if (fontsize < 25)
                fontsize = 24;
            else
                fontsize = 26;

            textFeatureLabel.FontSize = fontsize;
            textFeatureLabel.Text = m_Model.CurrentFeature.Label;
        }

        /// <summary>
        /// Posted to the main thread and not awaited, so callers continue before the panels have
        /// finished moving.
        /// </summary>
        private void LeaveCollectMode()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The list is made visible before the panels collapse, so it slides back into
                // place along with them.
                m_FeaturesListView.IsVisible = true;

                await ScrollDownToShowMap(); // scroll up feature list and collect page

                m_CurrentFeatureView.IsVisible = false;
                m_NestedFeatureView.IsVisible = false;

                IsInCollectMode = false;
                // Clears edit-geometry mode on the current feature, so the next feature opened
                // does not start in geometry editing.
                m_Model.CollectingStatusCurrentFeature.EditGeometryMode = false;

                RemoveAttributeViews();
            });
        }

        /// <summary>
        /// Posted to the main thread; the lock stops two queued rebuilds from interleaving if
        /// ConstructNestedFeatureClassRibbon awaits or re-enters.
        /// </summary>
        private void ConstructNestedFormsRibbon()
        {
            // The nested forms ribbon is built by ConstructNestedFeatureClassRibbon (CollectPage.Ribbons.cs), on the main thread
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (m_ConstructRibbonLock)
                {
                    ConstructNestedFeatureClassRibbon();
                }
            });
        }

        /// <summary>
        /// Handles a tap on the feature list. The flag, set under the lock, lets only one selection
        /// be processed at a time; setting SelectedItem to null raises this handler again, and that
        /// call is caught by the same guard.
        /// </summary>
        private void FeatureSelected(object sender, SelectedItemChangedEventArgs e)
        {
            lock (m_lockObjectForFeatureSelection)
            {
                if (m_IsSelectingFeature)
                {
                    ((ListView)sender).SelectedItem = null; // prevent multiple selections while we process
                    return;
                }

                m_IsSelectingFeature = true;
            }

            // Read after the guard; null occurs when the event was raised by clearing the
            // selection.
            var selectedFeature = (FeatureItem)((ListView)sender).SelectedItem;
            if (selectedFeature != null)
            {
                // Selects the feature on the map by its GUID, then clears the list selection so
                // the same row can be tapped again.
                m_Model.ChangeSelection(selectedFeature.FeatureGUID);
                ((ListView)sender).SelectedItem = null;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature, false);

                    // The guard is cleared only after the actions sheet for the selected feature
                    // has finished, so taps made while the sheet is open are ignored.
                    m_IsSelectingFeature = false;
                });
            }
        }

        /// <summary>
        /// Whenever a list row scrolls into view, the map selection is cleared.
        /// </summary>
        private void FeatureListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            m_Model.ChangeSelection("none");
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Collapses all three panels to Intermediate1 to reveal the map; on Android the keyboard
        /// is dismissed first so it does not cover the map.
        /// </summary>
        private async Task ScrollDownToShowMap()
        {
            if (Device.RuntimePlatform == Device.Android)
                DependencyService.Get<IForceKeyboardDismissalService>().DismissKeyboard();

            // A height of 0 means the page has not been laid out yet, and collapsing the panels at
            // that point would have no effect.
            if (pageCollect.Height != 0) // is app already loaded ?
            {
                await m_FeaturesListView.Collapse(SlidingPanelStateEnum.Intermediate1);
                await m_CurrentFeatureView.Collapse(SlidingPanelStateEnum.Intermediate1);
                await m_NestedFeatureView.Collapse(SlidingPanelStateEnum.Intermediate1);
            }
        }

        /// <summary>
        /// Collapses only the feature list, and only while it is visible.
        /// </summary>
        private async Task ScrollDownFeatureList()
        {
            if (Device.RuntimePlatform == Device.Android)
                DependencyService.Get<IForceKeyboardDismissalService>().DismissKeyboard();

            if (pageCollect.Height != 0 && m_FeaturesListView.IsVisible) //is app already loaded ?
            {
                await m_FeaturesListView.Collapse(SlidingPanelStateEnum.Intermediate1);
            }
        }

        /// <summary>
        /// Collapses only the nested-feature panel, using the same keyboard and height checks as
        /// the other helpers.
        /// </summary>
        private async Task ScrollDownNested()
        {
            if (Device.RuntimePlatform == Device.Android)
                DependencyService.Get<IForceKeyboardDismissalService>().DismissKeyboard();

            if (pageCollect.Height != 0) //is app already loaded ?
            {
                await m_NestedFeatureView.Collapse(SlidingPanelStateEnum.Intermediate1);
            }
        }

        /// <summary>
        /// Clean up before forced navigation (using the back-button)
        /// </summary>
        public void CleanupBeforePop()
        {
            // Closes the project session first, then detaches the project, geometry-mode and
            // messaging handlers, so a popped page no longer reacts to view-model events.
            Manager.MySelectedProject.CloseSession();

            Manager.MySelectedProject.OnProjectDataRead -= MySelectedProject_OnProjectDataRead;
            m_Model.CollectingStatusMainFeature.OnEditGeometryModeChanged -= CollectingStatusMainFeature_OnEditGeometryModeChanged;
            // The nested feature's status reports through the same handler as the main feature's,
            // so both subscriptions have to be removed.
            m_Model.CollectingStatusNestedFeature.OnEditGeometryModeChanged -= CollectingStatusMainFeature_OnEditGeometryModeChanged;

            MessagingCenter.Unsubscribe<CollectViewModel>(this, "ScrollDownToShowMap");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "GoToCollectMode");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "GoToParentFeatureCollectMode");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "GoToNestedFeatureCollectMode");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "LeaveCollectMode");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "FeatureListChanged");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "HighlightInvalidAttributes");
            MessagingCenter.Unsubscribe<MeasurementsView>(this, "MeasurementSettingsChanged");
            MessagingCenter.Unsubscribe<MapsSelectorPage, Dictionary<int, bool>>(this, "FormVisibilityChanged");
            MessagingCenter.Unsubscribe<MultiFeatureSelectorPopup, string>(this, "FeatureSelected");
            MessagingCenter.Unsubscribe<CollectViewModel>(this, "GoToCollectModeHidden");
            MessagingCenter.Unsubscribe<CollectViewModel, int>(this, "NbOfResultsForFilter");
            MessagingCenter.Unsubscribe<DataManagement.CollectManager>(this, "SelectedProjectRemoved");

            if(m_webViewCollect != null)
                m_webViewCollect.RemoveAllLocalCallbacks();

            // Resets both initialization flags, so the next page instance starts the web page from
            // scratch.
            m_boWebPageInitializedOnce = m_Model.WebPageHasInitialized = false;

            if (m_webViewCollect != null)
                m_webViewCollect.Source = null;
            m_webViewCollect = null;
        }

        /// <summary>
        /// Marshals the alert to the main thread so background code can call it. With no cancel
        /// label a one-button alert is shown and true is returned; otherwise the result is whether
        /// OK was pressed.
        /// </summary>
        public async Task<bool> DisplayAlertMessage(string title, string message, string ok, string cancel = null)
        {
            bool result = true; // default is OK pressed
            if (cancel == null)
                await Device.InvokeOnMainThreadAsync(async () => { await DisplayAlert(title, message, ok); });
            else
                await Device.InvokeOnMainThreadAsync(async () => { result = await DisplayAlert(title, message, ok, cancel); });

            return result;
        }

        /// <summary>
        /// Shows an action sheet on the main thread and returns the label of the chosen button; the
        /// result starts as an empty string before the sheet answers.
        /// </summary>
        public async Task<string> DisplayActions(string Title, string Cancel, string Destruction, params string[] Buttons)
        {
            string result = "";
            await Device.InvokeOnMainThreadAsync(async () => { result = await DisplayActionSheet(Title, Cancel, Destruction, Buttons); });

            return result;
        }

        /// <summary>
        /// The flag blocks repeated taps while StopCollect runs. Any exception from StopCollect is
        /// swallowed, and the flag stays set for a further 500 ms, so a quick double tap cannot
        /// cancel twice.
        /// </summary>
        private async void BackToList_Tapped(object sender, EventArgs e)
        {
            if (m_UserTappedCancelFeature)
                return;
            m_UserTappedCancelFeature = true;
            try
            {
                await m_Model.StopCollect(true); // discard any eventual changes (parent or child) and go back to list
            }
            catch (Exception)
            {
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedCancelFeature = false;
            }
        }

        private void BackToList_Pressed(object sender, EventArgs e)
        {
            if (m_UserTappedCancelFeature)
                return;
            // While the button is held down, the nested stack is disabled so the same touch does
            // not also reach the parent banner.
            viewNestedStack.IsEnabled = false; // this is to invalidate the touch-event to the parent banner on the other pages of the collectpage (hackish?)
        }

        private void BackToList_Released(object sender, EventArgs e)
        {
            // hackish to add preventing sub-window to fire at the same time of another
            if (m_UserTappedCancelFeature)
                return;
            // Re-enables the nested stack on the main thread one second after release, which is
            // longer than the 500 ms guard in BackToList_Tapped.
            Task.Run(async () =>
          {
              await Task.Delay(1000);
              Device.BeginInvokeOnMainThread(() => { viewNestedStack.IsEnabled = true; }); // reenable
          });
        }

        /// <summary>
        /// Same guarded cancel as BackToList_Tapped for the nested form. The guard flag clears
        /// after 500 ms, and the nested sub-view is re-enabled another 500 ms later, one second
        /// after the tap in total.
        /// </summary>
        private async void BackToParent_Tapped(object sender, EventArgs e)
        {
            if (m_UserTappedCancelNested)
                return;
            m_UserTappedCancelNested = true;
            m_NestedFeatureSubView.IsEnabled = false;
            try
            {
                await m_Model.StopCollect(true); // discard any eventual changes (parent or child) and go back to list
            }
            catch (Exception)
            {
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedCancelNested = false;
                await Task.Delay(500);
                m_NestedFeatureSubView.IsEnabled = true; // reenable
            }
        }

        private void SnapButton_Released(object sender, EventArgs e)
        {
            // Toggles snapping in the view model and switches the button image to the matching on
            // or off icon.
            m_Model.SnapModeIsOn = !m_Model.SnapModeIsOn;

            SnapModeButton.Source = m_Model.SnapModeIsOn ? ImageSource.FromFile("button_Collect_Snap_On.png") : ImageSource.FromFile("button_Collect_Snap.png");
        }

        private void Slider_DragCompleted(object sender, EventArgs e)
        {
            // The vertex slider was let go: the view model moves to the chosen vertex
            if (m_Model?.CommandSliderDragCompleted?.CanExecute(null) ?? false)
                m_Model.CommandSliderDragCompleted.Execute(null);
        }

#endregion
    }
}
