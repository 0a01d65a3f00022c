/*
 * Wraps Vim25 API calls that describe and change datastores on hosts. It lists datastores and
 * their extents, maps each VMFS extent to its SCSI LUN and storage target, and mounts or unmounts
 * snapshot copies of datastores. Read paths fetch host properties such as config.storageDevice
 * through vmUtils and build SDatastoreInfoLib and SSCSILUNInfoLib records, plus one
 * brace-delimited extent string per LUN. Mounting runs signatureVolume, then
 * ResolveMultipleUnresolvedVmfsVolumes and RenameDatastore, falling back to MountSignaturedVolumes
 * or MountSnap; unmounting runs UnMountSnap and UnMountVMFSVolume. Many catch blocks store the
 * exception message in lastErrorString, and RefreshDSInfoList rebuilds the _dsArr list that
 * GetDSInfoList returns.
 */
using System;
using System.Security.Policy;
using CVVSWrapperLibManaged;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using Vim25Api;
using System.Threading;

namespace VISDKWrapper
{
    /// <summary>
    /// Holds the connection, logger, helper and operations objects it is given, plus two pieces of
    /// state: the datastore list built by RefreshDSInfoList and the last error text. vmWrapper is a
    /// public field that the constructor does not set, so it must be assigned before
    /// FillDSInfoVMInfoList or RefreshDSInfoList with nonzero flags can run.
    /// </summary>
    public class Datastore
    {
        /// <summary>
        /// Written as the value of the version field, the last field of each extent string that
        /// PopulateExtentInformation builds.
        /// </summary>
        public const string version = "10";
        /// <summary>
        /// Bit 32 of nBasicPropFlags. When it is set, RefreshDSInfoList also looks up each
        /// datastore's LUN extents through GetLUNSAssociatedWithDS.
        /// </summary>
        private const ulong PropFlagScsiLunInfo = 0x100000000UL;
        /// <summary>
        /// Bit 33 of nBasicPropFlags. When it is set, FillDSInfoVMInfoList keeps every VM that
        /// FillVMInfoList returns instead of filtering them by the datastore prefix in their config
        /// file path.
        /// </summary>
        private const ulong PropFlagConfigFileLite = 0x200000000UL;
        /// <summary>
        /// Bit 63 of nBasicPropFlags. When it is set, FillDSInfoList keeps datastores whose names
        /// contain _GX_BACKUP, which it otherwise drops. MountSignaturedVolumes passes this flag so
        /// that snapshot datastores carrying that suffix are still among the candidates it checks.
        /// </summary>
        private const ulong PropFlagDatastoreNameWithGxBackup = 0x8000000000000000UL;
        /// <summary>
        /// Used directly for the Vim25 service calls in this class, such as RetrieveProperties,
        /// UnregisterVM and the storage-system calls. The version checks instead read the
        /// connection held by vmUtils.
        /// </summary>
        public SvcConnection _mconnection;
        VMUtils vmUtils;
        /// <summary>
        /// Replaced by a new list at the start of each RefreshDSInfoList call. GetDSInfoList
        /// returns null until the first refresh.
        /// </summary>
        List<SDatastoreInfoLib> _dsArr;
        public TalneRen vmWrapper;
        public EvDebugWrapper logger;
        public VMOperations vmOperation;
        /// <summary>
        /// Overwritten by each recorded failure and not cleared when a later call succeeds, so it
        /// can still hold the text of an older failure.
        /// </summary>
        string lastErrorString;
        /// <summary>
        /// Only stores the collaborators. It makes no service calls, and it leaves vmWrapper and
        /// _dsArr unset.
        /// </summary>
        public Datastore(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _utils, VMOperations _operations)
        {
            _mconnection = _connection;
            logger=_logger;
            vmUtils = _utils;
            vmOperation = _operations;
        }
        /// <summary>
        /// Returns the text from the most recent failure recorded by a method here, or null if no
        /// failure has been recorded since construction.
        /// </summary>
        public string GetLastErrorString()
        {
            return lastErrorString;
        }
        #region Storage Adapter Target
        /// <summary>
        /// Walks the host's SCSI topology to find the first LUN whose scsiLun equals Key, and hands
        /// that target's transport to GetTargetAdapterInfo, which fills adapterInfo and appends the
        /// target fields to strExtent. Returns true only when a LUN matched and
        /// GetTargetAdapterInfo accepted the target. An exception is logged, stored in
        /// lastErrorString and gives false.
        /// </summary>
        public bool GetscsiTopology(ManagedObjectReference hostmoref, string Key, string UUID, ref string strExtent,ref SHostStorageAdapterInfoLib adapterInfo)
        {
            string methodName = "GetscsiTopology";
            logger.DebugLvl(methodName, 10, "Start >>");
            // hostTargetTransport, hostAdapter and hostAdapterKey hold the values of the target
            // and adapter currently being scanned, so the match handler receives the ones that
            // carry the LUN.
            HostTargetTransport hostTargetTransport = null;
            string hostAdapter = "";
            string hostAdapterKey = "";
            // Every string field of adapterInfo is cleared first, so on a miss the caller sees
            // empty values rather than whatever the struct held before.
            adapterInfo.strportWorldWideName = "";
            adapterInfo.strAdapterType = "";
            adapterInfo.strIscsiAlias = "";
            adapterInfo.strIscsiName = "";
            adapterInfo.strnodeWorldWideName = "";
            adapterInfo.strRemoteHost = "";
            adapterInfo.strRemotePath = "";
            bool isTargetFound = false;
            try
            {
                logger.DebugLvl(methodName, 10, "Searching LUN with UUID:{0} and Key:{1}",UUID.ToString(),Key.ToString());
                DynamicProperty[] dynamicPropertieshs = vmUtils.getDynamicProarray(hostmoref, "config.storageDevice.scsiTopology");
                // Only the first returned property is read, because the request names a single
                // path. An empty result throws here and ends in the catch with false.
                HostScsiTopology hScsiTopology = (HostScsiTopology)dynamicPropertieshs[0].val;
                HostScsiTopologyInterface[] adapter = hScsiTopology.adapter;
                logger.DebugLvl(methodName, 10, "Host Adapter Count:{0}" , adapter.Length.ToString());
                for (int hstAdpter = 0; hstAdpter < adapter.Length; hstAdpter++)
                {
                    hostAdapter = adapter[hstAdpter].adapter;
                    // Only adapter strings that contain one of the three HBA names are searched.
                    // LUNs that are reachable only through parallel, block or other adapters are
                    // never matched.
                    if(!(hostAdapter.Contains("InternetScsiHba") || hostAdapter.Contains("FibreChannelHba") || hostAdapter.Contains("FibreChannelOverEthernetHba")))
                    {
                        logger.DebugLvl(methodName, 10, "Skipping HBA:[{0}]",hostAdapter.ToString());
                        continue;
                    }
                    hostAdapterKey = adapter[hstAdpter].key;
                    
                    
                    HostScsiTopologyTarget[] targets = adapter[hstAdpter].target;
                    // An adapter that reports no targets contributes nothing and the scan moves to
                    // the next adapter.
                    if (null != targets)
                    {
                        for (int tgt = 0; tgt < targets.Length; tgt++)
                        {
                            hostTargetTransport = targets[tgt].transport;
                            HostScsiTopologyLun[] luns = targets[tgt].lun;
                            for (int lun = 0; lun < luns.Length; lun++)
                            {
                                string luns_key = luns[lun].key;
                                string luns_lun = luns[lun].scsiLun;


                                // The right operand alone already accepts any LUN whose scsiLun
                                // equals Key, so the key comparison does not narrow the result.
                                // For example Key "k1" matches a LUN with scsiLun "k1" and any
                                // key.
                                if ((luns_key.Equals(UUID) && luns_lun.Equals(Key)) || luns_lun.Equals(Key))
                                {
                                    // The break leaves only the LUN loop. If GetTargetAdapterInfo
                                    // rejected this target, isTargetFound stays false and the scan
                                    // goes on with the next target and adapter, where the same Key
                                    // may match again.
                                    isTargetFound = GetTargetAdapterInfo(hostmoref,hostTargetTransport, ref adapterInfo,hostAdapter,hostAdapterKey,ref strExtent);
                                    break;
                                }
                            }
                            if (isTargetFound)
                                break;
                        }
                        if (isTargetFound)
                            break;
                    }
                }

            }
            catch (Exception err)
            {
                // The error text is only logged, and it starts with another method's name. Callers
                // can read err.Message through GetLastErrorString.
                string strErr = "GetAllManagedObjects failed! " + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "Error:", strErr); 
                lastErrorString = err.Message;
            }
            return isTargetFound;
        }
        /// <summary>
        /// Fills adapterInfo and appends type-specific fields to strExtent according to the
        /// transport subtype. For iSCSI it also reads the host bus adapters to find the configured
        /// static target with the same iSCSI name; for Fibre Channel it formats the world wide
        /// names in hex. Any other transport changes nothing and still returns true. Returns false
        /// for an iSCSI static target with an empty address or port 0, for an FC port WWN of 0, or
        /// on an exception.
        /// </summary>
        public bool GetTargetAdapterInfo(ManagedObjectReference hostmoref, HostTargetTransport hostTargetTransport, ref SHostStorageAdapterInfoLib adapterInfo,string hostAdapter,string hostAdapterKey,ref string strExtent)
        {
            string methodName = "GetTargetAdapterInfo";
            try
            {
                if (hostTargetTransport is HostInternetScsiTargetTransport)
                {
                    HostInternetScsiTargetTransport hostInternetScsiTargetTransport = (HostInternetScsiTargetTransport)hostTargetTransport;
                    // The name is logged before it is assigned, so the log shows the value the
                    // caller left in adapterInfo, which is empty when the caller is
                    // GetscsiTopology.
                    logger.DebugLvl(methodName, 10, "Target is iscsi with Name:{0}" ,adapterInfo.strIscsiName.ToString());
                    adapterInfo.strAdapterType = "iscsi";
                    adapterInfo.strIscsiAlias = hostInternetScsiTargetTransport.iScsiAlias;
                    adapterInfo.strIscsiName = hostInternetScsiTargetTransport.iScsiName;
                    // The host bus adapters are fetched only in the iSCSI branch, as one extra
                    // property read for each iSCSI match.
                    DynamicProperty[] dynamicPropertieshs = vmUtils.getDynamicProarray(hostmoref, "config.storageDevice.hostBusAdapter");
                    HostHostBusAdapter[] hostBustAdpter = (HostHostBusAdapter[])dynamicPropertieshs[0].val;
                    for (int hba = 0; hba < hostBustAdpter.Length; hba++)
                    {
                        HostHostBusAdapter hostHostBusAdapter = hostBustAdpter[hba];
                        // An iSCSI HBA matches when its key equals either the topology adapter
                        // string or the topology interface key, so either form of identifier finds
                        // it.
                        if ((( hostHostBusAdapter is HostInternetScsiHba) && hostAdapter.Equals(hostHostBusAdapter.key)) || (hostHostBusAdapter is HostInternetScsiHba && hostAdapterKey.Equals(hostHostBusAdapter.key)))
                        {
                            HostInternetScsiHba hostInternetScsiHba = (HostInternetScsiHba)hostHostBusAdapter;
                            HostInternetScsiHbaStaticTarget[] hostInternetScsiHbaStaticTarget = hostInternetScsiHba.configuredStaticTarget;
                            for (int tgt = 0; tgt < hostInternetScsiHbaStaticTarget.Length; tgt++)
                            {
                                if (hostInternetScsiHbaStaticTarget[tgt].iScsiName.Equals(adapterInfo.strIscsiName))
                                {
                                    // With an address, the remote host and path both become
                                    // address:port; for example host1 with port 3260 gives
                                    // host1:3260. Without an address, the static target's parent
                                    // is used for both.
                                    if (null != hostInternetScsiHbaStaticTarget[tgt].address)
                                    {
                                        // An empty address or a zero port rejects the whole
                                        // target. The method returns false before anything is
                                        // appended to strExtent.
                                        if (hostInternetScsiHbaStaticTarget[tgt].address.Equals("") || hostInternetScsiHbaStaticTarget[tgt].port == 0)
                                            return false;
                                        string IscsiAddressPort = "";
                                        IscsiAddressPort = hostInternetScsiHbaStaticTarget[tgt].address;
                                        IscsiAddressPort += ":";
                                        IscsiAddressPort += hostInternetScsiHbaStaticTarget[tgt].port.ToString();
                                        logger.Debug(methodName, "IscsiAddressPort:{0}", IscsiAddressPort);
                                        adapterInfo.strRemoteHost = IscsiAddressPort;
                                        adapterInfo.strRemotePath = IscsiAddressPort;
                                    }
                                    else
                                    {
                                        String IscsiAddressPort = hostInternetScsiHbaStaticTarget[tgt].parent;
                                        adapterInfo.strRemoteHost = IscsiAddressPort;
                                        adapterInfo.strRemotePath = IscsiAddressPort;
                                    }
                                    // Only the first static target with a matching name is used,
                                    // even if several HBAs or entries carry the same name.
                                    break;
                                }

                            }
                        }
                    }
                    //----------------Build extent----------------------
                    strExtent += ",type:iscsi";
                    // The extent takes the transport's first address for both remotehost and
                    // remotepath, separately from the static-target values stored in adapterInfo
                    // above. An empty or null address array throws and ends in the catch.
                    strExtent += ",remotehost:";
                    strExtent += hostInternetScsiTargetTransport.address[0];
                    strExtent += ",remotepath:";
                    strExtent += hostInternetScsiTargetTransport.address[0];
                    strExtent += ",targetiscsiname:";
                    strExtent += hostInternetScsiTargetTransport.iScsiName;
                    strExtent += ",targetiscsialias:";
                    strExtent += hostInternetScsiTargetTransport.iScsiAlias;
                }
                else
                    if (hostTargetTransport is HostFibreChannelTargetTransport)
                    {
                        HostFibreChannelTargetTransport hostFibreChannelTargetTransport = (HostFibreChannelTargetTransport)hostTargetTransport;
                        logger.DebugLvl(methodName,10,"Target is FC with WWPN:{0}" , adapterInfo.strportWorldWideName.ToString());
                        adapterInfo.strAdapterType = "fiber";
                        // The type field is appended before the WWN check, so a rejected FC target
                        // still leaves ",type:fiber" in strExtent.
                        strExtent += ",type:fiber";
                        // A zero port WWN rejects the target. The node WWN is not checked.
                        if(hostFibreChannelTargetTransport.portWorldWideName==0)
                        {
                            return false;
                        }
                        // Convert.ToString with base 16 gives lowercase hex without leading zeros;
                        // for example 0x20000025B5 becomes "20000025b5".
                        adapterInfo.strnodeWorldWideName = Convert.ToString(hostFibreChannelTargetTransport.nodeWorldWideName,16);
                        adapterInfo.strportWorldWideName = Convert.ToString(hostFibreChannelTargetTransport.portWorldWideName,16);
                        strExtent += ",targetwwpn:";
                        strExtent += Convert.ToString(hostFibreChannelTargetTransport.portWorldWideName,16);
                    }

            }
            catch (Exception err)
            {
                string strErr = "GetAllManagedObjects failed! " + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "Error:", strErr);
                lastErrorString = err.Message;
                return false;
            }
            return true;
        }
        #endregion

        #region DatastoreMethods

        /// <summary>
        /// Reads the datastore's info property and returns records for its extents as seen from the
        /// given host. For VMFS it matches each extent's disk name against the host's LUN canonical
        /// names and runs PopulateExtentInformation, keeping a LUN only when that returns 1. For
        /// NAS it returns one record holding the remote host and path. Returns an empty list for a
        /// null host, missing info, no host LUNs, an info type that is neither, or an exception.
        /// </summary>
        public List<SSCSILUNInfoLib> LookupExtentsInfoWithDSHost(ManagedObjectReference hostmoref, ManagedObjectReference dsmoref, ref List<string> extentsList)
        {
            string methodName = "LookupExtentsInfoWithDSHost";
            List<SSCSILUNInfoLib> sscsiLunInfoLibList = new List<SSCSILUNInfoLib>();
            try
            {
                if(hostmoref!=null)
                    logger.DebugLvl(methodName, 10, "HostMoref:{0}", hostmoref.Value.ToString());
                if (null != hostmoref)
                {
                    // The host name is used only in log messages.
                    string hostName = (string)vmUtils._GetPropFromMoref(hostmoref, "name");
                    DynamicProperty[] hostFileSystemBrowserdynamicProperties = vmUtils.getDynamicProarray(dsmoref, "info");

                    // Handles NFS datastores.
                    if (hostFileSystemBrowserdynamicProperties == null || hostFileSystemBrowserdynamicProperties.Length == 0)
                    {
                        logger.Error(methodName, "Datastore [{0}] info is not available on host [{1}]", dsmoref.Value.ToString(), hostName);
                        // An empty list here is the signal GetLUNSAssociatedWithDS uses to try
                        // another host that mounts the datastore.
                        return sscsiLunInfoLibList;
                    }
                    logger.DebugLvl(methodName, 10, "Datastore [{0}] info has [{1}] properties", dsmoref.Value.ToString(), hostFileSystemBrowserdynamicProperties.Length);

                    if (hostFileSystemBrowserdynamicProperties[0].val is VmfsDatastoreInfo)
                    {
                        // The host's LUN list is fetched once and then searched for every extent
                        // below.
                        DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(hostmoref, "config.storageDevice.scsiLun");
                        if (dynamicProperties == null || dynamicProperties.Length == 0)
                        {
                            logger.Error(methodName, "No SCSI datastore(s) found on host [{0}]", hostName);
                            return sscsiLunInfoLibList;
                        }
                        ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
                        VmfsDatastoreInfo vmfsDatastoreInfo = (VmfsDatastoreInfo)hostFileSystemBrowserdynamicProperties[0].val;
                        HostVmfsVolume hVms = vmfsDatastoreInfo.vmfs;
                        HostScsiDiskPartition[] extent = hVms.extent;
                        // For each extent the host LUNs are scanned for an equal canonical name. A
                        // volume with 2 extents on a host with 10 LUNs makes up to 20 comparisons,
                        // and PopulateExtentInformation runs once per equal name until one is
                        // accepted.
                        for (int j = 0; j < extent.Length; j++)
                        {
                            for (int k = 0; k < scsiLuns.Length; k++)
                            {                               
                                logger.DebugLvl(methodName, 10, "canonical name:[{0}] Disk Name:[{1}]", scsiLuns[k].canonicalName.ToString(), extent[j].diskName.ToString());
                                // After an accepted LUN the inner loop breaks. A LUN that
                                // PopulateExtentInformation rejects lets the search continue over
                                // later LUNs for the same extent.
                                if (scsiLuns[k].canonicalName.Equals(extent[j].diskName))
                                {
                                    string strExtent = "";
                                    SSCSILUNInfoLib sscsiLunInfoLib = new SSCSILUNInfoLib();
                                    if (PopulateExtentInformation(hostmoref, scsiLuns[k], ref strExtent, ref sscsiLunInfoLib) == 1)
                                    {
                                        // The extent string and the record are added together, so
                                        // entries appended here to extentsList stay in step with
                                        // the returned list.
                                        extentsList.Add(strExtent);
                                        sscsiLunInfoLibList.Add(sscsiLunInfoLib);
                                        logger.Debug(methodName, "Extent info found with host [{0}] for lun [{1}]", hostName, scsiLuns[k].canonicalName.ToString());
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (hostFileSystemBrowserdynamicProperties[0].val is NasDatastoreInfo)
                    {
                        SSCSILUNInfoLib sscsiLunInfoLib = new SSCSILUNInfoLib();
                        NasDatastoreInfo nasDatastoreInfo = (NasDatastoreInfo)hostFileSystemBrowserdynamicProperties[0].val;
                        HostNasVolume hNFS = nasDatastoreInfo.nas;
                        // Every NAS datastore gets this fixed vendor string instead of a value
                        // read from the host.
                        sscsiLunInfoLib.strVendor = "NETAPP  ";
                        sscsiLunInfoLib.TargetAdapter.strAdapterType = hNFS.type.ToString();
                        logger.DebugLvl(methodName, 2, "This is {0} Datastore.",sscsiLunInfoLib.TargetAdapter.strAdapterType);
                        if (null != hNFS)
                        {
                            sscsiLunInfoLib.TargetAdapter.strRemoteHost = hNFS.remoteHost;
                            sscsiLunInfoLib.TargetAdapter.strRemotePath = hNFS.remotePath;
                        }
                        else
                            logger.Error(methodName, "Host details for NAS datastore [{0}] are not available", dsmoref.Value.ToString());
                        sscsiLunInfoLibList.Add(sscsiLunInfoLib);
                    }
                }
            }
            catch (Exception err)
            {
                logger.Debug(methodName, "LookupExtentsInfoWithDSHost failed with error {0}", err.ToString());
                lastErrorString = err.Message;
            }
            return sscsiLunInfoLibList;
        }

       /// <summary>
       /// Reads runtime.inMaintenanceMode and the host name; the name is fetched only for the log
       /// line. The unboxing cast needs the property to come back as a bool, and any failure here
       /// propagates to the caller.
       /// </summary>
       bool IsHostInMaintenanceMode(ManagedObjectReference hostMoref)
        {
            string methodName = "IsHostInMaintenanceMode";
            bool inMaintenanceMode = (bool)vmUtils._GetPropFromMoref(hostMoref, "runtime.inMaintenanceMode");
            string hostName = (string)vmUtils._GetPropFromMoref(hostMoref, "name");
            if (inMaintenanceMode)
            {                
                logger.Debug(methodName, "Host [{0}] in maintenance mode.", hostName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the passed host first, then every other host that mounts the datastore and is not
        /// in maintenance mode, stopping at the first host that yields any records. A null host
        /// returns an empty list without looking at other hosts. extentsList is shared by all
        /// attempts, and only accepted extents are added to it.
        /// </summary>
        public List<SSCSILUNInfoLib> GetLUNSAssociatedWithDS(ManagedObjectReference hostMorefFords, ManagedObjectReference dsmoref, List<string> extentsList)
        {
            string methodName = "GetLUNSAssociatedWithDS";
            #region registry read
            List<SSCSILUNInfoLib> sscsiLunInfoLibList = new List<SSCSILUNInfoLib>();
            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            // The bUseArrayInquiry registry value is only logged here and does not change the
            // lookup.
            string strUseArrayInquiry = cvpiWrapper.getRegistryValue("bUseArrayInquiry", "false");
            if (String.Equals(strUseArrayInquiry, "true", StringComparison.OrdinalIgnoreCase))
                logger.Debug(methodName, "UseArray: {0}",strUseArrayInquiry.ToString());
                #endregion

            // With no starting host there is no fallback either, so the result is empty.
            if (null == hostMorefFords)
                return sscsiLunInfoLibList;

            try
            {
                string hostName= (string) vmUtils._GetPropFromMoref(hostMorefFords, "name");
                logger.DebugLvl(methodName, 2, "Passed in host [{0}] for extents info request", hostName);
                #region Checking with Passed in host context
                /*This call may return empty list. In that case 
                fall back to using hosts from DS context.*/
                sscsiLunInfoLibList = LookupExtentsInfoWithDSHost(hostMorefFords, dsmoref, ref extentsList);
                #endregion
                //try again with another host of DS
                if (sscsiLunInfoLibList.Count == 0)
                {
                    logger.DebugLvl(methodName, 2, "Info not found with passed in host [{0}]. Attempting to look up extents info with ds hosts", hostName);
                    #region Scanning hosts with DS
                    // Mounts are read only when the passed host gave nothing. A null mount array
                    // throws and is caught below, returning the empty list.
                    DatastoreHostMount[] hostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsmoref, "host");
                    for (int i = 0; i < hostMounts.Length; i++)
                    {
                        ManagedObjectReference hostMoref = hostMounts[i].key;

                        #region Skip current host
                        // Hosts are compared by moref Value, so the passed host is not queried a
                        // second time.
                        if (hostMounts[i].key.Value.Equals(hostMorefFords.Value))
                        #endregion
                        {
                            continue;
                        }

                        #region Skip hosts which are in maintenance mode
                        // Hosts in maintenance mode are skipped. An exception from this check ends
                        // the whole search through the catch.
                        if (IsHostInMaintenanceMode(hostMoref))
                        {
                            continue;
                        }
                        #endregion

                        //Now try LookupExtentsInfoWithDSHost with each other host
                        sscsiLunInfoLibList = LookupExtentsInfoWithDSHost(hostMoref, dsmoref, ref extentsList);
                        // Each attempt replaces the list, so the result comes from a single host
                        // and is not merged across hosts.
                        if (sscsiLunInfoLibList.Count > 0)
                            break;
                    }
                    #endregion
                }
            }
            catch (Exception err)
            {
                logger.Debug(methodName, "GetLUNSAssociatedWithDS failed with error {0}", err.ToString());
                lastErrorString = err.Message;
            }
            return sscsiLunInfoLibList;
        }
        #endregion

        #region FormatDatastoreFunctions
        /// <summary>
        ///  SDatastoreInfoLib getter
        /// </summary>
        public List<SDatastoreInfoLib> GetDSInfoList()
        {
            return (this._dsArr);
        }

        /// <summary>
        ///  Fetch all VM info for a particular DS
        /// </summary>
        /// <param name="sDSInfo">input SDatastoreInfoLib struct where vmInfoList needs to be
        /// populated</param>
        /// <param name="dsMoref">input moref of the DS, whose VM(s) need to be fetched</param>
        /// <param name="nBasicPropFlags">input value specifying which basic properties to fetch the values for eg: TalneRen.PropFlagBasic.HW_CPU|TalneRen.PropFlagBasic.NAME</param>
        /// <param name="nExPropFlags">input value specifying which basic properties to fetch the values for eg: TalneRen.PropFlagEx.HW_CPU_INFO|TalneRen.PropFlagEx.DISK|TalneRen.PropFlagEx.VERSION_INFO</param>
        /// <note> Algorithm: For a DS, fetch all VM info. Based on the input
        /// nBasicPropFlags, filter the VM info to fetch only those VM that belong to this DS</note>

        public void FillDSInfoVMInfoList(ref SDatastoreInfoLib sDSInfo, ManagedObjectReference dsMoref,
            ulong nBasicPropFlags, int nExPropFlags)
        {
            // Collects all VM info for the datastore through vmWrapper, which must already be
            // assigned, then keeps only the VMs whose config file sits on this datastore unless
            // flag bit 33 asks for the unfiltered list.
            List<SVMInfoLib> tempVMInfoList = new List<SVMInfoLib>();

            // Getting All VM(s) info
            vmWrapper.FillVMInfoList(ref tempVMInfoList, dsMoref, nBasicPropFlags, nExPropFlags);

            // filter the VM info to remove those VM that do not belong to this DS
            if ((nBasicPropFlags & PropFlagConfigFileLite) == 0)
                FilterVMInfoListByPrimaryDatastore(out sDSInfo.vmInfoList, tempVMInfoList, sDSInfo.strDataStoreName);
            else
                sDSInfo.vmInfoList = tempVMInfoList;
        }
        /// <summary>
        ///  Refresh/ re-populate the internal object
        /// </summary>
        /// <param name="nBasicPropFlags">input value specifying which basic properties to fetch the values for eg: TalneRen.PropFlagBasic.HW_CPU|TalneRen.PropFlagBasic.NAME</param>
        /// <param name="nExPropFlags">input value specifying which basic properties to fetch the values for eg: TalneRen.PropFlagEx.HW_CPU_INFO|TalneRen.PropFlagEx.DISK|TalneRen.PropFlagEx.VERSION_INFO</param>
        public int RefreshDSInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            // Rebuilds _dsArr from every datastore that GetAllManagedObjectForDS returns. Each
            // datastore gets its summary and VMFS or NFS details, its LUN extents when bit 32 is
            // set, and its VMs when any flag is set. A datastore that throws is logged and left
            // out while the rest continue. Success returns the number of datastores collected, 0
            // if none; a failed listing or an outer exception returns CV_FAIL.
            String methodName = "RefreshDSInfoList";
            string strErr = "";
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            // The list is replaced before the query, so after a failed refresh GetDSInfoList
            // returns an empty list rather than the previous results.
            _dsArr = new List<SDatastoreInfoLib>();

            try
            {
                ObjectContent[] objContent = new ObjectContent[1];

                // A return of 0 from GetAllManagedObjectForDS signals failure, and strErr then
                // carries the reason for the log line.
                if (0 == vmUtils.GetAllManagedObjectForDS(ref strErr, ref objContent))
                {
                    logger.Debug(methodName, "GetAllManagedObjectForDs failed - {0}! ", strErr);
                    return ((int)TalneRen.CVStatus.CV_FAIL);
                }

                SDatastoreInfoLib dstInfo = new SDatastoreInfoLib();
                for (int i = 0; i < objContent.Length; i++)
                {
                    ObjectContent obj = objContent[i];
                    ManagedObjectReference entirename = obj.obj;

                    // Objects of other types in the listing are skipped.
                    if (entirename.type.Equals("Datastore"))
                    {
                        try
                        {
                            // populate from the DS MoRef
                            dstInfo = _GetDSInfoFromDSMoref(entirename, null);
                            // extentsList is created before the extent lookup because
                            // GetLUNSAssociatedWithDS appends to it and does not create it.
                            dstInfo.extentsList = new List<string>();

                            if ((nBasicPropFlags & PropFlagScsiLunInfo)!=0)
                            {
                                // The lookup starts with the first host that mounts the datastore.
                                DatastoreHostMount[] dsMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(entirename, "host");
                                // When no host mounts the datastore, null is passed and
                                // GetLUNSAssociatedWithDS returns an empty list without querying.
                                dstInfo.extentsInfoList = GetLUNSAssociatedWithDS(dsMounts != null && dsMounts.Length > 0 ? dsMounts[0].key : null, entirename, dstInfo.extentsList);
                            }
                            // Fill VM info for this DS
                            if(nBasicPropFlags != 0)
                            {
                                FillDSInfoVMInfoList(ref dstInfo, entirename, nBasicPropFlags, nExPropFlags);
                            }
                            _dsArr.Add(dstInfo);
                        }
                        catch (Exception err1)
                        {
                            logger.Debug(methodName, "exception Processing DataStore {0} - {1}", entirename.ToString(), err1.ToString());
                            lastErrorString = err1.Message;
                        }
                    }
                }

                // On success this status is not what is returned; the method returns the datastore
                // count instead.
                status = (int)TalneRen.CVStatus.CV_OK;
            }
            catch (Exception err)
            {
                logger.Debug(methodName, "exception - {0}", err.ToString());
                return status;
            }
            return (_dsArr.Count);
        }
        /// <summary>
        ///  Fetch the Adapter List on the current ESX box.
        /// 
        /// </summary>
        /// <returns> SHostStorageAdapterInfoLib - describing each adapter in the form of
        /// its wwpn, iscsi target name etc info</returns>
        public List<SHostStorageAdapterInfoLib> GetAdapterList(ManagedObjectReference hmoref)
        {
            // Builds one record per host bus adapter. Online iSCSI adapters supply their alias and
            // name, block adapters only a type, and online Fibre Channel adapters their WWNs in
            // hex. Offline iSCSI and FC adapters are skipped, while parallel SCSI and other
            // adapter kinds are still added with default fields. An exception stops the loop and
            // returns the records collected so far.
            string methodName = "GetAdapterList";
            List<SHostStorageAdapterInfoLib> adapterInfoList = new List<SHostStorageAdapterInfoLib>();
            try
            {
                DynamicProperty[] dynamicPropertieshs = vmUtils.getDynamicProarray(hmoref, "config.storageDevice.hostBusAdapter");


                // Only the first property is read. An empty result throws and is caught, returning
                // an empty list.
                HostHostBusAdapter[] hostBustAdpter = (HostHostBusAdapter[])dynamicPropertieshs[0].val;
                for (int hba = 0; hba < hostBustAdpter.Length; hba++)
                {
                    SHostStorageAdapterInfoLib adapterInfo = new SHostStorageAdapterInfoLib();

                    if (hostBustAdpter[hba] is HostInternetScsiHba)
                    {
                        // The status comparison ignores case under the current culture, so
                        // "Online" and "ONLINE" both count as online.
                        if (!hostBustAdpter[hba].status.Equals("online",StringComparison.CurrentCultureIgnoreCase))
                        {
                            logger.Debug(methodName, "Skiping iSCSI Storage Adapter [{0}] status [{1}]", hostBustAdpter[hba].device,
                                hostBustAdpter[hba].status);
                            continue;
                        }
                        HostInternetScsiHba hostInternetScsiHba = (HostInternetScsiHba)hostBustAdpter[hba];
                        adapterInfo.strAdapterType = "iscsi";
                        adapterInfo.strIscsiAlias = hostInternetScsiHba.iScsiAlias;
                        adapterInfo.strIscsiName = hostInternetScsiHba.iScsiName;
                    }
                    else
                        if (hostBustAdpter[hba] is HostBlockHba)
                    {
                        adapterInfo.strAdapterType = "block";
                    }
                    else
                        if (hostBustAdpter[hba] is HostParallelScsiHba)
                        {
                        }
                        else
                            if (hostBustAdpter[hba] is HostFibreChannelHba)
                            {
                                if (!hostBustAdpter[hba].status.Equals("online",StringComparison.CurrentCultureIgnoreCase))
                                {
                                    logger.Debug(methodName, "Skiping FC Storage Adapter [{0}] status [{1}]", hostBustAdpter[hba].device,
                                        hostBustAdpter[hba].status);
                                    continue;
                                }
                                adapterInfo.strAdapterType = "fiber";
                                HostFibreChannelHba hostFibreChannelHba = (HostFibreChannelHba)hostBustAdpter[hba];
                                adapterInfo.strnodeWorldWideName = Convert.ToString(hostFibreChannelHba.nodeWorldWideName, 16);
                                adapterInfo.strportWorldWideName = Convert.ToString(hostFibreChannelHba.portWorldWideName, 16);
                            }
                    // Adapters that match none of the branches above are still added, with the
                    // default fields of a new SHostStorageAdapterInfoLib.
                    adapterInfoList.Add(adapterInfo);
                }
            }
            catch (Exception err)
            {
                string strErr = "GetAdapterList failed! " + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
            }
            return adapterInfoList;
        }
        /// <summary>
        ///  Get Datastore MOref using serial number for LUN on ESX server being queried
        /// <param name="hostMoref">input - host moref</param>
        /// <param name="strLunserialNo">input - the serial number to search for, in the referneced 
        /// ESX server.</param>
        /// </summary>
        /// <returns> datstore Moref, if found. null otherwise</returns>
        public ManagedObjectReference getDatastoreMorefUsingSerialNo(ManagedObjectReference hostMoref, string strLunserialNo)
        {
            /*
             * 1. For all Datastores, get DS attributes
             * 2. extract LUN serial no from DS attrib
             * 3. Compare and return the the DS moref
             */ 
            ManagedObjectReference dsMoref = null;

            // Lists the host's datastores through GetAllManagedObjectForDSForHost and, for each
            // one, gathers its LUNs with GetLUNSAssociatedWithDS starting from this host. It
            // returns the first datastore that has a LUN whose strUUID equals the serial number.
            // Each datastore costs a full extent lookup, so the work grows with the number of
            // datastores times their extents. Returns null when nothing matches or on an
            // exception.
            string methodName = "getDatastoreMorefUsingSerialNo";
            logger.Debug(methodName, "\nSearching For LUN serial Number:{0}", strLunserialNo.ToString());
            try
            {
                string strErr = "";
                ObjectContent[] objContent = new ObjectContent[1];
                if ((int)TalneRen.CVStatus.CV_FAIL == GetAllManagedObjectForDSForHost(ref strErr, hostMoref, ref objContent))
                {
                    strErr = "GetAllManagedObjectForDs failed for ! ";
                    return dsMoref;
                }

                /*Do client side filtering*/
                for (int i = 0; i < objContent.Length; i++)
                {
                    ObjectContent obj = objContent[i];
                    dsMoref = obj.obj;
                    // dsLuns is reset for each object, so an entry that is not a datastore is
                    // checked against an empty list and cannot match.
                    List<SSCSILUNInfoLib> dsLuns = new List<SSCSILUNInfoLib>();
                    if (dsMoref.type.Equals("Datastore"))
                    {
                        DatastoreSummary datastoreSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary");
                        logger.Debug(methodName, "Datastore name:[{0}]", datastoreSummary.name.ToString());
                        if (null != datastoreSummary)
                        {
                            logger.Debug(methodName, "\nDatastore Name Found :{0} ", datastoreSummary.name.ToString());
                        }
                        List<string> extentsList = new List<string>();
                        //Known Limitation: using first host we get may not always get
                        //proper info.
                        dsLuns = GetLUNSAssociatedWithDS(hostMoref,dsMoref, extentsList);
                    }
                    foreach (SSCSILUNInfoLib luns in dsLuns)
                    {
                        // The serial number must equal strUUID exactly, including case.
                        if (strLunserialNo.Equals(luns.strUUID))
                        {
                            return dsMoref;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                string strErr = "getDatastoreMorefUsingSerialNo failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
            }
            return null;
        }
        /// <summary>
        ///  SDatastoreinfoLib will contain the list of LUN to be made avaialble as a datastore
        /// </summary>
        /// <param name="hostMoref">hostMoref of the host onto which datastore needs to exposed</param>
        /// <param name="dsMountInfo">input flags describing the datastore in teh ESX server</param>
        /// <note>Algorithm: Expose each of LUN as datastore. It uses snapshot</note>
        public int MountSnap(ManagedObjectReference hostMoref,SDatastoreInfoLib dsMountInfo)
        {
            // NFS types are created through CreateNASDatastore. For other types it finds the
            // existing datastore that holds the first LUN in extentsInfoList, renames it to
            // strDataStoreName, and succeeds only if the datastore's summary then reports it
            // accessible. If the first LUN is not found, the call fails with CV_FAIL and later
            // LUNs are not tried.
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            string methodName = "MountSnap";
            ManagedObjectReference dsmorefToMount = null;
            logger.Debug(methodName, "Inside MountSnap");
            try
            {
                // StartsWith with ignoreCase true and a null culture compares under the current
                // culture, so a type such as "nfs41" also takes this branch.
                if (dsMountInfo.strDataStoreType.StartsWith("NFS",true,null))
                {
                    logger.Debug(methodName, "Request for NFS datastore creation");
                    status=vmOperation.CreateNASDatastore(hostMoref, dsMountInfo,dsMountInfo.strDataStoreType);
                    if (status == (int)TalneRen.CVStatus.CV_FAIL)
                        lastErrorString = vmOperation.GetLastErrorString();
                }
                else
                {
                    foreach (SSCSILUNInfoLib sscsiLUNInfoLib in dsMountInfo.extentsInfoList)
                    {
                        logger.Debug(methodName, "lun:{0}",sscsiLUNInfoLib.strUUID.ToString());
                        dsmorefToMount = getDatastoreMorefUsingSerialNo(hostMoref, sscsiLUNInfoLib.strUUID);
                        if (null != dsmorefToMount)
                            break;
                        else
                        {
                            logger.Debug(methodName, "Datastore with lun uuid:{0} not found",sscsiLUNInfoLib.strUUID.ToString());
                            lastErrorString = string.Format("Datastore with lun uuid:[{0}] not found" , sscsiLUNInfoLib.strUUID.ToString());
                            return (int)TalneRen.CVStatus.CV_FAIL;
                        }
                    }
                    logger.Debug(methodName, "re-naming the datastore:{0}",dsMountInfo.strDataStoreName.ToString());
                    // The rename gives the found datastore the requested name. The accessibility
                    // check that follows reads a fresh summary after the rename.
                    status = vmOperation.RenameDatastore(dsmorefToMount, dsMountInfo.strDataStoreName);
                    if ((int)TalneRen.CVStatus.CV_FAIL == status)
                    {
                        logger.Debug(methodName, "RenameDatastore_Task Failed");
                        return (int)TalneRen.CVStatus.CV_FAIL;
                    }
                    else
                    {
                        // Is Data Store INACCESSIBLE
                        logger.Debug(methodName, "datastore renamed successfully");
                        DatastoreSummary datastoreSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(dsmorefToMount, "summary");   
                        if (datastoreSummary.accessible)
                        {
                            logger.Debug(methodName, "datastore with Moref:[{0}] Name:[{1}] is in accessible state", dsmorefToMount.ToString() , dsMountInfo.strDataStoreName.ToString());
                            return (int)TalneRen.CVStatus.CV_OK;
                        }
                        else
                        {
                            logger.Debug(methodName, "datastore with name:[{0}] is not accessible", dsMountInfo.strDataStoreName.ToString());
                            lastErrorString = string.Format("Datastore is not accessible to ESX server");
                            return (int)TalneRen.CVStatus.CV_FAIL;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                string strErr = "MountSnap failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
            }
            return status;
        }
        /// <summary>
        ///  Un Mount Snap
        ///  <param name="dsMountInfo">input - datastore info struct.</param>
        /// </summary>
        /// 
        /// <returns> Returns an integer flag indicating success or failure</returns>
        public int UnMountSnap(ManagedObjectReference hostMoref,SDatastoreInfoLib dsMountInfo, string strLocalVMGUID, bool primaryDeviceMount)
        {
            // Finds the datastore by name on the host and returns CV_OK if it is already gone.
            // Each VM registered on it is either unregistered or, when it also uses storage
            // outside _GX_BACKUP datastores and primaryDeviceMount is false, only loses its
            // _GX_BACKUP disks. Then VMFS volumes are unmounted and detached on hosts reporting
            // version 500 or higher, NFS datastores are removed, and for block types the iSCSI
            // static targets of a tested vendor are removed. strLocalVMGUID is only logged.
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            string methodName = "UnMountSnap";
            logger.Debug(methodName, "Datastore Type:{0} Local VM UUID:[{1}]" , dsMountInfo.strDataStoreType.ToString(),strLocalVMGUID.ToString());
            try
            {
                #region NFS recovery case
                logger.Debug(methodName, "Request for NFS/VMFS datastore deletion [{0}].", dsMountInfo.strDataStoreName.ToString());
                ManagedObjectReference dsmorefToRemove = vmUtils.GetDatastoreMoref(dsMountInfo.strDataStoreName, " ",hostMoref);
                // A failed lookup counts as success, because there is then no datastore left to
                // unmount.
                if (dsmorefToRemove == null)
                    return (int)TalneRen.CVStatus.CV_OK;
                logger.Debug(methodName, "DS Moref to remove:[{0}].", dsmorefToRemove.Value.ToString());
                if (null != dsmorefToRemove)
                {
                    // Every VM registered on the datastore is examined, including VMs whose other
                    // disks are on different datastores.
                    ManagedObjectReference[] vmmorels = (ManagedObjectReference[])vmUtils._GetPropFromMoref(dsmorefToRemove, "vm");
                    logger.Debug(methodName, "VM Count [{0}] registered with DS Moref to remove:[{1}].", vmmorels.Length.ToString(), dsmorefToRemove.Value.ToString());
                    for (int nVm = 0; nVm < vmmorels.Length; nVm++)
                    {
                        VirtualMachineConfigInfo vmConfigInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmmorels[nVm], "config");
                        if (null != vmConfigInfo)
                        {
                            SVMInfoLib vmInfo = vmUtils.new_SVMInfoLib();
                            // A return of 1 from GetVMHardwareInfoArr is the success case. Any
                            // other result skips this VM without unregistering it or changing its
                            // disks.
                            if (1 == vmUtils.GetVMHardwareInfoArr(vmConfigInfo.name, ref vmInfo, vmConfigInfo.hardware))
                            {
                                if (null != vmInfo.diskList)
                                {
                                    // vmIsEmpty stays true only if every disk's datastore name
                                    // contains GX_BACKUP. Disks on a_GX_BACKUP and b_GX_BACKUP
                                    // keep it true, while a single disk on a datastore named a
                                    // makes it false.
                                    bool vmIsEmpty = true;
                                    foreach (SDiskLib disks in vmInfo.diskList)
                                    {
                                        if (!vmUtils.GetDatastoreNameFromVMFileName(disks.strFileName).Contains("GX_BACKUP"))
                                        {
                                            vmIsEmpty = false;
                                            break;
                                        }
                                    }
                                    // A VM that also uses other storage stays registered unless
                                    // primaryDeviceMount is set; only its _GX_BACKUP disks are
                                    // removed, and one failed removal stops the whole unmount with
                                    // CV_FAIL.
                                    if (!vmIsEmpty && !primaryDeviceMount)
                                    {
                                        foreach (SDiskLib disks in vmInfo.diskList)
                                        {
                                            if (vmUtils.GetDatastoreNameFromVMFileName(disks.strFileName).Contains("GX_BACKUP"))
                                            {
                                                logger.Debug(methodName, "Removing disk [{0}] from the VM [{1}]", disks.strFileName.ToString(), vmConfigInfo.name.ToString());
                                                if ((int)TalneRen.CVStatus.CV_OK != vmOperation.RemoveDiskFromVM(vmConfigInfo.name, vmConfigInfo.uuid, disks.strFileName,false))
                                                {
                                                    logger.Debug(methodName, "Couldn't remove disk from the VM [{0}]", vmConfigInfo.name.ToString());
                                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                                }
                                            }
                                        }
                                        logger.Debug(methodName, "VM Name:[{0}] Instance UUID:[{1}] Bios UUID:[{2}] will skipped from unregistering", vmConfigInfo.name.ToString(),vmConfigInfo.instanceUuid.ToString(),vmConfigInfo.uuid.ToString());
                                    }
                                    else
                                    {
                                        logger.Debug(methodName, "Unregister VM Name :[{0}] with GUID:[{1}][{2}]", vmConfigInfo.name.ToString(),vmConfigInfo.uuid.ToString(),vmConfigInfo.instanceUuid.ToString());
                                        #region check VM power state
                                        VirtualMachineSummary vmSummaryInfo = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmmorels[nVm], "summary");
                                        if (vmSummaryInfo != null)
                                        {
                                            // Only powered-off VMs are unregistered, each followed
                                            // by a 3000 ms pause. A VM in any other power state
                                            // ends the unmount with CV_FAIL and leaves an
                                            // instruction in lastErrorString.
                                            if (vmSummaryInfo.runtime.powerState.Equals(VirtualMachinePowerState.poweredOff))
                                            {
                                                _mconnection.Service.UnregisterVM(vmmorels[nVm]);
                                                System.Threading.Thread.Sleep(3000);
                                            }
                                            else
                                            {
                                                logger.Debug(methodName, "VM [{0}] is powered on, skipping unregistration", vmConfigInfo.name.ToString());
                                                lastErrorString = String.Format("VM [{0}] is powered on. Please power it off manually.", vmConfigInfo.name.ToString());
                                                return (int)TalneRen.CVStatus.CV_FAIL;
                                            }
                                        }
                                        #endregion

                                        
                                    }
                                }
                            }
                        }
                    }
                    #region NFS recovery case
                    // Host version 500 or higher together with a non-NFS type triggers the VMFS
                    // unmount and LUN detach before the per-type cleanup below.
                    if (vmUtils.GetHostVersion(hostMoref) >= 500 && !dsMountInfo.strDataStoreType.StartsWith("NFS", true, null))
                    {
                        if ((int)TalneRen.CVStatus.CV_FAIL == UnMountVMFSVolume(dsmorefToRemove, hostMoref))
                        {
                            logger.Debug(methodName, "Failed to UnMountVMFS Volume");
                            return (int)TalneRen.CVStatus.CV_FAIL;
                        }
                    }

                    if (dsMountInfo.strDataStoreType.StartsWith("NFS",true,null))
                    {
                        // After the removal and a 3000 ms pause, if the datastore is still listed,
                        // removal is repeated from each host that mounts it, or from the passed
                        // host when no mount list comes back. status then holds the result of the
                        // last removal call.
                        status = vmOperation.RemoveDatastore(hostMoref, dsmorefToRemove);
                        System.Threading.Thread.Sleep(3000);

                        // vCenter control Refresh being messed up.
                        if (CheckDatastoreExists(dsmorefToRemove))
                        {
                            logger.Debug(methodName, "Datastore still exists.  Checking mounted hosts.");
                            DatastoreHostMount[] dsMounts = (DatastoreHostMount[]) vmUtils._GetPropFromMoref(dsmorefToRemove, "host");
                            if (dsMounts != null)
                            {
                                foreach (DatastoreHostMount mount in dsMounts)
                                {
                                    logger.Debug(methodName, "Unmounting datastore from host [{0}]", mount.key.Value.ToString());
                                    status = vmOperation.RemoveDatastore(mount.key, dsmorefToRemove);
                                }
                            }
                            else
                            {
                                status = vmOperation.RemoveDatastore(hostMoref, dsmorefToRemove);
                            }
                        }


                        if (status == (int) TalneRen.CVStatus.CV_OK)
                            logger.Debug(methodName, "Datastore:{0} removed successfully" ,dsMountInfo.strDataStoreName.ToString());
                        else
                            logger.Debug(methodName, "Failed to remove datastore:{0}",dsMountInfo.strDataStoreName.ToString());
                    }
                    else
                    {
                        // Block datastores start from CV_OK. For each LUN whose vendor contains
                        // the tested vendor string, the matching iSCSI static target is removed
                        // from its HBA. The first LUN from any other vendor ends the loop, so
                        // later LUNs are not examined.
                        status = (int)TalneRen.CVStatus.CV_OK;
                        foreach (SSCSILUNInfoLib sscsiLUNInfoLib in dsMountInfo.extentsInfoList)
                        {

                            string vendorName = GetVendorNameFromLUNUUID(hostMoref, sscsiLUNInfoLib.strUUID);
                            // An empty vendor, which GetVendorNameFromLUNUUID returns when the
                            // UUID is not on the host, takes the else branch and ends the loop.
                            if (vendorName.Length > 0 && vendorName.Contains("EQLOGIC"))
                            {
                                HostConfigManager configManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                                if (null == configManager)
                                {
                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                }
                                ManagedObjectReference storageSystemMoref = configManager.storageSystem;

                                // A one-element array, because RemoveInternetScsiStaticTargets
                                // takes a list of targets.
                                HostInternetScsiHbaStaticTarget[] targetList = new HostInternetScsiHbaStaticTarget[1];

                                string hbaDevice = "";
                                logger.Debug(methodName, "This is EQLOGIC engine.Removing iscsi target");
                                HostTargetTransport hostTargetTransport = GetHostTargetTransport(hostMoref, sscsiLUNInfoLib.strUUID);
                                if (null != hostTargetTransport)
                                {
                                    // hbaDevice receives the device of the iSCSI HBA that holds
                                    // the returned target. If no transport or target is found for
                                    // a LUN, nothing is removed and status is left as it was.
                                    HostInternetScsiHbaStaticTarget hostInternetScsiHbaStaticTarget = GetHostInternetScsiHbaStaticTarget(hostMoref, hostTargetTransport, ref hbaDevice);
                                    if (null != hostInternetScsiHbaStaticTarget)
                                    {
                                        logger.Debug(methodName, "Removing iscsi target on hba:[{0}]",hbaDevice.ToString());
                                        targetList[0] = hostInternetScsiHbaStaticTarget;
                                        _mconnection.Service.RemoveInternetScsiStaticTargets(storageSystemMoref, hbaDevice, targetList);
                                        status = (int)TalneRen.CVStatus.CV_OK;
                                    }
                                }
                            }
                            else
                            {
                                status = (int)TalneRen.CVStatus.CV_OK;
                                break;
                            }
                        }
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception err)
            {
                string strErr = "UnMountSnap failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
                status = (int)TalneRen.CVStatus.CV_FAIL;
            }
            return status;
        }

        /// <summary>
        /// Unmounts the VMFS volume through the host storage system when the datastore summary
        /// reports it accessible. Then, if this host's mount entry is neither accessible nor
        /// mounted, it detaches each extent's LUN whose first operational state is not "off" and
        /// deletes that LUN's state. Returns CV_FAIL on null arguments, a missing configManager, a
        /// failed unmount or detach, or an exception.
        /// </summary>
        public int UnMountVMFSVolume(ManagedObjectReference dsMoref, ManagedObjectReference hostMoref)
        {
            string methodName = "UnMountVMFSVolume";
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            try
            {
                if (dsMoref == null || hostMoref == null)
                {
                    logger.Debug(methodName, "datastore or host moref is empty");
                    return (int)TalneRen.CVStatus.CV_FAIL;
                }

                HostConfigManager config = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                if (null == config)
                {
                    logger.Debug(methodName, "Failed to get host moref for unmounting vmfs volume");
                    return (int)TalneRen.CVStatus.CV_FAIL;
                }

                ManagedObjectReference morefstorageSystem = config.storageSystem;
                DatastoreSummary dsSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary");
                // The mount point passed on as the volume UUID is the summary url without its
                // first 19 characters and its last character. A url of length 60 gives the 40
                // characters starting at index 19; a url shorter than 20 characters throws and
                // ends in the catch.
                string mountPoint = dsSummary.url.Substring(19, dsSummary.url.Length - 19 - 1);
                logger.Debug(methodName, "Datastore Name:[{0}] UUID:[{1}] State:[{2}]",
                    dsSummary.name.ToString(), mountPoint.ToString(),dsSummary.accessible.ToString());
                if(dsSummary.accessible)
                {
                    // We should only unmount datastore
                    // if datastore is accessible. There can be cases where Datastore might be
                    // permanently inaccessible. In those cases we can move forward to detaching LUN
                    logger.Debug(methodName, "Unmounting the VMFS volume");
                    // A failed unmount stops before any LUN is detached.
                    if (!UnMountVMFSVolumeTask(morefstorageSystem, mountPoint))
                        return (int)TalneRen.CVStatus.CV_FAIL;
                }
                // Host mounts are read after the unmount, so the mount state checked below
                // reflects it.
                DatastoreHostMount[] dsHostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");

                // Unmount and detach the relevant LUN
                for (int i = 0; i < dsHostMounts.Length; i++)
                {
                    if (dsHostMounts[i].key.Value.Equals(hostMoref.Value))
                    {
                        HostMountInfo hostMountInfo = dsHostMounts[i].mountInfo;
                        logger.Debug(methodName, "hostMountInfo accessible:[{0}] mountstatus:[{1}]", hostMountInfo.accessible.ToString(), hostMountInfo.mounted.ToString());

                        // Only a mount entry for this host that is neither accessible nor mounted
                        // leads to detaching. An entry that is still mounted leaves its LUNs
                        // attached.
                        if (!hostMountInfo.accessible && !hostMountInfo.mounted)
                        {
                            DynamicProperty[] dynamicPropertiesds = vmUtils.getDynamicProarray(dsMoref, "info");
                            // Non-VMFS info has no extents, so nothing is detached for it.
                            if (dynamicPropertiesds[0].val is VmfsDatastoreInfo)
                            {
                                VmfsDatastoreInfo vmfsDatastoreInfo = (VmfsDatastoreInfo)dynamicPropertiesds[0].val;
                                HostVmfsVolume hVms = vmfsDatastoreInfo.vmfs;
                                HostScsiDiskPartition[] extent = hVms.extent;
                                for (int j = 0; j < extent.Length; j++)
                                {
                                    // The host LUN list is read again for each extent, so a detach
                                    // done for an earlier extent shows up in the later
                                    // comparisons.
                                    DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.scsiLun");
                                    ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
                                    for (int k = 0; k < scsiLuns.Length; k++)
                                    {
                                        if (extent[j].diskName.Equals(scsiLuns[k].canonicalName))
                                        {
                                            // We should only unmount/detach datastore
                                            // which is confirmed to be mounted on the host
                                            if (!scsiLuns[k].operationalState[0].Equals("off"))
                                            {
                                                logger.Debug(methodName, "lun to detach:[{0} disk:[{1}]]",scsiLuns[k].uuid.ToString(),scsiLuns[k].canonicalName.ToString());
                                                if (!DetachScsiLunTask(morefstorageSystem, scsiLuns[k].uuid))
                                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                                logger.Debug(methodName, "Deleting scsi lun state for disk :[{0}]",scsiLuns[k].canonicalName.ToString());
                                                // The LUN state is deleted only after a successful
                                                // detach. A 3000 ms pause follows, and the break
                                                // moves on to the next extent.
                                                _mconnection.Service.DeleteScsiLunState(morefstorageSystem, scsiLuns[k].canonicalName);
                                                System.Threading.Thread.Sleep(3000);
                                                break;
                                            }
                                        }
                                    }
                                }
                             }
                        }
                    }
                }
                logger.Debug(methodName, "Successfully Detached all the required LUNs");
                status = (int)TalneRen.CVStatus.CV_OK;
            }
            catch (Exception err)
            {
                string strErr = "UnMountSnap failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
                status = (int)TalneRen.CVStatus.CV_FAIL;
            }
            return (status);
        }

        /// <summary>
        /// Picks the API by connection version. Below 600 it calls the synchronous
        /// UnmountVmfsVolume and then sleeps; from 600 up it starts UnmountVmfsVolumeEx_Task for
        /// the single UUID and waits for it. Only a WaitForTask result equal to "success" counts as
        /// done, and any other text is stored in lastErrorString.
        /// </summary>
        public bool UnMountVMFSVolumeTask(ManagedObjectReference morefstorageSystem, string dsUuid)
        {
            bool unMountVmfsVol = false;
            String methodName = "UnMountVMFSVolumeTask";
            try
            {
                // The version is read from the connection held by vmUtils, not from _mconnection.
                if (!(vmUtils._mconnection.GetConnectionVersion() >= 600))
                {
                    _mconnection.Service.UnmountVmfsVolume(morefstorageSystem, dsUuid);
                    CVPIWrapper cvpiWrapper = new CVPIWrapper();
                    // The pause defaults to 8000 ms and can be replaced by the
                    // WaitAfterUnmountVMFSVolume registry value, which Thread.Sleep takes as
                    // milliseconds. A negative value other than -1 makes Thread.Sleep throw, which
                    // the catch turns into false; -1 waits without end.
                    int delay = 8000;
                    cvpiWrapper.getRegistryValue("WaitAfterUnmountVMFSVolume", ref delay, Int32.MinValue, Int32.MaxValue);
                    if (delay != 8000)
                        logger.Debug(methodName, "Sleeping for [{0}] seconds after unmount.", delay.ToString());
                    System.Threading.Thread.Sleep(delay);
                    unMountVmfsVol = true;
                }
                else
                {
                    List<string> ArrdsUuid = new List<string>();
                    ArrdsUuid.Add(dsUuid);
                    ManagedObjectReference unMountVolumeTaskTmpRef =_mconnection.Service.UnmountVmfsVolumeEx_Task(morefstorageSystem, ArrdsUuid.ToArray());
                    String taskInfoResult = vmUtils.WaitForTask(unMountVolumeTaskTmpRef);
                    if (taskInfoResult.Equals("success"))
                    {
                        unMountVmfsVol = true;
                    }
                    else
                    {
                        unMountVmfsVol = false;
                        lastErrorString = taskInfoResult;
                        logger.Error(methodName, "Unmount [{0}] : Failed [{1}]", dsUuid.ToString(), taskInfoResult.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error(methodName, "Failed with Exception: {0}", err.ToString());
                lastErrorString = err.Message;
                unMountVmfsVol = false;
            }
            return unMountVmfsVol;
        }

        /// <summary>
        /// Detaches one LUN by UUID, synchronously below connection version 600 and through
        /// DetachScsiLunEx_Task with a wait from 600 up. The synchronous path reports true as soon
        /// as the call returns without throwing.
        /// </summary>
        public bool DetachScsiLunTask(ManagedObjectReference morefstorageSystem, string dsUuid)
        {
            bool detachScsi = false;
            String methodName = "DetachScsiLunTask";
            try
            {
                if (!(vmUtils._mconnection.GetConnectionVersion() >= 600))
                {
                    _mconnection.Service.DetachScsiLun(morefstorageSystem, dsUuid);
                    detachScsi = true;
                }
                else
                {
                    List<string> ArrdsUuid = new List<string>();
                    ArrdsUuid.Add(dsUuid);
                    ManagedObjectReference detachScsiLunTaskTmpRef = _mconnection.Service.DetachScsiLunEx_Task(morefstorageSystem, ArrdsUuid.ToArray());
                    String taskInfoResult = vmUtils.WaitForTask(detachScsiLunTaskTmpRef);
                    if (taskInfoResult.Equals("success"))
                    {
                        detachScsi = true;
                    }
                    else
                    {
                        detachScsi = false;
                        lastErrorString = taskInfoResult;
                        logger.Error(methodName, "Detach Lun: Failed [{0}]", taskInfoResult.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error(methodName, "Failed with Exception: {0}", err.ToString());
                lastErrorString = err.Message;
                detachScsi = false;
            }
            return detachScsi;
        }

        /// <summary>
        /// Attaches one LUN by UUID, choosing the synchronous or task-based call by the same
        /// version rule as DetachScsiLunTask. MountVMFSVolume calls it for each LUN that
        /// IsLunDetached reports as off.
        /// </summary>
        public bool AttachScsiLunTask(ManagedObjectReference morefstorageSystem, string dsUuid)
        {
            bool attachScsi = false;
            String methodName = "AttachScsiLunTask";
            try
            {
                if (!(vmUtils._mconnection.GetConnectionVersion() >= 600))
                {
                    _mconnection.Service.AttachScsiLun(morefstorageSystem, dsUuid);
                    attachScsi = true;
                }
                else
                {
                    List<string> ArrdsUuid = new List<string>();
                    ArrdsUuid.Add(dsUuid);
                    ManagedObjectReference attachScsiLunTaskTmpRef =_mconnection.Service.AttachScsiLunEx_Task(morefstorageSystem, ArrdsUuid.ToArray());                 
                    String taskInfoResult = vmUtils.WaitForTask(attachScsiLunTaskTmpRef);
                    if (taskInfoResult.Equals("success"))
                    {
                        attachScsi = true;
                    }
                    else
                    {
                        attachScsi = false;
                        lastErrorString = taskInfoResult;
                        logger.Error(methodName, "Attach Lun: Failed [{0}]", taskInfoResult.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error(methodName, "Failed with Exception: {0}", err.ToString());
                lastErrorString = err.Message;
                attachScsi = false;
            }
            return attachScsi;
        }
        /// <summary>
        ///  Private functions
        /// </summary>
        /// <returns>a new instance of SDatastoreInfoLib struct</returns>
        private SDatastoreInfoLib new_SDatastoreInfoLib()
        {

            // accessible starts as true, so a datastore whose summary is never read is reported
            // accessible. The list fields start as null, and fields not named here, such as
            // blockSizeMB and isShared, keep the type's defaults.
            return (new SDatastoreInfoLib()
            {
                accessible = true,
                strDataStoreName = "",
                i64FreeSpace = 0,
                i64TotalSize = 0,
                strDataStoreType = "",
                strDataStoreUUID = "",
                strDatastorePath = "",
                vmInfoList = null,
                extentsInfoList = null,
                extentsList = null
            });

        }
        /// <summary>
        ///  Fill Datasore info from the DS summary info
        /// </summary>
        /// <param name = "dsSummary" >in, input DataStoreSummary struct</param>
        /// <param name = "dsInfo" >out, input DataStoreInfo struct. This gets populated/filled up"</param>
        public void FillDSInfoFromDSSummary(DatastoreSummary dsSummary, ref SDatastoreInfoLib dsInfo)
        {
            // dsSummary.datastore must be non-null, since its Value is read on the next line.
            dsInfo.dsMoref = dsSummary.datastore;
            dsInfo.strMoref = dsSummary.datastore.Value;
            dsInfo.accessible = dsSummary.accessible;
            dsInfo.strDataStoreName = dsSummary.name;
            dsInfo.i64TotalSize = dsSummary.capacity;
            dsInfo.i64FreeSpace = dsSummary.freeSpace;
            dsInfo.strDataStoreType = dsSummary.type;
            dsInfo.strDatastorePath = dsSummary.url;
        }
        /// <summary>
        ///  get SDatastoreInfoLib from DSsummary
        ///  <param name="dsSummary">input - DatastoreSummary</param>
        /// </summary>
        /// 
        /// <returns> populated(filled up) SDatastoreInfoLib struct</returns>
        public SDatastoreInfoLib _GetDSInfoFromDSSummary(DatastoreSummary dsSummary)
        {
            // Starts from the defaults of new_SDatastoreInfoLib, so fields that the summary does
            // not set, such as the UUID and block size, stay empty or zero.
            SDatastoreInfoLib dsinfo = new_SDatastoreInfoLib();
            FillDSInfoFromDSSummary(dsSummary, ref dsinfo);

            return (dsinfo);
        }

        /// <summary>
        ///  Builds the datastore info from the datastore moref
        /// </summary>
        /// <returns>populated SDatastoreInfoLib struct</returns>
        public SDatastoreInfoLib _GetDSInfoFromDSMoref(ManagedObjectReference dsMoref, ManagedObjectReference HostMoref)
        {
            // A moref that is not a Datastore returns the defaults, and a null summary leaves them
            // unchanged. Unlike most methods here, any exception is rethrown as FormatException
            // carrying the original text, so callers must catch it.
            SDatastoreInfoLib dsinfo = new_SDatastoreInfoLib();
            String methodName = "_GetDSInfoFromDSMoref";
            try
            {
                if (!dsMoref.type.Equals("Datastore"))
                    return (dsinfo);

                DatastoreSummary datastoreSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary");

                if (null != datastoreSummary)
                {
                    FillDSInfoFromDSSummary(datastoreSummary, ref dsinfo);
                        int checkHostMountState = 0;
                        CVPIWrapper cvpiwrapper = new CVPIWrapper();
                        // nCheckDatastoreHostMountState defaults to 0. Only a nonzero value
                        // together with a host lets that host's own mount entry override
                        // accessible, setting it to false when the host reports the datastore
                        // neither accessible nor mounted.
                        cvpiwrapper.getRegistryValue("nCheckDatastoreHostMountState", ref checkHostMountState, Int32.MinValue, Int32.MaxValue);
                        if (checkHostMountState != 0 && null != HostMoref)
                        {
                            logger.DebugLvl(methodName, 2, "nCheckDatastoreHostMountState registry key present");
                            DatastoreHostMount[] dsHostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");
                            foreach (DatastoreHostMount mount in dsHostMounts)
                            {
                                if (mount.key.Value.Equals(HostMoref.Value))
                                {
                                    HostMountInfo hostMountInfo = mount.mountInfo;
                                    logger.DebugLvl(methodName, 2, "host moref key:[{0}] accessible state:[{1} Mounted state:[{2}]]",mount.key.Value.ToString(),hostMountInfo.accessible.ToString(),hostMountInfo.mounted.ToString());
                                    if(!hostMountInfo.accessible && !hostMountInfo.mounted)
                                    {
                                        dsinfo.accessible = false;
                                    }
                                }
                            }
                        }
                    DynamicProperty[] dynamicPropertiesds = vmUtils.getDynamicProarray(dsMoref, "info");
                    // VMFS info supplies the volume UUID, block size and whether the volume is
                    // shared. Any other info type is handled as a file-share datastore, with block
                    // size 0 and shared set to true.
                    if (dynamicPropertiesds[0].val is VmfsDatastoreInfo)
                    {
                        VmfsDatastoreInfo vmfsDatastoreInfo = (VmfsDatastoreInfo)dynamicPropertiesds[0].val;
                        HostVmfsVolume hVms = vmfsDatastoreInfo.vmfs;
                        dsinfo.strDataStoreUUID = hVms.uuid;
                        dsinfo.blockSizeMB = hVms.blockSizeMb;
                        dsinfo.isShared = !(hVms.local);
                    }
                    else
                    {
                        // For these datastores the UUID field holds a mount path. Without a host
                        // it is the path of the first mount that has mount info. With a host it is
                        // that host's path when the names match, otherwise the last mount with
                        // mount info; for mounts on hosts a, b and c, a host named b gives b's
                        // path and a host named d gives c's path.
                        ManagedObjectReference HostMorefTmp = null;
                        DatastoreHostMount[] dsHostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");
                        if (dsHostMounts.Length != 0)
                            logger.DebugLvl(methodName, 2, "NFS Datastore {0} returned {1} DatastoreHostMount entries", dsinfo.strDataStoreName, dsHostMounts.Length);
                        for (int i = 0; i < dsHostMounts.Length; i++)
                        {
                            string strHostFromMOB = "";
                            string hostName = "";
                            if (null != HostMoref)
                            {
                                HostMorefTmp = dsHostMounts[i].key;
                                strHostFromMOB = (string)vmUtils._GetPropFromMoref(HostMorefTmp, "name");
                                // The given host's name is read again on every iteration.
                                hostName = (string)vmUtils._GetPropFromMoref(HostMoref, "name");
                                logger.DebugLvl(methodName, 2, "Host:{0} HostFromMOB:{1}", hostName.ToString(), strHostFromMOB.ToString());
                            }
                            HostMountInfo mountInfo = dsHostMounts[i].mountInfo;
                            if (null != mountInfo)
                            {
                                if (null != HostMoref)
                                {
                                    if (strHostFromMOB.Equals(hostName))
                                    {
                                        dsinfo.strDataStoreUUID = mountInfo.path;
                                        break;
                                    }
                                    else
                                    {
                                        dsinfo.strDataStoreUUID = mountInfo.path;
                                    }
                                }
                                else
                                {
                                    dsinfo.strDataStoreUUID = mountInfo.path;
                                    break;
                                }
                            }

                        }
                        dsinfo.blockSizeMB = 0;
                        dsinfo.isShared = true;
                    }
                }
            }
            catch (Exception err)
            {
                string errStr = "_GetDSInfoFromDSMoref failed! " + err.GetType().ToString() + err.ToString();
                lastErrorString = err.Message;
                throw new System.FormatException(errStr);
            }
            return (dsinfo);
        }

        /// <summary>
        ///  Fill DS info list with the datastores reachable from the given managed object
        ///  through its "datastore" property.
        /// </summary>
        /// <param name="dsInfoList">input&output parameter given in the form of a list of 
        /// SDatastoreInfoLib struct. This gets populated</param>
        /// <param name="moref">the managed object whose datastores are fetched</param>
        /// <returns>return code indicating success or not</returns>
        public int FillDSInfoList(ref List<SDatastoreInfoLib> dsInfoList, ManagedObjectReference moref, ulong nBasicPropFlags, int nExPropFlags)
        {
            // Builds a property-collector query that starts at moref, follows its datastore
            // property and asks for each Datastore's summary. Datastores with empty names are
            // dropped, and names containing _GX_BACKUP are dropped unless flag bit 63 is set.
            // Results are appended to dsInfoList, so existing entries remain. Returns 0 when the
            // query gives null and 1 otherwise; a fault from RetrieveProperties reaches the
            // caller.
            string methodName = "FillDSInfoList";
            logger.DebugLvl(methodName, 2, "Start >>");
#region Datastore Level proeprty retrievals spec
#region General Property Retrieval Properties

            // The selection spec named "dslist" points back to the traversal spec of the same
            // name, so the traversal spec can select itself.
            SelectionSpec dsListSelSpec = new SelectionSpec();
            dsListSelSpec.name = "dslist";

            TraversalSpec dslistto = new TraversalSpec();
            dslistto.type = moref.type;
            dslistto.path = "datastore";
            dslistto.name = dsListSelSpec.name;
            dslistto.selectSet = new SelectionSpec[] { dsListSelSpec };

            PropertyFilterSpec propFilterSpec = new PropertyFilterSpec();
            propFilterSpec.propSet = new PropertySpec[] { new PropertySpec() };
            // With allSpecified false, only the summary path named in pathSet is returned for each
            // Datastore reached.
            propFilterSpec.propSet[0].allSpecified = false;
            propFilterSpec.propSet[0].type = "Datastore";
            propFilterSpec.propSet[0].pathSet = new string[] { "summary" };
            propFilterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() };
            propFilterSpec.objectSet[0].obj = moref;
            // Entries are filtered by value type below, so an entry without a DatastoreSummary
            // value adds nothing.
            propFilterSpec.objectSet[0].skip = false;
            propFilterSpec.objectSet[0].selectSet = new SelectionSpec[] { dslistto };
            #endregion

            ObjectContent[] result = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new PropertyFilterSpec[] { propFilterSpec });
            if (result == null)
            {
                return (0);
            }
            #endregion

            /* Iterate through all the DS(s) and populate params */
            foreach (ObjectContent oc in result)
            {
                // Each object's properties are scanned, and each DatastoreSummary becomes one
                // record.
                foreach (DynamicProperty dp in oc.propSet)
                {
                    if (dp.val is DatastoreSummary)
                    {
                        DatastoreSummary datastoreSummary = (DatastoreSummary)dp.val;

                        SDatastoreInfoLib dsinfo = _GetDSInfoFromDSSummary(datastoreSummary);
                        // A name like ds1_GX_BACKUP is kept only when flag bit 63 is set, a name
                        // like ds1 is kept regardless of the flags, and an empty name is dropped.
                        if (dsinfo.strDataStoreName.Length > 0
                            && ( !dsinfo.strDataStoreName.Contains("_GX_BACKUP") || (nBasicPropFlags & PropFlagDatastoreNameWithGxBackup) != 0))
                        {
                            dsInfoList.Add(dsinfo);
                        }
                    }
                }
            }

            logger.DebugLvl(methodName, 2, "End <<");

            return (1);
        }


        /// <summary>
        /// Walks every adapter's SCSI topology and collects LUNs whose vendor's first two
        /// characters match the first two of strIdentifier. Each collected LUN carries its target's
        /// iSCSI or FC identifiers and its standard inquiry as text. A LUN already in the list by
        /// UUID is skipped, so a LUN seen through several paths appears once. An exception returns
        /// the records collected up to that point.
        /// </summary>
        public List<SSCSILUNInfoLib> GetDeviceList(ManagedObjectReference hostMoref,string strIdentifier)
        {
            List<SSCSILUNInfoLib> sscsiLunInfoLibs = new List<SSCSILUNInfoLib>();
            HostTargetTransport hostTargetTransport = null;
            string hostAdapter = "";
            string methodName = "GetDeviceList";
            // Upper-casing the identifier here and each vendor below makes the two-character
            // prefix comparison case-insensitive; for example "ab" matches a vendor "ABC".
            strIdentifier = strIdentifier.ToUpper(); 
            logger.Debug(methodName, "strIdentifier:{0}",strIdentifier.ToString());
            
            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            // Only the exact lowercase value "true" forces the text form of the inquiry below,
            // because that check is case-sensitive, while this logging check ignores case.
            string strUseArrayInquiry = cvpiWrapper.getRegistryValue("bUseArrayInquiry", "false");
            if (String.Equals(strUseArrayInquiry, "true", StringComparison.OrdinalIgnoreCase))
                logger.Debug(methodName, "UseArray: {0}", strUseArrayInquiry.ToString());

            logger.Debug(methodName, "start >>");
            try
            {
                // The whole host config is fetched once, and both the topology and the LUN list
                // come from it.
                HostConfigInfo hostConfigInfo = (HostConfigInfo)vmUtils._GetPropFromMoref(hostMoref, "config");
                HostStorageDeviceInfo hostStorageDeviceInfo = hostConfigInfo.storageDevice;
                HostScsiTopology hScsiTopology = hostStorageDeviceInfo.scsiTopology;
                ScsiLun[] scsiLuns = hostStorageDeviceInfo.scsiLun;
                HostScsiTopologyInterface[] adapter = hScsiTopology.adapter;
                for (int hstAdpter = 0; hstAdpter < adapter.Length; hstAdpter++)
                {
                    hostAdapter = adapter[hstAdpter].adapter;

                    HostScsiTopologyTarget[] targets = adapter[hstAdpter].target;
                    if (null != targets)
                    {
                        for (int tgt = 0; tgt < targets.Length; tgt++)
                        {
                            hostTargetTransport = targets[tgt].transport;
                            HostScsiTopologyLun[] luns = targets[tgt].lun;
                            SByte[] arrStdInq = new SByte[1];
                            String strtransportUUID = "";
                            String strtransportWWPN = "";
                            // One record is created per target, carrying that target's adapter
                            // details, and it is appended for each matching LUN below.
                            SSCSILUNInfoLib sscsiLUNInfoLib = new SSCSILUNInfoLib();
                            if (hostTargetTransport is HostInternetScsiTargetTransport)
                            {
                                HostInternetScsiTargetTransport hostInternetScsiTargetTransport = (HostInternetScsiTargetTransport)hostTargetTransport;
                                strtransportUUID = hostInternetScsiTargetTransport.iScsiName;
                                sscsiLUNInfoLib.TargetAdapter.strAdapterType = "iscsi";
                                sscsiLUNInfoLib.TargetAdapter.strIscsiName = strtransportUUID;
                                // When addresses are present, the first one is used as both remote
                                // host and remote path.
                                if (null != hostInternetScsiTargetTransport.address)
                                {
                                    sscsiLUNInfoLib.TargetAdapter.strRemoteHost = hostInternetScsiTargetTransport.address[0];
                                    sscsiLUNInfoLib.TargetAdapter.strRemotePath = hostInternetScsiTargetTransport.address[0];
                                }
                            }
                            else
                            {
                                if (hostTargetTransport is HostFibreChannelTargetTransport)
                                {
                                    HostFibreChannelTargetTransport hostFibreChannelTargetTransport = (HostFibreChannelTargetTransport)hostTargetTransport;
                                    if (null != hostFibreChannelTargetTransport)
                                    {
                                        strtransportWWPN = Convert.ToString(hostFibreChannelTargetTransport.portWorldWideName, 16);
                                        sscsiLUNInfoLib.TargetAdapter.strAdapterType = "fiber";
                                        sscsiLUNInfoLib.TargetAdapter.strportWorldWideName = strtransportWWPN;
                                    }
                                }
                            }
                            for (int lun = 0; lun < luns.Length; lun++)
                            {
                                string luns_key = luns[lun].key;
                                string luns_lun = luns[lun].scsiLun;
                                for (int scsiLun = 0; scsiLun < scsiLuns.Length; scsiLun++)
                                {
                                    // A topology LUN matches a host LUN when its key equals the
                                    // LUN's UUID or its scsiLun equals the LUN's key.
                                    if (luns_key.Equals(scsiLuns[scsiLun].uuid) || luns_lun.Equals(scsiLuns[scsiLun].key))
                                    {
                                        sscsiLUNInfoLib.strVendor = scsiLuns[scsiLun].vendor;
                                        string vendor = sscsiLUNInfoLib.strVendor.ToUpper();
                                        // string.Compare over two characters from index 0 returns
                                        // 0 when both prefixes are equal.
                                        if(string.Compare(vendor, 0, strIdentifier, 0,2)==0)
                                        {
                                            // The duplicate check compares the UUID only against
                                            // records already added.
                                            if (CheckLunInList(scsiLuns[scsiLun].uuid, ref sscsiLunInfoLibs))
                                                continue;
                                            logger.Debug("getDeviceList", "UUID:[{0}]",scsiLuns[scsiLun].uuid.ToString());
                                            sscsiLUNInfoLib.strUUID = scsiLuns[scsiLun].uuid;
                                            if (null != scsiLuns[scsiLun].standardInquiry)
                                            {
                                                arrStdInq = scsiLuns[scsiLun].standardInquiry;
                                                if (null != arrStdInq)
                                                {
                                                    byte[] arrByteInq = new byte[arrStdInq.Length];
                                                    // Vendors starting with "CO", or the registry flag
                                                    // "true", keep the inquiry bytes as text, with each
                                                    // byte that isEscapeChar flags replaced by 42.
                                                    // Otherwise the bytes become uppercase hex without
                                                    // separators. For inquiry bytes 0 and 65, the text
                                                    // path decodes bytes 42 and 65, and the hex path
                                                    // gives "0041".
                                                    if (string.Compare(vendor, 0, "CO", 0, 2)==0 || strUseArrayInquiry.Equals("true"))
                                                    {
                                                        logger.Debug(methodName, "This is Dell Compelent Engine.Using Older size standard Inquiry");
                                                        UTF7Encoding encoding = new UTF7Encoding();
                                                        // Buffer.BlockCopy copies the sbyte values bit for
                                                        // bit, so a negative sbyte such as -1 becomes byte
                                                        // 255.
                                                        Buffer.BlockCopy(arrStdInq, 0, arrByteInq, 0, arrStdInq.Length);
                                                        for (int ch = 0; ch < arrByteInq.Length; ch++)
                                                        {
                                                            if (isEscapeChar(arrByteInq[ch]))
                                                            {
                                                                arrByteInq[ch] = 42;
                                                            }
                                                        }

                                                        string asciiInq = encoding.GetString(arrByteInq);
                                                        sscsiLUNInfoLib.strStandardInquiry = asciiInq;
                                                    }
                                                    else
                                                    {
                                                        Buffer.BlockCopy(arrStdInq, 0,arrByteInq, 0, arrStdInq.Length);
                                                         // BitConverter.ToString gives pairs joined by
                                                         // dashes, such as "0A-FF", and removing the dashes
                                                         // gives "0AFF".
                                                         string standardInq = BitConverter.ToString(arrByteInq).Replace("-", string.Empty) ;
                                                         sscsiLUNInfoLib.strStandardInquiry = standardInq;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                logger.Debug("getDeviceList","Dead path might be present.");
                                            }
                                            sscsiLunInfoLibs.Add(sscsiLUNInfoLib);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                string strErr = "GetDeviceList Failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}" , strErr);
                lastErrorString = err.Message;
                return sscsiLunInfoLibs;
            }
            logger.Debug(methodName, "Device Count:{0}", sscsiLunInfoLibs.Count.ToString());
            return sscsiLunInfoLibs;
        }

        /// <summary>
        /// Returns true for 0, for any value up to 47 or from 123 up, and for 92; every other value
        /// from 48 to 122 returns false. For example 65 and 95 return false, while 32, 92 and 200
        /// return true.
        /// </summary>
        public bool isEscapeChar(int iChar)
        {
            bool bStatus = false;
            if (0 == iChar || !(iChar > 47 && iChar < 123))
                return true;
            switch (iChar)
            {
                case 47:    ////  /
                    bStatus = true;
                    break;

                case 92:        //// \

                    bStatus = true;
                    break;

            }
            return bStatus;
        }

        public string PackH(string hex)
        {
            // An odd-length input is padded with a trailing 0, so "414" is read as the pairs "41"
            // and "40".
            if (0 != hex.Length % 2)
                hex += "0";

            // The byte count is half the padded length; a 6-digit string gives 3 bytes.
            byte[] arr = new byte[hex.Length >> 1];
            for (int i = 0; i < hex.Length; i += 2)
            {
                // Each pair is parsed as base-16, so a pair that is not hex makes Convert.ToByte
                // throw FormatException to the caller.
                arr[i >> 1] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            // ASCIIEncoding decodes bytes above 127 as "?", so only 7-bit values come through
            // unchanged.
            ASCIIEncoding asc = new ASCIIEncoding();
            string asciiForm = asc.GetString(arr) ;
            return asciiForm;
        }
        
        public int signatureVolume(ManagedObjectReference hostMoref, ref List<SDatastoreInfoLib> datastores,bool bResignatureVol)
        {
            // Mounts snapshot copies of the given datastores on the host. Unresolved VMFS volumes
            // are matched to requested datastores, and each match whose head extent is on one of
            // that datastore's LUNs gets a resolution spec. The resolved volumes are then found by
            // name and renamed through RenameDatastore. When nothing was matched, and again for
            // datastores left unmounted, it falls back to MountSignaturedVolumes.
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            string methodName = "signatureVolume";
            bool bUnresolvedVolume = false;
            string proposedFlags = "resignature";
            // With bResignatureVol false, the spec asks for forceMount, which keeps the existing
            // VMFS signatures, instead of resignature.
            if (!bResignatureVol)
            {
                logger.Debug(methodName, "Request to retain VMFS volume signatures"); 
                proposedFlags = "forceMount";
            }
            logger.DebugLvl(methodName, 2, "Start >>");
            try
            {
                HostConfigManager configManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                if (null == configManager)
                {
                    return ((int)TalneRen.CVStatus.CV_FAIL);
                }
                // The datastore system is used to query unresolved volumes, and the storage system
                // is used to resolve and refresh.
                ManagedObjectReference morefdatastoreSystem = configManager.datastoreSystem;
                ManagedObjectReference morefstorageSystem = configManager.storageSystem;
                logger.Debug(methodName, "Getting the List of Unresolved VMFS volumes");
                if (null != morefdatastoreSystem)
                {
                    HostUnresolvedVmfsVolume[] hostUnresolvedVmfsVolumeArr = _mconnection.Service.QueryUnresolvedVmfsVolumes(morefdatastoreSystem);
                    // The spec array has one slot per unresolved volume, but only matched volumes
                    // fill slots, from index 0, with nCt counting them; later slots stay null.
                    HostUnresolvedVmfsResolutionSpec[] hostUnresolvedVmfsResolutionSpecArr = new HostUnresolvedVmfsResolutionSpec[hostUnresolvedVmfsVolumeArr.Length];
                    logger.Debug(methodName, "Got [{0}] VMFS Volumes to Mount" , hostUnresolvedVmfsVolumeArr.Length.ToString());
                    int nCt = 0;
                    Dictionary<string, string> dsMap = new Dictionary<string, string>();
                    foreach (HostUnresolvedVmfsVolume hostUnVmfs in hostUnresolvedVmfsVolumeArr)
                    {
                        logger.Debug(methodName, "VMFS Label:[{0}] VMFS UUID:[{1}]", hostUnVmfs.vmfsLabel.ToString(), hostUnVmfs.vmfsUuid.ToString());
                        for (int iVmfs = 0; iVmfs < datastores.Count; iVmfs++)
                        {
                            logger.Debug(methodName, "Original Datastore uuid:[{0}] original datastore:[{1}] current datastore name:[{2}]]" ,datastores[iVmfs].strDataStoreUUID.ToString(),datastores[iVmfs].strDatastorePath.ToString(), datastores[iVmfs].strDataStoreName.ToString());
                            
                            // Matching accepts a UUID match, an exact label match, or a label that
                            // contains the name or the path, so a label "ds10" also matches a
                            // requested name "ds1". An empty name or path matches every label.
                            if (hostUnVmfs.vmfsUuid.Equals(datastores[iVmfs].strDataStoreUUID)
                                || hostUnVmfs.vmfsLabel.Equals(datastores[iVmfs].strDataStoreName)
                                || hostUnVmfs.vmfsLabel.Contains(datastores[iVmfs].strDataStoreName)
                                || hostUnVmfs.vmfsLabel.Contains(datastores[iVmfs].strDatastorePath))
                            {
                                logger.Debug(methodName, "Successfully found the required VMFS volume for original volume:[{0}]", datastores[iVmfs].strDatastorePath.ToString());
                                string dname = "";
                                // A volume that is not resolvable, has incomplete extents, or has
                                // several copies ends the whole call with CV_FAIL. lastErrorString
                                // reports multiple copies first, then incomplete extents, then a
                                // general message.
                                if (!(hostUnVmfs.resolveStatus.resolvable && !hostUnVmfs.resolveStatus.incompleteExtents) || hostUnVmfs.resolveStatus.multipleCopies)
                                {
                                    logger.Debug(methodName, "Mount is not possible: Resolvable status: [{0}] Multiple Copies: [{1}] Incomplete extent: [{2}]",
                                        hostUnVmfs.resolveStatus.resolvable.ToString(),hostUnVmfs.resolveStatus.multipleCopies.ToString(),hostUnVmfs.resolveStatus.incompleteExtents.ToString());
                                    if (hostUnVmfs.resolveStatus.multipleCopies)
                                        lastErrorString = String.Format("Error mounting the snapshot LUNs because there are multiple copies present.");
                                    else if (hostUnVmfs.resolveStatus.incompleteExtents)
                                        lastErrorString = String.Format("Error mounting the snapshot LUNs because partial extents were found.");
                                    else
                                        lastErrorString = String.Format("Error mounting the hardware snapshot. Possible reasons include: 1) Snapshot is not resolvable 2) Partial extent list was found. 3) Volume is not resolvable."); 

                                    // Error mounting the snapshot LUNs because there are multiple copies present.
                                    // The ESXi5 has detected a VMFS volume present on the array snapshot of the original VMFS volume. 
                                    // The ESXi5 host has mounted the original VMFS volume, and will not mount the newly detected VMFS volume to avoid conflict. 
                                    // A VMFS datastore name conflict will also be present. You will need to go into the vCenter and rename the mounted datastore to gain access to its contents.
                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                }
                                HostUnresolvedVmfsExtent[] hostUnresolvedVmfsExtentArr = hostUnVmfs.extent;
                                string[] extentDevArr = new string[hostUnresolvedVmfsExtentArr.Length];
                                bool fnd = false;

                                // Each requested LUN is mapped to its canonical disk name on this
                                // host. A head extent on that disk supplies the device path for
                                // the spec, and dsMap records which requested name the disk
                                // belongs to. Only the head extent's path is placed in the spec,
                                // at index 0.
                                foreach (SSCSILUNInfoLib lun in datastores[iVmfs].extentsInfoList)
                                {
                                    if (getCanonicalDiskNameFromLunUUID(hostMoref, lun.strUUID, ref dname))
                                    {
                                        foreach (HostUnresolvedVmfsExtent hostUnresolvedVmfsExtent in hostUnresolvedVmfsExtentArr)
                                        {
                                            if (hostUnresolvedVmfsExtent.device.diskName.Equals(dname)
                                                && hostUnresolvedVmfsExtent.isHeadExtent)
                                            {
                                                logger.Debug(methodName, "Canonical Disk Name for Lun UUID : [{0}] is [{1}]",
                                                    lun.strUUID.ToString(), dname.ToString());
                                                extentDevArr[0] = hostUnresolvedVmfsExtent.devicePath;
                                                // dsMap is keyed by canonical disk name.
                                                // RenameDatastore later looks up this key to pick
                                                // the new name, and its size counts confirmed
                                                // datastores for the partial-mount check.
                                                dsMap[dname] = datastores[iVmfs].strDataStoreName;
                                                fnd = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (fnd)
                                {
                                    hostUnresolvedVmfsResolutionSpecArr[nCt] = new HostUnresolvedVmfsResolutionSpec();
                                    hostUnresolvedVmfsResolutionSpecArr[nCt].uuidResolution = proposedFlags;
                                    hostUnresolvedVmfsResolutionSpecArr[nCt].extentDevicePath = extentDevArr;
                                    bUnresolvedVolume = true;
                                    nCt++;
                                }
                                else
                                {
                                    logger.Debug(methodName, "Couldn't find an extent match for datastore [{0}] on host moref [{1}]",
                                        datastores[iVmfs].strDatastorePath.ToString(), hostMoref.ToString());
                                }
                            }
                        }

                    }

                    // With no unresolved volumes, or none matched, the datastores are mounted as
                    // they are through MountSignaturedVolumes, and its result is returned.
                    if (hostUnresolvedVmfsVolumeArr.Length == 0 || !bUnresolvedVolume)
                    {
                        status = MountSignaturedVolumes(hostMoref, ref datastores, ref morefstorageSystem);
                        return (status);
                    }
                    else
                    {
                        HostUnresolvedVmfsResolutionResult[] hostUnresolvedVmfsResolutionResultArr;
                        if (!ResolveMultipleUnresolvedVmfsVolumes(morefstorageSystem, hostUnresolvedVmfsResolutionSpecArr, out hostUnresolvedVmfsResolutionResultArr))
                            return (int)TalneRen.CVStatus.CV_FAIL;
                        // When the first two results report the same VMFS name, the storage system
                        // is refreshed and each datastore goes through MountSnap instead; the
                        // status of the last MountSnap call is returned.
                        if (1 < hostUnresolvedVmfsResolutionResultArr.Length && null != hostUnresolvedVmfsResolutionResultArr[0].vmfs
                            && null != hostUnresolvedVmfsResolutionResultArr[1].vmfs
                            && hostUnresolvedVmfsResolutionResultArr[0].vmfs.name.Equals(hostUnresolvedVmfsResolutionResultArr[1].vmfs.name))
                        {
                            logger.Debug(methodName, "Special Mount handling for ESX version 4.x..Duplicate entries found");
                            _mconnection.Service.RefreshStorageSystem(morefstorageSystem);
                            for (int iVmfs = 0; iVmfs < datastores.Count; iVmfs++)
                            {
                                status = MountSnap(hostMoref, datastores[iVmfs]);
                            }
                            return status;
                        }


                        foreach (HostUnresolvedVmfsResolutionResult hostUnVmfs in hostUnresolvedVmfsResolutionResultArr)
                        {
                            // A result with a fault, or one without a volume below, stops the loop
                            // with CV_FAIL in status, but the partial-mount check after the loop
                            // still runs and can replace that status.
                            if (null != hostUnVmfs.fault)
                            {
                                status = (int)TalneRen.CVStatus.CV_FAIL;
                                string name = "";
                                if (null != hostUnVmfs.vmfs)
                                    name = hostUnVmfs.vmfs.name;
                                logger.Debug(methodName, "New VMFS Volume not found.[{0}][{1}][{2}][{3}]", name, hostUnVmfs.fault.localizedMessage, hostUnVmfs.fault.fault.faultMessage, hostUnVmfs.fault.fault.faultCause);
                                break;
                            }

                            ManagedObjectReference dsMoref = null;
                            if (null == hostUnVmfs.vmfs)
                            {
                                status = (int)TalneRen.CVStatus.CV_FAIL;
                                logger.Debug(methodName, "VMFS volume not found in HostUnresolvedVmfsResolutionResult !");
                                break;
                            }
                            logger.Debug(methodName, "New VMFS Volume found with name:[{0}]", hostUnVmfs.vmfs.name.ToString());

                            // A resolved volume without a name cannot be looked up by name, so the
                            // call fails here.
                            if (string.IsNullOrEmpty(hostUnVmfs.vmfs.name))
                            {
                                logger.Debug(methodName, "Datastore name not found in VMFS volume. Failed to MountSnap");
                                return (int)TalneRen.CVStatus.CV_FAIL;
                            }
                            // The new datastore is looked up by name up to three times, with a
                            // storage refresh after each miss. A third miss leaves dsMoref null
                            // and the call fails below.
                            int tries = 3;
                            do
                            {
                                dsMoref = vmUtils.GetDatastoreMoref(hostUnVmfs.vmfs.name, "",hostMoref);
                                if (null == dsMoref)
                                {
                                    logger.Debug(methodName, "Refreshing Host Storage system");
                                    _mconnection.Service.RefreshStorageSystem(morefstorageSystem);
                                }
                                else
                                    break;
                                tries--;
                            }
                            while (tries > 0);
                            if (null != dsMoref)
                            {

                                // A failed rename, or a datastore still inaccessible after the
                                // rename, fails the whole call.
                                status = RenameDatastore(hostMoref, ref hostUnresolvedVmfsVolumeArr, hostUnVmfs, ref dsMoref, dsMap);
                                if ((int)TalneRen.CVStatus.CV_FAIL == status)
                                {
                                    logger.Debug(methodName, "Datastore rename operation has failed.");
                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                }

                            }
                            else
                            {
                                lastErrorString = string.Format("Datastore is not visible to ESX server");
                                logger.Debug(methodName, "Datastore not visible to ESX server.");
                                return (int)TalneRen.CVStatus.CV_FAIL;
                            }
                        }
                    }
                    // When dsMap holds fewer entries than the number of requested datastores, each
                    // requested datastore missing from dsMap is checked. Those not found by name,
                    // or found but inaccessible, are retried through MountSignaturedVolumes. For
                    // example, with 3 requested and 2 in dsMap, a third datastore already present
                    // and accessible causes no retry.
                    if (hostUnresolvedVmfsVolumeArr.Length != 0 && hostUnresolvedVmfsResolutionSpecArr.Length != 0 && dsMap.Count < datastores.Count)
                    {
                        logger.Debug(methodName, "[{0}] out of [{1}] datastore(s) confirmed to be mounted", dsMap.Count, datastores.Count);
                        List<SDatastoreInfoLib> undoneDatastores = new List<SDatastoreInfoLib>();
                        foreach (SDatastoreInfoLib datastore in datastores)
                        {
                            if (!dsMap.ContainsValue(datastore.strDataStoreName))
                            {
                                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(datastore.strDataStoreName, "",hostMoref);
                                // _GetDSInfoFromDSMoref can throw FormatException here, which
                                // reaches the outer catch and gives CV_FAIL.
                                if (dsMoref == null || !_GetDSInfoFromDSMoref(dsMoref,hostMoref).accessible)
                                {
                                    undoneDatastores.Add(datastore);
                                }
                                else
                                {
                                    logger.Debug(methodName, "Datastore [{0}] is already mounted", datastore.strDataStoreName);
                                }
                            }
                        }
                        if (undoneDatastores.Count > 0)
                        {
                            logger.Debug(methodName, "Partial mount detected. [{0}] out of [{1}] datastores NOT mounted", undoneDatastores.Count, datastores.Count);
                            status = MountSignaturedVolumes(hostMoref, ref undoneDatastores, ref morefstorageSystem);
                            return status;
                        }
                        else
                        {
                            logger.Debug(methodName, "All datastores mounted !");
                        }
                    }
                    dsMap.Clear();
                }
            }
            catch (Exception err)
            {
                string strErr = "signatureVolume Failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
                status = (int)TalneRen.CVStatus.CV_FAIL;
            }
            logger.DebugLvl(methodName, 2, "End >>");
            return (status);
        }

        /// <summary>
        /// Below connection version 600 it calls the synchronous resolve and returns its results.
        /// Otherwise it runs the Ex task, waits for "success", and reads the results from the task
        /// info. result stays null on failure, so callers must check the return value before using
        /// it.
        /// </summary>
        public bool ResolveMultipleUnresolvedVmfsVolumes(ManagedObjectReference morefstorageSystem, HostUnresolvedVmfsResolutionSpec[] vmfsresolutionSpecArr, out HostUnresolvedVmfsResolutionResult[] result)
        {
            bool resolveMulVol = false;
            String methodName = "ResolveMultipleUnresolvedVmfsVolumes";
            result = null;
            try
            {
                if (!(vmUtils._mconnection.GetConnectionVersion() >= 600))
                {
                    result = _mconnection.Service.ResolveMultipleUnresolvedVmfsVolumes(morefstorageSystem, vmfsresolutionSpecArr);
                    resolveMulVol = true;
                }
                else
                {
                    ManagedObjectReference ResolveMultipleUnresolvedVmfsVolumesTaskTmpRef = _mconnection.Service.ResolveMultipleUnresolvedVmfsVolumesEx_Task(morefstorageSystem, vmfsresolutionSpecArr);
                    String taskInfoResult = vmUtils.WaitForTask(ResolveMultipleUnresolvedVmfsVolumesTaskTmpRef);
                    if (taskInfoResult.Equals("success"))
                    {
                        TaskInfo taskInfo = vmUtils.GetTaskInfo(ResolveMultipleUnresolvedVmfsVolumesTaskTmpRef);
                        // The task result is cast to the result array type, so a result of any
                        // other type throws and is caught, giving false.
                        result = (HostUnresolvedVmfsResolutionResult[])taskInfo.result;
                        resolveMulVol = true;
                    }
                    else
                    {
                        resolveMulVol = false;
                        lastErrorString = taskInfoResult;
                        logger.Error(methodName, "Resovle volumes : Failed [{0}]", taskInfoResult.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error(methodName, "Failed with Exception: {0}", err.ToString());
                lastErrorString = err.Message;
                resolveMulVol = false;
            }
            return resolveMulVol;
        }

        int MountSignaturedVolumes(ManagedObjectReference hostMoref,ref List<SDatastoreInfoLib> datastores,ref ManagedObjectReference morefstorageSystem)
        {
            // Mounts datastores by name without resolving them. On hosts reporting version 500 or
            // higher it first runs MountVMFSVolume. It refreshes storage if any requested name is
            // missing, then lists the host's datastores and waits for each requested one to become
            // accessible. Returns CV_OK when at least one requested datastore was found and
            // accessible; otherwise it runs MountSnap for each datastore and returns the last
            // result.
            bool allDatastoresFound = false;
            bool everythingMounted = false;
            int counter = 0;
            String methodName = "MountSignaturedVolumes";
            if (vmUtils.GetHostVersion(hostMoref) >= 500)
            {
                MountVMFSVolume(hostMoref, ref datastores);

            }
            // allDatastoresFound ends true only if every name resolves. An empty list leaves it
            // false and forces a refresh.
            foreach (SDatastoreInfoLib datastore in datastores)
            {
                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(datastore.strDataStoreName, "",hostMoref);
                if (dsMoref == null)
                {
                    allDatastoresFound = false;
                    break;
                }
                allDatastoresFound = true;
            }

            if (!allDatastoresFound)
            {
                logger.Debug(methodName, "Performing refresh host system task");
                _mconnection.Service.RefreshStorageSystem(morefstorageSystem);
            }

            List<SDatastoreInfoLib> dsInfoList = new List<SDatastoreInfoLib>();
            // Passing the _GX_BACKUP flag keeps snapshot datastores with that suffix among the
            // candidates compared below.
            FillDSInfoList(ref dsInfoList, hostMoref, PropFlagDatastoreNameWithGxBackup, 0);
            foreach (SDatastoreInfoLib dsInfo in dsInfoList)
            {
                foreach (SDatastoreInfoLib datastore in datastores)
                {
                    if (dsInfo.strDataStoreName.Equals(datastore.strDataStoreName))
                    {
                        logger.Debug(methodName, "Datastorename from host:[{0}][{1}]", hostMoref.Value.ToString(), dsInfo.strDataStoreName.ToString());
                        if (!dsInfo.accessible)
                        {
                            bool hasBecomeAccessible = false;
                            ManagedObjectReference dsMoref = dsInfo.dsMoref;
                            if (dsMoref == null)
                            {
                                logger.Debug(methodName, "Failed to get moref for Datastore:[{0}].", dsInfo.strDataStoreName.ToString());
                                return (int)TalneRen.CVStatus.CV_FAIL;
                            }
                            // The default wait is 6 polls of 10 seconds, one minute. A registry
                            // value n from 2 to 10 gives n*6 polls, or n minutes; for example 3
                            // gives 18 polls. Values of 1, negative values and values above 10
                            // keep the default.
                            int noOfHeartbeatsActivityWait = 6;
                            int nWaitForDatastoreActive = 0;
                            CVPIWrapper cvpiWrapper = new CVPIWrapper();
                            cvpiWrapper.getRegistryValue("nWaitForDatastoreActive", ref nWaitForDatastoreActive, Int32.MinValue, Int32.MaxValue);
                            if (nWaitForDatastoreActive != 0)
                            {
                                if (nWaitForDatastoreActive > 1 && nWaitForDatastoreActive <= 10)
                                    noOfHeartbeatsActivityWait = nWaitForDatastoreActive * 6; //* 60 secs / 10 secs
                            }
                            do
                            {
                                // Each poll rebuilds the datastore info, so with
                                // nCheckDatastoreHostMountState set, this host's own mount state
                                // also decides accessibility.
                                if (_GetDSInfoFromDSMoref(dsMoref, hostMoref).accessible)
                                {
                                    hasBecomeAccessible = true;
                                    break;
                                }
                                logger.Debug(methodName, "Datastore:[{0}] is still inaccessible, wait for another 10 seconds.", dsInfo.strDataStoreName.ToString());
                                System.Threading.Thread.Sleep(10000);
                                noOfHeartbeatsActivityWait--;
                            } while (noOfHeartbeatsActivityWait > 0);
                            if (!hasBecomeAccessible)
                            {
                                logger.Debug(methodName, "Datastore:[{0}] is inaccessible.Please check the datastore connectivity", dsInfo.strDataStoreName.ToString());
                                // When more than one datastore was requested, one that stays
                                // inaccessible is skipped and not counted. A single requested
                                // datastore fails the call.
                                if (datastores.Count > 1)
                                {
                                    logger.Debug(methodName, "Moving to next datastore for mount purpose");
                                    continue;
                                }
                                else
                                {
                                    logger.Debug(methodName, "Not moving to next datastore for mount purpose");
                                    return (int)TalneRen.CVStatus.CV_FAIL;
                                }
                            }

                        }
                        // everythingMounted becomes true once any requested datastore is found and
                        // accessible, so a partial mount still returns CV_OK.
                        everythingMounted = true;
                        counter++;
                    }
                }
                // The scan over host datastores stops once the number of matches reaches the
                // number requested.
                if (counter == datastores.Count)
                {
                    break;
                }
            }

            if (everythingMounted)
            {
                if (counter == datastores.Count)
                    logger.Debug(methodName, "All the required datastore got mounted successfully");
                else
                    logger.Debug(methodName, "Only few required datastore got mounted successfully..Partial mount case");
                return (int)TalneRen.CVStatus.CV_OK;
            }
            else
            {
                lastErrorString = string.Format("Host VMFS volume count is zero.Please check whether snap got exposed correctly to ESX server");
                logger.Debug(methodName, "{0}", lastErrorString);
                int setUnmounted = (int)TalneRen.CVStatus.CV_FAIL;
                // The fallback runs MountSnap for every datastore and keeps only the status of the
                // last one.
                for (int iVmfs = 0; iVmfs < datastores.Count; iVmfs++)
                {
                    setUnmounted = MountSnap(hostMoref, datastores[iVmfs]);
                }
                return (setUnmounted);
            }
        }

        private int MountVMFSVolume(ManagedObjectReference HostMoref, ref List<SDatastoreInfoLib> datastores)
        {
            // Attaches each requested LUN that is reported off, then refreshes the storage system.
            // For each datastore it looks up the moref by name with retries, and mounts the VMFS
            // volume when this host's mount entry is neither accessible nor mounted. A missing
            // datastore is skipped when several were requested but fails a single request, and the
            // call also fails if no datastore was found.
            string methodName = "MountVMFSVolume";
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            try
            {
                HostConfigManager config = (HostConfigManager)vmUtils._GetPropFromMoref(HostMoref, "configManager");
                if (null == config)
                {
                    logger.Debug(methodName, "Failed to get host moref for unmounting vmfs volume");
                    return (int)TalneRen.CVStatus.CV_FAIL;
                }
                ManagedObjectReference morefstorageSystem = config.storageSystem;

                foreach (SDatastoreInfoLib dstoreInfo in datastores)
                {
                    foreach (SSCSILUNInfoLib luns in dstoreInfo.extentsInfoList)
                    {
                        if (IsLunDetached(ref HostMoref, luns.strUUID))
                        {
                            logger.Debug(methodName, "Attaching the scsi Lun with uuid:[{0}]", luns.strUUID.ToString());
                            if (!AttachScsiLunTask(morefstorageSystem, luns.strUUID))
                                return (int)TalneRen.CVStatus.CV_FAIL;
                        }
                    }
                }

                // The refresh after attaching lets the newly attached LUNs show up before the
                // lookups by name.
                _mconnection.Service.RefreshStorageSystem(morefstorageSystem);
                bool datastoreFound = false;
                foreach (SDatastoreInfoLib dstoreInfo in datastores)
                {
                    // Five lookups by default. A nonzero nWaitForDatastoreActive replaces the
                    // count directly, unlike the minutes scaling in MountSignaturedVolumes; a zero
                    // or negative count still allows one lookup, since the do-while body runs
                    // once.
                    int nLoopCounter = 5;
                    ManagedObjectReference dsMoref = null;
                    int nWaitForDatastoreActive = 0;
                    CVPIWrapper cvpiWrapper = new CVPIWrapper();
                    cvpiWrapper.getRegistryValue("nWaitForDatastoreActive", ref nWaitForDatastoreActive, Int32.MinValue, Int32.MaxValue);
                    if (nWaitForDatastoreActive != 0)
                    {
                        nLoopCounter = nWaitForDatastoreActive;
                    }
                    do
                    {
                        dsMoref = vmUtils.GetDatastoreMoref(dstoreInfo.strDataStoreName,"", HostMoref);
                        if (null == dsMoref)
                        {
                            logger.Debug(methodName, "Failed to get datastore moref for datastore:[{0}]", dstoreInfo.strDataStoreName.ToString());
                        }
                        else
                        {
                            datastoreFound = true;
                            logger.Debug(methodName, "Required datastore with moref:[{0}] found for datastore:[{1}]", dsMoref.Value.ToString(), dstoreInfo.strDataStoreName.ToString());
                            break;
                        }
                        _mconnection.Service.RefreshStorageSystem(morefstorageSystem);
                        nLoopCounter--;
                    }
                    while (nLoopCounter > 0);
                    if (null == dsMoref)
                    {
                        logger.Debug(methodName, "Failed to get datastore moref for datastore:[{0}]", dstoreInfo.strDataStoreName.ToString());
                        if (datastores.Count > 1)
                        {
                            logger.Debug(methodName, "Moving with next datastore");
                            continue;
                        }
                        else
                        {
                            logger.Debug(methodName, "Only single datastore request.failing the mount job");
                            return (int)TalneRen.CVStatus.CV_FAIL;
                        }
                    }
                    DatastoreHostMount[] dsHostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");
                    for (int i = 0; i < dsHostMounts.Length; i++)
                    {
                        logger.Debug(methodName, "host moref key:[{0}]", dsHostMounts[i].key.Value.ToString());
                        if (dsHostMounts[i].key.Value.Equals(HostMoref.Value))
                        {
                            HostMountInfo hostMountInfo = dsHostMounts[i].mountInfo;
                            // Only this host's mount entry decides. A volume already mounted or
                            // accessible here is left alone.
                            if (!hostMountInfo.accessible && !hostMountInfo.mounted)
                            {
                                DynamicProperty[] dynamicPropertiesds = vmUtils.getDynamicProarray(dsMoref, "info");
                                if (dynamicPropertiesds[0].val is VmfsDatastoreInfo)
                                {
                                    VmfsDatastoreInfo vmfsDatastoreInfo = (VmfsDatastoreInfo)dynamicPropertiesds[0].val;
                                    HostVmfsVolume hVms = vmfsDatastoreInfo.vmfs;
                                    logger.Debug(methodName, "Mounting the VMFS volume with Name:[{0}] UUID:[{1}]", hVms.name.ToString(), hVms.uuid.ToString());
                                    if (!MountVMFSVolumeTask(morefstorageSystem, hVms))
                                        return (int)TalneRen.CVStatus.CV_FAIL;
                                }
                            }
                        }
                    }
                }
                // datastoreFound is set by any single successful lookup, so one found datastore is
                // enough to pass this check.
                if (!datastoreFound)
                {
                    logger.Debug(methodName, "Failed to find any datastore for mounting");
                    return (int)TalneRen.CVStatus.CV_FAIL;
                }
                    
                status = (int)TalneRen.CVStatus.CV_OK;
            }
            catch (Exception err)
            {
                string strErr = "Mount VMFS Volume Failed with error:" + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "{0}", strErr);
                lastErrorString = err.Message;
                status = (int)TalneRen.CVStatus.CV_FAIL;
            }
            return status;
        }

        /// <summary>
        /// Mounts one VMFS volume by its UUID. Below connection version 600 it makes the
        /// synchronous call followed by a 3000 ms pause; from 600 up it runs MountVmfsVolumeEx_Task
        /// and waits for "success".
        /// </summary>
        public bool MountVMFSVolumeTask(ManagedObjectReference morefstorageSystem, HostVmfsVolume hvms)
        {
            bool mountvmfs = false;
            String methodName = "MountVMFSVolumeTask";
            String dsuuid = hvms.uuid;
            try
            {
                if (!(vmUtils._mconnection.GetConnectionVersion() >= 600))
                {
                    _mconnection.Service.MountVmfsVolume(morefstorageSystem, dsuuid);
                    System.Threading.Thread.Sleep(3000);
                    mountvmfs = true;
                }
                else
                {
                    List<string> ArrdsUuid = new List<string>();
                    ArrdsUuid.Add(dsuuid);
                    ManagedObjectReference mountVmfsVolumeExTaskTmpRef = _mconnection.Service.MountVmfsVolumeEx_Task(morefstorageSystem, ArrdsUuid.ToArray());
                    String taskInfoResult = vmUtils.WaitForTask(mountVmfsVolumeExTaskTmpRef);
                    if (taskInfoResult.Equals("success"))
                    {
                        mountvmfs = true;
                    }
                    else
                    {
                        mountvmfs = false;
                        lastErrorString = taskInfoResult;
                        logger.Error(methodName, "Mount [{0}] : Failed [{1}]", hvms.name.ToString(), taskInfoResult.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error(methodName, "Failed with Exception: {0}", err.ToString());
                lastErrorString = err.Message;
                mountvmfs = false;
            }
            return mountvmfs;
        }

        /// <summary>
        /// Returns true when a LUN with this UUID has "off" as the first entry of its operational
        /// state. Any other state, or no LUN with this UUID, returns false. The comparison is
        /// case-sensitive and looks only at the first state string.
        /// </summary>
        public bool IsLunDetached(ref ManagedObjectReference HostMoref,string strLunUUID)
        {
            string methodName = "IsLunDetached";
            logger.Debug(methodName, "searching for lun uuid:[{0}]",strLunUUID.ToString());
            DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(HostMoref, "config.storageDevice.scsiLun");
            ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
            logger.Debug(methodName, "LUN count:[{0}]",scsiLuns.Length.ToString());
            for (int k = 0; k < scsiLuns.Length; k++)
            {
                if (scsiLuns[k].uuid.Equals(strLunUUID))
                {
                    logger.Debug(methodName, "Found the lun.Operationanl state:[{0}]",scsiLuns[k].operationalState[0].ToString());
                    if(scsiLuns[k].operationalState[0].Equals("off"))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Finds the unresolved extent whose device path appears in the result's spec, takes the
        /// new name from dsNameMap by that extent's disk name, renames dsMoref, and returns CV_OK
        /// when the summary then reports it accessible. A failed rename lets the search continue
        /// with later matches, and no successful rename returns CV_FAIL. A disk name absent from
        /// dsNameMap throws KeyNotFoundException to the caller.
        /// </summary>
        private int RenameDatastore(ManagedObjectReference hostMoref, ref HostUnresolvedVmfsVolume[] unresolvedVolumes,HostUnresolvedVmfsResolutionResult res, ref ManagedObjectReference dsMoref,Dictionary<string,string> dsNameMap)
        {
            string methodName = "RenameDatastore";
            int status = (int)TalneRen.CVStatus.CV_FAIL;
            foreach (HostUnresolvedVmfsVolume hostUnVms in unresolvedVolumes)
            {
                HostUnresolvedVmfsExtent[] hostUnVmsExtentArr = hostUnVms.extent;
                foreach (HostUnresolvedVmfsExtent hostUnresolvedVms in hostUnVmsExtentArr)
                {
                    foreach (string device in res.spec.extentDevicePath)
                    {
                        if (hostUnresolvedVms.devicePath.Equals(device))
                        {
                            string datastorenamefornew = "";
                            logger.Debug(methodName, "Device Path:[{0}] for new datastore.", device.ToString());
                            HostScsiDiskPartition hostScsiDiskPartition = hostUnresolvedVms.device;
                            if (null != hostScsiDiskPartition)
                            {
                                datastorenamefornew = dsNameMap[hostScsiDiskPartition.diskName];
                                logger.Debug(methodName, "Datastore will get renamed with:[{0}]", datastorenamefornew.ToString());
                            }
                            if (null != dsMoref)
                            {
                                if ((int)TalneRen.CVStatus.CV_OK == vmOperation.RenameDatastore(dsMoref, datastorenamefornew))
                                {
                                    logger.Debug(methodName, "Datastore renamed successfully to [{0}].", datastorenamefornew.ToString());
                                    DatastoreSummary datastoreSummary = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary"); 
                                    if (datastoreSummary.accessible)
                                    {
                                        logger.Debug(methodName, "datastore with Moref:[{0}] Name:[{1}] is in accessible state", dsMoref.Value.ToString(), datastorenamefornew.ToString());
                                        return (int)TalneRen.CVStatus.CV_OK;
                                    }
                                    else
                                    {
                                        lastErrorString = string.Format("Datastore is not accessible to ESX server");
                                        logger.Debug(methodName, "Datstore:[{0}] is not accessible", datastorenamefornew.ToString());
                                        return (int)TalneRen.CVStatus.CV_FAIL;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return status;
        }
        private void FilterVMInfoListByPrimaryDatastore(out List<SVMInfoLib> vmInfoListOut , List<SVMInfoLib> vmInfoListIn, string strDataStoreName)
        {
            // Keeps only VMs whose config file path contains "[name] ", the bracketed datastore
            // name followed by a space. For datastore ds1, "[ds1] vm/vm.vmx" is kept and "[ds10]
            // vm.vmx" is dropped.
            string strSubStr = string.Format("[{0}] ", strDataStoreName);
            vmInfoListOut = new List<SVMInfoLib>();

            foreach (SVMInfoLib vmInfo in vmInfoListIn)
            {
                if (vmInfo.strConfigFile.Contains(strSubStr))
                    vmInfoListOut.Add(vmInfo);
            }
        }
        /// <summary>
        /// Lists all datastores through GetAllManagedObjectForDS and reports whether one has the
        /// same moref Value. A failed listing counts as the datastore not existing.
        /// </summary>
        private bool CheckDatastoreExists(ManagedObjectReference dsMoref)
        {
            String methodName = "CheckDatastoreExists";
            String strErr = "";
            ObjectContent[] objContent = new ObjectContent[1];
            if (0 == vmUtils.GetAllManagedObjectForDS(ref strErr, ref objContent))
            {
                logger.Debug(methodName, "GetAllManagedObjectForDs failed - {0}! ", strErr);
                return false;
            }

            for (int i = 0; i < objContent.Length; i++)
            {
                ObjectContent obj = objContent[i];
                ManagedObjectReference entirename = obj.obj;

                if (entirename.type.Equals("Datastore"))
                {
                    if (dsMoref.Value.Equals(entirename.Value))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Linear scan by exact, case-sensitive UUID. GetDeviceList uses it to keep each LUN only
        /// once.
        /// </summary>
        private bool CheckLunInList(string uuid, ref List<SSCSILUNInfoLib> lunlist)
        {
            foreach (SSCSILUNInfoLib lun in lunlist)
            {
                if (lun.strUUID.Equals(uuid))
                    return true;
            }
            return false;
        }
        /// <summary>
        ///  Fetch the datastores of the given managed object
        /// </summary>
        /// <param name="strErr">receives the error text on failure</param>
        /// <param name="moref">managed object whose datastores are fetched</param>
        /// <param name="objContent">receives the object contents of the datastores</param>
        /// <returns>integer flag indicating success or failure</returns>
        public int GetAllManagedObjectForDSForHost(ref String strErr, ManagedObjectReference moref, ref ObjectContent[] objContent)
        {
            // Uses the same traversal as FillDSInfoList but returns the raw object contents.
            // CV_FAIL is returned only for a null result; after an exception, objContent keeps
            // whatever the caller passed in and CV_OK is returned.
            String methodName = "GetAllManagedObjectForDSForHost";
            logger.DebugLvl(methodName, 2, "Start >>");
            try
            {
                #region General Property Retrieval Properties

                SelectionSpec dsListSelSpec = new SelectionSpec();
                dsListSelSpec.name = "dslist";

                TraversalSpec dslistto = new TraversalSpec();
                dslistto.type = moref.type;
                dslistto.path = "datastore";
                dslistto.name = dsListSelSpec.name;
                dslistto.selectSet = new SelectionSpec[] { dsListSelSpec };

                PropertyFilterSpec propFilterSpec = new PropertyFilterSpec();
                propFilterSpec.propSet = new PropertySpec[] { new PropertySpec() };
                propFilterSpec.propSet[0].allSpecified = false;
                propFilterSpec.propSet[0].type = "Datastore";
                propFilterSpec.propSet[0].pathSet = new string[] { "summary" };
                propFilterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() };
                propFilterSpec.objectSet[0].obj = moref;
                propFilterSpec.objectSet[0].skip = false;
                propFilterSpec.objectSet[0].selectSet = new SelectionSpec[] { dslistto };
                #endregion

                ObjectContent[] result = _mconnection.Service.RetrieveProperties(_mconnection.ServiceContent.propertyCollector, new PropertyFilterSpec[] { propFilterSpec });
                if (result == null)
                {
                    return ((int)TalneRen.CVStatus.CV_FAIL);
                }
                objContent = result;
            }
            catch (Exception err)
            {
                strErr = "GetAllManagedObjectForDSForHost failed! " + err.GetType().ToString() + err.ToString();
                logger.Debug(methodName, "Error:", strErr);
            }

            return (int)TalneRen.CVStatus.CV_OK;
        }
        #endregion
        /// <summary>
        /// Writes the canonical name of the host LUN with this UUID. strDiskCanonicalName is left
        /// unchanged when nothing matches, so signatureVolume relies on the return value to know
        /// whether dname was set.
        /// </summary>
        public bool getCanonicalDiskNameFromLunUUID(ManagedObjectReference HostMoref, string strLunUUID,ref string strDiskCanonicalName)
        {
            DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(HostMoref, "config.storageDevice.scsiLun");
            ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
            for (int k = 0; k < scsiLuns.Length; k++)
            {
                if (scsiLuns[k].uuid.Equals(strLunUUID))
                {
                    strDiskCanonicalName = scsiLuns[k].canonicalName;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Searches only adapters whose string contains InternetScsiHba and returns the transport
        /// of the first target that has a LUN whose key or scsiLun contains the UUID. Because the
        /// match is by substring, a shorter UUID can match a longer key that contains it. Returns
        /// null when nothing matches.
        /// </summary>
        public HostTargetTransport GetHostTargetTransport(ManagedObjectReference hostMoref, string strLunUUID)
        {
            string methodName = "GetHostTargetTransport";
            HostTargetTransport hostTargetTransport = null;
            string hostAdapter = "";
            HostConfigInfo hostConfigInfo = (HostConfigInfo)vmUtils._GetPropFromMoref(hostMoref, "config");
            HostStorageDeviceInfo hostStorageDeviceInfo = hostConfigInfo.storageDevice;
            HostScsiTopology hScsiTopology = hostStorageDeviceInfo.scsiTopology;
            logger.Debug(methodName, "Searching Host target transport for LUN UUID [{0}]", strLunUUID.ToString());
            HostScsiTopologyInterface[] adapter = hScsiTopology.adapter;
            for (int hstAdpter = 0; hstAdpter < adapter.Length; hstAdpter++)
            {
                hostAdapter = adapter[hstAdpter].adapter;
                if (!hostAdapter.Contains("InternetScsiHba"))
                    continue;

                HostScsiTopologyTarget[] targets = adapter[hstAdpter].target;
                if (null != targets)
                {
                    for (int tgt = 0; tgt < targets.Length; tgt++)
                    {
                        hostTargetTransport = targets[tgt].transport;
                        HostScsiTopologyLun[] luns = targets[tgt].lun;
                        for (int lun = 0; lun < luns.Length; lun++)
                        {
                            string luns_key = luns[lun].key;
                            string luns_lun = luns[lun].scsiLun;
                            if (luns_key.Contains(strLunUUID) || luns_lun.Contains(strLunUUID))
                                return hostTargetTransport;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// For an iSCSI transport, returns the first configured static target, on any iSCSI HBA,
        /// with the same iSCSI name. strHBA is set to the device of each iSCSI HBA visited, so when
        /// a target is returned it names that target's HBA. Other transports return null and leave
        /// strHBA unchanged.
        /// </summary>
        public HostInternetScsiHbaStaticTarget GetHostInternetScsiHbaStaticTarget(ManagedObjectReference hostMoref, HostTargetTransport hostTargetTransport, ref string strHBA)
        {
            string methodName = "GetHostInternetScsiHbaStaticTarget";
            if (hostTargetTransport is HostInternetScsiTargetTransport)
            {
                HostInternetScsiTargetTransport hostInternetScsiTargetTransport = (HostInternetScsiTargetTransport)hostTargetTransport;
                DynamicProperty[] dynamicPropertieshs = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.hostBusAdapter");
                HostHostBusAdapter[] hostBustAdpter = (HostHostBusAdapter[])dynamicPropertieshs[0].val;
                for (int hba = 0; hba < hostBustAdpter.Length; hba++)
                {
                    HostHostBusAdapter hostHostBusAdapter = hostBustAdpter[hba];
                    if (hostHostBusAdapter is HostInternetScsiHba)
                    {
                        HostInternetScsiHba hostInternetScsiHba = (HostInternetScsiHba)hostHostBusAdapter;
                        strHBA = hostInternetScsiHba.device;
                        if (null != hostInternetScsiHba.configuredStaticTarget)
                        {
                            HostInternetScsiHbaStaticTarget[] hostInternetScsiHbaStaticTarget = hostInternetScsiHba.configuredStaticTarget;
                            for (int tgt = 0; tgt < hostInternetScsiHbaStaticTarget.Length; tgt++)
                            {
                                if (hostInternetScsiHbaStaticTarget[tgt].iScsiName.Equals(hostInternetScsiTargetTransport.iScsiName))
                                {
                                    logger.Debug(methodName, "Iscsi Target to remove:[{0}]", hostInternetScsiHbaStaticTarget[tgt].iScsiName.ToString());
                                    return hostInternetScsiHbaStaticTarget[tgt];
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the vendor of the host LUN with this UUID, or an empty string when none matches;
        /// UnMountSnap's length check treats that as no vendor.
        /// </summary>
        public string GetVendorNameFromLUNUUID(ManagedObjectReference hostMoref, string strLunUUID)
        {
            DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.scsiLun");
            ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
            for (int k = 0; k < scsiLuns.Length; k++)
            {
                if (scsiLuns[k].uuid.Equals(strLunUUID))
                {
                    return scsiLuns[k].vendor;
                }
            }
            return "";
        }

        //Function to return PageInfo given an input LUN UUID OR  DatastoreName:LUN UUID
        public List<string> GetPageInfoForExtent(string HostName, string LunUUID, string PageNameSpace, int namespaceid)
        {
            string methodName = "GetPageInfoForExtent";
            List<string> pageInfoList = new List<string>();
            // Accepts either a bare LUN UUID or datastore:UUID, and input with more than one colon
            // is rejected. The named host is asked first; only when a datastore name was given are
            // the hosts that mount that datastore asked next. For example "ds1:abc" tries HostName
            // and then the hosts of ds1, while "abc" tries HostName alone.
            bool hasDatastoreName = LunUUID.Contains(":");
            logger.Debug(methodName, "Host: [{0}] LunUuid: [{1}] PageNameSpace: [{2}]", HostName.ToString(), LunUUID.ToString(), PageNameSpace.ToString());
            string dsName;
            string lunUuid;
            if (hasDatastoreName)
            {
                string[] strArr = LunUUID.Split(':');
                if (strArr.Length != 2)
                {
                    logger.Error(methodName, "Malformed LUNUUID string.");
                    return pageInfoList;
                }

                dsName = strArr[0];
                lunUuid = strArr[1];

                if (string.IsNullOrEmpty(dsName))
                {
                    logger.Debug(methodName, "Datastore name not found in DS:LunUUID str [{0}]", LunUUID);
                    return pageInfoList;
                }

                if (string.IsNullOrEmpty(lunUuid))
                {
                    logger.Error(methodName, "LUN UUID not found");
                    return pageInfoList;
                }
                logger.Debug(methodName, "Found datastore name [{0}] in DS:LunUUID str", dsName);
            }
            else
            {
                lunUuid = LunUUID;
                dsName = string.Empty;
            }

            // An unknown host name ends the lookup with an empty list, even when a datastore name
            // was given.
            ManagedObjectReference hostMoref = vmUtils.GetHostMoref(HostName);
            if (hostMoref == null)
            {
                logger.Error(methodName, "Host moref cannot be found for host= [{0}", HostName);
                return pageInfoList;
            }

            pageInfoList = GetPageInfoForExtentByHost(hostMoref, lunUuid, PageNameSpace, namespaceid);
            if (pageInfoList.Count > 0)
            {
                logger.Debug(methodName, "Got page information from passed host: [{0}]", HostName);
                return pageInfoList;
            }
            else
            {
                logger.Debug(methodName, "We did not get page information from passed host: [{0}]", HostName);
                if (!hasDatastoreName)
                {
                    logger.Error(methodName, "Could not figure out extent information from passed host, and we do not have datastore name.");
                    return pageInfoList;
                }

                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(dsName, "",vmUtils.GetHostMoref(HostName));
                if (null == dsMoref)
                {
                    logger.Debug(methodName, "Failed to retrieve dsMoref for dsName [{0}]", dsName);
                }
                else
                {
                    DatastoreHostMount[] hostMounts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");
                    logger.Debug(methodName, "Datastore is exposed to: [{0}] ESX server", hostMounts.Length.ToString());
                    // The first mounting host that returns any entries wins, and the passed host
                    // can be asked again if it mounts the datastore. An empty result from every
                    // host gives an empty list.
                    for (int i = 0; i < hostMounts.Length; i++)
                    {
                        ManagedObjectReference hostmoref = hostMounts[i].key;
                        pageInfoList = GetPageInfoForExtentByHost(hostmoref, lunUuid, PageNameSpace, namespaceid);
                        string strHost = (string)vmUtils._GetPropFromMoref(hostMoref, "name");
                        if (pageInfoList.Count > 0)
                        {
                            logger.Debug(methodName, "Found PageInfo with host [{0}]", strHost);
                            return pageInfoList;
                        }
                    }
                }
                logger.Error(methodName, "PageInfo not found from scanning ds hosts");
                return pageInfoList;
            }
        }

        //Function to return the page info of the given LUN from the specified host
        public List<string> GetPageInfoForExtentByHost(ManagedObjectReference hostMoref, string LunUUID, string PageNameSpace,int namespaceid)
        {
            // Finds the host LUN with exactly this UUID and returns each alternate name in
            // PageNameSpace as uppercase hex without separators; for example data bytes 1 and 171
            // give "01AB". Several alternate names in the same namespace each add an entry, and
            // the search stops after the first LUN with any match.
            List<String> retStringList = new List<string>();
            string methodName = "GetPageInfoForExtentByHost";
            SByte[] pageInfo = new SByte[1];
            bool bFound = false;
            if (null == hostMoref)
            {
                logger.Debug(methodName, "Failed to retrieve Host moref");
                return retStringList;
            }

            DynamicProperty[] dynamicProperties = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.scsiLun");// slow
            if (dynamicProperties.Length != 0)
            {
                ScsiLun[] scsiLuns = (ScsiLun[])dynamicProperties[0].val;
                for (int k = 0; k < scsiLuns.Length; k++)
                {
                    if (scsiLuns[k].uuid.Equals(LunUUID))
                    {
                        ScsiLunDurableName[] altNames = scsiLuns[k].alternateName;
                        if (null != altNames)
                        {
                           for (int al = 0; al < altNames.Length; al++)
                            {
                                // The namespace comparison is exact and case-sensitive.
                                if (PageNameSpace.Equals(altNames[al].@namespace))
                                {
                                    pageInfo = altNames[al].data;
                                    byte[] pageinfoAsc = new byte[pageInfo.Length];
                                    Buffer.BlockCopy(pageInfo, 0, pageinfoAsc, 0, pageInfo.Length);
                                    string strPageInfo = BitConverter.ToString(pageinfoAsc).Replace("-", string.Empty);
                                    retStringList.Add(strPageInfo);
                                    bFound = true;
                                }
                            }

                        }
                        if (bFound)
                        {
                            break;
                        }
                    }
                }
            }
            return retStringList;
        }
        //Function to return Extent information in string format.
        public int PopulateExtentInformation(ManagedObjectReference hostMoref, ScsiLun scsiLun, ref string strExtent, ref SSCSILUNInfoLib scsiLunInfoLib)
        {
            // Builds one brace-delimited extent string for a LUN, copies its identifiers into
            // scsiLunInfoLib, and appends target details through GetscsiTopology. Fields come in
            // the order idatype, vendor, hba, standardinquiry when present, uuid, the target
            // fields, then version; for example
            // {idatype:vmware,vendor:V,hba:N,standardinquiry:...,uuid:U,type:iscsi,...,version:10}.
            // Returns 1 when the target was found and 0 otherwise, and the string is closed with a
            // brace in both cases.
            string methodName = "PopulateExtentInformation";
            SByte[] arrStdInq = new SByte[1]; ;
            strExtent += "{";
            strExtent += "idatype:vmware";
            strExtent += ",vendor:";
            strExtent += scsiLun.vendor;
            strExtent += ",hba:";
            strExtent += scsiLun.canonicalName;
            
            // The key copied here is what GetscsiTopology later compares against each topology
            // LUN's scsiLun.
            scsiLunInfoLib.strCanonicalName = scsiLun.canonicalName;
            scsiLunInfoLib.strUUID = scsiLun.uuid;
            scsiLunInfoLib.strVendor = scsiLun.vendor;
            scsiLunInfoLib.strKey = scsiLun.key;
            int status = 1;
            // When the inquiry is null a rescan is requested, and this extent is built without a
            // standardinquiry field.
            arrStdInq =scsiLun.standardInquiry;
            if (null == arrStdInq)
            {
                logger.Debug(methodName, "Standard inquiry is empty.Performing rescan operation");
                vmOperation.RescanAll(hostMoref);
            }
            if (null != arrStdInq)
            {
                byte[] arrByteInq = new byte[arrStdInq.Length];
                // Only this exact vendor string takes the text form, with flagged bytes replaced
                // by 42; every other vendor gets uppercase hex. GetDeviceList instead tests a
                // two-character prefix and a registry flag.
                if (scsiLun.vendor.Equals("COMPELNT"))
                {
                    logger.Debug(methodName, "This is Dell Compellent Engine. Using Older size standard Inquiry"); 
                    UTF7Encoding encoding = new UTF7Encoding();
                    Buffer.BlockCopy(arrStdInq, 0, arrByteInq, 0, arrStdInq.Length);
                    for (int ch = 0; ch < arrByteInq.Length; ch++)
                    {
                        if (isEscapeChar(arrByteInq[ch]))
                        {
                            arrByteInq[ch] = 42;
                        }
                    }
                    string asciiInq = encoding.GetString(arrByteInq) ;
                    scsiLunInfoLib.strStandardInquiry = asciiInq;
                    strExtent += ",standardinquiry:";
                    strExtent += asciiInq;
                }
                else
                {
                    Buffer.BlockCopy(arrStdInq, 0, arrByteInq, 0, arrStdInq.Length);
                    string standardInq = BitConverter.ToString(arrByteInq).Replace("-", string.Empty);
                    scsiLunInfoLib.strStandardInquiry = standardInq;
                    strExtent += ",standardinquiry:";
                    strExtent += standardInq;
                }
            }
            strExtent += ",uuid:";
            strExtent += scsiLun.uuid;

            // storageAdapter is assigned to TargetAdapter even when the lookup fails, and then
            // carries the empty fields that GetscsiTopology set.
            SHostStorageAdapterInfoLib storageAdapter = new SHostStorageAdapterInfoLib();
            // if fails, return without adding this details to extent info
            if (!this.GetscsiTopology(hostMoref, scsiLunInfoLib.strKey, scsiLunInfoLib.strUUID, ref strExtent,ref storageAdapter))
            {
                logger.DebugLvl(methodName, 2, "Target info missing while querying with host [{0}]",hostMoref);
                status = 0;
            }
            scsiLunInfoLib.TargetAdapter = storageAdapter;
            logger.DebugLvl(methodName, 10, "LUN Name:{0}" , scsiLun.canonicalName.ToString());
            logger.DebugLvl(methodName, 10, "LUN Vendor Name:{0}",scsiLun.vendor.ToString());
            logger.DebugLvl(methodName, 10, "LUN UUID:{0}" , scsiLun.uuid.ToString());
            strExtent += ",version:";
            strExtent += version;
            strExtent += "}";
            return status;
        }
    }
}
