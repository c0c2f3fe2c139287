/*
 * Serializes a user reference as one integer Id XML attribute.
 */
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Project
{
	[Serializable]
	public class BasicUserDefinition
	{
		[XmlAttribute]
		public int Id { get; set; }

		public BasicUserDefinition()
		{
		}
	}
}
