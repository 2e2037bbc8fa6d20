namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// List content types response
    /// </summary>
    public class SPListUrlEntity
    {
        /// <summary>
        /// Gets a value indicating whether response is successful
        /// </summary>
        public bool Successful { get; protected set; }

        /// <summary>
        /// Gets the error message - information that should be displayed to the end user
        /// </summary>
        public string ErrorMessage { get; protected set; }

        /// <summary>
        /// Gets the list name
        /// </summary>
        public string ListName { get; protected set; }

        /// <summary>
        /// Gets the list id
        /// </summary>
        public string ListId { get; protected set; }

        /// <summary>
        /// Gets the view name
        /// </summary>
        public string ViewName { get; protected set; }

        /// <summary>
        /// Gets the view id
        /// </summary>
        public string ViewId { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPListUrlEntity" /> class.
        /// </summary>
        /// <param name="successful">if set to <c>true</c> operation is successful.</param>
        /// <param name="errorMessage">The error message.</param>
        public SPListUrlEntity(bool successful, string errorMessage)
        {
            Successful = successful;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPListUrlEntity" /> class.
        /// </summary>
        public SPListUrlEntity()
        {
            Successful = true;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPListUrlEntity" /> class.
        /// </summary>
        /// <param name="successful">if set to <c>true</c> operation is successful.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="listName">the list name</param>
        /// <param name="listId">the list id</param>
        /// <param name="viewName">the view name</param>
        /// <param name="viewId">the view id</param>
        public SPListUrlEntity(bool successful, string errorMessage, string listName, string listId, string viewName, string viewId)
        {
            Successful = successful;
            ErrorMessage = errorMessage;
            ListName = listName;
            ListId = listId;
            ViewName = viewName;
            ViewId = viewId;
        }
    }
}
