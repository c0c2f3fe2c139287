/*
 * Cube types: None is 0, then Small 1 and Large 2 by implicit numbering.
 */
namespace Torvoza.Common.SVG
{
    public enum RGBCubeTypeEnum
    {
        None = 0,
        Small,
        Large
    }
}
