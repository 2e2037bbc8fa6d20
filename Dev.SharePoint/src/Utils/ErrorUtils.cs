/*
 * Turns an exception into an HTML error box for a web part that failed. Every user sees a generic
 * message. Site administrators of the current web also get a hidden panel with the encoded
 * message, the stack trace and the first frame's method, file and line, shown and hidden by
 * More... and Hide... links.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;

namespace Dev.SharePoint.Utils
{
	public static class ErrorUtils
	{
		public static string HandleException(Exception ex)
		{
			// A new GUID on each call keeps the element IDs distinct when several failed web parts
			// render on one page, so each link toggles only its own panel.
			Guid guid = Guid.NewGuid();
			string divErrorId = "errorBlock_" + guid;
			string divLogId = "showError_" + guid;

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<div style=\"color:red;border:1px solid red;padding:10px\"><div style=\"margin-bottom:10px\">");
			sb.AppendLine("WebPart can't be loaded. Please contact your site administrator.");
			sb.AppendLine("</div>");
			// With no CurrentUser, the user gets only the generic text.
			if ((SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.IsSiteAdmin))
			{
				sb.AppendLine("<div style=\"display:block;\" id=\"" + divLogId + "\">");
				sb.AppendLine("<a href=\"javascript:void(0)\" onclick=\"document.getElementById('" + divLogId + "').style.display='none';document.getElementById('" + divErrorId + "').style.display='block'; \">More...</a>");
				sb.AppendLine("</div>");
				sb.AppendLine("<div style=\"display:none;\" id=\"" + divErrorId + "\">");
				sb.AppendLine("<div style=\"margin-top:10px\">");
				sb.AppendLine(SPHttpUtility.HtmlEncode(ex.Message));
				sb.AppendLine("<pre>");
				sb.AppendLine(ex.StackTrace);
				sb.AppendLine("</pre>");
				// Passing true asks for file and line data, which are empty or zero when no
				// symbols are available; frame 0 is the method that threw.
				StackTrace st = new StackTrace(ex, true);
				if (st.FrameCount > 0)
				{
					StackFrame sf = st.GetFrame(0);
					sb.AppendLine(string.Format("Method: {0}", sf.GetMethod()));
					sb.AppendLine(string.Format("File: {0}", sf.GetFileName()));
					sb.AppendLine(string.Format("Line: {0}", sf.GetFileLineNumber()));
				}
				sb.AppendLine("</div>");
				sb.AppendLine("<a href=\"javascript:void(0)\" onclick=\"document.getElementById('" + divErrorId + "').style.display='none';document.getElementById('" + divLogId + "').style.display='block'; \">Hide...</a>");
				sb.AppendLine("</div>");
			}
			sb.AppendLine("</div>");
			return sb.ToString();
		}

	}
}
