// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Managed metadata fields: the stand-in has none of its own, the type lets code look for them.
namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomyField : SPField
    {
        internal TaxonomyField(SPFieldCollection fields, string internalName, string title, System.Guid id)
            : base(fields, internalName, title, SPFieldType.Invalid, id)
        {
        }
    }
}
