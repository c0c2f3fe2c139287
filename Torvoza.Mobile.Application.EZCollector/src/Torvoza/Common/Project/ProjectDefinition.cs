/*
 * Root of a project document serialized as an OnPOZProject XML element, holding identity, feature
 * classes, maps, users, alarm, sync and presentation settings, and a GNSS source restriction. The
 * collections are get-only and created once, so XmlSerializer fills them in place, and
 * FeatureClassesSpecified and MapsSpecified are false when their collections are empty. IsValid
 * checks Id uniqueness, and HasUnknown gathers unparsed enum text from the project and from its
 * sync and presentation parts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Linq;
using System.Globalization;

namespace Torvoza.Common.Project
{
	[Serializable]
	[XmlRoot("OnPOZProject")]
	public class ProjectDefinition : VersionBaseClass<String>
	{
		private const string projectVersion = "0";

		[XmlAttribute]
		public int ProjectID
		{ get; set; }

		[XmlAttribute]
		public String Name
		{ get; set; }

		private readonly Collection<FeatureClassDefinition> featureclasses = new Collection<FeatureClassDefinition>();
		[XmlArray("FeatureClasses")]
		[XmlArrayItem("FeatureClass", typeof(FeatureClassDefinition))]
		public Collection<FeatureClassDefinition> FeatureClasses => featureclasses;

		[XmlIgnore]
		public bool FeatureClassesSpecified => HasFeatureClasses;

		internal bool HasFeatureClasses => featureclasses != null && featureclasses.Count > 0;

		[XmlElement]
		public AlarmDefinition Alarms { get; set; }

		[XmlElement]
		public SynchroDefinition Synchro { get; set; }

		[XmlElement]
		public PresentationDefinition Presentation { get; set; }

		private readonly Collection<MapDefinition> allMaps = new Collection<MapDefinition>();
		[XmlArray("Maps")]
		[XmlArrayItem("Map", typeof(MapDefinition))]
		public Collection<MapDefinition> Maps => allMaps;

		private GNSSSourceRestrictionDefinition gnssSourceRestriction;
		private string gnssSourceRestrictionText;
		[XmlElement("GNSSSourceRestriction")]
		public string GNSSSourceRestrictionText
		{
			get => gnssSourceRestrictionText;
			set
			{
				if (gnssSourceRestrictionText == value)
					return;
				gnssSourceRestrictionText = value;
				// A failed parse leaves the field at the enum's zero value, and the setter then
				// stores Unknown; it replaces the text with "Unknown" only when Unknown is not
				// that zero value.
				if (!Enum.TryParse(value, out gnssSourceRestriction))
					GNSSSourceRestriction = GNSSSourceRestrictionDefinition.Unknown;
			}
		}

		[XmlIgnore]
		public GNSSSourceRestrictionDefinition GNSSSourceRestriction
		{
			get => gnssSourceRestriction;
			set
			{
				if (gnssSourceRestriction == value)
					return;
				gnssSourceRestriction = value;
				gnssSourceRestrictionText = value.ToString();
			}
		}

		[XmlIgnore]
		public bool MapsSpecified => HasMaps;

		internal bool HasMaps => allMaps != null && allMaps.Count > 0;

		private readonly Collection<BasicUserDefinition> users = new Collection<BasicUserDefinition>();
		[XmlArray("Users")]
		[XmlArrayItem("User", typeof(BasicUserDefinition))]
		public Collection<BasicUserDefinition> Users => users;

		[XmlIgnore]
		public int MajorVersion => Convert.ToInt32(Version, CultureInfo.InvariantCulture);

		public ProjectDefinition()
		{
			ProjectID = 1;
			Name = String.Empty;
			Alarms = new AlarmDefinition();
			Synchro = new SynchroDefinition();
			Presentation = new PresentationDefinition();
			Version = projectVersion;
		}

		public ProjectDefinition(int id, String name)
		{
			ProjectID = id;
			Name = name;
			Alarms = new AlarmDefinition();
			Synchro = new SynchroDefinition();
			Presentation = new PresentationDefinition();
			Version = projectVersion;
		}

		/// <summary>
		/// Each collection's Ids are checked on their own, reusing one set that is cleared between
		/// passes. Feature classes 3 and 3 fail, but feature class 3 and map 3 pass, and empty
		/// collections pass.
		/// </summary>
		public bool IsValid()
		{
			var testFeatureClassesUnique = new HashSet<int>();
			foreach (var c in FeatureClasses)
			{
				if (testFeatureClassesUnique.Contains(c.Id))
					return false;
				testFeatureClassesUnique.Add(c.Id);
			}

			testFeatureClassesUnique.Clear();
			foreach (var c in Maps)
			{
				if (testFeatureClassesUnique.Contains(c.Id))
					return false;
				testFeatureClassesUnique.Add(c.Id);
			}

			testFeatureClassesUnique.Clear();
			foreach (var c in Users)
			{
				if (testFeatureClassesUnique.Contains(c.Id))
					return false;
				testFeatureClassesUnique.Add(c.Id);
			}
			return true;
		}

		/// <summary>
		/// The constructors never set the GNSS field, so it keeps the enum's zero value until
		/// GNSSSourceRestrictionText or the property is assigned.
		/// </summary>
		public bool HasUnknown()
		{
			if (Synchro.HasUnknown())
				return true;
			if (Presentation.HasUnknown())
				return true;
			if (GNSSSourceRestriction == Project.GNSSSourceRestrictionDefinition.Unknown)
				return true;
			return false;
		}
	}
}
