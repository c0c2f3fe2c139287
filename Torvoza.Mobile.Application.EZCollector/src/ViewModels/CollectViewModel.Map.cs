using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Library.geojson_vt_csharp;
using Torvoza.Common.Location;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Library.AudioRecorder;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.SimpleAudioPlayer;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using System.Net;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    internal partial class CollectViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so every CollectViewModel instance shares this one lock object.
        /// </summary>
        private static readonly object m_GeometryStatusLabelLock = new Object();

        // Stands for the map while no page runs it (m_JS is null): the commands are dropped, so that "await" never meets a null task
        private static readonly IJavaSriptCommand s_NoMap = new NoMapJavaScriptCommand();

        /// <summary>
        /// Null-object implementation of the map command interface, used by every "m_JS ?? s_NoMap"
        /// call in this class.
        /// </summary>
        private class NoMapJavaScriptCommand : IJavaSriptCommand
        {
            /// <summary>
            /// Ignores the command and OnlyIfVisible, and returns an already completed task holding
            /// false, so callers awaiting it continue at once.
            /// </summary>
            public Task<bool> EvalJavaScriptCommand(string Command, bool OnlyIfVisible = false) => Task.FromResult(false);
        }

        /// <summary>
        /// When the current feature is not collecting from GNSS, resuming resets GNSSAvailable to
        /// false. During a GNSS capture the flag is left unchanged.
        /// </summary>
        public override void OnResume()
        {
            if (!CollectingStatusCurrentFeature.IsCollectingGNSS)
                GNSSAvailable = false;
        }

        /// <summary>
        /// Divides the ticks by TicksPerSecond as a double, rounds, and multiplies back. For
        /// example, 10:15:30.4 gives 10:15:30 and 10:15:30.6 gives 10:15:31. Math.Round defaults to
        /// round-half-to-even, so exactly .5 goes to the even second. The new DateTime is built
        /// from ticks alone, so its Kind is Unspecified whatever dt's Kind was.
        /// </summary>
        private DateTime RoundDateTimeToNearestSecond(DateTime dt)
        {
            var roundedTicks = (long)(Math.Round(dt.Ticks / (double)TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond);
            return new DateTime(roundedTicks);
        }

        /// <summary>
        /// Stops each of the two alarm players only if it is currently playing, so calling this
        /// while both are silent does nothing.
        /// </summary>
        private void ShutUpAlarms()
        {
            if(alarmPlayerNoGNSS.IsPlaying)
            {
                alarmPlayerNoGNSS.Stop();
            }
            if(alarmPlayerBadQuality.IsPlaying)
            {
                alarmPlayerBadQuality.Stop();
            }
        }

        /// <summary>
        /// Acts only when the GNSS receiver is connected through the network. The display change is
        /// posted to the main thread. On iOS during a GNSS capture the screen is kept on. In any
        /// other case, including a capture on another platform, it is switched off only when the
        /// driver type's numeric value is below 100. At 100 or above the current setting is left
        /// alone.
        /// </summary>
        public void CheckWiFiIOSCase()
        {
            // Manage screen always on when collecting with WiFi
            if (AppSettings.GNSS.ConnectedThrough == GNSSDriverConnectionType.ceNetwork)
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (CollectingStatusCurrentFeature.IsCollectingGNSS && Device.RuntimePlatform == Device.iOS)
                    {
                        DeviceDisplay.KeepScreenOn = true;
                    }
                    else if ((int)AppSettings.GNSS.DriverType < 100)
                    {
                        DeviceDisplay.KeepScreenOn = false;
                    }
                });
        }

        /// <summary>
        /// Full refresh of the map's feature layer for the selected project. Form definitions for
        /// all feature classes are always sent. Features, vector tiles, the feature being collected
        /// and conditional fills are sent only when the project has tagged features. Each step is
        /// awaited before the next, except the tile-server notice inside LoadVectorTiles.
        /// </summary>
        public async Task AddFeaturesOnMap(bool withFitAll = false)
        {
            string formsJson = GeoJSONConverter.FormListToJSON(Manager.MySelectedProject.FeatureClassesList);
            // A null or empty TagCollection clears every feature from the page and sends only the
            // forms, so the page still knows the symbology. No labels, tiles or fills are sent in
            // this case.
            if (Manager.MySelectedProject.TagCollection == null ||
                Manager.MySelectedProject.TagCollection.Count() == 0)
            {
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand("deleteAllFeatures()");
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addForms({formsJson})");
            }
            else
            {
                // The two calls differ only in the last argument, which is true on iOS and false
                // on every other platform. withFitAll is passed through as a JavaScript boolean
                // literal.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addFeaturesForProject({Manager.MySelectedProject.ID.ToString()},{formsJson}, {(withFitAll ? "true" : "false")}, true)");
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addFeaturesForProject({Manager.MySelectedProject.ID.ToString()},{formsJson}, {(withFitAll ? "true" : "false")}, false)");
                }

                // Vector tiles are built only off iOS. The work runs on the thread pool because it
                // opens the project database and tiles the whole feature collection.
                if (Device.RuntimePlatform != Device.iOS)
                {
                    await Task.Run(() =>
                    {
                        LoadVectorTiles(Manager.MySelectedProject.ID);
                    });
                }

                // In collect mode, the feature being edited is sent again after the reload,
                // together with its active vertex marker and, for a nested feature, the enclosing
                // feature.
                if (IsInCollectMode)
                {
                    // GeoJsonGeometry is embedded in the command right below, so it is regenerated
                    // from the current locations first.
                    CurrentFeature.SerializeGeoJson();
                    // Runs on the thread pool because the HTML popup for a vertex is built
                    // synchronously. The task is awaited, so the conditional symbology step below
                    // always runs after these commands were issued.
                    await Task.Run(async () =>
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setFeatureToAddOrEdit(\"{CurrentFeature.FeatureGUID}\",{CurrentFeature.GeoJsonGeometry})");

                        // The marker is placed only when the feature has at least one location and
                        // the status reports its CurrentVertexIndex as valid for this feature.
                        if (CurrentFeature.LocationObject.Locations.Count > 0 &&
                                CollectingStatusCurrentFeature.IsValidVertexIndex(CurrentFeature))
                        {

                            // Arguments are the quoted GUID, the vertex index, the edit-geometry
                            // flag as a JavaScript boolean, and the popup HTML placed inside
                            // double quotes.
                            string command = $"setVertexMarker(\"{CurrentFeature.FeatureGUID}\",{CollectingStatusCurrentFeature.CurrentVertexIndex},{( CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false" )},\"{HtmlFormatHelper.CreateHtmlPopupForLocation( CurrentFeature.LocationObject, CollectingStatusCurrentFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager )}\")";
                            await (m_JS ?? s_NoMap).EvalJavaScriptCommand(command);
                        }
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"centerMapOnFeature(\"{CurrentFeature.FeatureGUID}\")");
                        // For a nested feature, MyFeature is tracked by
                        // CollectingStatusMainFeature, and its geometry and marker are pushed the
                        // same way.
                        if (IsNestedFeature)
                        {
                            MyFeature.SerializeGeoJson();
                            await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setFeatureToAddOrEdit(\"{MyFeature.FeatureGUID}\",{MyFeature.GeoJsonGeometry})");
                            // Here the index is checked directly against MyFeature's location
                            // count. For example, with 4 locations, indexes 0 to 3 pass. The
                            // edit-mode flag is still read from CollectingStatusCurrentFeature.
                            if (MyFeature.LocationObject.Locations.Count > 0 &&
                                 CollectingStatusMainFeature.CurrentVertexIndex < MyFeature.LocationObject.Locations.Count)
                            {
                                string command = $"setVertexMarker(\"{MyFeature.FeatureGUID}\",{CollectingStatusMainFeature.CurrentVertexIndex},{( CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false" )},\"{HtmlFormatHelper.CreateHtmlPopupForLocation( MyFeature.LocationObject, CollectingStatusMainFeature.CurrentVertexIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager )}\")";
                                await (m_JS ?? s_NoMap).EvalJavaScriptCommand(command);
                            }
                        }
                    });
                }
                // Runs for every feature of the project, since no feature or form filter is given.
                await AddConditionalSymbology();
            }
        }

        /// <summary>
        /// Adds or replaces a single feature on the page. Labels follow if map labels are enabled,
        /// and that feature's conditional fill is applied if it has one.
        /// </summary>
        public async Task AddFeatureOnMap(FeatureItem featureToAdd, bool withZoomToFeature = false)
        {
            // Refreshes GeoJsonGeometry from the feature's locations before it is read.
            featureToAdd.SerializeGeoJson();
            // The GUID and geometry are read once into locals. All commands below therefore use
            // these values even if featureToAdd's properties are reassigned during the awaits.
            string featureGuid = string.Copy(featureToAdd.FeatureGUID);
            string geoJsonGeometry = string.Copy(featureToAdd.GeoJsonGeometry);
            //Let's remove it first
            await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"deleteFeature(\"{featureGuid}\")");

            // Deleting by GUID first means that adding a feature already on the map replaces it
            // instead of drawing a second copy.
            await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addFeatures({geoJsonGeometry})");

            // Centering is optional and happens only after the feature exists on the page.
            if (withZoomToFeature)
            {
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"centerMapOnFeature(\"{featureGuid}\")");
            }
            if (AppSettings.MapLabelsVisibility)
            {
                await AddLabelsToMap(featureGuid);
            }
            // Only fills whose condition matches this feature are sent. A feature with no matching
            // condition gets no command here.
            await AddConditionalSymbology(featureGuid);
        }

        /// <summary>
        /// Pushes the feature being collected, a marker on its last vertex, its popup, centering
        /// and an optional icon. Nothing awaits the task, so the method returns before any command
        /// is sent. The caller cannot observe the order relative to its own later commands, or any
        /// failure.
        /// </summary>
        private void SetFeatureToAddOrEditOnMap(string featureSvg = null)
        {
            // this is done in a background thread because CreateHtmlPopup is synchronous and does not belong on the main thread
            Task.Run(async () =>
            {
                CurrentFeature.SerializeGeoJson();
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setFeatureToAddOrEdit(\"{CurrentFeature.FeatureGUID}\",{CurrentFeature.GeoJsonGeometry})");

                if (CurrentFeature.LocationObject.Locations.Count > 0)
                {
                    // The marker always goes on the newest vertex. For example, with 3 locations
                    // the index is 2.
                    int lastLocationIndex = ( CurrentFeature.LocationObject.Locations.Count - 1 );
                    string command = $"setVertexMarker(\"{CurrentFeature.FeatureGUID}\",{lastLocationIndex},{( CollectingStatusCurrentFeature.EditGeometryMode ? "true" : "false" )},\"{HtmlFormatHelper.CreateHtmlPopupForLocation( CurrentFeature.LocationObject, lastLocationIndex, Manager.MySelectedProject.ProjectParameters.Presentation, Manager.MySelectedProject.GeoidManager )}\")";
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand(command);

                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"centerMapOnFeature(\"{CurrentFeature.FeatureGUID}\")");
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand("showVertexPopup()");
                    // The icon is replaced only when a conditional fill override is set on the
                    // feature and the caller supplied SVG text. Otherwise the default marker icon
                    // is kept.
                    if (CurrentFeature.SymbolFillOverride != null && featureSvg != null)
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setVertexMarkerIcon({CurrentFeature.FeatureClassID},\"{featureSvg}\")");
                    }
                }
            });
        }

        /// <summary>
        /// Applies a changed definition of one form. Only that form's JSON is sent. Attributes of
        /// matching features in CurrentFeatureList are reread, fills are recomputed for that form
        /// only, and the list is reloaded. Labels are then resent for all features, and the capture
        /// settings are refreshed.
        /// </summary>
        private async Task ChangeFormInMap(int formId)
        {
            string formsJson = GeoJSONConverter.FormListToJSON(Manager.MySelectedProject.FeatureClassesList.Where(x => x.FeatureClassID == formId));
            await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"changeForm({formsJson})");
            foreach( var featureItem in CurrentFeatureList )
            {
                if( featureItem.FeatureClassID == formId )
                {
                    // Rereads the attributes so the symbology evaluation below sees values under
                    // the changed form definition.
                    featureItem.DeserializeAttributes();
                }
            }
            await AddConditionalSymbology(null, formId);
            LoadFeaturesInList();

            if (AppSettings.MapLabelsVisibility)
            {
                await AddLabelsToMap(null);
            }
            // The capture settings come from CurrentFeature's own class, not from formId. Without
            // point averaging, the duration and valid-position count are both 1 and
            // UseValidObsForPosition is true. With averaging, the class's Duration and
            // ValidPositions are used, and valid-position mode depends on PointAverageType.
            CaptureDuration = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.Duration : 1;
            NbValidObsForPosition = CurrentFeature.FeatureClass.RecordingParameters.PointAverage ? CurrentFeature.FeatureClass.RecordingParameters.ValidPositions : 1;
            UseValidObsForPosition = !CurrentFeature.FeatureClass.RecordingParameters.PointAverage || CurrentFeature.FeatureClass.RecordingParameters.PointAverageType == PointAverageType.ValidPositions;
        }

        /// <summary>
        /// Builds vector tiles from the project's in-memory GeoJsonFeatureCollection, stores them
        /// on the project, then tells the page to use the project's tile server. A project with no
        /// database path returns at once.
        /// </summary>
        private void LoadVectorTiles(int projectId)
        {
            string databasePath = FileMngr.GetDatabasePathSync(projectId);
            if (databasePath == null)
                return;
            try
            {
                // Opened read-only with FullMutex. The third argument is sqlite-net's
                // storeDateTimeAsTicks flag.
                using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(databasePath,
                                                                                  SQLite.SQLiteOpenFlags.ReadOnly | SQLite.SQLiteOpenFlags.FullMutex,
                                                                                  true))
                {

                    var features = conn.Query<DataModels.FeatureItem>("select GeoJsonGeometry from Features");

                    // Tiles are generated up to zoom 22 with a simplification tolerance of 3.
                    TilesOptions options = new TilesOptions()
                    {
                        MaxZoom = 22,
                        Tolerance = 3,
                    };
                    // The tile set is replaced as a whole. If the GeoJsonVT constructor throws,
                    // the previous VectorTilesForFeatures stays in place.
                    Manager.MySelectedProject.VectorTilesForFeatures = new GeoJsonVT(Manager.MySelectedProject.GeoJsonFeatureCollection, options);

                    // Fire-and-forget, so this method can return before the page is told to switch
                    // tile servers.
                    Task.Run(async () =>
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setVectorTilesServerForProject({Manager.MySelectedProject.ID.ToString()})");
                    });
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Syncs background layers with the project's map definitions. On first load, both MBTiles
        /// and WMS layers are cleared and each offline MBTiles file is added with its metadata. On
        /// later calls, offline layers only get show or hide calls. Online WMS layers are re-sent
        /// and shown or hidden on every call.
        /// </summary>
        private async Task AddWmsAndOfflineMaps(bool firstLoad = false)
        {
            if (firstLoad)
            {
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand("deleteAllMBTiles()");
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand("deleteAllWMSTiles()");
            }

            foreach (MapDefinition map in Manager.MySelectedProject.ProjectParameters.Maps)
            {
                if (!map.AvailableOffline)
                {
                    var mapObj = new JObject();
                    mapObj["URL"] = map.WMSUrl;
                    mapObj["layer"] = map.WMSLayer;
                    mapObj["format"] = map.WMSFormat;
                    mapObj["style"] = map.WMSStyle;
                    // Invariant culture keeps the decimal point a period, for example "0.5" rather
                    // than "0,5", so the value reads back correctly as a number.
                    mapObj["opacity"] = map.Opacity.ToString(CultureInfo.InvariantCulture);
                    mapObj["tilematrixset"] = map.TileMatrixSet;
                    mapObj["encoding"] = map.Encoding;
                    // MinZoom is sent whenever set, zero included. MaxZoom is sent only when it is
                    // above zero.
                    if (map.MinZoom != null)
                    {
                        mapObj["minZoom"] = (int)map.MinZoom;
                    }
                    if (map.MaxZoom != null && map.MaxZoom > 0)
                    {
                        mapObj["maxZoom"] = (int)map.MaxZoom;
                    }
                    // Bounds are sent only for a non-empty extent, as
                    // [[minLat,minLon],[maxLat,maxLon]]. For example, latitudes 45 to 46 and
                    // longitudes -74 to -73 give [[45,-74],[46,-73]].
                    if (map.Extent_MaxLat > map.Extent_MinLat && map.Extent_MaxLon > map.Extent_MinLon)
                    {
                        var bottomLeft = new JArray();
                        var topRight = new JArray();
                        var bounds = new JArray();
                        bottomLeft.Add(new JValue(map.Extent_MinLat));
                        bottomLeft.Add(new JValue(map.Extent_MinLon));
                        topRight.Add(new JValue(map.Extent_MaxLat));
                        topRight.Add(new JValue(map.Extent_MaxLon));
                        bounds.Add(bottomLeft);
                        bounds.Add(topRight);
                        mapObj["bounds"] = bounds;
                    }
                    var wmsMap = mapObj.ToString();

                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addWMSTile({wmsMap})");

                    if (map.Visible)
                    {
                        // WMS layers are shown or hidden by their layer name, while MBTiles layers
                        // below are addressed by map Id.
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"showWMSTile('{map.WMSLayer}')");
                    }
                    else
                    {
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"hideWMSTile('{map.WMSLayer}')");
                    }
                }
                else if (firstLoad)
                {
                    // A map marked offline whose file is not found is skipped without any command.
                    IFile mbtilesFile = await FileMngr.GetLayerBinaryFile(map.Id);
                    if (mbtilesFile is null)
                        continue;

                    // These defaults (zoom 0 to 19, no bounds) stay in effect for any metadata
                    // value that is missing or cannot be read.
                    int minZoom = 0;
                    int maxZoom = 19;
                    string bounds = "";
                    string boundsMinCord = "null"; // no bounds: the map page takes the whole world
                    string boundsMaxCord = "null";
                    try
                    {
                        using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(mbtilesFile.Path, SQLite.SQLiteOpenFlags.ReadOnly | SQLite.SQLiteOpenFlags.FullMutex, true))
                        {
                            minZoom = conn.ExecuteScalar<int>("SELECT value FROM metadata WHERE name = 'minzoom'");
                            string maxZoomValue = conn.ExecuteScalar<string>("SELECT value FROM metadata WHERE name = 'maxzoom'");
                            // An unparsable or missing maxzoom keeps the default of 19.
                            if (int.TryParse(maxZoomValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMaxZoom))
                                maxZoom = parsedMaxZoom;
                            bounds = conn.ExecuteScalar<string>("SELECT value FROM metadata WHERE name = 'bounds'");
                        }
                    }
                    catch
                    {
                        // probably not a SQLite db file
                    }
                    // The metadata bounds are four comma-separated numbers, longitude before
                    // latitude, which are swapped into [lat,lon] pairs. For example,
                    // "-74,45,-73,46" gives [45,-74] and [46,-73]. Any other part count leaves
                    // both corners as null.
                    if (!string.IsNullOrEmpty(bounds))
                    {
                        var boundsSpl = bounds.Split(',');
                        if (boundsSpl.Length == 4)
                        {
                            boundsMinCord = "[" + boundsSpl[1] + "," + boundsSpl[0] + "]";
                            boundsMaxCord = "[" + boundsSpl[3] + "," + boundsSpl[2] + "]";
                        }
                    }
                    // Both addresses point at the local host. iOS uses a custom URL scheme, and
                    // other platforms use plain http.
                    string portalUrl = Device.RuntimePlatform == Device.iOS ? "onpoz://127.0.0.1/mbtiles/" : "http://127.0.0.1/mbtiles/";
                    // FormattableString.Invariant fixes the number format, so an opacity of 0.5 is
                    // written "0.50" with a period. Visibility is sent as a JavaScript boolean
                    // literal.
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand(FormattableString.Invariant($"addMBTile('{map.Id}','{portalUrl}',{map.Opacity:F2},{(map.Visible ? "true" : "false")},{minZoom},{maxZoom},{boundsMinCord}, {boundsMaxCord})"));
                }
                else if (map.Visible)
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"showMBTile('{map.Id}')");
                }
                else
                {
                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"hideMBTile('{map.Id}')");
                }
            }
        }

        /// <summary>
        /// Sends labels for all features (featureId null) or for the one feature with that GUID. A
        /// label is included only when it is not empty and its class's symbology has HasLabel set
        /// to true. Nothing is sent when no label qualifies.
        /// </summary>
        private async Task AddLabelsToMap(string featureId = null)
        {
            Dictionary<string, string> labels = new Dictionary<string, string>();
            foreach (FeatureItem fItem in Manager.MySelectedProject.TagCollection)
            {
                if (featureId == null || fItem.FeatureGUID == featureId)
                {
                    if (fItem.Label != "")
                    {
                        if (fItem.FeatureClass.Symbology?.HasLabel == true)
                        {
                            // Keyed by GUID, so the labels serialize as one JSON object mapping
                            // GUID to text.
                            labels[fItem.FeatureGUID] = fItem.Label;
                        }
                    }
                }
            }
            if (labels.Count > 0)
            {
                string jLabels = JsonConvert.SerializeObject(labels);
                // The second argument is false for a full label set and true for a single feature.
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addLabels({jLabels}, {(featureId == null ? "false" : "true")})");
            }
        }

        /// <summary>
        /// Computes conditional fills for the features matching both filters: featureId null means
        /// all features, and formId -1 means all forms. Only features whose fill condition matches
        /// are sent, and true is returned exactly when a command was sent. A feature with no match
        /// keeps any SymbolFillOverride it already had.
        /// </summary>
        private async Task<bool> AddConditionalSymbology(string featureId = null, int formId = -1)
        {
            var overrideFills = new Dictionary<string, FillDefinition>();

            foreach (var featureItem in Manager.MySelectedProject.TagCollection)
            {
                if ((featureId == null || featureItem.FeatureGUID == featureId) &&
                    (formId == -1 || formId == featureItem.FeatureClassID))
                {
                    var condFill = featureItem.FeatureClass.Symbology.ConditionalFill;
                    // An AttributeId of 0 means the class has no conditional attribute, so that
                    // feature is skipped.
                    if (condFill != null &&
                        condFill.AttributeId != 0)
                    {
                        var attribute = featureItem.AttributesList.FirstOrDefault(x => x.Id == condFill.AttributeId);
                        if (attribute != null)
                        {
                            // Conditions are tested in their listed order, and the first match
                            // wins. For example, if the first and third both match, only the first
                            // one's Fill is applied.
                            foreach (var condNode in condFill.Conditions)
                            {
                                // A null attribute value is compared as an empty string. Only a
                                // result equal to true counts as a match.
                                if (ConditionalEvaluator.EvaluateSingleCondition( attribute.AttributeValue?.ToString() ?? "", condNode.Operator, condNode.RightValue) == true)
                                {
                                    featureItem.SymbolFillOverride = condNode.Fill;
                                    overrideFills[featureItem.FeatureGUID] = condNode.Fill;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // One JSON object maps each matching GUID to its fill, sent in a single call.
            if (overrideFills.Count > 0)
            {
                string jFillOverrides = JsonConvert.SerializeObject(overrideFills);
                await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"addFillOverrides({jFillOverrides})");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a URL-encoded "command:parameters" string from the page. For example,
        /// "MapClicked:45.5,-73.6" gives command "MapClicked" and parameters "45.5,-73.6". Only the
        /// first colon splits, so the parameters may contain further colons. A string without a
        /// colon yields an empty command, which matches no case.
        /// </summary>
        private async void ExecuteCommandFromWebView(string commandLine)
        {
            string command = "";
            string parameters = "";
            commandLine = WebUtility.UrlDecode(commandLine);
            int commandEndIndex = commandLine.IndexOf(':');
            if (commandEndIndex != -1)
            {
                command = commandLine.Substring(0, commandEndIndex);
                if (commandLine.Length > commandEndIndex + 1)
                {
                    parameters = commandLine.Substring(commandEndIndex + 1);
                }
            }

            switch (command)
            {
                // A plain map tap and a tap on a feature share one path. Both are honoured only in
                // collect mode while waiting for a tap or moving a vertex.
                case "MapAndFeatureClicked":
                case "MapClicked":
                    if (IsInCollectMode &&
                        (CollectingStatusCurrentFeature.Action == CollectActionEnum.WAITING_FOR_TAP ||
                        CollectingStatusCurrentFeature.Action == CollectActionEnum.MOVING))
                    {
                        var featureGuidSnappedTo = "";
                        // Expected parameters are lat,lon, optionally followed by snapLat,snapLon
                        // and a snapped feature GUID.
                        string[] latlon = parameters.Split(',');
                        if (latlon.Length > 1)
                        {
                            if (Double.TryParse(latlon[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latClicked) &&
                                Double.TryParse(latlon[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lonClicked))
                            {
                                // The snap point replaces the tapped point only when snap mode is
                                // on, the command names a feature, and both snap coordinates
                                // parse. The page's snap marker is then moved to it.
                                if (command == "MapAndFeatureClicked" && latlon.Length > 3 && Double.TryParse(latlon[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var snapLat) &&
                                    Double.TryParse(latlon[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var snapLon) && SnapModeIsOn)
                                {
                                    latClicked = snapLat;
                                    lonClicked = snapLon;
                                    await (m_JS ?? s_NoMap).EvalJavaScriptCommand(FormattableString.Invariant($"updateSnapMarker({latClicked},{lonClicked}) "));

                                    if (latlon.Length > 4)
                                    {
                                        featureGuidSnappedTo = latlon[4];
                                    }
                                }
                                // CreateLocation takes longitude before latitude.
                                CollectingStatusCurrentFeature.CollectProgress = 1;
                                var location = LocationItem.CreateLocation(LocationSource.User, lonClicked, latClicked, 0);
                                // The timestamp is device UTC corrected by the offset measured
                                // against GNSS time.
                                var timePoint = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;
                                location.TimeStampAsDateTime = timePoint;
                                location.SessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;
                                location.Duration = 0;

                                // When snapping onto a known feature, the new vertex takes that
                                // feature's first location: position, antenna height, duration,
                                // GNSS time, session, source, timestamp and valid-position count.
                                // It therefore reproduces that recorded point.
                                if (SnapModeIsOn && featureGuidSnappedTo != "")
                                {
                                    var featureItem = Manager.MySelectedProject.TagCollection.FirstOrDefault(x => x.FeatureGUID == featureGuidSnappedTo);
                                    if (featureItem != null)
                                    {
                                        featureItem.DeserializeLocation();
                                        if (featureItem.LocationObject.Locations.Count > 0)
                                        {
                                            location.Position = featureItem.LocationObject.Locations[0].Position;
                                            location.AntennaHeightM = featureItem.LocationObject.Locations[0].AntennaHeightM;
                                            location.Duration = featureItem.LocationObject.Locations[0].Duration;
                                            location.GNSSTime = featureItem.LocationObject.Locations[0].GNSSTime;
                                            location.SessionGUID = featureItem.LocationObject.Locations[0].SessionGUID;
                                            location.Source = featureItem.LocationObject.Locations[0].Source;
                                            location.TimeStamp = featureItem.LocationObject.Locations[0].TimeStamp;
                                            location.ValidPositionsCount = featureItem.LocationObject.Locations[0].ValidPositionsCount;
                                            // The link to the snapped feature is recorded only
                                            // when that point comes from another session and
                                            // carries a non-empty GNSS time.
                                            if (location.SessionGUID != Manager.MySelectedProject.CurrentSession.SessionGUID &&
                                                location.GNSSTime != null && !location.GNSSTime.Empty)
                                            {
                                                location.SnappedOnFeatureGUID = featureGuidSnappedTo;
                                                location.SnappedOnFeatureClassId = featureItem.FeatureClassID;
                                            }

                                            if (CollectingStatusCurrentFeature.IsLineOrPolygon)
                                            {
                                                location.PackVertices();
                                            }

                                        }
                                    }
                                }

                                // While waiting for a tap the point is appended. While moving, it
                                // replaces the vertex being moved.
                                if (CollectingStatusCurrentFeature.Action == CollectActionEnum.WAITING_FOR_TAP)
                                {
                                    EditPointInFeature(CollectingEditAction.collectingAddPoint, location);
                                }
                                else if (CollectingStatusCurrentFeature.Action == CollectActionEnum.MOVING)
                                {
                                    EditPointInFeature(CollectingEditAction.collectingReplacePoint, location);
                                }

                                // The first vertex of a feature being created sets its creation
                                // time, for example "2021-03-04 14:05:09", in 24-hour format.
                                if (CurrentFeature.IsBeingCreated && CurrentFeature.LocationObject.Locations.Count == 1)
                                {
                                    CurrentFeature.CreatedUtcDateTime = timePoint.ToString("yyyy-MM-dd HH:mm:ss");
                                    CurrentFeature.UpdateCreatedTimeMetadata();
                                }
                            }
                        }
                        else
                        {
                            EditPointInFeature(CollectingEditAction.collectingNone, null);
                        }
                        // After every tap handled in collect mode, vertex dragging is switched off
                        // on the page, whatever the outcome of the edit.
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setVertexDraggableProperty(false,\"{CurrentFeature.FeatureGUID}\")");
                    }
                    break;
                // A drag replaces the vertex only while it is being moved, using the same
                // timestamp and creation-time rules as a tap.
                case "MarkerDragged":
                    if (IsInCollectMode &&
                        CollectingStatusCurrentFeature.Action == CollectActionEnum.MOVING)
                    {
                        string[] latlon = parameters.Split(',');
                        if (latlon.Length > 1 &&
                            Double.TryParse(latlon[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latMoved) &&
                            Double.TryParse(latlon[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lonMoved))
                        {
                            var timePoint = DateTime.UtcNow + Manager.UtcTimeOffsetGPSAndDevice;
                            var location = LocationItem.CreateLocation(LocationSource.User, lonMoved, latMoved, 0);
                            location.TimeStampAsDateTime = timePoint;
                            location.SessionGUID = Manager.MySelectedProject.CurrentSession.SessionGUID;
                            location.Duration = 0;

                            EditPointInFeature(CollectingEditAction.collectingReplacePoint, location);

                            if (CurrentFeature.IsBeingCreated && CurrentFeature.LocationObject.Locations.Count == 1)
                            {
                                CurrentFeature.CreatedUtcDateTime = timePoint.ToString("yyyy-MM-dd HH:mm:ss");
                                CurrentFeature.UpdateCreatedTimeMetadata();
                            }
                        }
                        await (m_JS ?? s_NoMap).EvalJavaScriptCommand($"setVertexDraggableProperty(false,\"{CurrentFeature.FeatureGUID}\")");
                    }
                    break;
                // A successful load stops the retry timer. An error starts it only if it is not
                // already running, so repeated errors do not restart its interval.
                case "ProjectFeaturesLoadOk":
                    m_MapLoadFeaturesRetryTimer.Stop();
                    break;
                case "ProjectFeaturesLoadError":
                    if (!m_MapLoadFeaturesRetryTimer.IsRunning)
                    {
                        m_MapLoadFeaturesRetryTimer.Start();
                    }
                    break;
            }
        }

        private static readonly object m_FeatureListLock = new object();

        /// <summary>
        /// Initial count 1, so at most one caller holds it at a time. Being static, it is shared by
        /// all instances.
        /// </summary>
        private static readonly SemaphoreSlim m_MutexFeatureSave = new SemaphoreSlim(1); //Mutex allowing a single thread entrance
        private static readonly object m_VertexEditLock = new object();
    }
}
