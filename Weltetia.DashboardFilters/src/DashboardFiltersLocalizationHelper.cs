/*
 * Holds the localization settings of the filters product, created once as a static field and
 * shared by every caller through Settings.
 */
using Weltetia.Common;
using Weltetia.Localization;

namespace Weltetia.DashboardFilters
{
    public static class DashboardFiltersLocalizationHelper
    {
        private static LanguageSettings _langSettings = new LanguageSettings(1033, WeltetiaProductType.WeltetiaFilter);

        public static LanguageSettings Settings { get { return _langSettings; } }
    }
}
