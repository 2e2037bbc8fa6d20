namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// List views response
    /// </summary>
    public class EntityView
    {
        /// <summary>
        /// Gets the name of the view
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the value of the view
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityView" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public EntityView(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
