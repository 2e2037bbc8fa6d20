/*
 * Data contract for an Excel source: location kind, range selection type with sheet name, named
 * range and sheet range strings, number format, file path and password, and network credentials.
 */
using System.Runtime.Serialization;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class ExcelDataSourceConfiguration
    {

        [DataMember(Name = "locationType")]
        public ExcelFileLocationType LocationType { get; set; }

        [DataMember(Name = "excelRangeType")]
        public ExcelRangeSelectionType ExcelRangeType { get; set; }

        [DataMember(Name = "numberFormat")]
        public NumberFormatType NumberFormat { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "filePassword")]
        public string FilePassword { get; set; }

        [DataMember(Name = "networkUserName")]
        public string NetworkUserName { get; set; }

        [DataMember(Name = "networkPassword")]
        public string NetworkPassword { get; set; }

        [DataMember(Name = "sheetName")]
        public string SheetName { get; set; }

        [DataMember(Name = "namedRange")]
        public string NamedRange { get; set; }

        [DataMember(Name = "sheetRange")]
        public string SheetRange { get; set; }

        public ExcelDataSourceConfiguration()
        {
            // Only this constructor starts the format at Regular.
            NumberFormat = NumberFormatType.Regular;
        }


        public ExcelDataSourceConfiguration(string path)
        {
            // Only the path is set; NumberFormat keeps the enum's default value rather than
            // Regular, and every other string stays null.
            this.FilePath = path;
        }
    }
}
