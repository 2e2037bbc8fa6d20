namespace Weltetia.Charts.Business.ProviderResponse
{
    /// <summary>
    /// Information about the response
    /// </summary>
    public class InfoResponse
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
        /// Initializes a new instance of the <see cref="InfoResponse" /> class.
        /// </summary>
        /// <param name="successful">if set to <c>true</c> operation is successful.</param>
        /// <param name="errorMessage">The error message.</param>
        public InfoResponse(bool successful, string errorMessage)
        {
            Successful = successful;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfoResponse" /> class.
        /// </summary>
        public InfoResponse()
        {
            Successful = true;
            ErrorMessage = string.Empty;
        }
    }
}
