namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// class to represent about storing the individual aggregate function
    /// </summary>
    public class AggregateCase
    {
        /// <summary>
        /// Name of the column of which the aggregate fuction need to be applied
        /// </summary>
        public string ColumnName { get; set; }


        /// <summary>
        /// Display name of the row 
        /// </summary>
        public string DisplayName { get; set; }
       

        /// <summary>
        /// aggregate function to be applied :'count','average','sum'
        /// </summary>
        public AggregateFunction Function { get; set; }
    }
}
