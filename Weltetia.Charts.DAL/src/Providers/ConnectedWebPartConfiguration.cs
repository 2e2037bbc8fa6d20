namespace Weltetia.Charts.DAL.Providers
{
    /// <summary>
    /// Holds the identity and location of a connected web part.
    /// </summary>
    public class ConnectedWebPartConfiguration
    {
        ///<summary>
        /// WebPartID
        /// </summary>
        public string WebPartID { get; set; }
        ///<summary>
        /// Web Part File Path
        /// </summary>
        public string WebPartUrl { get; set; }
    }
}
