/*
 * Pairs the connect result with the external systems as name/name pairs, as
 * BdcDataSource.GetBdcExternalSystem returns them; the parameterless constructor leaves both
 * properties null.
 */
using Weltetia.Data.Sources.Base;
using System.Collections.Generic;

namespace Weltetia.Data.Sources
{
    public class GetBdcExternalSystemResponse
    {
        public DataSourceConnectResponse ConnectResponse { get; set; }
        public IList<KeyValuePair<string, string>> ExternalSystem { get; set; }

        public GetBdcExternalSystemResponse() { }

        public GetBdcExternalSystemResponse(DataSourceConnectResponse connectResponse, IList<KeyValuePair<string, string>> externalSystem)
        {
            ConnectResponse = connectResponse;
            ExternalSystem = externalSystem;
        }
    }
}
