/*
 * Changes the logon account of an installed Windows service through the advapi32 service control
 * manager functions. It connects to the manager, opens the named service with change-configuration
 * access, calls ChangeServiceConfig with only the account and password set, and closes both
 * handles. Each failing call becomes a Win32Exception that carries the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SSOAgentWindowsUI.Utilities
{
    public sealed class ServiceHelper
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CloseServiceHandle(IntPtr hSCObject);

        const uint SC_MANAGER_CONNECT = 0x0001;
        const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// ChangeServiceConfig reads this all-ones value, passed as service type, start type and
        /// error control, as keeping the current setting.
        /// </summary>
        const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        //Sets the account and password the windows service logs on with; other settings are left unchanged.
        public static void SetWindowsServiceCreds(string serviceName, string user, string password)
        {
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Starts as IntPtr.Zero so the finally block can tell whether OpenService succeeded
            // before it closes the handle.
            IntPtr service = IntPtr.Zero;
            try
            {
                service = OpenService(scManager, serviceName, SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Null strings for binary path, load order group, dependencies and display name,
                // together with IntPtr.Zero for the tag, leave those settings as they are too.
                if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, user, password, null))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (service != IntPtr.Zero)
                {
                    CloseServiceHandle(service);
                }

                // The manager handle is opened before the try, so it is closed here whether
                // OpenService or ChangeServiceConfig succeeded or threw.
                CloseServiceHandle(scManager);
            }
        }
    }
}
