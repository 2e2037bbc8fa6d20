namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// type of filter operation
    /// </summary>
    /// <remarks> SharePoint data source plugin.</remarks>
    public enum FilterOperationType
    {
        None = -1,
        Equal = 0,
        NotEqual = 1,
        Greater = 2,
        GreaterEqual = 3,
        Less = 4,
        LessEqual = 5,
        Contains = 6,
        Last = 7,
        Current = 8,
        Range = 9,
        Empty = 10,
        NotEmpty = 11,
        BeginsWith = 12,
        CurrentLast = 13,
        IN = 14,
        DateHierarchical = 15
    }
}
