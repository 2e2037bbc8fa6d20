/*
 * Exposes two protected helpers of the DataTable-based provider, filter building and parameter
 * substitution, as public methods, without a data source of its own. All five data-access
 * overrides throw NotSupportedException, so an instance is useful only for calling BuildFilter and
 * ApplyParameter against its configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;

namespace Weltetia.Charts.Business.Providers.Base
{
    public class DataTableOperations : DataTableBasedDataProvider
    {
        public DataTableOperations(ProviderConfiguration configuration) : base(configuration)
        { 
        }

        protected override DataTable RetrieveData()
        {
            throw new NotSupportedException();
        }

        public override IList<Business.ProviderResponse.DataColumnDefinition> GetColumns()
        {
            throw new NotSupportedException();
        }

        public override Business.ProviderResponse.InfoResponse Connect(params object[] values)
        {
            throw new NotSupportedException();
        }

        public override IList<Business.ProviderResponse.EntityView> GetViews()
        {
            throw new NotSupportedException();
        }

        public override void SetView(string viewId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Passes the flag straight to the base filter builder and returns its text.
        /// </summary>
        public string BuildFilter(bool DynamicFilterOnChartField)
        {
            return BuildFilterQuery(DynamicFilterOnChartField);
        }

        /// <summary>
        /// Runs the base parameter substitution on the query and turns the result into a string.
        /// </summary>
        public string ApplyParameter(string query)
        {
            return ApplyParameters(query).ToString();
        }
    }
}
