namespace Weltetia.Licensing
{
    /// <summary>
    /// The installation's details sent with the server informations.
    /// </summary>
    public class LicensingMetaInfo
    {
        public string InstallationID { get; set; }
        public string InstallationDate { get; set; }
        public string Version { get; set; }
    }
}
