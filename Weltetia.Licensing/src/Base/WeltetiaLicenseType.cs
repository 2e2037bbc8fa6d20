/*
 * Licence kinds numbered from 1, so a default of 0 matches none of them.
 */
namespace Weltetia.Licensing.Base
{
    public enum WeltetiaLicenseType
    {
        Review = 1,
        Licensed = 2,
        Trial = 3,
        No_ServerID = 4,
        Professional = 5,
        Standard = 6
    }
}
