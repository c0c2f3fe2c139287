/*
 * Holds alarm settings for XML serialization: horizontal accuracy, satellite and DOP elements plus
 * a Locked attribute, where XmlSerializer writes each element only while its Specified flag finds
 * it non-null.
 */
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Project
{
	[Serializable]
	public class AlarmDefinition
	{
		[XmlElement]
		public HorizontalAccuracyDefinition HorizontalAccuracy { get; set; }

		[XmlIgnore]
		public bool HorizontalAccuracySpecified => HorizontalAccuracy != null;

		[XmlElement]
		public SatAlarmDefinition Satellites { get; set; }

		[XmlIgnore]
		public bool SatellitesSpecified => Satellites != null;

		[XmlElement]
		public DOPAlarmDefinition DOP { get; set; }

		[XmlIgnore]
		public bool DOPSpecified => DOP != null;

		[XmlAttribute]
		public bool Locked { get; set; }

		/// <summary>
		/// All three start non-null, so a new instance writes every element.
		/// </summary>
		public AlarmDefinition()
		{
			Satellites = new SatAlarmDefinition();
			DOP = new DOPAlarmDefinition();
			HorizontalAccuracy = new HorizontalAccuracyDefinition();
		}

	}
}
