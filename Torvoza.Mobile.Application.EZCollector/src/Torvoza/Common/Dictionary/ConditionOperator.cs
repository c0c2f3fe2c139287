/*
 * Condition operators; ConditionalEvaluator returns null for None and for Unknown.
 */
namespace Torvoza.Common.Dictionary
{
    public enum ConditionOperator
    {
        Unknown = -999,
        None = 0,
        EQ,
        NE,
        LT,
        LE,
        GT,
        GE,
        IsEmpty,
        IsNotEmpty,
        Contains
    }
}
