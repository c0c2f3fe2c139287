/*
 * Three kinds of attached file; an unset value reads as Photo.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum AttributeFileTypeEnum
    {
        Photo = 0,
        Video = 1,
        Sound = 2
    }
}
