/*
 * Defines 64-bit flags that select which VM, host, datastore, datacenter, cluster and vApp
 * properties to gather, combined with bitwise OR. The bits fall into five disjoint ranges, each
 * with its own mask, so ANDing a request with a mask picks out one group. The masks cover bits
 * 0-15, 16-31, 32-43, 44-55 and 56-63, so their OR equals VM_PROP_ALL, which therefore also sets
 * both special flags; MIN_VM_PROPS sets no bit.
 */
using System;
using System.ServiceModel;
using System.Net.Security;

namespace VMInfoPropFlags
{
    public struct S_VM_PROP
    { 
        //Data type to pass VM property flags
        
        // minimal VM properties
        public const UInt64 MIN_VM_PROPS = 0x0000000000000000UL;

        // Add all properties.
        public const UInt64 VM_PROP_ALL = 0xFFFFFFFFFFFFFFFFUL; //Any new property addition should be done before this line and corresponding flag modification

        /// <summary>
        /// Example: VM_PROP_VM_DISK_LIST | VM_PROP_HOST_DS_LIST is 0x0000000002000010; ANDing it
        /// with this mask leaves 0x10, and with VM_PROP_ALL_HOST leaves 0x02000000.
        /// </summary>
        public const UInt64 VM_PROP_ALL_VM = 0x000000000000FFFFUL;
        public const UInt64 VM_PROP_ALL_HOST = 0x00000000FFFF0000UL;
        public const UInt64 VM_PROP_ALL_DS = 0x00000FFF00000000UL;
        public const UInt64 VM_PROP_ALL_OTHER = 0x00FFF00000000000UL;
        public const UInt64 VM_PROP_ALL_SPECIAL = 0xFF00000000000000UL;


        // VM properties should start from here.
        public const UInt64 VM_PROP_VM_HOST_INFO = 0x0000000000000001UL;
        /// <summary>
        /// VM flags use bits 0 to 13, leaving bits 14 and 15 of the VM mask free.
        /// </summary>
        public const UInt64 VM_PROP_VM_GUEST_INFO = 0x0000000000000002UL;
        public const UInt64 VM_PROP_VM_CFG_FILE = 0x0000000000000004UL;
        public const UInt64 VM_PROP_VM_SNAPSHOT_LIST = 0x0000000000000008UL;
        public const UInt64 VM_PROP_VM_DISK_LIST = 0x0000000000000010UL;
        public const UInt64 VM_PROP_VM_NW_LIST = 0x0000000000000020UL;
        public const UInt64 VM_PROP_VM_HOSTDATACENTER = 0x0000000000000040UL;
        public const UInt64 VM_PROP_VM_REPLICATION_INFO = 0x0000000000000080UL;
        public const UInt64 VM_PROP_VM_DISK_LIST_ADVANCED = 0x0000000000000100UL;
        public const UInt64 VM_PROP_VM_STUB_STATE = 0x0000000000000200UL;
        public const UInt64 VM_PROP_VM_DS_FILE_LIST = 0x0000000000000400UL;
        public const UInt64 VM_PROP_VM_POWER_OFF_TIME = 0x0000000000000800UL;
        public const UInt64 VM_PROP_VM_OWNER_INFO = 0x0000000000001000UL;
        public const UInt64 VM_PROP_VM_ATTRIBUTES = 0x0000000000002000UL;

        // VM host properties.
        public const UInt64 VM_PROP_HOST_KEY_PAIR_LIST = 0x0000000000800000UL;
        /// <summary>
        /// Host flags begin at bit 23, so bits 16 to 22 of the host mask are unused.
        /// </summary>
        public const UInt64 VM_PROP_HOST_RP_VM_LIST = 0x0000000001000000UL;
        public const UInt64 VM_PROP_HOST_DS_LIST = 0x0000000002000000UL;
        public const UInt64 VM_PROP_HOST_NW_LIST = 0x0000000004000000UL;
        public const UInt64 VM_PROP_HOST_ADAP_INFO = 0x0000000008000000UL;
        public const UInt64 VM_PROP_HOST_RSC_POOL_INFO = 0x0000000010000000UL;
        public const UInt64 VM_PROP_HOST_VM_LIST = 0x0000000020000000UL;
        public const UInt64 VM_PROP_HOST_REPLICATION_INFO = 0x0000000040000000UL;
        public const UInt64 VM_PROP_HOST_NW_ADAP_INFO = 0x0000000080000000UL;

        // VM datastore properties.
        public const UInt64 VM_PROP_DS_EXTENT_LIST = 0x0000000100000000UL;
        /// <summary>
        /// Datastore flags occupy bits 32 to 34 of the twelve-bit datastore range.
        /// </summary>
        public const UInt64 VM_PROP_DS_ALL_VMS = 0x0000000200000000UL;
        public const UInt64 VM_PROP_DS_VM_LIST = 0x0000000400000000UL;

        // VM vApp properties.
        public const UInt64 VM_PROP_VAPP_VM_LIST = 0x0000100000000000UL;

        //VM datacenter properties
        public const UInt64 VM_PROP_DATACENTER_CLUSTER_LIST = 0x0001000000000000UL;
        /// <summary>
        /// The vApp flag is bit 44, datacenter flags bits 48 and 49, cluster flags bits 52 and 53,
        /// all inside the other-range mask.
        /// </summary>
        public const UInt64 VM_PROP_DATACENTER_DS_LIST = 0x0002000000000000UL;

        // VM cluster properties.
        public const UInt64 VM_PROP_CLUSTER_VM_LIST = 0x0010000000000000UL;
        public const UInt64 VM_PROP_CLUSTER_HOST_LIST = 0x0020000000000000UL;

        // Other flags
        public const UInt64 VM_PROP_INCLUDE_GX_BACKUP = 0x8000000000000000UL;
        /// <summary>
        /// Both special flags sit in the top byte: bit 63 above and bit 62 here.
        /// </summary>
        public const UInt64 VM_PROP_INCLUDE_PUBLIC_TEMPLATES = 0x4000000000000000UL;

    };

}
