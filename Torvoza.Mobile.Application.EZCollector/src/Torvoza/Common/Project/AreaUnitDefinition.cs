/*
 * Area units; implicit numbering gives SquareMeter 1 to SquareFoot 4, then SquareYard 6, Acre 7
 * and SquareMile 8.
 */
namespace Torvoza.Common.Project
{
    public enum AreaUnitDefinition
    {
        Unknown = -999,
        None = 0,
        SquareMeter,
        Hectare,
        SquareKilometer,
        SquareFoot,
        SquareYard = 6,
        Acre,
        SquareMile
    }
}
