/*
 * Defines the XML model of a data-entry form as a tree of nodes, each being an attribute
 * reference, a header or a conditional block. A FormNodeDefinition carries a Format that selects
 * which of its three payloads is meaningful, and only that payload is serialized. A conditional
 * block holds a list of condition items plus the nodes shown when the condition is true or false,
 * so nodes nest recursively. HasUnknown descends this tree to find operator or node formats whose
 * text could not be parsed.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Torvoza.Common.Dictionary
{
    [Serializable]
    public class FormHeaderDefinition : TranslationDefinition
    {
        /// <summary>
        /// Exposes only the first translation; reading with no translations gives an empty string,
        /// and setting on an empty list adds an "en" entry rather than replacing anything.
        /// </summary>
        [XmlIgnore]
        public string Text
        {
            get
            {
                if ((Translations != null) && (Translations.Count > 0)) return Translations[0].Text;
                return string.Empty;
            }
            set
            {
                if (Translations.Count == 0) Translations.Add(new TranslationInfoDefinition("en", value));
                else Translations[0].Text = value;
            }
        }
    }

    /// <summary>
    /// Points a form node at an attribute by its ID; the attribute itself is defined elsewhere.
    /// </summary>
    [Serializable]
    public class FormAttributeDefinition
    {
        [XmlAttribute]
        public int AttributeID { get; set; }

        public FormAttributeDefinition() { }

        public FormAttributeDefinition(int id)
        {
            AttributeID = id;
        }
    }

    /// <summary>
    /// One comparison: the attribute given by LeftAttributeID, an operator, and RightValue kept as
    /// a string.
    /// </summary>
    [Serializable]
    public class ConditionItem
    {
        private ConditionOperator operation;
        private string operationText;

        [XmlAttribute]
        public int LeftAttributeID { get; set; }

        /// <summary>
        /// A successful parse writes the field directly and keeps the given text; an unparsable
        /// operator leaves Operator at Unknown.
        /// </summary>
        [XmlAttribute("Operator")]
        public string OperatorText
        {
            get => operationText;
            set
            {
                if (operationText == value) return;
                operationText = value;
                if (!Enum.TryParse(value, out operation))
                    Operator = ConditionOperator.Unknown;
            }
        }

        [XmlIgnore]
        public ConditionOperator Operator
        {
            get => operation;
            set
            {
                if (operation == value) return;
                operation = value;
                operationText = value.ToString();
            }
        }

        public bool HasUnknown()
        {
            return Operator == ConditionOperator.Unknown;
        }

        [XmlAttribute]
        public string RightValue { get; set; }

        public ConditionItem() { }

        public ConditionItem(ConditionOperator op)
        {
            Operator = op;
        }

        public ConditionItem(int leftID, ConditionOperator op)
        {
            LeftAttributeID = leftID;
            Operator = op;
        }

        public ConditionItem(int leftID, ConditionOperator op, string value)
        {
            LeftAttributeID = leftID;
            Operator = op;
            RightValue = value;
        }
    }

    [Serializable]
    public class FormConditionalDefinition
    {
        [XmlAttribute]
        public string ConditionDescription { get; set; }

        /// <summary>
        /// Defaults to true, so a conditional read without this attribute is treated as active.
        /// </summary>
        [XmlAttribute]
        public bool Active { get; set; } = true;

        /// <summary>
        /// Get-only collection: XmlSerializer fills it by adding items to the existing instance, so
        /// the readonly field is never replaced.
        /// </summary>
        [XmlArray("ConditionItems")]
        [XmlArrayItem("ConditionItem", typeof(ConditionItem))]
        public Collection<ConditionItem> ConditionItems => conditionItems;
        readonly Collection<ConditionItem> conditionItems = new Collection<ConditionItem>();
        /// <summary>
        /// Empty lists are omitted from XML; the same pattern is used for both node lists below.
        /// </summary>
        [XmlIgnore]
        public bool ConditionItemsSpecified => conditionItems != null && conditionItems.Count > 0;

        [XmlArray("ConditionTrueNodes")]
        [XmlArrayItem("Node", typeof(FormNodeDefinition))]
        public Collection<FormNodeDefinition> ConditionTrueNodes => trueNodes;
        readonly Collection<FormNodeDefinition> trueNodes = new Collection<FormNodeDefinition>();
        [XmlIgnore]
        public bool ConditionTrueNodesSpecified => HasConditionTrueNodes;

        internal bool HasConditionTrueNodes => trueNodes != null && trueNodes.Count > 0;

        [XmlArray("ConditionFalseNodes")]
        [XmlArrayItem("Node", typeof(FormNodeDefinition))]
        public Collection<FormNodeDefinition> ConditionFalseNodes => falseNodes;
        readonly Collection<FormNodeDefinition> falseNodes = new Collection<FormNodeDefinition>();
        [XmlIgnore]
        public bool ConditionFalseNodesSpecified => HasConditionFalseNodes;

        internal bool HasConditionFalseNodes => falseNodes != null && falseNodes.Count > 0;

        ///<summary>Set to the value of a condition</summary>
        [XmlIgnore]
        public bool Value { get; set; }

        /// <summary>
        /// Recurses into nested nodes: each node's HasUnknown in turn checks its own Conditional,
        /// so one unknown anywhere in the subtree returns true.
        /// </summary>
        public bool HasUnknown()
        {
            if (ConditionItems != null)
            {
                foreach (var item in ConditionItems)
                    if (item.HasUnknown()) return true;
            }
            foreach (var node in trueNodes)
            {
                if (node.HasUnknown()) return true;
            }
            foreach (var node in falseNodes)
            {
                if (node.HasUnknown()) return true;
            }
            return false;
        }
    }

    [Serializable]
    public class FormNodeDefinition
    {
        private NodeFormat format;
        private string formatText;

        [XmlAttribute]
        public int ID { get; set; }

        [XmlAttribute("Format")]
        public string FormatText
        {
            get => formatText;
            set
            {
                if (formatText == value) return;
                formatText = value;
                if (!Enum.TryParse(value, out format))
                    Format = NodeFormat.Unknown;
            }
        }

        [XmlIgnore]
        public NodeFormat Format
        {
            get => format;
            set
            {
                if (format == value) return;
                format = value;
                formatText = value.ToString();
            }
        }

        [XmlElement]
        public FormAttributeDefinition Attribute { get; set; }

        /// <summary>
        /// Requires both a payload and a matching Format, so a leftover payload from another format
        /// is not written; Header and Conditional follow the same rule.
        /// </summary>
        [XmlIgnore]
        public bool AttributeSpecified => Attribute != null && format == NodeFormat.Attribute;

        [XmlElement]
        public FormHeaderDefinition Header { get; set; }

        [XmlIgnore]
        public bool HeaderSpecified => Header != null && format == NodeFormat.Header;

        [XmlElement]
        public FormConditionalDefinition Conditional { get; set; }

        [XmlIgnore]
        public bool ConditionalSpecified => Conditional != null && format == NodeFormat.Conditional;

        /// <summary>
        /// Only descends into the conditional payload when the node is actually conditional.
        /// </summary>
        public bool HasUnknown()
        {
            if (Format == NodeFormat.Unknown) return true;
            if (Conditional != null && Format == NodeFormat.Conditional)
                if (Conditional.HasUnknown()) return true;

            return false;
        }

        /// <summary>
        /// Each typed constructor sets Format together with the matching payload, keeping the two
        /// consistent.
        /// </summary>
        public FormNodeDefinition() { }

        public FormNodeDefinition(int id, FormAttributeDefinition attribute)
        {
            ID = id;
            Format = NodeFormat.Attribute;
            Attribute = attribute;
        }

        public FormNodeDefinition(int id, FormConditionalDefinition conditional)
        {
            ID = id;
            Format = NodeFormat.Conditional;
            Conditional = conditional;
        }

        public FormNodeDefinition(int id, FormHeaderDefinition header)
        {
            ID = id;
            Format = NodeFormat.Header;
            Header = header;
        }
    }
}
