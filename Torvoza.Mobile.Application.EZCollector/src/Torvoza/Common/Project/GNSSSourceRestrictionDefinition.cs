/*
 * Unknown is -999 and None is 0; External and ExternalWithPP follow as 1 and 2.
 */
namespace Torvoza.Common.Project
{
    public enum GNSSSourceRestrictionDefinition
    {
        Unknown = -999,
        None = 0,
        External,
        ExternalWithPP
    }
}
