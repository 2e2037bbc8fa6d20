/*
 * Turns filter Operation objects into SharePoint CAML query fragments, one override per operator,
 * which the base OperationProvider is expected to dispatch to. Most comparisons emit a FieldRef
 * against a placeholder from Parameter.Key rather than the literal value. IN, user filters and the
 * date-range operators embed the values directly. And/Or combination works through "{0}"
 * templates: GetCombineOperation and GetOrOperation wrap one operand and leave "{0}" for the
 * caller to fill with string.Replace, which is how GetComplexOperation and OrOperations nest
 * fragments. Empty and NotEmpty also set IsEmptyFilterDefined on the operation's Parameter as a
 * side effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Common.Utils;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Newtonsoft.Json;

namespace Weltetia.Charts.Business.OperationProviders
{
    /// <summary>
    /// CAML operation provider
    /// </summary>
    public class CamlOperationProvider : OperationProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CamlOperationProvider" /> class.
        /// </summary>
        /// <param name="provider">the data provider</param>
        public CamlOperationProvider(IDataProvider provider)
            : base(provider)
        {
        }

        /// <summary>
        /// Returns combine operation for operations
        /// </summary>
        /// <param name="operation">operation</param>
        /// <returns>combine operation</returns>
        public override string GetCombineOperation(string operation)
        {
            // The "{0}" slot becomes the first operand of the And. GetComplexOperation fills it
            // with the lower-bound filter, giving And(Geq, Leq). Replace swaps every "{0}" in the
            // string, including any that appear inside the passed operation text.
            return CAML.And("{0}", operation);
        }

        /// <summary>
        /// Returns "or" operation for operations
        /// </summary>
        /// <param name="opereation">operation</param>
        /// <returns>combine operation</returns>
        public override string GetOrOperation(string opereation)
        {
            // Same template shape as GetCombineOperation. OrOperations fills "{0}" with the result
            // accumulated so far, so earlier operations always end up as the first operand.
            return CAML.Or("{0}", opereation);
        }

        /// <summary>
        /// Returns = operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>oprtation for specified operator</returns>
        protected override string Equal(Operation operation)
        {
            // The value type is compared case-insensitively. "user" and "currentuser" skip the
            // placeholder and produce a lookup-id comparison with the value written inline.
            if (operation.Parameter.ValueType.Equals("user", StringComparison.OrdinalIgnoreCase))
            {
                // Value1 is taken as the user lookup id and XML-encoded by GetUserFilterCAML.
                return this.GetUserFilterCAML(operation.ColumnName, operation.Parameter.Value1);
            }

            if (operation.Parameter.ValueType.Equals("currentuser", StringComparison.OrdinalIgnoreCase))
            {
                return this.GetCurrentUserFilter(operation.ColumnName);
            }

            // Any other value type yields an Eq against the named parameter's placeholder. The
            // actual value is not part of this fragment.
            return CAML.Eq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns &lt;&gt; operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string NotEqual(Operation operation)
        {
            // NotEqual through BeginsWith share this shape and do not look at ValueType, so a
            // "user" column gets no LookupId handling here, unlike in Equal and IN.
            return CAML.Neq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns &gt; operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Greater(Operation operation)
        {
            return CAML.Gt(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns &gt;= operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string GreaterEqual(Operation operation)
        {
            // Also called by GetComplexOperation for the lower bound of date ranges; its
            // placeholder is then replaced with a literal Value element.
            return CAML.Geq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns &lt; operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Less(Operation operation)
        {
            return CAML.Lt(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns &lt;= operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string LessEqual(Operation operation)
        {
            // Also used by GetComplexOperation for the upper bound of date ranges, with its
            // placeholder replaced afterwards.
            return CAML.Leq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns Contains operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Contains(Operation operation)
        {
            return CAML.Contains(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns BeginsWith operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string BeginsWith(Operation operation)
        {
            return CAML.BeginsWith(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name));
        }

        /// <summary>
        /// Returns IN operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string IN(Operation operation)
        {
            // Stays empty when there are no values, so an IN with an empty list returns "" instead
            // of a CAML element.
            string result = string.Empty;

            // The user branch needs at least one value. A "user" type with zero values falls into
            // the else branch, where GetCamlValues returns an empty list and the result stays "".
            if (operation.Parameter.ValueType.Equals("user", StringComparison.OrdinalIgnoreCase) && operation.Parameter.Values.Count > 0)
            {
                result = this.GetUserFilterCAML(operation.ColumnName, operation.Parameter.Values[0]);

                for (int index = 1; index < operation.Parameter.Values.Count; index++)
                {
                    // CAML Or takes exactly two operands, so values are folded left. For values a,
                    // b, c the result is Or(Or(Eq a, Eq b), Eq c).
                    result = CAML.Or(result, this.GetUserFilterCAML(operation.ColumnName, operation.Parameter.Values[index]));  
                }
            }
            else
            {
                // Unlike the single-value operators, IN embeds literal Value elements instead of a
                // parameter placeholder.
                var caml = GetCamlValues(operation);

                if (caml.Count > 0)
                {
                    // The lambda captures the column name so that each Value element gets its own
                    // Eq against the same FieldRef.
                    Func<string, string> formatValue = camlValue => CAML.Eq(CAML.FieldRef(operation.ColumnName), camlValue);
                
                    result = formatValue(caml[0]);
                    for (int index = 1; index < caml.Count; index++ )
                    {
                        result = CAML.Or(result, formatValue(caml[index]));  
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns Empty operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Empty(Operation operation)
        {
            // Mutates the shared Parameter, so the flag stays set after this call returns.
            operation.Parameter.IsEmptyFilterDefined = true;

            // Matches rows where the field is null or equals the parameter value. NotEmpty below
            // is the exact negation, IsNotNull And Neq.
            return CAML.Or(CAML.IsNull(CAML.FieldRef(operation.ColumnName)), CAML.Eq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name)));
        }

        /// <summary>
        /// Returns NotEmpty operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string NotEmpty(Operation operation)
        {
            operation.Parameter.IsEmptyFilterDefined = true;

            return CAML.And(CAML.IsNotNull(CAML.FieldRef(operation.ColumnName)), CAML.Neq(CAML.FieldRef(operation.ColumnName), Parameter.Key(operation.Parameter.Name)));
        }

        /// <summary>
        /// Returns Last operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Last(Operation operation)
        {
            // Last, Current, Range and CurrentLast all go through GetComplexOperation, which
            // branches on operation.Type.
            return GetComplexOperation(operation);
        }

        /// <summary>
        /// Returns Current operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Current(Operation operation)
        {
            return GetComplexOperation(operation);
        }

        /// <summary>
        /// Returns Range operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string Range(Operation operation)
        {
            return GetComplexOperation(operation);
        }

        /// <summary>
        /// Returns CurrentLast operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        protected override string CurrentLast(Operation operation)
        {
            return GetComplexOperation(operation);
        }

        /// <summary>
        /// Returns operation for business week range
        /// </summary>
        protected override string BusinessWeekRange(Operation operation, bool isCurrentLast)
        {
            // DateRangeHelper splits the business-week period into separate operations, and
            // OrOperations joins their CAML with Or.
            return OrOperations(DateRangeHelper.GetBusinessWeekOperations(operation, false, isCurrentLast));
        }

        /// <summary>
        /// Returns operation for the date parts chosen (each one's range, or-ed)
        /// </summary>
        protected override string DateHierarchical(Operation operation)
        {
            // Value1 must hold a JSON array of GroupDatesPart/string pairs. Invalid JSON makes
            // JsonConvert throw before any CAML is built.
            return OrOperations(DateRangeHelper.GetHierarchicalDateOperations(operation, JsonConvert.DeserializeObject<List<KeyValuePair<GroupDatesPart, string>>>(operation.Parameter.Value1)));
        }

        /// <summary>
        /// Folds a list of operations into one Or expression. An empty list gives "", and a single
        /// operation gives its own CAML unwrapped.
        /// </summary>
        private string OrOperations(List<Operation> operations)
        {
            string result = string.Empty;

            if (operations.Count > 0)
            {
                result = ProcessOperation(operations[0]);
            }
            for (int index = 1; index < operations.Count; index++)
            {
                // Each step makes the previous result the first Or operand. For A, B, C: the
                // result is A, then Or(A,B), then Or(Or(A,B),C).
                result = GetOrOperation(ProcessOperation(operations[index])).Replace("{0}", result);
            }

            return result;
        }

        /// <summary>
        /// Returns complex operation
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>operation for specified operator</returns>
        private string GetComplexOperation(Operation operation)
        {

            // Both bounds default to the current time. The Current and Last branches reassign
            // them, and CurrentLast sets both through out parameters. In the Range branch they
            // receive the discarded results of TryParseExact.
            DateTime startDate = DateTime.Now;
            DateTime endDate = DateTime.Now;

            // The two bound operations copy only the column and LogicalType. Their Parameter is
            // set per branch, and its Name later marks where the literal value is substituted.
            Operation fromDateOperation = new Operation();
            fromDateOperation.ColumnName = operation.ColumnName;
            fromDateOperation.LogicalType = operation.LogicalType;
            fromDateOperation.Type = OperationType.GreaterEqual;

            Operation toDateOperation = new Operation();
            toDateOperation.ColumnName = operation.ColumnName;
            toDateOperation.LogicalType = operation.LogicalType;
            toDateOperation.Type = OperationType.LessEqual;

            string fromDate = string.Empty;
            string toDate = string.Empty;

            if (operation.Type == OperationType.Range)
            {
                fromDateOperation.Parameter = new Parameter(operation.Parameter.Value1, operation.Parameter.ValueType);
                toDateOperation.Parameter = new Parameter(operation.Parameter.Value2, operation.Parameter.ValueType);

                // Three value-type spellings are treated as dates. Anything else in a Range is
                // compared as XML-encoded text.
                if (operation.Parameter.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase)
                     || operation.Parameter.ValueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase)
                     || operation.Parameter.ValueType.Equals("System.DateTime", StringComparison.OrdinalIgnoreCase)
                     )
                {
                    // Both values must match the pattern exactly to take this branch. The parsed
                    // DateTimes serve only as the check; conversion goes through
                    // DateTimeHelper.GetClientDateTime on the raw strings.
                    if (DateTime.TryParseExact(operation.Parameter.Value1, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate)
                        && DateTime.TryParseExact(operation.Parameter.Value2, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
                    {
                        string fromDateUTCValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(operation.Parameter.Value1));
                        // IncludeTimeValue="TRUE" makes the comparison include the time of day,
                        // not just the date.
                        fromDate = string.Format("<Value IncludeTimeValue=\"TRUE\" Type=\"DateTime\">{0}</Value>", fromDateUTCValue);

                        string toDateUTCValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(operation.Parameter.Value2));
                        toDate = string.Format("<Value IncludeTimeValue=\"TRUE\" Type=\"DateTime\">{0}</Value>", toDateUTCValue);
                    }
                    else
                    {
                        // Reached when either value fails the exact pattern. The raw strings still
                        // go to GetClientDateTime, and the Value elements carry no
                        // IncludeTimeValue attribute.
                        fromDate = CAML.Value(SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(operation.Parameter.Value1)));
                        toDate = CAML.Value(SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(operation.Parameter.Value2)));
                    }
                }
                else
                {
                    // Non-date ranges are XML-encoded and wrapped without a type-specific
                    // conversion.
                    fromDate = CAML.Value(XMLHelper.XmlEncode(operation.Parameter.Value1));
                    toDate = CAML.Value(XMLHelper.XmlEncode(operation.Parameter.Value2));
                }
            }
            else
            {
                if (operation.Type == OperationType.Current)
                {
                    // For Current, Value1 alone selects the period that DateRangeHelper turns into
                    // start and end dates.
                    startDate = DateRangeHelper.GetStartDate(operation.Parameter.Value1);
                    endDate = DateRangeHelper.GetEndDate(operation.Parameter.Value1);
                }

                if (operation.Type == OperationType.Last)
                {
                    // For Last, Value2 is the period and Value1 is parsed as an integer count. A
                    // non-numeric Value1 makes int.Parse throw a FormatException.
                    startDate = DateRangeHelper.GetStartDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
                    endDate = DateRangeHelper.GetEndDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
                }

                if (operation.Type == OperationType.CurrentLast)
                {
                    DateRangeHelper.GetStartEndDateCurrentLast(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1), out startDate, out endDate);
                }


                // These Parameter objects supply the Name that the placeholders are keyed on.
                // Their string value comes from DateTime.ToString, which uses the current culture.
                fromDateOperation.Parameter = new Parameter(startDate.ToString(), operation.Parameter.ValueType);
                toDateOperation.Parameter = new Parameter(endDate.ToString(), operation.Parameter.ValueType);

                // Computed bounds are serialized to ISO 8601 and emitted without IncludeTimeValue,
                // unlike the exact-format Range case.
                fromDate = CAML.Value(SPUtility.CreateISO8601DateTimeFromSystemDateTime(startDate));
                toDate = CAML.Value(SPUtility.CreateISO8601DateTimeFromSystemDateTime(endDate));

            }


            // The lower-bound filter is built first and dropped into the And template's "{0}"
            // slot, producing And(Geq from, Leq to).
            string fromDateFilter = this.GreaterEqual(fromDateOperation);
            string filter = GetCombineOperation(this.LessEqual(toDateOperation)).Replace("{0}", fromDateFilter);

            // Replaces every occurrence of each parameter's Name with its Value element, turning
            // the placeholders from GreaterEqual and LessEqual into literal dates.
            filter = filter.Replace(fromDateOperation.Parameter.Name, fromDate);
            filter = filter.Replace(toDateOperation.Parameter.Name, toDate);

            return filter;
        }

        /// <summary>
        /// Gets the CAML values for IN operator
        /// </summary>
        /// <param name="operation">the operation</param>
        /// <returns>the CAML values</returns>
        private List<string> GetCamlValues(Operation operation)
        {
            // For date types, a value matching neither accepted pattern is dropped silently, so
            // the list can be shorter than Parameter.Values.
            List<string> caml = new List<string>();
            if (operation.Parameter.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase)
                || operation.Parameter.ValueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase)
                || operation.Parameter.ValueType.Equals("System.DateTime", StringComparison.OrdinalIgnoreCase)
                )
            {
                DateTime date;
                foreach (string value in operation.Parameter.Values)
                {
                    // A date-only MM/dd/yyyy value becomes a DateTime Value element without
                    // IncludeTimeValue.
                    if (DateTime.TryParseExact(value, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        string camlValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(value));
                        caml.Add(CAML.Value("DateTime", camlValue));
                    }
                    else if (DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        string camlValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTimeHelper.GetClientDateTime(value));
                        caml.Add(string.Format("<Value IncludeTimeValue=\"TRUE\" Type=\"DateTime\">{0}</Value>", camlValue));
                    }
                }  
            }
            else
            {
                foreach (string value in operation.Parameter.Values)
                {
                    string camlValue = XMLHelper.XmlEncode(value);
                    // The Type attribute is taken directly from ValueType, and the value is
                    // XML-encoded first.
                    caml.Add(CAML.Value(operation.Parameter.ValueType, camlValue));
                }           
            }

            return caml;
        }

        /// <summary>
        /// Returns user filter
        /// </summary>
        /// <param name="filterColumn">filter column</param>
        /// <param name="userID">user id</param>
        /// <returns>CAML</returns>
        private string GetUserFilterCAML(string filterColumn, string userID)
        {
            // LookupId="True" makes SharePoint compare the user field's numeric lookup id rather
            // than its display text. Both the column name and the id are XML-encoded.
            return string.Format("<Eq><FieldRef Name=\"{0}\" LookupId=\"True\" /><Value Type=\"User\">{1}</Value></Eq>", XMLHelper.XmlEncode(filterColumn), XMLHelper.XmlEncode(userID));
        }

         /// <summary>
        /// Returns current user filter
        /// </summary>
        /// <param name="filterColumn">filter column</param>
        /// <returns>CAML</returns>
        private string GetCurrentUserFilter(string filterColumn)
        {
            // The <UserID/> element is resolved by SharePoint to the user running the query, so no
            // value is needed here.
            return string.Format("<Eq><FieldRef Name=\"{0}\" LookupId=\"True\" /><Value Type=\"User\"><UserID/></Value></Eq>", XMLHelper.XmlEncode(filterColumn));
        }
    }
}
