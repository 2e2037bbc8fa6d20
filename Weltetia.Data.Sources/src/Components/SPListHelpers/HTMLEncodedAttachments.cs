/*
 * Plain data holder pairing a Name string with a Url string.
 */
namespace Weltetia.Data.Sources.Components.SPListHelpers
{
    using System.Xml.Serialization;

    public class HTMLEncodedAttachments
    {
        public string Name { get; set; }

        public string Url { get; set; }
    }
}
