// Stand-in for VMware's vSphere SDK client (outside code that no registry serves): the data types
// that the library calls, with only the members it uses, named as on the wire (urn:vim25).

using System;
using System.Xml.Serialization;

namespace Vim25Api
{
    public class AboutInfo
    {
        public string apiType;
        public string version;
        public string apiVersion;
        public string instanceUuid;
        public string build;
        public string fullName;
    }

    public class AlarmState
    {
        public ManagedObjectReference alarm;
        public ManagedObjectReference entity;
    }

    public class AlreadyExists : VimFault
    {
    }

    public class AuthorizationRole
    {
        [XmlElement("privilege")]
        public string[] privilege;
        public int roleId;
    }

    public class BaseConfigInfo
    {
        public string name;
        public ID id;
    }

    public class CannotAccessFile : FileFault
    {
    }

    public class CannotCreateFile : FileFault
    {
    }

    public class ClusterIoFilterInfo : IoFilterInfo
    {
        public string opType;
    }

    public class ConfigTarget
    {
        [XmlElement("network")]
        public VirtualMachineNetworkInfo[] network;
    }

    public class CustomFieldDef
    {
        public string name;
        public int key;
    }

    public class CustomFieldStringValue : CustomFieldValue
    {
        public string value;
    }

    public class CustomFieldValue
    {
        public int key;
    }

    public class CustomizationAdapterMapping
    {
        public CustomizationIPSettings adapter;
    }

    public class CustomizationDhcpIpGenerator : CustomizationIpGenerator
    {
    }

    public class CustomizationFault : VimFault
    {
    }

    /// <summary>
    /// Has no members in this stub, so it always serializes empty, while the SDK type carries
    /// dnsSuffixList and dnsServerList for guest customization.
    /// </summary>
    public class CustomizationGlobalIPSettings
    {
    }

    public class CustomizationGuiRunOnce
    {
        [XmlElement("commandList")]
        public string[] commandList;
    }

    public class CustomizationGuiUnattended
    {
        public CustomizationPassword password;
        public bool autoLogon;
        public int autoLogonCount;
    }

    public class CustomizationIPSettings
    {
        /// <summary>
        /// This is the only member here, while the SDK type also carries subnetMask, gateway,
        /// dnsServerList and more, so a NIC mapping built on this stub serializes with the IP
        /// generator alone.
        /// </summary>
        public CustomizationIpGenerator ip;
    }

    /// <summary>
    /// Empty here, unlike the SDK type with its workgroup and domain-join members, so a Sysprep
    /// spec built on this stub names no workgroup or domain to join.
    /// </summary>
    public class CustomizationIdentification
    {
    }

    public class CustomizationIdentitySettings
    {
    }

    public class CustomizationIpGenerator
    {
    }

    public class CustomizationLicenseFilePrintData
    {
        public CustomizationLicenseDataMode autoMode;
    }

    public class CustomizationLinuxPrep : CustomizationIdentitySettings
    {
        public CustomizationName hostName;
        public string domain;
    }

    public class CustomizationName
    {
    }

    public class CustomizationOptions
    {
    }

    public class CustomizationPassword
    {
        public bool plainText;
        public string value;
    }

    public class CustomizationPending : CustomizationFault
    {
    }

    public class CustomizationSpec
    {
        public CustomizationGlobalIPSettings globalIPSettings;
        [XmlElement("nicSettingMap")]
        public CustomizationAdapterMapping[] nicSettingMap;
        public CustomizationIdentitySettings identity;
        public CustomizationOptions options;
    }

    public class CustomizationSpecInfo
    {
        public string changeVersion;
        public string description;
        public DateTime lastUpdateTime;
        public string name;
        public string type;
    }

    public class CustomizationSysprep : CustomizationIdentitySettings
    {
        public CustomizationUserData userData;
        public CustomizationLicenseFilePrintData licenseFilePrintData;
        public CustomizationIdentification identification;
        public CustomizationGuiUnattended guiUnattended;
        public CustomizationGuiRunOnce guiRunOnce;
    }

    public class CustomizationUserData
    {
        public CustomizationName computerName;
        public string fullName;
        public string orgName;
        public string productId;
    }

    public class CustomizationVirtualMachineName : CustomizationName
    {
    }

    public class CustomizationWinOptions : CustomizationOptions
    {
        public bool changeSID;
    }

    public class DVPortgroupConfigInfo
    {
        public ManagedObjectReference distributedVirtualSwitch;
        public string logicalSwitchUuid;
        public string name;
    }

    public class DatacenterCreatedEvent : DatacenterEvent
    {
    }

    public class DatacenterEvent : Event
    {
    }

    public class DatastoreHostMount
    {
        public ManagedObjectReference key;
        public HostMountInfo mountInfo;
    }

    public class DatastoreInfo
    {
        public string name;
    }

    public class DatastoreSummary
    {
        public ManagedObjectReference datastore;
        public bool accessible;
        public string name;
        public long capacity;
        public long freeSpace;
        public string type;
        public string url;
    }

    public class Description
    {
        public string label;
        public string summary;
    }

    public class DiagnosticManagerBundleInfo
    {
        public string url;
    }

    public class DiskChangeExtent
    {
        public long start;
        public long length;
    }

    public class DiskChangeInfo
    {
        public long startOffset;
        public long length;
        [XmlElement("changedArea")]
        public DiskChangeExtent[] changedArea;
    }

    public class DistributedVirtualSwitchPortConnection
    {
        public string switchUuid;
        public string portgroupKey;
    }

    public class DuplicateName : VimFault
    {
    }

    public class DynamicProperty
    {
        public object val;
        public string name;
    }

    public class ElementDescription : Description
    {
        public string key;
    }

    public class Event
    {
        public DateTime createdTime;
        public string fullFormattedMessage;
    }

    public class EventFilterSpec
    {
        public EventFilterSpecByEntity entity;
    }

    public class EventFilterSpecByEntity
    {
        public ManagedObjectReference entity;
        public EventFilterSpecRecursionOption recursion;
    }

    public class ExtManagedEntityInfo
    {
        public string type;
    }

    public class Extension
    {
        public Description description;
        public string key;
        public string version;
        [XmlElement("managedEntityInfo")]
        public ExtManagedEntityInfo[] managedEntityInfo;
        public DateTime lastHeartbeatTime;
        public string company;
        public string type;
        [XmlElement("server")]
        public ExtensionServerInfo[] server;
        [XmlElement("client")]
        public ExtensionClientInfo[] client;
    }

    public class ExtensionClientInfo
    {
        public string version;
        public Description description;
        public string company;
        public string type;
        public string url;
    }

    public class ExtensionServerInfo
    {
        public string url;
        public Description description;
        public string company;
        public string type;
        [XmlElement("adminEmail")]
        public string[] adminEmail;
    }

    public class FaultToleranceConfigInfo
    {
        public int role;
    }

    public class FileAlreadyExists : FileFault
    {
    }

    public class FileFault : VimFault
    {
    }

    public class FileInfo
    {
        public string path;
        public long fileSize;
        public DateTime modification;
    }

    public class FileLocked : FileFault
    {
    }

    public class FileNotFound : FileFault
    {
    }

    public class FileQueryFlags
    {
        public bool modification;
        public bool fileSize;
        public bool fileOwner;
        [XmlIgnore]
        public bool fileOwnerSpecified;
        public bool fileType;
    }

    public class FileTransferInformation
    {
        public string url;
    }

    public class FolderFileInfo : FileInfo
    {
    }

    public class GenericVmConfigFault : VmConfigFault
    {
    }

    public class GuestAuthentication
    {
        public bool interactiveSession;
    }

    public class GuestDiskInfo
    {
        public string diskPath;
        public long capacity;
        public long freeSpace;
    }

    public class GuestFileAttributes
    {
        public DateTime modificationTime;
        [XmlIgnore]
        public bool modificationTimeSpecified;
        public DateTime accessTime;
        [XmlIgnore]
        public bool accessTimeSpecified;
    }

    public class GuestFileInfo
    {
        public string type;
        public string path;
        public long size;
        public GuestFileAttributes attributes;
    }

    public class GuestInfo
    {
        public string guestFamily;
        [XmlElement("disk")]
        public GuestDiskInfo[] disk;
        public string guestId;
        [XmlElement("net")]
        public GuestNicInfo[] net;
    }

    public class GuestListFileInfo
    {
        [XmlElement("files")]
        public GuestFileInfo[] files;
        public int remaining;
    }

    public class GuestNicInfo
    {
        public int deviceConfigId;
        [XmlElement("ipAddress")]
        public string[] ipAddress;
    }

    public class GuestOperationsFault : VimFault
    {
    }

    public class GuestOperationsUnavailable : GuestOperationsFault
    {
    }

    public class GuestOsDescriptor
    {
        public string id;
        public string recommendedEthernetCard;
        public string recommendedSCSIController;
        public string family;
        public string fullName;
    }

    public class GuestPermissionDenied : GuestOperationsFault
    {
    }

    public class GuestPosixFileAttributes : GuestFileAttributes
    {
        public int ownerId;
        [XmlIgnore]
        public bool ownerIdSpecified;
        public int groupId;
        [XmlIgnore]
        public bool groupIdSpecified;
        public long permissions;
        [XmlIgnore]
        public bool permissionsSpecified;
    }

    public class GuestProcessInfo
    {
        public long pid;
        public string name;
        public DateTime endTime;
        [XmlIgnore]
        public bool endTimeSpecified;
        public int exitCode;
        [XmlIgnore]
        public bool exitCodeSpecified;
        public string cmdLine;
    }

    public class GuestProcessNotFound : GuestOperationsFault
    {
    }

    public class GuestProgramSpec
    {
        public string programPath;
        public string arguments;
        public string workingDirectory;
        [XmlElement("envVariables")]
        public string[] envVariables;
    }

    public class GuestWindowsFileAttributes : GuestFileAttributes
    {
        public DateTime createTime;
        [XmlIgnore]
        public bool createTimeSpecified;
    }

    public class HostBlockAdapterTargetTransport : HostTargetTransport
    {
    }

    public class HostBlockHba : HostHostBusAdapter
    {
    }

    public class HostConfigFault : VimFault
    {
    }

    public class HostConfigInfo
    {
        public HostStorageDeviceInfo storageDevice;
        public VsanHostConfigInfo vsanHostConfig;
        public HostNetworkInfo network;
    }

    public class HostConfigManager
    {
        public ManagedObjectReference datastoreSystem;
        public ManagedObjectReference storageSystem;
        public ManagedObjectReference dateTimeSystem;
        public ManagedObjectReference advancedOption;
        public ManagedObjectReference networkSystem;
    }

    public class HostConfigSummary
    {
        public AboutInfo product;
        public string name;
    }

    public class HostConnectedEvent : HostEvent
    {
    }

    public class HostDatastoreBrowserSearchResults
    {
        [XmlElement("file")]
        public FileInfo[] file;
        public string folderPath;
        public ManagedObjectReference datastore;
    }

    public class HostDatastoreBrowserSearchSpec
    {
        public FileQueryFlags details;
        public bool searchCaseInsensitive;
        [XmlElement("matchPattern")]
        public string[] matchPattern;
    }

    public class HostDevice
    {
        public string deviceName;
    }

    public class HostDisconnectedEvent : HostEvent
    {
    }

    public class HostEvent : Event
    {
    }

    public class HostFibreChannelHba : HostHostBusAdapter
    {
        public long nodeWorldWideName;
        public long portWorldWideName;
    }

    public class HostFibreChannelTargetTransport : HostTargetTransport
    {
        public long portWorldWideName;
        public long nodeWorldWideName;
    }

    public class HostFileSystemVolume
    {
        public string name;
        public string type;
    }

    public class HostHardwareSummary
    {
        public short numCpuPkgs;
        public string vendor;
        public string model;
        public short numCpuThreads;
        public short numCpuCores;
        public int cpuMhz;
        public long memorySize;
    }

    public class HostHostBusAdapter
    {
        public string key;
        public string status;
        public string device;
    }

    public class HostInternetScsiHba : HostHostBusAdapter
    {
        [XmlElement("configuredStaticTarget")]
        public HostInternetScsiHbaStaticTarget[] configuredStaticTarget;
        public string iScsiAlias;
        public string iScsiName;
    }

    public class HostInternetScsiHbaStaticTarget
    {
        public string iScsiName;
        public string address;
        public int port;
        public string parent;
    }

    public class HostInternetScsiTargetTransport : HostTargetTransport
    {
        public string iScsiName;
        [XmlElement("address")]
        public string[] address;
        public string iScsiAlias;
    }

    /// <summary>
    /// Lacks the required dhcp flag of the SDK type, so a config read through this stub cannot show
    /// whether the address was assigned by DHCP.
    /// </summary>
    public class HostIpConfig
    {
        public string ipAddress;
        public HostIpConfigIpV6AddressConfiguration ipV6Config;
        public string subnetMask;
    }

    public class HostIpConfigIpV6Address
    {
        public string ipAddress;
    }

    public class HostIpConfigIpV6AddressConfiguration
    {
        [XmlElement("ipV6Address")]
        public HostIpConfigIpV6Address[] ipV6Address;
    }

    public class HostListSummary
    {
        public HostConfigSummary config;
        public HostHardwareSummary hardware;
        public HostListSummaryQuickStats quickStats;
        public HostRuntimeInfo runtime;
    }

    public class HostListSummaryQuickStats
    {
        public int overallCpuUsage;
        public int overallMemoryUsage;
    }

    public class HostMountInfo
    {
        public bool accessible;
        public bool mounted;
        public string path;
    }

    public class HostMultipathInfo
    {
        [XmlElement("lun")]
        public HostMultipathInfoLogicalUnit[] lun;
    }

    public class HostMultipathInfoFixedLogicalUnitPolicy : HostMultipathInfoLogicalUnitPolicy
    {
    }

    public class HostMultipathInfoLogicalUnit
    {
        [XmlElement("path")]
        public HostMultipathInfoPath[] path;
        public string id;
        public string key;
        public string lun;
    }

    public class HostMultipathInfoLogicalUnitPolicy
    {
    }

    public class HostMultipathInfoLogicalUnitStorageArrayTypePolicy
    {
    }

    public class HostMultipathInfoPath
    {
        public string adapter;
        public string key;
        public string lun;
        public string name;
        public string pathState;
    }

    public class HostNasVolume : HostFileSystemVolume
    {
        public string remoteHost;
        public string remotePath;
    }

    public class HostNasVolumeSpec
    {
        public string accessMode;
        public string localPath;
        public string type;
        [XmlElement("remoteHostNames")]
        public string[] remoteHostNames;
        public string remotePath;
        public string remoteHost;
    }

    public class HostNetworkInfo
    {
        [XmlElement("vnic")]
        public HostVirtualNic[] vnic;
        [XmlElement("pnic")]
        public PhysicalNic[] pnic;
    }

    /// <summary>
    /// Empty here, while the SDK type carries security, nicTeaming, offloadPolicy and
    /// shapingPolicy, so a port group policy built on this stub always serializes with none of
    /// them.
    /// </summary>
    public class HostNetworkPolicy
    {
    }

    public class HostParallelScsiHba : HostHostBusAdapter
    {
    }

    public class HostParallelScsiTargetTransport : HostTargetTransport
    {
    }

    /// <summary>
    /// Lacks the vlanId member that the SDK type carries as a required int, so a spec serialized
    /// from this stub has no VLAN element at all.
    /// </summary>
    public class HostPortGroupSpec
    {
        public string name;
        public string vswitchName;
        public HostNetworkPolicy policy;
    }

    public class HostRemovedEvent : HostEvent
    {
    }

    public class HostRuntimeInfo
    {
        public HostSystemConnectionState connectionState;
        public bool inMaintenanceMode;
    }

    public class HostScsiDisk : ScsiLun
    {
    }

    public class HostScsiDiskPartition
    {
        public string diskName;
    }

    public class HostScsiTopology
    {
        [XmlElement("adapter")]
        public HostScsiTopologyInterface[] adapter;
    }

    public class HostScsiTopologyInterface
    {
        public string adapter;
        [XmlElement("target")]
        public HostScsiTopologyTarget[] target;
        public string key;
    }

    public class HostScsiTopologyLun
    {
        public string key;
        public string scsiLun;
    }

    public class HostScsiTopologyTarget
    {
        public HostTargetTransport transport;
        [XmlElement("lun")]
        public HostScsiTopologyLun[] lun;
    }

    public class HostStorageDeviceInfo
    {
        public HostScsiTopology scsiTopology;
        [XmlElement("scsiLun")]
        public ScsiLun[] scsiLun;
    }

    public class HostTargetTransport
    {
    }

    public class HostUnresolvedVmfsExtent
    {
        public HostScsiDiskPartition device;
        public bool isHeadExtent;
        public string devicePath;
    }

    public class HostUnresolvedVmfsResolutionResult
    {
        public HostVmfsVolume vmfs;
        public LocalizedMethodFault fault;
        public HostUnresolvedVmfsResolutionSpec spec;
    }

    public class HostUnresolvedVmfsResolutionSpec
    {
        public string uuidResolution;
        [XmlElement("extentDevicePath")]
        public string[] extentDevicePath;
    }

    public class HostUnresolvedVmfsVolume
    {
        public string vmfsUuid;
        public string vmfsLabel;
        public HostUnresolvedVmfsVolumeResolveStatus resolveStatus;
        [XmlElement("extent")]
        public HostUnresolvedVmfsExtent[] extent;
    }

    public class HostUnresolvedVmfsVolumeResolveStatus
    {
        public bool incompleteExtents;
        public bool multipleCopies;
        public bool resolvable;
    }

    public class HostVirtualNic
    {
        public string device;
        public string portgroup;
        public HostVirtualNicSpec spec;
    }

    public class HostVirtualNicSpec
    {
        public HostIpConfig ip;
        public string mac;
    }

    public class HostVirtualSwitchSpec
    {
        public int numPorts;
    }

    public class HostVmfsVolume : HostFileSystemVolume
    {
        [XmlElement("extent")]
        public HostScsiDiskPartition[] extent;
        public string uuid;
        public int blockSizeMb;
        public bool local;
    }

    public class HttpNfcLeaseDeviceUrl
    {
        public string importKey;
        public string url;
        public long fileSize;
    }

    public class HttpNfcLeaseInfo
    {
        public ManagedObjectReference entity;
        [XmlElement("deviceUrl")]
        public HttpNfcLeaseDeviceUrl[] deviceUrl;
    }

    public class ID
    {
        public string id;
    }

    public class ImportSpec
    {
    }

    public class InvalidArgument : RuntimeFault
    {
    }

    public class InvalidCollectorVersion : MethodFault
    {
    }

    public class InvalidController : InvalidDeviceSpec
    {
    }

    public class InvalidDatastore : VimFault
    {
    }

    public class InvalidDatastorePath : InvalidDatastore
    {
    }

    public class InvalidDeviceBacking : InvalidDeviceSpec
    {
    }

    public class InvalidDeviceSpec : InvalidVmConfig
    {
    }

    public class InvalidFolder : VimFault
    {
    }

    public class InvalidGuestLogin : GuestOperationsFault
    {
    }

    public class InvalidLogin : VimFault
    {
    }

    public class InvalidName : VimFault
    {
    }

    public class InvalidPowerState : InvalidState
    {
    }

    public class InvalidRequest : RuntimeFault
    {
    }

    public class InvalidState : VimFault
    {
    }

    public class InvalidType : InvalidRequest
    {
    }

    public class InvalidVmConfig : VmConfigFault
    {
    }

    public class IoFilterHostIssue
    {
        public ManagedObjectReference host;
        [XmlElement("issue")]
        public LocalizedMethodFault[] issue;
    }

    public class IoFilterInfo
    {
        public string name;
        public string id;
        public string version;
    }

    public class IoFilterQueryIssueResult
    {
        [XmlElement("hostIssue")]
        public IoFilterHostIssue[] hostIssue;
    }

    public class KeyValue
    {
        public string key;
        public string value;
    }

    public class LocalDatastoreInfo : DatastoreInfo
    {
    }

    public class LocalizableMessage
    {
        public string message;
    }

    public class LocalizedMethodFault
    {
        public string localizedMessage;
        public MethodFault fault;
    }

    public class ManagedByInfo
    {
        public string type;
        public string extensionKey;
    }

    public class ManagedObjectNotFound : RuntimeFault
    {
    }

    public class MethodFault
    {
        [XmlElement("faultMessage")]
        public LocalizableMessage[] faultMessage;
        public LocalizedMethodFault faultCause;
    }

    public class MethodNotFound : InvalidRequest
    {
    }

    public class MissingProperty
    {
        public string path;
        public LocalizedMethodFault fault;
    }

    public class NamePasswordAuthentication : GuestAuthentication
    {
        public string username;
        public string password;
    }

    public class NasDatastoreInfo : DatastoreInfo
    {
        public HostNasVolume nas;
    }

    public class NetworkSummary
    {
        public ManagedObjectReference network;
        public string name;
        public bool accessible;
    }

    public class NicSettingMismatch : CustomizationFault
    {
    }

    public class NoDiskFound : VimFault
    {
    }

    public class NoPermission : SecurityError
    {
    }

    public class NotFound : VimFault
    {
    }

    public class NotImplemented : RuntimeFault
    {
    }

    public class NotSupported : RuntimeFault
    {
    }

    public class ObjectContent
    {
        [XmlElement("propSet")]
        public DynamicProperty[] propSet;
        public ManagedObjectReference obj;
        [XmlElement("missingSet")]
        public MissingProperty[] missingSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        [XmlIgnore]
        public bool skipSpecified;
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet;
    }

    /// <summary>
    /// Lacks the obj member of the SDK type, so an update deserialized here does not name the
    /// managed object whose changeSet it holds.
    /// </summary>
    public class ObjectUpdate
    {
        public ObjectUpdateKind kind;
        [XmlElement("changeSet")]
        public PropertyChange[] changeSet;
    }

    public class OpaqueNetworkSummary : NetworkSummary
    {
        public string opaqueNetworkId;
        public string opaqueNetworkType;
    }

    public class OptionValue
    {
        public string key;
        public object value;
    }

    public class OvfCreateImportSpecParams : OvfManagerCommonParams
    {
        public string entityName;
        [XmlElement("propertyMapping")]
        public KeyValue[] propertyMapping;
        [XmlElement("networkMapping")]
        public OvfNetworkMapping[] networkMapping;
    }

    public class OvfCreateImportSpecResult
    {
        public ImportSpec importSpec;
        [XmlElement("fileItem")]
        public OvfFileItem[] fileItem;
    }

    public class OvfFileItem
    {
        public string deviceId;
        public string path;
        public long size;
    }

    public class OvfManagerCommonParams
    {
        public string deploymentOption;
        public string locale;
    }

    public class OvfNetworkInfo
    {
        public string name;
    }

    public class OvfNetworkMapping
    {
        public string name;
        public ManagedObjectReference network;
    }

    public class OvfParseDescriptorParams : OvfManagerCommonParams
    {
    }

    public class OvfParseDescriptorResult
    {
        public string defaultEntityName;
        [XmlElement("network")]
        public OvfNetworkInfo[] network;
        [XmlElement("property")]
        public VAppPropertyInfo[] property;
    }

    public class ParaVirtualSCSIController : VirtualSCSIController
    {
    }

    public class PerfCompositeMetric
    {
        public PerfEntityMetricBase entity;
        [XmlElement("childEntity")]
        public PerfEntityMetricBase[] childEntity;
    }

    public class PerfCounterInfo
    {
        public ElementDescription groupInfo;
        public ElementDescription nameInfo;
        public PerfSummaryType rollupType;
        public ElementDescription unitInfo;
        public int key;
        public PerfStatsType statsType;
    }

    public class PerfEntityMetric : PerfEntityMetricBase
    {
        [XmlElement("value")]
        public PerfMetricSeries[] value;
        [XmlElement("sampleInfo")]
        public PerfSampleInfo[] sampleInfo;
    }

    public class PerfEntityMetricBase
    {
    }

    /// <summary>
    /// Empty here, while the SDK type carries key, samplingPeriod, name, length, level and enabled,
    /// so intervals read through this stub hold none of them.
    /// </summary>
    public class PerfInterval
    {
    }

    public class PerfMetricId
    {
        public int counterId;
        public string instance;
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
        [XmlElement("value")]
        public long[] value;
    }

    public class PerfMetricSeries
    {
        public PerfMetricId id;
    }

    public class PerfProviderSummary
    {
        public int refreshRate;
    }

    public class PerfQuerySpec
    {
        public ManagedObjectReference entity;
        [XmlElement("metricId")]
        public PerfMetricId[] metricId;
        public int maxSample;
        [XmlIgnore]
        public bool maxSampleSpecified;
        public DateTime endTime;
        [XmlIgnore]
        public bool endTimeSpecified;
        public DateTime startTime;
        [XmlIgnore]
        public bool startTimeSpecified;
        public int intervalId;
        [XmlIgnore]
        public bool intervalIdSpecified;
    }

    /// <summary>
    /// Empty here, while the SDK type carries each sample's timestamp and interval, so the
    /// sampleInfo entries of a PerfEntityMetric give only a count.
    /// </summary>
    public class PerfSampleInfo
    {
    }

    public class Permission
    {
        public bool propagate;
        public int roleId;
        public string principal;
        public bool group;
    }

    public class PhysicalNic
    {
        public string mac;
        public bool wakeOnLanSupported;
        public string device;
        public PhysicalNicLinkInfo linkSpeed;
    }

    public class PhysicalNicLinkInfo
    {
        public int speedMb;
    }

    public class PrivilegePolicyDef
    {
    }

    public class PropertyChange
    {
        public string name;
        public PropertyChangeOp op;
        public object val;
    }

    public class PropertyFilterSpec
    {
        [XmlElement("propSet")]
        public PropertySpec[] propSet;
        [XmlElement("objectSet")]
        public ObjectSpec[] objectSet;
    }

    /// <summary>
    /// Lacks the filter member of the SDK type, so updates read here are not tied back to the
    /// property filter that produced them.
    /// </summary>
    public class PropertyFilterUpdate
    {
        [XmlElement("objectSet")]
        public ObjectUpdate[] objectSet;
    }

    public class PropertySpec
    {
        public bool all;
        [XmlIgnore]
        public bool allSpecified;
        public string type;
        [XmlElement("pathSet")]
        public string[] pathSet;
    }

    public class RequestCanceled : RuntimeFault
    {
    }

    /// <summary>
    /// In the SDK type, reservation, limit and overheadLimit are optional, and Specified flags
    /// decide whether each is written. With no such flags here, XmlSerializer writes all three on
    /// every serialization, as 0 when unset. expandableReservation is absent here.
    /// </summary>
    public class ResourceAllocationInfo
    {
        public long reservation;
        public long limit;
        public SharesInfo shares;
        public long overheadLimit;
    }

    public class ResourceConfigSpec
    {
        public ResourceAllocationInfo memoryAllocation;
    }

    public class ResourceInUse : VimFault
    {
    }

    public class RuntimeFault : MethodFault
    {
    }

    public class ScsiLun : HostDevice
    {
        public string canonicalName;
        [XmlElement("operationalState")]
        public string[] operationalState;
        public string uuid;
        public string key;
        public string vendor;
        [XmlElement("standardInquiry")]
        public sbyte[] standardInquiry;
        [XmlElement("alternateName")]
        public ScsiLunDurableName[] alternateName;
    }

    public class ScsiLunDurableName
    {
        public string @namespace;
        [XmlElement("data")]
        public sbyte[] data;
    }

    public class SecurityError : RuntimeFault
    {
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class ServiceContent
    {
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference eventManager;
        public ManagedObjectReference guestOperationsManager;
        public ManagedObjectReference perfManager;
        public ManagedObjectReference sessionManager;
        public AboutInfo about;
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference extensionManager;
        public ManagedObjectReference ovfManager;
        public ManagedObjectReference vStorageObjectManager;
        public ManagedObjectReference customizationSpecManager;
        public ManagedObjectReference customFieldsManager;
        public ManagedObjectReference alarmManager;
        public ManagedObjectReference diagnosticManager;
        public ManagedObjectReference ioFilterManager;
        public ManagedObjectReference searchIndex;
        public ManagedObjectReference viewManager;
        public ManagedObjectReference fileManager;
        public ManagedObjectReference virtualDiskManager;
        public ManagedObjectReference authorizationManager;
        public ManagedObjectReference taskManager;
    }

    public class SessionEvent : Event
    {
    }

    public class SessionManagerGenericServiceTicket
    {
        public string id;
    }

    public class SessionManagerHttpServiceRequestSpec : SessionManagerServiceRequestSpec
    {
        public string url;
        public string method;
    }

    public class SessionManagerServiceRequestSpec
    {
    }

    /// <summary>
    /// Lacks the required level member of the SDK type, so shares serialized from this stub carry a
    /// count but no level.
    /// </summary>
    public class SharesInfo
    {
        public int shares;
    }

    public class SystemError : RuntimeFault
    {
    }

    public class Tag
    {
        public string key;
    }

    public class TaskFilterSpec
    {
        public TaskFilterSpecByEntity entity;
    }

    public class TaskFilterSpecByEntity
    {
        public ManagedObjectReference entity;
    }

    public class TaskInProgress : VimFault
    {
    }

    public class TaskInfo
    {
        public object result;
        public TaskInfoState state;
        public LocalizedMethodFault error;
        public string name;
        public string descriptionId;
        public int progress;
        public bool cancelable;
        public string key;
        public DateTime completeTime;
        public DateTime startTime;
        public LocalizableMessage description;
    }

    public class ToolsConfigInfo
    {
        public int toolsVersion;
        [XmlIgnore]
        public bool toolsVersionSpecified;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet;
        public bool skip;
        [XmlIgnore]
        public bool skipSpecified;
    }

    public class UpdateSet
    {
        [XmlElement("filterSet")]
        public PropertyFilterUpdate[] filterSet;
        public string version;
    }

    public class UserLoginSessionEvent : SessionEvent
    {
    }

    public class UserLogoutSessionEvent : SessionEvent
    {
    }

    public class UserSession
    {
        public string key;
        public DateTime lastActiveTime;
        public DateTime loginTime;
    }

    public class VAppPropertyInfo
    {
        public string id;
    }

    public class VStorageObject
    {
        public VStorageObjectConfigInfo config;
    }

    public class VStorageObjectConfigInfo : BaseConfigInfo
    {
    }

    public class VimFault : MethodFault
    {
    }

    public class VirtualAHCIController : VirtualSATAController
    {
    }

    public class VirtualBusLogicController : VirtualSCSIController
    {
    }

    public class VirtualCdrom : VirtualDevice
    {
    }

    public class VirtualCdromAtapiBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualCdromIsoBackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualCdromRemoteAtapiBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public class VirtualCdromRemotePassthroughBackingInfo : VirtualDeviceRemoteDeviceBackingInfo
    {
    }

    public class VirtualController : VirtualDevice
    {
        public int busNumber;
    }

    public class VirtualDevice
    {
        public Description deviceInfo;
        public int key;
        public VirtualDeviceConnectInfo connectable;
        public VirtualDeviceBackingInfo backing;
        public int unitNumber;
        [XmlIgnore]
        public bool unitNumberSpecified;
        public int controllerKey;
        [XmlIgnore]
        public bool controllerKeySpecified;
    }

    public class VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceBusSlotInfo
    {
    }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation operation;
        [XmlIgnore]
        public bool operationSpecified;
        [XmlElement("profile")]
        public VirtualMachineProfileSpec[] profile;
        public VirtualDevice device;
        public VirtualDeviceConfigSpecFileOperation fileOperation;
        [XmlIgnore]
        public bool fileOperationSpecified;
    }

    public class VirtualDeviceConnectInfo
    {
        public bool connected;
        public bool allowGuestControl;
        public bool startConnected;
    }

    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName;
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName;
        public ManagedObjectReference datastore;
    }

    public class VirtualDevicePciBusSlotInfo : VirtualDeviceBusSlotInfo
    {
    }

    public class VirtualDevicePipeBackingInfo : VirtualDeviceBackingInfo
    {
    }

    public class VirtualDeviceRemoteDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName;
    }

    public class VirtualDeviceURIBackingInfo : VirtualDeviceBackingInfo
    {
    }

    public class VirtualDisk : VirtualDevice
    {
        public string diskObjectId;
        public long capacityInKB;
        /// <summary>
        /// Has no capacityInBytesSpecified flag here, so XmlSerializer always writes it, as 0 when
        /// unset, while the SDK type writes it only when that flag is true.
        /// </summary>
        public long capacityInBytes;
    }

    public class VirtualDiskFlatVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public bool split;
        public string diskMode;
        public VirtualDiskFlatVer1BackingInfo parent;
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string uuid;
        public string changeId;
        /// <summary>
        /// split and writeThrough lack the Specified flags that the SDK type has for them, so both
        /// are written as false whenever this backing is serialized, even if never set.
        /// thinProvisioned and eagerlyScrub below do keep their flags.
        /// </summary>
        public bool split;
        public bool thinProvisioned;
        [XmlIgnore]
        public bool thinProvisionedSpecified;
        public bool eagerlyScrub;
        [XmlIgnore]
        public bool eagerlyScrubSpecified;
        public string diskMode;
        public VirtualDiskFlatVer2BackingInfo parent;
        public bool writeThrough;
    }

    public class VirtualDiskId
    {
        public ManagedObjectReference vm;
    }

    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string uuid;
        public string changeId;
        public string lunUuid;
        public string compatibilityMode;
        public string diskMode;
        public VirtualDiskRawDiskMappingVer1BackingInfo parent;
        public string deviceName;
    }

    public class VirtualDiskSparseVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public bool split;
        public long spaceUsedInKB;
        public string diskMode;
        public VirtualDiskSparseVer1BackingInfo parent;
    }

    public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string uuid;
        public string changeId;
        public bool split;
        public long spaceUsedInKB;
        public string diskMode;
        public VirtualDiskSparseVer2BackingInfo parent;
    }

    public class VirtualE1000 : VirtualEthernetCard
    {
    }

    public class VirtualE1000e : VirtualEthernetCard
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string macAddress;
        public string addressType;
    }

    public class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection port;
    }

    public class VirtualEthernetCardLegacyNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardOpaqueNetworkBackingInfo : VirtualDeviceBackingInfo
    {
        public string opaqueNetworkId;
        public string opaqueNetworkType;
    }

    public class VirtualFloppy : VirtualDevice
    {
    }

    public class VirtualFloppyDeviceBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualFloppyImageBackingInfo : VirtualDeviceFileBackingInfo
    {
    }

    public class VirtualHardware
    {
        [XmlElement("device")]
        public VirtualDevice[] device;
        public int memoryMB;
        public int numCPU;
    }

    public class VirtualHardwareOption
    {
        public int hwVersion;
    }

    public class VirtualIDEController : VirtualController
    {
    }

    public class VirtualKeyboard : VirtualDevice
    {
    }

    public class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    public class VirtualMachineBootOptions
    {
        [XmlElement("bootOrder")]
        public VirtualMachineBootOptionsBootableDevice[] bootOrder;
        public bool efiSecureBootEnabled;
        [XmlIgnore]
        public bool efiSecureBootEnabledSpecified;
    }

    public class VirtualMachineBootOptionsBootableCdromDevice : VirtualMachineBootOptionsBootableDevice
    {
    }

    public class VirtualMachineBootOptionsBootableDevice
    {
    }

    public class VirtualMachineBootOptionsBootableDiskDevice : VirtualMachineBootOptionsBootableDevice
    {
        public int deviceKey;
    }

    public class VirtualMachineCloneSpec
    {
        public VirtualMachineRelocateSpec location;
        public bool powerOn;
        public bool template;
        public VirtualMachineConfigSpec config;
    }

    public class VirtualMachineConfigInfo
    {
        public VirtualHardware hardware;
        public string name;
        public string uuid;
        public string instanceUuid;
        public ToolsConfigInfo tools;
        public VirtualMachineFileInfo files;
        public VmConfigInfo vAppConfig;
        public string firmware;
        public string version;
        public bool changeTrackingEnabled;
        public ResourceAllocationInfo memoryAllocation;
        public string guestFullName;
        public string guestId;
        public bool template;
        [XmlElement("extraConfig")]
        public OptionValue[] extraConfig;
        [XmlElement("datastoreUrl")]
        public VirtualMachineConfigInfoDatastoreUrlPair[] datastoreUrl;
    }

    public class VirtualMachineConfigInfoDatastoreUrlPair
    {
        public string name;
    }

    public class VirtualMachineConfigOption
    {
        public VirtualHardwareOption hardwareOptions;
        public string version;
        [XmlElement("defaultDevice")]
        public VirtualDevice[] defaultDevice;
        [XmlElement("guestOSDescriptor")]
        public GuestOsDescriptor[] guestOSDescriptor;
    }

    public class VirtualMachineConfigSpec
    {
        [XmlElement("deviceChange")]
        public VirtualDeviceConfigSpec[] deviceChange;
        [XmlElement("vmProfile")]
        public VirtualMachineProfileSpec[] vmProfile;
        public string name;
        public string version;
        public string guestId;
        public int numCPUs;
        [XmlIgnore]
        public bool numCPUsSpecified;
        public long memoryMB;
        [XmlIgnore]
        public bool memoryMBSpecified;
        public VirtualMachineFileInfo files;
        [XmlElement("extraConfig")]
        public OptionValue[] extraConfig;
        public string firmware;
        public bool changeTrackingEnabled;
        [XmlIgnore]
        public bool changeTrackingEnabledSpecified;
        public ManagedByInfo managedBy;
        public VirtualMachineBootOptions bootOptions;
        public string uuid;
        public string instanceUuid;
        public string annotation;
        /// <summary>
        /// Has no numCoresPerSocketSpecified flag here, unlike the SDK type, so every serialized
        /// config spec carries this element, as 0 when never set, where the SDK type would leave it
        /// out.
        /// </summary>
        public int numCoresPerSocket;
    }

    public class VirtualMachineConfigSummary
    {
        public string name;
        public ManagedByInfo managedBy;
        public string uuid;
        public string instanceUuid;
        public string vmPathName;
        public bool template;
        public FaultToleranceConfigInfo ftInfo;
        public int memoryReservation;
        public int memorySizeMB;
        public int numEthernetCards;
        public int numCpu;
        public int numVirtualDisks;
        public string annotation;
        public string guestFullName;
        public string guestId;
    }

    public class VirtualMachineDefinedProfileSpec : VirtualMachineProfileSpec
    {
        public string profileId;
    }

    public class VirtualMachineEmptyProfileSpec : VirtualMachineProfileSpec
    {
    }

    public class VirtualMachineFileInfo
    {
        public string logDirectory;
        public string vmPathName;
        public string snapshotDirectory;
    }

    public class VirtualMachineFileLayout
    {
        [XmlElement("snapshot")]
        public VirtualMachineFileLayoutSnapshotLayout[] snapshot;
        [XmlElement("disk")]
        public VirtualMachineFileLayoutDiskLayout[] disk;
        [XmlElement("logFile")]
        public string[] logFile;
        [XmlElement("configFile")]
        public string[] configFile;
        public string swapFile;
    }

    public class VirtualMachineFileLayoutDiskLayout
    {
        [XmlElement("diskFile")]
        public string[] diskFile;
    }

    public class VirtualMachineFileLayoutEx
    {
        [XmlElement("file")]
        public VirtualMachineFileLayoutExFileInfo[] file;
        [XmlElement("disk")]
        public VirtualMachineFileLayoutExDiskLayout[] disk;
    }

    public class VirtualMachineFileLayoutExDiskLayout
    {
        public int key;
        [XmlElement("chain")]
        public VirtualMachineFileLayoutExDiskUnit[] chain;
    }

    public class VirtualMachineFileLayoutExDiskUnit
    {
        [XmlElement("fileKey")]
        public int[] fileKey;
    }

    public class VirtualMachineFileLayoutExFileInfo
    {
        public int key;
        public string name;
        public long size;
        public string type;
    }

    public class VirtualMachineFileLayoutSnapshotLayout
    {
        [XmlElement("snapshotFile")]
        public string[] snapshotFile;
        public ManagedObjectReference key;
    }

    public class VirtualMachineGuestSummary
    {
        public VirtualMachineToolsStatus toolsStatus;
        public string guestFullName;
        public string guestId;
        public string ipAddress;
        public string hostName;
    }

    public class VirtualMachineImportSpec : ImportSpec
    {
        public VirtualMachineConfigSpec configSpec;
        public ManagedObjectReference resPoolEntity;
    }

    public class VirtualMachineNetworkInfo : VirtualMachineTargetInfo
    {
        public NetworkSummary network;
    }

    public class VirtualMachineProfileSpec
    {
    }

    public class VirtualMachineRelocateSpec
    {
        public ManagedObjectReference pool;
        public ManagedObjectReference datastore;
        [XmlElement("disk")]
        public VirtualMachineRelocateSpecDiskLocator[] disk;
        public ManagedObjectReference host;
    }

    public class VirtualMachineRelocateSpecDiskLocator
    {
        public ManagedObjectReference datastore;
        public int diskId;
        public VirtualDeviceBackingInfo diskBackingInfo;
    }

    public class VirtualMachineRuntimeInfo
    {
        public ManagedObjectReference host;
        public VirtualMachineConnectionState connectionState;
        public bool consolidationNeeded;
        public VirtualMachinePowerState powerState;
        public VirtualMachineFaultToleranceState faultToleranceState;
        public DateTime bootTime;
        [XmlIgnore]
        public bool bootTimeSpecified;
        public long memoryOverhead;
    }

    public class VirtualMachineSnapshotInfo
    {
        [XmlElement("rootSnapshotList")]
        public VirtualMachineSnapshotTree[] rootSnapshotList;
        public ManagedObjectReference currentSnapshot;
    }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference snapshot;
        public string name;
        public string description;
        public DateTime createTime;
        [XmlElement("childSnapshotList")]
        public VirtualMachineSnapshotTree[] childSnapshotList;
        public string backupManifest;
        public bool quiesced;
        public int id;
    }

    public class VirtualMachineStorageSummary
    {
        public long committed;
        public long unshared;
        public long uncommitted;
    }

    public class VirtualMachineSummary
    {
        public VirtualMachineRuntimeInfo runtime;
        public VirtualMachineGuestSummary guest;
        public VirtualMachineConfigSummary config;
        public ManagedObjectReference vm;
        public VirtualMachineStorageSummary storage;
    }

    public class VirtualMachineTargetInfo
    {
    }

    public class VirtualMachineVMCIDevice : VirtualDevice
    {
    }

    public class VirtualMachineVideoCard : VirtualDevice
    {
        public long videoRamSizeInKB;
    }

    public class VirtualNVMEController : VirtualController
    {
    }

    public class VirtualPCIController : VirtualController
    {
    }

    public class VirtualPCNet32 : VirtualEthernetCard
    {
    }

    public class VirtualPS2Controller : VirtualController
    {
    }

    public class VirtualPointingDevice : VirtualDevice
    {
    }

    public class VirtualPointingDeviceDeviceBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualSATAController : VirtualController
    {
    }

    public class VirtualSCSIController : VirtualController
    {
        public VirtualSCSISharing sharedBus;
        /// <summary>
        /// Has no Specified flag here, unlike the SDK type, so a serialized controller always
        /// carries this element, as 0 if unset.
        /// </summary>
        public int scsiCtlrUnitNumber;
    }

    public class VirtualSCSIPassthrough : VirtualDevice
    {
    }

    public class VirtualSIOController : VirtualController
    {
    }

    public class VirtualSerialPort : VirtualDevice
    {
    }

    public class VirtualUSBController : VirtualController
    {
    }

    public class VirtualUSBXHCIController : VirtualController
    {
    }

    public class VirtualVmxnet : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet2 : VirtualVmxnet
    {
    }

    public class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    public class VmBeingClonedEvent : VmCloneEvent
    {
    }

    public class VmBeingCreatedEvent : VmEvent
    {
    }

    public class VmCloneEvent : VmEvent
    {
    }

    public class VmClonedEvent : VmCloneEvent
    {
    }

    public class VmConfigFault : VimFault
    {
    }

    /// <summary>
    /// Empty here, unlike the SDK vApp config type with its product, property and OVF members, so a
    /// vAppConfig read through this stub holds no data.
    /// </summary>
    public class VmConfigInfo
    {
    }

    public class VmConnectedEvent : VmEvent
    {
    }

    public class VmCreatedEvent : VmEvent
    {
    }

    public class VmDisconnectedEvent : VmEvent
    {
    }

    public class VmEvent : Event
    {
    }

    public class VmFaultToleranceIssue : VimFault
    {
    }

    public class VmGuestShutdownEvent : VmEvent
    {
    }

    public class VmInstanceUuidAssignedEvent : VmEvent
    {
    }

    public class VmPoweredOffEvent : VmEvent
    {
    }

    public class VmPoweredOnEvent : VmEvent
    {
    }

    public class VmReconfiguredEvent : VmEvent
    {
    }

    public class VmRemovedEvent : VmEvent
    {
    }

    public class VmStartingEvent : VmEvent
    {
    }

    public class VmStoppingEvent : VmEvent
    {
    }

    public class VmSuspendedEvent : VmEvent
    {
    }

    public class VmSuspendingEvent : VmEvent
    {
    }

    public class VmUuidAssignedEvent : VmEvent
    {
    }

    public class VmfsDatastoreInfo : DatastoreInfo
    {
        public HostVmfsVolume vmfs;
    }

    public class VsanHostConfigInfo
    {
        public VsanHostFaultDomainInfo faultDomainInfo;
    }

    public class VsanHostFaultDomainInfo
    {
        public string name;
    }

    public class VslmCreateSpec
    {
        public string name;
        public long capacityInMB;
        public VslmCreateSpecBackingSpec backingSpec;
    }

    public class VslmCreateSpecBackingSpec
    {
        public ManagedObjectReference datastore;
    }

    public class VslmCreateSpecDiskFileBackingSpec : VslmCreateSpecBackingSpec
    {
        public string provisioningType;
    }

    public class WaitOptions
    {
        public int maxWaitSeconds;
        [XmlIgnore]
        public bool maxWaitSecondsSpecified;
    }

    public enum CustomizationLicenseDataMode
    {
        perServer,
        perSeat,
    }

    public enum EventFilterSpecRecursionOption
    {
        self,
        children,
        all,
    }

    public enum HostSystemConnectionState
    {
        connected,
        notResponding,
        disconnected,
    }

    public enum ManagedEntityStatus
    {
        gray,
        green,
        yellow,
        red,
    }

    public enum ObjectUpdateKind
    {
        modify,
        enter,
        leave,
    }

    public enum PerfStatsType
    {
        absolute,
        delta,
        rate,
    }

    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none,
    }

    public enum PropertyChangeOp
    {
        add,
        remove,
        assign,
        indirectRemove,
    }

    public enum TaskInfoState
    {
        queued,
        running,
        success,
        error,
    }

    public enum VirtualDeviceConfigSpecFileOperation
    {
        create,
        destroy,
        replace,
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        add,
        remove,
        edit,
    }

    public enum VirtualDiskCompatibilityMode
    {
        virtualMode,
        physicalMode,
    }

    public enum VirtualDiskMode
    {
        persistent,
        nonpersistent,
        undoable,
        independent_persistent,
        independent_nonpersistent,
        append,
    }

    public enum VirtualMachineConnectionState
    {
        connected,
        disconnected,
        orphaned,
        inaccessible,
        invalid,
    }

    public enum VirtualMachineFaultToleranceState
    {
        notConfigured,
        disabled,
        enabled,
        needSecondary,
        starting,
        running,
    }

    public enum VirtualMachineMovePriority
    {
        lowPriority,
        highPriority,
        defaultPriority,
    }

    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended,
    }

    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOld,
        toolsOk,
    }

    public enum VirtualSCSISharing
    {
        noSharing,
        virtualSharing,
        physicalSharing,
    }

}
