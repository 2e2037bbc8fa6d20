/*
 * Data contract naming another web part by URL and ID, serialized as webPartURL and webPartID.
 */
using System.Runtime.Serialization;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class ConnectableWebPartConfiguration
    {

        [DataMember(Name = "webPartURL")]
        public string WebPartURL { get; set; }

        [DataMember(Name = "webPartID")]
        public string WebPartID { get; set; }
    }
}
