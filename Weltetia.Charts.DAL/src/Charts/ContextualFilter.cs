/*
 * Describes one contextual filter: its type, the connecting web part ID, a user property, a query
 * string parameter and its value delimiter, and the target column; data only.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json;

namespace Weltetia.Charts.DAL.Charts
{
    public class ContextualFilter
    {
        #region  Public Properties

        public string ConnectingWebPartID { get; set; }
        public ContextualFilterType Type { get; set; }
        public string UserPropertyToRetrieve { get; set; }
        public string QueryStringParameterName { get; set; }
        public string QueryStringValuesDelimiter { get; set; }
        public string ColumnName { get; set; }

        #endregion
    }
}
