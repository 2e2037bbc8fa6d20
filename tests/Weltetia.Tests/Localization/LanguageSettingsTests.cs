/*
 * Checks that LCID 1031 reports 1033 and returns the English strings, and that reading the
 * language for LCID 0 throws. CreatePersistedObject runs first so the stored settings exist before
 * the other instances are made.
 */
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
            var german = new LanguageSettings(1031, WeltetiaProductType.WeltetiaCharts);

            Assert.Equal(1033, german.CurrentSiteLanguage);
            Assert.Equal("No aggregate function is selected for the grouping.", german.GetLocalizedString("Exception_AggregateFunction"));
            Assert.Equal("Your license has expired.", german.GetLocalizedCommonString("LicenseExpired"));
            Assert.Throws<WeltetiaLanguageSettingsException>(() => new LanguageSettings(0).CurrentSiteLanguage);
        }
    }
}
