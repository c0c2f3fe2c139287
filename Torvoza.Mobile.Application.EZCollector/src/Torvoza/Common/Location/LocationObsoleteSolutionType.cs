/*
 * Solution types from Undefined (0) to User (7); LocationSolutionType numbers its members
 * differently.
 */
namespace Torvoza.Common.Location
{
    public enum LocationObsoleteSolutionType
    {
        Undefined = 0,
        None,
        GNSS,
        DGNSS,
        PPFixed,
        PPFloat,
        PPPSR,
        User
    }
}
