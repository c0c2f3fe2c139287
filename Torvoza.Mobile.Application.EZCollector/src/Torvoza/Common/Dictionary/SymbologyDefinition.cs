/*
 * Describes how features of a layer are drawn on a map: geometry, marker shape and scale, stroke,
 * fill, a label attribute and a fill that varies with an attribute's value. Enum-valued settings
 * are stored twice, as an enum used by code and as text that is serialized, and each setter keeps
 * the pair in step so text that does not parse becomes Unknown instead of failing. HasUnknown
 * reports such unparsed values, and IsValid checks ranges per geometry and cross-checks the label
 * and conditional-fill attributes against the attribute list passed in. The Specified properties
 * make XmlSerializer write stroke, fill, label and conditional fill only where they apply to the
 * geometry.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.Dictionary
{
  [Serializable]
  public class LabelDefinition
  {
    /// <summary>
    /// ID of the attribute whose value labels each feature; zero means no label.
    /// </summary>
    [XmlAttribute]
    public int AttributeID { get; set; }
  }

  [Serializable]
  public class StrokeDefinition
  {
    [XmlAttribute]
    public float Opacity { get; set; } = 1.0f;

    [XmlIgnore]
    public int Color { get; set; }

    /// <summary>
    /// XML form of Color as "#RRGGBB"; the getter pads to six hex digits, so 0x00FF00 becomes
    /// "#00FF00". The setter drops the first character, whatever it is, and reads the rest as
    /// hexadecimal, so "#FF0000" gives 16711680; a blank value leaves Color unchanged.
    /// </summary>
    [XmlAttribute("Color")]
    [JsonIgnore]
    public string HexColor
    {
      get
      {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X6}", Color);
      }

      set
      {
        if (!string.IsNullOrWhiteSpace(value))
        {
          Color = Convert.ToInt32(value.Substring(1), 16);
        }
      }
    }

    [XmlAttribute]
    public int Weight { get; set; } = 1;

    /// <summary>
    /// Color must fit in 24 bits and Opacity in 0 to 1; lines allow a Weight of 1 to 20 and every
    /// other geometry 0 to 10, so a weight of 15 passes for a line and fails for a polygon.
    /// </summary>
    public bool IsValid(GeometryType geometry)
    {
      if (Color < 0 || Color > 0xFFFFFF)
      {
        return false;
      }

      if (Opacity < 0 || Opacity > 1)
      {
        return false;
      }

      if (geometry == GeometryType.Line)
      {
        if (Weight < 1 || Weight > 20)
        {
          return false;
        }
      }
      else
      {
        if (Weight < 0 || Weight > 10)
        {
          return false;
        }
      }

      return true;
    }
  }

  [Serializable]
  public class FillDefinition
  {
    [XmlAttribute]
    public float Opacity { get; set; } = 1.0f;

    [XmlIgnore]
    public int Color { get; set; } = 0xCFEFCF;

    [XmlAttribute("Color")]
    [JsonIgnore]
    public string HexColor
    {
      get
      {
        return string.Format(CultureInfo.InvariantCulture, "#{0:X6}", Color);
      }

      set
      {
        if (!string.IsNullOrWhiteSpace(value))
        {
          Color = Convert.ToInt32(value.Substring(1), 16);
        }
      }
    }

    /// <summary>
    /// Same color and opacity ranges as StrokeDefinition; a fill has no weight to check.
    /// </summary>
    public bool IsValid()
    {
      if (Color < 0 || Color > 0xFFFFFF)
      {
        return false;
      }

      if (Opacity < 0 || Opacity > 1)
      {
        return false;
      }

      return true;
    }
  }

  [Serializable]
  public class ShapeDefinition
  {
    /// <summary>
    /// Backing fields for the enum and its text form; the two setters keep them in step.
    /// </summary>
    private ShapeDrawFormEnum drawForm;
    private string drawFormText;

    [XmlAttribute("DrawForm")]
    [JsonProperty(PropertyName="DrawForm")]
    public string DrawFormText
    {
      get
      {
        return drawFormText;
      }
      // Setting the same text again does nothing. Enum.TryParse here is case-sensitive and also
      // accepts numeric strings; on failure, null included, the enum is forced to Unknown through
      // the DrawForm setter.
      set
      {
        if(drawFormText==value)
        {
          return;
        }
        drawFormText = value;
        if (!Enum.TryParse(value, out drawForm))
        {
          DrawForm = ShapeDrawFormEnum.Unknown;
        }
      }
    }

    [XmlIgnore]
    [JsonIgnore]
    public ShapeDrawFormEnum DrawForm
    {
      get
      {
        return drawForm;
      }
      // Because of the early return, assigning the value the field already holds leaves the text
      // untouched, so on a fresh instance assigning the enum's default value keeps the text null.
      set
      {
        if(drawForm==value)
        {
          return;
        }
        drawForm = value;
        drawFormText = value.ToString();
      }
    }

    public bool HasUnknown()
    {
      return drawForm == ShapeDrawFormEnum.Unknown;
    }

    [XmlAttribute]
    public int Scale { get; set; }

    /// <summary>
    /// Unknown shapes pass so that unparsed data is reported by HasUnknown rather than rejected;
    /// None always fails. Lines and polygons must use Automatic, other geometries must not and need
    /// a Scale of 4 to 100, so a point circle at the constructor's default scale of 15 passes.
    /// </summary>
    public bool IsValid(GeometryType geometry)
    {
      if (DrawForm == ShapeDrawFormEnum.Unknown)
      {
        return true;
      }
      if (DrawForm == ShapeDrawFormEnum.None)
      {
        return false;
      }
      if (geometry == GeometryType.Line || geometry == GeometryType.Polygon)
      {
        if (DrawForm != ShapeDrawFormEnum.Automatic)
        {
          return false;
        }
      }
      else
      {
        if (DrawForm == ShapeDrawFormEnum.Automatic)
        {
          return false;
        }
        if (Scale < 4 || Scale > 100)
        {
          return false;
        }
      }
      return true;
    }
  }

  [Serializable]
  public class ConditionalFill
  {
    private readonly Collection<ConditionalFillNodeDefinition> nodes = new Collection<ConditionalFillNodeDefinition>();

    [XmlAttribute]
    public int AttributeId { get; set; }

    /// <summary>
    /// Copy of the chosen attribute kept with the symbology; when present, IsValid rejects it if
    /// its ID, name or format no longer match the live attribute with AttributeId.
    /// </summary>
    [XmlElement]
    public AttributeDefinition Attribute { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public bool AttributeSpecified
    {
      get
      {
        return Attribute != null;
      }
    }

    [XmlArray("ConditionalNodes")]
    [XmlArrayItem("ConditionalNode", typeof(ConditionalFillNodeDefinition))]
    public Collection<ConditionalFillNodeDefinition> Conditions
    {
      get
      {
        return nodes;
      }
    }

    public bool HasUnknown()
    {
      foreach(var node in nodes)
      {
        if(node.HasUnknown())
        {
          return true;
        }
      }
      return false;
    }
  }

  [Serializable]
  public class ConditionalFillNodeDefinition
  {
    private ConditionOperator operation;
    private string operationText;

    [XmlAttribute("Operator")]
    [JsonProperty(PropertyName="Operator")]
    public string OperatorText
    {
      get
      {
        return operationText;
      }
      // Same text-to-enum rule as ShapeDefinition.DrawFormText: unparsable or null text turns the
      // operator into Unknown.
      set
      {
        if(operationText==value)
        {
          return;
        }
        operationText = value;
        if(!Enum.TryParse(value,out operation))
        {
          Operator = ConditionOperator.Unknown;
        }
      }
    }

    [XmlIgnore]
    [JsonIgnore]
    public ConditionOperator Operator
    {
      get
      {
        return operation;
      }
      set
      {
        if(operation==value)
        {
          return;
        }
        operation = value;
        operationText = value.ToString();
      }
    }

    public bool HasUnknown()
    {
      return operation == ConditionOperator.Unknown;
    }

    [XmlAttribute]
    public string RightValue { get; set; }

    [XmlAttribute]
    public string RightLabel { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public bool RightLabelSpecified
    {
      get
      {
        return !string.IsNullOrWhiteSpace(RightLabel);
      }
    }

    [XmlElement]
    public FillDefinition Fill { get; set; } = new FillDefinition();
  }

  [Serializable]
  public class SymbologyDefinition
  {
    private GeometryType geometry;
    private string geometryText;

    [XmlAttribute("Geometry")]
    [JsonProperty(PropertyName="Geometry")]
    public string GeometryText
    {
      get
      {
        return geometryText;
      }
      set
      {
        if(geometryText==value)
        {
          return;
        }
        geometryText = value;
        if(!Enum.TryParse(value,out geometry))
        {
          Geometry = GeometryType.Unknown;
        }
      }
    }

    [XmlIgnore]
    [JsonIgnore]
    public GeometryType Geometry
    {
      get
      {
        return geometry;
      }
      set
      {
        if(geometry==value)
        {
          return;
        }
        geometry = value;
        geometryText = value.ToString();
      }
    }

    [XmlElement]
    public ShapeDefinition Shape { get; set; }

    [XmlElement]
    public LabelDefinition Label { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public bool LabelSpecified
    {
      get
      {
        return HasLabel;
      }
    }

    /// <summary>
    /// A label counts only with an attribute ID above zero, and LabelSpecified serializes it only
    /// then.
    /// </summary>
    internal bool HasLabel
    {
      get
      {
        return Label != null && Label.AttributeID>0;
      }
    }

    [XmlElement]
    public StrokeDefinition Stroke { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public bool StrokeSpecified
    {
      get
      {
        return HasStroke;
      }
    }

    /// <summary>
    /// A stroke applies to lines, polygons and unknown geometry, and to points only when a shape
    /// other than None is set; its opacity must also lie in 0 to 1. HasFill uses the same rule
    /// without lines.
    /// </summary>
    internal bool HasStroke
    {
      get
      {
        return Stroke != null 
          && Stroke.Opacity >= 0 
          && Stroke.Opacity <= 1 
          && (
            Geometry == GeometryType.Polygon 
            || Geometry == GeometryType.Line 
            || Geometry==GeometryType.Unknown 
            || (Geometry == GeometryType.Point && Shape != null && Shape.DrawForm != ShapeDrawFormEnum.None)
            );
      }
    }

    [XmlElement]
    public FillDefinition Fill { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    public bool FillSpecified
    {
      get
      {
        return HasFill;
      }
    }

    internal bool HasFill
    {
      get
      {
        return Fill != null && Fill.Opacity >= 0 && Fill.Opacity <= 1 &&
          (Geometry == GeometryType.Polygon || Geometry == GeometryType.Unknown || (Geometry == GeometryType.Point && Shape != null && Shape.DrawForm != ShapeDrawFormEnum.None));
      }
    }

    [XmlElement]
    public ConditionalFill ConditionalFill { get; set; } = new ConditionalFill();

    [XmlIgnore]
    [JsonIgnore]
    public bool ConditionalFillSpecified
    {
      // Only points use a conditional fill, and only once an attribute ID above zero is chosen;
      // otherwise the default instance from the initializer is left out of the XML.
      get
      {
        return Geometry == GeometryType.Point
          && ConditionalFill != null
          && ConditionalFill.AttributeId > 0;
      }
    }

    /// <summary>
    /// Reads the geometry field directly; the conditional fill is inspected only under the same
    /// conditions that make it serialized.
    /// </summary>
    public bool HasUnknown()
    {
      if (geometry == GeometryType.Unknown)
      {
        return true;
      }
      if(Shape != null
        && Shape.HasUnknown()
        )
      {
        return true;
      }

      if(Geometry == GeometryType.Point
        &&ConditionalFill!=null
        &&ConditionalFill.AttributeId>0
        &&ConditionalFill.HasUnknown())
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Shape is required, fill and stroke are checked only when present, and a nonzero label ID
    /// must name a visible attribute in Attributes.
    /// </summary>
    public bool IsValid(Collection<AttributeDefinition> Attributes)
    {
      if (Shape == null || !Shape.IsValid(Geometry))
      {
        return false;
      }

      if (Fill != null && !Fill.IsValid())
      {
        return false;
      }

      if (Stroke != null && !Stroke.IsValid(Geometry))
      {
        return false;
      }

      if (Label != null && Label.AttributeID != 0)
      {
        var labelFound = false;
        foreach (var attribute in Attributes)
        {
          if (attribute.ID == Label.AttributeID)
          {
            if(attribute.Hidden)
            {
              return false;
            }
            labelFound = true;
            break;
          }
        }
        if (!labelFound)
        {
          return false;
        }
      }

      // Every attribute with the matching ID is checked, since the loop does not stop at the first
      // match; each must be visible, agree with the stored Attribute copy on ID, name and format,
      // and each condition node needs a valid fill.
      if (Geometry == GeometryType.Point
        && ConditionalFill != null
        && ConditionalFill.AttributeId != 0
        )
      {
        var conditionFieldFound = false;
        foreach (var attribute in Attributes)
        {
          if (attribute.ID == ConditionalFill.AttributeId)
          {
            if (attribute.Hidden)
            {
              return false;
            }

            // Attributes whose format is not Text are rejected when their Text settings carry a
            // data domain or an external list ID.
            if (attribute.Format!=AttributeFormat.Text)
            {
              if (attribute.Text.DataDomain.Count>0
                || attribute.Text.ExternalChoiceListId>0)
              {
                return false;
              }
            }

            if(ConditionalFill.Attribute!=null)
            {
              if(attribute.ID!=ConditionalFill.Attribute.ID)
              {
                return false;
              }
              if(string.CompareOrdinal(attribute.Name, ConditionalFill.Attribute.Name)!=0)
              {
                return false;
              }
              if(attribute.Format!=ConditionalFill.Attribute.Format)
              {
                //Attention: Format change do not change DataType 
                return false;
              }
            }

            // These lists enforce unique right values and, for external choice lists, unique
            // non-null labels; two EQ nodes both with RightValue "A" make the symbology invalid.
            // Nodes with an Unknown operator are only checked for their fill.
            System.Collections.Generic.List<string> uniqueRightValue = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> uniqueRigthLabel = new System.Collections.Generic.List<string>();
            //Only field with one possible value are valid.
            foreach(var node in ConditionalFill.Conditions)
            {
              if(node.Fill==null)
              {
                return false;
              }

              if (!node.Fill.IsValid())
              {
                return false;
              }

              if(node.Operator !=ConditionOperator.Unknown)
              {
                if(node.Operator!=ConditionOperator.EQ)
                {
                  return false;
                }
                if(node.RightValue==null)
                {
                  return false;
                }
                string rightValue = node.RightValue;
                if(uniqueRightValue.Contains(rightValue))
                {
                  return false;
                }
                uniqueRightValue.Add(rightValue);

                if (attribute.Text.ExternalChoiceListId > 0)
                {
                  if(node.RightLabel==null)
                  {
                    return false;
                  }
                  string rightLabel = node.RightLabel;
                  if(uniqueRigthLabel.Contains(rightLabel))
                  {
                    return false;
                  }
                  uniqueRigthLabel.Add(rightLabel);
                }
              }
            }

            conditionFieldFound = true;
          }
        }
        if (!conditionFieldFound)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Every sub-definition is created with its own defaults; Geometry is not assigned, so
    /// GeometryText stays null.
    /// </summary>
    public SymbologyDefinition()
    {
      Stroke = new StrokeDefinition();
      Fill = new FillDefinition();
      Label = new LabelDefinition();
      Shape = new ShapeDefinition();
    }

    /// <summary>
    /// Sub-definitions are created before Geometry is set so the geometry-specific defaults below
    /// have objects to write to. Points get a circle of scale 15 with opaque fill, lines and
    /// polygons an Automatic shape, and polygons a half-transparent fill; any other geometry keeps
    /// the plain defaults.
    /// </summary>
    public SymbologyDefinition(GeometryType geometry)
    {
      Stroke = new StrokeDefinition();
      Fill = new FillDefinition();
      Label = new LabelDefinition();
      Shape = new ShapeDefinition();

      Geometry = geometry;

      if (Geometry == GeometryType.Point)
      {
        Shape.DrawForm = ShapeDrawFormEnum.Circle;
        Shape.Scale = 15;
        Fill.Opacity = 1;
      }
      else if (Geometry == GeometryType.Line)
      {
        Shape.DrawForm = ShapeDrawFormEnum.Automatic;
      }
      else if (Geometry == GeometryType.Polygon)
      {
        Shape.DrawForm = ShapeDrawFormEnum.Automatic;
        Fill.Opacity = 0.5f;
      }
    }
  }
}
