namespace Torvoza.Mobile.Include.Unit
{
    /// <summary>
    /// Length units, each with a ceLENGTH_ name and a shorter alias that shares its value. Zero is
    /// the mapping unit, and the real units span 1 to 13. Because names share values, Enum.ToString
    /// may return any name for a value, so comparing names is not reliable.
    /// </summary>
    public enum Unit_Length : int
    {
        ceLENGTH_MAPPING = 0,
        ceLENGTH_METER = 1,
        ceLENGTH_KM = 2,
        ceLENGTH_US_SURVEY_FEET = 3,
        ceLENGTH_FEET = 4,
        ceLENGTH_YARD = 5,
        ceLENGTH_MILE = 6,
        /// <summary>
        /// Statute mile is the same unit as mile, value 6, so the two cannot be told apart.
        /// </summary>
        ceLENGTH_STATUTE_MILE = ceLENGTH_MILE,
        ceLENGTH_NAUTICAL_MILE = 7,
        /// <summary>
        /// A second name for the nautical mile, value 7.
        /// </summary>
        ceLENGTH_NAUT_MILE = ceLENGTH_NAUTICAL_MILE, // Nautical
        ceLENGTH_FATHOM = 8,
        ceLENGTH_FURLONG = 9,
        ceLENGTH_CHAIN = 10,
        ceLENGTH_CM = 11,
        ceLENGTH_MM = 12,
        ceLENGTH_INCHES = 13,
        /// <summary>
        /// ceLENGTH_END is one above the last unit, and none of the aliases move it.
        /// </summary>
        ceLENGTH_END = 14,
        ceLENGTH_SI = ceLENGTH_METER,

        // The names the app's UnitFormatHelper uses for the same units
        Meter = ceLENGTH_METER,
        Kilometer = ceLENGTH_KM,
        US_Survey_Feet = ceLENGTH_US_SURVEY_FEET,
        Feet = ceLENGTH_FEET,
        Yard = ceLENGTH_YARD,
        Mile = ceLENGTH_MILE,
        Nautical_Mile = ceLENGTH_NAUTICAL_MILE,
        Fathom = ceLENGTH_FATHOM,
        Furlong = ceLENGTH_FURLONG,
        Chain = ceLENGTH_CHAIN,
        cm = ceLENGTH_CM,
        mm = ceLENGTH_MM,
        Inches = ceLENGTH_INCHES,
    }
}
