namespace Weltetia.Charts.Utils
{
    /// <summary>
    /// The wizard a trial-expired window stands in for; the chart web part's menus pass 1.
    /// </summary>
    public enum WeltetiaWizardType
    {
        DataFormWizard = 1
    }
}
