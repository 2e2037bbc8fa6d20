/*
 * Keeps aggregate cases (a column name, a display name and an aggregate function) in a hidden
 * SharePoint list, with each row tagged by the configuration id it belongs to. CreateList builds
 * the list and its columns. SaveItems and GetItems then write and read rows for one configuration
 * id, through the base DataManager's query, save and delete helpers. The function is stored as an
 * integer and cast back to AggregateFunction on read.
 */
namespace Weltetia.Charts.DAL.Managers
{
    using System;
    using System.Collections.Generic;
    using Weltetia.Charts.DAL.Operations;

    using JohnHolliday.Caml.Net;

    using Microsoft.SharePoint;

    /// <summary>
    /// Each row in the list stands for one AggregateCase, and rows are grouped only by their
    /// ConfigurationId column.
    /// </summary>
    public class AggregateCaseManager : DataManager
    {
        #region Public properties

        /// <summary>
        /// Gets the list description.
        /// </summary>
        public override string ListDescription
        {
            get
            {
                // The description is the list's older display title, "Aggregate Case", and not the
                // value of List.ListTitle.
                return List.ListObsoleteTitle;
            }
        }

        #endregion

        #region Constructors and Destructors

        public AggregateCaseManager(bool useAdminCredentials)
            : base(useAdminCredentials)
        {
            // The parameterless constructor and this one both point the manager at the fixed title
            // WeltetiaCharts_AggregateCase.
            this.ListTitle = List.ListTitle;
        }

        /// <summary>
        /// Passes the caller's title to the base constructor so the same column layout can be used
        /// under another list name.
        /// </summary>
        public AggregateCaseManager(bool useAdminCredentials, string listTitle)
            : base(useAdminCredentials, listTitle)
        {
        }

        public AggregateCaseManager()
        {
            this.ListTitle = List.ListTitle;
        }

        #endregion

        #region Public methods and operators

        public override SPList CreateList(SPWeb web)
        {
            // The callback hides the list and checks the four columns, with ConfigurationId and
            // Function typed as integers.
            SPList list = ListHelper.CreateList(web, this.ListTitle, this.ListDescription, SPListTemplateType.GenericList, list1 =>
                                                                                                     {
                                                                                                         list1.Hidden = true;
                                                                                                         ListHelper.CheckColumnDefinition(list1, List.ConfigurationId, SPFieldType.Integer, true);
                                                                                                         ListHelper.CheckColumnDefinition(list1, List.ColumnName, SPFieldType.Text, false);
                                                                                                         ListHelper.CheckColumnDefinition(list1, List.DisplayName, SPFieldType.Text, false);
                                                                                                         ListHelper.CheckColumnDefinition(list1, List.Function, SPFieldType.Integer, true);
                                                                                                     });

            return list;
        }

        public IList<AggregateCase> GetItems(int configurationId)
        {
            // The CAML filter matches rows whose ConfigurationId equals the given id exactly, so
            // an unknown id yields no cases.
            var query = new SPQuery
            {
                Query = CAML.Where(CAML.Eq(CAML.FieldRef(List.ConfigurationId), CAML.Value(configurationId)))
            };

            // The Function value is unboxed to the enum; this works because SaveItems writes it as
            // a plain int.
            Func<SPListItem, AggregateCase> itemCreator = i => new AggregateCase
                                                                   {
                                                                       ColumnName = (string)i[List.ColumnName],
                                                                       DisplayName = (string)i[List.DisplayName],
                                                                       Function = (AggregateFunction)i[List.Function]
                                                                   };

            IList<AggregateCase> items = this.GetItems(query, itemCreator);

            return items;
        }

        public void SaveItems(int configurationId, IList<AggregateCase> cases)
        {
            // Saving replaces rather than merges: every existing row for this configuration is
            // deleted first, so only the passed cases remain afterwards.
            this.DeleteItems(configurationId);

            var itemCreator = new ModifyItem<AggregateCase>((item, @case) =>
                {
                    // Each row gets a fresh GUID as its title, so the title never collides even
                    // when two cases share a column name.
                    item[SPBuiltInFieldId.Title] = Guid.NewGuid().ToString();
                    item[List.ColumnName] = @case.ColumnName;
                    item[List.ConfigurationId] = configurationId;
                    item[List.Function] = (int)@case.Function;
                    item[List.DisplayName] = @case.DisplayName;
                });

            this.SaveItems(cases, itemCreator);
        }

        public void DeleteItems(int configurationId)
        {
            // Deletes by matching the ConfigurationId column, the same key GetItems filters on.
            this.DeleteItems(List.ConfigurationId, configurationId);
        }

        #endregion

        /// <summary>
        /// Holds the internal names of the list and its columns, which both the readers and the
        /// writers above use.
        /// </summary>
        public static class List
        {
            public const string ListTitle = "WeltetiaCharts_AggregateCase";

            public const string ListObsoleteTitle = "Aggregate Case";

            public const string ListDescription = ListObsoleteTitle;

            public const string Function = "Function";

            public const string ColumnName = "ColumnName";

            public const string DisplayName = "DisplayName";

            public const string ConfigurationId = "ConfigurationId";
        }
    }
}
