using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Localization settings of the current library
    /// </summary>
    public static class DataSourceLocalizationSettings
    {
        ///<summary>
        ///Instance of LanguageSettings
        ///</summary>
        public static LanguageSettings CommonStrings
        {
            get { return _commonStrings; }
        }

        private static readonly LanguageSettings _commonStrings = new LanguageSettings(1033);
    }
}
