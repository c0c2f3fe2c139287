/*
 * Pairs a base map provider value with its localized display name and a selection flag. The name
 * is looked up once in the constructor from the Language resources. Setting Selected raises
 * PropertyChanged, so bound views can follow selection changes.
 */
using System.ComponentModel;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class BaseMapItem : INotifyPropertyChanged
    {
        public BaseMapProvider Provider { get; set; }
        public string ProviderName { get; set; }

        private bool m_Selected;
        public bool Selected
        {
            get { return m_Selected; }
            set
            {
                // There is no equality check, so assigning the same value still raises a
                // notification.
                m_Selected = value;
                OnPropertyChanged("Selected");
            }
        }

        /// <summary>
        /// The empty delegate lets OnPropertyChanged invoke the event without a null check when no
        /// one has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public BaseMapItem(BaseMapProvider mapProvider, bool isSelected)
        {
            Provider = mapProvider;
            // ProviderName is computed only here, so assigning Provider later leaves the old name
            // in place.
            ProviderName = GetMapProviderName(mapProvider);
            Selected = isSelected;
        }
        
        private string GetMapProviderName(BaseMapProvider mapProvider)
        {
            switch (mapProvider)
            {
                case BaseMapProvider.None:
                    return Language.Setting_BaseMap_None;
                case BaseMapProvider.GoogleHybrid:
                    return Language.Setting_BaseMap_GoogleHybrid;
                case BaseMapProvider.GoogleRoads:
                    return Language.Setting_BaseMap_GoogleRoads;
                case BaseMapProvider.GoogleSatellite:
                    return Language.Setting_BaseMap_GoogleSatellite;
                case BaseMapProvider.GoogleTerrain:
                    return Language.Setting_BaseMap_GoogleTerrain;
                case BaseMapProvider.OSM:
                    return Language.Setting_BaseMap_OSM;
                // Any enum value without its own case shows the same text as None.
                default:
                    return Language.Setting_BaseMap_None;
            }
        }
        
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
