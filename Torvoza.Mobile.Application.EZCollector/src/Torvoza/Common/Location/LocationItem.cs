using System;
using System.Globalization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.Location
{
	/// <summary>
	/// One vertex or sample: source, time, session, position and quality data.
	/// </summary>
	[Serializable()]
    public class LocationItem
	{
		#region Date

		/// <summary>
		/// DateTime.MinValue means "not parsed yet".
		/// </summary>
		private DateTime m_TimeStampAsDateTime = DateTime.MinValue;

		private const string TimeStampFormat = "yyyy-MM-dd HH:mm:ss";
		#endregion

		public LocationItem() { }

		public LocationItem(LocationItem copy)
		{
			// A null copy leaves a default item.
			if (copy != null)
			{
				this.SessionGUID = copy.SessionGUID;
				this.TimeStamp = copy.TimeStamp;

				this.ObsoleteSource = copy.ObsoleteSource;
				this.Source = copy.Source;

				this.Duration = copy.Duration;
				this.ValidPositionsCount = copy.ValidPositionsCount;

				// An empty GNSSTime becomes null in the copy.
				if (copy.GNSSTime != null && !copy.GNSSTime.Empty)
				{
					this.GNSSTime = new GNSSTimeSpan(copy.GNSSTime);
				}

				this.AntennaHeightM = copy.AntennaHeightM;

				this.SnappedOnFeatureClassId = copy.SnappedOnFeatureClassId;
				this.SnappedOnFeatureGUID = copy.SnappedOnFeatureGUID;

				// The cached DateTime is not copied; the copy parses it again from TimeStamp.
				this.Position = new LocationPosition(copy.Position);
			}
		}

		#region Session GUID

		[XmlIgnore]
		[JsonIgnore]
		public bool SessionGUIDSpecified
		{
			get
			{
				return !string.IsNullOrWhiteSpace(this.SessionGUID);
			}
		}
		#endregion

		[XmlIgnore]
		[JsonIgnore]
		public DateTime TimeStampAsDateTime
		{
			get
			{
				DateTime tStamp;
				// Parsed only once. After a successful parse, setting TimeStamp directly no longer
				// changes this value; a failed parse returns MinValue and is tried again next
				// time.
				if (m_TimeStampAsDateTime == DateTime.MinValue && !string.IsNullOrWhiteSpace(TimeStamp))
				{
					if (DateTime.TryParseExact(TimeStamp, TimeStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out tStamp))
					{
						m_TimeStampAsDateTime = tStamp;
					}
				}
				return m_TimeStampAsDateTime;
			}

			set
			{
				m_TimeStampAsDateTime = value;
				// Adding 500 ms before formatting to whole seconds rounds to the nearest second:
				// 12:00:00.600 gives 12:00:01, 12:00:00.400 gives 12:00:00. The cached value keeps
				// the milliseconds.
				TimeStamp = m_TimeStampAsDateTime.AddMilliseconds(500).ToString(TimeStampFormat, System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// GNSS time stamp when available else
		/// Phone time stamp when other or at start of logging.
		/// Rounded to the next second when lating more than 500 ms
		/// </summary>
		[XmlAttribute("Time")]
		[JsonProperty("Time")]
		public string TimeStamp { get; set; } = string.Empty;

		[XmlIgnore]
		[JsonIgnore()]
		public bool TimeStampSpecified
		{
			get
			{
				return !string.IsNullOrWhiteSpace(this.TimeStamp);
			}
		}

		/// <summary>
		/// Guid of a Multipurpose project session that may contain additional information like the web server url
		/// and all other advanced settings used for the session.
		/// </summary>
		[XmlAttribute("Session")]
		[JsonProperty("Session")]
		public string SessionGUID { get; set; } = string.Empty;

		#region Source
		[XmlAttribute("Src")]
		[JsonProperty("Src")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public LocationObsoleteSource ObsoleteSource { get; set; } = LocationObsoleteSource.None;

		[XmlIgnore]
		[JsonIgnore]
		public bool ObsoleteSourceSpecified
		{
			get
			{
				// Upgraded items (None) stop writing "Src".
				return this.ObsoleteSource != LocationObsoleteSource.None;
			}
		}

		private LocationSource source;
		private string sourceText;

		[XmlAttribute("Source")]
		[JsonProperty("Source")]
		public string SourceText
		{
			get
			{
				return sourceText;
			}

			set
			{
				if (sourceText == value)
				{
					return;
				}

				sourceText = value;

				// Unparsable text is kept as written, and Source becomes Unknown.
				if (!Enum.TryParse(value, out source))
				{
					this.source = LocationSource.Unknown;
				}
			}
		}


		[XmlIgnore]
		[JsonIgnore]
		public LocationSource Source
		{
			get
			{
				return source;
			}

			set
			{
				if (source == value)
				{
					return;
				}

				source = value;
				// Setting Source replaces the text with the enum name.
				sourceText = value.ToString();
			}
		}

		[XmlIgnore]
		[JsonIgnore]
		public bool SourceTextSpecified
		{
			get
			{
				// An Unknown source is not written.
				return this.Source != LocationSource.Unknown;
			}
		}

		/// <summary>
		/// Check if the source is GNSSLive or GNSSSnapshot.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public bool SourceIsGNSS
		{
			get
			{
				return this.Source == LocationSource.GNSSInternal || this.Source == LocationSource.GNSSExternal;
			}
		}
		#endregion

		#region Position

		/// <summary>
		/// RT or PP position out of a all the possible position modes for a more complete metadata support.
		/// </summary>
		[XmlElement("Pos")]
		[JsonProperty("Pos")]
		public LocationPosition Position { get; set; } = new LocationPosition();
		#endregion

		#region Duration

		/// <summary>
		/// Duration at the position in seconds.
		/// </summary>
		[XmlAttribute("Dur"), JsonProperty("Dur")]
		public double Duration { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool DurationSpecified
		{
			get
			{
				return Duration > 0;
			}
		}

		/// <summary>
		/// Number of valid position found within the Duration
		/// </summary>
		[XmlAttribute("ValidPos"), JsonProperty("ValidPos")]
		public int ValidPositionsCount { get; set; }

		/// <summary>
		/// Variable de-serialization trick.
		/// </summary>
		[XmlIgnore, JsonIgnore]
		public bool ValidPositionsCountSpecified
		{
			get
			{
				return this.ValidPositionsCount > 0;
			}
		}

		#region GNSS Time

		/// <summary>
		/// Time span around the source. Currently other than GNSS is always null.
		/// </summary>
		[XmlElement("GNSS"), JsonProperty("GNSS")]
		public GNSSTimeSpan GNSSTime { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool GNSSTimeSpecified
		{
			get
			{
				return GNSSTime != null && !GNSSTime.Empty;
			}
		}
		#endregion

		#endregion

		#region Antenna Height

		/// <summary>
		/// Internal antenna height computation support.
		/// </summary>
		[XmlAttribute("AntH"), JsonProperty("AntH")]
		public double AntennaHeightM { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool AntennaHeightMSpecified
		{
			get
			{
				return this.AntennaHeightM != 0;
			}
		}
		#endregion

		#region Snapping

		[XmlElement("SnapId"), JsonProperty("SnapId")]
		public int SnappedOnFeatureClassId { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool SnappedOnFeatureClassIdSpecified
		{
			get
			{
				return this.SnappedOnFeatureClassId != 0;
			}
		}


		[XmlElement("SnapGuid"), JsonProperty("SnapGuid")]
		public string SnappedOnFeatureGUID { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool SnappedOnFeatureGUIDSpecified
		{
			get
			{
				return !string.IsNullOrWhiteSpace(this.SnappedOnFeatureGUID);
			}
		}
		#endregion

		[XmlIgnore]
		[JsonIgnore]
		public bool Valid
		{
			get
			{
				// GNSS and Unknown sources need both a session and a time stamp.
				if (this.Source == LocationSource.GNSSExternal || this.Source == LocationSource.Unknown || this.Source == LocationSource.GNSSInternal)
				{
					if (string.IsNullOrWhiteSpace(this.SessionGUID) || string.IsNullOrWhiteSpace(this.TimeStamp))
					{
						return false;
					}
				}

				// Any other source, POI included, fails.
				if (this.Source != LocationSource.Unknown && this.Source != LocationSource.GNSSExternal && this.Source != LocationSource.GNSSInternal && this.Source != LocationSource.Imported && this.Source != LocationSource.User)
				{
					return false;
				}

				if (Source == LocationSource.Unknown)
				{
					// An Unknown source may carry no duration and no position count.
					if (Duration != 0 || ValidPositionsCount != 0)
					{
						return false;
					}
                }

				if (Source == LocationSource.Imported || Source == LocationSource.User)
				{
					// Imported and User locations may not carry a post-processed (PP) position.
					if (this.Position.PP != null && !Position.PP.Empty)
						return false;
                }

				if (Duration < 0)
				{
					return false;
				}

				if (ValidPositionsCount < 0)
				{
					return false;
				}

				// Allow stop gap and null GNSTime, but not quality sourc with an empty GNSSTime
				if (this.GNSSTime != null && !this.GNSSTime.Empty && !this.GNSSTime.Valid)
				{
					return false;
				}

				// Allow empty GNSSTime but not a Quality source
				if (GNSSTime == null || GNSSTime.Empty)
				{
					if (this.Position.PP != null && !Position.PP.Empty)
						return false;
				}

				// Antenna height must lie strictly between -100 and 1000 m.
				if (this.AntennaHeightM <= -100 || this.AntennaHeightM >= 1000)
				{
					return false;
				}

				// Allow empty GNSSTime but not a Quality source
				if (GNSSTime == null || GNSSTime.Empty)
				{
					// Snapping also requires GNSS time.
					if (SnappedOnFeatureClassId != 0)
					{
						return false;
					}
				}

				// A snapped class id needs the snapped feature's GUID.
				if (SnappedOnFeatureClassId != 0 && string.IsNullOrWhiteSpace(SnappedOnFeatureGUID))
				{
					return false;
				}

				if (!Position.Valid)
					return false;
				return true;
			}
		}

		public static LocationItem CreateLocation(LocationSource source, double longitude, double latitude, double ellHeight)
		{
			// Unknown gives null.
			if (source == LocationSource.Unknown )
			{
				return null;
			}

			// Session and time stay blank, so a GNSS item fails Valid until both are set. Position
			// = { RT = ... } sets RT on the LocationPosition created by the property initializer.
			// Rounding to 10 decimals of a degree is about 0.01 mm; 4 decimals of height is 0.1
			// mm.
			return new LocationItem()
			{
				Source = source,
				Position =
				{
					RT = new RTPositionItem()
					{
						LatitudeDD = Math.Round(latitude, 10),
						LongitudeDD = Math.Round(longitude, 10),
						EllipsoidHeightM = Math.Round(ellHeight, 4)
					}
				}
			};
		}

		internal void PackVertices()
		{
			// Cleared before the position packs itself.
			Duration = 0;
			ValidPositionsCount = 0;

			Position.PackVertices();
		}
	}
}
