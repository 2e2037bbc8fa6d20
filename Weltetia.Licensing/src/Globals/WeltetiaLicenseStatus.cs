/*
 * Outcomes of a key check, starting at 0 with Valid.
 */
namespace Weltetia.Licensing.Globals
{
    public enum WeltetiaLicenseStatus
    {
        Valid,
        InvalidKey,
        RepeatKey,
        SurrenderedKey,
        ActivationFailed,
        No_ServerID
    }
}
