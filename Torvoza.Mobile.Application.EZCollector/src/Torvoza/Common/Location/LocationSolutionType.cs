/*
 * Solution types from Undefined (0) to PPFixed (9); most same-named members of
 * LocationObsoleteSolutionType carry other numbers.
 */
namespace Torvoza.Common.Location
{
    public enum LocationSolutionType
    {
        Undefined = 0,
        Unknown,
        None,
        RT,
        Standalone,
        RTKFloat,
        RTKFixed,
        PPPSR,
        PPFloat,
        PPFixed
    }
}
