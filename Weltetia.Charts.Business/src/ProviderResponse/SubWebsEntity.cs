namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// Sub weeb response
    /// </summary>
    public class SubWebsEntity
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
        /// Initializes a new instance of the <see cref="SubWebsEntity" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public SubWebsEntity(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
