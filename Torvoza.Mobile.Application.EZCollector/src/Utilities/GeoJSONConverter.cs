/*
 * Turns collected feature locations and form definitions into GeoJSON text for display.
 * CoordinatesListToGeoJSONGeometry assembles geometry JSON by hand from longitude/latitude/height
 * items. FeatureToGeoJSON builds GeoJSON.Net objects through CreateGeoJsonFeature,
 * CreateGeoJsonGeometry and CreateGeoJsonPosition, which datum-shifts each location, and then
 * serializes them with Newtonsoft. FormListToJSON separately produces one symbology object keyed
 * by form ID.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Common.SVG;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GeoJSON.Net.Geometry;
using GeoJSON.Net.Feature;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    static class GeoJSONConverter
    {
        /// <summary>
        /// Returns an empty string when the item count doesn't fit the type: Point needs exactly
        /// one item, Line two or more, Polygon three or more. Any other GeometryType also yields an
        /// empty string.
        /// </summary>
        public static string CoordinatesListToGeoJSONGeometry(List<LatLonHItem> CoordList, GeometryType GeomType)
        {
            StringBuilder coord = new StringBuilder();
            string firstCoord = "";
            string GeoJSonString = "";
            int index = 0;
            foreach (LatLonHItem l in CoordList)
            {
                // Invariant culture keeps '.' as the decimal separator whatever the device locale.
                // Longitude comes first, as GeoJSON requires. For example, lon 7.5, lat 46.25 and
                // height 500 give "[7.50000000,46.25000000,500.000]".
                coord.Append(string.Format(CultureInfo.InvariantCulture, "[{0:0.00000000},{1:0.00000000},{2:0.000}]", l.LongitudeDegree, l.LatitudeDegree, l.EllipsoidalHeight));
                // Captured before any comma is appended, so firstCoord is exactly the first
                // bracketed triple and can close the polygon ring.
                if (index == 0) firstCoord = coord.ToString();
                if (index < CoordList.Count - 1) coord.Append(",");
                index++;
            }

            switch (GeomType)
            {
                case GeometryType.Point:
                    if (CoordList.Count == 1)
                    {
                        GeoJSonString = @"{ ""type"": ""Point"",""coordinates"":" + coord.ToString() + "}";
                    }
                    break;
                case GeometryType.Line:
                    if (CoordList.Count > 1)
                    {
                        GeoJSonString = @"{ ""type"": ""LineString"",""coordinates"":[" + coord.ToString() + "]}";
                    }
                    break;
                case GeometryType.Polygon:
                    if (CoordList.Count > 2)
                    {
                        // The polygon is one ring closed by repeating the first position, so items
                        // A, B, C become [[A,B,C,A]].
                        GeoJSonString = @"{ ""type"": ""Polygon"",""coordinates"":[[" + coord.ToString() + "," + firstCoord + "]]}";
                    }
                    break;
            }
            return GeoJSonString;
        }

        /// <summary>
        /// Any exception thrown inside yields an empty string, as does an empty location list whose
        /// geometry is none of Point, Line or Polygon.
        /// </summary>
        public static string FeatureToGeoJSON(FeatureItem FeatureToConvert, bool convertPolygonToPolyline = false)
        {
            bool emptyCoordinates = false;
            Feature feature = null;
            try
            {
                // With no locations, placeholder shapes are built at the minimum GeoJSON.Net
                // accepts: two positions for a line, and a closed four-position ring for a
                // polygon. Their coordinates are blanked after serialization. The point
                // placeholder is not blanked, so it serializes at 0,0.
                if (FeatureToConvert.LocationObject.Locations.Count == 0)
                {
                    // Setup point default position
                    if (FeatureToConvert.LocationObject.Geometry == GeometryType.Point)
                    {
                        feature = new Feature(new Point(new Position(0, 0)), null, null);
                    }
                    // Setup line default position
                    else if (FeatureToConvert.LocationObject.Geometry == GeometryType.Line || (FeatureToConvert.LocationObject.Geometry == GeometryType.Polygon && convertPolygonToPolyline))
                    {
                        feature = new Feature(new LineString(new List<Position>() { new Position(0, 0), new Position(0, 0) }), null, null);
                        emptyCoordinates = true;
                    }
                    // Setup polygon default position
                    else if (FeatureToConvert.LocationObject.Geometry == GeometryType.Polygon)
                    {
                        LineString lineString = new LineString(new List<Position>()
                            {
                                new Position(0, 0),
                                new Position(0, 1),
                                new Position(1, 1),
                                new Position(0, 0)
                            });
                        feature = new Feature(new Polygon(new List<LineString>() { lineString }), null, null);
                        emptyCoordinates = true;
                    }
                }
                else
                {
                    // Converting to a polyline keeps the ring open, without the closing repeat of
                    // the first position that CreateGeoJsonGeometry adds.
                    if (FeatureToConvert.LocationObject.Geometry == GeometryType.Polygon && convertPolygonToPolyline)
                    {
                        List<Position> positions = new List<Position>();
                        foreach (LocationItem li in FeatureToConvert.LocationObject.Locations)
                        {
                            positions.Add(CreateGeoJsonPosition(li, FeatureToConvert.LocationObject.DatumShiftLatLonH));
                        }
                        feature = new Feature(new LineString(positions), null, null);
                    }
                    else
                    {
                        feature = CreateGeoJsonFeature(FeatureToConvert.LocationObject);
                    }
                }

                if (feature == null)
                {
                    return string.Empty;
                }

                // The feature GUID and feature class ID travel as the properties "id" and
                // "formid".
                feature.Properties.Add("id", FeatureToConvert.FeatureGUID);
                feature.Properties.Add("formid", FeatureToConvert.FeatureClassID);

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(feature);

                // serialize emptyCoordinates if needed
                if (emptyCoordinates)
                {
                    // The greedy .* stretches the match from the coordinates key to the last ']'
                    // followed by '}'. That whole span is swapped for an empty array, and the
                    // geometry's closing brace is kept.
                    string oldCoordinates = Regex.Match(json, "\"coordinates\".*]\\s*}").Value;
                    return json.Replace(oldCoordinates, "\"coordinates\":[]}");
                }

                return json;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string FormListToJSON(IEnumerable<FeatureDefinition> FormList)
        {
			// JObject.Add throws on a duplicate property name, so two forms with the same
			// FeatureClassID make this method throw. Nothing here catches that exception.
			JObject symbology = new JObject();
			foreach (FeatureDefinition fd in FormList)
			{
				JObject s = new JObject();
				s.Add("visible", fd.Visible);
				// Icon scale, shape, SVG and anchors are written only for point forms. Line and
				// polygon forms get just visible, stroke and fill.
				if (fd.Geometry == GeometryType.Point)
				{
					s.Add("iconScale", fd.Symbology.Shape.Scale);
					s.Add("iconShape", fd.Symbology.Shape.DrawForm.ToString().ToLowerInvariant());

					s.Add("svgSource", SVGSymbolGenerator.GenerateSVGContent(fd.Symbology, 0, 0, false, RGBCubeTypeEnum.None));

					// Pins and pie slices get fixed anchor values of 0 or 1, set only on the axes
					// listed. Any other draw form gets no anchor keys.
					switch (fd.Symbology.Shape.DrawForm)
					{
						case ShapeDrawFormEnum.Pin1:
						case ShapeDrawFormEnum.Pin2:
							{
								s.Add("iconAnchorY", 1);
								break;
							}
						case ShapeDrawFormEnum.PieSlice1Of6:
							{
								s.Add("iconAnchorX", 0);
								s.Add("iconAnchorY", 1);
								break;
							}
						case ShapeDrawFormEnum.PieSlice2Of6:
							{
								s.Add("iconAnchorX", 0);
								break;
							}
						case ShapeDrawFormEnum.PieSlice3Of6:
							{
								s.Add("iconAnchorX", 0);
								s.Add("iconAnchorY", 0);
								break;
							}
						case ShapeDrawFormEnum.PieSlice4Of6:
							{
								s.Add("iconAnchorX", 1);
								s.Add("iconAnchorY", 0);
								break;
							}
						case ShapeDrawFormEnum.PieSlice5Of6:
							{
								s.Add("iconAnchorX", 1);
								break;
							}
						case ShapeDrawFormEnum.PieSlice6Of6:
							{
								s.Add("iconAnchorX", 1);
								s.Add("iconAnchorY", 1);
								break;
							}

					}
                }
                if (fd.Symbology.HasStroke)
                {
                    // JObject.FromObject serializes the stroke settings with Newtonsoft's default
                    // serializer.
                    s.Add("stroke", JObject.FromObject(fd.Symbology.Stroke));
                }
                if (fd.Symbology.HasFill)
                {
                    s.Add("fill", JObject.FromObject(fd.Symbology.Fill));
                }

                symbology.Add(fd.FeatureClassID.ToString(), s);
			}
			// Formatting.None emits compact JSON with no whitespace.
			return symbology.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns null for None and for any geometry type not listed here. A Feature built from
        /// that null geometry still serializes.
        /// </summary>
        public static IGeometryObject CreateGeoJsonGeometry(LocationDefinition locationObject)
        {
            switch (locationObject.Geometry)
            {
                case GeometryType.None:
                    break;
                case GeometryType.Point:
                {
                    // Only the first location is used, and an empty list throws
                    // ArgumentOutOfRangeException.
                    return new Point(CreateGeoJsonPosition(locationObject.Locations[0], locationObject.DatumShiftLatLonH));
                }
                case GeometryType.Line:
                    {
                        List<IPosition> positions = new List<IPosition>();
                        foreach (LocationItem locationItem in locationObject.Locations)
                        {
                            Position currentPosition = CreateGeoJsonPosition(locationItem, locationObject.DatumShiftLatLonH);
                            positions.Add(currentPosition);
                        }

                        return new LineString(positions);
                            
                    }
                case GeometryType.Polygon:
                    {
                        List<IPosition> positions = new List<IPosition>();
                        foreach (LocationItem locationItem in locationObject.Locations)
                        {
                            Position currentPosition = CreateGeoJsonPosition(locationItem, locationObject.DatumShiftLatLonH);
                            positions.Add(currentPosition);
                        }

                        // Close polygon
                        Position firstPosition = CreateGeoJsonPosition(locationObject.Locations[0], locationObject.DatumShiftLatLonH);
                        positions.Add(firstPosition);

                        // The polygon is built as a single outer ring with no holes.
                        return new Polygon(new List<LineString>()
                        {
                            new LineString(positions)
                        });
                    }
            }
            return null;
        }

        private static Position CreateGeoJsonPosition(LocationItem locationItem, PositionItem datumShiftLatLonH)
        {
            // Each location gets its own DatumShiftUtility, all built from the definition's one
            // shared shift.
            DatumShiftUtility datumShiftUtility = new DatumShiftUtility(locationItem, datumShiftLatLonH);
            PositionItem shiftedPosition = datumShiftUtility.GetShiftedPosition();

            // A null shifted position falls back to 0, 0, 0. GeoJSON.Net's Position takes latitude
            // first but writes longitude first in the JSON.
            return new Position(shiftedPosition?.LatitudeDD ?? 0, shiftedPosition?.LongitudeDD ?? 0, shiftedPosition?.EllipsoidHeightM ?? 0);
        }

        public static Feature CreateGeoJsonFeature(LocationDefinition locationObject)
        {
            IGeometryObject geometry = CreateGeoJsonGeometry(locationObject);
            return new Feature(geometry);
        }
    }
}
