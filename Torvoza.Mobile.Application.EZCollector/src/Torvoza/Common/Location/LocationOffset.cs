using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.Location
{
    /// <summary>
    /// Relative position from a specific source.
    /// </summary>
    [Serializable]
    public class LocationOffset
	{
        public LocationOffset()
		{
		}


		/// <summary>
		/// A null copy leaves distance and bearing at zero, giving an Empty offset.
		/// </summary>
		public LocationOffset(LocationOffset copy)
        {
			if (copy != null)
			{
				this.Distance = copy.Distance;
				this.BearingTrueNorthDD = copy.BearingTrueNorthDD;
			}
		}

		#region Offset Distance and Bearing

		/// <summary>
		/// Distance between current position of the prime device and the outlook.
		/// </summary>
		[XmlAttribute("Dist"), JsonProperty("Dist")]
		public double Distance { get; set; }

		/// <summary>
		/// Bearing between current position of the prime device and the outlook.
		/// </summary>
		[XmlAttribute("Bear"), JsonProperty("Bear")]
		public double BearingTrueNorthDD { get; set; }

		[XmlIgnore]
		[JsonIgnore]
		public bool Empty
		{
			get
			{
				// Zero distance means no offset, whatever the bearing.
				return Distance == 0;
			}
		}

		[XmlIgnore]
		[JsonIgnore]
		public bool Valid
		{
			get
			{
				// Distance must be within 0 to 1000 inclusive. Bearing must be at least 0 and
				// below 360.
				if (Distance < 0 || Distance > 1000)
				{
					return false;
				}
				
				// Allow for 360 == 0
				if (BearingTrueNorthDD < 0 || BearingTrueNorthDD >= 360)
				{
					return false;
				}

				return true;
			}
		}
		#endregion
	}
}
