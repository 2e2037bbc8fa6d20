/*
 * Routes each FilterOperation to an operator method by its OperationType; subclasses supply the
 * text for each operator and the and/or joiners. For an SPListDataSource, values are XML-encoded
 * in place before dispatch. Business-week Last/CurrentLast and date-hierarchy operations are
 * expanded by DateRangeHelper into sub-operations. Each sub-operation is processed recursively
 * through ProcessFilterOperation and joined with GetOrOperation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Weltetia.Data.Sources.Operations.FilterQueryOperations
{
	public abstract class FilterQueryOperationsBase
	{
		/// <summary>
		/// Set only by the constructor; subclasses read its formatting and Configuration.Type.
		/// </summary>
		protected IDataSource DataSource { get; private set;	}

		/// <summary>
		/// Set by the caller after construction and put by subclasses before values; a null prefix
		/// renders as nothing in string.Format.
		/// </summary>
		public String ParameterPrefix { get; set; }

		protected FilterQueryOperationsBase(IDataSource dataSource)
		{
			DataSource = dataSource;
		}

		public virtual string ProcessFilterOperation(FilterOperation operation)
		{
			// Encoding rewrites the operation's own Values list, so each call on the same
			// operation encodes the values again.
			if (DataSource is SPListDataSource)
			{
				if (operation.FilterValue.Values != null)
				{
					for (int i = 0; i < operation.FilterValue.Values.Count; i++)
					{
						string value = operation.FilterValue.Values[i];
						operation.FilterValue.Values[i] = XMLHelper.XmlEncode(value);
					}
				}				
			}

			switch (operation.OperationType)
			{
				case FilterOperationType.Equal:
					return Equal(operation);
				case FilterOperationType.NotEqual:
					return NotEqual(operation);
				case FilterOperationType.Greater:
					return Greater(operation);
				case FilterOperationType.GreaterEqual:
					return GreaterEqual(operation);
				case FilterOperationType.Less:
					return Less(operation);
				case FilterOperationType.LessEqual:
					return LessEqual(operation);
				case FilterOperationType.Contains:
					return Contains(operation);
				case FilterOperationType.Last:
					// A Last or CurrentLast with BusinessWeeksMonFri skips the subclass method and
					// is expanded into several sub-ranges instead.
					if (operation.FilterValue.DateRangeType == DateRangeType.BusinessWeeksMonFri)
					{
						return BusinessWeekRange(operation);
					}
					else
					{
						return Last(operation);
					}
				case FilterOperationType.CurrentLast:
					if (operation.FilterValue.DateRangeType == DateRangeType.BusinessWeeksMonFri)
					{
						return BusinessWeekRange(operation);
					}
					else
					{
						return CurrentLast(operation);
					}
				case FilterOperationType.Current:
					return Current(operation);
				case FilterOperationType.Range:
					return Range(operation);
				case FilterOperationType.Empty:
					return Empty(operation);
				case FilterOperationType.NotEmpty:
					return NotEmpty(operation);
				case FilterOperationType.BeginsWith:
					return BeginsWith(operation);
				case FilterOperationType.IN:
					return IN(operation);
				case FilterOperationType.DateHierarchical:
					return DateHierarchical(operation);
				default:
					// Any operation type without a case ends here with a localized
					// ArgumentException.
					throw new ArgumentException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_OperationNotCompleted"));
			}
		}

		public abstract string GetCombineOperation(string operation);

		public abstract string GetOrOperation(string operation);

		protected abstract string Equal(FilterOperation operation);

		protected abstract string NotEqual(FilterOperation operation);

		protected abstract string Greater(FilterOperation operation);

		protected abstract string GreaterEqual(FilterOperation operation);

		protected abstract string Less(FilterOperation operation);

		protected abstract string LessEqual(FilterOperation operation);

		protected abstract string Contains(FilterOperation operation);

		protected abstract string Last(FilterOperation operation);

		protected abstract string CurrentLast(FilterOperation operation);

		protected abstract string Current(FilterOperation operation);

		protected abstract string Range(FilterOperation operation);

		protected abstract string IN(FilterOperation operation);

		protected abstract string Empty(FilterOperation operation);

		protected abstract string NotEmpty(FilterOperation operation);

		protected abstract string BeginsWith(FilterOperation operation);

		/// <summary>
		/// The first sub-fragment is appended bare and every later one goes through GetOrOperation.
		/// No outer parentheses are added, and an empty expansion yields an empty string.
		/// </summary>
		protected virtual string BusinessWeekRange(FilterOperation operation)
		{
			StringBuilder operationBuilder = new StringBuilder();

			List<FilterOperation> businessWeekOperations = DateRangeHelper.GetBusinessWeekOperations(operation);
			if (businessWeekOperations.Count > 0)
			{
				operationBuilder.Append(ProcessFilterOperation(businessWeekOperations[0]));
			}

			for (int i = 1; i < businessWeekOperations.Count; i++)
			{
				operationBuilder.Append(GetOrOperation(ProcessFilterOperation(businessWeekOperations[i])));
			}

			return operationBuilder.ToString();
		}

		protected virtual string DateHierarchical(FilterOperation operation)
		{
			StringBuilder operationBuilder = new StringBuilder();

			// The first value must hold a JSON list of GroupDatesPart/string pairs, which Json.NET
			// deserializes before DateRangeHelper builds the sub-operations.
			List<FilterOperation> dateOperations = DateRangeHelper.GetHierarchicalDateOperations(operation, JsonConvert.DeserializeObject<List<KeyValuePair<GroupDatesPart, string>>>(operation.FilterValue.Values[0]));

			if (dateOperations.Count > 0)
			{
				operationBuilder.Append(ProcessFilterOperation(dateOperations[0]));
			}

			// Joins the sub-fragments the same way as BusinessWeekRange: each one after the first
			// is prefixed with the "or" joiner.
			for (int i = 1; i < dateOperations.Count; i++)
			{
				operationBuilder.Append(GetOrOperation(ProcessFilterOperation(dateOperations[i])));
			}
			return operationBuilder.ToString();
		}
	}
}
