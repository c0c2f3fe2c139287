/*
 * Classifies an AttributeFormat as media: Picture, Video and Sound give true, every other format
 * gives false.
 */
namespace Torvoza.Common.Dictionary
{
  public static class AttributeFormatExtensions
  {
    public static bool IsMedia(this AttributeFormat Format)
    {
      return Format switch
      {
        AttributeFormat.Picture or AttributeFormat.Video or AttributeFormat.Sound => true,
        _ => false,
      };
    }
  }
}
