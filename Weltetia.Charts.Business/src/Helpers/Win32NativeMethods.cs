/*
 * Declares the Windows calls needed to log a user on with a name, domain and password, make an
 * impersonation copy of the resulting token, end impersonation and release handles. The expected
 * order is LogonUser, then DuplicateToken on the token it returns, then impersonation with the
 * copy, then RevertToSelf and finally CloseHandle on both tokens.
 */
using System.Runtime.InteropServices;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// LogonUser and DuplicateToken return nonzero on success and zero on failure. Because
    /// SetLastError is set, the error code can be read with Marshal.GetLastWin32Error straight
    /// after a failing call. The token handles passed back through the ref parameters belong to the
    /// caller and stay open until CloseHandle is called on each one.
    /// </summary>
    internal class Win32NativeMethods
    {
        /// <summary>
        /// Function used to logon with the user
        /// </summary>
        /// <param Name="lpszUserName">User Name</param>
        /// <param Name="lpszDomain">Domain</param>
        /// <param Name="lpszPassword">Password</param>
        /// <param Name="dwLogonType">Type of logon</param>
        /// <param Name="dwLogonProvider">Logon Provider</param>
        /// <param Name="phToken">User Identity token</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(
        string lpszUserName,       // represents the user name
        string lpszDomain,         // represents the domain name
        string lpszPassword,       // represents the password
        int dwLogonType,           // represents the logon type
        int dwLogonProvider,       // represents the logon provider
        ref nint phToken);          // receives a token representing the user

        /// <summary>
        /// Function used to duplicate the user identity token  based on the it's impersonation level
        /// </summary>
        /// <param Name="hToken">user identity token</param>
        /// <param Name="impersonationLevel">impersonation level</param>
        /// <param Name="hNewToken">New user identity token</param>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(
        nint hToken,                     // represents the original token
        int impersonationLevel,          // represents the impersonation level
        ref nint hNewToken);             // receives the new token

        /// <summary>
        /// Function Used to revert back to the original token used
        /// </summary>
        /// <returns></returns>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        /// <summary>
        /// function used to close the TOken Handle which allocates memory for the the remote user token
        /// </summary>
        /// <param Name="handle"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(nint handle);
    }
}
