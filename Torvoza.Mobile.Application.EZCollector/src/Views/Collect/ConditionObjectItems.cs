/*
 * Pairs condition and filter enums with display text for the collect-view pickers. OperatorItem
 * holds a ConditionOperator and recomputes its Name whenever Operator is set, so the two cannot
 * drift apart. Its two flags group operators by whether they need a value operand and whether they
 * are ordering comparisons. DateFilterItem and UserFilterItem are plain name and value pairs with
 * no link between the two.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public class OperatorItem
    {
        private ConditionOperator m_Operator;
        public string Name { get; private set; }
        public ConditionOperator Operator
        {
            get
            {
                return m_Operator;
            }

            // Name has a private setter and is written only here, so every assignment, the
            // constructors' included, refreshes it.
            set
            {
                m_Operator = value;
                Name = GetNameForOperator(m_Operator);
            }
        }

        public bool NoValueNeeded
        {
            get
            {
                // These four operators take no operand; EQ, NE, Contains and the ordering
                // comparisons need one.
                return Operator == ConditionOperator.None || Operator == ConditionOperator.Unknown || Operator == ConditionOperator.IsEmpty || Operator == ConditionOperator.IsNotEmpty;
            }
        }

        public bool IsGreaterOrLess
        {
            get
            {
                // True only for the four ordering comparisons; EQ, NE and Contains give false.
                return Operator == ConditionOperator.LE || Operator == ConditionOperator.LT || Operator == ConditionOperator.GE || Operator == ConditionOperator.GT;
            }
        }


        public OperatorItem()
        {
            Operator = ConditionOperator.None;
        }

        public OperatorItem(ConditionOperator condOperator)
        {
            Operator = condOperator;
        }

        /// <summary>
        /// Word-like operators get localized resource text, while the comparisons get symbol
        /// characters.
        /// </summary>
        private string GetNameForOperator(ConditionOperator conditionOperator)
        {
            switch (conditionOperator)
            {
                case ConditionOperator.None:
                    return Language.Collect_FeatureFilter_None;
                case ConditionOperator.IsEmpty:
                    return Language.Collect_FeatureFilter_IsEmpty;
                case ConditionOperator.IsNotEmpty:
                    return Language.Collect_FeatureFilter_IsNotEmpty;
                case ConditionOperator.EQ:
                    return "=";
                case ConditionOperator.NE:
                    return "\u2260";
                case ConditionOperator.LT:
                    return "<";
                case ConditionOperator.LE:
                    return "\u2264";
                case ConditionOperator.GT:
                    return ">";
                case ConditionOperator.GE:
                    return "\u2265";
                case ConditionOperator.Contains:
                    return Language.Collect_FeatureFilter_Contains;
                // Unknown and any other value get an empty name.
                default:
                    return "";
            }
        }
    }

    public class DateFilterItem
    {
        public string Name { get; set; }
        public DateFilterEnum DateFilter { get; set; }
    }

    public class UserFilterItem
    {
        public string Name { get; set; }
        public UserFilterEnum UserFilter { get; set; }
    }
}
