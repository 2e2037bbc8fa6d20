/*
 * Declares the set of data provider kinds, nine in all.
 */
namespace Weltetia.Charts.DAL.Providers
{
    /// <summary>
    /// Values are implicit, List = 0 through Xml = 8, so reordering shifts them.
    /// </summary>
    public enum ProviderType { List, MSSQL, CSV, Excel, Oracle, BDC, ConnectedWebPart, ODBC, Xml }
}
