namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// Data source instance response
    /// </summary>
    public class Instance
    {
        /// <summary>
        /// Gets the name
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the value
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Instance" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public Instance(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
