/*
 * Picks the single GNSS constellation that dominates a fix. With no sky plot data it falls back to
 * the satellite list alone. Otherwise it counts, per constellation, the sky plot entries whose PRN
 * also appears in the satellite list, and returns the one with the strictly highest count.
 */
using Torvoza.Mobile.Library.GNSSDriver;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    class GNSSConstellationHelper
    {
        public static Constellation GuessWhichConstellation(IEnumerable<SatelliteInfo> satList, IEnumerable<SkyPlotInfo> skyPlotList)
        {
            Dictionary<Constellation, int> dicConstelCount = new Dictionary<Constellation, int>  { { Constellation.GPS, 0 }, {Constellation.GLONASS, 0 }, { Constellation.Galileo, 0},{Constellation.BEIDOU, 0 }, {Constellation.QZSS,0 } };

            IEnumerable<Constellation> distinctConstels = satList.Select(x => x.Constel).Distinct();

            // A null or empty sky plot gives Unknown for an empty satellite list, or else the
            // constellation of the first satellite in list order.
            if (skyPlotList == null || skyPlotList.Count() == 0)
            {
                if (distinctConstels.Count() == 0)
                {
                    return Constellation.Unknown;
                }
                else
                {
                    return distinctConstels.First();
                }
            }

            foreach (var info in skyPlotList)
            {
                // Matching is by PRN only. Entries whose constellation is not among the five
                // dictionary keys are never counted.
                if(satList.Any(x=> x.PRN == info.PRN) && dicConstelCount.ContainsKey(info.Constel))//SBAS and unknown satellites have no list of their own
                {
                    dicConstelCount[info.Constel]++;
                }
            }

            int iMaxCount = 0;
            Constellation mostlyUsedConstel = Constellation.Unknown;
            // The result is Unknown when the maximum is shared or all counts are zero, in any
            // iteration order. GPS 4, GLONASS 4, Galileo 2 gives Unknown; GPS 3, GLONASS 5 gives
            // GLONASS.
            foreach (var kvpConstelCount in dicConstelCount)
            {
                if (kvpConstelCount.Value > iMaxCount)
                {
                    mostlyUsedConstel = kvpConstelCount.Key;
                    iMaxCount = kvpConstelCount.Value;
                }
                else if (kvpConstelCount.Value == iMaxCount)
                {
                    mostlyUsedConstel = Constellation.Unknown;        // multiple constellations have the same number of satellites in view
                }
            }

            return mostlyUsedConstel;
        }
    }
}
