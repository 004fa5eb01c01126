/*
 * Protects stored passwords with DPAPI bound to this machine, and checks Windows accounts by a
 * real logon through advapi32. Both account checks go through RunAs. RunAs logs the account on,
 * passes the resulting identity to an action, and maps logon failure, any exception, or success to
 * one of three VariableName.WinAccountMessage strings. Errors are logged and never thrown to the
 * caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Protects the ServiceData.cfg passwords with DPAPI for this machine, and checks Windows
    /// accounts by logging them on. The checks answer with the VariableName.WinAccountMessage
    /// texts.
    /// </summary>
    public class UserAccountService : IUserAccountService
    {
        /// <summary>
        /// These values are passed to LogonUser as the logon type and the logon provider.
        /// </summary>
        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the logon failure code after the call
        /// returns.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private readonly ILog _log;

        public UserAccountService(ILog log)
        {
            _log = log;
        }

        public string EncryptPassword(string password)
        {
            // Null and empty both give an empty string, and DecryptPassword maps empty back to
            // empty, so an unset password round-trips unchanged.
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            // LocalMachine scope binds the value to this machine rather than to the current user.
            // No extra entropy is used, so Unprotect passes null as well.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
            // Base64 turns the protected bytes into text that can be stored.
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// A value that does not decrypt is logged and gives an empty password.
        /// </summary>
        public string DecryptPassword(string encryptedPassword)
        {
            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return string.Empty;
            }
            try
            {
                // Text that is not Base64 throws FormatException. A value protected on another
                // machine fails to unprotect. Both fall to the catch below.
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedPassword), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                _log.Write("Error to decrypt password: " + ex.Message);
                return string.Empty;
            }
        }

        public string ValidateWindowsAccount(string userName, string password)
        {
            // The empty action makes this a plain logon check: success means LogonUser accepted
            // the credentials.
            return RunAs(userName, password, identity => { });
        }

        /// <summary>
        /// Lists the folder as the given account, so a folder that account cannot read fails.
        /// </summary>
        public string ValidateFolderAccess(string userName, string password, string folder)
        {
            return RunAs(userName, password, identity =>
            {
                // Disposing the impersonation context returns the thread to its own identity, even
                // when the listing throws.
                using (identity.Impersonate())
                {
                    // Throws when the account cannot list the folder; RunAs's catch then returns
                    // FailedToValidate.
                    Directory.GetFileSystemEntries(folder);
                }
            });
        }

        /// <summary>
        /// Accepts "DOMAIN\user", "user@domain" or a local "user".
        /// </summary>
        private string RunAs(string userName, string password, Action<WindowsIdentity> action)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                // "." makes LogonUser use the local account database.
                string domain = ".";
                string user = userName ?? string.Empty;
                // "CORP\svc" splits at the first backslash into domain "CORP" and user "svc".
                int slash = user.IndexOf('\\');
                if (slash >= 0)
                {
                    domain = user.Substring(0, slash);
                    user = user.Substring(slash + 1);
                }
                else if (user.Contains("@"))
                {
                    domain = null;
                }
                // A refused logon returns NotValidateAccount without throwing; only exceptions
                // lead to FailedToValidate.
                if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK_CLEARTEXT, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    _log.Write($"Logon of {userName} failed with error {Marshal.GetLastWin32Error()}");
                    return VariableName.WinAccountMessage.NotValidateAccount;
                }
                using (var identity = new WindowsIdentity(token))
                {
                    action(identity);
                }
                return VariableName.WinAccountMessage.UserValid;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to validate the account {userName}: {ex.Message}");
                return VariableName.WinAccountMessage.FailedToValidate;
            }
            finally
            {
                // The token is closed on every path once LogonUser has set it, including when the
                // action throws.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }
    }
}
