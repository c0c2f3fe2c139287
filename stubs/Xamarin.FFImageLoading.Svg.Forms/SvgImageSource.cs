// Stands in for FFImageLoading.Svg.Forms.SvgImageSource: an image source that keeps the SVG it comes from (a file name or the SVG text) and its vector size.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgImageSource : ImageSource
    {
        public SvgImageSource(ImageSource imageSource, int vectorWidth, int vectorHeight, bool useDipUnits, Dictionary<string, string> replaceStringMap = null)
        {
            ImageSource = imageSource;
            VectorWidth = vectorWidth;
            VectorHeight = vectorHeight;
            UseDipUnits = useDipUnits;
            ReplaceStringMap = replaceStringMap;
        }

        // Where the SVG comes from: a FileImageSource, or a StreamImageSource over the SVG text.
        public ImageSource ImageSource { get; }

        // The SVG text, for a source made from a string.
        public string SvgString { get; private set; }

        public int VectorWidth { get; set; }

        public int VectorHeight { get; set; }

        public bool UseDipUnits { get; set; }

        public Dictionary<string, string> ReplaceStringMap { get; set; }

        public override bool IsEmpty => ImageSource == null || ImageSource.IsEmpty;

        public static SvgImageSource FromFile(string file, int vectorWidth = 0, int vectorHeight = 0, bool useDipUnits = true, Dictionary<string, string> replaceStringMap = null)
        {
            return new SvgImageSource(Xamarin.Forms.ImageSource.FromFile(file), vectorWidth, vectorHeight, useDipUnits, replaceStringMap);
        }

        public static SvgImageSource FromSvgString(string svg, int vectorWidth = 0, int vectorHeight = 0, bool useDipUnits = true, Dictionary<string, string> replaceStringMap = null)
        {
            ImageSource stream = Xamarin.Forms.ImageSource.FromStream(() => new MemoryStream(Encoding.UTF8.GetBytes(svg ?? string.Empty)));
            return new SvgImageSource(stream, vectorWidth, vectorHeight, useDipUnits, replaceStringMap) { SvgString = svg };
        }

        public override string ToString() => ImageSource is FileImageSource file ? "Svg file: " + file.File : "Svg string (" + (SvgString?.Length ?? 0) + " chars)";
    }
}
