/*
 * Data contract for a CSV source: where the file lives, its path or inline text, network
 * credentials for reaching it, and how numbers are formatted.
 */
using System.Runtime.Serialization;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class CSVDataSourceConfiguration
    {

        [DataMember(Name = "fileLocationType")]
        public CsvFileLocationType FileLocationType { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "inlineData")]
        public string InlineData { get; set; }

        [DataMember(Name = "networkUserName")]
        public string NetworkUserName { get; set; }

        [DataMember(Name = "networkPassword")]
        public string NetworkPassword { get; set; }

        [DataMember(Name = "numberFormat")]
        public NumberFormatType NumberFormat { get; set; }

        public CSVDataSourceConfiguration()
        {
            // Only instances made through this constructor start with Regular; every other member
            // stays null.
            NumberFormat = NumberFormatType.Regular;
        }
    }
}
