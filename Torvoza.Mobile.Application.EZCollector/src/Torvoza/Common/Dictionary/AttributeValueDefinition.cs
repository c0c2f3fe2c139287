/*
 * Describes the per-format settings of a data dictionary attribute as XML-serializable classes: a
 * default value, an optional list of allowed values, numeric limits, text length and pattern, and
 * text modes such as Boolean and Barcode. Settings build up through inheritance, from
 * DefaultDefinition through DataDomainDefaultDefinition and NumericAttributeDefinition down to the
 * double and text definitions. Most optional members have a read-only XxxSpecified property, which
 * XmlSerializer consults to decide whether to write that member, so unset defaults, empty lists
 * and zero IDs are left out of the XML. IsValid is hidden with new rather than overridden, so the
 * check that runs depends on the static type of the reference it is called through.
 */
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;

namespace Torvoza.Common.Dictionary
{
  [Serializable]
  public class ValueDefinition<T>
  {
    [XmlAttribute]
    public T Value { get; set; }
  }

  [Serializable]
  public class DefaultDefinition<T>
  {
    [XmlElement]
    public ValueDefinition<T> Default { get; set; }

    [XmlIgnore]
    public bool DefaultSpecified
    {
      get
      {
        return Default != null;
      }
    }

    /// <summary>
    /// Reuses an existing Default object so only its Value changes; ResetDefault sets it back to
    /// null, which makes DefaultSpecified false and drops the element from the XML.
    /// </summary>
    public void SetDefault(T defaultValue)
    {
      if(Default==null)
      {
        Default = new ValueDefinition<T>();
      }
      Default.Value = defaultValue;
    }

    public void ResetDefault()
    {
      Default = null;
    }

    public bool IsValid()
    {
      return true;
    }
  }

  [Serializable]
  public class DataDomainDefaultDefinition<T>:DefaultDefinition<T>
  {
    /// <summary>
    /// Created once and never replaced; callers add to and remove from this same collection, and an
    /// empty one is not written out.
    /// </summary>
    private readonly Collection<T> dataDomain = new Collection<T>();

    [XmlArray("DataDomain")]
    [XmlArrayItem("Value")]
    public Collection<T> DataDomain
    {
      get
      {
        return dataDomain;
      }
    }

    [XmlIgnore]
    public bool DataDomainSpecified
    {
      get
      {
        return dataDomain != null && dataDomain.Count > 0;
      }
    }

    [XmlAttribute]
    public bool RestrictedToDataDomain { get; set; }

    public new bool IsValid()
    {
      if(!base.IsValid())
      {
        return false;
      }

      return true;
    }
  }

  [Serializable]
  public class MinMaxDefinition<T>
  {
    [XmlAttribute]
    public T Min { get; set; }

    [XmlAttribute]
    public T Max { get; set; }
  }

  [Serializable]
  public class NumericAttributeDefinition<T>:DataDomainDefaultDefinition<T>
  {
    [XmlElement]
    public MinMaxDefinition<T> Limits { get; set; }

    [XmlIgnore]
    public bool LimitsSpecified
    {
      get
      {
        return Limits != null;
      }
    }

    public void SetLimits(T min, T max)
    {
      if(Limits==null)
      {
        Limits = new MinMaxDefinition<T>();
      }
      Limits.Min = min;
      Limits.Max = max;
    }

    public void ResetLimits()
    {
      Limits = null;
    }

    public new bool IsValid()
    {
      if(!base.IsValid())
      {
        return false;
      }
      return true;
    }
  }

  [Serializable]
  public class DoubleAttributeDefinition:NumericAttributeDefinition<double>
  {
    [XmlAttribute]
    public int Decimals { get; set; }

    [XmlAttribute]
    public bool AutoIncrement { get; set; }

    /// <summary>
    /// AutoIncrement is only written for whole-number attributes: with Decimals 2 it is omitted,
    /// with Decimals 0 it is kept.
    /// </summary>
    [XmlIgnore]
    public bool AutoIncrementSpecified
    {
      get
      {
        return Decimals == 0;
      }
    }

    [XmlIgnore]
    public double? LastValue { get; set; }

    [XmlIgnore]
    public bool LastValueSpecified
    {
      get
      {
        return AutoIncrement && Decimals == 0;
      }
    }

    [XmlIgnore]
    public string LastValueCreatedUtcDateTime { get; set; }
      = "";
  }

  [Serializable]
  public class TextAttributeDefinition:DataDomainDefaultDefinition<string>
  {
    [XmlAttribute]
    public bool MultiLines { get; set; }

    [XmlAttribute]
    public string Regex { get; set; }

    [XmlIgnore]
    public bool RegexSpecified
    {
      get
      {
        return !string.IsNullOrEmpty(Regex);
      }
    }

    [XmlElement]
    public MinMaxDefinition<int> Length { get; set; }

    [XmlIgnore]
    public string LastValue { get; set; }

    [XmlIgnore]
    public bool LengthSpecified
    {
      get
      {
        return Length != null;
      }
    }

    /// <summary>
    /// Reuses the existing Length object, so both bounds always change together; ResetLength
    /// removes the element from the XML.
    /// </summary>
    public void SetLength(int min, int max)
    {
      if(Length==null)
      {
        Length = new MinMaxDefinition<int>();
      }
      Length.Min = min;
      Length.Max = max;
    }

    public void ResetLength()
    {
      Length = null;
    }

    public int ExternalChoiceListId { get; set; }

    /// <summary>
    /// An external list ID of zero or below counts as no external list and is not serialized.
    /// </summary>
    [XmlIgnore]
    public bool ExternalChoiceListIdSpecified
    {
      get
      {
        return ExternalChoiceListId > 0;
      }
    }

    public System.Collections.Generic.List<ExternalChoiceItem> ExternalChoiceList
    {
      get
      {
        return externalChoiceList;
      }
    }

    [XmlIgnore]
    public bool ExternalChoiceListSpecified
    {
      get
      {
        return externalChoiceList!=null&&externalChoiceList.Count>0;
      }
    }

    /// <summary>
    /// DefaultValue(false) lets XmlSerializer omit the attribute whenever the flag is false.
    /// </summary>
    [XmlAttribute]
    [System.ComponentModel.DefaultValue(false)]
    public bool Boolean { get; set; }

    [XmlAttribute]
    [System.ComponentModel.DefaultValue(false)]
    public bool Barcode { get; set; }

    /// <summary>
    /// Boolean and Barcode are mutually exclusive modes with their own rules. A Boolean text with
    /// DataDomain {"Yes", "No"} and no regex, length, multi-line flag or external list passes,
    /// while a third value fails the count of two. A Barcode text must have no data domain, no
    /// external list, no multi-line flag and no non-blank default. Plain text skips both blocks and
    /// falls through to the base check.
    /// </summary>
    public new bool IsValid()
    {
      if(Boolean)
      {
        if(Barcode)
        {
          //Incompatible.
          return false;
        }
        if (DataDomain == null)
        {
          return false;
        }
        if(DataDomain.Count!=2)
        {
          return false;
        }
        if(MultiLines)
        {
          return false;
        }
        if(!string.IsNullOrWhiteSpace(Regex))
        {
          return false;
        }
        if(Length!=null)
        {
          return false;
        }
        if(ExternalChoiceListId!=0)
        {
          return false;
        }
      }
      else if(Barcode)
      {
        if (DataDomain != null && DataDomain.Count>0)
        {
          return false;
        }
        if (MultiLines)
        {
          return false;
        }
        if (ExternalChoiceListId != 0)
        {
          return false;
        }
        if (Default != null && !string.IsNullOrWhiteSpace(Default.Value))
        {
          //Not handled by BarcodeDataEntryControl.BindingContext Setter.
          return false;
        }
      }
      if(DataDomain==null)
      {
        return true;
      }
      return base.IsValid();
    }

    [XmlIgnore]
    public string LastValueCreatedUtcDateTime { get; set; }
      = "";

    private readonly System.Collections.Generic.List<ExternalChoiceItem> externalChoiceList
      = new System.Collections.Generic.List<ExternalChoiceItem>();
  }

  public class ExternalChoiceItem
  {
    [XmlAttribute]
    public string Value { get; set; }

    [XmlAttribute]
    public string Label { get; set; }
  }

  [Serializable]
  public class BoolAttributeDefinition:DefaultDefinition<bool>
  {
    public new bool IsValid()
    {
      return base.IsValid();
    }

    [XmlIgnore]
    public bool? LastValue { get; set; }

    [XmlIgnore]
    public string LastValueCreatedUtcDateTime { get; set; }
      = "";
  }
}
