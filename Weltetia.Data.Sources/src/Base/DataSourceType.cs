/*
 * Enumerates the data source kinds; members take implicit values from 0 (SPList) to 8 (TableData).
 */
namespace Weltetia.Data.Sources.Base
{
    public enum DataSourceType
    {
        SPList,
        MSSQL,
        CSV,
        Excel,
        Oracle,
        BDC,
        ConnectedWebPart,
        ODBC,
        TableData
    }
}
