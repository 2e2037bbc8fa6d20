/*
 * Supplies the SQL Server dialect to SqlDataSourceBase: the connection and adapter types,
 * bracketed column names, catalog queries for tables and views, and text templates for date
 * grouping and top-N. The templates use {0} for the column or table and {1} for an alias.
 * GetDateGroupByFunc hands back a matching ORDER BY list through its out parameter, and
 * GetPivotQuery throws.
 */
#region

using System;
using System.Data.Common;
using System.Data.SqlClient;
using Weltetia.Common;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;

#endregion

namespace Weltetia.Data.Sources
{
    /// <summary>
    ///
    /// </summary>
    public class MsSqlDataSource : SqlDataSourceBase
    {
        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public MsSqlDataSource(DataSourceConfiguration configuration): base(configuration)
        {
            // This runs after the base constructor, so it replaces whatever prefix was set before
            // with an empty string.
            FilterQueryOperationProvider.ParameterPrefix = "";
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public override string GetFormattedColumnName(string columnName)
        {
            // Brackets let names with spaces or reserved words work, so Order Date becomes [Order
            // Date]. A name that ContainsSqlDateFunction flags is treated as an expression and
            // passes through unbracketed.
            return ContainsSqlDateFunction(columnName) ? columnName : string.Format("[{0}]", columnName);
        }

        #endregion

        #region Protected Properties

        /// <summary>
        ///
        /// </summary>
        protected override string RetrieveColumnsQuery
        {
            get
            {
                // top(1) reads at most one row, since only the column list is needed from the
                // table in {0}.
                return "select top(1) * from {0}";
            }
        }

        /// <summary>
        ///
        /// </summary>
        protected override string RetrieveSQLTablesQuery
        {
            get
            {
                // Name is the display form and Value the bracketed form, for example dbo.Sales and
                // [dbo].[Sales]. Type 'U' limits the list to user tables, sorted by schema and
                // then by name.
                return
                    "SELECT s.name + '.' + o.name Name, '[' + s.name + '].[' + o.name + ']' Value " +
                    "FROM sys.schemas s JOIN sys.objects o ON s.schema_id = o.schema_id " +
                    "WHERE o.type = 'U' " +
                    "ORDER BY s.name, o.name";
            }
        }

        /// <summary>
        ///
        /// </summary>
        protected override string RetrieveSQLViewsQuery
        {
            get
            {
                // Uses the same Name and Value pairing as the table query, over sys.views.
                return
                    "SELECT SCHEMA_NAME(schema_id)+'.'+name as Name, '['+SCHEMA_NAME(schema_id)+'].['+name+']' AS Value FROM sys.views order by Name";
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(GetConnectionString());
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DbDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="datePart"></param>
        /// <returns></returns>
        protected override string GetDateGroupField(GroupDatesPart datePart)
        {
            // In each template {0} is the date column and {1} the output alias.
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    return "YEAR({0}) as {1}";

                case GroupDatesPart.HalfYear:
                    // Inside the SQL literal 'HY1''' the doubled quote is one apostrophe. A value
                    // in the second quarter of year Y therefore gives the label HY1'Y, and one in
                    // the third quarter gives HY2'Y.
                    return
                        "case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar) as {1}";

                case GroupDatesPart.Quarter:
                    // Quarter 3 of year Y gives the label Q3'Y, with the apostrophe coming from
                    // the '''' literal.
                    return "'Q'+CAST(DATEPART(QUARTER, {0}) as varchar)+''''+CAST(YEAR({0}) as varchar) as {1}";

                case GroupDatesPart.Month:
                    // Builds the first day of the month as a datetime and converts it to text with
                    // style 106. It keeps the text from the fourth character on and replaces
                    // spaces with apostrophes, so the day is dropped and only month and year
                    // remain.
                    return "REPLACE(SUBSTRING(CONVERT(varchar(11), CAST(CAST(YEAR({0}) as varchar)+'-'+CAST(MONTH({0}) as varchar)+'-1' as datetime) , 106), 4, 11), ' ', '''') as {1}";

                case GroupDatesPart.Day:
                    // Drops the time of day. The integer DAY-1 is a day offset from 1900-01-01,
                    // and the month and year offsets are then added. For day 15 of month 3 in year
                    // Y: 14 days gives January 15 of 1900, 2 months gives March 15, and Y-1900
                    // years gives March 15 of Y at midnight.
                    return "DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1)) as {1}";

                case GroupDatesPart.Hour:
                    // Adds the hour back onto the day value, so minutes and seconds are dropped.
                    // Minute below adds the minutes on top in the same way.
                    return
                        "DATEADD(HH, DATEPART(HOUR, {0}),  DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1))) as {1}";

                case GroupDatesPart.Minute:
                    return
                        "DATEADD(MINUTE, DATEPART(MINUTE, {0}), DATEADD(HH, DATEPART(HOUR, {0}),  DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1)))) as {1}";

                default:
                    // Any other date part gets an empty template.
                    return string.Empty;
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="datePart"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        protected override string GetDateGroupByFunc(GroupDatesPart datePart, out string orderBy)
        {
            // Returns the GROUP BY list and sets orderBy. For every part except HalfYear both are
            // the same numeric expressions, so groups sort in time order.
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    {
                        orderBy = "YEAR({0})";
                        return "YEAR({0})";
                    }

                case GroupDatesPart.HalfYear:
                    {
                        // HalfYear orders by YEAR before the label, because sorting by the label
                        // alone would put every HY1 ahead of every HY2, whatever the year.
                        orderBy =
                            "YEAR({0}), case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar)";
                        return
                            "case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar), YEAR({0})";
                    }

                case GroupDatesPart.Quarter:
                    {
                        orderBy = "YEAR({0}), DATEPART(QUARTER, {0})";
                        return "YEAR({0}), DATEPART(QUARTER, {0})";
                    }

                case GroupDatesPart.Month:
                    {
                        orderBy = "YEAR({0}), MONTH({0})";
                        return "YEAR({0}), MONTH({0})";
                    }

                case GroupDatesPart.Day:
                    {
                        orderBy = "YEAR({0}), MONTH({0}), DAY({0})";
                        return "YEAR({0}), MONTH({0}), DAY({0})";
                    }

                case GroupDatesPart.Hour:
                    {
                        orderBy = "YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0})";
                        return "YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0})";
                    }

                case GroupDatesPart.Minute:
                    {
                        orderBy = "YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0}), DATEPART(MINUTE, {0})";
                        return "YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0}), DATEPART(MINUTE, {0})";
                    }

                default:
                    {
                        orderBy = string.Empty;
                        return string.Empty;
                    }
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override string GetTopQuery()
        {
            // Returns a fragment such as " top 10" or " top 10 percent ", not a whole query.
            // OracleDataSource's GetTopQuery wraps a full query instead.
            var retVal = " top " + Configuration.TopOperation.TopValue;
            if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
            {
                retVal += " percent "; 
            }

            return retVal;
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override string GetPivotQuery()
        {
            // Any call throws NotSupportedException.
            throw new NotSupportedException();
        }

        #endregion
    }
}
