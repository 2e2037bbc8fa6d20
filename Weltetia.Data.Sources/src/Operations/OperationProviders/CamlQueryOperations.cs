/*
 * Translates FilterOperation objects into SharePoint CAML query strings using the CAML helper
 * library. Each protected override turns one operation of its kind into a single condition on one
 * column. DateHierarchical feeds derived operations back through ProcessFilterOperation. Values
 * are typed from the list's field definitions, so Fields must be set before any operation that
 * reads values. Date operations become a GreaterEqual and LessEqual pair joined by the And
 * template from GetCombineOperation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Operations.FilterQueryOperations;
using Microsoft.SharePoint;
using Weltetia.Data.Sources.Components;
using Microsoft.SharePoint.Utilities;
using Weltetia.Common.Utils;
using Newtonsoft.Json;
using System.Globalization;
using System.Security;
using JohnHolliday.Caml.Net;

namespace Weltetia.Data.Sources.Operations.OperationProviders
{
    public class CamlQueryOperations : FilterQueryOperationsBase
    {
        /// <summary>
        /// Gets or sets the fields.
        /// </summary>
        /// <value>
        /// The fields.
        /// </value>
        public SPFieldCollection Fields { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CamlQueryOperations"/> class.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        public CamlQueryOperations(IDataSource dataSource)
            : base(dataSource)
        {
        }

        /// <summary>
        /// Gets the combine operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        public override string GetCombineOperation(string operation)
        {
            // Returns an And element whose left operand is the literal placeholder {0}. The caller
            // substitutes the other condition, as GetDateRangeOperations does with Replace.
            return CAML.And("{0}", operation);
        }

        /// <summary>
        /// Gets the or operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        public override string GetOrOperation(string operation)
        {
            // Same placeholder pattern as GetCombineOperation, with Or.
            return CAML.Or("{0}", operation);
        }

        /// <summary>
        /// Equals the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Equal(FilterOperation operation)
        {
            // ValueType is compared case-insensitively. user matches the first value as a user
            // lookup id, currentuser matches whoever runs the query, and anything else compares
            // against the first typed value.
            if (operation.FilterValue.ValueType.Equals("user", StringComparison.OrdinalIgnoreCase))
            {
                return GetUserFilterCAML(operation.ColumnName, operation.FilterValue.Values[0]);
            }
            else if (operation.FilterValue.ValueType.Equals("currentuser", StringComparison.OrdinalIgnoreCase))
            {
                return GetCurrentUserFilter(operation.ColumnName);
            }

            // If the column is not in Fields, the value part is an empty string.
            return CAML.Eq(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Nots the equal.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string NotEqual(FilterOperation operation)
        {
            return CAML.Neq(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Greaters the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Greater(FilterOperation operation)
        {
            return CAML.Gt(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Greaters the equal.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string GreaterEqual(FilterOperation operation)
        {
            return CAML.Geq(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Lesses the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Less(FilterOperation operation)
        {
            return CAML.Lt(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Lesses the equal.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string LessEqual(FilterOperation operation)
        {
            return CAML.Leq(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Empties the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Empty(FilterOperation operation)
        {
            // Treats both a missing value and an empty string typed to the column as empty.
            return CAML.Or(
                        CAML.IsNull(CAML.FieldRef(operation.ColumnName)),
                        CAML.Eq(CAML.FieldRef(operation.ColumnName), GetCamlValue(operation.ColumnName, string.Empty)));
        }

        /// <summary>
        /// Nots the empty.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string NotEmpty(FilterOperation operation)
        {
            // The inverse of Empty: the value must exist and differ from the empty string.
            return CAML.And(
                CAML.IsNotNull(CAML.FieldRef(operation.ColumnName)),
                CAML.Neq(CAML.FieldRef(operation.ColumnName), GetCamlValue(operation.ColumnName, string.Empty)));
        }

        /// <summary>
        /// Begins the with.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string BeginsWith(FilterOperation operation)
        {
            return CAML.BeginsWith(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Contains the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Contains(FilterOperation operation)
        {
            return CAML.Contains(CAML.FieldRef(operation.ColumnName), GetFirstCamlValue(operation));
        }

        /// <summary>
        /// Currents the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Current(FilterOperation operation)
        {
            // Current, CurrentLast and Last all become a start and stop date pair computed in
            // GetDateRangeOperations.
            return GetDateRangeOperations(operation);
        }

        /// <summary>
        /// Currents the last.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string CurrentLast(FilterOperation operation)
        {
            return GetDateRangeOperations(operation);
        }

        /// <summary>
        /// Lasts the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Last(FilterOperation operation)
        {
            return GetDateRangeOperations(operation);
        }

        /// <summary>
        /// Ranges the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Range(FilterOperation operation)
        {
            // These three date type names match those in GetCamlValues; for them Values[0] and
            // Values[1] are passed through as start and stop.
            if (operation.FilterValue.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase) ||
               operation.FilterValue.ValueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase) ||
               operation.FilterValue.ValueType.Equals("System.DateTime", StringComparison.OrdinalIgnoreCase))
            {
                return GetDateRangeOperations(operation);
            }

            // Both bounds are inclusive, so Values[0]=10 and Values[1]=20 keep 10 through 20. At
            // least two values must survive typing, or indexing camlValues[1] throws.
            List<string> camlValues = GetCamlValues(operation);
            return CAML.And(
                   CAML.Geq(CAML.FieldRef(operation.ColumnName), camlValues[0]),
                   CAML.Leq(CAML.FieldRef(operation.ColumnName), camlValues[1]));
        }

        /// <summary>
        /// Ins the specified operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string IN(FilterOperation operation)
        {
            string inCAML = string.Empty;
            // User values each become a lookup-id match. Ids 3, 7 and 9 give Or(Or(Eq 3, Eq 7), Eq
            // 9), because a CAML Or element holds exactly two conditions. Values[0] must exist
            // here.
            if (operation.FilterValue.ValueType.Equals("user", StringComparison.OrdinalIgnoreCase))
            {
                inCAML = GetUserFilterCAML(operation.ColumnName, operation.FilterValue.Values[0]);
                for (int i = 1; i < operation.FilterValue.Values.Count; i++)
                {
                    inCAML = CAML.Or(inCAML, GetUserFilterCAML(operation.ColumnName, operation.FilterValue.Values[i]));
                }
            }
            else
            {
                List<string> camlValues = GetCamlValues(operation);
                // With no typed values, for example an unknown column, the result stays an empty
                // string.
                if (camlValues.Count > 0)
                {
                    Func<string, string> eqCAML = (camlValue) => CAML.Eq(CAML.FieldRef(operation.ColumnName), camlValue);
                    inCAML = eqCAML(camlValues[0]);
                    for (int i = 1; i < camlValues.Count; i++)
                    {
                        inCAML = CAML.Or(inCAML, eqCAML(camlValues[i]));
                    }
                }
            }

            return inCAML;
        }

        /// <summary>
        /// Dates the hierarchical.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string DateHierarchical(FilterOperation operation)
        {
            string hierarchicalCAML = string.Empty;
            // Values[0] holds XML-encoded JSON: a list of date-part and value pairs, which
            // DateRangeHelper expands into ordinary filter operations.
            List<KeyValuePair<GroupDatesPart, string>> selectedValues = JsonConvert.DeserializeObject<List<KeyValuePair<GroupDatesPart, string>>>(operation.FilterValue.Values[0].XmlDecode());
            List<FilterOperation> operations = DateRangeHelper.GetHierarchicalDateOperations(operation, selectedValues);
            if (operations.Count > 0)
            {
                // Each derived operation goes through ProcessFilterOperation, and the results are
                // chained with Or from left to right; no operations gives an empty string.
                hierarchicalCAML = this.ProcessFilterOperation(operations[0]);
            }

            for (int i = 1; i < operations.Count; i++)
            {
                hierarchicalCAML = CAML.Or(hierarchicalCAML, this.ProcessFilterOperation(operations[i]));
            }

            return hierarchicalCAML;
        }

        /// <summary>
        /// Gets the date range operations.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        private string GetDateRangeOperations(FilterOperation operation)
        {
            // These Now values are overwritten in each of the three switch cases; Range ignores
            // them and uses the supplied strings.
            DateTime startDateTime = DateTime.Now;
            DateTime stopDateTime = DateTime.Now;

            // Both new operations copy column, logical type and filter type from the original, so
            // only the comparison and value differ.
            FilterOperation startDateOperation = new FilterOperation(operation.ColumnName, FilterOperationType.GreaterEqual, operation.LogicalType, operation.FilterType);
            FilterOperation stopDateOperation = new FilterOperation(operation.ColumnName, FilterOperationType.LessEqual, operation.LogicalType, operation.FilterType);

            switch (operation.OperationType)
            {
                case FilterOperationType.Current:
                    // Current widens the period by a day on each side: the period start minus one
                    // day to the period end plus one day.
                    startDateTime = DateRangeHelper.GetStartDate(operation.FilterValue.DateRangeType).AddDays(-1);
                    stopDateTime = DateRangeHelper.GetEndDate(operation.FilterValue.DateRangeType).AddDays(1);
                    break;
                case FilterOperationType.Last:
                    string value = operation.FilterValue.Values[0];
                    // Values[0] must be an integer count, or int.Parse throws FormatException. One
                    // day is subtracted from the start, none added to the stop.
                    startDateTime = DateRangeHelper.GetStartDate(operation.FilterValue.DateRangeType, int.Parse(value)).AddDays(-1);
                    stopDateTime = DateRangeHelper.GetEndDate(operation.FilterValue.DateRangeType, int.Parse(value));
                    break;
                case FilterOperationType.CurrentLast:
                    value = operation.FilterValue.Values[0];
                    startDateTime = DateTime.Now;
                    stopDateTime = DateTime.Now;
                    // The helper supplies both bounds through its out parameters.
                    DateRangeHelper.GetStartEndDateCurrentLast(operation.FilterValue.DateRangeType, int.Parse(value), out startDateTime, out stopDateTime);
                    break;
            }

            if (operation.OperationType == FilterOperationType.Range)
            {
                startDateOperation.FilterValue = new FilterValue(operation.FilterValue.Values[0], operation.FilterValue.ValueType);
                stopDateOperation.FilterValue = new FilterValue(operation.FilterValue.Values[1], operation.FilterValue.ValueType);
            }
            else
            {
                // Computed bounds are written as MM/dd/yyyy with invariant culture. GetCamlValues
                // recognises this pattern when it types them, provided ValueType is one of the
                // date names.
                startDateOperation.FilterValue = new FilterValue(startDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), operation.FilterValue.ValueType);
                stopDateOperation.FilterValue = new FilterValue(stopDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), operation.FilterValue.ValueType);
            }

            // Calling this class's own GreaterEqual and LessEqual types both values against the
            // column. The stop condition is wrapped in the And template and the start condition
            // replaces {0}, giving And(start condition, stop condition).
            string startDateCAML = this.GreaterEqual(startDateOperation);
            string stopDateCAML = this.LessEqual(stopDateOperation);
            string rangeCAML = this.GetCombineOperation(stopDateCAML).Replace("{0}", startDateCAML);
            return rangeCAML;
        }

        /// <summary>
        /// Converts the data to camlvalue.
        /// </summary>
        /// <param name="operation"></param>
        /// <returns></returns>
        private List<string> GetCamlValues(FilterOperation operation)
        {
            // A column unknown to Fields gives an empty list, which callers turn into an empty
            // value or condition.
            SPField field = Fields.GetFieldByInternalName(operation.ColumnName);
            List<string> camlValues = new List<string>();
            if (field != null)
            {
                if (operation.FilterValue.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase) ||
                    operation.FilterValue.ValueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase) ||
                    operation.FilterValue.ValueType.Equals("System.DateTime", StringComparison.OrdinalIgnoreCase))
                {
                    DateTime dateValue;
                    foreach (string value in operation.FilterValue.Values)
                    {

                        // Parsing only decides which form to emit; in both branches the converted
                        // value is the raw string passed to DateTimeHelper.GetClientDateTime. A
                        // full yyyy-MM-ddTHH:mm:ss timestamp produces a DateTime value that
                        // includes the time.
                        if (DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue))
                        {
                            var isoDateValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(value));
                            camlValues.Add(string.Format("<Value IncludeTimeValue=\"TRUE\" Type=\"DateTime\">{0}</Value>", isoDateValue));
                        }
                        else if (DateTime.TryParseExact(value, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue) ||
                            DateTime.TryParse(value, out dateValue))
                        {
                            // Other dates, in MM/dd/yyyy or any form DateTime.TryParse accepts
                            // under the current culture, are typed with the field's own type name
                            // and no time flag. Strings matching neither test are dropped, so the
                            // list can be shorter than Values.
                            var isoDateValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(value));
                            camlValues.Add(CAML.Value(field.TypeAsString, isoDateValue));
                        }
                    }
                }
                else
                {
                    var type = field.TypeAsString;
                    // Calculated fields are compared by their output type
                    if (field.Type == SPFieldType.Calculated)
                    {
                        // A calculated field whose output type is Number is typed as Number; if
                        // the cast gives null, the field's TypeAsString is kept.
                        SPFieldCalculated calculatedField = field as SPFieldCalculated;
                        if (calculatedField != null)
                            type = Enum.GetName(typeof(SPFieldType), calculatedField.OutputType);
                    }

                    foreach (string value in operation.FilterValue.Values)
                    {
                        // Non-date values go into the Value element unchanged.
                        camlValues.Add(CAML.Value(type, value));
                    }
                }
            }

            return camlValues;
        }

        /// <summary>
        /// Gets the caml value.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private string GetCamlValue(string columnName, string value)
        {
            // Gives an empty string when the column is not in Fields.
            SPField field = Fields.GetFieldByInternalName(columnName);
            string camlValue = string.Empty;
            if (field != null)
            {
                // Unlike GetCamlValues, calculated fields keep their TypeAsString here and no date
                // conversion is done.
                camlValue = CAML.Value(field.TypeAsString, value);
            }
            return camlValue;
        }

        /// <summary>
        /// Gets the first caml value.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        private string GetFirstCamlValue(FilterOperation operation)
        {
            List<string> camlValues = GetCamlValues(operation);
            // Gives an empty string when no value survives typing; any later values are ignored.
            if (camlValues.Count <= 0)
            {
                return string.Empty;
            }

            return camlValues[0];
        }

        /// <summary>
        /// Gets the user filter caml.
        /// </summary>
        /// <param name="filterColumn">The filter column.</param>
        /// <param name="userID">The user ID.</param>
        /// <returns>
        /// CAML for filtering a user field
        /// </returns>
        private string GetUserFilterCAML(string filterColumn, string userID)
        {
            // LookupId=True compares the user column by numeric id rather than display text.
            // SecurityElement.Escape escapes XML special characters in the column name and id
            // before they are embedded.
            return string.Format("<Eq><FieldRef Name=\"{0}\" LookupId=\"True\" /><Value Type=\"User\">{1}</Value></Eq>", SecurityElement.Escape(filterColumn), SecurityElement.Escape(userID));
        }

        /// <summary>
        /// Gets the current user filter.
        /// </summary>
        /// <param name="filterColumn">The filter column.</param>
        /// <returns></returns>
        private string GetCurrentUserFilter(string filterColumn)
        {
            // SharePoint fills UserID with the id of the user running the query.
            return string.Format("<Eq><FieldRef Name=\"{0}\" LookupId=\"True\" /><Value Type=\"User\"><UserID/></Value></Eq>", SecurityElement.Escape(filterColumn));
        }
    }
}
