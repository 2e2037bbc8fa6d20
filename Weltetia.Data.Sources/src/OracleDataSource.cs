/*
 * Supplies the Oracle dialect to SqlDataSourceBase through System.Data.OracleClient: the
 * connection and adapter types, double-quoted column names, catalog queries, and templates for
 * date grouping and top-N. Unlike MsSqlDataSource, GetTopQuery returns a whole query that wraps
 * {0}. The ORDER BY text from GetDateGroupByFunc uses a second placeholder {1} in front of the
 * column for most date parts.
 */
#region

using System;
using System.Data.Common;
using System.Data.OracleClient;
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
    public class OracleDataSource : SqlDataSourceBase
    {
        #region Construction

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        public OracleDataSource(DataSourceConfiguration configuration)
            : base(configuration)
        {
            // This runs after the base constructor and replaces the prefix with an empty string.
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
            // Double quotes make the name a quoted identifier, which Oracle matches
            // case-sensitively, so Amount becomes "Amount". Flagged date expressions are left
            // bare.
            return ContainsSqlDateFunction(columnName) ? columnName : string.Format(@"""{0}""", columnName);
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
                // rownum < 2 reads at most one row, which is enough to learn the columns.
                return "select * from {0} where rownum < 2";
            }
        }

            /// <summary>
        ///
        /// </summary>
        protected override string RetrieveSQLTablesQuery
        {
            get
            {
                // Name and Value are the same bare table name from the tab view, with no schema
                // prefix.
                return "select TNAME as Name, TNAME as Value from tab where tabtype = 'TABLE' order by TNAME";
            }
        }

        /// <summary>
        ///
        /// </summary>
        protected override string RetrieveSQLViewsQuery
        {
            get
            {
                // user_views lists only views owned by the connecting user.
                return "select view_name as Name, view_name as Value from user_views order by view_name";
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
            return new OracleConnection(GetConnectionString());
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        protected override DbDataAdapter CreateDataAdapter()
        {
            return new OracleDataAdapter();
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="datePart"></param>
        /// <returns></returns>
        protected override string GetDateGroupField(GroupDatesPart datePart)
        {
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    // In each template {0} is the date column and {1} the output alias.
                    return "extract(year from {0}) as {1}";
                
                case GroupDatesPart.HalfYear:
                    // to_char with 'Q' gives the quarter digit, which is mapped to half 1 or 2.
                    // The doubled quote in '''YYYY' puts an apostrophe before YYYY in the format
                    // pattern.
                    return "'HY' || case to_char({0}, 'Q') when '1' then '1' when '2' then '1' when '3' then '2' when '4' then '2' end || to_char({0}, '''YYYY') as {1}";

                case GroupDatesPart.Quarter:
                    return "'Q' || to_char({0}, 'Q''YYYY') as {1}";
                
                case GroupDatesPart.Month:
                    return "to_char({0}, 'Mon''YYYY') as {1}";
                
                case GroupDatesPart.Day:
                    // Converts to text and back to drop the time of day, so the result is a date
                    // at midnight.
                    return "to_date(to_char({0}, 'YYYY/mm/dd'), 'yyyy/mm/dd hh24:mi:ss') as {1}";
                
                case GroupDatesPart.Hour:
                    // Without the null check, a null date would concatenate to a lone space before
                    // reaching to_date. The case returns null instead.
                    return "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24'), 'yyyy/mm/dd hh24:mi:ss') end as {1}";
                
                case GroupDatesPart.Minute:
                    return "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24') || ':' || to_char({0}, 'mi'), 'yyyy/mm/dd hh24:mi:ss') end as {1}";

                default:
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
            // orderBy puts a second placeholder {1} in front of the column, so it is formatted
            // with one more argument than the group-by text.
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    {
                        orderBy = "extract(year from {1}.{0})";
                        return "extract(year from {0})";
                    }

                case GroupDatesPart.HalfYear:
                    {
                        orderBy = "extract(year from {1}.{0}), {0}";
                        // Groups by the label and the year, and orderBy sorts by year and then by
                        // the column in {0}.
                        return "'HY' || case to_char({0}, 'Q') when '1' then '1' when '2' then '1' when '3' then '2' when '4' then '2' end || to_char({0}, '''YYYY'), extract(year from {0})";
                    }

                case GroupDatesPart.Quarter:
                    {
                        orderBy = "extract(year from {1}.{0}), to_char({1}.{0}, 'Q''YYYY')";
                        return "to_char({0}, 'Q''YYYY'), extract(year from {0})";
                    }

                case GroupDatesPart.Month:
                    {
                        orderBy = "extract(year from {1}.{0}), extract(month from {1}.{0})";
                        return "to_char({0}, 'Mon''YYYY'), extract(year from {0}), extract(month from {0})";
                    }

                case GroupDatesPart.Day:
                    {
                        // Groups by the day as text but orders by that text turned back into a
                        // date.
                        orderBy = "to_date(to_char({1}.{0}, 'YYYY/mm/dd'), 'yyyy/mm/dd hh24:mi:ss')";
                        return "to_char({0}, 'YYYY/mm/dd')";
                    }

                case GroupDatesPart.Hour:
                    {
                        orderBy = "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24'), 'yyyy/mm/dd hh24:mi:ss') end";
                        // Hour and Minute group and order by the same unqualified expression,
                        // which has no {1}.
                        return orderBy;
                    }

                case GroupDatesPart.Minute:
                    {
                        orderBy = "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24') || ':' || to_char({0}, 'mi'), 'yyyy/mm/dd hh24:mi:ss') end";
                        return orderBy;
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
            if(Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
            {
                // TopValue is divided as a double and printed with the invariant culture, so the
                // decimal separator is always a dot. For example, 25 percent of a 40-row result
                // gives rownum <= round(0.25 * 40), which is 10 rows. {0} appears twice, once for
                // the rows and once inside the count.
                return "select * from ({0}) where rownum <= round(" +  ((double)Configuration.TopOperation.TopValue / 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + " * (select count(1) from ({0})))";
            }

            // TopValue 5 gives rownum <= 5. Because {0} is wrapped as a subquery, rownum is
            // applied after any ORDER BY inside it.
            return "select * from ({0}) where rownum <= " + Configuration.TopOperation.TopValue;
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
