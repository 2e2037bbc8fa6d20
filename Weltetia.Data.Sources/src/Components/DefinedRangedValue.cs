/*
 * Holds a cell range location as strings: the full address, the sheet name, and the start and end
 * column and row.
 */
namespace Weltetia.Data.Sources.Components
{
    public class DefinedRangedValue
    {
        public string FullAddress { get; set; }

        public string SheetName { get; set; }

        public string StartColumn { get; set; }

        public string StartRow { get; set; }

        public string EndColumn { get; set; }

        public string EndRow { get; set; }
    }
}
