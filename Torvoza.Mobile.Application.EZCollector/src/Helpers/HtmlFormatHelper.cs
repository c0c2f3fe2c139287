/*
 * Builds HTML text for a collected geographic feature: a short popup for one vertex on a map, and
 * a full standalone page for sharing a feature. Both public methods follow the same steps. They
 * apply a datum shift to a location, subtract the antenna height to get an ellipsoid height, and
 * derive an optional mean-sea-level height from a geoid grid. They then pass the values to
 * CoordinateFormatHelper to get labelled coordinate strings in the current mapping. The sharing
 * page also walks the feature's form definition to decide which attributes appear and in what
 * order. Each attribute row is rendered by the private helper, which turns media attributes into
 * links against an API server.
 */
using System.Text;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Grid;
using Torvoza.Common.Location;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.IValueConverters;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Include.Unit;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Torvoza.Common.SVG;

namespace Torvoza.Mobile.Application.EZCollector.Helpers
{
    /// <summary>
    /// Stateless helper: every member is static and nothing is kept between calls, so the methods
    /// can be called in any order.
    /// </summary>
    internal class HtmlFormatHelper
    {
        /// <summary>
        /// Returns the popup markup for vertex vertexIndex of featureLocation, or an empty string
        /// when there is no location or the index is past the end. The markup holds coordinate
        /// rows, an optional source row for points, the total length for lines and polygons, and
        /// the area for polygons.
        /// </summary>
        public static string CreateHtmlPopupForLocation(LocationDefinition featureLocation, int vertexIndex, PresentationDefinition presentationDefinition, GeoidGridAbstract geoidManager = null)
        {
            // The only guards are a null location and an index at or past Locations.Count;
            // presentationDefinition is dereferenced further down without a null check.
            if (featureLocation == null || vertexIndex >= featureLocation.Locations.Count)
            {
                return "";
            }
            LocationItem locationItem = featureLocation.Locations[vertexIndex];
            GeometryType geometryType = featureLocation.Geometry;
            // Coordinates are displayed from the shifted position; the raw position is still read
            // later for the geoid lookup and for the ellipsoid-height test.
            DatumShiftUtility datumShiftUtility = new DatumShiftUtility(locationItem, featureLocation.DatumShiftLatLonH);
            var shiftedPosition = datumShiftUtility.GetShiftedPosition();
            string htmlString = "<div onclick='map.closePopup()'>";
            // Lengths switch to feet for both Imperial and USSurvey, while the height unit below
            // switches only for Imperial.
            Unit_Length lengthUnit = Unit_Length.Meter;
            if (presentationDefinition.MeasureUnit == MeasureUnitDefinition.Imperial || presentationDefinition.MeasureUnit == MeasureUnitDefinition.USSurvey)
            {
                lengthUnit = Unit_Length.Feet;
            }

            // Antenna height is removed so the height refers to the ground mark, e.g. a shifted
            // height of 50.0 m with a 2.0 m antenna gives 48.0 m.
            double ellipsoidHeight = shiftedPosition.EllipsoidHeightM - locationItem.AntennaHeightM;
            // Precision rises with position quality: 4 by default, 3 for user-placed points, and 5
            // when post-processed data is present. The PP check runs last, so a user point with
            // non-empty PP data gets 5.
            int decimalPlacesToUse = 4;
            if (locationItem.Source == LocationSource.User)
            {
                decimalPlacesToUse = 3;
            }
            if (locationItem.Position.PP != null && !locationItem.Position.PP.Empty)
            {
                decimalPlacesToUse = 5;
            }

            double? mslHeight = null;
            if (geoidManager != null)
            {
                // The geoid lookup uses the unshifted latest latitude and longitude, not the
                // shifted ones used for display.
                double? undulation = geoidManager.GetUndulation(locationItem.Position.Latest.LatitudeDD, locationItem.Position.Latest.LongitudeDD);
                if (undulation != null)
                {
                    // Orthometric height is the ellipsoid height minus the undulation, e.g. 48.0 m
                    // minus 30.5 m gives 17.5 m. If the grid returns null for this spot, mslHeight
                    // stays null and its row is left out.
                    mslHeight = ellipsoidHeight - undulation;
                }
            }

            var heightUnit = Unit_Length.Meter;
            if (presentationDefinition.HeightUnit == MeasureUnitDefinition.Imperial)
            {
                heightUnit = Unit_Length.Feet;
            }

            var formattedCoordinates = CoordinateFormatHelper.GetFormattedCoordinatesForCurrentMapping(shiftedPosition.LatitudeDD, shiftedPosition.LongitudeDD, ellipsoidHeight, mslHeight,
                heightUnit, decimalPlacesToUse, true);

            htmlString += $"<label>{TextUtils.AddColon(formattedCoordinates.LatitudeOrXLabel)} {formattedCoordinates.LatitudeOrXValue}</label><br>";
            htmlString += $"<label>{TextUtils.AddColon(formattedCoordinates.LongitudeOrYLabel)} {formattedCoordinates.LongitudeOrYValue}</label><br>";
            // Height rows appear only when the raw latest ellipsoid height is non-zero; a stored
            // height of exactly 0 hides both height rows, even when an MSL value could be
            // computed.
            if (locationItem.Position.Latest.EllipsoidHeightM != 0)
            {
                htmlString += $"<label>{TextUtils.AddColon(formattedCoordinates.EllHeightLabel)} {formattedCoordinates.EllHeightValue}</label><br>";
                if (mslHeight != null)
                {
                    htmlString += $"<label>{TextUtils.AddColon(formattedCoordinates.MSLHeightLabel)} {formattedCoordinates.MSLHeightValue}</label><br>";
                }
            }
            // Double quotes in the text built so far become &quot; entities. Rows appended after
            // this line are not passed through the replacement.
            htmlString = htmlString.Replace("\"", "&quot;");
            // A source row is written only for point geometry whose source is not Deviecs or
            // Unknown. Any other source value left unmatched by the switch produces an empty
            // source text.
            if (geometryType == GeometryType.Point && locationItem.Source != LocationSource.Deviecs && locationItem.Source != LocationSource.Unknown)
            {
                string source = "";
                switch (locationItem.Source)
                {
                    case LocationSource.GNSSExternal:
                        source = Language.Collecting_Source_GNSSExternal;
                        break;
                    case LocationSource.GNSSInternal:
                        source = Language.Collecting_Source_GNSSInternal;
                        break;
                    case LocationSource.Imported:
                        source = Language.Collecting_Source_Imported;
                        break;
                    case LocationSource.User:
                        source = Language.Collecting_Source_User;
                        break;
                }
                htmlString += string.Format("<label>{0}&nbsp;&nbsp;{1}</label><br>", Language.Geometry_Source, source);
            }

            if (geometryType == GeometryType.Line || geometryType == GeometryType.Polygon)
            {
                // Path length and area are recomputed from the current vertices before they are
                // read, so the popup reflects edits made since the last computation.
                featureLocation.ComputePathLenghAndArea();

                var lengthText = UnitFormatHelper.FormatLength(featureLocation.PathLengthM, lengthUnit, 2,
                    UnitFormatHelper.OutputType.ShortUnit, false, false);
                htmlString += string.Format("<label>{0}&nbsp;&nbsp;{1}</label><br>", TextUtils.AddColon(Language.Geometry_TotalLength), lengthText);
            }
            if (geometryType == GeometryType.Polygon)
            {
                // The presentation's area setting is cast directly to Unit_Area, so the two enums
                // must share numeric values. The -1 passed as precision is handed to FormatArea as
                // is.
                Unit_Area areaUnit = (Unit_Area)presentationDefinition.AreaUnit;
                var areaText = UnitFormatHelper.FormatArea(featureLocation.AreaM2, areaUnit, -1, UnitFormatHelper.OutputType.ShortUnit, false);
                htmlString += string.Format("<label>{0}&nbsp;&nbsp;{1}</label><br>", TextUtils.AddColon(Language.Geometry_TotalArea), areaText);
                htmlString += "</div>";
            }


            return htmlString;
        }


        /// <summary>
        /// Produces a complete HTML document describing a feature for sharing. The document has a
        /// symbol and title, the first-vertex position with a Google Maps search button, and the
        /// attribute values in form order.
        /// </summary>
        public static string CreateHtmlForFeatureToShare(FeatureItem featureToShare, PresentationDefinition presentationDefinition, GeoidGridAbstract geoidManager = null, string htmlTemplate = "", string clientGUID = "", string apiServer="")
        {
            // A caller-supplied template is used only if it contains the {body} placeholder;
            // otherwise the built-in page with {script}, {style} and {body} slots is used.
            if (htmlTemplate == "" || !htmlTemplate.Contains("{body}"))
            {
                htmlTemplate = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD HTML 4.01 Transitional//EN"">
<html>
<head>
<meta http-equiv=""Content-Type"" content=""text/html charset=UTF-8"" />
<script>
{script}
</script>
<style>
{style}
</style>
</head>
<body>
{body}
</body>
</html>";
            }

            // Inline CSS for the definition lists that hold positions and attributes; it is
            // substituted into the {style} slot at the end.
            string style = @"   dt {font-weight: bold;}
    dl, dd { font-size: .9rem; text-indent: 20px;}
    dd { margin-bottom: 1em; text-indent: 0px;}
    p { font-size: .9rem;font-weight: bold; text-indent: 20px;}";

            StringBuilder body = new StringBuilder();
            body.Append("<div style=\"vertical-align:middle\">\n");
            // The feature class symbology is rendered as inline SVG at size 20 and placed beside
            // the HTML-encoded class name in the heading.
            var svg = SVGSymbolGenerator.GenerateSVGContent(featureToShare.FeatureClass.Symbology, 0, 20, false, RGBCubeTypeEnum.None, null);
            body.Append(svg + "\n");
            body.Append(($"<h1 style=\"display:inline-block; vertical-align:middle;\">{WebUtility.HtmlEncode(featureToShare.FeatureClass.Name)}</h1>\n"));
            body.Append("</div>\n");

            Unit_Length heightUnit = Unit_Length.Meter;
            if (presentationDefinition.HeightUnit == MeasureUnitDefinition.Imperial)
            {
                heightUnit = Unit_Length.Feet;
            }

            // The whole position section, including the map button, is skipped for a feature with
            // no locations; only the attributes are written then.
            if (featureToShare.LocationObject.Locations.Count > 0)
            {
                var firstLocation = featureToShare.LocationObject.Locations[0];
                var positionToUse = firstLocation.Position.Latest;
                DatumShiftUtility datumShiftUtility = new DatumShiftUtility(firstLocation, featureToShare.LocationObject.DatumShiftLatLonH);
                var shiftedPosition = datumShiftUtility.GetShiftedPosition();
                // Same height derivation as the popup: shifted ellipsoid height minus antenna
                // height, then minus the geoid undulation looked up at the unshifted position when
                // the grid has a value.
                double ellipsoidHeight = shiftedPosition.EllipsoidHeightM - firstLocation.AntennaHeightM;
                double? mslHeight = null;
                if (geoidManager != null)
                {
                    double? undulation = geoidManager.GetUndulation(positionToUse.LatitudeDD, positionToUse.LongitudeDD);
                    if (undulation != null)
                    {
                        mslHeight = ellipsoidHeight - undulation;
                    }
                }

               

                // Shared pages always use 5 decimal places, unlike the popup's quality-dependent
                // precision.
                var formattedCoordinates = CoordinateFormatHelper.GetFormattedCoordinatesForCurrentMapping
                    (shiftedPosition.LatitudeDD, shiftedPosition.LongitudeDD, ellipsoidHeight, mslHeight, heightUnit, 5, 
                        false);
                // Lines and polygons are labelled as first-vertex positions, because only
                // Locations[0] is reported.
                if (featureToShare.LocationObject.Geometry == GeometryType.Line ||
                    featureToShare.LocationObject.Geometry == GeometryType.Polygon)
                {
                    body.Append($"<h2>{Language.Geometry_Position_FirstVertex}</h2>\n");
                }
                else
                {
                    body.Append($"<h2>{Language.Geometry_Position}</h2>\n");
                }
                body.Append("<dl>\n");
                body.Append($"<dt>{formattedCoordinates.LatitudeOrXLabel}</dt>\n<dd>{formattedCoordinates.LatitudeOrXValue}</dd>\n");
                body.Append($"<dt>{formattedCoordinates.LongitudeOrYLabel}</dt>\n<dd>{formattedCoordinates.LongitudeOrYValue}</dd>\n");
                // As in the popup, height rows depend on the raw latest ellipsoid height being
                // non-zero.
                if (positionToUse.EllipsoidHeightM != 0)
                {
                    body.Append($"<dt>{formattedCoordinates.EllHeightLabel}</dt>\n<dd>{formattedCoordinates.EllHeightValue}</dd>\n");
                    if (mslHeight != null)
                    {
                        body.Append($"<dt>{formattedCoordinates.MSLHeightLabel}</dt>\n<dd>{formattedCoordinates.MSLHeightValue}</dd>\n");
                    }
                }
                body.Append($"<dt>{Language.MainSettings_Item_Mapping}</dt>\n<dd>{formattedCoordinates.MappingName}</dd>\n");

                // The length and area shown here are read as stored on the location object; no
                // recomputation is called in this method. Formatting goes through the value
                // converters with the presentation's measure and area units as the converter
                // parameter.
                if (featureToShare.LocationObject.Geometry == GeometryType.Line ||
                    featureToShare.LocationObject.Geometry == GeometryType.Polygon)
                {
                    LengthFormattedConverter lengthFormattedConverter = new LengthFormattedConverter();
                  
                    var totalLength = (string)lengthFormattedConverter.Convert(featureToShare.LocationObject.PathLengthM,
                        null, presentationDefinition.MeasureUnit, CultureInfo.CurrentCulture);
                    body.Append($"<dt>{Language.Geometry_TotalLength}</dt>\n<dd>{totalLength}</dd>\n");
                    if (featureToShare.LocationObject.Geometry == GeometryType.Polygon)
                    {
                        AreaWithUnitConverter areaWithUnitConverter = new AreaWithUnitConverter();
                        var totalArea = (string)areaWithUnitConverter.Convert(featureToShare.LocationObject.AreaM2, null, presentationDefinition.AreaUnit, CultureInfo.CurrentCulture);
                        body.Append($"<dt>{Language.Geometry_TotalArea}</dt>\n<dd>{totalArea}</dd>\n");
                    }
                }
                else
                {
                    // Points report where their single location came from, converted to display
                    // text by the position-source converter.
                    ConverterPositionSource converterPositionSource = new ConverterPositionSource();
                    var positionSource = (string) converterPositionSource.Convert(
                        featureToShare.LocationObject.Locations[0].Source, null, null,
                        CultureInfo.CurrentCulture);
                    body.Append($"<dt>{Language.Geometry_Source}</dt>\n<dd>{positionSource}</dd>\n");
                    
                }

                body.Append("</dl>\n");

                // The button submits a GET form to Google Maps search with api=1 and the query set
                // to the raw latest latitude and longitude.
                body.Append("<form method=\"get\" action=\"https://www.google.com/maps/search/\" target=\"_blank\">\n");
                body.Append("<input type=\"hidden\" name=\"api\" value=\"1\" />\n");
                // The invariant culture keeps a dot as the decimal separator, e.g. 48.5,11.25. A
                // culture using decimal commas would make the comma between latitude and longitude
                // ambiguous.
                body.Append(FormattableString.Invariant($"<input type=\"hidden\" name=\"query\" value=\"{positionToUse.LatitudeDD},{positionToUse.LongitudeDD}\" />\n"));
                body.Append($"<input type=\"submit\" value=\"{Language.Alert_Html_GoogleMaps}\" style=\"height:2em;font-size:1.5em\"/>\n");
                body.Append("</form>\n");
            }

            body.Append($"<h2>{Language.Collecting_Attributes_Title}</h2>\n");
            body.Append("<dl>\n");

            // With a form, its node order drives the output and hidden attributes are dropped.
            // Without one, every entry in AttributesList is written in list order.
            if (featureToShare.FeatureClass.HasForm)
            {
                foreach (FormNodeDefinition formNode in featureToShare.FeatureClass.Form)
                {
                    if (formNode.Format == NodeFormat.Header)
                    {
                        body.Append($"<h3>{WebUtility.HtmlEncode(formNode.Header.Text)}</h3>\n");
                    }                    
                    else if (formNode.Format == NodeFormat.Attribute)
                    {
                        // Form nodes refer to attributes by ID. A node whose ID has no matching
                        // item in AttributesList writes nothing.
                        AttributeItem attributeItem =
                            featureToShare.AttributesList.FirstOrDefault(x => x.Id == formNode.Attribute.AttributeID);
                        if (attributeItem != null)
                        {
                            if (attributeItem.AttrDef.Hidden == false)
                            {
                                body.Append(GetHtmlStringForAttribute(attributeItem, apiServer, clientGUID, featureToShare.FeatureClass.FeatureClassID, presentationDefinition));
                            }
                        }
                    }
                    else if (formNode.Format == NodeFormat.Conditional)
                    {
                        // Inactive conditional nodes are skipped entirely, so neither branch
                        // appears.
                        if (formNode.Conditional.Active)
                        {
                            // A conditional with no condition items counts as true, so only its
                            // true branch is shown.
                            bool _show = true;
                            if (formNode.Conditional.ConditionItems!=null && formNode.Conditional.ConditionItems.Count>0)
                            {
                                var ifCondition = ConditionalEvaluator.EvaluateCondition(formNode.Conditional.ConditionItems, featureToShare.AttributesList);
                                // When the evaluator returns null, the loop moves to the next form
                                // node and neither branch is written.
                                if (ifCondition == null)
                                {
                                    continue;
                                }

                                _show = ifCondition.Value;
                            }

                            if (formNode.Conditional.HasConditionTrueNodes && _show)
                            {
                                // Branch nodes are checked for an attribute first, then a header.
                                // Nodes that carry neither are skipped, so nested conditionals
                                // inside a branch are not expanded.
                                foreach (FormNodeDefinition trueNode in formNode.Conditional.ConditionTrueNodes)
                                {
                                    if (trueNode.Attribute != null)
                                    {
                                        AttributeItem attributeItem =
                                            featureToShare.AttributesList.FirstOrDefault(
                                                x => x.Id == trueNode.Attribute.AttributeID);
                                        if (attributeItem != null)
                                        {
                                            if (attributeItem.AttrDef.Hidden == false)
                                            {
                                                body.Append(GetHtmlStringForAttribute(attributeItem, apiServer, clientGUID, featureToShare.FeatureClass.FeatureClassID, presentationDefinition));
                                            }
                                        }
                                    }
                                    else if (trueNode.Header != null)
                                    {
                                        body.Append($"<h3>{WebUtility.HtmlEncode(trueNode.Header.Text)}</h3>\n");
                                    }
                                }
                            }

                            if (formNode.Conditional.HasConditionFalseNodes && !_show)
                            {
                                // Mirrors the true branch for conditions that evaluated to false,
                                // with the same attribute-first, header-second handling.
                                foreach (FormNodeDefinition falseNode in formNode.Conditional.ConditionFalseNodes)
                                {
                                    if (falseNode.Attribute != null)
                                    {
                                        AttributeItem attributeItem =
                                            featureToShare.AttributesList.FirstOrDefault(
                                                x => x.Id == falseNode.Attribute.AttributeID);
                                        if (attributeItem != null)
                                        {
                                            if (attributeItem.AttrDef.Hidden == false)
                                            {
                                                body.Append(GetHtmlStringForAttribute(attributeItem, apiServer, clientGUID, featureToShare.FeatureClass.FeatureClassID, presentationDefinition));
                                            }
                                        }
                                    }
                                    else if (falseNode.Header != null)
                                    {
                                        body.Append($"<h3>{WebUtility.HtmlEncode(falseNode.Header.Text)}</h3>\n");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (AttributeItem attributeItem in featureToShare.AttributesList)
                {
                    body.Append(GetHtmlStringForAttribute(attributeItem, apiServer, clientGUID, featureToShare.FeatureClass.FeatureClassID, presentationDefinition));
                    
                }
            }

            body.Append("</dl>\n");

            // Body is substituted last, so placeholder-like text inside attribute values is never
            // replaced. The {script} slot is always emptied.
            return htmlTemplate.Replace("{script}", "").Replace("{style}", style).Replace("{body}", body.ToString());
        }

        /// <summary>
        /// Renders one attribute as a dt/dd pair. Empty values get the localized empty text;
        /// pictures, videos and sounds become links built from apiServer, clientGUID, the feature
        /// class ID passed in as formId, and the stored value. Any other format shows its encoded
        /// presentation text.
        /// </summary>
        private static string GetHtmlStringForAttribute(AttributeItem attributeItem, string apiServer, string clientGUID, int formId, PresentationDefinition presentationDefinition)
        {
            var name = WebUtility.HtmlEncode(attributeItem.Name);
            // The emptiness test uses the presentation-formatted value, so it runs before the
            // media format checks and an empty media attribute shows the empty text rather than a
            // link.
            if (attributeItem.GetAttributeValueAsStringToPresent(presentationDefinition)=="")
            {
                return $"<dt>{name}</dt>\n<dd>{Language.Collecting_Attribute_Empty}</dd>\n";
            }
            else if (attributeItem.AttrDef.Format == AttributeFormat.Picture)
            {
                // The URL is built by plain concatenation, so apiServer needs a trailing slash
                // before "v2/Photo". Picture and video IDs use the raw value (presentation null),
                // while sound uses the presentation-formatted one. The whole URL is HTML-encoded
                // because it is placed inside attribute quotes.
                var url = WebUtility.HtmlEncode(String.Format("{0}v2/Photo?Id={1}.{2}.{3}", apiServer, clientGUID, formId, attributeItem.GetAttributeValueAsStringToPresent(null)));
                var html = string.Format(" <a href=\"{0}\"><img alt=\"{1}\" src=\"{2}\" width=\"256\"></a>", url, Language.Alert_Html_ClickDownload, url);
                return $"<dt>{name}</dt>\n<dd>{html}</dd>\n";
            }
            else if (attributeItem.AttrDef.Format == AttributeFormat.Video)
            {
                var url = WebUtility.HtmlEncode(String.Format("{0}v2/Video?Id={1}.{2}.{3}", apiServer, clientGUID, formId, attributeItem.GetAttributeValueAsStringToPresent(null)));
                // The video element lists one MP4 source, with the not-supported text shown by
                // browsers that cannot play it, followed by a download link to the same URL.
                var html = string.Format(@"<video id=""videoPlayer"" width=""256"" controls><source src=""{0}"" type=""video/mp4"">{1}</video></a>", url, Language.Alert_Html_VideoNotSupported);
                html += string.Format(@"<br><a href=""{0}"" id=""fallbackLink"">{1}</video></a>", url, Language.Alert_Html_ClickDownload);
                return $"<dt>{name}</dt>\n<dd>{html}</dd>\n";
            }
            else if (attributeItem.AttrDef.Format == AttributeFormat.Sound)
            {
                var url = WebUtility.HtmlEncode(String.Format("{0}v2/Sound?Id={1}.{2}.{3}", apiServer, clientGUID, formId, attributeItem.GetAttributeValueAsStringToPresent(presentationDefinition)));
                // Audio is embedded as an MPEG source with a not-supported fallback text, and a
                // separate download link below it points to the same URL.
                var html = string.Format(@"<audio id=""audioPlayer"" style=""width: 100%; height: 50px; margin-bottom: 75px;"" controls><source src=""{0}"" type=""audio/mpeg"">{1}</audio>", url, Language.Alert_Html_SoundNotSupported);
                html += string.Format(@"<br><a href=""{0}"" id=""fallbackLink"">{1}</a>", url, Language.Alert_Html_ClickDownload);
                return $"<dt>{name}</dt>\n<dd>{html}</dd>\n";
            }
            else
            {
                // Plain attributes have both name and value HTML-encoded, so markup characters in
                // user data are shown as text.
                return $"<dt>{name}</dt>\n<dd>{WebUtility.HtmlEncode(attributeItem.GetAttributeValueAsStringToPresent(presentationDefinition))}</dd>\n";
            }
        }
    }


}
