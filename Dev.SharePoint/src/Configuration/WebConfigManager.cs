/*
 * Adds and removes SPWebConfigModification entries on a web application, tagging each with an
 * owner so that later removal can find it. Every batch of changes ends with
 * ApplyWebConfigModifications and Update, so the stored collection and the web.config files both
 * reflect it. It also builds add entries for the Dev section from a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Dev.Core.Configuration;
using System.Configuration;
using System.Web.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Dev.SharePoint.Configuration
{
	/// <summary>
	/// Helper class for managing web.config
	/// </summary>
	public static class WebConfigManager
	{
		#region Configuration
		#region Public Members
		/// <summary>
		/// Apply web.config modifictions
		/// </summary>
		/// <param name="webApp">Web application</param>
		/// <param name="owner">Owner for modifications</param>
		/// <param name="modifications">modifications to web.config</param>
		public static void ApplyConfigModifications(SPWebApplication webApp, string owner, IList<SPWebConfigModification> modifications)
		{
			foreach (SPWebConfigModification modification in modifications)
			{
				// Entries without an owner take the caller's owner. Entries already tagged
				// C.NotDeleteOwner are added only while the Dev section cannot be read, so
				// repeated activations do not add the configSections declaration again.
				if (string.IsNullOrEmpty(modification.Owner))
				{
					modification.Owner = owner;
				}
				if (modification.Owner == C.NotDeleteOwner && !DevSectionExists())
				{
				   webApp.WebConfigModifications.Add(modification);
				}
				else if (modification.Owner != C.NotDeleteOwner)
				{
				   webApp.WebConfigModifications.Add(modification);
				}
			}

		    webApp.WebService.ApplyWebConfigModifications();
			webApp.Update();
		}

		/// <summary>
		/// Remove web.config modifictions
		/// </summary>
		/// <param name="webApp">Web application</param>
		/// <param name="owner">Owner of modifications</param>
		/// <returns>List of removed modifications</returns>
		public static List<SPWebConfigModification> RemoveConfigModifications(SPWebApplication webApp, string owner)
		{
			List<SPWebConfigModification> removables = new List<SPWebConfigModification>();
			// Matches are collected first because removing from the collection while enumerating
			// it would invalidate the enumerator.
			foreach (SPWebConfigModification modification in webApp.WebConfigModifications)
			{
				if (modification.Owner == owner)
				{
					removables.Add(modification);
				}
			}
			foreach (SPWebConfigModification modification in removables.AsEnumerable().Reverse())
			{
				webApp.WebConfigModifications.Remove(modification);
			}
			webApp.WebService.ApplyWebConfigModifications();
			webApp.Update();
			return removables;
		}

		#endregion Public Members
		#region Private Helpers
		public static SPWebConfigModification CreateLocalizationModification(Type type)
		{
			SPWebConfigModification modification = new SPWebConfigModification();
			// The Name XPath matches the add element by key, e.g. type Foo gives add[@key='Foo']
			// under configuration/Dev, so EnsureChildNode keeps an existing entry instead of
			// duplicating it.
			modification.Name = string.Format("add[@key='{0}']", type.Name);
			modification.Path = string.Format("configuration/{0}", C.ConfigGroup);
			modification.Value = WebConfigHelper.GenerateAddTag(type);
			modification.Type=SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
			modification.Sequence = 0; 
			return modification;
		}

		/// <summary>
		/// Ckeck that web application has dev section
		/// </summary>
		/// <returns>True if the section exists</returns>
		private static bool DevSectionExists()
		{
		    // WebConfigurationManager.GetSection reads the configuration of the current request's
		    // application, not of the webApp being modified, so the result depends on where the
		    // call runs.
		    if (WebConfigurationManager.GetSection(C.ConfigGroup) != null)
		    {
		        return true;
		    }
		    return false;
		}

		#endregion Private Helpers
		#endregion Configuration
	}
}
