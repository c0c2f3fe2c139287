/*
 * Builds a scrollable settings page where the user shows or hides project forms, the trace, WMS
 * and offline maps, the base map and three map tools, and applies those choices when the user goes
 * back. The constructor records the starting state of each setting, builds each section with its
 * own Construct method, then installs a back-button action. Form and map switches bind two-way to
 * the project's feature definitions and maps, so a toggle edits those objects at once; the other
 * switches only update m_Current fields through toggle handlers. On back, each current value is
 * compared with its initial copy, and only settings that differ are persisted and announced
 * through MessagingCenter before the page is popped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Common.Project;
using Torvoza.Common.SVG;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using DepLang = Torvoza.Mobile.Application.EZCollector.Resources.Language;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{   
    /// <summary>
    /// Settings page whose back action, set in the constructor, compares the captured initial state
    /// with the current state and saves and broadcasts only the differences.
    /// </summary>
    public class MapsSelectorPage : ContentPageWithBackIntercept
    {        
        /// <summary>
        /// Section containers created inline in the constructor through Assign(out ...) and filled
        /// later by the Construct methods, so they must exist before those methods run.
        /// </summary>
        private readonly StackLayout formsMenu;        
        private readonly StackLayout baseMapMenu;
        private readonly StackLayout wmsMenu;
        private readonly StackLayout offlineMenu;
        private readonly StackLayout toolsMenu;
        /// <summary>
        /// Hidden picker that holds the base map choice; it is opened by tapping the base map row
        /// rather than shown in the layout.
        /// </summary>
        private readonly Picker pickerBaseMap;

        private readonly CollectManager Manager;
        private readonly EZCollector.Settings.Application AppSettings;

        /// <summary>
        /// Bit mask of which project maps were visible when the page opened: bit i is set when the
        /// map at position i is visible. Built once in ConstructWMSOfflineMapsMenu from the field's
        /// default of zero.
        /// </summary>
        private UInt64 InitialMapsSelected;

        /// <summary>
        /// Base map marked Selected when the page opened, and the one picked since; the back action
        /// compares them by ProviderName, so two null values count as unchanged.
        /// </summary>
        private BaseMapItem InitialBaseMap;
        private BaseMapItem CurrentBaseMap;

        /// <summary>
        /// Each Initial/Current pair holds a setting's value at page open and its latest switch
        /// state; a setting is saved and announced only when the two differ.
        /// </summary>
        private readonly bool m_InitialTraceVisibility;
        private bool m_CurrentTraceVisibility;

        private readonly bool m_InitialZoomControlVisibility;
        private bool m_CurrentZoomControlVisibility;

        private readonly bool m_InitialMeasureToolVisibility;
        private bool m_CurrentMeasureToolVisibility;

        private readonly bool m_InitialMapLabelsVisibility;
        private bool m_CurrentMapLabelsVisibility;

        /// <summary>
        /// Feature class IDs whose form switch has been toggled an odd number of times, mapped to
        /// that switch's state. Presence of a key means the form's visibility really changed.
        /// </summary>
        private readonly Dictionary<int,bool> FormVisibilityChanges;
        /// <summary>
        /// Replaced by the label built in ConstructBaseMapsMenu; PickerBaseMap_SelectedIndexChanged
        /// writes into whichever instance the field holds at that time.
        /// </summary>
        private AutoSizeLabel ItemLabelBaseMap;

        /// <summary>
        /// Row height for every menu item; readonly, yet assignable more than once because all
        /// assignments happen in the constructor.
        /// </summary>
        private readonly int UnitContainerHeight;

        public MapsSelectorPage()
		{
            // Both are shared singletons, so changes made here through bindings or assignments are
            // seen by the rest of the application.
            Manager = CollectManager.Instance();
            AppSettings = EZCollector.Settings.Application.Singleton();
            FormVisibilityChanges = new Dictionary<int, bool>();
            ItemLabelBaseMap = new AutoSizeLabel();

            UnitContainerHeight = 50;
            Title = DepLang.Layers_LayersListTitle;                               

            var scrollView = new ScrollView();
            var container = new StackLayout { Spacing = 0 };

            // Layout order is fixed here: forms header and formsMenu, then maps header, base map
            // row, hidden picker, WMS maps, offline maps, then tools header and toolsMenu. The
            // thin grey StackLayouts act as one-pixel dividers.
            container.Children.Add(new CustomListItem { Title = DepLang.MainSettings_Item_Forms, ImageFileName = "icon_Project_FeatureClasses.svg" });
            container.Children.Add(new StackLayout { Spacing = 0 }.Margin(new Thickness(35, 0, 0, 0)).Assign(out formsMenu));
            container.Children.Add(new StackLayout()
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#EEEEEE")
            });

            container.Children.Add(new CustomListItem { Title = DepLang.Setting_Layers_Maps, ImageFileName = "icon_Project_Layers.svg" });
            container.Children.Add(new StackLayout()
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#EEEEEE")
            });

            container.Children.Add(new StackLayout { Spacing = 0 }.Margin(new Thickness(35, 0, 0, 0)).Assign(out baseMapMenu));
            container.Children.Add(new StackLayout()
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#EEEEEE")
            });

            // The picker stays invisible; it only needs to be in the visual tree so that Focus can
            // open its selection dialog.
            container.Children.Add(new Picker { IsVisible = false }.Assign(out pickerBaseMap));
            container.Children.Add(new StackLayout { Spacing = 0 }.Margin(new Thickness(35, 0, 0, 0)).Assign(out wmsMenu));
            container.Children.Add(new StackLayout { Spacing = 0 }.Margin(new Thickness(35, 0, 0, 0)).Assign(out offlineMenu));

            container.Children.Add(new CustomListItem { Title = DepLang.MapToolsAndControls, ImageFileName = "icon_Map_Tools.svg" });
            container.Children.Add(new StackLayout()
            {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#EEEEEE"),
                Margin = new Thickness(30, 0, 0, 0)
            });

            container.Children.Add(new StackLayout { Spacing = 0 }.Margin(new Thickness(35, 0, 0, 0)).Assign(out toolsMenu));

            scrollView.Content = container.Margin(new Thickness(12, 0, 12, 0));
            Content = scrollView;

            // Initial and current values start equal, so nothing counts as changed until a switch
            // is toggled. These must be read before the Construct methods, which seed the trace
            // and tool switches from the m_Initial fields.
            m_InitialTraceVisibility = m_CurrentTraceVisibility = AppSettings.TraceVisibility;
            m_InitialZoomControlVisibility = m_CurrentZoomControlVisibility = AppSettings.ZoomControlVisibility;
            m_InitialMeasureToolVisibility = m_CurrentMeasureToolVisibility = AppSettings.MeasureToolVisibility;
            m_InitialMapLabelsVisibility = m_CurrentMapLabelsVisibility = AppSettings.MapLabelsVisibility;

            // Overrides the 50 set above: phones and tablets keep 50, while any other idiom, such
            // as desktop, gets 75. This runs before the Construct methods because every row reads
            // UnitContainerHeight.
            UnitContainerHeight = Device.Idiom == TargetIdiom.Phone || Device.Idiom == TargetIdiom.Tablet ? 50 : 75;

            // ConstructWMSOfflineMapsMenu also fills InitialMapsSelected, so it must run before
            // the back action can be used.
            ConstructFormsMenu();
            ConstructWMSOfflineMapsMenu();
            ConstructBaseMapsMenu();
            ConstructToolsMenu();           
            // Starts the change set empty once all switches exist, so only toggles made by the
            // user are counted.
            FormVisibilityChanges.Clear();
            EnableBackButtonOverride = true;


            if (EnableBackButtonOverride)
            {
                // Runs in place of the default back navigation; its body performs the same steps
                // as SaveChangesAndGoBack.
                CustomBackButtonAction = new Action(async () =>
                {
                    // Rebuilds the visibility mask in the same order as
                    // ConstructWMSOfflineMapsMenu. Example: maps visible, hidden, visible give 1 |
                    // 4 = 5; if the user hides the third map the mask becomes 1, which differs
                    // from 5, so the project is saved.
                    UInt64 ActiveMapsSelected = 0;
                    int i = 0;
                    foreach (var Map in Manager.MySelectedProject.ProjectParameters.Maps)
                    {
                        if (Map.Visible)
                        {
                            ActiveMapsSelected = ActiveMapsSelected | ((UInt64)1 << i);
                        }
                        i++;
                    }
                    if (ActiveMapsSelected != InitialMapsSelected)
                    {
                        // Subscribers are notified before the project XML file has finished
                        // saving.
                        MessagingCenter.Send(this, "WmsOrOfflineMapChanged");
                        await Manager.FileMngr.SaveProjectXmlFile(Manager.MySelectedProject.ID, Manager.MySelectedProject.ProjectParameters);
                    }
                    if (InitialBaseMap?.ProviderName != CurrentBaseMap?.ProviderName)
                    {
                        // The setting is saved before the message is sent, so a subscriber can
                        // read the new base map from AppSettings.
                        AppSettings.BaseMap = (int)CurrentBaseMap.Provider;
                        MessagingCenter.Send(this, "BaseMapChanged");
                    }

                    if (m_InitialTraceVisibility != m_CurrentTraceVisibility)
                    {
                        // For this and the following toggles the message is sent before
                        // AppSettings is updated, so subscribers should rely on the boolean
                        // payload rather than reading the setting.
                        MessagingCenter.Send(this, "TraceVisibilityChanged", m_CurrentTraceVisibility);
                        AppSettings.TraceVisibility = m_CurrentTraceVisibility;
                    }

                    if (m_InitialZoomControlVisibility != m_CurrentZoomControlVisibility)
                    {
                        MessagingCenter.Send(this, "ZoomControlVisibilityChanged", m_CurrentZoomControlVisibility);
                        AppSettings.ZoomControlVisibility = m_CurrentZoomControlVisibility;
                    }

                    if (m_InitialMeasureToolVisibility != m_CurrentMeasureToolVisibility)
                    {
                        MessagingCenter.Send(this, "MeasureToolVisibilityChanged", m_CurrentMeasureToolVisibility);
                        AppSettings.MeasureToolVisibility = m_CurrentMeasureToolVisibility;
                    }

                    if (m_InitialMapLabelsVisibility != m_CurrentMapLabelsVisibility)
                    {
                        MessagingCenter.Send(this, "MapLabelsVisibilityChanged", m_CurrentMapLabelsVisibility);
                        AppSettings.MapLabelsVisibility = m_CurrentMapLabelsVisibility;
                    }

                    // Saving runs on a thread-pool thread. Feature definitions were already
                    // changed through the two-way switch bindings, so only their files still have
                    // to be written. MessagingCenter calls subscribers on the sending thread, so
                    // FormVisibilityChanged handlers run off the UI thread.
                    await Task.Run(async () =>
                    {
                        foreach (var FeatureClasse in Manager.MySelectedProject.FeatureClassesList)
                        {
                            if (FormVisibilityChanges.ContainsKey(FeatureClasse.FeatureClassID))
                            {
                                await Manager.FileMngr.SaveUserFeatureClassXmlFile(FeatureClasse.FeatureClassID, FeatureClasse);
                            }
                        }
                        if (FormVisibilityChanges.Count > 0)
                        {
                            MessagingCenter.Send(this, "FormVisibilityChanged", FormVisibilityChanges);
                        }
                    });
                    // On UWP the page is left in place here; on other platforms it is popped after
                    // all saves have completed.
                    if (global::Xamarin.Forms.Device.RuntimePlatform != global::Xamarin.Forms.Device.UWP)
                    {
                        await Navigation.PopAsync();
                    }
                });
            }
        }

        /// <summary>
        /// Fired when the user picks a base map, and also when ConstructBaseMapsMenu applies the
        /// initial selection. Records the pick, shows its name in the row, and sets Selected on
        /// each BaseMapsList item whose ProviderName matches and clears it on all others.
        /// </summary>
        private void PickerBaseMap_SelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Picker)sender;
            var selectedItem = (BaseMapItem)picker.SelectedItem;
            CurrentBaseMap = selectedItem;
            ItemLabelBaseMap.Text = selectedItem.ProviderName;

            foreach (var BaseMapItem in Manager.BaseMapsList)
            {
                BaseMapItem.Selected = BaseMapItem.ProviderName == CurrentBaseMap.ProviderName;
            }

        }


        /// <summary>
        /// The whole base map row acts as a button that opens the hidden picker's selection dialog.
        /// </summary>
        private void BaseMapTapGesture_Tapped(object sender, EventArgs e)
        {
            pickerBaseMap.Focus();
        }

        /// <summary>
        /// Fills formsMenu with one row per feature class, sorted by name, each with its symbol,
        /// name and a visibility switch, then adds a final row for the trace switch.
        /// </summary>
        private void ConstructFormsMenu()
        {
            formsMenu.Children.Clear();
            var items = Manager
                          .MySelectedProject
                          .FeatureClassesList
                          .OrderBy(x => x.Name);
            foreach (var FeatClass in items)
            {
                formsMenu.Children.Add(new ListSeparator());
                var itemContainer = new StackLayout()
                {
                    HeightRequest = UnitContainerHeight,
                    Orientation = StackOrientation.Horizontal
                };

                // Renders the feature class's own symbology to an SVG string, so each row shows
                // the same symbol the feature class uses.
                var itemSvg = SVGSymbolGenerator.GenerateSVGContent( FeatClass.Symbology, 0, 0, false, RGBCubeTypeEnum.Small, null);
                itemContainer.Children.Add( new SvgCachedImage  {  Source = SvgImageSource.FromSvgString(itemSvg, 0, 0),                                                                
                                                                    HeightRequest= Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                                                                    WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30
                                                                 });
                itemContainer.Children.Add(new AutoSizeLabel
                {
                    Text = FeatClass.Name,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center
                });

                var featClassSwitch = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }
                    .CenterVertical();
                // The switch binds two-way to the feature definition's Visible property, so
                // toggling it changes the definition directly. The Toggled handler is attached
                // after the binding, so the initial bound value is not recorded as a change.
                featClassSwitch.BindingContext = FeatClass;
                if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
                {                    
                    featClassSwitch.OnColor = Color.FromHex("#0073FF");
                }

                featClassSwitch.SetBinding(Switch.IsToggledProperty, "Visible", BindingMode.TwoWay);
                featClassSwitch.Toggled += FormSwitch_Toggled;

                // In collect mode the switch of the feature class being collected, or of its
                // nested class when there is one, is disabled so it cannot be hidden
                // mid-collection.
                if (Manager.IsInCollectMode)
                { 
                    // Disable switch in case the el. class is currently being edited/collected...
                    if ( (Manager.SelectedFeatureClass.FeatureClassID == FeatClass.FeatureClassID) ||
                         ((Manager.NestedFeatureClass != null) && (Manager.NestedFeatureClass.FeatureClassID == FeatClass.FeatureClassID))
                       )
                    {
                        featClassSwitch.IsEnabled = false;
                    }
                }

                itemContainer.Children.Add(featClassSwitch);

                formsMenu.Children.Add(itemContainer);
            }
            formsMenu.Children.Add(new ListSeparator());

            var trackContainer = new StackLayout()
            {
                HeightRequest = UnitContainerHeight,
                Orientation = StackOrientation.Horizontal
            };

            // Inline SVG for the trace icon: a blue dashed diagonal line.
            string trackSvg = "<svg xmlns='http://www.w3.org/2000/svg' viewBox='-110 -110 220 220'>" +
                               "<line x1='-100' y1='100' x2='100' y2='-100' fill='none' fill-opacity='1' stroke='#0000FF' stroke-width='25' stroke-opacity='1' stroke-dasharray='20 50'></line>"+
                              "</svg>";
            trackContainer.Children.Add(new SvgCachedImage { Source = SvgImageSource.FromSvgString(trackSvg, 0, 0),                                                             
                                                             WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                                                             HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30
                                                           });
            trackContainer.Children.Add(new AutoSizeLabel
            {
                Text = DepLang.Layers_Item_Track,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            });

            // Unlike the form switches, the trace switch is not bound; its start value comes from
            // m_InitialTraceVisibility and later changes reach m_CurrentTraceVisibility through
            // TraceSwitch_Toggled.
            var trackSwitch = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, IsToggled = m_InitialTraceVisibility };
            if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {                
                trackSwitch.OnColor = Color.FromHex("#0073FF");
            }
            trackSwitch.Toggled += TraceSwitch_Toggled;
            trackContainer.Children.Add(trackSwitch);

            formsMenu.Children.Add(trackContainer);
        }

        /// <summary>
        /// Splits the project maps into offline and WMS sections, one switch row each bound to the
        /// map's Visible property, and records the starting visibility bit mask.
        /// </summary>
        private void ConstructWMSOfflineMapsMenu()
        {
            int i = 0;
            foreach (var Map in Manager.MySelectedProject.ProjectParameters.Maps)
            {               
                var separator = new ListSeparator();
                var itemContainer = new StackLayout()
                {
                    HeightRequest = UnitContainerHeight,
                    Orientation = StackOrientation.Horizontal
                };                

                var itemSvg = new SvgCachedImage()
                {                  
                    HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                    WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                };

                // The icon tells local (offline) maps apart from cloud maps; the same flag picks
                // the target section below.
                if (Map.AvailableOffline)
                {
                    itemSvg.Source = SvgImageSource.FromFile("icon_Map_Local.svg");
                }
                else
                {
                    itemSvg.Source = SvgImageSource.FromFile("icon_Map_Cloud.svg");
                }

                var mapName = new AutoSizeLabel
                {
                    Text = Map.Name,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Black,
                    PhoneFontSize = 14
                };

                var ItemSwitch = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }
                    .CenterVertical();
                ItemSwitch.BindingContext = Map;

                if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
                {
                    ItemSwitch.OnColor = Color.FromHex("#0073FF");
                }


                var UnavailableLabel = new Label()
                {
                    Text = DepLang.Setting_Layers_Unavailable,
                    IsVisible = false,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };
                // For offline maps, checks in the background whether the layer binary file exists;
                // the row first appears with its switch and, if the file is missing, the switch is
                // replaced by the Unavailable label. The UI change is posted to the main thread
                // because the check runs on a thread-pool thread.
                if (Map.AvailableOffline)
                {
                    Task.Run(async () =>
                    {
                        var layerFileExists = await FileManager.Instance().LayerBinaryFileExists(Map.Id);
                        if (!layerFileExists)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                ItemSwitch.IsVisible = false;
                                UnavailableLabel.IsVisible = true;
                            });
                        }
                    });
                }

                itemContainer.Children.Add(itemSvg);
                itemContainer.Children.Add(mapName);
                itemContainer.Children.Add(ItemSwitch);
                // Only offline rows get the Unavailable label, since only they run the file check.
                if (Map.AvailableOffline)
                {
                    itemContainer.Children.Add(UnavailableLabel);
                }

                ItemSwitch.SetBinding(Switch.IsToggledProperty, "Visible", BindingMode.TwoWay);

                // In these sections the separator follows each row, whereas formsMenu puts it
                // before each row.
                if (Map.AvailableOffline)
                {
                    offlineMenu.Children.Add(itemContainer);
                    offlineMenu.Children.Add(separator);
                }
                else
                {
                    wmsMenu.Children.Add(itemContainer);
                    wmsMenu.Children.Add(separator);
                }

                // Uses the same index order as the back action's mask, so equal masks mean no map
                // changed visibility.
                if (Map.Visible)
                {
                    InitialMapsSelected = InitialMapsSelected | ((UInt64)1 << i);
                }
                i++;
            }
        }

        /// <summary>
        /// Builds the single base map row and wires it to the hidden picker. Until the user picks,
        /// InitialBaseMap and CurrentBaseMap are both the first item in BaseMapsList marked
        /// Selected, or both stay null if none is.
        /// </summary>
        private void ConstructBaseMapsMenu()
        {
            foreach (var BaseMap in Manager.BaseMapsList)
            {
                if (BaseMap.Selected)
                {
                    InitialBaseMap = CurrentBaseMap = BaseMap;
                    break;
                }
            }

            var itemContainer = new StackLayout()
            {
                HeightRequest = UnitContainerHeight,
                Orientation = StackOrientation.Horizontal
            };

            var itemSvg = new SvgCachedImage
            {
                Source = SvgImageSource.FromFile("icon_Map_Internet.svg"), 
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30, 
                WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center               
            };

            var mapName = new AutoSizeLabel
            {
                Text = DepLang.Setting_Layers_BaseMap,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                PhoneFontSize = 14
            };

            // Replaces the label created in the constructor; this is the instance that later picks
            // update.
            ItemLabelBaseMap = new AutoSizeLabel
            {
                Text = InitialBaseMap?.ProviderName ?? "",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                PhoneFontSize = 14,
            };

            itemContainer.Children.Add(itemSvg);
            itemContainer.Children.Add(mapName);
            itemContainer.Children.Add(ItemLabelBaseMap);

            //Bind the picker to its ItemsSource            
            pickerBaseMap.ItemsSource = Manager.BaseMapsList;
            // Tell the picker how to display our items.
            pickerBaseMap.ItemDisplayBinding = new Binding("ProviderName");
            // The handler is attached before the initial selection is set below, so applying that
            // selection runs the handler with the already-selected item and leaves CurrentBaseMap
            // unchanged.
            pickerBaseMap.SelectedIndexChanged += PickerBaseMap_SelectedIndexChanged;

            foreach (var BaseMapItem in Manager.BaseMapsList)
            {
                if (BaseMapItem.Selected)
                {
                    pickerBaseMap.SelectedItem = BaseMapItem;
                    break;
                }
            }

            //create a tapgesture for when someone taps on the StackLayout
            TapGestureRecognizer tapGesture = new TapGestureRecognizer();

            tapGesture.Tapped += BaseMapTapGesture_Tapped;
            itemContainer.GestureRecognizers.Add(tapGesture);            

            baseMapMenu.Children.Add(itemContainer);
        }

        /// <summary>
        /// Builds three identical rows in toolsMenu for zoom control, measure tool and map labels.
        /// Each switch starts from its m_Initial value and reports changes through its own Toggled
        /// handler.
        /// </summary>
        private void ConstructToolsMenu()
        {           
            var separator1 = new ListSeparator();
            var itemContainer1 = new StackLayout()
            {
                HeightRequest = UnitContainerHeight,
                Orientation = StackOrientation.Horizontal
            };

            var itemSvg1 = new Xamarin.Forms.Image
            {
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,

                Source = ImageSource.FromFile("icon_Map_ZoomControl.png"),

            };

            var mapItemName1 = new AutoSizeLabel
            {
                Text = DepLang.MapZoomControl,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                PhoneFontSize = 14
            };

            var mapItemSwitch1 = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, IsToggled = m_InitialZoomControlVisibility }
                .CenterVertical();
            if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                mapItemSwitch1.OnColor = Color.FromHex("#0073FF");
            }
            mapItemSwitch1.Toggled += ZoomControlSwitch_Toggled;

            itemContainer1.Children.Add(itemSvg1);
            itemContainer1.Children.Add(mapItemName1);
            itemContainer1.Children.Add(mapItemSwitch1);

            toolsMenu.Children.Add(itemContainer1);
            toolsMenu.Children.Add(separator1);

            var separator2 = new ListSeparator();
            var itemContainer2 = new StackLayout()
            {
                HeightRequest = UnitContainerHeight,
                Orientation = StackOrientation.Horizontal
            };
            var itemSvg2 = new SvgCachedImage
            {                
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                Source = SvgImageSource.FromFile("icon_Units.svg"),
                
            };

            var mapItemName2 = new AutoSizeLabel
            {
                Text = DepLang.MapMeasureTool,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                PhoneFontSize = 14
            };

            var mapItemSwitch2 = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, IsToggled = m_InitialMeasureToolVisibility }
                .CenterVertical();
            if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                mapItemSwitch2.OnColor = Color.FromHex("#0073FF");
            }
            mapItemSwitch2.Toggled += MeasureSwitch_Toggled;            

            itemContainer2.Children.Add(itemSvg2);
            itemContainer2.Children.Add(mapItemName2);
            itemContainer2.Children.Add(mapItemSwitch2);

            toolsMenu.Children.Add(itemContainer2);            
            toolsMenu.Children.Add(separator2);


            var separator3 = new ListSeparator();
            var itemContainer3 = new StackLayout()
            {
                HeightRequest = UnitContainerHeight,
                Orientation = StackOrientation.Horizontal
            };

            var itemSvg3 = new Xamarin.Forms.Image
            {
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,
                WidthRequest = Device.Idiom == TargetIdiom.Phone ? 20 : 30,

                Source = ImageSource.FromFile("icon_Map_Label.png"),

            };

            var mapItemName3 = new AutoSizeLabel
            {
                Text = DepLang.MapLabels,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                PhoneFontSize = 14
            };

            var mapItemSwitch3 = new Switch() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, IsToggled = m_InitialMapLabelsVisibility }
                .CenterVertical();
            if (global::Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                mapItemSwitch3.OnColor = Color.FromHex("#0073FF");
            }
            mapItemSwitch3.Toggled += LabelSwitch_Toggled;            

            itemContainer3.Children.Add(itemSvg3);
            itemContainer3.Children.Add(mapItemName3);
            itemContainer3.Children.Add(mapItemSwitch3);

            toolsMenu.Children.Add(itemContainer3);           
            toolsMenu.Children.Add(separator3);
        }
        /// <summary>
        /// Tracks net changes only: the first toggle adds the ID with the new state, the next
        /// removes it. Example: off then on removes the entry, so nothing is saved. With three
        /// toggles the final add stores the same state the switch ends in, because each toggle
        /// flips it.
        /// </summary>
        private void FormSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var switchControl = (Switch)sender;
            var featureDef = (FeatureDefinition)switchControl.BindingContext;

            if (!FormVisibilityChanges.ContainsKey(featureDef.FeatureClassID))
            {
                FormVisibilityChanges[featureDef.FeatureClassID] = switchControl.IsToggled;
            }
            else
            {
                FormVisibilityChanges.Remove(featureDef.FeatureClassID);
            }
        }

        /// <summary>
        /// These four handlers only record the switch state; nothing is saved or announced until
        /// the back action compares it with the initial value.
        /// </summary>
        private void TraceSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var switchControl = (Switch)sender;           
            m_CurrentTraceVisibility = switchControl.IsToggled;
        }
        private void ZoomControlSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var switchControl = (Switch)sender;            
            m_CurrentZoomControlVisibility = switchControl.IsToggled;
        }
        private void MeasureSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var switchControl = (Switch)sender;           
            m_CurrentMeasureToolVisibility = switchControl.IsToggled;
        }

        private void LabelSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var switchControl = (Switch)sender;            
            m_CurrentMapLabelsVisibility = switchControl.IsToggled;
        }
        /// <summary>
        /// Applies the page's changes and leaves it, following the same steps and order as the
        /// constructor's back action: map mask check and project save, base map, the four
        /// visibility settings, feature class files, then navigation. Being async void, callers
        /// cannot await it or catch its exceptions.
        /// </summary>
        private async void SaveChangesAndGoBack()
        {
            // Same mask as InitialMapsSelected: bit i set for each visible map at position i, so
            // any change in visibility makes the values differ.
            UInt64 ActiveMapsSelected = 0;
            int i = 0;
            foreach (var Map in Manager.MySelectedProject.ProjectParameters.Maps)
            {
                if (Map.Visible)
                {
                    ActiveMapsSelected = ActiveMapsSelected | ((UInt64)1 << i);
                }
                i++;
            }
            if (ActiveMapsSelected != InitialMapsSelected)
            {
                MessagingCenter.Send(this, "WmsOrOfflineMapChanged");
                await Manager.FileMngr.SaveProjectXmlFile(Manager.MySelectedProject.ID, Manager.MySelectedProject.ProjectParameters);
            }
            if (InitialBaseMap?.ProviderName != CurrentBaseMap?.ProviderName)
            {
                AppSettings.BaseMap = (int)CurrentBaseMap.Provider;
                MessagingCenter.Send(this, "BaseMapChanged");
            }

            if (m_InitialTraceVisibility != m_CurrentTraceVisibility)
            {
                MessagingCenter.Send(this, "TraceVisibilityChanged", m_CurrentTraceVisibility);
                AppSettings.TraceVisibility = m_CurrentTraceVisibility;
            }

            if (m_InitialZoomControlVisibility != m_CurrentZoomControlVisibility)
            {
                MessagingCenter.Send(this, "ZoomControlVisibilityChanged", m_CurrentZoomControlVisibility);
                AppSettings.ZoomControlVisibility = m_CurrentZoomControlVisibility;
            }

            if (m_InitialMeasureToolVisibility != m_CurrentMeasureToolVisibility)
            {
                MessagingCenter.Send(this, "MeasureToolVisibilityChanged", m_CurrentMeasureToolVisibility);
                AppSettings.MeasureToolVisibility = m_CurrentMeasureToolVisibility;
            }

            if (m_InitialMapLabelsVisibility != m_CurrentMapLabelsVisibility)
            {
                MessagingCenter.Send(this, "MapLabelsVisibilityChanged", m_CurrentMapLabelsVisibility);
                AppSettings.MapLabelsVisibility = m_CurrentMapLabelsVisibility;
            }

           
            // Each feature class whose ID is in FormVisibilityChanges has its user XML file
            // rewritten, then the whole dictionary is sent so subscribers learn the new visibility
            // of each changed form.
            await Task.Run(async () =>
            {
                
                foreach (var FeatureClasse in Manager.MySelectedProject.FeatureClassesList)
                {
                    if (FormVisibilityChanges.ContainsKey(FeatureClasse.FeatureClassID))
                    {
                        await Manager.FileMngr.SaveUserFeatureClassXmlFile(FeatureClasse.FeatureClassID, FeatureClasse);
                    }
                };
                if (FormVisibilityChanges.Count > 0)
                {
                    MessagingCenter.Send(this, "FormVisibilityChanged", FormVisibilityChanges);
                }

            });           
            // Navigation waits for every save above; on UWP the page is not popped here.
            if (global::Xamarin.Forms.Device.RuntimePlatform != global::Xamarin.Forms.Device.UWP)
            {
                await Navigation.PopAsync();
            }
        }
    }
}
