namespace Torvoza.Common.Library.geojson_vt_csharp
{
    /// <summary>
    /// Vector tiles cut from the features of the selected project (geojson-vt), which the map asks tile by tile.
    /// The data layer only holds it (ProjectItem.VectorTilesForFeatures); the collect view model builds it and the map page reads its tiles.
    /// </summary>
    public class GeoJsonVT
    {
    }
}
