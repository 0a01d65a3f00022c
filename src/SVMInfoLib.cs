/*
 * Gathers what is known about one VM: identifiers, configuration, disks, snapshots, network cards,
 * datastores, sizes, power and tools state, and its host and cluster. Being a struct, assigning it
 * copies every field, but the list fields still refer to the same List objects, so changing a
 * copy's list changes the original's. Unset fields keep their defaults: null strings and lists,
 * zero numbers, false flags.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;

namespace VISDKWrapper
{
	public struct SVMInfoLib
	{
		// following information is fetched in bulk getVMInfo() api
		public Vim25Api.ManagedObjectReference moRef;
		/// <summary>
		/// Nothing keeps this string in step with moRef; the two are set independently, and the
		/// same holds for the host and cluster reference pairs below.
		/// </summary>
		public string strMoRef;
		public string strName;
		public string strGuestOSName;
		public string strUuid;
		public string strBiosUuid;
		public string strInstanceUuid;
		public string strConfigFile;
        public List<SDiskLib> diskList;
        public List<SDiskControllerLib> diskControllerList;
        public SFileLayoutLib fileLayout;
		public List<SSnapshotLib> snapshotList;

		public int m_nStubbedSubclientID;
        public List<VMSVDataStore> dataStores;
        public List<SVMNetworkCardLib> networkCards;
		public VMScsiController scsiController;

		public string strDataStoreName;
        public string strDataCenterName;
		public string strDataCenterPath;
        public string strResourcePoolPath;
		public string strInventoryPath;

		public long numOfCPU;
		public long numDisks;
		public long memorySizeInMB;
		public long memoryResvInMB;
		public string vmVersion;
		public Boolean changeTrackingEnabled;

		public Boolean templateVM;
        public long memoryOverhead;
        public long memoryLimit;
        public long memoryShares;
        public long memoryOverheadLimit;
        public long memoryReservation;
        public int numEthernetCards;
		public int toolsVersion;
		/// <summary>
		/// These state fields are plain ints, so no enum limits which values they can hold.
		/// </summary>
		public int connectionState;
		public int faultToleranceState;
		public int faultToleranceRole;
		public int poweredState;
		/// <summary>
		/// Boot and suspend times are kept as strings, unlike SSnapshotLib, which uses DateTime.
		/// </summary>
		public string bootTime;
        public string suspendTime;
		public int m_nPowerOffTimeInHours;
		public string ipAddress;
        public string dnsHostName;
        public int toolsStatus;

		// host information
		public Vim25Api.ManagedObjectReference hostMoref;
		public string hostMorefString;
		public string hostName;
		public string hostVersion;
		public string hostBuild;
		public string hostFullVersion;
        public int hostConnectionState;

		// cluster information
		public Vim25Api.ManagedObjectReference clusterMoref;
		public string clusterMorefString;
		public string clusterName;
        public string strGuestOSVersion;
        public string workingLocation;
        public long notSharedStorage; //in bytes
		public Boolean vAppEnabled;
		public Boolean supportPVEnabled;
		public string isoPath;
        public string notes;
		public List<SVMOptionValueLib> customAttributes;
		public List<SVMOptionValueLib> optionValues;
		public Boolean bDiskUUIDEnabled;

		/// <summary>
		/// Set separately from snapshotList; nothing here keeps this flag consistent with whether
		/// that list is empty.
		/// </summary>
		public bool bIsSnapPresent;
		
		// vmpath info of vm disks is collected from hostd
		public List<String> vmPaths;
        public string GxStubReparseData;

        //Advanced properties
        public string strToolsStatus;
        public string strFirmware;
        public long guestSize;
        public long provisionedSize;
        public long usedSize;
        public long videoRamSizeInKb;

        public List<SVMOwnerInfoLib> owners;
        public string vmStoragePolicyName;
        public string vmStoragePolicyId;

        public string managedBy;
        public string managedByType;
	}
}
