/*
 * License duration kinds; Demo is the only member and is 0.
 */
namespace Torvoza.Common
{
    public enum LicenseDurationEnum
    {
        Demo = 0
    }
}
