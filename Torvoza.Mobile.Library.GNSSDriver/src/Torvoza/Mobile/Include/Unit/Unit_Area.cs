/*
 * Area units, each with a ceAREA_ name and a shorter alias that shares its value. Zero is the
 * mapping unit, and the real units span 1 to 13. Because names share values, Enum.ToString on one
 * of these values may return either name, so code that compares names is not reliable.
 */
namespace Torvoza.Mobile.Include.Unit
{
    public enum Unit_Area : int
    {
        ceAREA_MAPPING = 0,
        ceAREA_METER_2 = 1,
        ceAREA_HECTARE = 2,
        ceAREA_KM_2 = 3,
        ceAREA_FEET_2 = 4,
        ceAREA_US_FEET_2 = 5,
        ceAREA_YARD_2 = 6,
        ceAREA_ACRE = 7,
        ceAREA_MILES_2 = 8,
        ceAREA_INCHES_2 = 9,
        ceAREA_US_TOWNSHIPS = 10,
        ceAREA_ARES = 11,
        ceAREA_CM_2 = 12,
        ceAREA_MM_2 = 13,
        /// <summary>
        /// ceAREA_END is one above the last unit. The aliases below reuse existing values and do
        /// not move it.
        /// </summary>
        ceAREA_END = 14,
        /// <summary>
        /// Square metres, value 1, act as the SI unit.
        /// </summary>
        ceAREA_SI = ceAREA_METER_2,

        // The names the app's UnitFormatHelper uses for the same units
        Meters_2 = ceAREA_METER_2,
        Hectare = ceAREA_HECTARE,
        KM_2 = ceAREA_KM_2,
        Feet_2 = ceAREA_FEET_2,
        US_Feet_2 = ceAREA_US_FEET_2,
        Yard_2 = ceAREA_YARD_2,
        Acre = ceAREA_ACRE,
        Miles_2 = ceAREA_MILES_2,
        Inches_2 = ceAREA_INCHES_2,
        US_Townships = ceAREA_US_TOWNSHIPS,
        Ares = ceAREA_ARES,
        cm_2 = ceAREA_CM_2,
        mm_2 = ceAREA_MM_2,
    }
}
