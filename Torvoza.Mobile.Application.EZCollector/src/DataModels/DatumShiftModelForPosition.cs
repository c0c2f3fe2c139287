/*
 * Caches the datum shift offset near a position so it is not recomputed for every fix. SetModel
 * installs the shift parameters and flags a recompute; UpdateDatumShift, called with each new
 * location, recalculates only when NeedsUpdate says so and stores latitude, longitude and height
 * differences. The Get*DatumShift methods return those differences, or 0 when no shift applies.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Common.RefSys;
using DotSpatial.Projections;
using Torvoza.Common.Geodesy;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    class DatumShiftModelForPosition
    {
        /// <summary>
        /// Set by SetModel and cleared when UpdateDatumShift recalculates, so a new model is
        /// applied at the next location even without movement.
        /// </summary>
        private bool modelChange = false;
        private double thresholdInMeters = 10000.0;
        private LocationItem referenceLocation;
        private DatumShiftModel datumShiftModel;
        private DatumShiftHelperExtended datumShiftHelper;
        /// <summary>
        /// Holds differences (shifted minus original), not a position; null when no shift applies.
        /// </summary>
        internal PositionItem DatumShiftLatLonH { get; private set; }

        internal void SetModel(DatumShiftModel model)
        {
            this.datumShiftModel = model;
            if (model != null)
            {
                datumShiftHelper = new DatumShiftHelperExtended(datumShiftModel.Parameters);
            }
            else
            {
                datumShiftHelper = null;
            }
            modelChange = true;
        }

        internal DatumShiftModel GetModel()
        {
            return datumShiftModel;
        }

        internal bool NeedsUpdate(LocationItem newLocation)
        {
            // The first location, or one after a model change, always triggers a recompute.
            if (referenceLocation == null || modelChange)
            {
                return true;
            }

            // Crossing between an area needing a shift and one that does not forces a recompute
            // regardless of distance.
            if (NeedsShift(newLocation) != NeedsShift(referenceLocation))
            {
                return true;
            }


            // Otherwise a recompute is needed only after moving more than thresholdInMeters (10
            // km) from the location the cached offset was computed at.
            return DistanceCalculator.DistanceBetweenPoints(
                        newLocation.Position.Latest.LatitudeDD, newLocation.Position.Latest.LongitudeDD,
                        referenceLocation.Position.Latest.LatitudeDD, referenceLocation.Position.Latest.LongitudeDD) > thresholdInMeters;
        }



        internal bool NeedsShift(LocationItem locationToCheck)
        {
            return DatumShiftHelperExtended.NeedsShift(locationToCheck, locationToCheck.Position.Latest);
        }


        /// <summary>
        /// Returns true only when a new offset was computed; a recompute that clears the offset and
        /// a skipped recompute both return false. The reference location moves on every recompute.
        /// </summary>
        internal bool UpdateDatumShift(LocationItem newLocation)
        {
            if(NeedsUpdate(newLocation))
            {
                referenceLocation = newLocation;
                modelChange = false;
                if (NeedsShift(referenceLocation) && datumShiftHelper != null)
                {
                    var shiftedLocation = datumShiftHelper.Shift(referenceLocation, referenceLocation.Position.Latest);

                    // Example: a latitude of 46.00000 shifted to 46.00012 stores 0.00012 in
                    // LatitudeDD.
                    DatumShiftLatLonH = new PositionItem()
                    {
                        LatitudeDD = shiftedLocation.LatitudeDD - referenceLocation.Position.Latest.LatitudeDD,
                        LongitudeDD = shiftedLocation.LongitudeDD - referenceLocation.Position.Latest.LongitudeDD,
                        EllipsoidHeightM = shiftedLocation.EllipsoidHeightM - referenceLocation.Position.Latest.EllipsoidHeightM
                    };

                    return true;
                }
                else
                {
                    DatumShiftLatLonH = null;
                }
            }
            return false;
        }
        /// <summary>
        /// Yields 0.0 when no offset is cached, so callers can add it unconditionally.
        /// </summary>
        internal double GetLatitudeDatumShift()
        {
            return DatumShiftLatLonH?.LatitudeDD ?? 0.0;
        }

        internal double GetLongitudeDatumShift()
        {
            return DatumShiftLatLonH?.LongitudeDD ?? 0.0;
        }
    }
}
