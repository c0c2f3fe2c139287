/*
 * Holds a project's display units and mapping settings for XML serialization. Measure and area
 * units are each kept both as an enum and as text; XML uses the text, and each setter updates its
 * partner so the two stay in step.
 */
using System;
using System.Xml.Serialization;
using Torvoza.Common.Dictionary;

namespace Torvoza.Common.Project
{
	[Serializable]
	public class PresentationDefinition
	{
		private MeasureUnitDefinition measureUnit;
		private string measureUnitText;
		private AreaUnitDefinition areaUnit;
		private string areaUnitText;

		[XmlAttribute("MeasureUnit")]
		public string MeasureUnitText
		{
			get => measureUnitText;
			set
			{
				if (measureUnitText == value)
					return;
				measureUnitText = value;
				// On failure TryParse leaves the field at the enum's zero value, and the setter
				// then stores Unknown; if Unknown is not that zero value, the setter also replaces
				// the raw text with "Unknown".
				if (!Enum.TryParse(value, out measureUnit))
					MeasureUnit = MeasureUnitDefinition.Unknown;
			}
		}

		[XmlIgnore]
		public MeasureUnitDefinition MeasureUnit
		{
			get => measureUnit;
			set
			{
				if (measureUnit == value)
					return;
				measureUnit = value;
				measureUnitText = value.ToString();
			}
		}

		[XmlAttribute("AreaUnit")]
		public string AreaUnitText
		{
			get => areaUnitText;
			set
			{
				if (areaUnitText == value)
					return;
				areaUnitText = value;
				if (!Enum.TryParse(value, out areaUnit))
					AreaUnit = AreaUnitDefinition.Unknown;
			}
		}

		[XmlIgnore]
		public AreaUnitDefinition AreaUnit
		{
			get => areaUnit;
			set
			{
				if (areaUnit == value)
					return;
				areaUnit = value;
				areaUnitText = value.ToString();
			}
		}

		[XmlElement]
		public ReferenceSystemDefinition Mapping { get; set; }

		[XmlElement]
		public GeoidDefinition Geoide { get; set; }

		[XmlIgnore]
		public bool HeightUnitSpecified => HeightUnit != default(MeasureUnitDefinition);

		public bool HasUnknown()
		{
			if (MeasureUnit == MeasureUnitDefinition.Unknown)
				return true;
			if (AreaUnit == AreaUnitDefinition.Unknown)
				return true;
			return false;
		}

		[XmlElement]
		public MeasureUnitDefinition HeightUnit { get; set; } = MeasureUnitDefinition.Metric;

		/// <summary>
		/// The fields are set directly, so the text stays null and no unit attribute is written
		/// until a setter runs.
		/// </summary>
		public PresentationDefinition()
		{
			measureUnit = MeasureUnitDefinition.Metric;
			areaUnit = AreaUnitDefinition.SquareMeter;
		}
	}
}
