namespace Weltetia.Data.Sources.Operations
{

    /// <summary>
    /// Logical type to combined multipe conditions
    /// </summary>
    /// <remarks>SharePoint data source plugin.</remarks>
    public enum LogicalType
    {
        AND = 0,
        OR = 1,
        NOT = 2,
        XOR = 3
    }
}
