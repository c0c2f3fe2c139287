/*
 * Wraps one satellite's SkyPlotInfo for display, passing its fields straight through and adding a
 * sort key.
 */
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Library.GNSSDriver;
using System;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels.GNSS
{
    public class SkyPlotInfo4Display
    {
        public SkyPlotInfo Info { get; set; }

        /// <summary>
        /// Groups satellites by constellation: enum value times 1000 plus PRN, e.g. value 2 with
        /// PRN 5 gives 2005; Unknown keeps the bare PRN.
        /// </summary>
        public int OrderKey
        {
            get
            {
                if (Info.Constel == Constellation.Unknown)
                    return Info.PRN;
                else

                    return Convert.ToInt32(Info.Constel) * 1000 + Info.PRN;
            }
        }
        public UInt16 PrnNumber => Info.PRN;

        public float SNR => Info.SNR;

        public Constellation Constel => Info.Constel;

        public double AzimuthDeg => Info.AzimuthDegree;

        public double ElevationDeg => Info.ElevationDegree;
    }
}
