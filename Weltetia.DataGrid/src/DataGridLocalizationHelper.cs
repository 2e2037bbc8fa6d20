using Weltetia.Common;
using Weltetia.Localization;
using Weltetia.Licensing;

namespace Weltetia.DataGrid
{
    public static class DataGridLocalizationHelper
    {
        // Note: Set the product type here to use localized resources as well as licensing in data grid portal. 
        // Currently using the data grid product type.
        private static LanguageSettings _langSettings = new LanguageSettings(1033, WeltetiaProductType.WeltetiaDataGrid);
        public static LanguageSettings Settings { get { return _langSettings; } }
    }
}
