/*
 * Generates SQL Server T-SQL for the shared SQL provider pipeline. The base class calls these
 * overrides for the connection, adapter and parameter objects. It also calls them for query
 * templates that list tables, views and columns, and for fragments that select fields, limit rows,
 * pivot by a split column, group and order by date parts, and filter a drill-down on a date group.
 * Column names in the pivot ordering and the drill-down filters pass through
 * GetFormattedColumnName, so its bracketing rule governs identifier quoting there. The constructor
 * clears the operation provider's parameter prefix before any query is built.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Categories = Weltetia.Charts.DAL.Charts.Categories;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;

namespace Weltetia.Charts.Business.Providers
{
    public class MsSqlDataProvider : SqlDataProvider
    {
        #region Constructors and destructors

        public MsSqlDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            // Set once here, before the base pipeline builds any parameterized query through
            // OperationProvider.
            OperationProvider.ParameterPrefix = "";
        }

        #endregion

        #region Methods

        #region Overrided Methods

        /// <summary>
        /// There are three outcomes. Text that the date-function check accepts is returned
        /// untouched, so an expression isn't wrapped as one identifier. The literal "(None)"
        /// becomes an empty string. Anything else is bracketed, e.g. Sales -&gt; [Sales].
        /// </summary>
        public override String GetFormattedColumnName(String columnName)
        {
            return ContainsSqlDateFunction(columnName) ? columnName : string.Equals(columnName, "(None)") ? string.Empty : String.Format("[{0}]", columnName);
		}

        #endregion

        #region Abstract methods implementation

        protected override string GetColumnsQuery
        {
			// {0} receives the entity; top(1) limits the result to at most one row.
			get { return "select top(1) * from {0}"; }
        }

        protected override string GetEntitiesQuery
        {
            // Lists user tables (object type 'U') with a display name schema.table and a
            // bracket-quoted value, e.g. dbo.Orders and [dbo].[Orders].
            get { return "SELECT s.name + '.' + o.name Name, '[' + s.name + '].[' + o.name + ']' Value FROM sys.schemas s JOIN sys.objects o ON s.schema_id = o.schema_id WHERE o.type = 'U' ORDER BY s.name, o.name"; }
        }

        protected override string GetSQLViewsQuery
        {
            // Uses the same Name/Value shape as the table list, read from sys.views and sorted by
            // the display name.
            get { return "SELECT SCHEMA_NAME(schema_id)+'.'+name as Name, '['+SCHEMA_NAME(schema_id)+'].['+name+']' AS Value FROM sys.views order by Name"; }
        }

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(GetConnectionString());
        }

        protected override DbDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }

        protected override DbParameter CreateParameter()
        {
            return new SqlParameter();
        }

        protected override string GetSubQueryFormat()
        {
            // SQL Server requires an alias on a derived table in FROM, hence the fixed temp alias.
            return  " ({0}) as temp";
        }

        /// <summary>
        /// Brackets each field and joins the fields with ", ". The final Remove drops the last two
        /// characters: the trailing ", " for a list, or the two trailing spaces of " *  " when the
        /// list is null or empty. For example, A and B give "[A], [B]".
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
                    query.Append("[").Append(viewField).Append("], ");
                }
            }

            return query.Remove(query.Length - 2, 2).ToString();
        }

        /// <summary>
        /// Produces the fragment placed after SELECT, e.g. TopValue 10 gives " top 10", or " top 10
        /// percent " when the format is Percentage.
        /// </summary>
        protected override string GetTopQuery()
        {
            var resultVar = " top " + Configuration.TopOperation.TopValue;

            if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
            {
                resultVar += " percent ";
            }

            return resultVar;
        }

        protected override string GetSplitByQuery(string source, string where, string splitByFunction, string top, Categories categories)
        {
			string orderBy = string.Empty;

            // An ORDER BY is added only when both a sort column and a direction are set and the
            // direction isn't "(None)" (compared case-insensitively); otherwise orderBy stays
            // empty.
            if (categories != null && !string.IsNullOrEmpty(categories.SortColumn) && !string.IsNullOrEmpty(categories.Sort) && !categories.Sort.Equals("(None)", StringComparison.OrdinalIgnoreCase))
			{
                orderBy = string.Format("order by {0} {1}", GetFormattedColumnName(categories.SortColumn), categories.Sort);
			}

			var resultQuery = new StringBuilder();

            // ISNULL(@ColumnName + ',', '') yields '' on the first row, while @ColumnName is still
            // null, so the list gets no leading comma: values East and West give [East],[West].
            // The second format places source and where inside the N'...' literal, which is why
            // their single quotes are doubled there but not in the first SELECT. {2} is the first
            // aggregate function's column, so an empty Functions list makes First() throw
            // InvalidOperationException.
            resultQuery
                .Append("DECLARE @DynamicPivotQuery AS NVARCHAR(MAX) DECLARE @ColumnName AS NVARCHAR(MAX) ")
				.AppendFormat("SELECT @ColumnName= ISNULL(@ColumnName + ',','')+ QUOTENAME([{0}]) FROM (SELECT DISTINCT [{0}] FROM {1} {2}) AS s ", Configuration.GroupBy.SplitByColumnName, source, where)
				.AppendFormat(
					"SET @DynamicPivotQuery = N'select {6} * from (select [{0}], [{1}], [{2}] from {3} {4}) as s PIVOT( {5} for [{1}] in (' + @ColumnName + ')) AS PVTTable {7}' ", 
					Configuration.GroupBy.ColumnName, Configuration.GroupBy.SplitByColumnName, this.Configuration.GroupBy.Functions.First().ColumnName, (source ?? string.Empty).Replace("'", "''"), (where ?? string.Empty).Replace("'", "''"), splitByFunction, top, orderBy)
                .Append("EXEC sp_executesql @DynamicPivotQuery");

            return resultQuery.ToString(); ;
        }

        /// <summary>
        /// Returns a GROUP BY template with {0} for the column, and sets OrderBy to a matching
        /// ORDER BY template with {0} for the column and {1} for the direction. Each ORDER BY runs
        /// from the year down to the chosen part, so groups sort chronologically. An unknown part
        /// returns empty strings for both.
        /// </summary>
        protected override string GetDateGroupByFunc(GroupDatesPart datePart, out string OrderBy)
        {
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    OrderBy = "order by YEAR({0}) {1}";
                    return "group by YEAR({0})";
                case GroupDatesPart.HalfYear:
                    // In T-SQL the literal 'HY1''' is HY1', so the case expression plus the year
                    // gives a label like HY1'2013. YEAR is grouped as well, because SQL Server
                    // only allows ORDER BY on grouped expressions once GROUP BY is present.
                    OrderBy = "order by YEAR({0}) {1}, case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar) {1}";
                    return "group by case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar), YEAR({0})";//HY1'2013
                case GroupDatesPart.Quarter:
                    OrderBy = "order by YEAR({0}) {1}, DATEPART(QUARTER, {0}) {1}";
                    return "group by YEAR({0}), DATEPART(QUARTER, {0})";//Q1'2013
                case GroupDatesPart.Month:
                    OrderBy = "order by YEAR({0}) {1}, MONTH({0}) {1}";
                    return "group by YEAR({0}), MONTH({0})";//Jan'2013
                case GroupDatesPart.Day:
                    OrderBy = "order by YEAR({0}) {1}, MONTH({0}) {1}, DAY({0}) {1}";
                    return "group by YEAR({0}), MONTH({0}), DAY({0})";
                case GroupDatesPart.Hour:
                    OrderBy = "order by YEAR({0}) {1}, MONTH({0}) {1}, DAY({0}) {1}, DATEPART(HOUR, {0}) {1}"; 
                    return "group by YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0})";
                case GroupDatesPart.Minute:
                    OrderBy = "order by YEAR({0}) {1}, MONTH({0}) {1}, DAY({0}) {1}, DATEPART(HOUR, {0}) {1}, DATEPART(MINUTE, {0}) {1}";
                    return "group by YEAR({0}), MONTH({0}), DAY({0}), DATEPART(HOUR, {0}), DATEPART(MINUTE, {0})";//26 Feb 2013 09:37
                default:
                    OrderBy = string.Empty;
                    return string.Empty;
            }
        }
        /// <summary>
        /// Returns the SELECT expression for a date group, with {0} for the column. The half-year,
        /// quarter and month labels are the text forms that CreateDrillDownDateFilter parses back.
        /// </summary>
        protected override string GetDateGroupField(GroupDatesPart datePart)
        {
            switch (datePart)
            {
                case GroupDatesPart.Year:
                    return "YEAR({0})";
                case GroupDatesPart.HalfYear:
                    return "case DATEPART(QUARTER, {0}) when 1 then 'HY1''' when 2 then 'HY1''' when 3 then 'HY2''' when 4 then 'HY2''' else '' end + CAST(YEAR({0}) as varchar)";//HY1'2013
                case GroupDatesPart.Quarter:
                    return "'Q'+CAST(DATEPART(QUARTER, {0}) as varchar)+''''+CAST(YEAR({0}) as varchar)";//Q1'2013
                case GroupDatesPart.Month:
                    // Builds the first of the month as text and converts it with style 106 (dd mon
                    // yyyy, e.g. 01 Jan 2013). It then takes the text from character 4 (Jan 2013)
                    // and swaps the space for an apostrophe, giving Jan'2013.
                    return "REPLACE(SUBSTRING(CONVERT(varchar(11), CAST(CAST(YEAR({0}) as varchar)+'-'+CAST(MONTH({0}) as varchar)+'-1' as datetime) , 106), 4, 11), ' ', '''')";//Jan'2013
                case GroupDatesPart.Day:
                    // Integer DAY-1 converts to a datetime counted from 1 Jan 1900, then months
                    // and years are added. For 26 Feb 2013: 25 -> 26 Jan 1900, +1 month -> 26 Feb
                    // 1900, +113 years -> 26 Feb 2013, with the time of day dropped.
                    return "DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1))";//26 Feb 2013
                case GroupDatesPart.Hour:
                    // Adds the hour back to the midnight value of the Day case, so 09:37 on that
                    // day becomes 09:00.
                    return "DATEADD(HH, DATEPART(HOUR, {0}),  DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1)))";//26 Feb 2013 09AM
                case GroupDatesPart.Minute:
                    // Adds hour and minute to the day value; seconds and smaller parts are
                    // dropped.
                    return "DATEADD(MINUTE, DATEPART(MINUTE, {0}), DATEADD(HH, DATEPART(HOUR, {0}),  DATEADD(yy, YEAR({0}) - 1900, DATEADD(m, MONTH({0}) - 1, DAY({0}) - 1))))";//26 Feb 2013 09:37
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Turns a clicked group value back into a WHERE condition on the raw column. A null or
        /// empty value means the null group and yields an IS NULL test; otherwise the branch
        /// follows FilterGroupDateType. A non-numeric part makes int.Parse throw FormatException,
        /// and a value missing its year makes strArr[1] throw IndexOutOfRangeException.
        /// </summary>
        protected override string CreateDrillDownDateFilter()
        {
            if (string.IsNullOrEmpty(Configuration.GroupBy.FilterGroupDateValue))
            {
                return string.Format(" {0} is null ", GetFormattedColumnName(Configuration.GroupBy.ColumnName));
            }
            switch (Configuration.GroupBy.FilterGroupDateType)
            {
                case GroupDatesPart.Year:	//2013
                    return string.Format("YEAR({0}) = {1}", GetFormattedColumnName(Configuration.GroupBy.ColumnName), int.Parse(Configuration.GroupBy.FilterGroupDateValue, CultureInfo.InvariantCulture));
                case GroupDatesPart.HalfYear:	//HY1'2013
                    // Splitting HY1'2013 on "HY" and "'" with empty entries removed gives ["1",
                    // "2013"]. So strArr[1] is the year and strArr[0] is the half, which is
                    // compared against the half computed from the quarter.
                    var strArr = Configuration.GroupBy.FilterGroupDateValue.Split(new string[] { "HY", "'" }, StringSplitOptions.RemoveEmptyEntries);
                    return string.Format("YEAR({0}) = {1} and case DATEPART(QUARTER, {0}) when 1 then 1 when 2 then 1 when 3 then 2 when 4 then 2 end = {2}",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), int.Parse(strArr[1], CultureInfo.InvariantCulture), int.Parse(strArr[0], CultureInfo.InvariantCulture));
                case GroupDatesPart.Quarter:	//Q1'2013
                    strArr = Configuration.GroupBy.FilterGroupDateValue.Split(new string[] { "Q", "'" }, StringSplitOptions.RemoveEmptyEntries);
                    return string.Format("YEAR({0}) = {1} and DATEPART(QUARTER, {0}) = {2}",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), int.Parse(strArr[1], CultureInfo.InvariantCulture), int.Parse(strArr[0], CultureInfo.InvariantCulture));
                case GroupDatesPart.Month:	//Jan'2013
                    // CONVERT style 106 gives 26 Feb 2013, and characters 4 to 11 are Feb 2013.
                    // With the space replaced this matches a label like Feb'2013; quotes in the
                    // value are doubled because it sits in a string literal.
                    return string.Format("REPLACE(SUBSTRING(CONVERT(varchar, {0}, 106), 4, 8), ' ','''') = '{1}'",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), Configuration.GroupBy.FilterGroupDateValue.Replace("'", "''"));
                case GroupDatesPart.Day:	//26 Feb 2013
                    // The day is compared part by part instead of as one date, so rows with any
                    // time of day on that date still match.
                    var time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    return string.Format("YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}", 
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.Year, time.Month, time.Day);
                case GroupDatesPart.Hour:	//26 Feb 2013 09
                    time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    return string.Format("YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and DATEPART(Hour, {0}) = {4}",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.Year, time.Month, time.Day, time.Hour);
                case GroupDatesPart.Minute:	//26 Feb 2013 09:37
                    time = Weltetia.Common.Utils.DateTimeHelper.ParseTime(Configuration.GroupBy.FilterGroupDateValue);
                    return string.Format("YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and DATEPART(Hour, {0}) = {4} and DATEPART(Minute, {0}) = {5}",
                        GetFormattedColumnName(Configuration.GroupBy.ColumnName), time.Year, time.Month, time.Day, time.Hour, time.Minute);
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
