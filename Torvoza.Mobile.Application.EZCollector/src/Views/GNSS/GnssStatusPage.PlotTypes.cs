/*
 * Declares two private direction enums nested in the page class and a per-satellite record for the
 * sky plot that derives two sort keys from its constellation and PRN number. Each key adds the PRN
 * number to a per-constellation base. The two keys rank the constellations in exactly opposite
 * orders.
 */
using Torvoza.Mobile.Library.GNSSDriver;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.GNSS
{
    public partial class GnssStatusPage : ContentPage
    {
        private enum VerDir
        {
            top = 0,
            bottom,
        }
        private enum HorDir
        {
            left = 0,
            right,
        }
    }

    internal class PRNInfoForSkyPlot
    {
        public float X { get; set; }
        public float Y { get; set; }
        public Constellation constel { get; set; }
        public int PRNNumber { get; set; }
        public string PRN { get; set; }
        public float SNo { get; set; }
        /// <summary>
        /// Ranks GLONASS lowest, then Unknown, QZSS, Galileo, BeiDou and GPS highest; for example,
        /// GPS PRN 12 gives 7012. Groups stay apart only while PRN numbers are between 0 and 999.
        /// </summary>
        public int PrnCircleDisplayOrder
        {
            get
            {
                switch(this.constel)
                {
                    case Constellation.GLONASS:
                        return 1000 + this.PRNNumber;
                    case Constellation.Unknown:
                    // Any constellation value not listed falls here and sorts with Unknown under
                    // base 2000.
                    default:
                        return 2000 + this.PRNNumber;
                    case Constellation.QZSS:
                        return 3000 + this.PRNNumber;
                    case Constellation.Galileo:
                        return 5000 + this.PRNNumber;
                    case Constellation.BEIDOU:
                        return 6000 + this.PRNNumber;
                    case Constellation.GPS:
                        return 7000 + this.PRNNumber;

                }
            }
        }
        /// <summary>
        /// Reverses the circle order, so GPS PRN 12 gives 1012 here and GLONASS now sorts last.
        /// </summary>
        public int PrnSNODisplayOrder
        {
            get
            {
                switch (this.constel)
                {
                    case Constellation.GPS:
                        return 1000 + this.PRNNumber;
                    case Constellation.BEIDOU:
                        return 2000 + this.PRNNumber;
                    case Constellation.Galileo:
                        return 3000 + this.PRNNumber;
                    case Constellation.QZSS:
                        return 5000 + this.PRNNumber;
                    case Constellation.Unknown:
                    // Unlisted constellations share Unknown's base of 6000 here as well.
                    default:
                        return 6000 + this.PRNNumber;
                    case Constellation.GLONASS:
                        return 7000 + this.PRNNumber;
                }
            }
        }
    }
}
