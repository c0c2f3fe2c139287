/*
 * Stores one collected feature as a row of the SQLite Features table and keeps two forms of it in
 * step: the stored JSON strings (Location, AttributeValues, GeoJsonGeometry) and the in-memory
 * objects (LocationObject, AttributesList, Label) that the rest of the app reads.
 * DeserializeLocation and DeserializeAttributes rebuild the objects from the strings, resolving
 * the feature class, the datum-shift offset and the display label along the way.
 * SerializeAttributes and SerializeLocation write the objects back and also record remembered last
 * values on the class's attribute definitions. FeatureClass must be set before attributes are
 * parsed, written or drawn, because every attribute lookup, the label attribute and the symbol go
 * through it. The metadata methods fill attribute values from the location, an averaging
 * calculator, timestamps and the current mapping projection, and CreateHistoryEntry turns the row
 * into a history record.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common.Location;
using Torvoza.Common.SVG;
using Torvoza.Common.RefSys;
using Torvoza.Common;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Library.Projection;
using FFImageLoading.Svg.Forms;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    /// <summary>
    /// Public properties without [Ignore] become columns of this table; the [Ignore] ones are
    /// rebuilt in memory from the stored strings each time a row is loaded.
    /// </summary>
    [Table("Features")]

    public class FeatureItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Empty until the constructor for new features asks the session for an ID, or a copy
        /// brings one over.
        /// </summary>
        [PrimaryKey]
        public string FeatureGUID { get; set; } = "";
        public int FeatureClassID { get; set; }
        /// <summary>
        /// JSON form of LocationDefinition; DeserializeLocation skips parsing when this is null or
        /// empty, and SerializeLocation only overwrites it when the geometry has enough vertices.
        /// </summary>
        public string Location { get; set; }
        public int FeatureFlags { get; set; }
        /// <summary>
        /// JSON object that maps an attribute ID, written as a decimal string, to its value, for
        /// example {"3": 12.5}; SerializeAttributes leaves metadata attributes out of it.
        /// </summary>
        public string AttributeValues { get; set; } = "";

        public string CreatedSessionGUID { get; set; } = "";
        public int CreatedUserID { get; set; }
        /// <summary>
        /// Kept as text and compared with String.Compare when deciding whether a remembered last
        /// value is newer, so these stamps sort in time order only while they share one fixed-width
        /// format such as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public string CreatedUtcDateTime { get; set; } = "";
        public string LastSessionGUID { get; set; } = "";
        public int LastUserID { get; set; }
        public string LastUtcDateTime { get; set; } = "";

        /// <summary>
        /// Parsed form of Location; filled by DeserializeLocation and serialized back by
        /// SerializeLocation.
        /// </summary>
        [Ignore]
        public LocationDefinition LocationObject { get; set; }

        /// <summary>
        /// One AttributeItem per attribute; DeserializeAttributes clears and refills it from
        /// AttributeValues, and SerializeAttributes writes it back.
        /// </summary>
        [Ignore]
        public List<AttributeItem> AttributesList { get; set; } = new List<AttributeItem>() ;

        /// <summary>
        /// Display text chosen by DeserializeAttributes from the class's label attribute, or from
        /// the last-change time when the class has none.
        /// </summary>
        [Ignore]
        public string Label { get; set; } = "";
     
        /// <summary>
        /// Unlike the objects around it this is stored as a column; SerializeGeoJson produces it
        /// from the current location.
        /// </summary>
        public string GeoJsonGeometry { get; set; } = "";

        /// <summary>
        /// Shared definition that supplies the attribute definitions, symbology and label
        /// attribute; copies keep the same instance rather than a clone.
        /// </summary>
        [Ignore]
        public FeatureDefinition FeatureClass { get; set; }

        [Ignore]
        public bool ReadOnly { get; set; } = false;
     
        
        /// <summary>
        /// Builds a new SVG image source from the class symbology each time it is read, applying
        /// SymbolFillOverride when set; FeatureClass must not be null here.
        /// </summary>
        [Ignore]
        public SvgImageSource SymbolSvgSource =>
            SvgImageSource.FromSvgString(Torvoza.Common.SVG.SVGSymbolGenerator.GenerateSVGContent(FeatureClass.Symbology, 0,0,false,RGBCubeTypeEnum.None, SymbolFillOverride));
        /// <summary>
        /// True only for features made by the new-feature constructor or copied from one;
        /// SerializeAttributes then records last values for every attribute instead of only changed
        /// ones.
        /// </summary>
        [Ignore]
        public bool IsBeingCreated { get; set; } = false;

        /// <summary>
        /// Optional fill that replaces the symbology fill when drawing; both copy paths give the
        /// copy its own FillDefinition.
        /// </summary>
        [Ignore]
        public FillDefinition SymbolFillOverride { get; set; }

        /// <summary>
        /// Supplies the geoid model for MSLHeight and GeoidUndulation metadata; set only by the
        /// constructors, so CopyFrom leaves it unchanged.
        /// </summary>
        [Ignore]
        public ProjectItem CurrentProject { get; private set; }

        /// <summary>
        /// Carried over by the copy constructor but not by CopyFrom.
        /// </summary>
        [Ignore]
        public bool JustScanned { get; set; } = false;



        // Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        /// <summary>
        /// PropertyChanged starts with an empty delegate, so Invoke works even when nothing has
        /// subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Parameterless constructor, as SQLite needs when it builds rows; the placeholder
        /// FeatureClass with ID 0 is what makes DeserializeLocation look the real class up by
        /// FeatureClassID.
        /// </summary>
        public FeatureItem()
        {
            FeatureGUID = "";
            FeatureClassID = 0;
            FeatureFlags = 0;
            AttributeValues = "";
            Label = "";
            GeoJsonGeometry = "";
            FeatureClass = new FeatureDefinition(0, GeometryType.Point);
            LocationObject = new LocationDefinition(GeometryType.Point);
        }

        /// <summary>
        /// Starts a brand-new feature: the ID comes from the session, AttributeValues is the empty
        /// object "{}", AttributesList gets one value-less item per class attribute, and the
        /// location takes the class's geometry type. The created and last-change fields stay empty
        /// here.
        /// </summary>
        public FeatureItem(FeatureDefinition FC, SessionItem Session, ProjectItem currentProject = null)
        {
            FeatureGUID = Session.CreateFeatureID();
            FeatureClassID = FC.FeatureClassID;
            FeatureFlags = 0;
            AttributeValues = "{}";
            Label = Language.Collecting_Title_NewFeature;
            FeatureClass = FC;
            IsBeingCreated = true;
            CurrentProject = currentProject;

            foreach (AttributeDefinition attrDef in FC.Attributes)
            {
                var newAtribItem = new AttributeItem(attrDef.ID, attrDef);

                this.AttributesList.Add(newAtribItem);
            }

            LocationObject = new LocationDefinition(FC.Geometry);
        }

        /// <summary>
        /// Builds a copy from the stored strings and shared references; FeatureFlags is reset to 0
        /// rather than copied. LocationObject and AttributesList are rebuilt from Location and
        /// AttributeValues, so edits in the source that were not yet serialized are not carried
        /// over.
        /// </summary>
        public FeatureItem(FeatureItem sourceFeature, ProjectItem currentProject = null)
        {
            this.FeatureGUID = sourceFeature.FeatureGUID;
            this.FeatureClassID = sourceFeature.FeatureClassID;
            this.FeatureFlags = 0;
            this.AttributeValues = sourceFeature.AttributeValues;
            this.GeoJsonGeometry = sourceFeature.GeoJsonGeometry;
            this.Location = sourceFeature.Location;
            this.CreatedSessionGUID = sourceFeature.CreatedSessionGUID;
            this.CreatedUserID = sourceFeature.CreatedUserID;
            this.CreatedUtcDateTime = sourceFeature.CreatedUtcDateTime;
            this.LastSessionGUID = sourceFeature.LastSessionGUID;
            this.LastUserID = sourceFeature.LastUserID;
            this.LastUtcDateTime = sourceFeature.LastUtcDateTime;

            this.Label = sourceFeature.Label;
            this.FeatureClass = sourceFeature.FeatureClass;
            this.ReadOnly = sourceFeature.ReadOnly;
            this.IsBeingCreated = sourceFeature.IsBeingCreated;
            this.JustScanned = sourceFeature.JustScanned;
            this.CurrentProject = currentProject;

            // A new FillDefinition, so setting Color or Opacity on one feature's override does not
            // change the other's.
            if (sourceFeature.SymbolFillOverride != null)
            {
                this.SymbolFillOverride = new FillDefinition();
                this.SymbolFillOverride.Color = sourceFeature.SymbolFillOverride.Color;
                this.SymbolFillOverride.Opacity = sourceFeature.SymbolFillOverride.Opacity;
            }

            // Location is parsed first because DeserializeAttributes can compute metadata values
            // that read LocationObject.
            DeserializeLocation();
            DeserializeAttributes();
        }

        /// <summary>
        /// Same field copy as the copy constructor, applied to an existing instance; CurrentProject
        /// and JustScanned keep their current values, and a source without an override clears this
        /// one.
        /// </summary>
        public void CopyFrom(FeatureItem sourceFeature)
        {
            this.FeatureGUID = sourceFeature.FeatureGUID;
            this.FeatureClassID = sourceFeature.FeatureClassID;
            this.FeatureFlags = 0;
            this.AttributeValues = sourceFeature.AttributeValues;
            this.GeoJsonGeometry = sourceFeature.GeoJsonGeometry;
            this.Location = sourceFeature.Location;
            this.CreatedSessionGUID = sourceFeature.CreatedSessionGUID;
            this.CreatedUserID = sourceFeature.CreatedUserID;
            this.CreatedUtcDateTime = sourceFeature.CreatedUtcDateTime;
            this.LastSessionGUID = sourceFeature.LastSessionGUID;
            this.LastUserID = sourceFeature.LastUserID;
            this.LastUtcDateTime = sourceFeature.LastUtcDateTime;

            this.Label = sourceFeature.Label;
            this.FeatureClass = sourceFeature.FeatureClass;
            this.ReadOnly = sourceFeature.ReadOnly;
            this.IsBeingCreated = sourceFeature.IsBeingCreated;

            if (sourceFeature.SymbolFillOverride != null)
            {
                this.SymbolFillOverride = new FillDefinition();
                this.SymbolFillOverride.Color = sourceFeature.SymbolFillOverride.Color;
                this.SymbolFillOverride.Opacity = sourceFeature.SymbolFillOverride.Opacity;
            }
            else
            {
                this.SymbolFillOverride = null;
            }

            DeserializeLocation();
            DeserializeAttributes();
        }

        /// <summary>
        /// Parses Location into LocationObject, then refreshes the datum-shift offset. A parse
        /// error is swallowed and LocationObject keeps its previous value. The definition comes
        /// from FeatureClass, or from the collect manager's forms list by FeatureClassID when
        /// FeatureClass is missing or only the placeholder.
        /// </summary>
        public void DeserializeLocation()
        {
            try
            {
                if (this.Location != null && this.Location != String.Empty)
                {
                    LocationObject = JsonConvert.DeserializeObject<LocationDefinition>(this.Location);
                    LocationObject.UpgradeVersion();
                }
            }
            catch (Exception)
            {
            }

            var collectManager = CollectManager.Instance();
            FeatureDefinition definition = FeatureClass;
            // An ID of 0 marks the placeholder made by the parameterless constructor.
            if (definition == null || definition.FeatureClassID == 0)
                definition = collectManager.MyFormsList.FirstOrDefault(x => x.FeatureClassID == this.FeatureClassID);

            // When no definition is found, or its reference system does not use a datum shift, the
            // else branch clears any offset that was deserialized with the location.
            if (definition != null && definition.ReferenceSystem.UseDatumShift)
            {
                //  we get the parameters of the project mapping
                if (LocationObject != null && LocationObject.Locations.Count > 0)
                {
                    // The datum model is picked by the datum name of the selected project's
                    // mapping; with no list or no match, no new offset is computed and any
                    // deserialized offset is left in place.
                    var datumModel = collectManager.DatumShiftList?.Get(
                        collectManager.MySelectedProject.ProjectParameters.Presentation.Mapping.DatumName);
                    if (datumModel != null)
                    {
                        var datumShiftHelper =
                            new DatumShiftHelperExtended(datumModel.Parameters);
                        // Only the latest position of the first location is shifted, and the
                        // result is stored as a difference, not as a position: for example a
                        // source latitude of 46.000000 shifted to 46.000012 gives LatitudeDD
                        // 0.000012. GetPositionMetadataAttributeValue later hands this offset to
                        // DatumShiftUtility.
                        if (DatumShiftHelperExtended.NeedsShift(LocationObject))
                        {
                            //  we perform the datum shift
                            var SourcePosition =
                                LocationObject.Locations[0].Position.Latest;
                            var shifted =
                                datumShiftHelper.Shift(LocationObject.Locations[0],
                                    LocationObject.Locations[0].Position.Latest);

                            LocationObject.DatumShiftLatLonH = new PositionItem()
                            {
                                LatitudeDD = shifted.LatitudeDD - SourcePosition.LatitudeDD,
                                LongitudeDD = shifted.LongitudeDD - SourcePosition.LongitudeDD,
                                EllipsoidHeightM = shifted.EllipsoidHeightM - SourcePosition.EllipsoidHeightM,
                            };
                        }
                    }
                }
            }
            else
            {
                //  if the user has bypassed the datum shift, we remove it
                if (LocationObject != null)
                    LocationObject.DatumShiftLatLonH = null;
            }
        }


        /// <summary>
        /// Rebuilds AttributesList and Label from AttributeValues in three passes: stored values,
        /// then class attributes missing from the JSON, then a time-based label when no label
        /// attribute was seen. With batchMode it also records remembered last values for features
        /// last edited by userId. Any exception ends the method silently, possibly with a partly
        /// filled list.
        /// </summary>
        public void DeserializeAttributes(bool batchMode = false, int userId = -1)
        {
            try
            {
                var AttrValuePairs = JsonConvert.DeserializeObject<Dictionary<string, Object>>(this.AttributeValues);

                // First we refresh the list of values
                this.AttributesList.Clear();
                var noLabel = true;

                // here we create the Unkown Attribute counter
                // this is used when the attribute is not found in the current feature class list
                int attrUnnamedCount = 0;

                // Keys that do not parse as integers are skipped.
                foreach (var AttrValuePair in AttrValuePairs)
                {
                    // First we create the AttributeItem and find the corresponding Attribute Definition
                    if (int.TryParse(AttrValuePair.Key, out int AttribID))
                    {
                        var attrDef = this.FeatureClass.Attributes.ToList().Find(x => x.ID == AttribID);

                        // An ID that is no longer in the class gets a Text definition with a
                        // made-up name; the first such ID gets definition ID 0 and the name
                        // "Attribute01", because the counter is raised before it is formatted. The
                        // item still keeps the stored ID.
                        if (attrDef == null)
                        {
                            // This can happen when we load a old version feature class

                            // we create a new remo attribute here
                            attrDef = new AttributeDefinition(attrUnnamedCount++,
                                "Attribute" + attrUnnamedCount.ToString("00"), AttributeFormat.Text);
                        }

                        // the object must be passed as long if it is not saved
                        // this is unfortunately a limitation of the object builder json library
                        AttributeItem newAtribItem;

                        // Json.NET gives whole numbers as Int64 when the target is object, so they
                        // are turned into double here; a stored 5 becomes 5.0, matching values
                        // that already arrive as Double.
                        if (AttrValuePair.Value != null &&
                            (AttrValuePair.Value.GetType() == typeof(Int64) || AttrValuePair.Value.GetType() == typeof(Int32)))
                        {
                            newAtribItem = new AttributeItem(AttribID, attrDef, Convert.ToDouble(AttrValuePair.Value));
                            this.AttributesList.Add(newAtribItem);
                        }
                        else
                        {
                            newAtribItem = new AttributeItem(AttribID, attrDef, AttrValuePair.Value);
                            this.AttributesList.Add(newAtribItem);
                        }

                        // In this loop we also check the attribute corresponding to the label of the feature
                        if (AttribID == this.FeatureClass.Symbology.Label.AttributeID)
                        {
                            if (AttrValuePair.Value == null)
                                this.Label = String.Empty;
                            else if (attrDef.Format == AttributeFormat.Double)
                            {
                                this.Label = String.Format("{0:F" + attrDef.Double.Decimals + "}", AttrValuePair.Value);
                            }
                            else if (attrDef.Format == AttributeFormat.Bool)
                                this.Label = AttrValuePair.Value is bool ?
                                    ((bool)AttrValuePair.Value ? Language.Collecting_Boolean_Yes : Language.Collecting_Boolean_No) : "";
                            else if (attrDef.Format == AttributeFormat.Text &&
                                     attrDef.Text.ExternalChoiceList != null && attrDef.Text.ExternalChoiceList.Count > 0)
                            {
                                var selectedChoice = attrDef.Text.ExternalChoiceList.FirstOrDefault(
                                    x => x.Value == AttrValuePair.Value.ToString());

                                if (selectedChoice != null)
                                    this.Label = selectedChoice.Label;
                                else
                                    this.Label = AttrValuePair.Value.ToString();
                            }
                            else
                                this.Label = AttrValuePair.Value.ToString();

                            noLabel = false;
                        }

                        // Now, we will save last value if we are in batch
                        if (batchMode && attrDef.Format == AttributeFormat.Double && attrDef.Double.AutoIncrement &&
                            AttrValuePair.Value != null && LastUserID == userId)
                        {
                            //  For optimization, we test if the string comparison makes sense before we parse the
                            //  possibly double values
                            if (String.Compare(CreatedUtcDateTime, attrDef.Double.LastValueCreatedUtcDateTime) > 0)
                            {
                                // In batch mode a value is remembered only when this feature was
                                // last edited by userId and was created later than the stamp
                                // already stored on the definition, so after a pass over many
                                // features the definition holds the value from the most recently
                                // created one.
                                attrDef.Double.LastValue = Convert.ToDouble(AttrValuePair.Value);
                                attrDef.Double.LastValueCreatedUtcDateTime = CreatedUtcDateTime;
                            }
                        }
                        else if (batchMode && attrDef.RememberLastAnswer && AttrValuePair.Value != null &&
                                 LastUserID == userId)
                        {
                            // Attributes that remember their last answer use the same newer-than
                            // test, applied separately to the Double, Text or Bool last value.
                            if (attrDef.Format == AttributeFormat.Double)
                            {
                                if (String.Compare(CreatedUtcDateTime, attrDef.Double.LastValueCreatedUtcDateTime) > 0)
                                {
                                    attrDef.Double.LastValue = Convert.ToDouble(AttrValuePair.Value);
                                    attrDef.Double.LastValueCreatedUtcDateTime = CreatedUtcDateTime;
                                }
                            }
                            else if (attrDef.Format == AttributeFormat.Text)
                            {
                                if (String.Compare(CreatedUtcDateTime, attrDef.Text.LastValueCreatedUtcDateTime) > 0)
                                {
                                    attrDef.Text.LastValue = Convert.ToString(AttrValuePair.Value);
                                    attrDef.Text.LastValueCreatedUtcDateTime = CreatedUtcDateTime;
                                }
                            }
                            else if (attrDef.Format == AttributeFormat.Bool &&
                                     String.Compare(CreatedUtcDateTime, attrDef.Bool.LastValueCreatedUtcDateTime) > 0)
                            {
                                // Here the newer-than test is part of the else-if itself, so an
                                // older Bool value falls through and changes nothing.
                                attrDef.Bool.LastValue = Convert.ToBoolean(AttrValuePair.Value);
                                attrDef.Bool.LastValueCreatedUtcDateTime = CreatedUtcDateTime;
                            }
                        }
                    }
                }

                // After this loop, we look for other attributes that where not in this list of attributes
                // but are in the attribute definition list (this can happen if we add an attribute after the feature
                // has been created).  We add them to the list
                foreach (var attrDef in this.FeatureClass.Attributes)
                {
                    // Class attributes absent from the stored JSON are added here; since
                    // SerializeAttributes never writes metadata attributes, those are normally
                    // rebuilt in this pass and get fresh values each time.
                    if (this.AttributesList.FirstOrDefault(x => x.Id == attrDef.ID) == null)
                    {
                        // it was not in the list, so we add it
                        var newAtribItem = new AttributeItem(attrDef.ID, attrDef);

                        // if this is a metadata attribute we take the metadata
                        if (attrDef.HasMetadata)
                        {
                            // Outside batch mode the full metadata value is computed, which can
                            // parse the location; in batch mode only the feature GUID is filled
                            // in.
                            if (!batchMode)
                            {
                                this.GetMetadataAttributeValue(newAtribItem);
                            }
                            else if (newAtribItem.AttrDef.Metadata.Info == MetadataInfo.FeatureGuid)
                            {
                                //  IMPORTANT:  we need the correct and latest feature GUID for post processing ...
                                newAtribItem.AttributeValue = this.FeatureGUID;
                            }
                        }

                        this.AttributesList.Add(newAtribItem);

                        // In this loop we also check the attribute corresponding to the label of the feature
                        if (attrDef.ID == this.FeatureClass.Symbology.Label.AttributeID)
                        {
                            // Same label rules as the first pass, except that Text values have no
                            // choice-list lookup and are shown with ToString.
                            if (newAtribItem.AttributeValue == null)
                                this.Label = String.Empty;
                            else if (attrDef.Format == AttributeFormat.Double)
                            {
                                this.Label = String.Format("{0:F" + attrDef.Double.Decimals + "}",
                                    newAtribItem.AttributeValue);
                            }
                            
                            else if (attrDef.Format == AttributeFormat.Bool)
                                this.Label = newAtribItem.AttributeValue is bool ?
                                    ((bool)newAtribItem.AttributeValue ? Language.Collecting_Boolean_Yes : Language.Collecting_Boolean_No) : "";
                            else
                                this.Label = newAtribItem.AttributeValue.ToString();

                            noLabel = false;
                        }
                    }
                }

                //  when there is no label attribute, the date of the last modification is used

                if (noLabel)
                {

                    // LastUtcDateTime is read as UTC and shown in local time, so a stored 12:00:00
                    // appears as 14:00:00 on a device at UTC+2; if it does not parse, Label keeps
                    // whatever it held before.
                    DateTimeOffset objectValue;

                    if (DateTimeOffset.TryParse(this.LastUtcDateTime, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out objectValue)) {
                        this.Label = objectValue.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Writes AttributesList back into AttributeValues, skipping metadata attributes, and with
        /// updateLastValue records remembered values on the class definitions. For the remembered
        /// value, new features count every attribute and existing ones only attributes whose
        /// HasChanged is true.
        /// </summary>
        public void SerializeAttributes(bool updateLastValue = true)
        {
            var AttrValuePairs = new Dictionary<string, object>();

            foreach (var currentAttribute in this.AttributesList)
            {
                // First we look for the definition
                var attrDef = this.FeatureClass.Attributes.ToList().Find(x => x.ID == currentAttribute.Id) ?? currentAttribute.AttrDef;

                if (!attrDef.HasMetadata)
                {
                    if (updateLastValue)
                    {
                        // IMPORTANT: the logic below must be the same as the one in DetailsViewModel.Save method
                        // on the else statement ... if we change it we also need to change it there

                        //  we save the attribute value into lastValue if the feature is being created OR it has changed
                        if (this.IsBeingCreated  || (currentAttribute.HasChanged) )
                        {

                            // A null value does not update any last value but is still written to
                            // the JSON as null.
                            if (currentAttribute.AttributeValue != null)
                            {
                                if (currentAttribute.AttrDef.Format == AttributeFormat.Double &&
                                    currentAttribute.AttrDef.Double.AutoIncrement)
                                {
                                    attrDef.Double.LastValue = Convert.ToDouble(currentAttribute.AttributeValue);
                                    // The stamp stored with the last value is the feature's
                                    // creation time, the same stamp the batch pass in
                                    // DeserializeAttributes compares against.
                                    attrDef.Double.LastValueCreatedUtcDateTime = this.CreatedUtcDateTime;
                                }
                                else if (currentAttribute.AttrDef.RememberLastAnswer)
                                {
                                    if (currentAttribute.AttrDef.Format == AttributeFormat.Double)
                                    {
                                        attrDef.Double.LastValue = Convert.ToDouble(currentAttribute.AttributeValue);
                                        attrDef.Double.LastValueCreatedUtcDateTime = this.CreatedUtcDateTime;
                                    }
                                    else if (currentAttribute.AttrDef.Format == AttributeFormat.Text)
                                    {
                                        attrDef.Text.LastValue = Convert.ToString(currentAttribute.AttributeValue);
                                        attrDef.Text.LastValueCreatedUtcDateTime = this.CreatedUtcDateTime;
                                    }
                                    else if (currentAttribute.AttrDef.Format == AttributeFormat.Bool)
                                    {
                                        attrDef.Bool.LastValue = Convert.ToBoolean(currentAttribute.AttributeValue);
                                        attrDef.Bool.LastValueCreatedUtcDateTime = this.CreatedUtcDateTime;
                                    }
                                }
                            }
                        }
                    }

                    // Keyed by the ID as a string, matching the keys DeserializeAttributes parses;
                    // a second item with the same ID overwrites the first.
                    AttrValuePairs[currentAttribute.Id.ToString()] = currentAttribute.AttributeValue;
                }
            }


            // The date and time converters control how date and time values are written into the
            // JSON.
            this.AttributeValues = JsonConvert.SerializeObject(AttrValuePairs, new JsonConverter[] { new DateJSONConverter(), new TimeJSONConverter() });
        }


        /// <summary>
        /// Only changes the in-memory items; SerializeAttributes must run afterwards for the
        /// cleared values to reach AttributeValues.
        /// </summary>
        public void ResetHiddenAttributeValues()
        {
            foreach (var currentAttribute in this.AttributesList)
            {
                // we remove the values of the attributes that are not visible
                if (!currentAttribute.IsVisible)
                {
                    currentAttribute.AttributeValue = null;
                }
            }
        }

        /// <summary>
        /// Minimum vertex counts are 1 for a point (exactly), 2 for a line and 3 for a polygon; a
        /// line with a single vertex leaves Location and GeoJsonGeometry as they were.
        /// LocationObject must not be null here.
        /// </summary>
        public void SerializeLocation()
        {
            // We do the serialization only if the position is either
            // - a valid point
            // - a valid line
            // - a valid polygon
                if ((LocationObject.Geometry == GeometryType.Point && LocationObject.Locations.Count == 1) ||
                    (LocationObject.Geometry == GeometryType.Line && LocationObject.Locations.Count > 1) ||
                    (LocationObject.Geometry == GeometryType.Polygon && LocationObject.Locations.Count > 2))
                {
                    Location = Newtonsoft.Json.JsonConvert.SerializeObject(LocationObject);

                    SerializeGeoJson();
                }
        }

        /// <summary>
        /// A null LocationObject is rebuilt from Location first, because the converter reads it
        /// from this feature.
        /// </summary>
        public void SerializeGeoJson()
        {
            if (LocationObject == null)
            {
                DeserializeLocation();
            }

            GeoJsonGeometry = GeoJSONConverter.FeatureToGeoJSON(this);
        }

        /// <summary>
        /// Each of the three created-time metadata kinds receives the full creation stamp string.
        /// </summary>
        public void UpdateCreatedTimeMetadata()
        {
            foreach (var currentAttribute in AttributesList)
            {
                if (currentAttribute.AttrDef.HasMetadata)
                {
                    if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.CreatedDateTime ||
                        currentAttribute.AttrDef.Metadata.Info == MetadataInfo.CreatedDate ||
                        currentAttribute.AttrDef.Metadata.Info == MetadataInfo.CreatedTime)
                    {
                        currentAttribute.AttributeValue = this.CreatedUtcDateTime;
                    }
                }
            }
        }


        /// <summary>
        /// Sets metadata attributes from an averaging calculator while a geometry is still being
        /// recorded. It returns at once when the calculator has no positions; otherwise timing
        /// comes from the first position, receiver details from the last one, and coordinates and
        /// accuracy from the average.
        /// </summary>
        public void UpdateMetadataForPartialGeometry(SimpleAveragePositionCalculator avgPositionCalculator)
        {
            // If there is no position we do not update the metadata
            if (avgPositionCalculator.GetNumberOfPositions(false) == 0)
            {
                return;
            }

            // First we get the average position computed on valid positions only
            // this will be used for position; duration etc.
            var avgPosition = avgPositionCalculator.GetAverage();

            // Then we get valid first and last position to compute vertex attributes from there
            var firstLocation = avgPositionCalculator.GetLocationAtIndex(0);
            // The last index is the count minus one, so with 5 positions the last location is
            // index 4.
            var lastLocation = avgPositionCalculator.GetLocationAtIndex(
                avgPositionCalculator.GetNumberOfPositions(false) - 1);

            foreach (var currentAttribute in AttributesList)
            {
                if (currentAttribute.AttrDef.HasMetadata)
                {
                    switch (currentAttribute.AttrDef.Metadata.Info)
                    {
                        case MetadataInfo.HorizontalAccuracy:
                            // An accuracy of exactly 0 is treated as not available and stored as
                            // null; the standard deviations below follow the same rule.
                            if (avgPosition.HorizontalAccuracyM != 0)
                            {
                                currentAttribute.AttributeValue =
                                    avgPosition.HorizontalAccuracyM;
                            }
                            else
                                currentAttribute.AttributeValue = null;

                            // continue moves on to the next attribute; kinds not listed in the
                            // switch keep the value they already had.
                            continue;
                        case MetadataInfo.StdDevLat:
                            if (avgPosition.StdDev != null && avgPosition.StdDev.LatitudeM != 0)
                                currentAttribute.AttributeValue = avgPosition.StdDev.LatitudeM;
                            else
                                currentAttribute.AttributeValue = null;

                            continue;
                        case MetadataInfo.StdDevLon:
                            if (avgPosition.StdDev != null && avgPosition.StdDev.LongitudeM != 0)
                                currentAttribute.AttributeValue = avgPosition.StdDev.LongitudeM;
                            else
                                currentAttribute.AttributeValue = null;

                            continue;
                        case MetadataInfo.StdDevHgt:
                            if (avgPosition.StdDev != null && avgPosition.StdDev.EllipsoidHeightM != 0)
                                currentAttribute.AttributeValue = avgPosition.StdDev.EllipsoidHeightM;
                            else
                                currentAttribute.AttributeValue = null;

                            continue;
                        case MetadataInfo.Duration:
                            currentAttribute.AttributeValue = avgPositionCalculator.GetTotalDuration();
                            continue;
                        case MetadataInfo.ValidPositionsCount:
                            currentAttribute.AttributeValue =
                                avgPositionCalculator.GetNumberOfPositions(true);
                            continue;
                        case MetadataInfo.SatCount:
                            // When the position has no RT data, the null-conditional gives null
                            // and the attribute is cleared.
                            currentAttribute.AttributeValue = lastLocation.Position.RT?.NumberOfSatellites;
                            continue;
                        case MetadataInfo.PDOP:
                            currentAttribute.AttributeValue = lastLocation.Position.RT?.DOPS?.PDOP;
                            continue;
                        case MetadataInfo.HDOP:
                            currentAttribute.AttributeValue = lastLocation.Position.RT?.DOPS?.HDOP;
                            continue;
                        case MetadataInfo.StartDateTime:
                            currentAttribute.AttributeValue = firstLocation.TimeStamp;
                            continue;
                        case MetadataInfo.Source:
                            currentAttribute.AttributeValue = lastLocation.Source;
                            continue;
                        case MetadataInfo.SolutionType:
                            currentAttribute.AttributeValue = lastLocation.Position.RT?.SolutionType;
                            continue;

                        //  In this one, we need to build the object because there is a shift
                        case MetadataInfo.LatY:
                        case MetadataInfo.LonX:
                        case MetadataInfo.EllipsoidHeight:
                        case MetadataInfo.GeoidUndulation:
                        case MetadataInfo.MSLHeight:
                            // A location is built at the averaged coordinates with the last
                            // position's source, so these values go through the same datum shift
                            // and projection as stored features.
                            var positionLocation = LocationItem.CreateLocation(
                                lastLocation.Source,
                                avgPosition.LongitudeDD,
                                avgPosition.LatitudeDD,
                                avgPosition.EllipsoidHeightM);
                            GetPositionMetadataAttributeValue(currentAttribute, positionLocation);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Asks LocationObject for the value first, then replaces it for coordinate, created,
        /// last-changed and GUID kinds. An attribute with no metadata is left alone, and an empty
        /// location is parsed from Location before use.
        /// </summary>
        public void GetMetadataAttributeValue(AttributeItem CurrentAttribute)
        {
            //  it can be null if the user has bypassed attributs so if update so if it is null then we do  not need to invesgtiste
            if (CurrentAttribute.AttrDef.Metadata == null) return;
            if (LocationObject == null || LocationObject.Locations.Count == 0)
                this.DeserializeLocation();
                    
            //  we ask the object to give us the attribute value, date etc.
            CurrentAttribute.AttributeValue = LocationObject.GetAttributeValue(CurrentAttribute.AttrDef.Metadata.Info);

            // Now we do the computation of the location for each type of metadata

            switch (CurrentAttribute.AttrDef.Metadata.Info)
            {
                case MetadataInfo.LatY:
                case MetadataInfo.LonX:
                case MetadataInfo.EllipsoidHeight:
                case MetadataInfo.GeoidUndulation:
                case MetadataInfo.MSLHeight:
                    //  if the metadata attribute is LatY, LonX, Ellip Height, Geoid Undulation , or MSL, we do the computation

                    if (LocationObject != null && LocationObject.Locations.Count > 0 &&
                        LocationObject.Geometry == GeometryType.Point)
                    {
                        // Only point features get projected coordinates; lines and polygons keep
                        // the value LocationObject returned.
                        GetPositionMetadataAttributeValue(CurrentAttribute,
                            LocationObject.Locations[0]);
                    }

                    break;
                case MetadataInfo.CreatedDate:
                case MetadataInfo.CreatedDateTime:
                case MetadataInfo.CreatedTime:
                    // All three created kinds receive the full stamp string, and the last-changed
                    // kinds below do the same with LastUtcDateTime.
                    CurrentAttribute.AttributeValue = this.CreatedUtcDateTime;
                    break;
                case MetadataInfo.LastChangedDate:
                case MetadataInfo.LastChangedDateTime:
                case MetadataInfo.LastChangedTime:
                    CurrentAttribute.AttributeValue = this.LastUtcDateTime;
                    break;
                case MetadataInfo.FeatureGuid:
                    CurrentAttribute.AttributeValue = this.FeatureGUID;
                    break;
            }
        }

        // This is called only by the app data refresher in order to update metadata for post processing
        public void UpdateMetadataAttributeValues()
        {
            // Only updates the in-memory items; metadata values are never written to
            // AttributeValues.
            foreach (var currentAttribute in AttributesList)
            {
                if (currentAttribute.AttrDef.Metadata != null)
                {
                    this.GetMetadataAttributeValue(currentAttribute);
                }
            }
        }

        //  METADATA  special projection
        void GetPositionMetadataAttributeValue(AttributeItem currentAttribute, LocationItem locationItem)
        {
            // With no location, or no shifted position below, the attribute keeps its current
            // value.
            if(locationItem == null)
                return;

            //  we now show metadata shifted
            var dsToCurrentInfo = new DatumShiftUtility(locationItem, LocationObject?.DatumShiftLatLonH);
            // Applies the feature's stored datum-shift offset, which may be null, to this location
            // before projecting.
            var shifted = dsToCurrentInfo.GetShiftedPosition();
            
            if (shifted == null)
                return;
                    
            MappingSystemCoordinate mappingCoord;
            
            try
            {
                // If projection fails, mappingCoord is null and the shifted geographic values are
                // used as they are.
                mappingCoord = ProjectionManager.Singleton().ITRF2000ToCurrentMapping(shifted.LatitudeDD, shifted.LongitudeDD, shifted.EllipsoidHeightM);
            }
            catch
            {
                mappingCoord = null;
            }

            
            if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.LatY)
            {
                // IsLatLon decides whether the mapping gives latitude and longitude or grid Y and
                // X; the same choice is made for LonX below.
                currentAttribute.AttributeValue = mappingCoord == null ? shifted.LatitudeDD : (mappingCoord.IsLatLon ? mappingCoord.Latitude : mappingCoord.Y) ;
            }
            else if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.LonX)
            {
                currentAttribute.AttributeValue = mappingCoord == null ? shifted.LongitudeDD : (mappingCoord.IsLatLon ? mappingCoord.Longitude : mappingCoord.X);
            }
            else if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.EllipsoidHeight)
            {
                currentAttribute.AttributeValue = mappingCoord?.EllipsHeight ?? shifted.EllipsoidHeightM;
            }
            else
            {
                if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.MSLHeight)
                {
                    // MSL height is the ellipsoid height minus the geoid undulation, for example
                    // 350.0 m minus 48.5 m gives 301.5 m; without a project or geoid model the
                    // attribute keeps its current value.
                    var undulation = this.CurrentProject?.GeoidManager?.GetUndulation(shifted.LatitudeDD, shifted.LongitudeDD);
                    if (undulation != null)
                    {
                        currentAttribute.AttributeValue =(mappingCoord?.EllipsHeight ?? shifted.EllipsoidHeightM) - undulation;
                    }
                }
                else if(currentAttribute.AttrDef.Metadata.Info == MetadataInfo.GeoidUndulation)
                {
                    currentAttribute.AttributeValue = this.CurrentProject?.GeoidManager?.GetUndulation(shifted.LatitudeDD, shifted.LongitudeDD);
                }
            }
        }

        /// <summary>
        /// Builds a history record for an action: create records use the created session, user and
        /// time, and other actions use the last ones. Delete records take the given time, or the
        /// current UTC time, as text.
        /// </summary>
        public HistoryItem CreateHistoryEntry(HistoryActions ActionID, String ModifiedValues = null, DateTime? TimeStamp = null)
        {
            var Entry = new HistoryItem()
            {
                FeatureGUID = this.FeatureGUID,
                FeatureClassID = this.FeatureClassID,
                ActionID = ActionID,
                SessionGUID = (ActionID == HistoryActions.Create ) ? this.CreatedSessionGUID : this.LastSessionGUID,
                UserID = (ActionID == HistoryActions.Create) ? this.CreatedUserID : this.LastUserID
            };

            if (ActionID == HistoryActions.Create)
                Entry.UtcDateTime = this.CreatedUtcDateTime;
            else if (ActionID == HistoryActions.Delete)
            {
                // A passed TimeStamp is formatted as given, without conversion to UTC.
                Entry.UtcDateTime = TimeStamp?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else
                Entry.UtcDateTime = this.LastUtcDateTime;

            if (ActionID == HistoryActions.Create)
            {
                // Location and AttributeValues are pasted in as raw JSON text, so the record is
                // valid JSON only when both strings hold JSON; for example it reads { "Location":
                // {...}, "AttributeValues": {"3":1.0}, "FeatureFlags": 0}.
                Entry.Values = "{ \"Location\": " + this.Location  + ", \"AttributeValues\": " +
                    this.AttributeValues + ", \"FeatureFlags\": " + FeatureFlags.ToString() + "}";
            }
            else if (ActionID == HistoryActions.Modify && ModifiedValues != null)
                Entry.Values = ModifiedValues;
            
            // Values stays unset for actions other than create, and for modify when ModifiedValues
            // is null.
            return Entry;
        }
    }
}
