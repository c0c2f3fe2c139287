/*
 * Holds one receiver log's raw bytes and the typed values decoded from it. Every decoded value
 * derives from DecodedInfoFromLogAbstract, whose DataType tag is set by each subclass constructor
 * and whose Time is created on first read. DecodedLog collects these values in insertion order and
 * finds them again by that tag. Satellites are identified by constellation, PRN and source, and
 * sky-plot entries add position and signal values to that identity. RawLog copies its bytes on the
 * way in and again on every read, while the other holders copy on the way in only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    /// <summary>
    /// Pairs a log ID with a private copy of its bytes. Data returns a new copy on each read, so
    /// neither the caller's array nor a returned array can change the stored bytes; a null input
    /// stays null.
    /// </summary>
    public class RawLog
    {
        private int m_ID;
        private byte[] m_RawData;

        public RawLog(int id, byte[] data)
        {
            m_ID = id;
            if (data == null)
                m_RawData = null;
            else
                m_RawData = data.ToArray();
        }

        public int ID
        {
            get { return m_ID; }
        }
        
        public byte[] Data
        {
            get
            {
                if (m_RawData == null)
                    return null;
                else
                    return m_RawData.ToArray();
            }
        }
    }

    /// <summary>
    /// Base of every decoded value; DataType is set by each subclass constructor and is the key
    /// that DecodedLog.Get searches on.
    /// </summary>
    public class DecodedInfoFromLogAbstract
    {
        public GNSSDecodedLogType DataType
        {
            get;
            set;
        }

        private GNSSTime m_Time = null;
        /// <summary>
        /// Created on first read as a zero time, so this getter never returns null; assigning null
        /// makes the next read create a fresh zero time.
        /// </summary>
        public GNSSTime Time
        {
            get
            {
                if (m_Time == null)
                    m_Time = new GNSSTime();
                
                return m_Time;
            }
            set
            {
                m_Time = value;
            }
        }
    }

    public class DecodedRTKTime : DecodedInfoFromLogAbstract
    {
        public DecodedRTKTime()
        {
            this.DataType = GNSSDecodedLogType.ceRTK_Time;
        }
    }

    public class DecodedPPTime : DecodedInfoFromLogAbstract
    {
        public DecodedPPTime()
        {
            this.DataType = GNSSDecodedLogType.cePP_Time;
        }
    }

    public class DecodedPosition : DecodedInfoFromLogAbstract
    {
        public DecodedPosition()
        {
            this.DataType = GNSSDecodedLogType.cePosition;
            LatitudeDegree = 0;
            LongitudeDegree = 0;
            EllipsoidalHeight = 0;
            MSLHeight = 0;
        }

        public double LatitudeDegree
        {
            get;
            set;
        }

        public double LongitudeDegree
        {
            get;
            set;
        }

        public double EllipsoidalHeight
        {
            get;
            set;
        }

        public double MSLHeight
        {
            get;
            set;
        }
    }

    public class DecodedStdDev : DecodedInfoFromLogAbstract
    {
        public DecodedStdDev()
        {
            this.DataType = GNSSDecodedLogType.ceStdDev_Sigma;
            Latitude = 0;
            Longitude = 0;
            Height = 0;
        }

        public double Latitude
        {
            get;
            set;
        }

        public double Longitude
        {
            get;
            set;
        }

        public double Height
        {
            get;
            set;
        }
    }

    public class DecodedSolutionType : DecodedInfoFromLogAbstract
    {
        public DecodedSolutionType()
        {
            this.DataType = GNSSDecodedLogType.ceSolutionType;
            SatellitesUsed = 0;
            SolutionType = GNSSSolutionTypeEnum.ceNone;
            Status = 0;
        }
        public ushort SatellitesUsed
        {
            get;
            set;
        }
        public GNSSSolutionTypeEnum SolutionType
        {
            get;
            set;
        }
        public Int64 Status
        {
            get;
            set;
        }
    }

    public class DecodedDOPs : DecodedInfoFromLogAbstract
    {
        public DecodedDOPs()
        {
            this.DataType = GNSSDecodedLogType.ceDops;
            NDOP = 0;
            EDOP = 0;
            VDOP = 0;
            TDOP = 0;
            HDOP = 0;
            PDOP = 0;
            GDOP = 0;
        }
        public double NDOP
        {
            get;
            set;
        }

        public double EDOP
        {
            get;
            set;
        }

        public double VDOP
        {
            get;
            set;
        }

        public double TDOP
        {
            get;
            set;
        }

        public double HDOP
        {
            get;
            set;
        }

        public double PDOP
        {
            get;
            set;
        }

        public double GDOP
        {
            get;
            set;
        }
    }

    public class DecodedSpeed : DecodedInfoFromLogAbstract
    {
        public DecodedSpeed()
        {
            this.DataType = GNSSDecodedLogType.ceSpeedAndHeading;
            HorizontalDirectionDegree = 0;
            HorizontalMeterPerSecond = 0;
            VerticalMeterPerSecond = 0;
        }
        public double HorizontalMeterPerSecond
        {
            get;
            set;
        }

        public double HorizontalDirectionDegree
        {
            get;
            set;
        }

        public double VerticalMeterPerSecond
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Identifies one satellite by source, constellation and PRN; a new instance starts with
    /// Unknown constellation and source and PRN 0, so Unknown stays true until Constel is set.
    /// </summary>
    public class SatelliteInfo
    {
        public SatelliteInfo()
        {
            Constel = Constellation.Unknown;
            PRN = 0;
            Source = SatelliteSource.Unknown;
        }

        /// <summary>
        /// Copies only the three identity fields; a null info throws NullReferenceException.
        /// </summary>
        public SatelliteInfo(SatelliteInfo info)
        {
            this.Source = info.Source;
            this.Constel = info.Constel;
            this.PRN = info.PRN;
        }

        /// <summary>
        /// Depends on the constellation alone; PRN and Source are not checked.
        /// </summary>
        public bool Unknown
        {
            get
            {
                return this.Constel == Constellation.Unknown;
            }
        }
        
        public SatelliteSource Source
        {
            get;
            set;
        }

        public Constellation Constel
        {
            get;
            set;
        }

        public ushort PRN
        {
            get;
            set;
        }
        
        /// <summary>
        /// Any constellation other than SBAS gives Unknown whatever the PRN. For SBAS, PRN 131
        /// gives WAAS and PRN 120 gives EGNOS, while a PRN absent from the cases, such as 140,
        /// falls to Unknown.
        /// </summary>
        public SBASConstellation GetSBASConstellation()
        {
            if (Constel != Constellation.SBAS)
            {
                return SBASConstellation.Unknown;
            }

            switch (PRN)
            {
                case 131:
                case 133:
                case 135:
                case 138:
                    return SBASConstellation.WAAS;

                case 120:
                case 123:
                case 136:
                    return SBASConstellation.EGNOS;

                case 127:
                case 128:
                case 132:
                    return SBASConstellation.GAGAN;

                case 129:
                case 137:
                    return SBASConstellation.MSAS;

                default:
                    return SBASConstellation.Unknown;
            }
        }
    }

    /// <summary>
    /// Adds sky position and signal values to a copy of a satellite's identity; the base copy
    /// constructor takes source, constellation and PRN from PRNInfo.
    /// </summary>
    public class SkyPlotInfo : SatelliteInfo
    {
        public SkyPlotInfo(SatelliteInfo PRNInfo)
            : base(PRNInfo)
        {
        }

        public double AzimuthDegree
        {
            get;
            set;
        }

        public double ElevationDegree
        {
            get;
            set;
        }

        public Int64 Status
        {
            get;
            set;
        }

        public float SNR
        {
            get;
            set;
        }

        public DateTime LastReceived
        {
            get;
            set;
        }
   }

    public class DecodedSatellitesList : DecodedInfoFromLogAbstract
    {
        private List<SatelliteInfo> m_Satellites;
        /// <summary>
        /// Copies the sequence into a new list, so later changes to InitWith are not seen here; a
        /// null sequence makes the List constructor throw ArgumentNullException.
        /// </summary>
        public DecodedSatellitesList(IEnumerable<SatelliteInfo> InitWith)
        {
            m_Satellites = new List<SatelliteInfo>(InitWith);
            this.DataType = GNSSDecodedLogType.ceSatellitesList;
        }

        public IEnumerable<SatelliteInfo> Satellites
        {
            get { return m_Satellites; }
        }
    }

    public class DecodedSkyPlot : DecodedInfoFromLogAbstract
    {
        private List<SkyPlotInfo> m_Satellites;
        /// <summary>
        /// Same copying rule as DecodedSatellitesList, applied to sky-plot entries.
        /// </summary>
        public DecodedSkyPlot(IEnumerable<SkyPlotInfo> InitWith)
        {
            m_Satellites = new List<SkyPlotInfo>(InitWith);
            this.DataType = GNSSDecodedLogType.ceSkyPlot;
        }

        public IEnumerable<SkyPlotInfo> Satellites 
        {
            get { return m_Satellites; }
        }
    }

    public class PostProcessingData : DecodedInfoFromLogAbstract
    {
        private byte[] m_abRawData;

        /// <summary>
        /// Copies the bytes only when there are some, so a null or empty input leaves Data null;
        /// Data hands back the stored array itself rather than a copy.
        /// </summary>
        public PostProcessingData(byte[] rawData)
        {
            if ((rawData != null) && (rawData.Length > 0))
            {
                m_abRawData = new byte[rawData.Length];
                System.Buffer.BlockCopy(rawData, 0, m_abRawData, 0, rawData.Length);
            }

            this.DataType = GNSSDecodedLogType.cePostProcessingData;
        }

        public byte[] Data
        {
            get { return m_abRawData; }
        }
    }

    public class MockLocationExtraData : DecodedInfoFromLogAbstract
    {
        private Dictionary<String, String> extraData;

        /// <summary>
        /// Takes a copy of the dictionary, but ExtraData returns that copy itself, so entries added
        /// through it change this object; a null argument throws ArgumentNullException.
        /// </summary>
        public MockLocationExtraData(Dictionary<String, String> _extraData)
        {
            this.extraData = new Dictionary<String, String>(_extraData);
            this.DataType = GNSSDecodedLogType.ceMockExtras;
        }

        public Dictionary<String, String> ExtraData
        {
            get { return this.extraData; }
        }
    }

    /// <summary>
    /// Groups the decoded values from one raw log in insertion order, with the raw log kept
    /// separately in Raw; Clear empties the values but leaves Raw set.
    /// </summary>
    class DecodedLog
    {
        private List<DecodedInfoFromLogAbstract> m_Decoded = new List<DecodedInfoFromLogAbstract>();

        public DecodedLog()
        {
        }

        /// <summary>
        /// Shallow copy: Raw and each decoded object are shared with ToCopy and only the list is
        /// new, so a later Add or Clear on either log does not affect the other.
        /// </summary>
        public DecodedLog(DecodedLog ToCopy)
        {
            Raw = ToCopy.Raw;
            foreach (DecodedInfoFromLogAbstract decoded in ToCopy.m_Decoded)
            {
                m_Decoded.Add(decoded);
            }
        }

        public RawLog Raw
        {
            get;
            set;
        }
        
        public void Clear()
        {
            m_Decoded.Clear();
        }

        public void Add(DecodedInfoFromLogAbstract decoded)
        {
            m_Decoded.Add(decoded);
        }

        /// <summary>
        /// Returns the first value added with that type, so a later value of the same type can be
        /// reached only through Array; returns null when nothing matches.
        /// </summary>
        public DecodedInfoFromLogAbstract Get(GNSSDecodedLogType type)
        {
            foreach (DecodedInfoFromLogAbstract decoded in m_Decoded)
            {
                if (decoded.DataType == type)
                {
                    return decoded;
                }
            }
            return null;
        }

        /// <summary>
        /// A fresh array on each read, holding the same object references as the list.
        /// </summary>
        public DecodedInfoFromLogAbstract[] Array
        {
            get { return m_Decoded.ToArray() ; }
        }
    }
}
