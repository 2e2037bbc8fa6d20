/*
 * Plain settings object of five string properties with no logic; ChartConfiguration puts a new,
 * empty instance in its place when given null categories.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json;

namespace Weltetia.Charts.DAL.Charts
{
    public class Categories
    {
        #region  Public Fields

        public string ColumnName { get; set; }

        public string Attributes { get; set; }

        public string Sort { get; set; }

        public string SortColumn { get; set; }

        public string DateDisplayFormat { get; set; }

        #endregion

    }
}
