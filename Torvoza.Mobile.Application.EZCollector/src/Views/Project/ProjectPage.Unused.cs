using Torvoza.Mobile.Application.EZCollector.ViewModels.Project;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Torvoza.Mobile.Library.GeospatialData.Models;
using Torvoza.Mobile.Library.GeospatialData;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Library.Geospatial;
using Torvoza.Mobile.Library.Coordinates.Projection.Transformers;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Library.Coordinates.Geodetic;
using Torvoza.Mobile.Library.Coordinates.Cartesian;
using Torvoza.Mobile.Library.Coordinates.Projection;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Library.Bluetooth.GNSS;

namespace Torvoza.Mobile.Application.EZCollector.Views.Project
{
    public partial class ProjectPage : ContentPage, ICollectorNavigation, ICollectorAlertMessage

    {
    }
}
