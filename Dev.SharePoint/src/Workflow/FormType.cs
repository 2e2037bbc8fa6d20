/*
 * Tells workflow association forms (0) apart from initiation forms (1).
 */
namespace Dev.SharePoint.Workflow
{
	public enum FormType
	{
		Association = 0,
		Initiation = 1
	}
}
