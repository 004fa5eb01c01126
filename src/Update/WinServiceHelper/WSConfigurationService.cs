/*
 * Changes the logon account and password of a Windows service. ChangeServiceAccountInfo first
 * tries the Service Control Manager through advapi32 P/Invoke. Only if that returns false does it
 * fall back to the WMI Win32_Service Change method. Both paths report errors to the static _Log
 * and return false instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;

namespace Update.WinServiceHelper
{
    public class WSConfigurationService
    {
        /// <summary>
        /// CharSet.Unicode binds this to the wide-character ChangeServiceConfigW entry point.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool ChangeServiceConfig(
              IntPtr hService,
              uint nServiceType,
              uint nStartType,
              uint nErrorControl,
              string lpBinaryPathName,
              string lpLoadOrderGroup,
              IntPtr lpdwTagId,
              [In] char[] lpDependencies,
              string lpServiceStartName,
              string lpPassword,
              string lpDisplayName);

        /// <summary>
        /// CharSet.Auto resolves to Unicode on current Windows, matching the other imports.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr OpenService(
            IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(
            string machineName,
            string databaseName,
            uint dwAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Full access on the Service Control Manager normally needs an elevated process; without
        /// it OpenSCManager returns zero and the WMI fallback runs.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 0xf003f;
        /// <summary>
        /// Tells ChangeServiceConfig to keep the existing value of a numeric setting.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xffffffff;
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;

        /// <summary>
        /// Must be assigned before ChangeServiceAccountInfo is called, because its first line
        /// dereferences it outside any try block.
        /// </summary>
        public static Fennotra.WebserverSetup.Shared.Services.Log.ILog _Log;
        public static bool ChangeServiceAccountInfo(string serviceName, string username, string password)
        {
            _Log.Write("Changing Service AccountInfo....");

            if(ChangeServiceAccountInfo_Win32(serviceName, username, password) == true)
            {
                return true;
            }

            try
            {
                // Backslashes and single quotes are escaped to fit inside the quoted WMI object
                // path; for example, O'Svc becomes O\'Svc. A null name becomes an empty string.
                string escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementPath managementPath = new ManagementPath("Win32_Service.Name='" + escapedServiceName + "'");
                using (ManagementObject service = new ManagementObject(managementPath))
                {

                    // Change takes eleven parameters in order. Only the seventh (StartName) and
                    // eighth (StartPassword) are set; null leaves the others unchanged.
                    object[] args = new object[] { null, null, null, null, null, null, username, password, null, null, null };

                    // Zero means success; any other value is a WMI status code and is logged
                    // as-is.
                    UInt32 result = (UInt32)service.InvokeMethod("Change", args);
                    if (result == 0)
                    {
                        _Log.Write("Service account information changed successfully");
                        return true;
                    }
                    else
                    {
                        _Log.Write("Failed to change Service account information");
                        _Log.Write("Error code: " + result);
                        return false;
                    }

                }
            }
            catch (Exception e)
            {
                _Log.Write("Service account information changed with error:" + e.ToString());
                return false;
            }

        }
        
        /// <summary>
        /// Any failure, including a zero handle from either open call, is turned into a logged
        /// false so the caller can fall back to WMI. The handles opened here are closed before it
        /// returns.
        /// </summary>
        private static bool ChangeServiceAccountInfo_Win32(string serviceName, string username, string password)
        {
            // Both handles start at zero so the finally block can tell which ones were actually
            // opened.
            IntPtr scManager = IntPtr.Zero;
            IntPtr hService = IntPtr.Zero;
            try
            {
                _Log.Write("Changing Service AccountInfo using Win 32....");

                // Null machine and database names open the Service Control Manager on the local
                // machine with its default database.
                scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

                if (scManager == IntPtr.Zero)
                {
                    throw new ExternalException("Open Service Manager Error");
                }

                hService = OpenService(scManager, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

                if (hService == IntPtr.Zero)
                {
                    throw new ExternalException("Open Service Error");
                }

                // SERVICE_NO_CHANGE for the three numeric settings and null for the string ones
                // keep those settings, so only the start name and password change.
                if (ChangeServiceConfig(
                            hService,
                            SERVICE_NO_CHANGE,
                            SERVICE_NO_CHANGE,
                            SERVICE_NO_CHANGE,
                            null,
                            null,
                            IntPtr.Zero,
                            null,
                            username,
                            password,
                            null) == false)
                {
                    // The last error is read straight after the failing call, before other interop
                    // can overwrite it; Win32Exception turns the code into readable text for the
                    // log.
                    Win32Exception ex = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new ExternalException("Could not change user account and password: " + ex.Message);
                }
                _Log.Write("Service account information changed successfully using Win 32");
                return true;

            }
            catch (Exception e)
            {
                _Log.Write("Win 32 Service account information changed with error:" + e.ToString());
                return false;
            }
            finally
            {
                // The service handle is closed before the manager handle it was opened from.
                if (hService != IntPtr.Zero) CloseServiceHandle(hService);
                if (scManager != IntPtr.Zero) CloseServiceHandle(scManager);
            }

        }
    }
}
