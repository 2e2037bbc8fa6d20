namespace FusionCharts.SharePoint.Charts.DAL.ProviderResponse
{
    /// <summary>
    /// Represente result of test connection
    /// </summary>
    public class ConnectionResult
    {
        /// <summary>
        /// Successfully or not
        /// </summary>
        public bool Successful { get; protected set; }
        /// <summary>
        /// Empty or error message
        /// </summary>
        public string ErrorMessage { get; protected set; }
        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionResult(bool successful, string errorMessage)
        {
            Successful = successful;
            ErrorMessage = errorMessage;
        }
    }
}
