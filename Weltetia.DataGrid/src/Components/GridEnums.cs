namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// GridFilterMode enumeration.
    /// </summary>
    public enum GridFilterMode { ColumnHeader, SeparateRow }

    /// <summary>
    /// GridPagingMode enumeration.
    /// </summary>
    public enum GridPagingMode { Batch, ContinousScroll }
}
