using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.DataModels;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Evaluates the conditions of the conditional form nodes and of the conditional fill of a symbology.
    /// A condition is true or false, an empty answer comparing like any other value (it equals only an empty text);
    /// it is undecidable (null) when it cannot be evaluated: its attribute is not in the feature, its operator is unknown,
    /// or its right value is missing or not of the attribute's type.
    /// </summary>
    public static class ConditionalEvaluator
    {
        /// <summary>
        /// Evaluates the items of a conditional node on the attributes of a feature: all the items must hold.
        /// </summary>
        /// <returns>true or false, or null when an item cannot be evaluated (its attribute not in the list...) and none is false</returns>
        public static bool? EvaluateCondition(Collection<ConditionItem> conditionItems, List<AttributeItem> attributes)
        {
            // Starts true, so a null or empty list of items holds.
            bool? result = true;
            if (conditionItems == null)
            {
                return result;
            }

            foreach (var item in conditionItems)
            {
                // A null attribute list, or no attribute with the item's id, makes the item
                // undecidable. With duplicate ids only the first attribute counts.
                var attribute = attributes?.FirstOrDefault(x => x.Id == item.LeftAttributeID);
                // Without a definition the format is None, so IsOfType accepts any right text for
                // an empty answer.
                bool? itemResult = attribute == null ? null : Evaluate(attribute.AttributeValue, attribute.AttrDef?.Format ?? AttributeFormat.None, item.Operator, item.RightValue);

                // A false item decides at once, even after undecidable ones: items (null, false)
                // give false, while (true, null) give null.
                if (itemResult == false)
                {
                    return false;
                }
                if (itemResult == null)
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Evaluates one condition on the text of a value.
        /// </summary>
        public static bool? EvaluateSingleCondition(string value, ConditionOperator conditionOperator, string rightValue)
        {
            return Evaluate(value, AttributeFormat.Text, conditionOperator, rightValue);
        }

        private static bool? Evaluate(object value, AttributeFormat format, ConditionOperator conditionOperator, string rightValue)
        {
            // Only null or "" is empty; a text of spaces is an answer.
            bool isEmpty = value == null || (value is string text && text.Length == 0);

            switch (conditionOperator)
            {
                // The empty tests need no right value, so they are decided before the null check
                // on it.
                case ConditionOperator.IsEmpty:
                    return isEmpty;
                case ConditionOperator.IsNotEmpty:
                    return !isEmpty;
                case ConditionOperator.EQ:
                case ConditionOperator.NE:
                case ConditionOperator.LT:
                case ConditionOperator.LE:
                case ConditionOperator.GT:
                case ConditionOperator.GE:
                case ConditionOperator.Contains:
                    break;
                default:
                    // None or Unknown: nothing to evaluate
                    return null;
            }

            // Every remaining operator needs a right value to compare with.
            if (rightValue == null)
            {
                return null;
            }

            if (isEmpty)
            {
                // No answer yet: the empty text, once the right value is of the attribute's type
                if (!IsOfType(rightValue, format))
                {
                    return null;
                }
                // From here the empty answer goes through the string case of Compare. "" EQ "" is
                // true, and "" LT "5" is true because the empty text sorts before any other text.
                value = string.Empty;
            }

            if (conditionOperator == ConditionOperator.Contains)
            {
                // Case is ignored. An empty right value is contained in every text, including the
                // empty answer.
                return ToInvariantText(value).IndexOf(rightValue, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            int? comparison = Compare(value, rightValue);
            if (!comparison.HasValue)
            {
                return null;
            }
            switch (conditionOperator)
            {
                case ConditionOperator.EQ:
                    return comparison == 0;
                case ConditionOperator.NE:
                    return comparison != 0;
                case ConditionOperator.LT:
                    return comparison < 0;
                case ConditionOperator.LE:
                    return comparison <= 0;
                case ConditionOperator.GT:
                    return comparison > 0;
                // Only GE reaches here, since the first switch let no other operator through.
                default:
                    return comparison >= 0;
            }
        }

        /// <summary>
        /// Whether the text of the right operand is a value of the attribute's format (any text for the others).
        /// </summary>
        private static bool IsOfType(string rightValue, AttributeFormat format)
        {
            switch (format)
            {
                case AttributeFormat.Double:
                    return TryParseNumber(rightValue, out _);
                case AttributeFormat.Bool:
                    return bool.TryParse(rightValue.Trim(), out _);
                case AttributeFormat.Date:
                    return DateTime.TryParse(rightValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                case AttributeFormat.Time:
                    return TimeSpan.TryParse(rightValue, CultureInfo.InvariantCulture, out _);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Compares a value with the text of the right operand, as the type of the value asks.
        /// </summary>
        /// <returns>The sign of value - right, or null when the right text is not of the value's type</returns>
        private static int? Compare(object value, string rightValue)
        {
            switch (value)
            {
                case bool boolValue:
                    // false sorts before true.
                    if (bool.TryParse(rightValue.Trim(), out bool rightBool))
                    {
                        return boolValue.CompareTo(rightBool);
                    }
                    return null;

                case DateTime dateValue:
                    if (DateTime.TryParse(rightValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime rightDate))
                    {
                        return dateValue.CompareTo(rightDate);
                    }
                    return null;

                case TimeSpan timeValue:
                    if (TimeSpan.TryParse(rightValue, CultureInfo.InvariantCulture, out TimeSpan rightTime))
                    {
                        return timeValue.CompareTo(rightTime);
                    }
                    return null;

                case string textValue:
                    // A text holding a number (a value shown in the phone's culture, or typed in a text attribute) compares as a number
                    if (TryParseNumber(textValue, out double leftNumber) && TryParseNumber(rightValue, out double rightNumber))
                    {
                        return leftNumber.CompareTo(rightNumber);
                    }
                    // Ordinal and case-insensitive, so the phone's culture does not change the
                    // order.
                    return string.Compare(textValue, rightValue, StringComparison.OrdinalIgnoreCase);

                case double _:
                case float _:
                case int _:
                case long _:
                case decimal _:
                    if (TryParseNumber(rightValue, out double rightOperand))
                    {
                        // Every numeric type is widened to double before comparing.
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(rightOperand);
                    }
                    return null;

                default:
                    // Other values (metadata enums...) compare by their text
                    return Compare(ToInvariantText(value), rightValue);
            }
        }

        private static bool TryParseNumber(string text, out double number)
        {
            // Invariant first, then the phone's culture. "1,5" fails the invariant parse (Float
            // allows no group separator) and reads as 1.5 in a culture with a decimal comma.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
        }

        private static string ToInvariantText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
