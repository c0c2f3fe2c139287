/*
 * Metadata kinds numbered from FeatureGuid (1) to NFCWriteDateTime (31), with None at 0 and
 * Unknown at -999. The numbers follow declaration order, so inserting a member shifts every later
 * value.
 */
namespace Torvoza.Common.Dictionary
{
    public enum MetadataInfo
    {
        Unknown = -999,
        None = 0,
        FeatureGuid,
        CreatedDateTime,
        CreatedDate,
        CreatedTime,
        LastChangedDateTime,
        LastChangedDate,
        LastChangedTime,
        StartDateTime,
        Duration,
        Source,
        SolutionType,
        LatY,
        LonX,
        EllipsoidHeight,
        MSLHeight,
        GeoidUndulation,
        AntennaHeightM,
        HorizontalAccuracy,
        StdDevLat,
        StdDevLon,
        StdDevHgt,
        PDOP,
        HDOP,
        SatCount,
        ValidPositionsCount,
        OffsetDistance,
        OffsetBearing,
        VerticesCount,
        Length,
        Area,
        NFCWriteDateTime
    }
}
