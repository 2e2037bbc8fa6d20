using System;
using System.Collections.Generic;
using Weltetia.Charts.DAL.Operations;

namespace Weltetia.Charts.DAL.Providers
{
    /// <summary>
    /// "Select" In selection operation we can select fields from SQl Sourec and then apply group by
    /// "TOP N" In Top N operation we can select Top records from SQL server
    /// 
    /// How to use object this object    ProviderConfiguration
    /// ProviderConfiguration.Connection
    /// ProviderConfiguration.Domain
    /// ProviderConfiguration.Login
    /// ProviderConfiguration.Password
    /// ProviderConfiguration.Type
    /// ProviderConfiguration.Entity --> in the case of Sql we can specify the stored procedure here if  ProviderConfiguration.IsView is true then in this properity we need to specify view name is true
    /// ProviderConfiguration.ViewFields
    /// ProviderConfiguration.Query   --> In case of SQL we can specify the Query
    /// ProviderConfiguration.FilterOperations --> we can specify the filter operations
    /// ProviderConfiguration.Topoperation
    /// ProviderConfiguration.GroupBy --> we specify the group by
    /// ProviderConfiguration.Winauthentication --> in the case of SQL we can specify the windows authentication is enabled or not
    /// "Top" In Top N {Topoperation": {"Value" : "3","TopFormat" : "Top", "ShowOther" :"1", "ShowOtherValue" : "All other"}
    /// </summary>
    public class ProviderConfiguration
    {
        /// <summary>
        ///  Name of the provider
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Connection for the SQL Server
        /// </summary>
        public string Connection { get; set; }

        /// <summary>
        /// Domaind in case of Analysis
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Login in case of SQL Server
        /// </summary>
        public string Login { get; set; }


        /// <summary>
        /// Password In case of SQL Server
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// WebPart|View|SummaryField|
        /// </summary>
        public string WebPartId { get; set; }

        /// <summary>
        /// SharePoint|DataBase|Analysis|OData
        /// </summary>
        public ProviderType Type { get; set; }

        /// <summary>
        /// TaxonomyField_TaxonomyFieldListID|ContentType_ContentType_ContentTypeID|Status_Status|"1"|UniqueIds
        /// In case of SQL Server we can specify the stored procedure here if IsView is true then in this property we need to specify view name instead of stored procedure
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        /// TasksDone
        /// </summary>
        public string View { get; set; }

        /// <summary>
        ///  1 Or 0 for specify case of SQL view
        /// </summary>
        public string SQLView { get; set; }

        /// <summary>
        /// DocumentLibrary/ SubFolder
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// 1 or 0
        /// </summary>
        public string IsFolderRecursiveFetch { get; set; }

        /// <summary>
        ///  select * from sales where sales.id = @id1883_ID
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// "[{"Name":"applicationId_@applicationId_2ac6_Number"}]"
        /// </summary>
        public string QueryVariables { get; set; }

        /// <summary>
        /// 1 or 0
        /// </summary>
        public string IsEncrypted { get; set; }

        /// <summary>
        /// View Fields
        /// </summary>
        public IList<string> ViewFields { get; protected set; }

        /// <summary>
        /// FilterOperations
        /// </summary>
        public IList<Operation> FilterOperations { get; set; }

        public TopValueOperation TopOperation { get; set; }

        public IList<Operation> DynamicFilterOperations { get; set; }

        /// <summary>
        /// Group By Operation
        /// </summary>
        public GroupByOperation GroupBy { get; set; }

        /// <summary>
        /// "1"- yes "0" No
        /// </summary>
        public string Winauthentication { get; set; }

        /// <summary>
        /// Connected Web Part Configuration
        /// </summary>
        public string ConnectedWebPart { get; set; }

        /// <summary>
        /// dynamic filters Yes No
        /// </summary>
        public string IsDynamicFilter { get; set; }

        /// <summary>
        /// Taxonomy Term Scope
        /// </summary>
        public string EntityScope { get; set; }

        /// <summary>
        /// WebApplication.
        /// </summary>
        public string WebApplication { get; set; }

        /// <summary>
        /// SiteCollection.
        /// </summary>
        public string SiteCollection { get; set; }

        /// <summary>
        /// Web.
        /// </summary>
        public string Web { get; set; }

        /// <summary>
        /// List Url.
        /// </summary>
        public string ListUrl { get; set; }

        /// <summary>
        /// class to hold number settings
        /// </summary>
        public NumberFormats Numbers { get; set; }

        public ProviderConfiguration(string webPartId, IList<string> viewFields, IList<Operation> filterOperations, GroupByOperation groupBy)
        {
            ViewFields = viewFields ?? (new List<string>());
            FilterOperations = filterOperations ?? (new List<Operation>());
            GroupBy = groupBy ?? (new GroupByOperation(string.Empty, string.Empty, GroupDatesPart.None, GroupDatesPart.None, string.Empty, new List<AggregateCase>()));
            WebPartId = webPartId;
            DynamicFilterOperations = new List<Operation>();
            TopOperation = new TopValueOperation();
            Numbers = new NumberFormats();
            Web = null;
            SiteCollection = null;
            WebApplication = null;
        }
    }
}
