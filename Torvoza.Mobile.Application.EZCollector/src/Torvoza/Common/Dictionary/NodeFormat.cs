/*
 * Node kinds Header (1), Attribute (2) and Conditional (3); Unknown is -999.
 */
namespace Torvoza.Common.Dictionary
{
    public enum NodeFormat
    {
        Unknown = -999,
        None = 0,
        Header,
        Attribute,
        Conditional
    }
}
