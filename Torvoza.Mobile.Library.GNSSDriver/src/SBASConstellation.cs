namespace Torvoza.Mobile.Library.GNSSDriver
{
    /// <summary>
    /// Numbers the satellite-based augmentation systems, with zero meaning unknown.
    /// </summary>
    public enum SBASConstellation : int
    {
        Unknown = 0,
        WAAS = 1,
        EGNOS = 2,
        GAGAN = 3,
        MSAS = 4,
        SDCM = 5,
    }
}
