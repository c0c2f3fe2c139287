/*
 * Plain data classes for project settings that an XML serializer reads and writes. Most scalar
 * values are marked as XML attributes, while the map extent and zoom bounds are left as child
 * elements. The constructors only seed defaults: empty strings for the map text fields, a visible
 * layer, a 10 m horizontal accuracy ceiling, a minimum of four satellites and PDOP/HDOP ceilings
 * of 8.0. When an XML serializer builds an object, any value absent from the XML keeps these
 * defaults.
 */
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Project
{
	[Serializable]
	public class VersionBaseClass<T>
	{
		[XmlAttribute]
		public T Version { get; set; }
	}

	[Serializable]
	public class FeatureClassDefinition
	{
		[XmlAttribute]
		public Int32	Id { get; set; }

		[XmlAttribute]
		public bool		ReadOnly { get; set; }

		public FeatureClassDefinition()
		{
			Id = 0;
		}

		public FeatureClassDefinition(Int32 identifiant)
		{
			Id = identifiant;
		}
	}

	[Serializable]
	public class MapDefinition
	{
		[XmlAttribute]
		public Int32	Id { get; set; }

		[XmlAttribute]
		public string	Name { get; set; }

		[XmlAttribute]
		public bool		AvailableOffline { get; set; }

		[XmlAttribute]
		public Int64	OfflineSize { get; set; }

		/******************************************************************
		* WMS Parameters (in case of an WMS Service)
		*****************************************************************/
		[XmlAttribute]
		public string	WMSUrl { get; set; }

		[XmlAttribute]
		public string	WMSLayer { get; set; }

		[XmlAttribute]
		public string	WMSStyle { get; set; }

		[XmlAttribute]
		public string	WMSFormat { get; set; }

		/******************************************************************
		* WMTS
		*****************************************************************/
		[XmlAttribute]
		public string	TileMatrixSet { get; set; } = string.Empty;

		/******************************************************************
		* Graphical Parameters
		*****************************************************************/
		[XmlAttribute]
		public float	Opacity { get; set; }

		[XmlAttribute]
		public bool		Visible { get; set; }

		/// <summary>
		/// The four extent bounds carry no XmlAttribute, so they serialize as child elements, and
		/// each starts at zero.
		/// </summary>
		public decimal Extent_MinLat { get; set; }
		public decimal Extent_MaxLat { get; set; }
		public decimal Extent_MinLon { get; set; }
		public decimal Extent_MaxLon { get; set; }
		/// <summary>
		/// Internal and getter-only, so the XML serializer skips it. An extent counts as known when
		/// any bound is non-zero, which means an all-zero extent reads as unset.
		/// </summary>
		internal bool ExtentKnown
		{
			get { return (Extent_MinLat != decimal.Zero || Extent_MaxLat != decimal.Zero || Extent_MinLon != decimal.Zero || Extent_MaxLon != decimal.Zero); }
		}

		/// <summary>
		/// Null means no zoom bound is set, as distinct from zoom level 0.
		/// </summary>
		public int? MinZoom { get; set; }

		public int? MaxZoom { get; set; }

		[XmlAttribute]
		public string Encoding { get; set; } = string.Empty;

		/// <summary>
		/// All three constructors set the same defaults and differ only in Id, Name and
		/// AvailableOffline. Visible starts true while Opacity starts 0. TileMatrixSet and Encoding
		/// come from their initializers instead.
		/// </summary>
		public MapDefinition()
		{
			Id = 0;
			Name = string.Empty;
			AvailableOffline = false;
			OfflineSize = 0;
			WMSUrl = string.Empty;
			WMSLayer = string.Empty;
			WMSStyle = string.Empty;
			WMSFormat = string.Empty;
			Opacity = 0;
			Visible = true;
		}

		public MapDefinition(string name, int id)
		{
			Id = id;
			Name = name;
			AvailableOffline = false;
			OfflineSize = 0;
			WMSUrl = string.Empty;
			WMSLayer = string.Empty;
			WMSStyle = string.Empty;
			WMSFormat = string.Empty;
			Opacity = 0;
			Visible = true;
		}

		public MapDefinition(string name, int id, bool availableOffline)
		{
			Id = id;
			Name = name;
			AvailableOffline = availableOffline;
			OfflineSize = 0;
			WMSUrl = string.Empty;
			WMSLayer = string.Empty;
			WMSStyle = string.Empty;
			WMSFormat = string.Empty;
			Opacity = 0;
			Visible = true;
		}
	}

	[Serializable]
	public class HorizontalAccuracyDefinition
	{
		[XmlAttribute]
		public Double Max{ get; set; }

		public HorizontalAccuracyDefinition()
		{
			Max = 10.0; // Meter
		}
	}

	[Serializable]
	public class SatAlarmDefinition
	{
		[XmlAttribute]
		public Int32 Min { get; set; }

		public SatAlarmDefinition()
		{
			Min = 4;
		}
	}

	[Serializable]
	public class DOPAlarmDefinition
	{
		[XmlAttribute]
		public Double PDOPMax { get; set; }

		[XmlAttribute]
		public Double HDOPMax { get; set; }

		public DOPAlarmDefinition()
		{
			PDOPMax = 8.0;
			HDOPMax = 8.0;
		}
	}

}
