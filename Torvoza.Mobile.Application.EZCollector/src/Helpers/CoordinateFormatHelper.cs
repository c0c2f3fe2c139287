/*
 * Turns a WGS84/ITRF2000 position into display strings and matching labels for the current mapping
 * system held by the ProjectionManager singleton. GetFormattedCoordinatesForCurrentMapping first
 * tries the projection. It then picks the labels, the unit and the decimal counts, and fills a
 * FormattedCoordinatesElements with either projected X/Y values or DMS latitude/longitude. If the
 * projection throws, it shows the input coordinates in DMS instead. DDToDMS_NS and DDToDMS_EW pass
 * localized hemisphere labels to DDToDMS, which does the degree/minute/second split. The mapping
 * name and unit factor are read from the singleton in calls separate from the transform itself.
 */
using System;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Include.Unit;

namespace Torvoza.Mobile.Application.EZCollector.Helpers
{
    /// <summary>
    /// Helper Methods for Coordinates
    /// </summary>
    class CoordinateFormatHelper
    {
        #region Public Methods

        /// <summary>
        /// Gets the formatted Coordinates for conversion to current mapping.
        /// If error when trying to convert to current mapping, shows the given Lat/Lon in DMS.
        /// </summary>
        /// <returns>The formatted Coordinates for current mapping.</returns>
        /// <param name="latWGS84Degrees">Lat ITRF00.</param>
        /// <param name="lonWGS84Degrees">Lon ITRF00.</param>
        /// <param name="ellHgtWGS84Meters">Altitude ITRF00.</param>
        /// <param name="mslHeightMeters">(optionally) Meters above MSL.</param>
        /// <param name="nbDecimalsForSeconds">Nb decimals for seconds for Lat Lon.</param>
        public static FormattedCoordinatesElements GetFormattedCoordinatesForCurrentMapping(
            double latWGS84Degrees, double lonWGS84Degrees, double ellHgtWGS84Meters,
            double? mslHeightMeters = null,
            Unit_Length distanceUnit = Unit_Length.Meter,
            int nbDecimalsForSeconds = 5,
            bool abbreviatedLabels = false)
        { 
            FormattedCoordinatesElements retVal = new FormattedCoordinatesElements();

            Torvoza.Mobile.Library.Projection.MappingSystemCoordinate mappingCoord = null;
            // Any exception from the transform is swallowed and leaves mappingCoord null, which
            // selects the fallback branch below.
            try
            {
                mappingCoord = ProjectionManager.Singleton().ITRF2000ToCurrentMapping(latWGS84Degrees, lonWGS84Degrees, ellHgtWGS84Meters);
            }
            catch (Exception)
            {
                mappingCoord = null;
            }

            // The mapping name is set even when the transform failed, so it can name a mapping the
            // shown values were not converted to.
            retVal.MappingName = ProjectionManager.Singleton().CurrentMappingName;

            // X/Y and heights get 2 decimals, or 3 when more than 4 second decimals are requested;
            // with the default of 5 this gives 3.
            int nbDecimalsForXYinDistanceUnit = 2;
            if (nbDecimalsForSeconds > 4)
                nbDecimalsForXYinDistanceUnit = 3;

            Unit_Length mappingDistanceUnit = Unit_Length.Meter;
            // The unit factor is matched against two foot-to-meter values within a tiny tolerance:
            // 0.3048 gives Feet and 0.304800609601 gives US survey feet. Any other factor that is
            // not 1.0 leaves the unit as Meter.
            if (ProjectionManager.Singleton().CurrentMappingUnits != 1.0)
            {
                // THIS SHOULD'NT OCCUR BUT JUST IN CASE...
                if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.3048) <= 0.000000000001)
                {
                    mappingDistanceUnit = Unit_Length.Feet;
                }
                else if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.304800609601) <= 0.000000000001)
                {
                    mappingDistanceUnit = Unit_Length.US_Survey_Feet;
                }
            }

            // These labels assume a geographic result. The projected branch later overwrites the X
            // and Y labels with unabbreviated ones, so abbreviatedLabels only reaches those two
            // when the result is lat/lon or the transform failed.
            if (abbreviatedLabels)
            {
                retVal.LatitudeOrXLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_Latitude_Abbr;
                retVal.LongitudeOrYLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_Longitude_Abbr;
                retVal.EllHeightLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_EllHeight_Abbr;
                retVal.MSLHeightLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_MSLHeightAbbr;
            }
            else
            {
                retVal.LatitudeOrXLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_Latitude;
                retVal.LongitudeOrYLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_Longitude;
                retVal.EllHeightLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_EllHeight;
                retVal.MSLHeightLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_MSLHeight;
            }

            // A null mappingCoord means the transform threw or returned nothing. Otherwise
            // IsLatLon decides between DMS angles and projected distances.
            if (mappingCoord != null)
            {
                // POSITION TO CURRENT MAPPING
                if (mappingCoord.IsLatLon)
                {
                    // MAPPING IS NORTH-UP
                    retVal.LatitudeOrXValue = CoordinateFormatHelper.DDToDMS_NS(mappingCoord.Latitude, nbDecimalsForSeconds);
                    retVal.LongitudeOrYValue = CoordinateFormatHelper.DDToDMS_EW(mappingCoord.Longitude, nbDecimalsForSeconds);
                }
                else
                {
                    // Projected X/Y are formatted in the mapping's own unit, while both heights
                    // use the caller's distanceUnit.
                    retVal.LatitudeOrXValue = UnitFormatHelper.FormatLength(mappingCoord.X, mappingDistanceUnit, nbDecimalsForXYinDistanceUnit);
                    retVal.LongitudeOrYValue = UnitFormatHelper.FormatLength(mappingCoord.Y, mappingDistanceUnit, nbDecimalsForXYinDistanceUnit);

                    retVal.LatitudeOrXLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_MappingX;
                    retVal.LongitudeOrYLabel = Torvoza.Mobile.Application.EZCollector.Resources.Language.Geometry_MappingY;
                }

                // In this branch the ellipsoidal height comes from the transformed coordinate, not
                // from the input value.
                retVal.EllHeightValue = UnitFormatHelper.FormatLength(mappingCoord.EllipsHeight, distanceUnit, nbDecimalsForXYinDistanceUnit);

                // MSL height is filled only when supplied; otherwise MSLHeightValue stays null
                // while its label is still set.
                if (mslHeightMeters.HasValue)
                {
                    retVal.MSLHeightValue = UnitFormatHelper.FormatLength(mslHeightMeters.Value, distanceUnit, nbDecimalsForXYinDistanceUnit);
                }
            }
            else
            {
                // SOMETHING WENT WRONG WITH THE TRANSFORM INTO CURRENT MAPPING, JUST SHOW ITRF2000
                retVal.LatitudeOrXValue = CoordinateFormatHelper.DDToDMS_NS(latWGS84Degrees, nbDecimalsForSeconds);
                retVal.LongitudeOrYValue = CoordinateFormatHelper.DDToDMS_EW(lonWGS84Degrees, nbDecimalsForSeconds);
                // The fallback shows the input ellipsoidal height as given, converted only for
                // display unit.
                retVal.EllHeightValue = UnitFormatHelper.FormatLength(ellHgtWGS84Meters, distanceUnit, nbDecimalsForXYinDistanceUnit);
                if (mslHeightMeters.HasValue)
                {
                    retVal.MSLHeightValue = UnitFormatHelper.FormatLength(mslHeightMeters.Value, distanceUnit, nbDecimalsForXYinDistanceUnit);
                }
            }

            return retVal;
        }

        #endregion

        #region DMS Methods

        /// <summary>
        /// Zero and positive values get the north label; negative values get the south label.
        /// </summary>
        public static string DDToDMS_NS(double dVal, int NbDecimalsInSeconds = 5)
        {
            return CoordinateFormatHelper.DDToDMS(dVal, Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_North, Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_South, NbDecimalsInSeconds);
        }

        public static string DDToDMS_EW(double dVal, int NbDecimalsInSeconds = 5)
        {
            return CoordinateFormatHelper.DDToDMS(dVal, Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_East, Torvoza.Mobile.Application.EZCollector.Resources.Language.View_GNSSPosition_West, NbDecimalsInSeconds);
        }

        /// <summary>
        /// Works on the absolute value: it truncates degrees, then truncates minutes from the
        /// fraction times 60, and keeps the remaining fraction times 60 as seconds. Example:
        /// -45.5125 with 2 decimals gives 45 degrees, 30.75 minutes truncated to 30, and 0.75*60 =
        /// 45 seconds, so "45° 30' 45.00\" " plus the negative label (float rounding may shift the
        /// last digit).
        /// </summary>
        public static string DDToDMS(double dVal, string strPosHemi, string strNegHemi, int NbDecimalsInSeconds)
        {
            string direction = strPosHemi;
            double decimalDegrees = dVal;
            if (decimalDegrees < 0)
            {
                direction = strNegHemi;
                decimalDegrees = decimalDegrees * (-1);
            }

            double degreesPart = Math.Truncate(decimalDegrees);
            double decimalMinutes = (decimalDegrees - degreesPart) * 60.0;
            double minutesPart = Math.Truncate(decimalMinutes);
            double seconds = (decimalMinutes - minutesPart) * 60.0;

            // The mask always has two integer digits for seconds and adds one zero per requested
            // decimal; 3 gives "00.000". Degrees and minutes are padded to two digits, so 5 shows
            // as 05 while 120 keeps three digits.
            string secondFormatMask = "00.";
            for (int maskCntr = 0; maskCntr < NbDecimalsInSeconds; maskCntr++)
                secondFormatMask += "0";

            return degreesPart.ToString("00") + "° " +
                    minutesPart.ToString("00") + "' " +
                    seconds.ToString(secondFormatMask) + "\" " + direction;
        }

        #endregion

        #region Inner Types

        /// <summary>
        /// Result holder: each LatitudeOrX/LongitudeOrY pair holds either DMS latitude/longitude or
        /// projected X/Y, and its label is set to match whichever was filled.
        /// </summary>
        public class FormattedCoordinatesElements
        {
            public string LatitudeOrXValue { get; set; }
            public string LongitudeOrYValue { get; set; }
            public string EllHeightValue { get; set; }
            public string MSLHeightValue { get; set; }

            public string LatitudeOrXLabel { get; set; }
            public string LongitudeOrYLabel { get; set; }
            public string EllHeightLabel { get; set; }
            public string MSLHeightLabel { get; set; }

            public string MappingName { get; set; }
        }

        #endregion

    }
}
