/*
 * Builds two horizontal ribbons of tappable feature-class buttons for the collect page.
 * ConstructFeatureClassRibbon builds a fresh grid from the selected project's feature classes that
 * are writable, visible and of known geometry, sorted by name, and places it in
 * scrollFormRibbonContainer. ConstructNestedFeatureClassRibbon refills the existing
 * viewNestedFormsRibbon with writable, visible point classes, but only while the current feature
 * is a line or polygon, and shows viewNestedStack only when at least one button results. Both
 * methods look up each class's parameters by id, and a class with no matching parameters entry is
 * treated as read-only and skipped.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage, ICollectorActionSheet
	{
        static readonly object m_ConstructRibbonLock = new object();
        /// <summary>
        /// Constructs the ribbon of buttons used to add a feature of each editable feature class
        /// </summary>
        void ConstructFeatureClassRibbon()
        {
            // Its callers may run off the main thread: the ribbon is built on it
            if (Device.IsInvokeRequired)
            {
                // Re-queues the whole build on the main thread, and the return keeps this
                // off-thread call from touching any view.
                Device.BeginInvokeOnMainThread(ConstructFeatureClassRibbon);
                return;
            }

            // Horizontal grid
            var grid = new Grid
            {
                Padding = 0,
                Margin = 0
            };

            grid.Children.Clear();
            int column = 0;

            // The ribbon has a single row, and every panel is placed in row 0 with only its column
            // changing.
            grid.RowDefinitions.Clear();
            grid.RowDefinitions.Add(new RowDefinition());
            //compute number of columns

            grid.ColumnDefinitions.Clear();

            // This first pass only creates one equal star-width column per qualifying class. Its
            // filter must match the one in the build loop below, or panels would be placed at
            // column indexes that have no definition.
            foreach (FeatureDefinition fdef in Manager.MySelectedProject.FeatureClassesList)
            {               
                // FirstOrDefault yields null when no parameters entry has this id, and the "??
                // true" below then counts the class as read-only.
                var currentFeatClasses = Manager.MySelectedProject.ProjectParameters.FeatureClasses.Where(c => c.Id == fdef.FeatureClassID).FirstOrDefault();
                if (!(currentFeatClasses?.ReadOnly ?? true) && fdef.Visible && fdef.Geometry != GeometryType.Unknown)
                {
                    var colDef = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                    grid.ColumnDefinitions.Add(colDef);
                }
            }

            // A panel is 70 wide on phones and 90 elsewhere. Its height of 85 holds the 50-unit
            // button plus the 35-unit label stacked beneath it.
            int FCPanelWidth = Device.Idiom == TargetIdiom.Phone ? 70 : 90;
            int FCPanelHeight = 85;

            // Build the page.
            int FCButtonWidth = 50;
            int FCLabelHeight = 35;
            // Sorting by name makes the ribbon alphabetical. Because the column counter advances
            // only for included classes, the panels fill columns 0..n-1 with no gaps, whatever
            // order the first pass saw.
            foreach (var FeatureClass in Manager.MySelectedProject.FeatureClassesList.OrderBy(x => x.Name))
            {
                var currentFeatClasses = Manager.MySelectedProject.ProjectParameters.FeatureClasses.Where(c => c.Id == FeatureClass.FeatureClassID).FirstOrDefault();
                if (!(currentFeatClasses?.ReadOnly ?? true) && FeatureClass.Visible && FeatureClass.Geometry != GeometryType.Unknown)
                {
                    RelativeLayout panel = new RelativeLayout
                    {
                        Padding = 0,
                        Margin = 0,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        WidthRequest = FCPanelWidth,
                        HeightRequest = FCPanelHeight
                    };

                    // The stream delegate is run later, when the image loads. It captures this
                    // iteration's FeatureClass, so each button draws its own class symbol at 50
                    // units.
                    RoundButton FeatureClassButton = new RoundButton
                    {
                        WidthRequest = FCButtonWidth,
                        HeightRequest = FCButtonWidth,
                        BackgroundColor = Color.Transparent,
                        Source = ImageSource.FromStream(() => GetFeatureClassSymbolStream(FeatureClass, FCButtonWidth)),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        TappedCommandParameter = FeatureClass,
                    };
                    // No BindingContext is set on this button, so the "AddFeatureCommand" path
                    // resolves against the context it inherits from its parents. The tapped class
                    // is passed as the command parameter.
                    FeatureClassButton.SetBinding(RoundButton.TappedCommandProperty, "AddFeatureCommand");
                    
                    
                    
                    // The x offset centres the 50-wide button in the panel: (70 - 50) / 2 = 10 on
                    // phones and (90 - 50) / 2 = 20 elsewhere.
                    panel.Children.Add(FeatureClassButton,
                        Constraint.RelativeToParent((parent) => { return Device.Idiom == TargetIdiom.Phone ? 10 : 20; }),
                        Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.Constant(FCButtonWidth),
                        Constraint.Constant(FCButtonWidth)
                        );

                    AutoSizeLabel featureLabel = new AutoSizeLabel
                    {
                        Text = FeatureClass.Name,
                        PhoneFontSize = Device.Idiom == TargetIdiom.Desktop ? 12 : 10,
                        LineBreakMode = LineBreakMode.WordWrap,
                        HorizontalTextAlignment = TextAlignment.Center,
                        MaxLines = 2
                    };

                    // The label starts at y = 50, right under the button, and spans the full panel
                    // width. It is 35 tall, so 50 + 35 fills the 85-unit panel.
                    panel.Children.Add(featureLabel,
                        Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.RelativeToParent((parent) => { return FCButtonWidth; }),
                        Constraint.Constant(FCPanelWidth),
                        Constraint.Constant(FCLabelHeight)
                        );


                    grid.Children.Add(panel, column, 0);
                    column++;
                }
            }


            // Replacing the container's content drops whatever ribbon an earlier call built, so
            // each call rebuilds from the current project state.
            scrollFormRibbonContainer.Content = grid;
        }
        /// <summary>
        /// Constructs the ribbon of buttons used to add point features nested in the current line or polygon feature
        /// </summary>
        void ConstructNestedFeatureClassRibbon()
        {
            // Horizontal grid
            viewNestedFormsRibbon.Children.Clear();
            // The stack is hidden before any check, so every early return below leaves the nested
            // ribbon both empty and hidden.
            viewNestedStack.IsVisible = false;

            // Nested point features apply only to line or polygon features. A current feature with
            // no feature class also ends here.
            if (m_Model.CurrentFeature.FeatureClass == null || (m_Model.CurrentFeature.FeatureClass.Geometry != GeometryType.Line && m_Model.CurrentFeature.FeatureClass.Geometry != GeometryType.Polygon))
            {
                return;
            }

            int column = 0;

            viewNestedFormsRibbon.RowDefinitions.Clear();
            viewNestedFormsRibbon.RowDefinitions.Add(new RowDefinition());
            //compute number of columns

            viewNestedFormsRibbon.ColumnDefinitions.Clear();

            // iCount records how many point classes qualify. With zero, the method returns while
            // the stack is still hidden.
            int iCount = 0;
            foreach (var FeatureClass in Manager.MySelectedProject.FeatureClassesList)
            {
                var currentFeatClasses = Manager.MySelectedProject.ProjectParameters.FeatureClasses.Where(c => c.Id == FeatureClass.FeatureClassID).FirstOrDefault();
                if (!(currentFeatClasses?.ReadOnly ?? true) && FeatureClass.Visible && FeatureClass.Geometry == GeometryType.Point)
                {
                    var colDef = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                    viewNestedFormsRibbon.ColumnDefinitions.Add(colDef);
                    iCount++;
                }
            }

            if (iCount == 0)
            {
                return;
            }

            viewNestedStack.IsVisible = true;

            int FCPanelWidth = Device.Idiom == TargetIdiom.Phone ? 70 : 90;
            int FCPanelHeight = 85;

            // Build the page.
            int FCButtonWidth = 50;
            int FCLabelHeight = 35;
            // Unlike the main ribbon, this loop keeps the project list's own order rather than
            // sorting by name.
            foreach (var FeatureClass in Manager.MySelectedProject.FeatureClassesList)
            {
                var currentFeatClasses = Manager.MySelectedProject.ProjectParameters.FeatureClasses.Where(c => c.Id == FeatureClass.FeatureClassID).FirstOrDefault();
                if (!(currentFeatClasses?.ReadOnly ?? true) && FeatureClass.Visible && FeatureClass.Geometry == GeometryType.Point)
                {
                    RelativeLayout panel = new RelativeLayout
                    {
                        Padding = 0,
                        Margin = 0,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        WidthRequest = FCPanelWidth,
                        HeightRequest = FCPanelHeight
                    };

                    // BindingContext is set to m_Model directly, so "AddNestedFeatureCommand"
                    // resolves on the page model even before the button has a parent.
                    RoundButton FeatureClassButton = new RoundButton
                    {
                        WidthRequest = FCButtonWidth,
                        HeightRequest = FCButtonWidth,
                        BackgroundColor = Color.Transparent,
                        Source = ImageSource.FromStream(() => GetFeatureClassSymbolStream(FeatureClass, FCButtonWidth)),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        TappedCommandParameter = FeatureClass,
                        BindingContext = m_Model
                    };
                    FeatureClassButton.SetBinding(RoundButton.TappedCommandProperty, "AddNestedFeatureCommand");
                    panel.Children.Add(FeatureClassButton,
                        Constraint.RelativeToParent((parent) => { return Device.Idiom == TargetIdiom.Phone ? 10 : 20; }),
                        Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.Constant(FCButtonWidth),
                        Constraint.Constant(FCButtonWidth)
                        );

                    // The font size is fixed at 10 here, whereas the main ribbon uses 12 on
                    // desktop.
                    AutoSizeLabel featureLabel = new AutoSizeLabel
                    {
                        Text = FeatureClass.Name,
                        PhoneFontSize = 10,
                        LineBreakMode = LineBreakMode.WordWrap,
                        HorizontalTextAlignment = TextAlignment.Center,
                        MaxLines = 2
                    };

                    panel.Children.Add(featureLabel,
                        Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.RelativeToParent((parent) => { return FCButtonWidth; }),
                        Constraint.Constant(FCPanelWidth),
                        Constraint.Constant(FCLabelHeight)
                        );


                    // The panel goes into the next free column of row 0, matching the column
                    // definitions counted in the first pass.
                    viewNestedFormsRibbon.Children.Add(panel, column, 0);
                    column++;
                }
            }
        }
    }
}
