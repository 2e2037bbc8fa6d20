/*
 * Server licence states, where NotSet is 0 and so is the default value of the type.
 */
namespace Weltetia.Licensing.Globals
{
    public enum WeltetiaServerStatus
    {
        NotSet,
        OnTrial,
        OnExtendedTrial,
        OnReview,
        TrialExpired,
        Licensed,
        Surrendered,
        No_ServerID,
        No_ServerID_Expired,
        LicenseExpired,
        Standard,
        ServerCallFailed,
        UnLicensed
    }
}
