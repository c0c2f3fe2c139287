/*
 * License types with explicit values: Mobile is 1 and Premium is 2.
 */
namespace Torvoza.Common
{
    public enum LicenseTypeEnum
    {
        Mobile = 1,
        Premium = 2
    }
}
