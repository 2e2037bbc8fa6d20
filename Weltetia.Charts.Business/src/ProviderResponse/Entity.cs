namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// List content types response
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Gets the name of the content type
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the value of the content type
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Entity" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public Entity(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
