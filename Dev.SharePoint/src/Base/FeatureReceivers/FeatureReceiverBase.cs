/*
 * When the feature is activated at site-collection scope, builds web.config modifications that
 * ensure the Dev section and its configSections declaration. Subclasses can then append
 * localization entries, and the list is applied to the site's web application under the
 * C.ModificationOwner owner. Deactivation removes the modifications that have that owner and
 * deletes the .webpart file named after GetWebPartType() from the web part gallery. The
 * configSections entry carries C.NotDeleteOwner instead, so owner-based removal leaves it in
 * place. When Parent is not an SPSite, both handlers do nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Dev.SharePoint.Configuration;
using Microsoft.SharePoint.Security;
using System.Xml;
using System.Collections;

namespace Dev.SharePoint.Base.FeatureReceivers
{
	#region FeatureReceiverBase
   /// <summary>
   /// Base FeatureReceiver that add a WebConfig modifications
   /// </summary>
   [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
    [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)] 
   public abstract class FeatureReceiverBase:SPFeatureReceiver
   {
      /// <summary>
      /// Get type of WebPart controlled by this FeatureReciver
      /// </summary>
      /// <returns>WebPart type</returns>
      public abstract Type GetWebPartType();

      /// <summary>
      /// Register localization modifications for FeatureReceiver
      /// </summary>
      /// <param name="modifications">Collection of modifications</param>
      protected virtual void RegisterLocalization(ref  IList<SPWebConfigModification> modifications)
      {
      }

      public override void FeatureActivated(SPFeatureReceiverProperties properties)
      {
         // The base list is built first so that RegisterLocalization adds to the same list before
         // the single apply call; ref lets an override replace the list instance.
         var modifications = GenereateDevSection();
         RegisterLocalization(ref modifications);

         SPSite site = properties.Feature.Parent as SPSite;
         if (site != null)
         {
            WebConfigManager.ApplyConfigModifications(site.WebApplication,C.ModificationOwner, modifications);

         }
      }

      public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
      {
         SPSite site = properties.Feature.Parent as SPSite;
         if (site != null)
         {
            // Only entries owned by C.ModificationOwner are removed; the configSections
            // declaration owned by C.NotDeleteOwner stays in web.config.
            WebConfigManager.RemoveConfigModifications(site.WebApplication, C.ModificationOwner);
            DeleteWebPartDefenition(site);
         }
      }

      public override void FeatureInstalled(SPFeatureReceiverProperties properties)
      {
      }

      public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
      {
      }

      #region Private Members

      private void DeleteWebPartDefenition(SPSite site)
      {
         using (SPWeb web = site.OpenWeb())
         {
            Type webPartType = GetWebPartType();
            // The gallery path uses the type's short Name, e.g. type MyPart maps to <site
            // url>/_catalogs/wp/MyPart.webpart; a missing file is skipped.
            SPFile file = web.GetFile(string.Format("{0}/_catalogs/wp/{1}.webpart", web.Site.Url, webPartType.Name));

            if (file.Exists)
            {
               file.Delete();
            }
         }
      }

      /// <summary>
      /// Generate web.config modifications for the configuration section
      /// </summary>
      /// <returns>Collection of modifications</returns>
      private IList<SPWebConfigModification> GenereateDevSection()
      {
         IList<SPWebConfigModification> modifications = new List<SPWebConfigModification>();

         SPWebConfigModification dev = new SPWebConfigModification();
         dev.Name = C.ConfigGroup;
         // EnsureSection creates the Dev element directly under configuration if it is absent; the
         // name and the value both come from C.ConfigGroup.
         dev.Path = "configuration";
         dev.Value = string.Format("<{0}></{0}>", C.ConfigGroup);
         dev.Type = Microsoft.SharePoint.Administration.SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
         modifications.Add(dev);

         dev = new SPWebConfigModification();
         dev.Name = string.Format("section[@name='{0}']", C.ConfigGroup);
         dev.Path = "configuration/configSections";
         dev.Value = WebConfigHelper.GenerateSectionTag(typeof(Dev.Core.Configuration.SectionHandler), C.ConfigGroup);
         dev.Type = Microsoft.SharePoint.Administration.SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
         // The owner is set here so ApplyConfigModifications keeps it instead of using the
         // caller's owner, and adds this entry only while the Dev section is not readable.
         dev.Owner = C.NotDeleteOwner;
         modifications.Add(dev);

         return modifications;
      }

      private void ChangeWebPartAssemblyVersion(SPSite site)
      {
         using (SPWeb web = site.OpenWeb())
         {
            Type webPartType = GetWebPartType();
            SPFile file = web.GetFile(string.Format("{0}/_catalogs/wp/{1}.webpart", web.Site.Url, webPartType.Name));
            if (file.Exists)
            {
               try
               {
                  // The file is checked out before it is rewritten; on any failure the catch
                  // undoes the checkout and rethrows, with the original exception as the inner
                  // one.
                  file.CheckOut();

                  XmlDocument doc = new XmlDocument();
                  // A null resolver stops external resources referenced by the XML from being
                  // fetched while it loads.
                  doc.XmlResolver = null;
                  using (System.IO.Stream stream = file.OpenBinaryStream())
                  {
                     doc.Load(stream);
                  }
                  XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
                  xmlNamespaceManager.AddNamespace("wp", "http://schemas.microsoft.com/WebPart/v3");

                  // Selects the name attribute of the web part's type element; if the path does
                  // not match, node is null and the next line throws into the catch.
                  XmlNode node = doc.SelectSingleNode("webParts/wp:webPart/wp:metaData/wp:type/@name", xmlNamespaceManager);
                  
                  node.InnerXml = webPartType.AssemblyQualifiedName;

                  using (System.IO.MemoryStream output = new System.IO.MemoryStream())
                  {
                     doc.Save(output);
                     file.SaveBinary(output.ToArray());
                  }

                  file.CheckIn("version modified.");
               }
               catch (Exception ex)
               {
                  file.UndoCheckOut();
                  throw new Exception(ex.Message, ex);
               }
            }
         }
      }
      #endregion
   } 
   #endregion
}
