namespace Dev.SharePoint
{
    /// <summary>
    /// Shared names for the web.config section group and for the owner tags that decide which
    /// modifications removal deletes.
    /// </summary>
    public sealed class C 
    {
       public C() { }
       public static string ConfigGroup = "Dev";
       public static string ConfigGroupName = "section[@name='Dev']";
       public static string ModificationOwner = "Dev.Owner";
       public static string NotDeleteOwner = "Dev.NotDeleteOwner";
    }
}
