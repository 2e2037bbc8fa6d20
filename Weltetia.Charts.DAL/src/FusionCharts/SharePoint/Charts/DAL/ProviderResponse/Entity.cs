/*
 * Holds a name and value string pair, set by the constructor and changeable afterwards only by
 * derived classes.
 */
namespace FusionCharts.SharePoint.Charts.DAL.ProviderResponse
{
    public class Entity
    {
        public string Name { get; protected set; }
        public string Value { get; protected set; }

        public Entity(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
