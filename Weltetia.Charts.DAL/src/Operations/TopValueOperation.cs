namespace Weltetia.Charts.DAL.Operations
{
    /// <summary>
    /// represent data in the case of top N operation, top value is the number from where to show records and TopFormat is either top, middle or bottom n records and ShowOther 
    /// whether to display TopRecords or all records to be diplayed.
    /// </summary>
    public class TopValueOperation
    {
        /// <summary>
        /// top N Number
        /// </summary>
        public int TopValue { get; set; }



        /// <summary>
        /// top N Number Format
        /// </summary>
        public TopValueFormat TopFormat { get; set; }
    }
}
