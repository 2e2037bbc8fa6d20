/*
 * Builds property key names from a type's full name and its assembly version, so each assembly
 * version of a type gets its own date and hash keys.
 */
using System;
using System.Reflection;

namespace Dev.SharePoint.Base
{
	public class PropertyKey
	{
		#region Properies

		public string DateKey { get; set; }
		
		public string HashKey { get; set; }
#endregion

#region Construction, Creation

		public static PropertyKey CreateKey(Type webPartType)
		{
			return new PropertyKey(webPartType);
		}

	    protected PropertyKey(Type webPartType)
		{
			AssemblyName name = webPartType.Assembly.GetName();
			DateKey = string.Format("{0}Date_{1}", webPartType.FullName, name.Version); 
		    HashKey = string.Format("{0}Hash_{1}", webPartType.FullName, name.Version); 
		}
	
	#endregion
	}
}
