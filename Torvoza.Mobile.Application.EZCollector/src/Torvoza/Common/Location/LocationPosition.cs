using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.Location
{
    /// <summary>
    /// RT and/or PP position. Only one of them will be used at a time, so either RT or RT+PPP.
    /// </summary>
    [Serializable]
    public class LocationPosition
	{
		public LocationPosition() { }

		/// <summary>
		/// Empty RT and PP items in the copy are skipped and stay null. An empty offset is also
		/// skipped, so Offset keeps its default instance.
		/// </summary>
		public LocationPosition(LocationPosition copy)
		{
			if (copy != null)
			{
				if (copy.RT != null && !copy.RT.Empty)
				{
					this.RT = new RTPositionItem(copy.RT);
				}

				if (copy.PP != null && !copy.PP.Empty)
				{
					this.PP = new PPPositionItem(copy.PP);
				}

				if (copy.Offset != null && !copy.Offset.Empty)
				{
					this.Offset = new LocationOffset(copy.Offset);
				}
			}
		}
		#region RT Position

		/// <summary>
		/// Real time position.
		/// </summary>
		[XmlElement]
		public RTPositionItem RT { get; set; }

		/// <summary>
		/// XmlSerializer reads this Specified property and leaves RT out of the output when it is
		/// null or empty.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public bool RTSpecified
		{
			get
			{
				return RT != null && !RT.Empty;
			}
		}
		#endregion

		#region PP Position

		/// <summary>
		/// Post processed position.
		/// </summary>
		[XmlElement]
		public PPPositionItem PP { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool PPSpecified
		{
			get
			{
				return PP != null && !PP.Empty;
			}
		}

		/// <summary>
		/// Get the latest position that exist.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public PositionItem Latest
		{
			get
			{
				// PP takes precedence when it is set and non-empty. The result is null when
				// neither RT nor PP is set.
				if (PP == null || PP.Empty)
				{
					return RT;
				}

				return PP;
			}
		}
		
		#endregion

		#region Offset

		[XmlElement("Off")]
		[JsonProperty("Off")]
		public LocationOffset Offset { get; set; } = new LocationOffset();

		[XmlIgnore]
		[JsonIgnore]
		public bool OffsetSpecified
		{
			get
			{
				return Offset != null && !Offset.Empty;
			}
		}
		#endregion

		[XmlIgnore]
		[JsonIgnore]
		public bool Valid
		{
			get
			{
				if (RT != null  && !RT.Empty)
				{
					if (!RT.Valid)
					{
						return false;
					}
				}

				if (PP != null && !PP.Empty)
				{
					if (!PP.Valid)
					{
						return false;
					}
				}

				// Empty items are not checked above, so at least one non-empty position is
				// required.
				if ((RT == null || RT.Empty) && (PP == null || PP.Empty))
				{
					return false;
				}

				if (Offset != null && !Offset.Empty && !Offset.Valid)
				{
					return false;
				}
				return true;
			}
		}

		public void RevertToRT()
		{
			// PP is dropped only when a non-empty RT remains to fall back on.
			if (this.RT != null && !this.RT.Empty)
			{
				this.PP = null;
			}
		}

		internal void PackVertices()
		{
			// Process only if RT and PP exist
			if (this.RTSpecified && this.PPSpecified)
			{
				// Delete RT item
				this.RT = null;
			}

			// At least one position must be set here, since Latest is null otherwise.
			this.Latest.PackVertices();
		}
	}
}
