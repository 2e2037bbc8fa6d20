/*
 * Contract that returns the list of provider types available to callers.
 */
using System.Collections.Generic;

using Weltetia.Charts.Business.ProviderResponse;

namespace Weltetia.Charts.Business.Managers.Base
{
    public interface IVersionManager
    {
        IList<ProviderTypeResponse> GetAvailableProviders();
    }
}
