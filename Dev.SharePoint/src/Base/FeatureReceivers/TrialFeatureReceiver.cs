using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Dev.SharePoint.Utils.Security;

namespace Dev.SharePoint.Base.FeatureReceivers
{
	/// <summary>
	/// Feature receiver for trial features. Add license info when this feature will be activated
	/// </summary>
	public abstract class TrialFeatureReceiver : FeatureReceiverBase
	{
	#region Fields

		PropertyKey keys;

	#endregion Fields
	#region Properies
		public PropertyKey Keys
		{
			get
			{
				if (keys == null)
				{
					keys = PropertyKey.CreateKey(GetWebPartType());
				}
				return keys;
			}
		}
	
	#endregion Properies

	#region Events

		/// <summary>
		/// Occurs when a feature is activated. Add a lisense info
		/// </summary>
		/// <param name="properties">An object that represents the properties of the event that occurred.</param>
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			base.FeatureActivated(properties);
			InstallLicenseInfo();
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			base.FeatureInstalled(properties);
			InstallLicenseInfo();
		}
		
	#endregion Events

		#region Private Helpers

		private void InstallLicenseInfo()
		{
			SPWeb rootWeb = SPContext.Current.Site.RootWeb;
			
				// exit if already set
				if (rootWeb.Properties.ContainsKey(Keys.DateKey) || rootWeb.Properties.ContainsKey(Keys.HashKey)) return;
				
				// Store current date and calculate a hash value to ensure the date has not been altered
				string date = DateTime.Now.Date.ToString();
				rootWeb.Properties[Keys.DateKey] = date;
				rootWeb.Properties[Keys.HashKey] = Coder.ComputeHash(date);

				rootWeb.Properties.Update();
		}
	
	
		#endregion Private Helpers

	}
}
