/*
 * Holds one shared LanguageSettings object, created once with 1033 and the WeltetiaCharts product
 * type and exposed read-only through Settings.
 */
using Weltetia.Common;
using Weltetia.Localization;

namespace Weltetia.Charts.DAL
{
    public static class ChartsLocalizationHelper
    {
        private static LanguageSettings _langSettings = new LanguageSettings(1033, WeltetiaProductType.WeltetiaCharts);

        public static LanguageSettings Settings
        {
            get
            {
                return _langSettings;
            }
        }
    }
}
