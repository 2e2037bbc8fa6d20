/*
 * A holder for one string property, ProExpireDate, with an empty constructor.
 */
namespace Weltetia.Licensing.Base
{
    public class WeltetiaInstall
    {
        public string ProExpireDate { get; set; }
        public WeltetiaInstall()
        {

        }
    }
}
