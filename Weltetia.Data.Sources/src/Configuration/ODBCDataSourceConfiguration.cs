/*
 * Data contract holding an ODBC connection string and the select query to run.
 */
using System.Runtime.Serialization;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class ODBCDataSourceConfiguration
    {

        [DataMember(Name = "connectionString")]
        public string ConnectionString { get; set; }

        [DataMember(Name = "selectQuery")]
        public string SelectQuery { get; set; }

        public ODBCDataSourceConfiguration()
        {

        }

        public ODBCDataSourceConfiguration(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Chains to the one-argument constructor for the connection string, then sets the query.
        /// </summary>
        public ODBCDataSourceConfiguration(string connectionString, string selectQuery)
            : this(connectionString)
        {
            SelectQuery = selectQuery;
        }
    }
}
