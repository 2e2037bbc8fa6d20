/*
 * Generates Oracle SQL for the shared SQL provider pipeline. It supplies the Oracle connection,
 * adapter and parameter objects, and query templates that list tables and views and sample
 * columns. It also builds fragments for field lists, row limiting, date grouping and ordering, and
 * drill-down date filters. Unlike the T-SQL fragment, GetTopQuery returns a whole wrapping query
 * built on ROWNUM. Identifiers are double-quoted, and the split-by pivot throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OracleClient;
using System.Globalization;
using System.Text;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;

namespace Weltetia.Charts.Business.Providers
{
    public class OracleDataProvider : SqlDataProvider
    {
        #region Constructors and destructors

        public OracleDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            OperationProvider.ParameterPrefix = "";
        }

        #endregion

        #region Methods

        #region Overrided Methods

        /// <summary>
        /// Double quotes make Oracle match the name exactly as written, case included, e.g. Amount
        /// -&gt; "Amount". Text that the date-function check accepts is returned unchanged.
        /// </summary>
        public override String GetFormattedColumnName(String columnName)
        {
            return ContainsSqlDateFunction(columnName) ? columnName : string.Format("\"{0}\"", columnName);
        }
        #endregion

        #region Abstract methods implementation

        protected override string GetColumnsQuery
        {
            // ROWNUM < 2 keeps at most one row; {0} receives the table or view.
            get { return "select * from {0} where rownum < 2"; }
        }

        protected override string GetEntitiesQuery
        {
            // Reads the TAB catalog of the connected schema, using the bare table name as both
            // display name and value.
            get { return "select TNAME as Name, TNAME as Value from tab where tabtype = 'TABLE' order by TNAME"; }
        }

        protected override string GetSQLViewsQuery
        {
            // USER_VIEWS holds only the views owned by the connected user.
            get { return "select view_name as Name, view_name as Value from user_views order by view_name"; }
        }

        protected override DbConnection CreateConnection()
        {
            return new OracleConnection(GetConnectionString());
        }

        protected override DbDataAdapter CreateDataAdapter()
        {
            return new OracleDataAdapter();
        }

        protected override DbParameter CreateParameter()
        {
            return new OracleParameter();
        }

        protected override string GetSubQueryFormat()
        {
            // No alias follows the subquery; Oracle doesn't require one for an inline view.
            return  " ({0}) ";
        }

        /// <summary>
        /// Uses the same join-and-trim rule as the SQL Server version, but each field goes through
        /// GetFormattedColumnName, so a and b give "a", "b". Null or empty lists select *.
        /// </summary>
        protected override String BuildViewFields(IList<string> viewFields)
        {
            var query = new StringBuilder();

            if (viewFields == null || viewFields.Count == 0)
            {
                query.Append(" *  ");
            }
            else
            {
                foreach (var viewField in viewFields)
                {
                    query.Append(GetFormattedColumnName(viewField)).Append(", ");
                }
            }

            return query.Remove(query.Length - 2, 2).ToString();
        }

        //In ORACLE CUBE OPERATION NOT SUPPORTED => SPLIT OPERATION IS NOT VALID FOR ORACLE
         protected override string GetSplitByQuery(string source, string where, string splitByFunction, string top, DAL.Charts.Categories categories)
        {
            // Any call throws NotSupportedException.
            throw new NotSupportedException();
        }
    
        /// <summary>
        /// Returns a template that wraps the inner query as {0}, so ROWNUM counts rows in the order
        /// the inner query yields them. For a percentage, TopValue 25 becomes 0.25, formatted with
        /// InvariantCulture so the decimal point is always '.'. The limit is then round(0.25 *
        /// count): 10 rows -&gt; round(2.5) = 3. The inner query appears twice, once for the rows
        /// and once for the count.
        /// </summary>
        protected override string GetTopQuery()
        {
            if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
            {
                return "select * from ({0}) where rownum <= round(" + (Configuration.TopOperation.TopValue / 100d).ToString(CultureInfo.InvariantCulture) + " * (select count(1) from ({0})))";
            }

            return "select * from ({0}) where rownum <= " + Configuration.TopOperation.TopValue;
        }

        /// <summary>
        /// GROUP BY templates take the column as {0}. The ORDER BY templates take {0} for the
        /// column, {1} as a prefix placed before it with a dot, and {2} for the direction, except
        /// Hour and Minute, whose ORDER BY uses {0} alone. Year parts are grouped beside the label
        /// expressions so ordering on them is allowed.
        /// </summary>
        protected override string GetDateGroupByFunc(GroupDatesPart datePart, out string OrderBy)
        {
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    OrderBy = "order by extract(year from {1}.{0}) {2}";
                    return "group by extract(year from {0})";
                case GroupDatesPart.HalfYear:
                    OrderBy = "order by extract(year from {1}.{0}) {2}, {0} {2}";
                    // Quarters 1 and 2 map to half 1, and 3 and 4 to half 2. The SQL literal
                    // '''YYYY' is the format 'YYYY, an apostrophe before the year.
                    return "group by 'HY' || case to_char({0}, 'Q') when '1' then '1' when '2' then '1' when '3' then '2' when '4' then '2' end || to_char({0}, '''YYYY'), extract(year from {0})";
                case GroupDatesPart.Quarter:
                    OrderBy = "order by extract(year from {1}.{0}) {2}, to_char({1}.{0}, 'Q''YYYY') {2}";
                    return "group by to_char({0}, 'Q''YYYY'), extract(year from {0})";
                case GroupDatesPart.Month:
                    OrderBy = "order by extract(year from {1}.{0}) {2}, extract(month from {1}.{0}) {2}";
                    return "group by to_char({0}, 'Mon''YYYY'), extract(year from {0}), extract(month from {0})";
                case GroupDatesPart.Day:
                    // Ordering round-trips the day through text to strip the time, matching the
                    // to_char grouping key.
                    OrderBy = "order by to_date(to_char({1}.{0}, 'YYYY/mm/dd'), 'yyyy/mm/dd hh24:mi:ss') {2}";
                    return "group by to_char({0}, 'YYYY/mm/dd')";
                case GroupDatesPart.Hour:
                    // The null guard is needed because Oracle's || treats null as an empty string,
                    // so a null date would otherwise reach to_date as the bare string ' '.
                    OrderBy = "order by case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24'), 'yyyy/mm/dd hh24:mi:ss') end  {2}";
                    return "group by case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24'), 'yyyy/mm/dd hh24:mi:ss') end";
                case GroupDatesPart.Minute:
                    OrderBy = "order by case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24') || ':' || to_char({0}, 'mi'), 'yyyy/mm/dd hh24:mi:ss') end  {2}";
                    return "group by case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24') || ':' || to_char({0}, 'mi'), 'yyyy/mm/dd hh24:mi:ss') end";
                default:
                    OrderBy = string.Empty;
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns SELECT expressions with {0} for the column. The half-year, quarter and month
        /// labels are the strings CreateDrillDownDateFilter compares against, and Day, Hour and
        /// Minute yield dates truncated to that part.
        /// </summary>
        protected override string GetDateGroupField(GroupDatesPart datePart)
        {
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    return "extract(year from {0})";
                case GroupDatesPart.HalfYear:
                    return "'HY' || case to_char({0}, 'Q') when '1' then '1' when '2' then '1' when '3' then '2' when '4' then '2' end || to_char({0}, '''YYYY')";//HY1'2013
                case GroupDatesPart.Quarter:
                    return "'Q' || to_char({0}, 'Q''YYYY')";//Q1'2013
                case GroupDatesPart.Month:
                    return "to_char({0}, 'Mon''YYYY')";//Jan'2013
                case GroupDatesPart.Day:	//26 Feb 2013
                    return "to_date(to_char({0}, 'YYYY/mm/dd'), 'yyyy/mm/dd hh24:mi:ss')";
                case GroupDatesPart.Hour:	//26 Feb 2013 09
                    return "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24'), 'yyyy/mm/dd hh24:mi:ss') end";
                case GroupDatesPart.Minute:	//26 Feb 2013 09:13	//26 Feb 2013 09:30
                    return "case when {0} is null then null else to_date(to_char({0}, 'YYYY/mm/dd') || ' ' || to_char({0}, 'hh24') || ':' || to_char({0}, 'mi'), 'yyyy/mm/dd hh24:mi:ss') end";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// An empty value selects the null group via IS NULL, and a non-numeric Year value makes
        /// int.Parse throw FormatException. Half-year, quarter and month compare the same label
        /// expression as GetDateGroupField against the value, with its quotes doubled, so Q1'2013
        /// becomes 'Q1''2013'.
        /// </summary>
        protected override string CreateDrillDownDateFilter()
        {
            if (string.IsNullOrEmpty(Configuration.GroupBy.FilterGroupDateValue))
            {
                return string.Format(" {0} is null ", GetFormattedColumnName(Configuration.GroupBy.ColumnName));
            }
            switch (Configuration.GroupBy.FilterGroupDateType)
            {
                case GroupDatesPart.Year:
                    return string.Format("extract(year from {0}) = {1}", GetFormattedColumnName(Configuration.GroupBy.ColumnName), int.Parse(Configuration.GroupBy.FilterGroupDateValue, CultureInfo.InvariantCulture));
                case GroupDatesPart.HalfYear:	//HY1'2013
                    return string.Format("'HY' || case to_char({0}, 'Q') when '1' then '1' when '2' then '1' when '3' then '2' when '4' then '2' end || to_char({0}, '''YYYY') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), Configuration.GroupBy.FilterGroupDateValue.Replace("'", "''"));
                case GroupDatesPart.Quarter:	//Q1'2013
                    return string.Format("'Q' || to_char({0}, 'Q''YYYY') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), Configuration.GroupBy.FilterGroupDateValue.Replace("'", "''"));
                case GroupDatesPart.Month:	//Jan'2013
                    return string.Format("to_char({0}, 'Mon''YYYY') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), Configuration.GroupBy.FilterGroupDateValue.Replace("'", "''"));
                case GroupDatesPart.Day:	//26 Feb 2013
                    // The value is parsed and re-rendered with InvariantCulture, so digits and
                    // separators don't depend on the server culture.
                    var time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    return string.Format("to_char({0}, 'YYYY/mm/dd') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
                case GroupDatesPart.Hour:	//26 Feb 2013 09
                    time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    return string.Format("to_char({0}, 'YYYY/mm/dd hh24') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.ToString("yyyy/MM/dd HH", CultureInfo.InvariantCulture));
                case GroupDatesPart.Minute:	//26 Feb 2013 09:13
                    time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    // 26 Feb 2013 09:37 becomes '2013/02/26 09:37', compared against the format
                    // 'YYYY/mm/dd hh24:mi', so seconds are ignored.
                    return string.Format("to_char({0}, 'YYYY/mm/dd hh24:mi') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture));
                default:
                    return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Returns null rather than an empty list, so callers of this provider must handle null.
        /// </summary>
        public override IList<Business.ProviderResponse.EntityView> GetViews()
        {
            return null;
        }

        /// <summary>
        /// Does nothing; no view state is kept.
        /// </summary>
        public override void SetView(string viewId)
        { }
        #endregion
    }
}
