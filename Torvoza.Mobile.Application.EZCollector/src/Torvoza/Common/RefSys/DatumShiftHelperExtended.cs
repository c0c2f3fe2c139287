/*
 * Applies the Helmert shift to collected positions. Only positions from an internal or external
 * GNSS source that are post-processed or RT solutions are shifted. The epoch comes from the
 * location's GNSS time, or failing that its timestamp.
 */
using System;

using Torvoza.Common.GNSS;
using Torvoza.Common.Location;

namespace Torvoza.Common.RefSys
{
	class DatumShiftHelperExtended:DatumShiftHelper
	{
		internal DatumShiftHelperExtended(DatumShiftParams Params)
			: base(Params)
		{
		}

		/// <summary>
		/// Prefers a valid, non-empty GNSS start time over the text timestamp. Years outside
		/// 1980–2080 give null, which makes the base class fall back to the parameters' RefYear.
		/// </summary>
		private static DateTime? GetRef(LocationItem loc)
		{
			DateTime? dtRef = null;
			if (loc.GNSSTime != null && !loc.GNSSTime.Empty && loc.GNSSTime.Valid)
				dtRef = GNSSTimeConverter.GNSS2UTC(new GNSSTime(loc.GNSSTime.Start));
			else if (!string.IsNullOrWhiteSpace(loc.TimeStamp))
				dtRef = loc.TimeStampAsDateTime;

			if (dtRef.HasValue)
			{
				if (dtRef.Value.Year < 1980 || dtRef.Value.Year > 2080)
					dtRef = null;
			}
			return dtRef;
		}

		internal static bool NeedsShift(LocationItem Location, PositionItem itemToShift)
		{
			if (Location.Source != LocationSource.GNSSExternal && Location.Source != LocationSource.GNSSInternal)
				return false;

			if (itemToShift.PostProcessed)
				return true;

			if (itemToShift.SolutionType == LocationSolutionType.RT)
				return true;

			return false;
		}

		/// <summary>
		/// Reports true as soon as any location's latest position needs a shift. An empty list
		/// gives false.
		/// </summary>
		internal static bool NeedsShift(LocationDefinition Location)
		{
			foreach (LocationItem itm in Location.Locations)
			{
				if (NeedsShift(itm, itm.Position.Latest))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the same instance untouched when no shift applies. Otherwise it returns a copy,
		/// so the input position is never modified.
		/// </summary>
		internal PositionItem Shift(LocationItem Location, PositionItem itemToShift)
		{
			if (!NeedsShift(Location, itemToShift))
				return itemToShift;

			PositionItem newPosition = new PositionItem(itemToShift);

			// If the base shift returns null, the copy keeps the original coordinates.
			DatumShiftResult shift = Shift(itemToShift.LongitudeDD, itemToShift.LatitudeDD, itemToShift.EllipsoidHeightM, GetRef(Location));
			if (shift != null)
			{
				newPosition.LatitudeDD = shift.LatDD;
				newPosition.LongitudeDD = shift.LonDD;
				newPosition.EllipsoidHeightM = shift.Hgt;
			}

			return newPosition;
		}

	}
}
