using Weltetia.Common;
using Weltetia.Localization;
using Xunit;

namespace Weltetia.Tests.Localization
{
    public class LanguageSettingsTests
    {
        [Fact]
        public void UnknownLanguageFallsBackToEnglishAndZeroLcidThrows()
        {
            new LanguageSettings().CreatePersistedObject();

            Assert.Equal(1033, new LanguageSettings(1031, WeltetiaProductType.WeltetiaCharts).CurrentSiteLanguage);
            Assert.Throws<WeltetiaLanguageSettingsException>(() => new LanguageSettings(0).CurrentSiteLanguage);
        }
    }
}
