using System.Linq;
using System.Security.Principal;
using System.Security;

namespace Weltetia.Data.Sources.Components
{
    /// <summary>
    /// Reference Node
    /// http://www.pinvoke.net/default.aspx/advapi32/LogonUser.html
    /// </summary>
    public enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
    }

    public enum LogonType
    {
        LOGON32_LOGON_INTERACTIVE = 2, // Specifies that the logon is interactive, i.e, performed using terminal services session.
        LOGON32_LOGON_NETWORK = 3, // Specifies that the logon is for a network user—a user accessing a shared network resource, such as a file or printer, from a remote computer.
        LOGON32_LOGON_BATCH = 4, // Specifies that the logon is as a batch process, i.e, as for a job.
        LOGON32_LOGON_SERVICE = 5, // Specifies that the logon is as a service.
        LOGON32_LOGON_UNLOCK = 7, // Specifies that the logon is to unlock a workstation.(provided thhat credenetials are same)
        LOGON32_LOGON_NETWORK_CLEARTEXT = 8, // (Desktop version only) Specifies that the logon is for a network user, with the user's password left in cleartext in the LSA.
        LOGON32_LOGON_NEW_CREDENTIALS = 9 // (Desktop version only) Specifies that a caller can clone its current token and specify new credentials for outbound connections. The new logon session has the same local identifier but uses different credentials for other network connections.	
    }

    public enum ImpersonationLevel
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }
}
