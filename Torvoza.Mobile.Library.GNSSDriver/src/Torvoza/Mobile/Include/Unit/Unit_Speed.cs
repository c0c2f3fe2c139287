namespace Torvoza.Mobile.Include.Unit
{
    /// <summary>
    /// Speed units, each with a ceSPEED_ name and a shorter alias that shares its value. Zero is
    /// the mapping unit, and the real units span 1 to 5.
    /// </summary>
    public enum Unit_Speed : int
    {
        ceSPEED_MAPPING = 0,
        ceSPEED_METER_S = 1,
        ceSPEED_KM_H = 2,
        ceSPEED_FEET_S = 3,
        ceSPEED_MILE_H = 4,
        /// <summary>
        /// Another name for miles per hour, value 4.
        /// </summary>
        ceSPEED_MPH = ceSPEED_MILE_H,
        ceSPEED_KNOTS = 5,
        ceSPEED_END = 6,
        ceSPEED_SI = ceSPEED_METER_S,

        // The names the app's UnitFormatHelper uses for the same units
        Meter_s = ceSPEED_METER_S,
        Km_h = ceSPEED_KM_H,
        Feet_s = ceSPEED_FEET_S,
        Mile_h = ceSPEED_MILE_H,
        Knots = ceSPEED_KNOTS,
    }
}
