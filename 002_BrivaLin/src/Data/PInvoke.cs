using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace BrivaLin.Data
{
    class PInvoke
    {

        public const int ErrorSuccess = 0;

        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000
        }

        /// <summary>
        /// Contains the domain, server, site, and Active Directory information about a domain controller. 
        /// The DsGetDcName function returns this structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DomainControllerInfo
        {
            /// <summary>
            /// Pointer to a null-terminated string that specifies the name of the domain controller. 
            /// This name can be the NetBIOS, DNS, or full computer name.
            /// </summary>
            public string DomainControllerName;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the IP address of the domain controller. 
            /// The string can contain either a Unicode or an OEM address, depending on the setting of the DS_RETURN_FLAT_NAME and DS_RETURN_DNS_NAME flags.
            /// </summary>
            public string DomainControllerAddress;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the IP address of the domain controller. 
            /// The string can contain either a Unicode or an OEM address, depending on the setting of the DS_RETURN_FLAT_NAME and DS_RETURN_DNS_NAME flags.
            /// 
            /// This member contains one of the following values.
            /// 
            /// DS_INET_ADDRESS
            /// The DomainControllerAddress member is an IP address (for example, 172.30.169.88).
            /// 
            /// DS_NETBIOS_ADDRESS
            /// The DomainControllerAddress member is a NetBIOS name. 
            /// </summary>
            public int DomainControllerAddressType;

            /// <summary>
            /// Pointer to a GUID that identifies the domain.
            /// </summary>
            public Guid DomainGuid;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the name of the domain. 
            /// The string can contain either a DNS or a NetBIOS name, 
            /// depending on the setting of the DS_RETURN_FLAT_NAME and DS_RETURN_DNS_NAME flags.
            /// </summary>
            public string DomainName;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the name of the forest that contains the domain.
            /// </summary>
            public string DnsForestName;

            /// <summary>
            /// Pointer to a ULONG that contains a flag for the domain controller hosting the domain. 
            /// 
            /// This member can be one or more of the following values. 
            /// Different domain controllers can return different values.
            /// 
            /// Flag	Meaning
            /// DS_DNS_CONTROLLER_FLAG	DomainControllerName is a DNS name.
            /// DS_DNS_DOMAIN_FLAG	DomainName is a DNS name.
            /// DS_DNS_FOREST_FLAG	 DnsForestName is a DNS name.
            /// DS_DS_FLAG	The DC hosting the domain is running AD DS.
            /// DS_GOOD_TIMESERV_FLAG	The DC hosting the domain is running the Windows Time service and is a reliable timeserver.
            /// DS_KDC_FLAG	The DC hosting the domain is running the Kerberos key distribution center service.
            /// DS_PDC_FLAG	The DC hosting the domain is the PDC of its domain.
            /// DS_TIMESERV_FLAG	The DC hosting the domain is running the Windows Time service. 
            /// DS_WRITABLE_FLAG	The DC hosting the domain hosts a writable directory service.
            /// </summary>
            public int Flags;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the name of the site that the domain controller is in.
            /// </summary>
            public string DcSiteName;

            /// <summary>
            /// Pointer to a null-terminated string that specifies the name of the site that the client computer is in.
            /// </summary>
            public string ClientSiteName;
        }

        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(
                [In] string server,
                out IntPtr domain,
                out NetJoinStatus status);

        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree([In] IntPtr Buffer);

        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int DsGetDcName(
                [In] string computerName,
                [In] string domainName,
                [In] IntPtr domainGuid,
                [In] string siteName,
                [In] DSGETDCNAME_FLAGS flags,
                out IntPtr domainControllerInfo);
    }       
}
