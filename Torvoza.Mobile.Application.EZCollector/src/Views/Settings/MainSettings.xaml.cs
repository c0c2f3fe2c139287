/*
 * Builds a scrollable settings page in code rather than XAML, with sections for the GNSS device,
 * the project's forms, alarms, sync, measurements, data management, layers and about, plus a
 * licence notice on iOS. Most rows bind to properties of a MainSettingsViewModel that serves as
 * the BindingContext, so shown values and toggles come from the view model, and taps push other
 * pages onto the navigation stack. The forms list is rebuilt from the selected project's feature
 * classes when project data is read. Symbols and counts in that list are then updated in place
 * when form-change and feature-change notifications arrive. The page implements
 * ICollectorAlertMessage by showing alert dialogs on the main thread, and it passes itself to the
 * view model's constructor and Initialize.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Torvoza.Common.Dictionary;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    public class MainSettingsPage : ContentPage, ICollectorAlertMessage
    {
        /// <summary>
        /// The view model is also the BindingContext, so every string binding path used in the
        /// constructor is resolved against it.
        /// </summary>
        readonly MainSettingsViewModel m_Model;
        /// <summary>
        /// The collect manager is obtained once through Instance(); the constructor subscribes to
        /// its events and ConstructFormsMenu reads its selected project.
        /// </summary>
        readonly CollectManager Manager = CollectManager.Instance();
        /// <summary>
        /// Its children alternate between a ListSeparator and a CustomListItem whose BindingContext
        /// is a FeatureDefinition; RefreshFormSymbol and RefreshFormsCount depend on that layout.
        /// </summary>
        readonly StackLayout formsMenu;
        /// <summary>
        /// The alarm rows are kept as fields so Alarms_Tapped can disable and re-enable all four
        /// together.
        /// </summary>
        readonly CustomListItem alarmsSection1;
        readonly CustomListItem alarmsSection2;
        readonly CustomListItem alarmsSection3;
        readonly CustomListItem alarmsSection4;

        /// <summary>
        /// The measurement rows are kept as fields for the same reason, so Measurements_Tapped can
        /// toggle all six at once.
        /// </summary>
        readonly CustomListItem measSection1;
        readonly CustomListItem measSection2;
        readonly CustomListItem measSection3;
        readonly CustomListItem measSection4;
        readonly CustomListItem measSection5;
        /// <summary>
        /// Despite its name, measSection1B (area units) sits between measSection1 and measSection2
        /// in the layout.
        /// </summary>
        readonly CustomListItem measSection1B;

        public MainSettingsPage()
        {
            // The view model is created before the BindingContext is set, and bindings are
            // attached only after both steps.
            m_Model = new MainSettingsViewModel(this);
            BindingContext = m_Model;

            m_Model.Initialize(this);

            // This iOS-specific setting keeps content inside the safe area, away from the notch
            // and status bar.
            On<iOS>().SetUseSafeArea(true);

            // The constructor never fills formsMenu itself, so the forms list stays empty until
            // this event fires.
            Manager.MySelectedProject.OnProjectDataRead += (sender, e) =>
            {
                ConstructFormsMenu();
            };

            // The handler casts the event args directly to SymbologyChangedEventArgs, so any other
            // args type would throw InvalidCastException.
            Manager.OnFormChanged += (sender, e) =>
            {
                SymbologyChangedEventArgs args = (SymbologyChangedEventArgs)e;
                RefreshFormSymbol(args.FormId);
            };

            //Here we refresh the count only
            MessagingCenter.Subscribe<CollectViewModel, string>(this, "FeatureChangedId", (sender, arg) =>
            {
                // The string argument is ignored, and the counts of every form item are re-read;
                // symbols are left untouched.
                RefreshFormsCount();
            });

            // All content lives in one vertical stack with 12-unit side margins, wrapped in a
            // ScrollView so the long list can scroll.
            var ScrollView = new ScrollView();
            var MainLayout = new StackLayout() { Spacing = 0 };
            MainLayout.Margin = new Thickness(12, 0, 12, 0);

            var gnssItem = new CustomListItem()
            {
                ImageFileName = "icon_Satellite.svg",
                Title = Language.MainSettings_Item_GNSSDevice,
            };

            // The row's value text shows the view model's SelectedGNSSSource.
            gnssItem.SetBinding(CustomListItem.ValueProperty, "SelectedGNSSSource");
            gnssItem.TapGesture.Tapped += GNSS_Tapped;

            MainLayout.Children.Add(gnssItem);
            MainLayout.Children.Add(new ListSeparator());

            // Both this container and formsMenu bind IsVisible to ProjectLoaded, so the forms
            // header and list are hidden when no project is loaded.
            var navigationMenu = new StackLayout() { Spacing = 0, Padding = 0, Margin = 0 };
            navigationMenu.SetBinding(StackLayout.IsVisibleProperty, "ProjectLoaded");
            var formsHeader = new CustomListItem()
            {
                ImageFileName = "icon_Project_FeatureClasses.svg",
                Title = Language.MainSettings_Item_Forms,
            };

            // A left margin of 35 indents form entries under their header, matching the sub-rows
            // of the other sections.
            formsMenu = new StackLayout() { Margin = new Thickness(35, 0, 0, 0), Spacing = 0 };
            formsMenu.SetBinding(StackLayout.IsVisibleProperty, "ProjectLoaded");
            navigationMenu.Children.Add(formsHeader);
            navigationMenu.Children.Add(formsMenu);
            // A 1-unit-high light-gray StackLayout is used as a full-width divider.
            navigationMenu.Children.Add(new StackLayout() { HeightRequest = 1, BackgroundColor = Color.LightGray });
            MainLayout.Children.Add(navigationMenu);

            // Alarms
            var alarmsNavMenu = new StackLayout() { Spacing = 0, Padding = 0, Margin = 0 };
            // The alarm section is also bound to ProjectLoaded, so it only appears when a project
            // is loaded.
            alarmsNavMenu.SetBinding(StackLayout.IsVisibleProperty, "ProjectLoaded");
            var alarmLocationItem = new CustomListItem()
            {
                ImageFileName = "icon_Project_Alarm.svg",
                Title = Language.MainSettings_Item_Alarms,

            };

            // The four alarm sub-rows show their values from the view model, and all share
            // Alarms_Tapped, which opens one editor for all thresholds.
            alarmsSection1 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.ProjectDetails_MinimumAccuracy,
            };
            alarmsSection1.SetBinding(CustomListItem.ValueProperty, "MinAccuracy");
            alarmsSection1.TapGesture.Tapped += Alarms_Tapped;

            alarmsSection2 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.ProjectDetails_NbSats,
            };
            alarmsSection2.SetBinding(CustomListItem.ValueProperty, "MinSat");
            alarmsSection2.TapGesture.Tapped += Alarms_Tapped;

            alarmsSection3 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.ProjectDetails_MaxPDOP,
            };
            alarmsSection3.SetBinding(CustomListItem.ValueProperty, "MaxPDOP");
            alarmsSection3.TapGesture.Tapped += Alarms_Tapped;

            alarmsSection4 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.ProjectDetails_MaxHDOP,
            };
            alarmsSection4.SetBinding(CustomListItem.ValueProperty, "MaxHDOP");
            alarmsSection4.TapGesture.Tapped += Alarms_Tapped;

            alarmsNavMenu.Children.Add(alarmLocationItem);
            // Separators between sub-rows are indented by 30 so they start under the indented
            // rows; the final unindented separator closes the section.
            alarmsNavMenu.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            alarmsNavMenu.Children.Add(alarmsSection1);
            alarmsNavMenu.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            alarmsNavMenu.Children.Add(alarmsSection2);
            alarmsNavMenu.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            alarmsNavMenu.Children.Add(alarmsSection3);
            alarmsNavMenu.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            alarmsNavMenu.Children.Add(alarmsSection4);
            alarmsNavMenu.Children.Add(new ListSeparator());
            MainLayout.Children.Add(alarmsNavMenu);

            // Sync
            var syncItem = new CustomListItem()
            {
                ImageFileName = "icon_Settings_Sync.svg",
                Title = Language.MainSettings_Item_Sync,

            };

            // The sync rows have no tap handler; instead a TwoWay BooleanValueProperty binding
            // writes the toggle state back to the view model.
            var syncItemPrefClDataOffMaps = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_MapsAndGeoidSync,
            };

            syncItemPrefClDataOffMaps.SetBinding(CustomListItem.BooleanValueProperty, "CellularDataEnabledOnOfflineMaps", BindingMode.TwoWay);

            var syncItemPrefClDataMedia = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_FileSync,
            };

            syncItemPrefClDataMedia.SetBinding(CustomListItem.BooleanValueProperty, "CellularDataEnabledOnMedia", BindingMode.TwoWay);

            var syncItemDelMediaAfterSync = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_DeleteMediaAfterSync,
            };

            syncItemDelMediaAfterSync.SetBinding(CustomListItem.BooleanValueProperty, "DeleteMediaAfterSync", BindingMode.TwoWay);


            MainLayout.Children.Add(syncItem);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(syncItemPrefClDataOffMaps);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(syncItemPrefClDataMedia);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(syncItemDelMediaAfterSync);
            MainLayout.Children.Add(new ListSeparator());


            //Measurement
            var measItem = new CustomListItem()
            {
                ImageFileName = "icon_Units.svg",
                Title = Language.MainSettings_Item_Measurements,
            };

            // Each measurement sub-row shows one view model value, and every one of them opens the
            // same MeasurementsView.
            measSection1 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_Units,
            };
            measSection1.SetBinding(CustomListItem.ValueProperty, "Units");
            measSection1.TapGesture.Tapped += Measurements_Tapped;

            measSection1B = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_AreaUnits,
            };
            measSection1B.SetBinding(CustomListItem.ValueProperty, "AreaUnits");
            measSection1B.TapGesture.Tapped += Measurements_Tapped;

            measSection2 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_VerticalUnits,
            };
            measSection2.SetBinding(CustomListItem.ValueProperty, "VerticalUnits");
            measSection2.TapGesture.Tapped += Measurements_Tapped;

            measSection3 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_AntennaHeight,
            };
            measSection3.SetBinding(CustomListItem.ValueProperty, "AntennaHeight");
            measSection3.TapGesture.Tapped += Measurements_Tapped;

            measSection4 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_Mapping,
            };
            measSection4.SetBinding(CustomListItem.ValueProperty, "MappingName");
            measSection4.TapGesture.Tapped += Measurements_Tapped;

            measSection5 = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_Geoid,
            };
            measSection5.SetBinding(CustomListItem.ValueProperty, "GeoidName");
            measSection5.TapGesture.Tapped += Measurements_Tapped;


            MainLayout.Children.Add(measItem);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection1);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection1B);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection2);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection3);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection4);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(measSection5);
            MainLayout.Children.Add(new ListSeparator());

            // Data management
            var dataManagement = new CustomListItem()
            {
                ImageFileName = "icon_Project_Collect.svg",
                Title = Language.MainSettings_Item_Collect,
            };


            // This row and the separator above it (separatorCollect) both bind IsVisible to
            // HasRemovableStorage, so they appear and disappear together.
            var useRemovableMemoryPref = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_Item_UseSDCard,
            };

            useRemovableMemoryPref.SetBinding(CustomListItem.BooleanValueProperty, "UseRemovableStorage", BindingMode.TwoWay);
            // StackLayout.IsVisibleProperty is the inherited VisualElement property, so this
            // binding applies to the list item itself.
            useRemovableMemoryPref.SetBinding(StackLayout.IsVisibleProperty, "HasRemovableStorage");

            var autoGNSSCollectPref = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_AutoGNSSCollect,

            };

            autoGNSSCollectPref.SetBinding(CustomListItem.BooleanValueProperty, "AutoGNSSCollect", BindingMode.TwoWay);

            var autoGNSSCollectPrefLinePoly = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_AutoGNSSCollectLinePoly,

            };

            autoGNSSCollectPrefLinePoly.SetBinding(CustomListItem.BooleanValueProperty, "AutoGNSSCollectLinePoly", BindingMode.TwoWay);

            var collectTracePref = new CustomListItem()
            {
                Margin = new Thickness(35, 0, 0, 0),
                TitleFontSize = 14,
                Title = Language.MainSettings_CollectTrace,

            };

            collectTracePref.SetBinding(CustomListItem.BooleanValueProperty, "CollectTrace", BindingMode.TwoWay);

            // The CollectTrace row and its separator (listSeparate) both bind IsVisible to IsDev,
            // so they only show when IsDev is true.
            collectTracePref.SetBinding(StackLayout.IsVisibleProperty, "IsDev");

            MainLayout.Children.Add(dataManagement);
            ListSeparator separatorCollect = new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) };
            separatorCollect.SetBinding(IsVisibleProperty, "HasRemovableStorage");
            MainLayout.Children.Add(separatorCollect);
            MainLayout.Children.Add(useRemovableMemoryPref);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(autoGNSSCollectPref);
            MainLayout.Children.Add(new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) });
            MainLayout.Children.Add(autoGNSSCollectPrefLinePoly);
            ListSeparator listSeparate = new ListSeparator() { Margin = new Thickness(30, 0, 0, 0) };
            listSeparate.SetBinding(IsVisibleProperty, "IsDev");
            MainLayout.Children.Add(listSeparate);
            MainLayout.Children.Add(collectTracePref);
            // This full-width gray divider ends the data management section.
            MainLayout.Children.Add(new StackLayout() { HeightRequest = 1, BackgroundColor = Color.LightGray });

            var layersItem = new CustomListItem()
            {
                ImageFileName = "icon_Project_Layers.svg",
                Title = Language.Layers_LayersListTitle,
            };
            // Tapping the layers row opens MapsSelectorPage.
            layersItem.TapGesture.Tapped += Layers_Tapped;
            MainLayout.Children.Add(layersItem);
            MainLayout.Children.Add(new StackLayout() { HeightRequest = 1, BackgroundColor = Color.LightGray });

            var aboutItem = new CustomListItem()
            {
                ImageFileName = "icon_Settings_About.svg",
                Title = Language.MainSettings_Item_About,
            };

            aboutItem.TapGesture.Tapped += About_Tapped;

            // The version label is added to aboutItem's own children, so it is shown right-aligned
            // inside the about row.
            var versionLabel = new AutoSizeLabel()
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                PhoneFontSize = 14,
                TextColor = Color.FromHex("#555555"),
            };

            versionLabel.SetBinding(Label.TextProperty, "CurrentVersion");
            aboutItem.Children.Add(versionLabel);
            MainLayout.Children.Add(aboutItem);

            // The licence row is added only on iOS; its title and visibility come from
            // NeedLicenceMessage and HasDemoOrExpiredLicence.
            if (Device.RuntimePlatform == "iOS")
            {
                MainLayout.Children.Add(new StackLayout() { HeightRequest = 1, BackgroundColor = Color.LightGray });
                var licenceMessage = new CustomListItem()
                {
                    ImageFileName = "icon_OnPOZ.png",
                    TextColor = Color.FromHex("#FF3333")
                }

                ;
                licenceMessage.TapGesture.Tapped += GoToInAppTapped;
                licenceMessage.SetBinding(CustomListItemBasic.TitleProperty, "NeedLicenceMessage");
                licenceMessage.SetBinding(IsVisibleProperty, "HasDemoOrExpiredLicence");
                MainLayout.Children.Add(licenceMessage);
            }

            ScrollView.Content = MainLayout;
            this.Content = ScrollView;
        }

        /// <summary>
        /// Nothing is refreshed here; shown values change only through bindings and the subscribed
        /// events.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// On iOS only, this re-checks licence statuses. Because it is async void, the caller
        /// cannot await it, and exceptions from CheckAllLicenseStatuses are not returned to the
        /// caller.
        /// </summary>
        internal async void OnTabbedPageChanged()
        {
            if (Device.RuntimePlatform == "iOS")
            {
                await m_Model.CheckAllLicenseStatuses();
            }
        }

        /// <summary>
        /// This handler and the about, layers and GNSS handlers push without awaiting and without
        /// checking the top of the navigation stack, unlike the alarm, measurement and form
        /// handlers.
        /// </summary>
        private void GoToInAppTapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new InAppPurchasesPage());
        }

        private void About_Tapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new AboutPage());
        }

        private void Layers_Tapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new MapsSelectorPage());
        }




        private void GNSS_Tapped(object sender, EventArgs e)
        {
            Navigation.PushAsync(new GNSSDevicePage());
        }

        /// <summary>
        /// All four alarm rows are disabled until the push completes, so repeated taps during
        /// navigation are ignored; the rows are re-enabled after the await.
        /// </summary>
        private async void Alarms_Tapped(object sender, EventArgs e)
        {
            alarmsSection1.IsEnabled = alarmsSection2.IsEnabled = alarmsSection3.IsEnabled = alarmsSection4.IsEnabled = false;
            var navStack = Navigation.NavigationStack;
            // The Count == 0 test short-circuits before indexing; for example, with a stack of
            // [MainSettingsPage, AlarmDopEditView], the top is already the editor and nothing is
            // pushed.
            if (navStack.Count == 0 || navStack[navStack.Count - 1].GetType() != typeof(AlarmDopEditView))
            {
                await Navigation.PushAsync(new AlarmDopEditView());
            }

            alarmsSection1.IsEnabled = alarmsSection2.IsEnabled = alarmsSection3.IsEnabled = alarmsSection4.IsEnabled = true;
        }

        /// <summary>
        /// This follows the same pattern as Alarms_Tapped: the six measurement rows are disabled
        /// during the push and MeasurementsView is only pushed if it is not already on top.
        /// </summary>
        private async void Measurements_Tapped(object sender, EventArgs e)
        {
            measSection1.IsEnabled = measSection1B.IsEnabled = measSection2.IsEnabled = measSection3.IsEnabled = measSection4.IsEnabled = measSection5.IsEnabled = false;
            var navStack = Navigation.NavigationStack;
            if (navStack.Count == 0 || navStack[navStack.Count - 1].GetType() != typeof(MeasurementsView))
            {
                await Navigation.PushAsync(new MeasurementsView());
            }

            measSection1.IsEnabled = measSection1B.IsEnabled = measSection2.IsEnabled = measSection3.IsEnabled = measSection4.IsEnabled = measSection5.IsEnabled = true;
        }

        /// <summary>
        /// The rebuild is posted to the main thread, so the UI is changed there whatever thread
        /// raised OnProjectDataRead; the old children are cleared first to avoid duplicates.
        /// </summary>
        private void ConstructFormsMenu()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                formsMenu.Children.Clear();
                // Forms are listed in name order, and a separator is added before each form item.
                foreach (var FormDef in Manager.MySelectedProject.FeatureClassesList.OrderBy(x => x.Name))
                {
                    formsMenu.Children.Add(new ListSeparator());

                    // Symbols are 20 units on phones and 30 on other device idioms.
                    int size = Device.Idiom == TargetIdiom.Phone ? 20 : 30;

                    var formItem = new CustomListItem()
                    {
                        ImageSize = size,
                        TitleFontSize = 14,
                        Title = FormDef.Name,
                        Value = FormDef.Count.ToString(),
                        SvgString = SVGSymbolGenerator.GenerateSVGContent(FormDef.Symbology, 0, 0)
                    };

                    // The FeatureDefinition is stored as the BindingContext so the refresh methods
                    // can cast it back; title, value and symbol are set directly here rather than
                    // bound.
                    formItem.BindingContext = FormDef;
                    formItem.TapGesture.CommandParameter = FormDef;
                    // The lambda parameter shadows the loop variable and receives the
                    // CommandParameter. It pushes FormEditPage only if that page is not already on
                    // top of the stack.
                    formItem.TapGesture.Command = new Command<FeatureDefinition>(async FormDef =>
                    {
                        var navStack = Navigation.NavigationStack;
                        if (navStack.Count == 0 || navStack[navStack.Count - 1].GetType() != typeof(FormEditPage))
                        {
                            await Navigation.PushAsync(new FormEditPage(FormDef));
                        }
                    });

                    formsMenu.Children.Add(formItem);
                }
            });
        }

        /// <summary>
        /// Separators fail the as-cast and are skipped. Only items whose FeatureDefinition has a
        /// matching FeatureClassID get their SVG regenerated from that definition's current
        /// Symbology.
        /// </summary>
        private void RefreshFormSymbol(int formId)
        {
            foreach (var child in formsMenu.Children)
            {
                var item = child as CustomListItem;
                if (item != null)
                {
                    FeatureDefinition formInfo = (FeatureDefinition)item.BindingContext;
                    if (formId == formInfo.FeatureClassID)
                    {
                        item.SvgString = SVGSymbolGenerator.GenerateSVGContent(formInfo.Symbology, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Each form item's value text is reset from its FeatureDefinition's Count; items whose
        /// count has not changed simply get the same text again.
        /// </summary>
        private void RefreshFormsCount()
        {
            foreach (var child in formsMenu.Children)
            {
                var item = child as CustomListItem;
                if (item != null)
                {
                    FeatureDefinition formInfo = (FeatureDefinition)item.BindingContext;
                    item.Value = formInfo.Count.ToString();
                }
            }
        }

        private void UseRemovableStorage_Tapped(object sender, EventArgs e)
        {
            // When the view model reports the storage cannot change, a one-button alert with an
            // empty title is shown; the call is not awaited. Otherwise nothing happens.
            if (!m_Model.CanChangeStorage)
            {
                DisplayAlert("", Language.Alert_Setting_StorageChange, Language.Alert_GenericOK);
            }
        }

        /// <summary>
        /// Displays the alert message.
        /// </summary>
        /// <returns>The alert message.</returns>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        /// <param name="ok">text for the ok button.</param>
        /// <param name="cancel">Text for the cancel button.</param>
        public async Task<bool> DisplayAlertMessage(string title, string message, string ok, string cancel)
        {
            // The result starts as true, so a one-button alert always returns true.
            bool result = true;
            // A null cancel text selects the single-button form of DisplayAlert.
            if (cancel == null)
            {
                // Both branches run the alert on the main thread and await it, so this method
                // completes only after the dialog is dismissed.
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await this.DisplayAlert(title, message, ok);
                });
            }
            else
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    // The user's choice is captured from inside the lambda into result: true for
                    // ok, false for cancel.
                    result = await this.DisplayAlert(title, message, ok, cancel);
                });
            }

            return result;
        }
    }
}
