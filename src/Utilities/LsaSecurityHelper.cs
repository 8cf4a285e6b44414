/*
 * Grants the log on as a service right to a named account through the Local Security Authority. It
 * opens the local policy, resolves the account name to a SID with two LookupAccountName calls,
 * adds the right, then closes the policy handle and frees the SID buffer. Each failed step returns
 * false after releasing whatever it had acquired, and true means the right was added.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;

namespace SSOAgentWindowsUI.Utilities
{
    public sealed class LsaSecurityHelper
    {        
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        internal static extern uint LsaOpenPolicy(LSA_UNICODE_STRING[] SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int AccessMask, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, int CountOfRights);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool LookupAccountName(string lpSystemName, string lpAccountName, IntPtr Sid, ref Int32 cbSid, StringBuilder lpReferenceDomainName, ref Int32 cchReferencedDomainName, out Int32 peUse);

        [DllImport("advapi32.dll")]
        internal static extern int LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll")]
        internal static extern uint LsaNtStatusToWinError(uint status);

        /// <summary>
        /// Access mask requested from LsaOpenPolicy; the handle it yields is needed to add account
        /// rights.
        /// </summary>
        const int POLICY_ALL_ACCESS = 0x00F0FFF;
        const int ERROR_INSUFFICIENT_BUFFER = 122; 

        //The method adds a specified account right to the specified account.
        public static bool AddAccountRights(string user)
        {
            // pointer an size for the SID
            IntPtr sid = IntPtr.Zero;
            // Zero sizes make the first LookupAccountName call fail and report the buffer sizes it
            // needs.
            int sidSize = 0;

            // StringBuilder and size for the domain name
            StringBuilder domainName = new StringBuilder();
            int nameSize = 0;

            // account-type variable for lookup
            int accountType = 0;

            //Name of the machine to execute
            LSA_UNICODE_STRING[] systemName = null;

            //Object that is passed to the policy. (Pass this as null.)
            LSA_OBJECT_ATTRIBUTES objectAttributes;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.ObjectName = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;
            // Length must hold the structure size, and the other fields stay zero, as
            // LsaOpenPolicy expects.
            objectAttributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));

            //Policy handle
            IntPtr policyHandle = IntPtr.Zero;

            //Privilege
            string privilege = "SeServiceLogonRight";

            //Open the policy with the appropriate rights.
            uint ntsResult = LsaOpenPolicy(systemName, ref objectAttributes, POLICY_ALL_ACCESS, out policyHandle);

            // A nonzero NTSTATUS means failure; nothing has been allocated yet, so returning is
            // all that is needed.
            if (ntsResult != 0)
            {
                return false;
            }

            // do lookup to get: sid-size, domainName-size, and accountType
            LookupAccountName(null, user, sid, ref sidSize, domainName, ref nameSize, out accountType);
            // The sizing call is expected to fail with ERROR_INSUFFICIENT_BUFFER; any other
            // result, such as an unknown account, ends the method after closing the policy.
            int ret = Marshal.GetLastWin32Error();

            if (ret == ERROR_INSUFFICIENT_BUFFER) 
            {
                // Unmanaged memory of the reported SID size; every later path frees it.
                sid = Marshal.AllocHGlobal(sidSize);
                domainName.EnsureCapacity(nameSize);

                // do actual lookup 
                if (!LookupAccountName(null, user, sid, ref sidSize, domainName, ref nameSize, out accountType))
                {
                    LsaClose(policyHandle);
                    Marshal.FreeHGlobal(sid);
                    return false;
                }
            }
            else 
            {
                LsaClose(policyHandle);
                return false;
            }

            // pointer for LsaAddAccountRights()
            LSA_UNICODE_STRING[] UserRights = new LSA_UNICODE_STRING[1];
            // Lengths are in bytes at two per UTF-16 character, with MaximumLength adding the
            // terminator: the 19-character privilege name gives Length 38 and MaximumLength 40.
            UserRights[0] = new LSA_UNICODE_STRING { Buffer = privilege,  Length = (ushort)(privilege.Length * 2), MaximumLength = (ushort)((privilege.Length + 1) * 2) };

            // The count of 1 matches the single entry in UserRights.
            ntsResult = LsaAddAccountRights(policyHandle, sid, UserRights, 1);

            // The handle and SID are released before the status is checked, so both outcomes free
            // them.
            LsaClose(policyHandle);
            Marshal.FreeHGlobal(sid);

            // handle error 
            if (ntsResult != 0)
            {
                ntsResult = LsaNtStatusToWinError(ntsResult);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Mirrors the native counted string layout; Buffer is marshaled as a pointer to a UTF-16
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Buffer;
    }

    /// <summary>
    /// Sequential layout keeps the native field order; only Length is set to nonzero here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }
}
