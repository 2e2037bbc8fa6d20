/*
 * Names two server editions, with WSS as 0 and MOSS as 1.
 */
namespace Dev.SharePoint.Base
{
   public enum ServerVersion
   {
      WSS = 0,
      MOSS= 1
   }
}
