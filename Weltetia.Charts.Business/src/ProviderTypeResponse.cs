/*
 * Holds a display name paired with a ProviderType value, both set by the constructor and publicly
 * settable afterwards.
 */
using Weltetia.Charts.DAL.Providers;
namespace Weltetia.Charts.Business
{
    public class ProviderTypeResponse
    {
        public string Name { get; set; }
        public ProviderType Value { get; set; }

        public ProviderTypeResponse(string name, ProviderType value)
        {
            Name = name;
            Value = value;
        }
    }
}
