/*
 * Declares Windows API entry points for signing in as another account and handling the resulting
 * security token. LogonUser obtains a token, DuplicateToken copies it at an impersonation level,
 * RevertToSelf drops impersonation, and CloseHandle releases each handle.
 */
using System;

namespace Weltetia.Data.Sources.Components
{
    internal class Win32NativeMethods
    {
        /// <summary>
        /// Returns nonzero on success and writes the new token into phToken. SetLastError lets
        /// callers read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(
                    string lpszUserName,
                    string lpszDomain,
                    string lpszPassword,
                    int dwLogonType,
                    int dwLogonProvider,
                        ref IntPtr phToken);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken,
                    int impersonationLevel,
                        ref IntPtr hNewToken);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
