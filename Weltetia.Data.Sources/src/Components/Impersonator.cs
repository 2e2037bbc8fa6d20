using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Weltetia.Data.Sources.Components
{
    /// <summary>
    /// Runs the code of a using block as another Windows account (LogonUser), or as the
    /// application pool's own account (RevertToAppPool), and goes back on Dispose. Where there is
    /// no Windows logon (Mono on Linux) the code runs as the process's user.
    /// </summary>
    public class Impersonator : IDisposable
    {
        private WindowsImpersonationContext _context;

        private Impersonator()
        {
        }

        public Impersonator(string userName, string domain, string password)
            : this(userName, domain, password, LogonType.LOGON32_LOGON_NEW_CREDENTIALS, LogonProvider.LOGON32_PROVIDER_WINNT50)
        {
        }

        public Impersonator(string userName, string domain, string password, LogonType logonType, LogonProvider logonProvider)
        {
            if (!HasWindowsLogon)
            {
                return;
            }
            IntPtr token = IntPtr.Zero;
            IntPtr duplicate = IntPtr.Zero;
            try
            {
                if (Win32NativeMethods.LogonUser(userName, domain, password, (int)logonType, (int)logonProvider, ref token) == 0
                    || Win32NativeMethods.DuplicateToken(token, (int)ImpersonationLevel.SecurityImpersonation, ref duplicate) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                _context = new WindowsIdentity(duplicate).Impersonate();
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    Win32NativeMethods.CloseHandle(token);
                }
                if (duplicate != IntPtr.Zero)
                {
                    Win32NativeMethods.CloseHandle(duplicate);
                }
            }
        }

        private static bool HasWindowsLogon
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Stops impersonating the request's user, so the code runs as the application pool's account.
        /// </summary>
        public static Impersonator RevertToAppPool()
        {
            Impersonator impersonator = new Impersonator();
            if (HasWindowsLogon)
            {
                impersonator._context = WindowsIdentity.Impersonate(IntPtr.Zero);
            }
            return impersonator;
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
        }
    }
}
