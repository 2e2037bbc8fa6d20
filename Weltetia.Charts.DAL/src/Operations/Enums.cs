/*
 * Enumerations for filter operations, logical joins, aggregate functions and drill-down options.
 * Every member has an explicit value, so reordering members does not change their numbers.
 */
using System;


namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// None is -1 in these three enums. Their default value is therefore the 0 member (Equal, And,
    /// Min), not None.
    /// </summary>
    public enum OperationType { None = -1, Equal = 0, NotEqual = 1, Greater = 2, GreaterEqual = 3, Less = 4, LessEqual = 5, Contains = 6, Last = 7, Current = 8, Range = 9, Empty = 10, NotEmpty = 11, BeginsWith=12, CurrentLast=13, IN=14,DateHierarchical=15};
    public enum LogicalOperation { None = -1, And = 0, Or = 1 };
    public enum AggregateFunction { None=-1, Min = 0, Max = 1, Average = 2, Sum = 3, Count = 4 };

    #region  Drill Down Options

    public enum GroupDatesPart
    {
        None = 0,
        Year = 1,
        Quarter = 2,
        Month = 3,
        Day = 4,
        Hour = 5,
        Minute = 6,
        /// <summary>
        /// HalfYear was given 7 after Minute, so the numeric order does not follow period length:
        /// Year is 1 and HalfYear is 7.
        /// </summary>
        HalfYear = 7,
    }

    public enum TopValueFormat
    {
        None = 0,
        Records = 1,
        Percentage = 2,
    }

    public enum eScopeTypes
    {
        None = 0,
        CurrentSite = 1,
        ListUrl = 2,
        Others = 3,
    }

    public enum DrillDownSortAxis
    {
        Label = 0,
        Value = 1,
    }

    public enum DrillDownLocation
    {
        SameChart = 0,
        PopUp = 1
    }
    #endregion


}
