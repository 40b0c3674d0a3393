/*
 * Switches the current thread to another Windows account. Impersonate logs the user on with a
 * password and then impersonates the returned token until Revert undoes it and closes the token.
 * Only one impersonation is held at a time, because Impersonate reverts any earlier one first. The
 * finalizer also reverts.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using nsoftware.Sys.Internal.Public;

namespace Sftp
{
	/// <summary>
	/// Impersonation of a user. Allows to execute code under another
	/// user context.
	/// </summary>    
	class WindowsImpersonator
	{
		// constants used in PInvoke calls

		internal const int ProviderDefault = 0;
		internal const int LogonInteractive = 2;
		internal const int LogonNetwork = 3;        

		// PInvoke declarations
        
        [DllImport("advapi32.dll", EntryPoint="DuplicateToken", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern bool DuplicateToken(IntPtr hToken, int seImpersonationLevel, out IntPtr hNewToken);

        [DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto)]
		internal static extern bool CloseHandle(IntPtr handle);
        
        [DllImport("advapi32.dll", EntryPoint="LogonUser", SetLastError=true)]
        public static extern bool LogonUser(string userName,
                                            string domain,
                                            string password, 
                                            int logonType, 
                                            int logonProvider, 
                                            out IntPtr token);
        
		private WindowsImpersonationContext _context;
		private IntPtr _token = IntPtr.Zero;

		/// <summary>
		/// Destructor. Revert to self.
		/// </summary>
		~WindowsImpersonator()
		{
            Revert();
		}

		internal void Impersonate(string username, string password)
		{
            // Drops any earlier context and token before the new logon overwrites _token.
            Revert();

            string domain = "";
            // A name of the form DOMAIN\name is split at the first backslash; without a backslash
            // the domain stays empty.
            int slash = username.IndexOf("\\");

            if (slash > -1)
            {
                domain = username.Substring(0, slash);
                username = username.Substring(slash + 1);
            }

			// Uses the network logon type. The return value is ignored, and failure is detected by
			// a zero token instead.
			LogonUser (username, domain, password, LogonNetwork, ProviderDefault, out _token);

			if (_token == IntPtr.Zero)
            {
               throw new CSystemException();
            }
         
			_context = WindowsIdentity.Impersonate(_token);
		}

		internal void Revert()
		{
			if (_context != null)
			{
				// The impersonation is undone before its token is closed.
				_context.Undo();
				_context = null;
			}
			
			if (_token != IntPtr.Zero)
			{
				CloseHandle(_token);
				_token = IntPtr.Zero;
			}
		}
	}
}
