using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Weltetia.Common.Utils;

namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// represent web application for tree selector in dataconnection dialog
    /// </summary>
    public class WebApplications
    {
        /// <summary>
        /// Gets ID of Web Application
        /// </summary>
        public string ID { get; protected set; }

        /// <summary>
        /// Gets Name of Web Application
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets Site URL of Web Application
        /// </summary>
        public string URL { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebApplications" /> class.
        /// </summary>
        /// <param name="ID">ID of Web Application</param>
        /// <param name="Name">Name of Web Application</param>
        /// <param name="URL">Site URL of Web Application</param> 
        public WebApplications(string ID, string Name, string URL)
        {
            this.ID = ID;
            this.Name = Name;
            this.URL = URL;
        }
    }
    /// <summary>
    /// represent site collections for tree selector in dataconnection dialog
    /// </summary>
    public class SiteCollection
    {
        /// <summary>
        /// Gets ID of Site Collection
        /// </summary>
        public string ID { get; protected set; }

        /// <summary>
        /// Gets URL of Site Collection
        /// </summary>
        public string URL { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteCollection" /> class.
        /// </summary>
        /// <param name="ID">Site Collection ID</param>
        /// <param name="URL">Site Collection URL</param>       
        public SiteCollection(string ID, string URL)
        {
            this.ID = ID;
            this.URL = URL;
        }
    }
    /// <summary>
    /// represent sub site for tree selector in dataconnection dialog
    /// </summary>
    public class SubSite
    {
        /// <summary>
        /// Gets ID of Sub Site
        /// </summary>
        public string ID { get; protected set; }

        /// <summary>
        /// Gets URL of Sub Site
        /// </summary>
        public string URL { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubSite" /> class.
        /// </summary>
        /// <param name="ID">Sub Site ID</param>
        /// <param name="URL">Sub Site URL</param>        
        public SubSite(string ID, string URL)
        {
            this.ID = ID;
            this.URL = URL;
        }
    }

    /// <summary>
    /// represent web folder for tree selector in dataconnection dialog
    /// </summary>
    public class WebFolder
    {
        private SPFolder folder = null;

        /// <summary>
        /// Gets Title of Web Folder
        /// </summary>
        public string text { get; private set; }

        /// <summary>
        /// Gets default or set Expanded Property of Web Folder
        /// </summary>
        public bool expanded { get; private set; }

        /// <summary>
        /// Gets Attributes of Web Folder
        /// </summary>
        public Attributes attributes { get; private set; }

        /// <summary>
        /// Gets or Sets Children of Web Folder
        /// </summary>
        public List<WebFolder> children { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebFolder" /> class.
        /// </summary>
        /// <param name="folder">SPFolder Object from which WebFolder object will create</param>
        public WebFolder(SPFolder folder)
        {
            text = folder.Name;
            attributes = new Attributes(folder.Url);
            this.folder = folder;
            children = new List<WebFolder>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebFolder" /> class.
        /// </summary>
        /// <param name="folder">SPFolder Object from which WebFolder object will create</param>
        /// <param name="expanded">whether folder will be expanded or not</param>
        public WebFolder(SPFolder folder, bool expanded)
            : this(folder)
        {
            this.expanded = expanded;
        }

        /// <summary>
        /// Returns SPFolder Object
        /// </summary>
        /// <returns>SPFolder Object</returns>
        public SPFolder GetFolder()
        {
            return (folder);
        }
    }

    /// <summary>
    /// Provide information about folder attributes
    /// </summary>
    public class Attributes
    {
        /// <summary>
        /// Gets Folder path
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Attributes" /> class.
        /// </summary>
        /// <param name="Path">folder path</param>
        public Attributes(string Path)
        {
            this.Path = Path;
        }
    }
}
