/*
 * Narrows a list of collected features to those matching the settings of a filter popup. Up to
 * four stages run in sequence: who created or last edited the feature, when it was created, which
 * form (feature class) it belongs to, and a condition on one attribute of that form or, when no
 * form is chosen, on the feature's label. Each stage rebuilds the list with ToList, so later
 * stages only see features that passed earlier ones, and this code does not modify the input
 * sequence. RemoveSeconds supports the time-of-day comparisons by dropping the seconds component.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Stateless helper; all inputs arrive as arguments, apart from the current user id read from
    /// the CollectManager singleton.
    /// </summary>
    internal static class FeatureFilterUtility
    {
        /// <summary>
        /// Returns a new list holding the features that pass every active filter, in their original
        /// order; filters whose parameters are at their neutral value (Any, 0) are skipped and
        /// leave the list as it was.
        /// </summary>
        internal static List<FeatureItem> ApplyFilter(IEnumerable<FeatureItem> originalFeatureList, FeatureFilterParameters filterParameters)
        {
            // Copying into a list up front means a call where every filter is neutral still
            // returns a separate list rather than the caller's sequence.
            var resultList = originalFeatureList.ToList();

            // six x filters are available in the filter popup window : User, Time, FeatureClass, Attribute Name, Operator and Value
            // filter 1 : user
            if (filterParameters.UserFilter == UserFilterEnum.Me)
                resultList = resultList.Where(x => x.CreatedUserID == CollectManager.Instance().UserID || x.LastUserID == CollectManager.Instance().UserID).ToList();
            else if (filterParameters.UserFilter == UserFilterEnum.Other)
                resultList = resultList.Where(x => x.CreatedUserID != CollectManager.Instance().UserID && x.LastUserID != CollectManager.Instance().UserID).ToList();

            // filter 2 : time
            if (filterParameters.DateFilter != DateFilterEnum.Any)
            {
                //Filter based on Time if any options other than Any Time is selected
                var now = DateTime.Now;
                // Midnight of the local current day; the week, day and month windows below are
                // built from local calendar boundaries and only then converted to UTC.
                var todaysDate = new DateTime(now.Year, now.Month, now.Day);
                // The end bound is exclusive and defaults to local midnight at the start of
                // tomorrow, so windows that only set a begin time run up to the end of today.
                DateTime endTimeUtc = new DateTime(now.Year, now.Month, now.Day).AddDays(1).ToUniversalTime();
                // Default begin is local 1 January of the current year; any non-Any DateFilter
                // value without its own case below keeps this year-to-date window.
                DateTime beginTimeUtc = new DateTime(now.Year, 1, 1).ToUniversalTime();

                // Days elapsed since Sunday, because DayOfWeek.Sunday is 0; for a Wednesday this
                // is 3, for a Sunday 0.
                var incomingDayOfWeek = (int)(todaysDate.DayOfWeek) - (int)DayOfWeek.Sunday;
                switch (filterParameters.DateFilter)
                {
                    // Begins at local midnight on the first of the current month and runs to the
                    // end of today.
                    case DateFilterEnum.ThisMonth:
                        beginTimeUtc = new DateTime(now.Year, now.Month, 1).ToUniversalTime();
                        break;
                    // Covers the previous Sunday-to-Saturday week; on a Wednesday the window
                    // starts 10 days back (the Sunday before last) and ends, exclusively, at this
                    // week's Sunday 3 days back.
                    case DateFilterEnum.LastWeek:
                        beginTimeUtc = todaysDate.AddDays(-incomingDayOfWeek - 7).ToUniversalTime();
                        endTimeUtc = todaysDate.AddDays(-incomingDayOfWeek).ToUniversalTime();
                        break;
                    // Starts at this week's Sunday; on a Sunday that is today's midnight, so the
                    // window is just today.
                    case DateFilterEnum.ThisWeek:
                        beginTimeUtc = todaysDate.AddDays(-incomingDayOfWeek).ToUniversalTime();
                        break;
                    // Exactly one local day: yesterday's midnight up to, but excluding, today's
                    // midnight.
                    case DateFilterEnum.Yesterday:
                        beginTimeUtc = todaysDate.AddDays(-1).ToUniversalTime();
                        endTimeUtc = todaysDate.ToUniversalTime();
                        break;
                    // From local midnight today to the default end at tomorrow's midnight.
                    case DateFilterEnum.Today:
                        beginTimeUtc = todaysDate.ToUniversalTime();
                        break;
                    default:
                        break;
                }
                // CreatedUtcDateTime is stored as text; it is parsed with invariant culture and
                // forced to UTC so it can be compared with the UTC bounds. Features whose
                // timestamp fails to parse are dropped, and the window is half-open: begin <=
                // created < end.
                resultList = resultList.Where(x => DateTime.TryParse(x.CreatedUtcDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime createdLocalDateTime) && createdLocalDateTime >= beginTimeUtc && createdLocalDateTime < endTimeUtc).ToList();
            }

            // filters 3 : Form 
            if (filterParameters.FormId != 0)
            {
                // A nonzero FormId keeps only features of that feature class; the attribute
                // condition below is applied only within a chosen form.
                resultList = resultList.Where(x => x.FeatureClassID == filterParameters.FormId).ToList();

                // A zero AttributeId means no attribute condition, so the form filter alone
                // decides. Every attribute case below keeps a feature when at least one entry in
                // its AttributesList has the chosen Id and satisfies the test.
                if (filterParameters.AttributeId != 0)
                {
                    // filters 4 : Attribute Name
                    // filter 5 : Operator

                    switch (filterParameters.Operator)
                    {
                        // Empty means a null value or an empty string; a whitespace string or a
                        // zero number does not count as empty.
                        case ConditionOperator.IsEmpty:
                            // A feature without any attribute entry for this Id is excluded,
                            // because Any finds nothing to test.
                            resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && (y.AttributeValue == null || (y.AttributeValue is string && (string)y.AttributeValue == "")))).ToList();
                            break;
                        case ConditionOperator.IsNotEmpty:
                            // The exact complement of IsEmpty for features that have the
                            // attribute; non-string values such as numbers, booleans and dates
                            // count as not empty whenever they are non-null.
                            resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue != null && (!(y.AttributeValue is string) || (string)y.AttributeValue != ""))).ToList();
                            break;

                        // filter 6 : Value
                        case ConditionOperator.EQ:

                            // Without a reference value, EQ matches attributes whose value is
                            // null.
                            if (filterParameters.Value == null)
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue == null)).ToList();
                            else
                            {
                                // The reference value's runtime type picks the comparison, and the
                                // attribute value must be boxed as that same type to match; a
                                // reference of any other type leaves the list unchanged.
                                var refValue = filterParameters.Value;

                                if (refValue is bool)
                                {
                                    var refBoolValue = (bool)refValue;
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is bool && (bool)y.AttributeValue == refBoolValue)).ToList();
                                }
                                else if (refValue is string)
                                {
                                    var refStringValue = refValue as string;
                                    // String equality ignores case by lowering both sides with the
                                    // current culture; "Oak" matches "OAK".
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is string && ((string)y.AttributeValue).ToLower() == refStringValue.ToLower())).ToList();
                                }
                                else if (refValue is double)
                                {
                                    var refDoubleValue = (double)refValue;
                                    // Numbers are compared exactly as doubles, so an attribute
                                    // holding 2.0000001 does not equal 2.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is double && (double)y.AttributeValue == refDoubleValue)).ToList();
                                }
                                else if (refValue is DateTime)
                                {
                                    var refDateValue = (DateTime)refValue;
                                    // DateTime values are compared by ticks, so the time of day
                                    // must match as well as the date.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is DateTime && (DateTime)y.AttributeValue == refDateValue)).ToList();
                                }
                                else if (refValue is TimeSpan)
                                {
                                    var refTimeValue = (TimeSpan)refValue;
                                    // Time-of-day values are compared after dropping their seconds
                                    // component, so 09:30:15 equals 09:30:45.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds((TimeSpan)y.AttributeValue) == FeatureFilterUtility.RemoveSeconds(refTimeValue))).ToList();
                                }
                            }
                            break;

                        // NE mirrors EQ, but from the string branch onward an attribute entry
                        // whose value is null also counts as not equal to a given reference.
                        case ConditionOperator.NE:

                            // Without a reference value, NE keeps features whose attribute entry
                            // has any non-null value.
                            if (filterParameters.Value == null)
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue != null)).ToList();
                            else
                            {
                                var refValue = filterParameters.Value;

                                if (refValue is bool)
                                {
                                    var refBoolValue = (bool)refValue;
                                    // Booleans keep the strict type check: a null attribute value
                                    // is not treated as different from true or false here.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is bool && (bool)y.AttributeValue != refBoolValue)).ToList();
                                }
                                else if (refValue is string)
                                {
                                    //For a NULL string value, all values are assumed to be true for Not Equal operator, resulting in all features to show up in Collect Data List 
                                    var refStringValue = refValue as string;
                                    // Case-insensitive inequality; "Oak" vs "oak" is excluded,
                                    // while "Pine" or a null value is kept.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && ((y.AttributeValue is string && ((string)y.AttributeValue).ToLower() != refStringValue.ToLower()) || (y.AttributeValue == null && filterParameters.Value != null)))).ToList();
                                }
                                else if (refValue is double)
                                {
                                    var refDoubleValue = (double)refValue;
                                    // An attribute stored as a non-double type that is not null
                                    // matches neither side of the test and is excluded.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && ((y.AttributeValue is double && (double)y.AttributeValue != refDoubleValue) || (y.AttributeValue == null && filterParameters.Value != null)))).ToList();
                                }
                                else if (refValue is DateTime)
                                {
                                    var refDateValue = (DateTime)refValue;
                                    // Tick-level inequality, so two values on the same date but
                                    // with different times count as different.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && ((y.AttributeValue is DateTime && (DateTime)y.AttributeValue != refDateValue) || (y.AttributeValue == null && filterParameters.Value != null)))).ToList();
                                }
                                else if (refValue is TimeSpan)
                                {
                                    var refTimeValue = (TimeSpan)refValue;
                                    // Inequality at minute granularity: 09:30:15 and 09:30:45 are
                                    // treated as equal and excluded.
                                    resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && ((y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds(((TimeSpan)y.AttributeValue)) != FeatureFilterUtility.RemoveSeconds(refTimeValue)) || (y.AttributeValue == null && filterParameters.Value != null)))).ToList();
                                }
                            }
                            break;
                        // The ordering operators apply only to double, DateTime and TimeSpan
                        // references; a string, bool or null reference leaves the list unchanged,
                        // and null attribute values never pass.
                        case ConditionOperator.LT:

                            var refLtValue = filterParameters.Value;

                            if (refLtValue is double)
                            {
                                var refDoubleValue = (double)refLtValue;
                                // Keeps features whose numeric attribute is strictly below the
                                // reference; 4.9 passes for 5, 5 does not.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is double && (double)y.AttributeValue < refDoubleValue)).ToList();
                            }
                            else if (refLtValue is DateTime)
                            {
                                var refDateValue = (DateTime)refLtValue;
                                // Strictly earlier instants pass; an equal DateTime is excluded.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is DateTime && (DateTime)y.AttributeValue < refDateValue)).ToList();
                            }
                            else if (refLtValue is TimeSpan)
                            {
                                var refTimeValue = (TimeSpan)refLtValue;
                                // Seconds are dropped on both sides, so with a reference of
                                // 10:15:50, an attribute of 10:14:59 passes and 10:15:05 does not.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds((TimeSpan)y.AttributeValue) < FeatureFilterUtility.RemoveSeconds(refTimeValue))).ToList();
                            }

                            break;
                        // Same type rules as LT, with the boundary value included.
                        case ConditionOperator.LE:

                            var refLeValue = filterParameters.Value;

                            if (refLeValue is double)
                            {
                                var refDoubleValue = (double)refLeValue;
                                // A value equal to the reference, such as 5 against 5, now passes.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is double && (double)y.AttributeValue <= refDoubleValue)).ToList();
                            }
                            else if (refLeValue is DateTime)
                            {
                                var refDateValue = (DateTime)refLeValue;
                                // Inclusive comparison on full DateTime values, including the time
                                // of day.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is DateTime && (DateTime)y.AttributeValue <= refDateValue)).ToList();
                            }
                            else if (refLeValue is TimeSpan)
                            {
                                var refTimeValue = (TimeSpan)refLeValue;
                                // With seconds dropped, 10:15:59 counts as equal to a 10:15:00
                                // reference and therefore passes.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds((TimeSpan)y.AttributeValue) <= FeatureFilterUtility.RemoveSeconds(refTimeValue))).ToList();
                            }

                            break;
                        // Same type rules as LT with the direction reversed; the boundary value is
                        // excluded.
                        case ConditionOperator.GT:

                            var refGtValue = filterParameters.Value;

                            if (refGtValue is double)
                            {
                                var refDoubleValue = (double)refGtValue;
                                // Strictly greater numbers pass; 5.1 passes for 5, 5 does not.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is double && (double)y.AttributeValue > refDoubleValue)).ToList();
                            }
                            else if (refGtValue is DateTime)
                            {
                                var refDateValue = (DateTime)refGtValue;
                                // Only instants strictly after the reference pass.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is DateTime && (DateTime)y.AttributeValue > refDateValue)).ToList();
                            }
                            else if (refGtValue is TimeSpan)
                            {
                                var refTimeValue = (TimeSpan)refGtValue;
                                // With seconds dropped, 10:16:05 passes against a reference of
                                // 10:15:50, but 10:15:55 does not.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds((TimeSpan)y.AttributeValue) > FeatureFilterUtility.RemoveSeconds(refTimeValue))).ToList();
                            }

                            break;

                        // Inclusive counterpart of GT with the same type rules.
                        case ConditionOperator.GE:

                            var refGeValue = filterParameters.Value;

                            if (refGeValue is double)
                            {
                                var refDoubleValue = (double)refGeValue;
                                // Numbers at or above the reference pass, so 5 passes for 5.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is double && (double)y.AttributeValue >= refDoubleValue)).ToList();
                            }
                            else if (refGeValue is DateTime)
                            {
                                var refDateValue = (DateTime)refGeValue;
                                // Inclusive on full DateTime values.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is DateTime && (DateTime)y.AttributeValue >= refDateValue)).ToList();
                            }
                            else if (refGeValue is TimeSpan)
                            {
                                var refTimeValue = (TimeSpan)refGeValue;
                                // With seconds dropped, an attribute in the same minute as the
                                // reference passes.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is TimeSpan && FeatureFilterUtility.RemoveSeconds((TimeSpan)y.AttributeValue) >= FeatureFilterUtility.RemoveSeconds(refTimeValue))).ToList();
                            }

                            break;
                        // Contains works only on strings; any other reference type leaves the list
                        // unchanged.
                        case ConditionOperator.Contains:

                            var refConValue = filterParameters.Value;

                            if (refConValue is string)
                            {
                                var refStringValue = refConValue as string;
                                // Case-insensitive substring test: "North Gate" contains "gate".
                                // An empty reference string matches every string attribute with
                                // this Id.
                                resultList = resultList.Where(x => x.AttributesList.Any(y => y.Id == filterParameters.AttributeId && y.AttributeValue is string && ((string)y.AttributeValue).ToLower().Contains(refStringValue.ToLower()))).ToList();
                            }

                            break;
                        default:
                            // Operators not handled above leave the form-filtered list unchanged.
                            break;
                    }
                }
            }
            else
            {
                //Enable Filter based on Operator and Value on the label when no Form is selected
                switch (filterParameters.Operator)
                {
                    // Without a chosen form, the attribute choice is ignored and the operator is
                    // applied to each feature's Label text; only string-based operators have
                    // effect here.
                    case ConditionOperator.IsEmpty:

                        // Only a label equal to the empty string counts as empty in this branch; a
                        // null label does not match.
                        resultList = resultList.Where(x => x.Label == "").ToList();
                        break;

                    case ConditionOperator.IsNotEmpty:

                        // Every label other than the empty string passes.
                        resultList = resultList.Where(x => x.Label != "").ToList();
                        break;

                    case ConditionOperator.EQ:

                        // Only a string reference is used; any other type leaves the list
                        // unchanged.
                        var refValue = filterParameters.Value;

                        if (refValue is string)
                        {
                            var refStringValue = refValue as string;
                            // Case-insensitive label equality via ToLower on both sides.
                            resultList = resultList.Where(x => x.Label.ToLower() == refStringValue.ToLower()).ToList();
                        }

                        break;

                    case ConditionOperator.NE:

                        // Same rules as EQ, with the result inverted.
                        var refValue1 = filterParameters.Value;

                        if (refValue1 is string)
                        {   
                            //For a NULL string value, all values are assumed to be true for Not Equal operator, resulting in all features to show up in Collect Data List 
                            var refStringValue = refValue1 as string;
                            // Keeps labels that differ from the reference once both are lowered.
                            resultList = resultList.Where(x => x.Label.ToLower() != refStringValue.ToLower()).ToList();
                        }

                        break;

                    case ConditionOperator.Contains:

                        // Only a string reference applies a substring test.
                        var refValue2 = filterParameters.Value;

                        if (refValue2 is string)
                        {
                            var refStringValue = refValue2 as string;
                            // Case-insensitive substring match on the label; an empty reference
                            // keeps every feature.
                            resultList = resultList.Where(x => x.Label.ToLower().Contains(refStringValue.ToLower())).ToList();
                        }

                        break;
                }
            }

            // The list that survived every active stage, possibly empty; it never contains
            // features absent from the input.
            return resultList;
        }
        /// <summary>
        /// Subtracts only the Seconds component (0 to 59), so 10:15:42.500 becomes 10:15:00.500;
        /// the milliseconds part is left in place, and both sides of every time comparison in
        /// ApplyFilter pass through this method.
        /// </summary>
        internal static TimeSpan RemoveSeconds(TimeSpan sourceTimeSpan)
        {
            return sourceTimeSpan.Subtract(TimeSpan.FromSeconds(sourceTimeSpan.Seconds));
        }
    }
}
