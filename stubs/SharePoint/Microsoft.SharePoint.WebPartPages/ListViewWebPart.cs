// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The web parts that show a list view on a page, and the connections between a page's parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Shows a view of a list: the list by id and the view as a View element.</summary>
    public class XsltListViewWebPart : WebPart
    {
        /// <summary>The list's id as text ("{guid}"); empty when ListId names it.</summary>
        [Personalizable]
        public string ListName { get; set; }

        [Personalizable]
        public Guid ListId { get; set; }

        /// <summary>The view: a View element with Query, ViewFields and RowLimit.</summary>
        [Personalizable]
        public string XmlDefinition { get; set; }
    }

    /// <summary>The older list view web part: the list by id and the view as a View element.</summary>
    public class ListViewWebPart : WebPart
    {
        [Personalizable]
        public string ListName { get; set; }

        [Personalizable]
        public Guid ListId { get; set; }

        /// <summary>The view's id as text ("{guid}").</summary>
        [Personalizable]
        public string ViewGuid { get; set; }

        /// <summary>The view: a View element with Query, ViewFields and RowLimit.</summary>
        [Personalizable]
        public string ListViewXml { get; set; }
    }

    /// <summary>A connection from a provider part to a consumer part of the same page.</summary>
    public class SPWebPartConnection
    {
        public string ID { get; set; }

        public string ProviderID { get; set; }

        public string ProviderConnectionPointID { get; set; }

        public string ConsumerID { get; set; }

        public string ConsumerConnectionPointID { get; set; }
    }

    /// <summary>The connections of a page, kept with the page.</summary>
    public class SPWebPartConnectionCollection : IEnumerable
    {
        private readonly List<SPWebPartConnection> connections;

        internal SPWebPartConnectionCollection(List<SPWebPartConnection> connections)
        {
            this.connections = connections;
        }

        public int Count
        {
            get { return connections.Count; }
        }

        public SPWebPartConnection this[int index]
        {
            get { return connections[index]; }
        }

        public int Add(SPWebPartConnection connection)
        {
            lock (connections)
                connections.Add(connection);
            return connections.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return connections.ToArray().GetEnumerator();
        }
    }
}
