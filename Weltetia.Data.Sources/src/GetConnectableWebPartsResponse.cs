/*
 * Holds a data source connect result together with a list of connectable web parts as string
 * key/value pairs; the parameterless constructor leaves both properties null for a caller to set.
 */
using System.Collections.Generic;
using Weltetia.Data.Sources.Base;

namespace Weltetia.Data.Sources
{
    public class GetConnectableWebPartsResponse
	{
		public DataSourceConnectResponse ConnectResponse { get; set; }
		public IList<KeyValuePair<string, string>> ConnectableWebParts { get; set; }

		public GetConnectableWebPartsResponse() { }

		public GetConnectableWebPartsResponse(DataSourceConnectResponse connectResponse, IList<KeyValuePair<string, string>> connectableWebParts)
		{
			ConnectResponse = connectResponse;
			ConnectableWebParts = connectableWebParts;
		}
	}
}
