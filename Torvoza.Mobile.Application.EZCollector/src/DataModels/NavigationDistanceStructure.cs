/*
 * Turns a current position and a destination into navigation guidance: distance and bearing to go,
 * sideways drift from the course set at the start, and an off-course status scaled by position
 * accuracy. No result is stored. Every output property is worked out on each read from the
 * coordinates, the initial bearing, the standard deviation and the unit flag. Setters only store a
 * value and raise PropertyChanged for each name that depends on it, so bound views read the
 * results again. Callers set both positions and then call SetInitialBearing to fix the reference
 * course that DistanceOffset and OffsetStatus measure against.
 */
using System;

using System.ComponentModel;

using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Common.Geodesy;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Include.Unit;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    /// <summary>
    /// Calculates distance to go and bearing (azimuth) to go for navigation guidance
    /// </summary>
    public class NavigationDistanceStructure : INotifyPropertyChanged
    {
        #region Static
        /// <summary>
        /// Both thresholds are multiples of CurrentHorizStdDev. With a standard deviation of 0.5 m,
        /// drift past 1 m gives status ±1 and drift past 1.5 m gives ±2.
        /// </summary>
        private const double Low_Offset_Threshold_Sigmas = 2;
        private const double High_Offset_Threshold_Sigmas = 3;
        #endregion

        #region Members

        /// <summary>
        /// All four coordinates start at 0, which the getters below treat as "not set yet".
        /// </summary>
        private double m_CurrentLatitudeDeg;
        private double m_CurrentLongitudeDeg;
        private double m_DestinationLatitudeDeg;
        private double m_DestinationLongitudeDeg;
        /// <summary>
        /// Changes only through SetInitialBearing, so later position updates leave the reference
        /// course fixed.
        /// </summary>
        private double m_InitialBearing;
        private double m_CurrentHorizStdDev;
        private bool m_IsImperial;

        #endregion

        #region Properties

        public double CurrentLatitudeDeg
        {
            get { return this.m_CurrentLatitudeDeg; }
            set 
            { 
                m_CurrentLatitudeDeg = value;
                // The derived properties have no setters, so each coordinate setter raises every
                // name that reads the coordinate.
                OnPropertyChanged("DistanceToGo");
                OnPropertyChanged("BearingToGo");
                OnPropertyChanged("DistanceToGoFormatted");
                OnPropertyChanged("BearingToGoFormatted");
                OnPropertyChanged("DistanceOffset");
                OnPropertyChanged("OffsetStatus");
            }
        }
        public double CurrentLongitudeDeg
        {
            get { return this.m_CurrentLongitudeDeg; }
            set 
            { 
                m_CurrentLongitudeDeg = value;
                OnPropertyChanged("DistanceToGo");
                OnPropertyChanged("BearingToGo");
                OnPropertyChanged("DistanceToGoFormatted");
                OnPropertyChanged("BearingToGoFormatted");
                OnPropertyChanged("DistanceOffset");
                OnPropertyChanged("OffsetStatus");
            }
        }
        public double DestinationLatitudeDeg
        {
            get { return this.m_DestinationLatitudeDeg; }
            set 
            { 
                m_DestinationLatitudeDeg = value;
                OnPropertyChanged("DistanceToGo");
                OnPropertyChanged("BearingToGo");
                OnPropertyChanged("DistanceToGoFormatted");
                OnPropertyChanged("BearingToGoFormatted");
                OnPropertyChanged("DistanceOffset");
                OnPropertyChanged("OffsetStatus");
            }
        }
        public double DestinationLongitudeDeg
        {
            get { return this.m_DestinationLongitudeDeg; }
            set 
            { 
                m_DestinationLongitudeDeg = value;
                OnPropertyChanged("DistanceToGo");
                OnPropertyChanged("BearingToGo");
                OnPropertyChanged("DistanceToGoFormatted");
                OnPropertyChanged("BearingToGoFormatted");
                OnPropertyChanged("DistanceOffset");
                OnPropertyChanged("OffsetStatus");
            }
        }
        /// <summary>
        /// Set to bearing to destination
        /// when navigation is initiated
        /// </summary>
        public double InitialBearing
        {
            get { return this.m_InitialBearing; }
            private set
            {
                this.m_InitialBearing = value;
                OnPropertyChanged("InitialBearing");
                // DistanceToGo and BearingToGo do not read the initial bearing, so only the
                // offset-related names are raised.
                OnPropertyChanged("DistanceOffset");
                OnPropertyChanged("OffsetStatus");
            }
        }

        /// <summary>
        /// Horizontal 1 sigma position std deviation
        /// </summary>
        public double CurrentHorizStdDev
        {
            get { return this.m_CurrentHorizStdDev; }
            set 
            { 
                this.m_CurrentHorizStdDev = value;
                // OffsetStatus is the only property that reads the standard deviation.
                OnPropertyChanged("OffsetStatus");
            }
        }
        public bool IsImperial
        {
            get { return this.m_IsImperial; }
            set
            {
                this.m_IsImperial = value;
                // DistanceToGoFormatted picks its unit from this flag.
                OnPropertyChanged("DistanceToGo");
                OnPropertyChanged("DistanceToGoFormatted");
            }
        }
        #endregion

        #region API

        public void SetInitialBearing()
        {
            // Uses the same azimuth call as BearingToGo but skips the zero-coordinate check, and
            // keeps the result until the next call.
            this.InitialBearing = DistanceCalculator.AzimuthBetweenPoints(this.CurrentLatitudeDeg, this.CurrentLongitudeDeg, this.DestinationLatitudeDeg, this.DestinationLongitudeDeg);
        }
        
        // Distance to destination (in meters)
        public double DistanceToGo
        {
            get
            {
                // Any coordinate exactly 0 counts as unset, so a point on the equator or the prime
                // meridian also gives -1. BearingToGo uses the same test.
                if ((this.CurrentLatitudeDeg == 0) || (this.CurrentLongitudeDeg == 0) || (this.DestinationLatitudeDeg == 0) || (this.DestinationLongitudeDeg == 0))
                    return -1;
                else
                    return DistanceCalculator.DistanceBetweenPoints(this.CurrentLatitudeDeg, this.CurrentLongitudeDeg, this.DestinationLatitudeDeg, this.DestinationLongitudeDeg);
            }
        }
        /// <summary>
        /// Azimuth (deg) to destination
        /// </summary>
        public double BearingToGo
        {
            get
            {
                if ((this.CurrentLatitudeDeg == 0) || (this.CurrentLongitudeDeg == 0) || (this.DestinationLatitudeDeg == 0) || (this.DestinationLongitudeDeg == 0))
                    return -1;
                else
                    return DistanceCalculator.AzimuthBetweenPoints(this.CurrentLatitudeDeg, this.CurrentLongitudeDeg, this.DestinationLatitudeDeg, this.DestinationLongitudeDeg);
            }
        }
        /// <summary>
        /// + to the right, - to the left, 0 when at destination point
        /// </summary>
        public double DistanceOffset
        {
            get 
            {
                // With no distance the offset is 0, so OffsetStatus also reports 0.
                if (this.DistanceToGo == -1)
                    return 0;
                else                    
                    return this.DistanceToGo * Math.Sin((this.BearingToGo - this.InitialBearing) * Math.PI/180);
            }
        }
        
        /// <summary>
        /// 0: moving towards destination
        /// -1: moving off course to the left
        /// -2: too far off course to the left
        /// 1: moving off course to the right
        /// 2: too far off course to the right
        /// </summary>
        public int OffsetStatus
        {
            get
            {
                // With a zero standard deviation every threshold would be 0 and any nonzero offset
                // would report ±2, so 0 is returned instead.
                if (this.CurrentHorizStdDev == 0)
                    return 0;
                else
                {
                    // The high thresholds are tested before the low ones so that large drift
                    // reaches ±2. The tests are strict: with a standard deviation of 2, an offset
                    // of -7 gives -2, -5 gives -1, and exactly -4 gives 0.
                    if (this.DistanceOffset < -High_Offset_Threshold_Sigmas * this.CurrentHorizStdDev)
                        return -2;
                    else if (this.DistanceOffset < -Low_Offset_Threshold_Sigmas * this.CurrentHorizStdDev)
                        return -1;
                    else if (this.DistanceOffset > High_Offset_Threshold_Sigmas * this.CurrentHorizStdDev)
                        return 2;
                    else if (this.DistanceOffset > Low_Offset_Threshold_Sigmas * this.CurrentHorizStdDev)
                        return 1;
                    else 
                        return 0;
                }
            }
        }

        public string DistanceToGoFormatted
        {
            get
            {
                // "?" stands in for the -1 "unset" sentinel so that it is never shown as a
                // distance.
                if (this.DistanceToGo == -1)
                    return "?";
                else
                {
                    // Both branches format the same DistanceToGo value; only the unit and the
                    // numeric argument passed to FormatLength differ.
                    if (this.IsImperial)
                    { 
                        return UnitFormatHelper.FormatLength(this.DistanceToGo, Unit_Length.Feet, 1, UnitFormatHelper.OutputType.ShortUnit, true);
                    }
                    else
                    {
                        return UnitFormatHelper.FormatLength(this.DistanceToGo, Unit_Length.Meter, 2, UnitFormatHelper.OutputType.ShortUnit, true);
                    }
                }
            }
        }
        public string BearingToGoFormatted
        {
            get
            {
                // Shares the unset test with DistanceToGoFormatted through the -1 sentinel.
                if (this.BearingToGo == -1)
                    return "?";
                else
                {
                    return CoordinateFormatHelper.DDToDMS(this.BearingToGo, "", "", 0);
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Starts with a no-op handler, so OnPropertyChanged can invoke the event without a null
        /// check even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        #endregion

        private void OnPropertyChanged(string propertyName)
        {
            // The sender is always this instance, and the name is the plain property name that
            // bindings match against.
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
