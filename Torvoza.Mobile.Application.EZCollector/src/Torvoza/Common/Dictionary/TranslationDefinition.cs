/*
 * Holds the translations of a text as language and text pairs, serialized as a Translations list
 * that is omitted when empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Torvoza.Common.Dictionary
{
  [Serializable]
  public class TranslationInfoDefinition
  {
    [XmlAttribute]
    public string Language { get; set; }

    [XmlAttribute]
    public string Text { get; set; }

    /// <summary>
    /// Used by XmlSerializer; both properties start as empty strings rather than null.
    /// </summary>
    public TranslationInfoDefinition()
    {
      Language = string.Empty;
      Text = string.Empty;
    }

    public TranslationInfoDefinition(string language, string text)
    {
      Language = language;
      Text = text;
    }
  }

  [Serializable]
  public class TranslationDefinition
  {
    /// <summary>
    /// Created once and never replaced; entries are added to this same collection.
    /// </summary>
    private readonly Collection<TranslationInfoDefinition> translations = new Collection<TranslationInfoDefinition>();

    [XmlArray("Translations")]
    [XmlArrayItem("Translation", typeof(TranslationInfoDefinition))]
    public Collection<TranslationInfoDefinition> Translations
    {
      get
      {
        return translations;
      }
    }

    [XmlIgnore]
    public bool TranslationsSpecified
    {
      get
      {
        return translations != null && translations.Count > 0;
      }
    }
  }
}
