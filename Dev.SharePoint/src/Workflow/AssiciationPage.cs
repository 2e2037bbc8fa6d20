/*
 * Workflow form page base that marks itself as an association form by setting PageType in its
 * constructor.
 */
namespace Dev.SharePoint.Workflow
{
	public abstract class AssiciationPage : WorkflowFormPageBase
	{
		#region Constructor

		public AssiciationPage()
			: base()
		{
			PageType = FormType.Association;
		}

		#endregion
	}
}
