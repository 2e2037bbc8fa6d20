/*
 * Base SharePoint web part that runs each lifecycle stage (child control creation, pre-render,
 * render and editor creation) through overridable hooks inside try/catch. Any exception sets
 * ErrorState and stores HTML from ErrorUtils.HandleException. Later stages then skip their hooks,
 * and RenderControl writes only that message. Subclasses must supply PreRenderWebPart and may
 * override the other hooks.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using Dev.SharePoint.Utils;
using Dev.SharePoint.Base.EditorParts;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;

namespace Dev.SharePoint.Base.WebParts
{
	public abstract class WebPartBase : Microsoft.SharePoint.WebPartPages.WebPart
	{
		public WebPartBase()
		{
			ErrorState = false;
			ErrorMsg = string.Empty;
		}

		protected bool ErrorState { get; set; }
		protected string ErrorMsg { get; set; }

		public override void RenderControl(HtmlTextWriter writer)
		{
			if (ErrorState)
			{
				writer.Write(ErrorMsg);
				return;
			}
			base.RenderControl(writer);
		}

		protected override void CreateChildControls()
		{
			if (!ErrorState)
			{
				try
				{
					CreateControls();
					// The hooks run before base.CreateChildControls, so an exception in
					// CreateControls skips both menu creation and the base call.
					OnCreateWebPartMenu();
					base.CreateChildControls();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}

		}
		protected override void OnPreRender(EventArgs e)
		{
			// EnsureChildControls runs before the ErrorState check, so a failure during control
			// creation is already recorded when the check is made.
			this.EnsureChildControls();
			if (!ErrorState)
			{
				try
				{
					PreRenderWebPart();
					base.OnPreRender(e);
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}
		protected override void Render(HtmlTextWriter writer)
		{
			this.EnsureChildControls();
			if (!ErrorState)
			{
				try
				{
					RenderWebPart(writer);
					base.Render(writer);
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		public override EditorPartCollection CreateEditorParts()
		{
			if (!ErrorState)
			{
				try
				{
					List<EditorPart> editors = new List<EditorPart>();
					// The about editor always comes first. AddEditor's part is appended only when
					// it is not null, and both are added after the editors from the base class.
					editors.Add(new AboutEditorPart<WebPartBase>(this.ID));
					EditorPart edit = AddEditor();
					if (edit != null)
						editors.Add(edit);
					return new EditorPartCollection(base.CreateEditorParts(), editors);

				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
			// Reached in error state or after an exception, so callers get null instead of a
			// collection.
			return null;
		}

		/// <summary>
		/// Override to implement render operations
		/// </summary>
		/// <param name="writer">HtmlTextWriter</param>
		protected virtual void RenderWebPart(HtmlTextWriter writer)
		{
		}

		protected abstract void PreRenderWebPart();

		/// <summary>
		/// Override to implement custom controls
		/// </summary>
		protected virtual void CreateControls()
		{

		}

		/// <summary>
		/// Override to add items to the web part's menu
		/// </summary>
		protected virtual void OnCreateWebPartMenu()
		{

		}

		/// <summary>
		/// Override to custom configuration parts
		/// </summary>
		/// <returns>EditorPart</returns>
		protected virtual EditorPart AddEditor()
		{
			return null;
		}

		protected virtual void HandleException(Exception ex)
		{
			ErrorState = true;
			ErrorMsg = ErrorUtils.HandleException(ex);
		}
	}
}
