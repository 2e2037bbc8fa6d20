/*
 * Server roles numbered from 1, so 0 matches none of them.
 */
namespace Weltetia.Licensing.Base
{
    public enum WeltetiaServerType
    {
        Production = 1,
        Development = 2,
        WebFrontEnd = 3
    }
}
