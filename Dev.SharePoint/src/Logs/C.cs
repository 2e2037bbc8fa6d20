/*
 * Names for the log list: its title, description and view name, followed by the display names of
 * its columns, from Title and Date through Request and Additional Information.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dev.SharePoint.Logs
{
	class C
	{
		public static class LogList
		{
			public const string ListTitle = "DEV_LogList";
			public const string Description = "Log List";
			public const string ViewName = "All Items";
            
			public const string Title = "Title";
			public const string Date = "Date";
			public const string Type = "Type";
			public const string Exception = "Exception";
			public const string StackTrace = "Stack Trace";
			public const string InnerException = "Inner Exception";
			public const string InnerStackTrace = "Inner Stack Trace";
			public const string Request = "Request";
			public const string AdditionalInfo = "Additional Information";

		}

	}
}
