using System.Runtime.Serialization;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class SPListDataSourceConfiguration
    {
        /// <summary>
        /// Gets ot sets the List Name
        /// </summary>
        [DataMember(Name = "listName", EmitDefaultValue = false)]
        public string ListName { get; set; }

        /// <summary>
        /// Gets or sets the List Id
        /// </summary>
        [DataMember(Name = "listId", EmitDefaultValue = false)]
        public string ListId { get; set; }

        /// <summary>
        /// Gets or sets the List View Name
        /// </summary>
        [DataMember(Name = "listViewName", EmitDefaultValue = false)]
        public string ListViewName { get; set; }

        /// <summary>
        /// Gets or sets the List View Id
        /// </summary>
        [DataMember(Name = "listViewId", EmitDefaultValue = false)]
        public string ListViewId { get; set; }

        /// <summary>
        /// Gets or sets the List WebApplication Id
        /// </summary>
        [DataMember(Name = "listWebApplicationId", EmitDefaultValue = false)]
        public string ListWebApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the List WebApplication Name
        /// </summary>
        [DataMember(Name = "listWebApplicationName", EmitDefaultValue = false)]
        public string ListWebApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the List SiteCollection Id
        /// </summary>
        [DataMember(Name = "listSiteCollectionId", EmitDefaultValue = false)]
        public string ListSiteCollectionId { get; set; }

        /// <summary>
        /// Gets or sets the List SiteCollection Name
        /// </summary>
        [DataMember(Name = "listSiteCollectionName", EmitDefaultValue = false)]
        public string ListSiteCollectionName { get; set; }

        /// <summary>
        /// Gets or sets the List Sub Site Id
        /// </summary>
        [DataMember(Name = "listSubSiteId", EmitDefaultValue = false)]
        public string ListSubSiteId { get; set; }

        /// <summary>
        /// Gets or sets the List Sub Site Name
        /// </summary>
        [DataMember(Name = "listSubSiteName", EmitDefaultValue = false)]
        public string ListSubSiteName { get; set; }

        /// <summary>
        /// Gets or sets the List Url
        /// </summary>
        [DataMember(Name = "listUrl", EmitDefaultValue = false)]
        public string ListUrl { get; set; }

        /// <summary>
        /// Gets or sets the list folder sub folders allow
        /// </summary>
        [DataMember(Name = "listIncludeSubFolders", EmitDefaultValue = false)]
        public string ListIncludeSubFolders { get; set; }

        /// <summary>
        /// Gets or sets the list folder path name
        /// </summary>
        [DataMember(Name = "listFolderPath", EmitDefaultValue = false)]
        public string ListFolderPath { get; set; }

        /// <summary>
        /// Gets or sets the list location
        /// </summary>
        [DataMember(Name = "listLocation", EmitDefaultValue = false)]
        public SPListLocation ListLocation { get; set; }

        /// <summary>
        /// Boolean value whether the list is library or not.
        /// </summary>
        [DataMember(Name = "isLibrary", EmitDefaultValue = false)]
        public bool IsLibrary { get; set; }
    }
}
