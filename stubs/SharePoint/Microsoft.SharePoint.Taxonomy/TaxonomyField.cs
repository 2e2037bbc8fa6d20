// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Managed-metadata fields. The stand-in's lists have none, so a list's fields hold no TaxonomyField.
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
