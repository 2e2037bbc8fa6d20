/*
 * Holds SQL server connection settings and the table, view or query to read. GetConnectionPart
 * builds the server-and-database prefix of a connection string from them, chosen by
 * AuthenticationType.
 */
using System.Runtime.Serialization;
using Weltetia.Data.Sources.Base;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class SQLConfiguration
    {

        [DataMember(Name = "authenticationType")]
        public SQLServerAuthenticationType AuthenticationType { get; set; }

        [DataMember(Name = "sqlDataSourceType")]
        public SQLDataSourceType SQLDataSourceType { get; set; }

        [DataMember(Name = "serverName")]
        public string ServerName { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "dataBaseName")]
        public string DataBaseName { get; set; }

        [DataMember(Name = "domainName")]
        public string DomainName { get; set; }

        [DataMember(Name = "tableName")]
        public string TableName { get; set; }

        [DataMember(Name = "viewName")]
        public string ViewName { get; set; }

        [DataMember(Name = "selectQueryText")]
        public string SelectQueryText { get; set; }

        [DataMember(Name = "queryVariables")]
        public string QueryVariables { get; set; }

        public SQLConfiguration()
        {

        }

        public SQLConfiguration(DataSourceType type)
        {
            // Any type other than MSSQL gets None; MSSQL keeps the enum's default value.
            if (type != DataSourceType.MSSQL)
            {
                AuthenticationType = SQLServerAuthenticationType.None;
            }
        }

        /// <summary>
        /// UserName, Password and DomainName never appear in the result, and values are inserted as
        /// given, without quoting.
        /// </summary>
        public string GetConnectionPart()
        {
            switch (AuthenticationType)
            {
                case SQLServerAuthenticationType.SQLAuth:
                    // For example, server srv and database db give Server=srv;Database=db;.
                    return string.Format("Server={0};Database={1};", ServerName, DataBaseName);
                case SQLServerAuthenticationType.WindowsAuth:
                case SQLServerAuthenticationType.DomainAuth:
                    return string.Format("Data Source={0};Initial Catalog={1};", ServerName, DataBaseName);
                default:
                    // None and any other value name only the server, e.g. Data Source=srv;, with
                    // no database.
                    return string.Format("Data Source={0};", ServerName);
            }
        }
    }
}
