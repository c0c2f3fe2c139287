/*
 * Holds a width and height pair written as XML attributes; the empty constructor lets
 * XmlSerializer create instances.
 */
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Dictionary
{
  [Serializable]
  public class SizeDefinition
  {
    [XmlAttribute]
    public int Width { get; set; }

    [XmlAttribute]
    public int Height { get; set; }

    public SizeDefinition()
    {
    }

    public SizeDefinition(int width, int height)
    {
      Width = width;
      Height = height;
    }
  }
}
