using FFImageLoading.Svg.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// An SvgCachedImage that knows which item of a list it shows (ShapePickerPopup: the ShapeDrawFormEnum value of the shape).
    /// </summary>
    public class SvgCachedImageIndexed : SvgCachedImage
    {
        /// <summary>
        /// Set by whoever creates the image. This class never reads it.
        /// </summary>
        public int Index { get; set; }
    }
}
