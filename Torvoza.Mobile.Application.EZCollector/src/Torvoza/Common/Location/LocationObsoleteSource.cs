/*
 * Location sources from None (0) to User (4); LocationSource gives User the value 1.
 */
namespace Torvoza.Common.Location
{
    public enum LocationObsoleteSource
    {
        None = 0,
        Manual,
        Auto,
        SHPImport,
        User
    }
}
