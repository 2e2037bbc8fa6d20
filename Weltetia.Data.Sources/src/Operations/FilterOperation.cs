using System;
using System.Collections.Generic;

namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Stores single filter value.
    /// </summary>
    public class FilterValue
    {
        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public List<string> Values { get; set; }
        /// <summary>
        /// Gets or sets type of the date range.
        /// </summary>
        /// <value>
        /// The type of the date range.
        /// </value>
        public DateRangeType DateRangeType { get; set; }
        /// <summary>
        /// Gets or sets the type of the value.
        /// </summary>
        /// <value>
        /// The type of the value.
        /// </value>
        public string ValueType { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterValue"/> class.
        /// </summary>
        public FilterValue()
        {
            Values = new List<string>();
            DateRangeType = DateRangeType.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterValue"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="valueType">Type of the value.</param>
        public FilterValue(string value, string valueType)
            : this()
        {
            Values.Add(value);
            ValueType = valueType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterValue"/> class.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="valueType">Type of the value.</param>
        public FilterValue(List<string> values, string valueType)
        {
            Values = values;
            DateRangeType = DateRangeType.None;
            ValueType = valueType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterValue"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="dateRangeType">Type of the date range.</param>
        /// <param name="valueType">Type of the value.</param>
        public FilterValue(string value, DateRangeType dateRangeType, string valueType) : this(value, valueType)
        {
            DateRangeType = dateRangeType;
        }
    }

    /// <summary>
    /// Represents single filter.
    /// </summary>
    public class FilterOperation
    {
        /// <summary>
        /// Gets or sets the type of the operation.
        /// </summary>
        /// <value>
        /// The type of the operation.
        /// </value>
        public FilterOperationType OperationType { get; set; }
        /// <summary>
        /// Gets or sets the type of the filter.
        /// </summary>
        /// <value>
        /// The type of the filter.
        /// </value>
        public FilterType FilterType { get; set; }
        /// <summary>
        /// Gets or sets the type of the logical.
        /// </summary>
        /// <value>
        /// The type of the logical.
        /// </value>
        public LogicalType LogicalType { get; set; }
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set; }
        /// <summary>
        /// Gets or sets the filter value.
        /// </summary>
        /// <value>
        /// The filter value.
        /// </value>
        public FilterValue FilterValue { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperation"/> class.
        /// </summary>
        public FilterOperation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperation"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="logicalType">Type of the logical.</param>
        /// <param name="filterType">Type of the filter.</param>
        public FilterOperation(string columnName, FilterOperationType operationType, LogicalType logicalType, FilterType filterType)
        {
            ColumnName = columnName;
            OperationType = operationType;
            LogicalType = logicalType;
            FilterType = filterType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperation"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="logicalType">Type of the logical.</param>
        /// <param name="filterType">Type of the filter.</param>
        /// <param name="value">The value.</param>
        /// <param name="valueType">Type of the value.</param>
        public FilterOperation(string columnName, FilterOperationType operationType, LogicalType logicalType, FilterType filterType, string value, string valueType)
            : this(columnName, operationType, logicalType, filterType)
        {
            FilterValue = new FilterValue(value, valueType);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperation"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="logicalType">Type of the logical.</param>
        /// <param name="filterType">Type of the filter.</param>
        /// <param name="value">The value.</param>
        /// <param name="valueType">Type of the value.</param>
        /// <param name="dateRangeType">Type of the date range.</param>
        public FilterOperation(string columnName, FilterOperationType operationType, LogicalType logicalType, FilterType filterType, string value, string valueType, DateRangeType dateRangeType)
            : this(columnName, operationType, logicalType, filterType)
        {
            FilterValue = new FilterValue(value, dateRangeType, valueType);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperation"/> class.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="logicalType">Type of the logical.</param>
        /// <param name="filterType">Type of the filter.</param>
        /// <param name="values">The values.</param>
        /// <param name="valueType">Type of the value.</param>
        public FilterOperation(string columnName, FilterOperationType operationType, LogicalType logicalType, FilterType filterType, List<string> values, string valueType)
            : this(columnName, operationType, logicalType, filterType)
        {
            FilterValue = new FilterValue(values, valueType);
        }
    }

    /// <summary>
    /// Describes contextual filter details.
    /// </summary>
    public class ContextualFilter
    {
        /// <summary>
        /// Gets or sets the connecting web part ID.
        /// </summary>
        /// <value>
        /// The connecting web part ID.
        /// </value>
        public string ConnectingWebPartID { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ContextualFilterType Type { get; set; }
        /// <summary>
        /// Gets or sets the user property to retrieve.
        /// </summary>
        /// <value>
        /// The user property to retrieve.
        /// </value>
        public string UserPropertyToRetrieve { get; set; }
        /// <summary>
        /// Gets or sets the name of the query string parameter.
        /// </summary>
        /// <value>
        /// The name of the query string parameter.
        /// </value>
        public string QueryStringParameterName { get; set; }
        /// <summary>
        /// Gets or sets the query string values delimiter.
        /// </summary>
        /// <value>
        /// The query string values delimiter.
        /// </value>
        public string QueryStringValuesDelimiter { get; set; }
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>
        /// The name of the column.
        /// </value>
        public string ColumnName { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextualFilter"/> class.
        /// </summary>
        public ContextualFilter()
        {
        }
    }
}
