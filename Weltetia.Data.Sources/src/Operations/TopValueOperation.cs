namespace Weltetia.Data.Sources.Operations
{
    /// <summary>
    /// Defines settings for filtering the number of retrieved data source items.
    /// </summary>
    public class TopValueOperation
    {
        /// <summary>
        /// Gets or sets the top value.
        /// </summary>
        /// <value>
        /// The top value.
        /// </value>
        public int TopValue { get; set; }
        /// <summary>
        /// Gets or sets the top format.
        /// </summary>
        /// <value>
        /// The top format.
        /// </value>
        public TopValueFormat TopFormat { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TopValueOperation"/> class.
        /// </summary>
        public TopValueOperation()
        {
        }
    }
}
