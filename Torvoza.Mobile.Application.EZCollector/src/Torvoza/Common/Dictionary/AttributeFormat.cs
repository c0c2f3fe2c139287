/*
 * Value formats of an attribute. Unknown is -999 and None is 0, then Text through Metadata are
 * numbered 1 to 9.
 */
namespace Torvoza.Common.Dictionary
{
    public enum AttributeFormat
    {
        Unknown = -999,
        None = 0,
        Text,
        Double,
        Bool,
        Date,
        Time,
        Picture,
        Video,
        Sound,
        Metadata
    }
}
