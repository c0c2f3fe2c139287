/*
 * Keeps a sync operation both as an enum and as an XML text attribute, with each setter updating
 * the other; text that fails to parse maps to Unknown, which HasUnknown reports.
 */
using System;
using System.Xml.Serialization;

namespace Torvoza.Common.Project
{
	[Serializable]
	public class SynchroDefinition
	{
		private SynchroOperation operation;
		private string operationText;

		[XmlAttribute("Operation")]
		public string OperationText
		{
			get => operationText;
			set
			{
				if (operationText == value)
					return;
				operationText = value;
				if (!Enum.TryParse(value, out operation))
					Operation = SynchroOperation.Unknown;
			}
		}

		[XmlIgnore]
		public SynchroOperation Operation
		{
			get => operation;
			set
			{
				if (operation == value)
					return;
				operation = value;
				operationText = value.ToString();
			}
		}

		public bool HasUnknown()
			=> operation == SynchroOperation.Unknown;

		public SynchroDefinition()
		{
			// Uses the setter, so the text also becomes "AllData" unless AllData equals the
			// field's zero start.
			Operation = SynchroOperation.AllData;
		}
	}
}
