/*
 * Builds the set of actions allowed on a tapped or scanned feature, shows them in a popup, and
 * runs the one the user picks against the view model's current feature. The actions are OR-ed
 * together as bit flags, chosen from the feature class's read-only setting, its geometry and
 * whether GNSS is available.
 */
using System.Linq;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Views.Collect;
using Torvoza.Mobile.Application.EZCollector.Web;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    internal partial class CollectViewModel : ViewModelBase
    {
        public async Task ShowActionsForSelectedFeature(FeatureItem selectedFeature, bool featureWasScanned = false)
        {
            selectedFeature.JustScanned = featureWasScanned;

            // A feature class missing from the selected project's parameters falls back to
            // read-only, so only viewing is offered among the edit-related actions.
            var featureClassDefinition = Manager.MySelectedProject.ProjectParameters.FeatureClasses.FirstOrDefault(x => x.Id == selectedFeature.FeatureClass.FeatureClassID);
            int actionsToShow = 0;
            if (featureClassDefinition?.ReadOnly ?? true)
            {
                actionsToShow |= (int)FeatureAction.VIEW_FEATURE;
            }
            else
            {
                actionsToShow |= (int)FeatureAction.EDIT_FEATURE;
                // Example: an editable point feature with GNSS gets EDIT, RETAKE_POSITION, DELETE,
                // SHARE, DIRECTIONSTO and DISTANCETO, while an editable line without GNSS gets
                // only EDIT and DELETE.
                if (GNSSAvailable && selectedFeature.FeatureClass.Geometry == Common.Dictionary.GeometryType.Point)
                {
                    actionsToShow |= (int)FeatureAction.RETAKE_POSITION;
                }
                actionsToShow |= (int)FeatureAction.DELETE_FEATURE;
            }

            if (selectedFeature.FeatureClass.Geometry == Common.Dictionary.GeometryType.Point)
            {
                actionsToShow |= (int)FeatureAction.SHARE_FEATURE;
            }

            if (GNSSAvailable)
            {
                actionsToShow |= (int)FeatureAction.DIRECTIONSTO_FEATURE;
                actionsToShow |= (int)FeatureAction.DISTANCETO_FEATURE;
            }

            var result = await Xamarin.Forms.Application.Current.MainPage?.Navigation.ShowPopupAsync(new FeatureActionsPopup(selectedFeature, actionsToShow));
            // A dismissed popup returns something other than a FeatureAction, so nothing runs.
            if (result is FeatureAction actionSelected)
            {
                if (selectedFeature != null)
                {
                    // MyFeature is set before the action runs, since
                    // ExecuteActionOnSelectedFeature receives only the action.
                    MyFeature = selectedFeature;

                    await ExecuteActionOnSelectedFeature(actionSelected);

                    // Map-related actions then ask the page to scroll so the map is in view.
                    switch (actionSelected)
                    {
                        case FeatureAction.ZOOMTO_FEATURE:
                        case FeatureAction.DIRECTIONSTO_FEATURE:
                        case FeatureAction.DISTANCETO_FEATURE:
                            MessagingCenter.Send(this, "ScrollDownToShowMap");
                            break;
                    }
                }
            }
        }
    }
}
