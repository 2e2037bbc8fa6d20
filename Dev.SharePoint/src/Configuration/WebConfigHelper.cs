/*
 * Builds single web.config XML elements for a type. Each element carries the type's
 * assembly-qualified name, plus either the short type name as its key or name, or a given section
 * name.
 */
using System;

namespace Dev.SharePoint.Configuration
{
   public static class WebConfigHelper
   {
      public static string GenerateAddTag(Type type)
      {
         // For a type Foo this gives an add element with key Foo and its assembly-qualified name
         // as the value.
         return string.Format("<add key=\"{0}\" value=\"{1}\" />", type.Name, type.AssemblyQualifiedName);
      }

      public static string GenerateLogTag(Type type)
      {
         return string.Format("<add name=\"{0}\" type=\"{1}\" />", type.Name, type.AssemblyQualifiedName);
      }

      public static string GenerateSectionTag(Type type, string sectionName)
      {
         return string.Format("<section name=\"{0}\" type=\"{1}\" />", sectionName, type.AssemblyQualifiedName);
      }
   }
}
