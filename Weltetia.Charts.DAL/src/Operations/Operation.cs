using System;

namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// Comprises of list of members with all required members for any operation being used. Common members are Type, ColumnName, Parameter.  "Single Select" and "MultiSelect" comprises of
    /// additional ColumumValue member (containing the value of selected combo box value), "true" "false" Additional Boolean member.
    /// </summary>
    public class Operation
    {
        /// <summary>
        /// Single Select = > this will work for the if user selcts one the item from the filter
        /// Mulit Select = > this will work for then user selects multiple items  from the filter
        /// Dates Between = > this will work for the date range i.e fromDate, ToDate
        /// True False        - > this is used for the yes and no options
        /// </summary>
        public OperationType Type { get; set; }


        /// <summary>
        /// Parameter is object of Param it contains param name and the value of the corresponding param
        /// </summary>
        public Parameter Parameter { get; set; }


        /// <summary>
        /// Name operationl column
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Logical Type Text|Number|DateTime|Choice|MultiChoice
        /// </summary>
        public string LogicalType { get; set; }

        /// <summary>
        /// add empty records
        /// </summary>
        public bool AddEmptyRecords { get; set; }
     
        /// <summary>
        /// dynamic filters Yes No
        /// </summary>
        public string IsDynamicFilter { get; set; }

        /// <summary>
        /// is from drill down filter
        /// </summary>
        public bool IsDrillDownFilter { get; set; }

        public Operation()
        {

        }

        /// <summary>
        /// Constructor for object of class Operation
        /// </summary>
        public Operation(OperationType type, string columnName, Parameter parameter, string isDynamicFilter)
        {
            Type = type;
            ColumnName = columnName;
            this.Parameter = parameter;
            IsDynamicFilter = isDynamicFilter;
        }
        
        public Operation(OperationType type, string columnName, Parameter parameter, string isDynamicFilter, bool isDrillDownFilter)
        {
            Type = type;
            ColumnName = columnName;
            this.Parameter = parameter;
            IsDynamicFilter = isDynamicFilter;
            IsDrillDownFilter = isDrillDownFilter;
        }

        /// <summary>
        /// Constructor for object of class Operation
        /// </summary>
        public Operation(OperationType type, string columnName, Parameter parameter, string logicalType, string isDynamicFilter)
        {
            Type = type;
            ColumnName = columnName;
            this.Parameter = parameter;
            LogicalType = logicalType;
            IsDynamicFilter = isDynamicFilter;
        }
        
        public Operation(OperationType type, string columnName, Parameter parameter, string logicalType, string isDynamicFilter, bool isDrillDownFilter)
        {
            Type = type;
            ColumnName = columnName;
            this.Parameter = parameter;
            LogicalType = logicalType;
            IsDynamicFilter = isDynamicFilter;
            IsDrillDownFilter = isDrillDownFilter;
        }


        public Operation(OperationType type, string columnName, Parameter parameter, string logicalType, bool addEmptyRecords, string isDynamicFilter )
        {
            Type = type;
            ColumnName = columnName;
            this.Parameter = parameter;
            LogicalType = logicalType;
            AddEmptyRecords = addEmptyRecords;
            IsDynamicFilter = isDynamicFilter;
        }

    }
}
