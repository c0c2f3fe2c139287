/*
 * Attribute description kinds: Unknown is -999, None is 0 and Text is 1.
 */
namespace Torvoza.Common.Dictionary
{
    public enum AttributeDescriptionType
    {
        Unknown = -999,
        None = 0,
        Text
    }
}
