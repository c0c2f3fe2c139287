/*
 * Holds a captured feature's geometry as an ordered list of vertex records, along with a cached
 * path length and area, an NFC write record and a format version, and is serialized to both XML
 * and JSON. UpgradeVersion migrates loaded data, and the Valid getter runs it before checking
 * shape rules, so reading Valid can rewrite sources, drop duplicated real-time positions and raise
 * Version. PathLengthM and AreaM2 are stored values: the factories take them as arguments, and
 * CalculatePathLenghAndArea recomputes them from each vertex's latest position. GetAttributeValue
 * returns these and per-point quality fields as boxed values, where null means the attribute does
 * not apply or is absent. Geometry and GeometryText mirror each other so the enum is written as
 * text.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Geodesy;
using Newtonsoft.Json;

namespace Torvoza.Common.Location
{
    [Serializable()]
	public class LocationDefinition
	{
		#region Locations

        /// <summary>
		/// Store one or more locations and/or LocationDefinition.
		/// The last location in the collection is the latest.
		/// </summary>
		private readonly Collection<LocationItem> locations = new Collection<LocationItem>();

        /// <summary>
        /// The getter returns the same collection instance and there is no setter, so callers add
        /// and remove vertices in place, and XML deserialization fills this list rather than
        /// replacing it.
        /// </summary>
        [XmlArray("Locations")]
        [XmlArrayItem("Location", typeof(LocationItem))]
        public Collection<LocationItem> Locations { get { return this.locations; } }

		#endregion

		#region NFCWrite

		/// <summary>
		/// Storage for NFC write operation.
		/// </summary>
		[XmlElement]
        public NFCWriteDefinition NFCWrite { get; set; } = new NFCWriteDefinition();

		/// <summary>
		/// Variable de-serialization trick.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public bool NFCSpecified
		{
			get
			{
				// True only when an NFC write record exists and carries a non-blank UTC timestamp.
				return this.NFCWrite != null && !string.IsNullOrWhiteSpace(this.NFCWrite.DateTimeUTC);
			}
		}
		#endregion

		#region Version

		/// <summary>
		/// Version 1: 2017 Apr fw 2.x upgrade
		/// Version 2: Aug 2017, fw 2.6  PDOP removed from whole position top level to RT and PP.
		/// Version 3: Apr 2019, fw 4.6  LocationSource, LocationSolutionSource
		/// Version 4: Juin 2020, fw 5.0 Removed vertex position duplication
		/// </summary>
		private const int locationVersion = 4;

		/// <summary>
		/// Version.
		/// </summary>
		[XmlAttribute("Ver"), JsonProperty("Ver")]
		public int Version { get; set; } = locationVersion;
			
		/// <summary>
		/// Upgrade the version to current if the object has been loaded from an older file format.
		/// </summary>
		public void UpgradeVersion()
		{
			// A legacy Src value on the first vertex means the data still uses the obsolete source
			// enum, so Version is forced to 1 and every migration step below runs, even if Ver
			// claimed a newer format.
			if (this.Locations.Count > 0 && this.Locations[0].ObsoleteSource != LocationObsoleteSource.None)
			{
				this.Version = 1;
			}
			else if (this.Version >= locationVersion)
			{
				// The format is already current or newer, so nothing is migrated and Version keeps
				// its stored value.
				return;
			}

			// Versions 1 and 2 kept the source and the solution type in obsolete enums. Both are
			// mapped into the new enums and then reset to None, which also stops the legacy Src
			// attribute from being written.
			if (this.Version < 3)
			{
				foreach (LocationItem location in Locations)
				{
					switch (location.ObsoleteSource)
					{
						// Append one level to old source GNSS and POI
						case LocationObsoleteSource.Manual:
						case LocationObsoleteSource.Auto:
							// Manual and Auto are split by whether a GNSS time span was recorded.
							// For example, an Auto vertex with a null or empty GNSSTime becomes
							// POI, while one with a GNSS time span becomes GNSSInternal. Obsolete
							// sources not listed here leave Source unchanged.
							location.Source = (location.GNSSTime == null || location.GNSSTime.Empty) ? LocationSource.POI : LocationSource.GNSSInternal;
							break;

						case LocationObsoleteSource.SHPImport:
							location.Source = LocationSource.Imported;
						break;

						case LocationObsoleteSource.User:
							location.Source = LocationSource.User;
						break;

					}
					location.ObsoleteSource = LocationObsoleteSource.None;

					// Copy fsolution source to new enum
					if (location.Position.RT != null)
                    {
						// None, GNSS and DGNSS all collapse to RT, and User has no equivalent, so
						// it becomes None. Only the RT position is migrated; any PP position is
						// left as it is.
						switch (location.Position.RT.ObsoleteSolutionType) {
							case LocationObsoleteSolutionType.None:
							case LocationObsoleteSolutionType.GNSS:
							case LocationObsoleteSolutionType.DGNSS:
								location.Position.RT.SolutionType = LocationSolutionType.RT;
                            break;
							case LocationObsoleteSolutionType.PPFixed:
								location.Position.RT.SolutionType = LocationSolutionType.PPFixed;
							break;
							case LocationObsoleteSolutionType.PPFloat:
								location.Position.RT.SolutionType = LocationSolutionType.PPFloat;
							break;
							case LocationObsoleteSolutionType.PPPSR:
								location.Position.RT.SolutionType = LocationSolutionType.PPPSR;
							break;
							case LocationObsoleteSolutionType.User:
								location.Position.RT.SolutionType = LocationSolutionType.None;
							break;
						};
						location.Position.RT.ObsoleteSolutionType = LocationObsoleteSolutionType.None;
					}
				}
			}

			// CleanUp all VxPos with zero Dur and a valid PP or RT position.
			if (this.Version < 4)
            {
				// Version 3 data still holds duplicated vertex positions, and Pack removes them
				// for lines and polygons.
				this.Pack();
            }

			// Version is set last, so a later call returns early at the version check unless the
			// first vertex still carries a legacy source.
			this.Version = locationVersion;
		}

		/// <summary>
		/// Remove Vertex position duplication.
		/// </summary>
		public void Pack()
        {
			// Only for lines and polygon
			if (this.Geometry == GeometryType.Line || this.Geometry == GeometryType.Polygon)
			{
				// Each vertex has its Duration and ValidPositionsCount zeroed, and drops its RT
				// position when it also has a non-empty PP one. Points keep these values, which
				// GetAttributeValue reports.
				foreach (LocationItem rec in this.Locations)
				{
					rec.PackVertices();
				}
			}
		}

		/// <summary>
		/// <para>
		/// A location must pass the test below to pass validation.
		/// </para>
		/// <para>
		/// - Geometry must not be none.
		/// - Locations must pass individual tests per item too.
		/// </para>
		/// </summary>
		[XmlIgnore,JsonIgnore]
		public bool Valid
		{
			get
			{
				// Upgrade before any test
				UpgradeVersion();
				// Shape rules depend on the geometry, and Unknown skips them, so it is judged by
				// its vertices alone. For example, a polygon with 3 vertices, length 120 and area
				// 0 fails the area test before its vertex count is checked.
				switch (this.Geometry)
				{
					case GeometryType.Unknown:
						break;

					case GeometryType.Polygon:
						if (this.AreaM2 <= 0.0)
						{
							return false;
						}
						if (this.PathLengthM <= 0.0)
						{
							return false;
						}
						if (locations.Count < 3)
						{
							return false;
						}
						break;

					case GeometryType.Line:
						if (this.PathLengthM <= 0.0)
						{
							return false;
						}
						if (locations.Count < 2)
						{
							return false;
						}
						break;

					case GeometryType.Point:
						if (locations.Count != 1)
						{
							return false;
						}
						break;

					case GeometryType.None:
					default:
						// None, and any value outside the handled cases, is never valid.
						return false;
				}

				// Every vertex must pass its own check, so one failing item fails the whole
				// definition. An Unknown geometry with no vertices passes.
				foreach (LocationItem item in locations)
				{
					if (!item.Valid)
					{
						return false;
					}
				}

				return true;
			}
		}
		#endregion

        #region DatumShiftLatLonH

        /// <summary>
        /// Latitude, longitude and ellipsoid level for a specific datum.
        /// Only available to point location.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public PositionItem DatumShiftLatLonH { get; set; }

        #endregion

		#region GetAttributeValue
		/// <summary>
		/// Get the attribute value for a particular metadata enum.
		/// Depending on the location type, different result will be returned.
		/// </summary>
		/// <param name="metaType">Type of attribute to get</param>
		/// <returns>Returned value can be one of: double, string or null.</returns>
		public object GetAttributeValue(MetadataInfo metaType)
		{
			// Quality attributes come only from the single vertex of a point. Latest returns the
			// PP position when it is non-empty, otherwise the RT one, which may itself be null.
			PositionItem position = null;
			if (this.Geometry == GeometryType.Point && this.locations.Count == 1)
			{
				position = this.locations[0].Position.Latest;
			}

			// Results are boxed doubles, ints, strings or enum values depending on the case. Zero
			// readings, and for some fields negative ones, are reported as null rather than as a
			// number.
			switch (metaType)
			{
				case MetadataInfo.Area:
					if (this.Geometry != GeometryType.Polygon)
					{
						return null;
					}
					return this.AreaM2;

				case MetadataInfo.Duration:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					// A zero or negative duration is reported as absent.
					if (locations[0].Duration <= 0)
					{
						return null;
					}
					return locations[0].Duration;

				case MetadataInfo.Length:
					if (this.Geometry != GeometryType.Line && this.Geometry != GeometryType.Polygon)
					{
						return null;
					}
					return this.PathLengthM;

				case MetadataInfo.PDOP:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.DOPS == null || position.DOPS.Empty)
					{
						return null;
					}
					return position.DOPS.PDOP;

				case MetadataInfo.HDOP:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.DOPS == null || position.DOPS.Empty)
					{
						return null;
					}
					return position.DOPS.HDOP;

				case MetadataInfo.HorizontalAccuracy:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.HorizontalAccuracyM == 0)
					{
						return null;
					}
					return position.HorizontalAccuracyM;

				case MetadataInfo.SatCount:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.NumberOfSatellites <= 0)
					{
						return null;
					}
					return position.NumberOfSatellites;

				case MetadataInfo.StartDateTime:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (this.locations.Count != 1)
					{
						return null;
					}
					// The raw timestamp string is returned, and it can be empty.
					return locations[0].TimeStamp;

				case MetadataInfo.StdDevHgt:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.StdDev == null || position.StdDev.EllipsoidHeightM == 0)
					{
						return null;
					}
					return position.StdDev.EllipsoidHeightM;

				case MetadataInfo.StdDevLat:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.StdDev == null || position.StdDev.LatitudeM == 0)
					{
						return null;
					}
					return position.StdDev.LatitudeM;

				case MetadataInfo.StdDevLon:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					if (position.StdDev == null || position.StdDev.LongitudeM == 0)
					{
						return null;
					}
					return position.StdDev.LongitudeM;

				case MetadataInfo.VerticesCount:
					if (this.Geometry != GeometryType.Line && this.Geometry != GeometryType.Polygon)
					{
						return null;
					}
					if (locations.Count <= 0)
					{
						return null;
					}
					return locations.Count;

				case MetadataInfo.AntennaHeightM:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					// Antenna height applies only to points from an internal or external GNSS
					// source; any other source returns null.
					if (locations[0].Source != LocationSource.GNSSExternal && locations[0].Source != LocationSource.GNSSInternal)
                    {
						return null;
                    }
					return locations[0].AntennaHeightM;

				case MetadataInfo.ValidPositionsCount:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					if (locations[0].ValidPositionsCount <= 0)
					{
						return null;
					}
					return locations[0].ValidPositionsCount;

				case MetadataInfo.SolutionType:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (position == null)
					{
						return null;
					}
					// There is no emptiness test here, so the latest position's solution type is
					// returned as it is.
					return position.SolutionType;

				case MetadataInfo.Source:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					return locations[0].Source;

				// Offset support ///////////////////////////////////////////

				case MetadataInfo.OffsetDistance:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					if (locations[0].Position.Offset == null || locations[0].Position.Offset.Empty)
					{
						return null;
					}
					// An offset with zero distance counts as empty, so it yields null for both
					// distance and bearing.
					return locations[0].Position.Offset.Distance;

				case MetadataInfo.OffsetBearing:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					if (locations.Count != 1)
					{
						return null;
					}
					if (locations[0].Position.Offset == null || locations[0].Position.Offset.Empty)
					{
						return null;
					}
					return locations[0].Position.Offset.BearingTrueNorthDD;

				// NFC support /////////////////////////////////////////////////

				case MetadataInfo.NFCWriteDateTime:
					if (this.Geometry != GeometryType.Point)
					{
						return null;
					}
					// Only the geometry is checked, so the timestamp string is returned even when
					// it is blank.
					return NFCWrite.DateTimeUTC;
			}

			// Any MetadataInfo value not handled above yields null.
			return null;
		}
		#endregion

		public LocationDefinition() { }

		public LocationDefinition(GeometryType type)
		{
			this.Geometry = type;
		}

		/// <summary>
		/// Copies the geometry, the cached length and area, and the version, and copies each vertex
		/// through LocationItem's copy constructor so the new list holds its own items. A null
		/// source gives a default empty definition.
		/// </summary>
		public LocationDefinition(LocationDefinition copy)
		{
			if (copy != null)
			{
				this.Geometry = copy.Geometry;
				this.PathLengthM = copy.PathLengthM;
				this.AreaM2 = copy.AreaM2;
				this.Version = copy.Version;

				foreach (LocationItem item in copy.Locations)
				{
					this.Locations.Add(new LocationItem(item));
				}
			}
		}

		#region Geometry

		/// <summary>
		/// Backing fields for the Geometry/GeometryText pair; each setter updates both.
		/// </summary>
		private GeometryType geometry;

		private string geometryText;
		[XmlAttribute("Geometry"), JsonProperty("Geometry")]
		public string GeometryText
		{
			get
			{
				return geometryText;
			}

			set
			{
				// Equal text returns early, so it is not parsed again.
				if (geometryText == value)
				{
					return;
				}

				geometryText = value;

				// Enum.TryParse is case-sensitive, and text that does not parse sets Geometry to
				// Unknown.
				if (!Enum.TryParse(value, out geometry))
				{
					this.Geometry = GeometryType.Unknown;
				}
			}
		}

		[XmlIgnore, JsonIgnore]
		public GeometryType Geometry
		{
			get
			{
				return geometry;
			}

			set
			{
				if (geometry == value)
				{
					return;
				}

				geometry = value;
				// Keeps the serialized text in step with the enum; for example, setting Polygon
				// writes "Polygon".
				geometryText = value.ToString();
			}
		}
		#endregion

		#region Factory Methods

		public static LocationDefinition CreatePoint()
		{
			return new LocationDefinition(GeometryType.Point);
		}

		/// <summary>
		/// The length is stored as given, not computed; ComputePathLenghAndArea derives it from the
		/// vertices.
		/// </summary>
		public static LocationDefinition CreateLine(double pathLengthM)
		{
			return new LocationDefinition(GeometryType.Line)
			{
				PathLengthM = pathLengthM,
			};
		}

		public static LocationDefinition CreatePolygon(double pathLengthM, double areaM2)
		{
			return new LocationDefinition(GeometryType.Polygon)
			{
				PathLengthM = pathLengthM,
				AreaM2 = areaM2,
			};
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Path length in meter.
		/// </summary>
		[XmlAttribute("Length"), JsonProperty("Length")]
		public double PathLengthM { get; set; }

		/// <summary>
		/// Variable de-serialization trick.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public bool PathLengthMSpecified
		{
			get
			{
				// The XmlSerializer Specified convention writes Length only for lines and
				// polygons.
				return this.Geometry == GeometryType.Line || this.Geometry == GeometryType.Polygon;
			}
		}

		/// <summary>
		/// Area as square meter.
		/// </summary>
		[XmlAttribute("Area"), JsonProperty("Area")]
		public double AreaM2 { get; set; }

		/// <summary>
		/// Variable de-serialization trick.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public bool AreaM2Specified
		{
			get
			{
				// Area is written only for polygons.
				return this.Geometry == GeometryType.Polygon;
			}
		}

		#endregion

		#region Static Methods

		internal static void CalculatePathLenghAndArea(LocationDefinition LocationObject)
		{
			// Points and Unknown geometries keep their stored length and area.
			bool computeLineArea = LocationObject.Geometry == GeometryType.Polygon || LocationObject.Geometry == GeometryType.Line;
			bool isPolygon = LocationObject.Geometry == GeometryType.Polygon;

			if (!computeLineArea)
			{
				return;
			}

			double totalDist = 0;
			double totalAreaM2 = 0;
			// Each step adds the distance from vertex i-1 to vertex i using their latest
			// positions, so every vertex needs a non-null Latest. For example, 4 vertices give 3
			// segments.
			for (int i = 1; i < LocationObject.Locations.Count; i++)
			{
				totalDist += DistanceCalculator.DistanceBetweenPoints(
								LocationObject.Locations[i].Position.Latest.LatitudeDD,
								LocationObject.Locations[i].Position.Latest.LongitudeDD,
								LocationObject.Locations[i - 1].Position.Latest.LatitudeDD,
								LocationObject.Locations[i - 1].Position.Latest.LongitudeDD);

				// Area is built from one signed term per edge, so a polygon with fewer than 3
				// vertices gets an area of 0.
				if (isPolygon && LocationObject.Locations.Count > 2)
				{
					totalAreaM2 += DistanceCalculator.AreaBetweenPointsAndYAxis(
									LocationObject.Locations[i].Position.Latest.LatitudeDD,
									LocationObject.Locations[i].Position.Latest.LongitudeDD,
									LocationObject.Locations[i - 1].Position.Latest.LatitudeDD,
									LocationObject.Locations[i - 1].Position.Latest.LongitudeDD);
				}
			}

			if (isPolygon && LocationObject.Locations.Count > 2)
			{
				// Closes the ring: the edge from the last vertex back to the first is added to
				// both length and area. The points are passed in the same current-then-previous
				// order the loop uses, and the absolute value below removes the sign that winding
				// direction gives.
				totalDist += DistanceCalculator.DistanceBetweenPoints(
								LocationObject.Locations[LocationObject.Locations.Count - 1].Position.Latest.LatitudeDD,
								LocationObject.Locations[LocationObject.Locations.Count - 1].Position.Latest.LongitudeDD,
								LocationObject.Locations[0].Position.Latest.LatitudeDD,
								LocationObject.Locations[0].Position.Latest.LongitudeDD);

				totalAreaM2 += DistanceCalculator.AreaBetweenPointsAndYAxis(
								LocationObject.Locations[0].Position.Latest.LatitudeDD,
								LocationObject.Locations[0].Position.Latest.LongitudeDD,
								LocationObject.Locations[LocationObject.Locations.Count - 1].Position.Latest.LatitudeDD,
								LocationObject.Locations[LocationObject.Locations.Count - 1].Position.Latest.LongitudeDD);

				// Fix reverse clockwise direction if drawing anti-clockwise ok but makes the result always positive.
				totalAreaM2 = Math.Abs(totalAreaM2);
			}

			// Round results
			LocationObject.PathLengthM = Math.Round(totalDist, 3);

			// A line keeps its previous AreaM2. A polygon's area, like the length above, is
			// rounded to 3 decimal places, so 12.34567 becomes 12.346.
			if (isPolygon)
			{
				LocationObject.AreaM2 = Math.Round(totalAreaM2, 3);
			}
		}

		/// <summary>
		/// Instance shortcut that recomputes and stores this definition's length and area.
		/// </summary>
		internal void ComputePathLenghAndArea()
		{
			CalculatePathLenghAndArea(this);
		}
		#endregion
	}
}
