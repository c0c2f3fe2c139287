/*
 * Collects location fixes under a lock and combines them into one position. Each coordinate axis
 * is averaged by inverse-variance weighting, and a precision estimate is derived from the best
 * single fix or, from 90 fixes on, from the summed weights. It also reports counts, per-index
 * items, timestamps and the total time span covered by the fixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Common.Location;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public class SimpleAveragePositionCalculator
    {
        private readonly List<LocationItem> m_Positions = new List<LocationItem>();
        private readonly object m_PositionsLock = new object();

        public SimpleAveragePositionCalculator()
        {
            Reset();
        }

        public void Reset()
        {
            lock (m_PositionsLock)
            {
                m_Positions.Clear();
            }
        }

        /// <summary>
        /// With validOnly, fixes collected with an alarm are not counted.
        /// </summary>
        public int GetNumberOfPositions(bool validOnly = false)
        {
            lock (m_PositionsLock)
            {
                if (validOnly)
                {
                    return m_Positions.Where(x => !x.Position.RT.CollectedWithAlarm).Count();
                }
                return m_Positions.Count;
            }
        }

        public void AddPosition(LocationItem NewLocation)
        {
            lock (m_PositionsLock)
            {
                m_Positions.Add(NewLocation);
            }
        }

        /// <summary>
        /// Returns an empty PositionItem for no fixes and the lone fix's RT position for one fix;
        /// otherwise it builds a new weighted average.
        /// </summary>
        public PositionItem GetAverage()
        {
            lock (m_PositionsLock)
            {
                PositionItem average = new PositionItem();
                if (m_Positions.Count == 0)
                {
                    return average;
                }
                if (m_Positions.Count == 1)
                {
                    return m_Positions[0].Position.RT;
                }
                // Starting values for the smallest standard deviation seen per axis; the first fix
                // always overwrites them.
                double stdHBest = 9999;
                double stdVBest = 9999;
                double stdZBest = 9999;

                double accuracyH = 0;
                double accuracyV = 0;
                double accuracyZ = 0;

                int iCount = 0;
                bool accuracyFound = false;
                bool stdDevLatSpecified = false;
                bool stdDevLonSpecified = false;
                bool stdDevEllips = false;
                // Fallback sigma for fixes that have neither a standard deviation nor a horizontal
                // accuracy. It is raised to twice the best horizontal sigma whenever that best is
                // above it.
                double defaultStdDev = 10;

                // The same thread already holds this lock, and C# locks are reentrant, so this
                // does not block.
                lock (m_PositionsLock)
                {
                    foreach (LocationItem itm in m_Positions)
                    {
                        if (itm.Position.RT.HorizontalAccuracyM != 0)
                        {
                            accuracyFound = true;
                        }
                        if(itm.Position.RT.StdDev != null)
                        {
                            stdDevLatSpecified = itm.Position.RT.StdDev.LatitudeM != 0;
                            stdDevLonSpecified = itm.Position.RT.StdDev.LongitudeM != 0;
                            stdDevEllips = itm.Position.RT.StdDev.EllipsoidHeightM != 0;
                        }

                        // The flags may come from an earlier position: a position without standard deviations uses its accuracy
                        var hasStdDev = itm.Position.RT.StdDev != null;
                        // Without a usable standard deviation, horizontal accuracy is split evenly
                        // across both axes: sqrt(h²/2) = h/√2, so 2 m gives about 1.414 m per
                        // axis.
                        var stdDevLat = stdDevLatSpecified && hasStdDev ? itm.Position.RT.StdDev.LatitudeM : itm.Position.RT.HorizontalAccuracyM != 0 ? Math.Sqrt(((itm.Position.RT.HorizontalAccuracyM * itm.Position.RT.HorizontalAccuracyM) / 2)) : defaultStdDev;
                        var stdDevLon = stdDevLonSpecified && hasStdDev ? itm.Position.RT.StdDev.LongitudeM : itm.Position.RT.HorizontalAccuracyM != 0 ? Math.Sqrt(((itm.Position.RT.HorizontalAccuracyM * itm.Position.RT.HorizontalAccuracyM) / 2)) : defaultStdDev;
                        // Height sigma falls back to twice the latitude sigma.
                        var stdDevElip = stdDevEllips && hasStdDev ? itm.Position.RT.StdDev.EllipsoidHeightM : stdDevLat * 2;

                        // Inverse-variance weights: a sigma of 1.414 gives weight 0.5, and a sigma
                        // of 1 gives weight 1, so the more precise fix counts double.
                        var weightingLat = 1d / (stdDevLat * stdDevLat);
                        var weightingLon = 1d / (stdDevLon * stdDevLon);
                        var weightingElip = 1d / (stdDevElip * stdDevElip);

                        average.LatitudeDD += (itm.Position.RT.LatitudeDD * weightingLat);
                        average.LongitudeDD += (itm.Position.RT.LongitudeDD * weightingLon);
                        average.EllipsoidHeightM += (itm.Position.RT.EllipsoidHeightM * weightingElip);

                        accuracyH += weightingLat;
                        accuracyV += weightingLon;
                        accuracyZ += weightingElip;

                        if (iCount == 0)
                        {
                            stdHBest = stdDevLat;
                            stdVBest = stdDevLon;
                            stdZBest = stdDevElip;
                        }
                        else
                        {
                            // Only the first 90 fixes can lower the best sigmas.
                            if (iCount < 90)
                            {
                                if (stdDevLat < stdHBest)
                                {
                                    stdHBest = stdDevLat;
                                }
                                if (stdDevLon < stdVBest)
                                {
                                    stdVBest = stdDevLon;
                                }
                                if (stdDevElip < stdZBest)
                                {
                                    stdZBest = stdDevElip;
                                }
                            }
                        }
                        if (defaultStdDev < stdHBest)
                        {
                            defaultStdDev = stdHBest * 2;
                        }
                        ++iCount;
                    }
                }
                // Dividing by the weight sums completes the weighted means. For example, latitudes
                // 10 (weight 1) and 13 (weight 0.5) give (10 + 6.5) / 1.5 = 11.
                average.LatitudeDD = average.LatitudeDD / accuracyH;
                average.LongitudeDD = average.LongitudeDD / accuracyV;
                average.EllipsoidHeightM = average.EllipsoidHeightM / accuracyZ;

                // Precision fields are filled in only if some fix reported an accuracy or the
                // retained standard-deviation flags are set.
                if (accuracyFound | stdDevLatSpecified | stdDevLonSpecified | stdDevEllips)
                {
                    double stdH90 = Math.Sqrt(90);

                    double stdHFinal;
                    double stdVFinal;
                    double stdZFinal;
                    // Under 90 fixes the best single sigma is reported. From 90 on it is
                    // √90/√(Σw), capped at the best sigma; 100 fixes with sigma 1 give √90/10 ≈
                    // 0.949.
                    if (GetNumberOfPositions() < 90)
                    {
                        stdHFinal = Math.Round(stdHBest, 3);
                        stdVFinal = Math.Round(stdVBest, 3);
                        stdZFinal = Math.Round(stdZBest, 3);

                    }
                    else
                    {
                        stdHFinal = Math.Round((stdH90 / Math.Sqrt(accuracyH) > stdHBest) ? stdHBest : stdH90 / Math.Sqrt(accuracyH), 3);
                        stdVFinal = Math.Round((stdH90 / Math.Sqrt(accuracyV) > stdVBest) ? stdVBest : stdH90 / Math.Sqrt(accuracyV), 3);
                        stdZFinal = Math.Round((stdH90 / Math.Sqrt(accuracyZ) > stdZBest) ? stdZBest : stdH90 / Math.Sqrt(accuracyZ), 3);
                    }

                    if (stdDevLatSpecified || stdDevLonSpecified || stdDevEllips)
                    {
                        // Axes whose flag is not set get 0.
                        average.StdDev = new StdDevItem(stdDevLatSpecified ? stdHFinal : 0, stdDevLonSpecified ? stdVFinal : 0, stdDevEllips ? stdZFinal : 0);
                    }
                    if (accuracyFound)
                    {
                        // Recombines the two axis sigmas. For example, 1.414 and 1.414 give 2.0,
                        // the inverse of the split above.
                        average.HorizontalAccuracyM = Math.Round(Math.Sqrt((stdHFinal * stdHFinal) + (stdVFinal * stdVFinal)), 3);
                    }
                }

                // Reports the best solution among the fixes: RTK fixed if any fix has it, else RTK
                // float if any, else standalone.
                average.SolutionType = m_Positions.Any(loc => loc.Position.RT.SolutionType == LocationSolutionType.RTKFixed) ? LocationSolutionType.RTKFixed
                        : m_Positions.Any(loc => loc.Position.RT.SolutionType == LocationSolutionType.RTKFloat) ? LocationSolutionType.RTKFloat : LocationSolutionType.Standalone;


                return average;
            }
        }

        /// <summary>
        /// Reads without taking the lock. An out-of-range index returns null.
        /// </summary>
        public LocationItem GetLocationAtIndex(int index)
        {
            if (index < 0 || index >= m_Positions.Count)
            {
                return null;
            }
            return m_Positions[index];
        }

        /// <summary>
        /// Returns 0 with no fixes and 1 with one; otherwise it returns the seconds from first to
        /// last fix plus one, so fixes 4 seconds apart give 5.
        /// </summary>
        public double GetTotalDuration()
        {
            if (GetNumberOfPositions() == 0)
            {
                return 0;
            }
            else if (GetNumberOfPositions() == 1)
            {
                return 1;
            }
            else
            {
                LocationItem first = GetLocationAtIndex(0);
                return (GetLocationAtIndex(GetNumberOfPositions() - 1).TimeStampAsDateTime - first.TimeStampAsDateTime).TotalSeconds + 1;
            }
        }

        /// <summary>
        /// Out-of-range indices return DateTime.MinValue instead of throwing.
        /// </summary>
        public DateTime GetTimeStampAtIndex(int index)
        {
            if (index < 0 || index >= m_Positions.Count)
            {
                return DateTime.MinValue;
            }
            return m_Positions[index].TimeStampAsDateTime;
        }
    }
}
