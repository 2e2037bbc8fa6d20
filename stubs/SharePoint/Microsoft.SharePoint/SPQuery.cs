// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// A CAML query on a list and where its rows are selected.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public SPQuery()
        {
            Query = string.Empty;
            ViewFields = string.Empty;
            ViewAttributes = string.Empty;
        }

        public SPQuery(SPView view)
            : this()
        {
            Query = view.Query;
            RowLimit = view.RowLimit;
        }

        /// <summary>The CAML of the query: Where and OrderBy elements.</summary>
        public string Query { get; set; }

        public string ViewFields { get; set; }

        public bool ViewFieldsOnly { get; set; }

        public string ViewAttributes { get; set; }

        public uint RowLimit { get; set; }

        public SPFolder Folder { get; set; }
    }

    /// <summary>
    /// Selects the rows of a query. A query with a Where or OrderBy element is refused for now
    /// (CAML evaluation comes later); RowLimit is applied.
    /// </summary>
    internal static class SPQueryEvaluator
    {
        internal static IEnumerable<SPListItem> Evaluate(SPList list, SPQuery query, IEnumerable<SPListItem> items)
        {
            if (!string.IsNullOrWhiteSpace(query.Query))
            {
                XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
                if (caml.Elements().Any())
                    throw new NotSupportedException("The SharePoint stand-in does not evaluate CAML yet: " + query.Query);
            }
            return query.RowLimit > 0 ? items.Take((int)query.RowLimit) : items;
        }
    }
}
