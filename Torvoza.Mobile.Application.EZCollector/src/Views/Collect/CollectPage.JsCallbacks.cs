/*
 * Handles strings and resource requests coming from the JavaScript map in the page's web view.
 * OnDataReceivedFromJS reads messages shaped like "Prefix:a,b,c" and reacts to each prefix. It may
 * change the view model's feature selection or vertex-editing state on the UI thread, open popups
 * or alerts, or rewrite m_Model.WebViewNavigatingUrl into a MapClicked or MapAndFeatureClicked
 * message. Three byte-returning handlers answer the web view's data requests: GeoJSON geometries
 * from a per-layer-group SQLite database, raster tiles from an MBTiles file, and
 * protobuf-serialized vector tiles from the selected project. Collect mode is not kept on the
 * page; IsInCollectMode reads and writes Manager's flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torvoza.Common.Library.geojson_vt_csharp;
using Torvoza.Common.Library.geojson_vt_csharp.FeatureData;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Library.GNSSDriver;
using ProtoBuf;
using Rg.Plugins.Popup.Extensions;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage,ICollectorActionSheet
    {
        /// <summary>
        /// Picks a branch by the message's prefix and reads the values after the first ':' as a
        /// comma-separated list. Branches that need an exact number of values quietly do nothing
        /// when there are fewer.
        /// </summary>
        private void OnDataReceivedFromJS(string JSData)
        {
            // Stores the raw message first. Branches below may overwrite it with a rewritten
            // message, and any branch that returns early or skips the rewrite leaves the raw
            // string in place.
            m_Model.WebViewNavigatingUrl = JSData;
            if(JSData.StartsWith("FeatureClicked") )
            {
                // Only the part between the first and second ':' is used, so any text after a
                // second ':' is dropped.
                var splitPos = JSData.Split(new char[] { ':' });

                if (splitPos.Length > 1)
                {
                    var pnt = splitPos[1].Split(new char[] { ',' });
                    if (pnt.Length > 0)
                    {
                        string strFeatureId = pnt[0];
                        
                        // Outside collect mode, a tap selects the feature and opens its action
                        // sheet. In collect mode the tap is forwarded as a map-and-feature click
                        // instead.
                        if (!IsInCollectMode)
                        {
                            m_Model.ChangeSelection(strFeatureId);
                            // ChangeSelection leaves SelectedFeatureInList null when the id does
                            // not match, and then there is nothing to show actions for.
                            if (m_Model.SelectedFeatureInList == null)
                            {
                                return;
                            }
                            // The action sheet is awaited inside BeginInvokeOnMainThread so the UI
                            // work runs on the main thread.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature);
                                
                            });
                        }
                        else
                        {
                            // Reorders the values. For example, "FeatureClicked:F1,a,b,c,d"
                            // becomes "MapAndFeatureClicked:c,d,a,b,F1". With fewer than five
                            // values the raw message stays in place.
                            if(pnt.Length > 4)
                                m_Model.WebViewNavigatingUrl = "MapAndFeatureClicked:" + pnt[3] + "," + pnt[4] + "," +
                                                               pnt[1] + "," + pnt[2] + "," + strFeatureId;
                        }
                    }
                }
            }
            //Features List
            else if(JSData.StartsWith("FeaturesClicked"))
            {
                // A multi-feature tap is ignored while collecting.
                if (!IsInCollectMode)
                {
                    var splitPos = JSData.Split(new char[] { ':' });

                    if (splitPos.Length > 1)
                    {
                        var pnt = splitPos[1].Split(new char[] { ',' });
                        if (pnt.Length > 0)
                        {
                            string strFeatureId = pnt[0];

                            // More than one id means several features were hit at once. For
                            // example, "FeaturesClicked:A,B" opens a chooser for A and B, while a
                            // single id follows the same path as FeatureClicked.
                            var anotherFeatures = pnt.Length > 1;
                            List<FeatureItem> chosenFeatures = new List<FeatureItem>();
                            if (anotherFeatures)
                            {
                                List<string> chosenFeatureIds = new List<string>();
                                chosenFeatureIds.Add(strFeatureId);
                                for (int i = 1; i < pnt.Length; i++)
                                {
                                    chosenFeatureIds.Add(pnt[i]);
                                }

                                // Ids with no matching FeatureGUID in TagCollection are dropped.
                                // The list follows TagCollection order, not the order in the
                                // message.
                                chosenFeatures = Manager.MySelectedProject.TagCollection
                                    .Where(x => chosenFeatureIds.Contains(x.FeatureGUID)).ToList();

                                System.Diagnostics.Debug.WriteLine(chosenFeatures.Count);
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Navigation.PushPopupAsync(new MultiFeatureSelectorPopup(chosenFeatures));

                                });
                            }
                            else
                            {
                                m_Model.ChangeSelection(strFeatureId);
                                if (m_Model.SelectedFeatureInList == null)
                                {
                                    return;
                                }

                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature);

                                });
                            }
                            
                        }
                    }
                }
            }
            // User clicked on vertex in Collecting mode
            // Process the Event only when collecting process is not Started
            else if (JSData.StartsWith("VertexClicked") && IsInCollectMode)
            {
                // Vertex taps are ignored while geometry is still being recorded, and have no
                // effect unless vertex edit mode is on.
                if (m_Model.CollectingStatusCurrentFeature.IsCollectingGeometry)
                    return;
                if (m_Model.CollectingStatusCurrentFeature.VertexEditMode)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {

                        //if tapping last vertex -- activate edit mode
                        if (m_Model.FeatureGeometryType == Torvoza.Common.Dictionary.GeometryType.Line ||
                            m_Model.FeatureGeometryType == Torvoza.Common.Dictionary.GeometryType.Polygon)
                        {
                            // Only line and polygon features reach this point. If the current
                            // vertex is the last one, the tap toggles EditGeometryMode and
                            // re-selects it. Otherwise edit mode is cleared and selection jumps to
                            // the last vertex. For example, with 5 locations, index 4 toggles,
                            // while index 2 moves to index 4.
                            if (m_Model.CollectingStatusCurrentFeature.CurrentVertexIndex ==
                                (m_Model.CurrentFeature.LocationObject.Locations.Count)-1               
                            )
                            {
                                m_Model.CollectingStatusCurrentFeature.EditGeometryMode =
                                    !m_Model.CollectingStatusCurrentFeature.EditGeometryMode;
                                m_Model.SetVertexAtIndex(m_Model.CollectingStatusCurrentFeature.CurrentVertexIndex);
                            }
                            else
                            {
                                m_Model.CollectingStatusCurrentFeature.EditGeometryMode = false;
                                // Guards against an empty location list, where Count - 1 would
                                // give -1.
                                if(m_Model.CurrentFeature.LocationObject.Locations.Count>0)
                                    m_Model.SetVertexAtIndex(m_Model.CurrentFeature.LocationObject.Locations.Count-1);
                            }
                        }
                    });
                }
            }
            //Display Vertex Popup
            else if (JSData.StartsWith("VertexLongClicked") && IsInCollectMode)
            {

                // As with a short tap, a long press is ignored while geometry is being recorded.
                if (m_Model.CollectingStatusCurrentFeature.IsCollectingGeometry)
                    return;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await EvalJavaScriptCommand("showVertexPopup()",false);
                });
            }
            else if (JSData.StartsWith("AutoCenterOff"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The chained assignment gives the follow flag and the button the same value,
                    // keeping the page in step with the map's auto-center state.
                    m_FollowUserMode = CenterToPositionButton.IsOn = false;
                });
            }
            else if (JSData.StartsWith("AutoCenterOn"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    m_FollowUserMode = CenterToPositionButton.IsOn = true;
                });
            }
            else if (JSData.StartsWith("JavascriptException"))
            {
                // Only the prefix is checked; the alert always shows the same localized text,
                // whatever else the message holds.
                string ErrorMessage = Language.Alert_JSException;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("", ErrorMessage, Language.Alert_GenericOK);

                });
            }
            else if (JSData.StartsWith("VertexSelected"))
            {
                //User selected specific vertex in Collect mode -- save old one and move this one
                if (IsInCollectMode)
                {
                    var splitPos = JSData.Split(new char[] { ':' });

                    if (splitPos.Length > 1)
                    {
                        var pnt = splitPos[1].Split(new char[] {','});
                        // Expects an index followed by two coordinate values, as in
                        // "VertexSelected:i,p1,p2".
                        if (pnt.Length > 2)
                        {
                            int desiredVertexNumber = int.Parse(pnt[0]);

                            //is edit vertex mode
                            if (m_Model.CollectingStatusCurrentFeature.Action == CollectActionEnum.NONE
                                && m_Model.CollectingStatusCurrentFeature.VertexEditMode)
                            {
                                //we want to be able to move 
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    // IF the same index was selected again, toggle EDIT mode
                                    if (desiredVertexNumber == m_Model.CollectingStatusCurrentFeature.CurrentVertexIndex)
                                    {
                                        m_Model.CollectingStatusCurrentFeature.EditGeometryMode =
                                            !m_Model.CollectingStatusCurrentFeature.EditGeometryMode;
                                    }
                                    else
                                    {
                                        m_Model.CollectingStatusCurrentFeature.EditGeometryMode = true;
                                    }

                                    m_Model.SetVertexAtIndex(desiredVertexNumber);
                                });
                                return;
                            }

                            //We need to save old position and display this point
                            else
                            {
                                // A valid index turns the tap into MapAndFeatureClicked with the
                                // tapped values plus the stored vertex's latitude and longitude.
                                // Invariant culture keeps a '.' decimal separator, so the ',' list
                                // separator stays unambiguous. For example, index 1 stored at
                                // 45.5,-73.6 gives "MapAndFeatureClicked:p1,p2,45.5,-73.6".
                                if (desiredVertexNumber < m_Model.CurrentFeature.LocationObject.Locations.Count)
                                {
                                    string targetLat = m_Model.CurrentFeature.LocationObject.Locations[desiredVertexNumber]
                                        .Position.Latest.LatitudeDD.ToString(CultureInfo.InvariantCulture);
                                    string targetLon = m_Model.CurrentFeature.LocationObject.Locations[desiredVertexNumber]
                                        .Position.Latest.LongitudeDD.ToString(CultureInfo.InvariantCulture);
                                    m_Model.WebViewNavigatingUrl = "MapAndFeatureClicked:" + pnt[1] + "," +
                                                                   pnt[2] + "," + targetLat + "," + targetLon;
                                    return;
                                }
                            }
                            // An index past the end of the location list falls through to a plain
                            // map click with the tapped values.
                            m_Model.WebViewNavigatingUrl = "MapClicked:" + pnt[1] + "," + pnt[2];
                        }
                    }
                }
            }
            else if (JSData.StartsWith("SegmentSelected") && IsInCollectMode)
            {
                var splitPos = JSData.Split(new char[] { ':' });

                if (splitPos.Length > 1)
                {
                    var pnt = splitPos[1].Split(new char[] {','});
                    if (pnt.Length > 2)
                    {
                        // The values follow the same "index,p1,p2" layout as VertexSelected.
                        int desiredVertexNumber = int.Parse(pnt[0]);

                        //is edit vertex mode
                        if (m_Model.CollectingStatusCurrentFeature.Action == CollectActionEnum.NONE
                            && m_Model.CollectingStatusCurrentFeature.VertexEditMode)
                        {
                            // If geometry editing is off and the same index is selected again,
                            // selection returns to the last vertex. Otherwise editing is switched
                            // off and the segment's index becomes the current vertex.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Same segment selected again outside edit mode: go back to the last vertex
                                if (!m_Model.CollectingStatusCurrentFeature.EditGeometryMode &&
                                    m_Model.CollectingStatusCurrentFeature.CurrentVertexIndex == desiredVertexNumber)
                                {
                                    if (m_Model.CurrentFeature.LocationObject.Locations.Count > 0)
                                        m_Model.SetVertexAtIndex(m_Model.CurrentFeature.LocationObject.Locations.Count - 1);
                                }
                                else
                                {
                                    m_Model.CollectingStatusCurrentFeature.EditGeometryMode = false;
                                    m_Model.SetVertexAtIndex(desiredVertexNumber);
                                }
                            });
                            return;
                        }
                        // Outside vertex edit mode, a segment tap is treated as a plain map click.
                        m_Model.WebViewNavigatingUrl = "MapClicked:" + pnt[1] + "," + pnt[2];
                    }
                }
            }
        }

        /// <summary>
        /// Returns every stored GeoJSON geometry for the layer group named by the URI's last
        /// segment, as a UTF-8 JSON array. A bad id, a missing database path or any exception gives
        /// an empty byte array.
        /// </summary>
        private Byte[] OnFeaturesRequestByJS(Uri uri)
        {
            
            // Uri.Segments keeps trailing slashes. So ".../42" parses to 42, but ".../42/" gives
            // "42/", which fails to parse and returns an empty result.
            if (int.TryParse(uri.Segments.Last(), out var intLayerGroupSyncId))
            {
                try
                {
                    string strDbPath = FileMngr.GetDatabasePathSync(intLayerGroupSyncId);
                    if (strDbPath == null)
                        return new byte[0];
                    // Opens the database read-only, and the using block closes it on every path
                    // out.
                    using (var db = new SQLiteConnection(strDbPath, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex))
                    {
                        // Only the GeoJsonGeometry column is read, so the other FeatureItem
                        // properties keep their defaults.
                        List<FeatureItem> lstFeatures = db.Query<FeatureItem>("SELECT GeoJsonGeometry FROM Features");
                        // Joins the stored geometry text as is with commas. Rows g1 and g2 give
                        // "[g1,g2]", and no rows give "[]".
                        StringBuilder sbQueryResult = new StringBuilder("[");
                        int intNbFeaInfo = 0;
                        foreach (var tagInfo in lstFeatures)
                        {
                            if (intNbFeaInfo != 0)
                                sbQueryResult.Append(",");
                            sbQueryResult.Append(tagInfo.GeoJsonGeometry);
                            intNbFeaInfo++;
                        }
                        sbQueryResult.Append("]");
                        

                        return Encoding.UTF8.GetBytes(sbQueryResult.ToString());
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e);
                    return new byte[0];
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Serves one raster tile from an MBTiles database, chosen by the layer-group id in the
        /// URL. It returns an empty array for an unmatched URL, an unsupported zoom or an
        /// exception.
        /// </summary>
        private byte[] OnMbTilesRequestedByJS(Uri uri)
        {
            // /mbtiles/{id_layergroupsync}/{z}/{x}/{y}.png
            //uri.Segments[0] = "/"
            //uri.Segments[1] = "mbtiles/"
            //uri.Segments[2] = "id_layergroupsync/"
            //uri.Segments[3] = "{z}/"
            //uri.Segments[4] = "{x}/"
            //uri.Segments[5] = "{y}.png"
            if (uri.Segments.Length >= 6 && uri.Segments[1].ToLower().Contains("mbtile"))
            {
                // TrimEnd removes the slash that Uri.Segments keeps on each part. The file name
                // loses its extension, so "7.png" parses to y = 7.
                if (int.TryParse(uri.Segments[2].TrimEnd('/'), out int idToUse) &&
                    int.TryParse(uri.Segments[3].TrimEnd('/'), out int z) &&
                    int.TryParse(uri.Segments[4].TrimEnd('/'), out int x) &&
                    int.TryParse(Path.GetFileNameWithoutExtension(uri.Segments[5]), out int y))
                {
                    try
                    {
                        // The file path comes from the layer binary registered for idToUse, and it
                        // is opened read-only.
                        using (var db = new SQLiteConnection(FileMngr.GetLayerBinaryFileSync(idToUse).Path, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex))
                        {
                            // Check if MBTILES zoom level is supported
                            int minZoom = db.ExecuteScalar<int>("SELECT value FROM metadata WHERE name = 'minzoom'");
                            int maxZoom = db.ExecuteScalar<int>("SELECT value FROM metadata WHERE name = 'maxzoom'");
                            // A zoom outside the file's min/max metadata range skips the query and
                            // falls through to an empty array.
                            if (z >= minZoom && z <= maxZoom)
                            {
                                // https://github.com/mapbox/mbtiles-spec/blob/master/1.2/spec.md#content
                                // Convert from OSM or SlippyMap Y to TMS
                                int tile_row = (int)Math.Pow(2, z) - 1 - y;
                                // tile_row is the flipped row computed above. For example, z = 3
                                // and y = 2 give 2^3 - 1 - 2 = 5. The query passes z, x and
                                // tile_row as parameters.
                                string cmdBinary = "SELECT tile_data FROM Tiles " +
                                                   "WHERE zoom_level = ? AND tile_column = ?" +
                                                   " AND tile_row = ?";
                                // The tile_data blob from the matching row is returned directly as
                                // the response body.
                                return db.ExecuteScalar<byte[]>(cmdBinary, z, x, tile_row);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e);
                        return new byte[0];
                    }
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Builds one protobuf vector tile from the selected project's in-memory feature tiles. A
        /// URL that doesn't match, missing tile data or a missing tile gives a serialized empty
        /// tile, and an exception gives zero bytes.
        /// </summary>
        private byte[] OnVectorTilesRequestedByJS(Uri uri)
        {
            // /vttile/{sid_layersync}/{z}/{x}/{y}.pbf
            //uri.Segments[0] = "/"
            //uri.Segments[1] = "vttile/"
            //uri.Segments[2] = "sid_layersync/"
            //uri.Segments[3] = "{z}/"
            //uri.Segments[4] = "{x}/"
            //uri.Segments[5] = "{y}.pbf"
            ProtobufTile pbTile;
            // The layer id and zoom are parsed as int, and the tile column and row as long.
            if (uri.Segments.Length >= 6 && uri.Segments[1].ToLower().Contains("vttile"))
            {
                if (int.TryParse(uri.Segments[2].TrimEnd('/'), out int idLayerGroupSync) &&
                    int.TryParse(uri.Segments[3].TrimEnd('/'), out int z) &&
                    long.TryParse(uri.Segments[4].TrimEnd('/'), out long x) &&
                    long.TryParse(Path.GetFileNameWithoutExtension(uri.Segments[5]), out long y))
                {

                    try
                    {
                        // A project without vector tiles skips straight to the empty-tile response
                        // below.
                        if (Manager.MySelectedProject.VectorTilesForFeatures != null)
                        {
                            //LOCK ACCESS
                            lock (m_lockObjectVectorTileAccess)
                            {
                                // Tile lookup and serialization run under
                                // m_lockObjectVectorTileAccess, so they never overlap with other
                                // code holding the same lock.
                                var tile = Manager.MySelectedProject.VectorTilesForFeatures.GetTile(z, x, y);
                                if (tile != null)
                                {
                                    // 4096 is passed as the second argument here and for the empty
                                    // tile below, so both responses are built the same way.
                                    pbTile = new ProtobufTile(tile.Features, 4096);
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        Serializer.Serialize(ms, pbTile);
                                        return ms.ToArray();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        System.Diagnostics.Debug.WriteLine(exp);
                        return new byte[0];
                    }
                }
            }
            // Reached on every non-exception path that found no tile. The web view gets a valid
            // empty tile rather than an empty body.
            pbTile = new ProtobufTile(new Collection<SimplifiedFeature>(), 4096);
            using (MemoryStream ms = new MemoryStream())
            {
                Serializer.Serialize(ms, pbTile);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reports the page's m_boAppeared flag.
        /// </summary>
        private bool PresentOnScreen
        {
            get { return m_boAppeared; }
        }

        /// <summary>
        /// Reads and writes Manager's flag directly, so collect mode is shared with everything else
        /// that uses Manager.
        /// </summary>
        private bool IsInCollectMode
        {
            get => Manager.IsInCollectMode;
            set => Manager.IsInCollectMode = value;
        }


    }
}
