/*
 * Plain data holders for choosing a source file. WebApplications keeps an ID, a name and a URL.
 * WebFolder wraps a SharePoint folder as a tree node: its text is the folder name, its attributes
 * hold the folder URL, and its children are filled in by callers.
 */
using Weltetia.Common.Utils;
using Microsoft.SharePoint;
using Weltetia.Localization;
using System.Collections.Generic;

namespace Weltetia.Data.Sources.Components.DataSourceResponse
{
    public class WebApplications
    {
        public string ID { get; protected set; }
        public string Name { get; protected set; }
        public string URL { get; protected set; }
        public WebApplications(string ID, string Name, string URL)
        {
            this.ID = ID;
            this.Name = Name;
            this.URL = URL;
        }
    }
    public class WebFolder
    {
        #region Members

        public string text { get; private set; }
        public bool expanded { get; private set; }
        /// <summary>
        /// Starts empty in the constructor and nothing here adds to it, so callers build the tree
        /// by adding nodes or replacing the list.
        /// </summary>
        public List<WebFolder> children { get; set; }
        public Attributes attributes { get; private set; }
        private SPFolder folder;
        #endregion

        #region Constructors

        public WebFolder(SPFolder folder)
        {
            this.text = folder.Name;
            this.attributes = new Attributes(folder.Url);
            this.folder = folder;
            this.children = new List<WebFolder>();
        }

        public WebFolder(SPFolder folder, bool expanded)
            : this(folder)
        {
            // Only this overload sets expanded; the single-argument constructor leaves it false.
            this.expanded = expanded;
        }

        #endregion

        #region Methods

        public SPFolder GetFolder()
        {
            return this.folder;
        }
        #endregion
    }
    public class Attributes
    {
        public string Path { get; private set; }
        public Attributes(string Path)
        {
            this.Path = Path;
        }
    }
}
