/*
 * Reports whether the server is MOSS or WSS by reading the registry once and caching the answer in
 * a nullable static field.
 */
using System;
using Microsoft.Win32;

namespace Dev.SharePoint.Base
{
	public static class SPVersion
	{
		static ServerVersion? version;

		public static ServerVersion Version
		{
			get
			{
				// There is no lock, so concurrent first calls may each read the registry, but each
				// stores the same result.
				if (version == null)
					version = CheckMOSS() ? ServerVersion.MOSS : ServerVersion.WSS;
					return (ServerVersion)version;
			}
		}

		static bool CheckMOSS()
		{
			bool result = false;
			string keyName = @"SOFTWARE\Microsoft\Office Server\12.0";
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				// Check MOSS installation
				if (key != null)
				{
					string buildVersion = key.GetValue("BuildVersion") as string;
					if (buildVersion != null)
					{
						// new Version throws if BuildVersion is not a dotted numeric string, so a
						// malformed value surfaces as an exception from the Version getter rather
						// than as a WSS result.
						Version version = new Version(buildVersion);
						if (version.Major == 12)
						{
							result = true;
						} 
					}	
				}
			}
			return result;
		}

		static bool CheckWSS()
		{
			bool result = false;
			string keyName = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0";
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				//Check WSS installation
				if (key != null)
				{
					object prodVersion = key.GetValue("SharePoint");
					if (prodVersion != null && prodVersion.Equals("Installed"))
					{
						result = true;
					}
				}
			}
			return result;
		}

	}
}
