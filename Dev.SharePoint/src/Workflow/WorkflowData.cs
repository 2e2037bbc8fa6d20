/*
 * Serializable abstract base for workflow data types; it declares no members of its own.
 */
using System;

namespace Dev.SharePoint.Workflow
{
	[Serializable]
	public abstract class WorkflowData
	{
		#region Constructors

		protected WorkflowData() { }

		#endregion
	}
}
