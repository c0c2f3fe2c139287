/*
 * Mapping system kinds; Undefined is zero, so an unset value reads as Undefined.
 */
namespace Torvoza.Mobile.Library.Projection
{
    public enum MappingSystemType
    {
        Undefined = 0,
        ITRF2000 = 1,
        User= 2
    }
}
