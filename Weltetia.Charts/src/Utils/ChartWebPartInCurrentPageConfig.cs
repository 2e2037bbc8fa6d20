/*
 * Holds a web part's ID and URL and copies both, as they are, onto a
 * ConnectableWebPartConfiguration.
 */
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.Charts.Utils
{
    public class ChartWebPartInCurrentPageConfig
    {
        public string WebPartID { get; set; }
        public string WebPartUrl { get; set; }
        public void CopyConfig(ConnectableWebPartConfiguration connectableWebPartConfig)
        {
            connectableWebPartConfig.WebPartID = WebPartID;
            connectableWebPartConfig.WebPartURL = WebPartUrl;
        }
    }
}
