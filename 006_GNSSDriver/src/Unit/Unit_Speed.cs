namespace Torvoza.Mobile.Include.Unit
{
    public enum Unit_Speed : int
    {
        ceSPEED_MAPPING = 0,
        ceSPEED_METER_S = 1,
        ceSPEED_KM_H = 2,
        ceSPEED_FEET_S = 3,
        ceSPEED_MILE_H = 4,
        ceSPEED_MPH = ceSPEED_MILE_H,
        ceSPEED_KNOTS = 5,
        ceSPEED_END = 6,
        ceSPEED_SI = ceSPEED_METER_S,
    }
}
