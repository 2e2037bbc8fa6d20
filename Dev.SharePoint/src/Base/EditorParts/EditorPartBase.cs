/*
 * Base for editor parts tied to one web part type. It wraps the framework's create, sync and apply
 * steps in try/catch and forwards each one to an abstract hook (CreateControls, LoadData or
 * ApplyChanges), passing the edited web part cast to TWebPart. The first exception sets ErrorState
 * and stores HTML from ErrorUtils.HandleException. After that every step is skipped and rendering
 * writes only that message.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Dev.SharePoint.Base.Interface;
using Dev.SharePoint.Utils;

namespace Dev.SharePoint.Base.EditorParts
{
	public abstract class EditorPartBase<TWebPart> : EditorPart, IEditorPart<TWebPart> where TWebPart:WebPart
	{
		#region Properties
		
		protected bool ErrorState { get; set; }
		protected string ErrorMessage { get; set; }

		#endregion

		protected EditorPartBase(string parentID)
		{
			// Prefixing the parent's ID gives one ID per hosting web part, e.g. parent "wp1" and
			// class AboutPart give "wp1_AboutPart".
			this.ID = string.Format("{0}_{1}", parentID, this.GetType().Name);
		}

		protected override void CreateChildControls()
		{
			if (!ErrorState)
			{
				try
				{
					CreateControls();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		public override bool ApplyChanges()
		{
			if (!ErrorState)
			{
				try
				{
					this.EnsureChildControls();
					// If WebPartToEdit is not a TWebPart, the cast throws and the catch turns it
					// into error state and a false result.
					ApplyChanges((TWebPart)WebPartToEdit);
					return true;
				}
				catch (Exception ex)
				{
					HandleException(ex);
					return false;
				}
			}
			return false;

		}

		/// <summary>
		/// Initializes the editor part's user interface with the property values from the associated WebPart control.
		/// </summary>
		public override void SyncChanges()
		{
			if (!ErrorState)
			{
				try
				{
					this.EnsureChildControls();
					LoadData((TWebPart)WebPartToEdit);
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}

		}
		public override void RenderControl(HtmlTextWriter writer)
		{
			if (ErrorState)
			{
				writer.Write(ErrorMessage);
				return;
			}
			base.RenderControl(writer);
		}


		public abstract void CreateControls();
		public abstract void ApplyChanges(TWebPart webPart);
		public abstract void LoadData(TWebPart webPart);

		protected void HandleException(Exception ex)
		{
			ErrorState = true;
			ErrorMessage = Utils.ErrorUtils.HandleException(ex);
		}
	}
}
