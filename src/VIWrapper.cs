/*
 * Declares the shared data shapes of the wrapper library. Enums cover inventory node kinds, guest
 * file kinds, IO filter states and VM file kinds. Flag and property-bit enums follow, several
 * copying their values from VMInfoPropFlags.S_VM_PROP so both name the same bits, along with
 * integer result constants in which 1 means success. Plain structs describe clusters, datacenters,
 * datastores, disks, hosts, networks and resource pools. The structs nest through List fields,
 * such as a host holding its VMs, datastores and adapters, and SInventoryInfoLib and
 * SResourcePoolInfoLib form trees through lists of their own type. Since they are structs, copies
 * share those lists, and a default instance has every list null.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.IO;
using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper
{
    /// <summary>
    /// Standard event-handler shape, with the sender first and ConnectionEventArgs carrying the
    /// event data.
    /// </summary>
    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);

    public enum EInventoryTypeLib
    {
        /// <summary>
        /// Unknown = 0 makes it the value of any unset type field, such as the type in a default
        /// SInventoryInfoLib.
        /// </summary>
        Unknown = 0,
        Root,
        Datacenter,
        Folder,
        Cluster,
        Host,
        ResourcePool,
        VApp,
        VM,
        Datastore,
        DatastoreCluster,
        ClusterSharedVolumes, // Cluster Shared Volume
        LocalDisk,
        ClusterDisk,
        FileServer,
        SMBShare,
        TypesFolder,  // folder that cannot be converted
        VMFolder,  // Virtual Machine folder
        ServerFolder,  // ESX Server folder
        TemplateFolder,
        StorageRepositoryFolder,  // datastore folder
        VAppFolder,  // vApp folder
        DataCenterFolder,
        ClusterFolder, 
        Tag,
        TagCategory,
        /// <summary>
        /// Last is 26, one past TagCategory. Inserting a member anywhere before it renumbers it and
        /// every member after the insertion point.
        /// </summary>
        Last
    };

    public enum EGuestFileTypeLib
    {
        /// <summary>
        /// Unknown is 0, the value of SGuestFileLib.type when it is not set.
        /// </summary>
        Unknown = 0,
        Directory,
        File,
        Symlink,
        Other
    };

    public enum EIOFilterState
    {
        Unknown = 0,
        /// <summary>
        /// Install is 1 and Uninstall is 2, while Unknown (0) is the default of
        /// SIOFilterResultLib.eFilterState.
        /// </summary>
        Install,
        Uninstall
    };

    public enum EIOFilterInstallStatus
    {
        /// <summary>
        /// Success is 0 and the errors count up from 1, the reverse of the 1-for-success constants
        /// below.
        /// </summary>
        IO_FILTER_ERR_SUCCESS = 0,
        IO_FILTER_ERR_CAPABILITY_IDS_UNAVAILABLE,
        IO_FILTER_ERR_HOST_ISSUES,
        IO_FILTER_ERR_UNKNOWN
    };

    public enum EVMFileTypeLib
    {
        /// <summary>
        /// otherFile is 0, so an unset file type reads as other; diskFile is 5.
        /// </summary>
        otherFile = 0,
        configFile,
        logFile,
        nvramFile,
        snapshotFile,
        diskFile,
        swapFile,
        suspendFile
    };

    /// <summary>
    /// Results of the VMUtils calls that VMInventory checks: 1 for success, 0 for failure.
    /// </summary>
    public static class SvcErrorLib
    {
        public const int SERVICE_ERROR = 0;
        public const int SERVICE_NO_ERROR = 1;
    };

    /// <summary>
    /// Bits of SInventoryInfoLib.flags for a VM node; EInventoryInfoFlags shares the same field.
    /// </summary>
    public enum EVMInfoFlags
    {
        /// <summary>
        /// Bits combine by OR: a powered-on template is 0x1 | 0x2 = 3.
        /// </summary>
        Template = 0x1,
        PoweredOn = 0x2
    };

    public enum EInventoryInfoFlags
    {
        /// <summary>
        /// 0x4 lies above both EVMInfoFlags bits, so one flags value can carry both enums at once,
        /// for example 0x2 | 0x4 = 6.
        /// </summary>
        InMaintenanceMode = 0x4
    };

    /// <summary>
    /// Fault tolerance role of a VM (ftInfo.role): 1 is the primary, 2 the secondary.
    /// </summary>
    public enum EFaultToleranceRole
    {
        Primary = 1,
        Secondary = 2
    };

    /// <summary>
    /// Inventory bits of the nBasicPropFlags space (VMInfoPropFlags.S_VM_PROP), on bits no other flag uses.
    /// </summary>
    public enum EInventoryPropertiesLib : ulong
    {
        /// <summary>
        /// 0x0000000800000000 is bit 35 (2^35) and 0x0000200000000000 is bit 45 (2^45). Both lie
        /// beyond 32 bits, which is why the ulong base type is needed.
        /// </summary>
        BASIC_PROP_IPFILTER_UPPER_DSNAME = 0x0000000800000000UL,
        BASIC_PROP_PORT_KEYS = 0x0000200000000000UL
    };

    /// <summary>
    /// VM property bits of the nBasicPropFlags space (VMInfoPropFlags.S_VM_PROP).
    /// </summary>
    public enum EVMInfoBasicPropFlagsLib : ulong
    {
        /// <summary>
        /// Each member is defined as the S_VM_PROP constant, so casting it to ulong gives the same
        /// mask and the two cannot drift apart.
        /// </summary>
        eVMInfoBasic_SnapShortInfo = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_SNAPSHOT_LIST,
        eVMInfoBasic_Disks = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_DISK_LIST,
        eVMInfoBasic_Extended_Data = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_DISK_LIST_ADVANCED,
        eVMInfoBasic_VMMoRef = VMInfoPropFlags.S_VM_PROP.VM_PROP_CLUSTER_VM_LIST,
        eVMInfoBasic_Host_Info = VMInfoPropFlags.S_VM_PROP.VM_PROP_CLUSTER_HOST_LIST
    };

    /// <summary>
    /// SVMInfoLib.poweredState holds (int)VirtualMachinePowerState.
    /// </summary>
    public static class EVMPowerStatusLib
    {
        public const int VM_Powered_On = (int)VirtualMachinePowerState.poweredOn;
    };

    /// <summary>
    /// SVMInfoLib.faultToleranceState holds (int)VirtualMachineFaultToleranceState.
    /// </summary>
    public static class FaultToleranceState
    {
        public const int notConfigured = (int)VirtualMachineFaultToleranceState.notConfigured;
    };

    /// <summary>
    /// Managed object types, used by name as a moref type.
    /// </summary>
    public enum EMObjTypeV1
    {
        /// <summary>
        /// VirtualMachine is 0. Since the member name serves as the moref type, ToString() gives
        /// the type string, and renaming a member changes that string.
        /// </summary>
        VirtualMachine,
        VirtualMachineSnapshot
    };

    public enum Tribool
    {
        /// <summary>
        /// False = 0 is also what an unset field of this type holds.
        /// </summary>
        False = 0,
        True = 1
    };

    public static class VixConstants
    {
        public const int VIX_FALSE = 0;
        public const int VIX_TRUE = 1;
        /// <summary>
        /// VIX_TRUE and VIX_SUCCESS are both 1, so a success result and a true flag cannot be told
        /// apart by value.
        /// </summary>
        public const int VIX_SUCCESS = 1;
    };

    public static class VimConstants_All
    {
        /// <summary>
        /// These follow the same 0-failure, 1-success convention as SvcErrorLib.
        /// </summary>
        public const int FAILURE = 0;
        public const int SUCCESS = 1;

        /// <summary>
        /// Bits of the nBasicPropFlags space (VMInfoPropFlags.S_VM_PROP).
        /// </summary>
        public enum DataFlags : ulong
        {
            /// <summary>
            /// Each member takes its value from S_VM_PROP, so flags built from this enum test
            /// against the same mask bits as the library's own constants.
            /// </summary>
            VM_INFO_BASIC_DATA = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_HOST_INFO,
            VM_INFO_GUEST_INFO = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_GUEST_INFO,
            VM_INFO_BASIC_PATH_INFO = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_CFG_FILE,
            VM_INFO_NETWORK = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_NW_LIST,
            VM_INFO_BASIC_DATA_POWERSTATETIME = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_POWER_OFF_TIME,
            VM_INFO_BASIC_OWNERS = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_OWNER_INFO,
            VM_INFO_BASIC_ATTRIBUTES = VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_ATTRIBUTES,
            VM_INFO_NETWORK_FULL = VMInfoPropFlags.S_VM_PROP.VM_PROP_HOST_NW_LIST,
            DATASTORE_INFO_ADAPTER = VMInfoPropFlags.S_VM_PROP.VM_PROP_HOST_ADAP_INFO,
            VM_INFO_BASIC_FULL_LIST = VMInfoPropFlags.S_VM_PROP.VM_PROP_HOST_VM_LIST
        };
    };

    public struct SClusterInfoLib
    {
        /// <summary>
        /// Both list fields are null in a default instance, so whoever fills the struct must create
        /// them before adding to them.
        /// </summary>
        public string strClusterName;
        public string strClusterMoref;
        public List<SVMInfoLib> vmInfoList;
        public List<SHostInfoLib> hostInfoList;
    };

    public struct SDataCenterInfoLib
    {
        /// <summary>
        /// moRef and strMoRef are separate fields, and nothing keeps them in step.
        /// </summary>
        public ManagedObjectReference moRef;
        public string strMoRef;
        public string strName;
        public List<SVMInfoLib> vmInfoList;
    };

    public struct SDatastoreInfoLib
    {
        public ManagedObjectReference dsMoref;
        public string strMoref;
        public bool accessible;
        public string strDataStoreName;
        public string strDataStoreType;
        public string strDataStoreUUID;
        public string strDatastorePath;
        /// <summary>
        /// long holds values past int's 2,147,483,647 limit.
        /// </summary>
        public long i64TotalSize;
        public long i64FreeSpace;
        public List<SVMInfoLib> vmInfoList;
        public List<SSCSILUNInfoLib> extentsInfoList;
        public List<string> extentsList;
        public int blockSizeMB;
        public bool isShared;
    };

    public struct SDiskBlockMapExtentLib
    {
        public long length;
        public long logicalStart;
        public long physicalStart;
    };

    public struct SDiskBlockMapInfoLib
    {
        public string element;
        public List<SDiskBlockMapExtentLib> MapAreaList;
    };

    public struct SDiskChangeExtentLib
    {
        public long llStart;
        public long llLength;
    };

    public struct SDiskChangeInfoLib
    {
        public long llStartOffset;
        public long llLength;
        public List<SDiskChangeExtentLib> changedAreaList;
    };

    public struct SDiskControllerLib
    {
        public string strControllerType;
        public string strScsiControllerType;
        public int nControllerBusNumber;
        public int key;
        public int unitNumber;
        public bool sharedBus;
        /// <summary>
        /// This list is null until assigned, even when the other fields are set.
        /// </summary>
        public List<int> allocatedUnitNumberList;
    };

    public struct SDiskLib
    {
        public string strFileName;
        public string strParentFileName;
        public long llMaxSizeInBytes;
        public long llCurrSizeInBytes;
        public string strParentNameForMultidatastore;
        public int nSplit;
        public int nFlat;
        public int nRawDeviceMap;
        public int nRDMCompatMode;
        public int nIndependentMode;
        public int nPersistentMode;
        public string strUUID;
        public string strChangeId;
        public int nDeviceKey;
        public string strControllerType;
        public string strScsiControllerType;
        public int nControllerBusNumber;
        public int nUnitNumber;
        public string strLabel;
        public int nDatastoreType;
        public string strDataStoreName;
        public int nThinProvisioned;
        public int nEagerZero;
        public int nCDRomDevice;
        public string strVMFSPath;
        public List<string> parentDiskFiles;
        public string strLUNUUID;
        public string vmStoragePolicyName;
        public string vmStoragePolicyId;
    };

    public struct SDiskTotalBlockInfoLib
    {
        public long totalsize;
        public List<SDiskBlockMapInfoLib> TotalMapAreaList;
    };

    public struct SFileLayoutLib
    {
        public List<SDiskLib> diskList;
        public List<SSnapshotLib> snapshotList;
        public List<SVMFileLib> fileList;
    };

    public struct SGuestFileLib
    {
        public string name;
        public long size;
        public EGuestFileTypeLib type;
        /// <summary>
        /// DateTime fields that are never assigned hold DateTime.MinValue.
        /// </summary>
        public DateTime modifiedTime;
        public DateTime accessTime;
        public DateTime createTime;
        public int unixUserId;
        public int unixGroupId;
        public int unixMode;
    };

    public struct SGuestOSInfoLib
    {
        public string fullName;
        public string guestID;
        public string recommendedSCSIController;
        public string recommendedEthernetCard;
    };

    public struct SHostInfoLib
    {
        /// <summary>
        /// The ManagedObjectReference and string moref forms are separate fields, as are
        /// clusterMoref and strClusterMoref, and nothing ties either pair together.
        /// </summary>
        public ManagedObjectReference moRef;
        public string strMoRef;
        public string strHostName;
        public string strHostDatacenter;
        public string strHostDatacenterMoRef;
        public string strHostDatacenterPath;
        public string strVMFolderPath;
        public string strResourcePool;
        public List<SVMInfoLib> vmInfoList;
        public List<SDatastoreInfoLib> datastoreList;
        public List<SNetworkInfoLib> nwList;
        public int connectionState;
        public bool maintenanceMode;
        public int numVMAndTemplates;
        public string version;
        public string fullVersion;
        public List<SHostStorageAdapterInfoLib> storageAdapterList;
        public List<SHostNetworkAdapterInfoLib> physicalNetAdapterList;
        public List<SHostNetworkAdapterInfoLib> virtualNetAdapterList;
        public string manufacturer;
        public string model;
        public bool bClustered;
        public bool faultToleranceEnabled;
        public string clusterName;
        public string strClusterMoref;
        public ManagedObjectReference clusterMoref;
        public string faultDomain;
        public int logicalProcessors;
        public int processorSockets;
        public int cpuTotalMhz;
        public int cpuUsedMhz;
        public int coresPerSocket;
        public long memoryTotalBytes;
        public long memoryUsedMBytes;
    };

    public struct SHostNetworkAdapterInfoLib
    {
        public string device;
        public string configured;
        public string switchedType; // Standard or Distributed
        public string portGroup;
        public string macAddress;
        public string ipAddress;
        public string subnetMask;
        public bool wakeOnLANSupported;
        public int speed;
    };

    public struct SHostStorageAdapterInfoLib
    {
        public string strAdapterType;
        public string strRemoteHost;
        public string strRemotePath;
        public string strIscsiAlias;
        public string strIscsiName;
        public string strnodeWorldWideName;
        public string strportWorldWideName;
    };

    public struct SInventoryInfoLib
    {
        public string strName;
        public string strGUID;
        public EInventoryTypeLib type;
        public ManagedObjectReference moref;
        public int flags;
        /// <summary>
        /// A struct cannot contain itself directly, but a List of itself is a reference, so the
        /// tree can nest to any depth; a leaf's children may be null.
        /// </summary>
        public List<SInventoryInfoLib> children;
        public string strPath;
    };

    public struct SIOFilterHostResultLib
    {
        public string host;
        /// <summary>
        /// Collects the messages for one host, and is null in a default instance.
        /// </summary>
        public List<string> errStrList;
    };

    public struct SIOFilterResultLib
    {
        public string strId;
        public string capabilityId;
        public string strName;
        public string strVersion;
        public EIOFilterState eFilterState;
        public EIOFilterInstallStatus eFilterInstallStatus;
        public List<SIOFilterHostResultLib> hostStatusList;
    };

    public struct SCustomSpecInfoLib
    {
        public string changeVersion;
        public string description;
        public string lastUpdateTime;
        public string name;
        public string type;
    };

    public struct SMgmtVersionLib
    {
        public string strVersion;
        public string strBuild;
        public string strFullVersion;
    }

    public struct SNetworkInfoLib
    {
        public string strNetworkName;
        public string strNetworkMoref;
    };

    public struct SResourcePoolInfoLib
    {
        public string strResourcePoolName;
        public EInventoryTypeLib type;
        public List<SVMInfoLib> vmInfoList;
        /// <summary>
        /// Pools nest the same way as SInventoryInfoLib children, through a List of this struct.
        /// </summary>
        public List<SResourcePoolInfoLib> childPoolList;
    };

    /// <summary>
    /// Counter ids group by category in steps of 20, with CPU from 1, disk from 20, network from 40
    /// and memory from 60, leaving room inside each group. The members are const, so no instance is
    /// ever needed.
    /// </summary>
    internal struct PERF_CONST
    {
        //
        // CPU Counters Rollup Summation     
        //
        public const int CPU_USAGE_AVERAGE = 1;
        public const int CPU_USAGEMHZ_AVERAGE = 2;
        
        //
        // DISK Counters Rollup Summation  
        //
        public const int DISK_USAGE_AVERAGE = 20;
        public const int DISK_WRITE_RATE_AVERAGE = 21;
        public const int DISK_READ_RATE_AVERAGE = 22;

        //
        // NET Counters Rollup Summation  
        //
        public const int NET_USAGE_AVERAGE = 40;

        //
        // MEM Counters Rollup Summation  
        //
        public const int MEM_USAGE_AVERAGE = 60;
        public const int MEM_SWAPTARGET_AVERAGE = 61;
        public const int MEM_SWAPIN_AVERAGE = 62;
        public const int MEM_SWAPOUT_AVERAGE = 63;
    };

}
