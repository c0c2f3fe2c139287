/*
 * Holds the user, date, form and attribute-condition criteria used to filter features, and
 * Newtonsoft writes its enums as names rather than numbers. Reset puts each field back to its
 * neutral value. IsReset tests only four of those fields, and IsFilteredByAttribute decides
 * whether the attribute condition is complete. GetMessage builds a localized summary from both
 * checks. Copy and the copy constructor duplicate all six fields, and the copy shares the same
 * Value object reference.
 */
using System;
using System.Collections.Generic;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    [Serializable]
    public class FeatureFilterParameters
    {

        [JsonConverter(typeof(StringEnumConverter))]
        public UserFilterEnum UserFilter { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DateFilterEnum DateFilter { get; set; }

        public int FormId { get; set; }

        public int AttributeId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ConditionOperator Operator { get; set; }

        /// <summary>
        /// Value is checked for null only under LT, LE, GT and GE; other operators count as
        /// complete even when Value is null.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// IsReset ignores AttributeId and Value, so a filter with only those set still reads as
        /// reset and GetMessage shows the tap-to-filter text.
        /// </summary>
        [JsonIgnore]
        public bool IsReset => UserFilter == UserFilterEnum.Any && DateFilter == DateFilterEnum.Any && FormId == 0 && Operator == ConditionOperator.None;

        public void Reset()
        {
            UserFilter = UserFilterEnum.Any;
            DateFilter = DateFilterEnum.Any;
            FormId = 0;
            AttributeId = 0;
            Operator = ConditionOperator.None;
            Value = null;
        }

        public bool IsFilteredByAttribute()
        {
            // Ordering comparisons need a value to compare against. For example, Operator GT with
            // Value null makes valueIsMissing true, so the method returns false.
            bool valueIsMissing = (Operator == ConditionOperator.LT || Operator == ConditionOperator.LE || Operator == ConditionOperator.GT || Operator == ConditionOperator.GE) && Value == null;
            return FormId != 0 && AttributeId != 0 && Operator != ConditionOperator.None && !valueIsMissing;
        }

        public string GetMessage()
        {
            if (IsReset)
            {
                return Resources.Language.Collect_FeatureFilter_TapToFilter;
            }

            string message = Resources.Language.Collect_FeatureFilter_FilteredBy + " ";

            List<string> parameters = new List<string>();
            if (UserFilter != UserFilterEnum.Any)
            {
                parameters.Add(Resources.Language.Collect_FeatureFilter_User);
            }
            if (DateFilter != DateFilterEnum.Any)
            {
                parameters.Add(Resources.Language.Collect_FeatureFilter_Date);
            }
            // The attribute entry is considered only when a form is chosen. With FormId 0 and an
            // operator set, the label entry is added instead.
            if (FormId != 0)
            {
                parameters.Add(Resources.Language.Collect_FeatureFilter_Form_lower);

                if (IsFilteredByAttribute())
                {
                    parameters.Add(Resources.Language.Collect_FeatureFilter_AttributeValue);
                }
            }
            else if (Operator != ConditionOperator.None)
            {
                parameters.Add(Resources.Language.Collect_FeatureFilter_Label);
            }

            // The first entry is added bare, middle entries follow a comma, and the last follows
            // the localized "and" word. For example, [User, Date, form] gives "User, Date and
            // form", and [Date, form] gives "Date and form".
            for (int i = 0; i < parameters.Count; ++i)
            {
                if (i == 0)
                {
                    message += parameters[i];
                }
                else if (i < parameters.Count - 1)
                {
                    message += ", " + parameters[i];
                }
                else
                {
                    message += " " + Resources.Language.Collect_FeatureFilter_And + " " + parameters[i];
                }
            }

            return message;
        }

        /// <summary>
        /// A null source throws NullReferenceException on the first read.
        /// </summary>
        public void Copy(FeatureFilterParameters source)
        {
            UserFilter = source.UserFilter;
            DateFilter = source.DateFilter;
            FormId = source.FormId;
            AttributeId = source.AttributeId;
            Operator = source.Operator;
            Value = source.Value;
        }

        public FeatureFilterParameters()
        {
        }

        /// <summary>
        /// Copies the same six fields as Copy, and a null source likewise throws.
        /// </summary>
        public FeatureFilterParameters(FeatureFilterParameters source)
        {
            UserFilter = source.UserFilter;
            DateFilter = source.DateFilter;
            FormId = source.FormId;
            AttributeId = source.AttributeId;
            Operator = source.Operator;
            Value = source.Value;
        }
    }
}
