using Torvoza.Common.Location;
using Torvoza.Common.RefSys;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Applies the datum shift stored with a feature (shifted - source, see FeatureItem) to one of its locations.
    /// </summary>
    class DatumShiftUtility
    {
        private readonly LocationItem m_Location;
        private readonly PositionItem m_DatumShiftLatLonH;

        public DatumShiftUtility(LocationItem location, PositionItem datumShiftLatLonH)
        {
            m_Location = location;
            m_DatumShiftLatLonH = datumShiftLatLonH;
        }

        /// <summary>
        /// The latest position of the location, shifted when it is a GNSS position that needs it.
        /// Null when there is no location or no position.
        /// </summary>
        public PositionItem GetShiftedPosition()
        {
            PositionItem latest = m_Location?.Position?.Latest;
            if (latest == null)
                return null;

            // The shift is added to a new item built from latest; latest itself is not changed
            // here.
            PositionItem shifted = new PositionItem(latest);

            // Only the positions the shift was computed for (GNSS, RT or post processed) move; user entries stay where they were put
            if (m_DatumShiftLatLonH != null && DatumShiftHelperExtended.NeedsShift(m_Location, latest))
            {
                // The stored shift is shifted minus source, so adding it moves the source to the
                // shifted datum. A latitude of 45.0 with a shift of 0.00001 becomes 45.00001;
                // height is in metres.
                shifted.LatitudeDD += m_DatumShiftLatLonH.LatitudeDD;
                shifted.LongitudeDD += m_DatumShiftLatLonH.LongitudeDD;
                shifted.EllipsoidHeightM += m_DatumShiftLatLonH.EllipsoidHeightM;
            }

            return shifted;
        }
    }
}
