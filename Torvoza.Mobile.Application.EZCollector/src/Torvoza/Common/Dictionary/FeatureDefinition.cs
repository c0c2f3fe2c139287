/*
 * Describes one feature class definition as an XML-serializable object: its identity, version,
 * geometry, reference system, height and geoid settings, recording parameters, symbology,
 * attribute definitions and the form (scenario) that orders attribute entry. Geometry and its text
 * form are kept in step by their setters, and a geometry change also updates the symbology and,
 * for points, the auto-vertex setting. IsValid walks the attributes once to gather ID sets, then
 * checks media links, symbology, the form tree and the reference system against them. The
 * XmlIgnore *Specified properties decide which optional parts XmlSerializer writes.
 */
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using Torvoza.Common.Project;

namespace Torvoza.Common.Dictionary
{
    [Serializable, XmlRoot ( "OnPOZFeatureClass" ) ]
    public class FeatureDefinition   
    {
        /// <summary>
        /// XmlSerializer uses this constructor. Every constructor creates RecordingParameters
        /// before Geometry is assigned, because the Geometry setter writes into
        /// RecordingParameters.AutoVertex when the value is Point.
        /// </summary>
        public FeatureDefinition ()
        {
            Name                = string.Empty;
            RecordingParameters = new RecordingDefinition ();
            ReferenceSystem     = new ReferenceSystemDefinition ();
        }

        public FeatureDefinition ( int id, GeometryType geometry )
        {
            FeatureClassID      = id;
            Name                = string.Empty;
            RecordingParameters = new RecordingDefinition ();
            ReferenceSystem     = new ReferenceSystemDefinition ();
            Geometry            = geometry;
        }

        public FeatureDefinition ( int id, string name, GeometryType geometry )
        {
            FeatureClassID      = id;
            Name                = name;
            RecordingParameters = new RecordingDefinition ();
            ReferenceSystem     = new ReferenceSystemDefinition ();
            Geometry            = geometry;
        }

        [XmlAttribute]
        public string Version { get; set; } = "0.0";

        /// <summary>
        /// Splits Version at the first dot into integer major and minor parts. For example, "2.15"
        /// gives 2 and 15, and "3" gives 3 and 0. If either side of the dot fails to parse, both
        /// parts are 0, and a null or empty Version also gives 0 and 0. A dot at position 0 is not
        /// treated as a separator, so the whole text is then parsed as the major number.
        /// </summary>
        private void SplitVersion ( out int Major , out int Minor )
        {
            Major = 0;
            Minor = 0;
            if ( !string.IsNullOrEmpty ( Version ) )
            {
                int dotIndex = Version.IndexOf ( '.' );
                if ( dotIndex > 0 )
                {
                    if ( !int.TryParse ( Version.Substring(0,dotIndex)  , NumberStyles.Any  , CultureInfo.InvariantCulture,out Major) ||
                         !int.TryParse ( Version.Substring(dotIndex + 1), NumberStyles.Any  , CultureInfo.InvariantCulture,out Minor) )
                    {
                        Major = 0;
                        Minor = 0;
                    }
                }
                else if ( !int.TryParse ( Version, NumberStyles.Any  , CultureInfo.InvariantCulture , out Major ) )
                    Major = 0;
            }
        }

        /// <summary>
        /// Both version properties re-parse Version on every read and are not serialized, so
        /// Version stays the only stored form.
        /// </summary>
        [XmlIgnore]
        public int MajorVersion
        {
            get
            {
                int Major;
                int Minor;
                SplitVersion ( out Major , out Minor );
                return Major;
            }
        }
        [XmlIgnore]
        public int MinorVersion
        {
            get
            {
                int Major;
                int Minor;
                SplitVersion ( out Major, out Minor );
                return Minor;
            }
        }

        [XmlAttribute]
        public int FeatureClassID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool ReadOnly { get; set; }

        [XmlAttribute]
        public bool Visible { get; set; } = true;

        /// <summary>
        /// XmlSerializer writes the Visible attribute only when this is true, that is, only when
        /// Visible is false. Because Visible defaults to true, a missing attribute reads back as
        /// visible.
        /// </summary>
        [XmlIgnore]
        public bool VisibleSpecified { get { return !Visible; } }

        private GeometryType geometry;
        private string       geometryText;

        /// <summary>
        /// Text form of Geometry as stored in XML. Enum.TryParse accepts enum names and numeric
        /// text, and anything it cannot parse sets Geometry to Unknown. For example, setting "Foo"
        /// while Geometry is Point first stores "Foo", then the Geometry setter replaces it with
        /// "Unknown". If Geometry was already Unknown, that setter returns early and "Foo" is kept.
        /// </summary>
        [XmlAttribute("Geometry")]
        public string GeometryText
        {
            get { return geometryText; }
            set
            {
                if ( geometryText == value )
                    return;
                geometryText = value;
                if ( Enum.TryParse ( value, out GeometryType res ) )
                    Geometry = res;
                else
                    Geometry = GeometryType.Unknown;
            }
        }

        [XmlIgnore]
        public GeometryType Geometry
        {
            get { return geometry; }
            // Assigning the current value returns at once, so the side effects run only on a real
            // change. A change rewrites geometryText and pushes the new geometry into Symbology,
            // creating a SymbologyDefinition for it when there is none yet. RecordingParameters
            // must be non-null when the new value is Point.
            set
            {
                if ( geometry == value )
                    return;

                geometry     = value;
                geometryText = value.ToString ();

                if ( geometry == GeometryType.Point )
                    RecordingParameters.AutoVertex.FrequencyType = AutoVertexFrequencyType.None;


                if ( Symbology == null )
                    Symbology = new SymbologyDefinition ( geometry );
                else
                    Symbology.Geometry = geometry;
            }
        }

        //Optional Tags
        [XmlAttribute]
        public bool UseBluetoothTag { get; set; }

        //Optional Tags
        [XmlElement]
        public ReferenceSystemDefinition ReferenceSystem { get; set; }

        //Optional Tags
        [XmlIgnore]
        public bool HeightUnitSpecified
        {
            // HeightUnit is written only when it exists and holds a known unit.
            get
            {
                return HeightUnit != null &&
                       HeightUnit.Unit != MeasureUnitDefinition.Unknown;
            }
        }

        //Height.Unit
        [XmlElement]
        public HeightUnitDefinition HeightUnit { get; set; } = new HeightUnitDefinition ();

        //Optional Tags
        [XmlElement]
        public GeoidDefinition      Geoid { get; set; }
        /// <summary>
        /// Geoid is written only when it is present with a nonzero Id.
        /// </summary>
        [XmlIgnore]
        public bool                 GeoidSpecified { get { return Geoid != null && Geoid.Id != 0 ; } }

        //Optional Tags
        [XmlElement]
        public RecordingDefinition  RecordingParameters { get; set; }

        //0..1
        [XmlElement]
        public SymbologyDefinition  Symbology { get; set; }

        [XmlIgnore]
        public bool                 SymbologySpecified { get { return Symbology != null;  } }

        //Optional Tags
        private readonly Collection<AttributeDefinition> attributes = new Collection<AttributeDefinition> ();
        [XmlArray("Attributes")]
        [XmlArrayItem("Attribute", typeof( AttributeDefinition ))]
        public Collection<AttributeDefinition> Attributes { get { return attributes; } }

        /// <summary>
        /// Both backing collections are readonly and initialized, so these checks reduce to a
        /// non-empty test. Empty Attributes and Form lists are left out of the XML, and
        /// XmlSerializer fills the get-only collections by adding to the existing instances.
        /// </summary>
        [XmlIgnore]
        public bool                  AttributesSpecified { get { return HasAttributes; } }
        internal bool                HasAttributes { get { return attributes != null && attributes.Count > 0; } }

        private readonly Collection<FormNodeDefinition> form = new Collection<FormNodeDefinition> ();
        [XmlArray("Form")]
        [XmlArrayItem ( "Node", typeof ( FormNodeDefinition ) )]
        public Collection<FormNodeDefinition> Form { get { return form; } }

        [XmlIgnore]
        public bool                  FormSpecified { get { return HasForm; } }

        internal bool                HasForm { get { return form != null && form.Count > 0; } }

        [XmlIgnore]
        public int                   Count { get; set; }

        /// <summary>
        /// Sets Published on every attribute to the given state, and does nothing when there are no
        /// attributes.
        /// </summary>
        public void Publish( bool boPublishState = true )
        {
            if ( !HasAttributes )
                return;
            foreach ( var attib in Attributes )
                attib.Published = boPublishState;
        }

        /// <summary>
        /// Returns false on the first broken rule, and also when any check throws. With no
        /// attributes, the definition is valid at once, without checking symbology, form or
        /// reference system.
        /// </summary>
        public bool IsValid ( )
        {
            try
            {
                if ( !HasAttributes )
                    return true;

                // ID sets filled in the first pass: all IDs, hidden IDs, deleted IDs, IDs that can
                // serve as a media export name, and the NFC indexes in use.
                var KnownAttributes = new HashSet<int> ();
                var DisabledAttributes = new HashSet<int> ();
                var DeletedAttributesIDs = new HashSet<int> ();
                var ExportedNameAttributesIDs = new HashSet<int> ();
                var NFCindexes = new HashSet<int> ();


                foreach ( var attrib in Attributes )
                {
                    // Attribute IDs must be unique, so a second occurrence of an ID fails
                    // validation.
                    if ( KnownAttributes.Contains ( attrib.ID ) )
                        return false;

                    _ = KnownAttributes.Add ( attrib.ID );

                    if ( attrib.Hidden )
                        _ = DisabledAttributes.Add ( attrib.ID );

                    if ( attrib.Deleted )
                        _ = DeletedAttributesIDs.Add ( attrib.ID );

                    // A non-deleted attribute can serve as a media export name when it is Double,
                    // non-boolean Text, Unknown, or FeatureGuid metadata.
                    if ( !attrib.Deleted )
                        if ( attrib.Format == AttributeFormat.Double ||
                            ( attrib.Format == AttributeFormat.Text && !attrib.Text.Boolean ) ||
                            (attrib.Format == AttributeFormat.Unknown) ||
                            ( attrib.Format == AttributeFormat.Metadata  && attrib.Metadata.Info == MetadataInfo.FeatureGuid)  )//when delete can't use as media name attribute
                            _ = ExportedNameAttributesIDs.Add ( attrib.ID );

                    if ( !attrib.IsValid () )
                        return false;

                    // A metadata attribute must suit the feature's geometry, using the table in
                    // MetaDataCompatibleWithGeometry.
                    if ( attrib.Format == AttributeFormat.Metadata )
                        if ( !MetaDataCompatibleWithGeometry ( attrib.Metadata.Info, Geometry ) )
                            return false;

                    //Validation of Near Field Communication tags
                    if ( !attrib.Deleted && attrib.NFCIndex > 0 )
                    {
                        if ( NFCindexes.Contains ( attrib.NFCIndex ) )   //Avoid duplicate
                            return false;
                        _ = NFCindexes.Add ( attrib.NFCIndex );
                    }
                }

                // Media links are checked in a second pass because the export-name attribute may
                // come after the media attribute in the list. ExportedNameAttributesIDs must be
                // complete before any link is tested.
                foreach ( var attrib in Attributes )
                {
                    if ( attrib.Format == AttributeFormat.Picture )
                    {
                        if ( !IsValidMedia ( attrib.Picture, ExportedNameAttributesIDs ) )
                            return false;
                    }
                    else if ( attrib.Format == AttributeFormat.Video )
                    {
                        if ( !IsValidMedia ( attrib.Video, ExportedNameAttributesIDs ) )
                            return false;
                    }
                    else if ( attrib.Format == AttributeFormat.Sound )
                    {
                        if ( !IsValidMedia ( attrib.Sound, ExportedNameAttributesIDs ) )
                            return false;
                    }
                }

                if ( !Symbology.IsValid ( Attributes ) )
                    return false;

                // The form tree is validated from level 0, the only level where conditional nodes
                // are allowed.
                if ( !IsScenarioValid ( KnownAttributes, DisabledAttributes,DeletedAttributesIDs, Form,0 ) )
                    return false;

                if ( ReferenceSystem != null ) // 2.15 added reference system optional
                    if ( !ReferenceSystem.IsValid () )
                        return false;

                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// An ExportNameAttributeID of 0 means there is no export-name link. Any other value must
        /// be one of the collected name IDs, so a link to a boolean Text attribute or to a deleted
        /// attribute fails.
        /// </summary>
        private static bool IsValidMedia ( MediaAttributeDefinition media, HashSet<int> ExportedNameAttributesIDs )
        {
            if ( media.ExportNameAttributeID == 0 )
                return true;

            if ( !ExportedNameAttributesIDs.Contains ( media.ExportNameAttributeID ) )
                return false;

            return true;
        }

        /// <summary>
        /// Recursively checks a list of form nodes. Attribute nodes must point to a known,
        /// non-deleted attribute, though hidden ones are allowed. Conditionals may appear only at
        /// level 0, so their branches, checked at level 1, cannot hold further conditionals.
        /// Headers need every translation to have a non-blank language and text. Other node formats
        /// pass without checks.
        /// </summary>
        private static bool IsScenarioValid ( HashSet<int> KnownAttributes , HashSet<int> DisabledAttributes, HashSet<int> DeletedAttributesIDs, Collection<FormNodeDefinition> Scenario  ,int level )
        {
            foreach ( var node in Scenario )
            {
                switch ( node.Format )
                {
                    case NodeFormat.Attribute:
                        if ( node.Attribute == null )
                            return false;
                        if ( !KnownAttributes.Contains ( node.Attribute.AttributeID ) )
                            return false;
                        if ( DeletedAttributesIDs.Contains ( node.Attribute.AttributeID ) )
                            return false;
                        break;

                    case NodeFormat.Conditional:
                        if ( level > 0 )//child nodes cannot contain conditional
                            return false;

                        if ( node.Conditional == null )
                            return false;

                        // A conditional with no condition items still has both of its branches
                        // validated.
                        if ( node.Conditional.ConditionItems != null )
                        {
                            foreach ( var item in node.Conditional.ConditionItems )
                            {
                                if ( ( item.LeftAttributeID > 0 ) && // 0 = self
                                     !KnownAttributes.Contains ( item.LeftAttributeID ) )
                                    return false;

                                // A condition may not test a hidden or a deleted attribute.
                                if ( DisabledAttributes.Contains ( item.LeftAttributeID ) )
                                    return false;

                                if ( DeletedAttributesIDs.Contains ( item.LeftAttributeID ) )
                                    return false;
                            }
                        }

                        if ( node.Conditional.HasConditionTrueNodes )
                            if ( !IsScenarioValid ( KnownAttributes, DisabledAttributes, DeletedAttributesIDs , node.Conditional.ConditionTrueNodes, ( level + 1 ) ) )
                                return false;
                        if ( node.Conditional.HasConditionFalseNodes )
                            if ( !IsScenarioValid ( KnownAttributes, DisabledAttributes, DeletedAttributesIDs , node.Conditional.ConditionFalseNodes, ( level + 1 ) ) )
                                return false;
                        break;

                    //Enfin validation des titres
                    case NodeFormat.Header:
                        if ( node.Header == null )
                            return false;
                        foreach ( var item in node.Header.Translations )
                        {
                            if ( string.IsNullOrWhiteSpace ( item.Language ) )
                                return false;
                            if ( string.IsNullOrWhiteSpace ( item.Text ) )
                                return false;
                        }
                        break;
                }

            }
            return true;
        }

        /// <summary>
        /// Returns whether a metadata kind can be stored for a geometry, and an Unknown geometry
        /// accepts every kind. The first listed group requires Point. VerticesCount and Length
        /// require Line or Polygon, and Area requires Polygon. The creation and change times,
        /// FeatureGuid, None and Unknown fit any geometry. Any kind not listed is rejected. For
        /// example, Area on a Line gives false.
        /// </summary>
        internal static bool MetaDataCompatibleWithGeometry ( MetadataInfo metaType, Dictionary.GeometryType geoType )
        {
            if ( geoType == GeometryType.Unknown )
                return true;
            switch ( metaType )
            {
                case MetadataInfo.Unknown:
                    return true;
                case MetadataInfo.StartDateTime:
                case MetadataInfo.HorizontalAccuracy:
                case MetadataInfo.PDOP:
                case MetadataInfo.HDOP:
                case MetadataInfo.SatCount:
                case MetadataInfo.StdDevLat:
                case MetadataInfo.StdDevLon:
                case MetadataInfo.StdDevHgt:
                case MetadataInfo.Source:
                case MetadataInfo.AntennaHeightM:
                case MetadataInfo.Duration:
                case MetadataInfo.LatY:
                case MetadataInfo.LonX:
                case MetadataInfo.EllipsoidHeight:
                case MetadataInfo.GeoidUndulation:
                case MetadataInfo.MSLHeight:
                case MetadataInfo.ValidPositionsCount:
                case MetadataInfo.SolutionType:
                case MetadataInfo.OffsetBearing:
                case MetadataInfo.OffsetDistance:
                case MetadataInfo.NFCWriteDateTime:
                    return geoType == GeometryType.Point;

                case MetadataInfo.VerticesCount:
                case MetadataInfo.Length:
                    return geoType == GeometryType.Polygon || geoType == GeometryType.Line;

                case MetadataInfo.Area:
                    return geoType == GeometryType.Polygon;

                case MetadataInfo.None:
                case MetadataInfo.CreatedDate:
                case MetadataInfo.CreatedDateTime:
                case MetadataInfo.CreatedTime:
                case MetadataInfo.LastChangedDate:
                case MetadataInfo.LastChangedDateTime:
                case MetadataInfo.LastChangedTime:
                case MetadataInfo.FeatureGuid:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Removes, in place and recursively, attribute nodes whose ID is in HiddenIdToRemove, and
        /// every inactive conditional together with its branches. The index moves forward only when
        /// nothing was removed, because RemoveAt shifts the next node into the current slot. For
        /// example, with nodes [A hidden, B], A is removed at index 0, and B is then examined at
        /// index 0.
        /// </summary>
        private static void RemoveHiddenFromScenario ( Collection<FormNodeDefinition> FormNodes, HashSet<int> HiddenIdToRemove )
        {
            var I = 0;
            while ( I < FormNodes.Count )
            {
                var Node = FormNodes[I];
                switch ( Node.Format )
                {
                    case NodeFormat.Attribute:
                        if ( Node.Attribute != null )
                        {
                            if ( HiddenIdToRemove.Contains ( Node.Attribute.AttributeID ) )
                                FormNodes.RemoveAt(I);
                            else
                                I++;
                        }
                        else
                            I++;
                        break;
                    case NodeFormat.Conditional:
                        if ( Node.Conditional != null )
                        {
                            // An active conditional is kept, and its branches are pruned by the
                            // same rule.
                            if ( !Node.Conditional.Active )
                                FormNodes.RemoveAt ( I );
                            else
                            {
                                I++;
                                if ( Node.Conditional.HasConditionTrueNodes )
                                    RemoveHiddenFromScenario ( Node.Conditional.ConditionTrueNodes, HiddenIdToRemove );
                                if ( Node.Conditional.HasConditionFalseNodes )
                                    RemoveHiddenFromScenario ( Node.Conditional.ConditionFalseNodes, HiddenIdToRemove );
                            }
                        }
                        else
                            I++;
                        break;
                    default:
                        I++;
                        break;
                }
            }
        }

        /// <summary>
        /// Rewrites, in place and recursively, the attribute IDs of attribute nodes and condition
        /// items through the old-to-new map. Every referenced ID must be a key, because the
        /// Dictionary indexer throws KeyNotFoundException otherwise. Condition items whose
        /// LeftAttributeID is 0 are left unchanged.
        /// </summary>
        private static void RemapAttributeIdsInScenario(Collection<FormNodeDefinition> Scenario, Dictionary<int,int> AttributesIdToChange)
        {
            foreach (var Node in Scenario)
            {
                switch (Node.Format)
                {
                    case NodeFormat.Attribute:
                        if (Node.Attribute != null)
                            Node.Attribute.AttributeID = AttributesIdToChange[Node.Attribute.AttributeID];
                        break;

                    case NodeFormat.Conditional:
                        if (Node.Conditional != null)
                        {
                            if (Node.Conditional.ConditionItems != null)
                                foreach (var item in Node.Conditional.ConditionItems)
                                {
                                    if (item.LeftAttributeID > 0)
                                        item.LeftAttributeID = AttributesIdToChange[item.LeftAttributeID]; //0=self
                                }
                            if (Node.Conditional.HasConditionTrueNodes)
                                RemapAttributeIdsInScenario(Node.Conditional.ConditionTrueNodes, AttributesIdToChange);
                            if (Node.Conditional.HasConditionFalseNodes)
                                RemapAttributeIdsInScenario(Node.Conditional.ConditionFalseNodes, AttributesIdToChange);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reports whether the geometry, or any of symbology, recording parameters, height unit,
        /// attributes or form nodes, holds an Unknown value. Null parts are skipped.
        /// </summary>
        public bool HasUnknown()
        {
            if (geometry == GeometryType.Unknown)
                return true;

            if (Symbology != null && Symbology.HasUnknown())
                return true;

            if (RecordingParameters != null && RecordingParameters.HasUnknown())
                return true;

            if (HeightUnit != null && HeightUnit.HasUnknown())
                return true;

            foreach (var at in Attributes)
                if (at.HasUnknown())
                    return true;

            foreach (var nd in form)
                if (nd.HasUnknown())
                    return true;

            return false;
        }
    }
}
