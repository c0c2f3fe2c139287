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

            var featureClassDefinition = Manager.MySelectedProject.ProjectParameters.FeatureClasses.FirstOrDefault(x => x.Id == selectedFeature.FeatureClass.FeatureClassID);
            int accessLevel = 0;
            if (featureClassDefinition?.ReadOnly ?? true)
            {
                accessLevel |= 1;
            }
            else
            {
                accessLevel |= 2;
                if (GNSSAvailable && selectedFeature.FeatureClass.Geometry == Common.Dictionary.GeometryType.Point)
                {
                    accessLevel |= 128;
                }
                accessLevel |= 4;
            }

            if (selectedFeature.FeatureClass.Geometry == Common.Dictionary.GeometryType.Point)
            {
                accessLevel |= 64;
            }

            if (GNSSAvailable)
            {
                accessLevel |= 16;
                accessLevel |= 32;
            }

            var result = await Xamarin.Forms.Application.Current.MainPage?.Navigation.ShowPopupAsync(new FeatureActionsPopup(selectedFeature, accessLevel));
            if (result is FeatureAction actionSelected)
            {
                if (selectedFeature != null)
                {
                    MyFeature = selectedFeature;

                    await ExecuteActionOnSelectedFeature(actionSelected);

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
