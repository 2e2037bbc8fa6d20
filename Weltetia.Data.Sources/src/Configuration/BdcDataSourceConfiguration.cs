/*
 * Data contract holding the external system and entity names, serialized as externalSystem and
 * entity.
 */
using System.Runtime.Serialization;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class BdcDataSourceConfiguration
    {

        [DataMember(Name = "externalSystem")]
        public string ExternalSystem { get; set; }

        [DataMember(Name = "entity")]
        public string Entity { get; set; }
    }
}
