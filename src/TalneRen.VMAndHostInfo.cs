/*
 * Gathers virtual machine, host, network and datastore details from a vSphere inventory through
 * the Vim25 API and copies them into the SVMInfoLib, SHostInfoLib and SNetworkInfoLib records used
 * by the rest of the wrapper. Most reads go through _GetPropFromMoref or vmUtils, one managed
 * object reference at a time. Bit flags in nBasicPropFlags decide which costly parts are fetched.
 * The VM readers first take a VM's summary, config and runtime in one call, then layer on host,
 * path, network, file and snapshot data. RefreshHostInfoList rebuilds the shared _hostArr list,
 * filling each host's VM list through the same VM readers.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Runtime.InteropServices.ComTypes;
using CVVSWrapperLibManaged;
using System.Security.Cryptography.X509Certificates;

using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using Vim25Api;


namespace VISDKWrapper
{
    public partial class TalneRen
    {
        /// <summary>
        /// Adds one record per VM found in the "vm" property of moref, which can be a host or any
        /// object exposing that property. Returns FAILURE only when the property cannot be read;
        /// failures on single VMs are logged and skipped, and the method still returns SUCCESS.
        /// Records are appended to the caller's list, which is not cleared first.
        /// </summary>
        public int FillVMInfoList_Full(ref List<SVMInfoLib> vmInfoList, ManagedObjectReference moref, ulong nBasicPropFlags, int nExPropFlags)
        {
            string FUNC = "FillVMInfoList_Full";
            logger.DebugLvl(FUNC, 2, "Start >>");

            // A null result covers both a missing property and a failed read, so both end the call
            // before any VM is looked at.
            ManagedObjectReference[] arrVMMoRef = (ManagedObjectReference[])_GetPropFromMoref(moref, "vm");
            if (arrVMMoRef == null)
            {
                logger.Error(FUNC, "Could not get vm moref list from {0}", moref.Value.ToString());
                return VimConstants_All.FAILURE;
            }

            for (int j = 0; j < arrVMMoRef.Length; j++)
            {
                try
                {
                    // _GetVMInfoFromVMMoref throws FormatException on any internal failure; the
                    // catch below is what keeps one bad VM from ending the loop.
                    SVMInfoLib vmInfo = _GetVMInfoFromVMMoref(arrVMMoRef[j], nBasicPropFlags, nExPropFlags);
                    // Secondary fault-tolerance VMs (role 2 with fault tolerance configured) are left
                    // out of the list entirely.
                    if (vmInfo.faultToleranceState != 0 && vmInfo.faultToleranceRole == 2)
                    {
                        continue;
                    }
                    // Records with an empty name are dropped, as are VMs whose name contains
                    // "_GX_BACKUP". For example, "db01_GX_BACKUP" is skipped while "db01" is kept.
                    if (vmInfo.strName.Length > 0 && !vmInfo.strName.Contains("_GX_BACKUP")) {
                        vmInfoList.Add(vmInfo);
                    }
                }
                catch (Exception e)
                {
                    // The type, the full text, the message and the Data collection are joined
                    // without separators into one log string.
                    string err = e.GetType() + e.ToString() + e.Message + e.Data;
                    logger.Error(FUNC, "Exception occurred for VM..Exception [{0}], skipping", err);
                    // A VM whose info cannot be read is left out; the remaining VMs are still listed.
                    continue;
                }
            }

            logger.DebugLvl(FUNC, 2, "End <<");
            return VimConstants_All.SUCCESS;
        }

        /// <summary>
        /// Rebuilds _hostArr from scratch and returns the number of hosts added, or -1 on failure.
        /// Because the list is replaced before anything else runs, a failure leaves _hostArr empty
        /// or partly filled, never holding the previous contents.
        /// </summary>
        public int RefreshHostInfoList(ulong nBasicPropFlags, int nExPropFlags)
        {
            _hostArr = new List<SHostInfoLib>();
            string FUNC = "RefreshHostInfoList";
            try
            {
                // The one-element array is only a starting value; GetAllHosts receives it by ref
                // and can replace it with an array of any length.
                ObjectContent[] hostObjects = new ObjectContent[1]; // 1 for Datacenter
                logger.DebugLvl(FUNC, 30, "host TIMING start RefreshHostInfoList");

                // 1. Get all Host Managed object
                if (vmUtils.GetAllHosts(ref hostObjects) == VimConstants_All.FAILURE)
                {
                    logger.Error(FUNC, "GetAllManagedObjectsForVC Failed");
                    return -1;
                }

                logger.DebugLvl(FUNC, 30, "host TIMING start RefreshHostInfoList done");

                // For-each host, fill in host info.
                for (int i = 0; i < hostObjects.Length; i++)
                {
                    ObjectContent oc = hostObjects[i];
                    ManagedObjectReference hostMoref = oc.obj;
                    // Only objects of type HostSystem are turned into host records; any other
                    // object types in the result are ignored.
                    if (hostMoref.type.Equals("HostSystem"))
                    {
                        // Gather host level info.
                        SHostInfoLib sHostInfo = _GetHostInfoFromHostMoref(hostMoref, nBasicPropFlags, nExPropFlags);
                        // A host whose details failed still gets a record, because
                        // _GetHostInfoFromHostMoref logs the error and returns it with an empty
                        // strHostName instead of throwing.
                        _hostArr.Add(sHostInfo);
                    }
                }
            }
            catch (Exception e)
            {
                string err = e.GetType() + e.ToString();
                // Unlike the other failures in this file, this one is logged at debug level rather
                // than as an error.
                logger.Debug("RefreshHostInfoList", "Failed [{0}]", err);
                return -1;
            }
            // Runs only after every host has been read, so duplicate VM GUIDs can be compared
            // across all hosts at once. The -1 paths above skip it.
            FixDuplicateVMGuids(ref _hostArr);
            return _hostArr.Count;
        }

        /// <summary>
        /// Builds three strings for the starting object by walking its parent chain up to the
        /// datacenter: a resource pool path, a VM folder path and the datacenter name. Example with
        /// host → cluster "C1" → folder "host" → datacenter "DC1" → root folder "Datacenters",
        /// where C1's root pool is "Resources": the pool path is
        /// "/Datacenters/DC1/host/C1/Resources" and the folder path is "/Datacenters/DC1/vm".
        /// Always returns SUCCESS.
        /// </summary>
        public int GetResourcePoolPathForHost(ManagedObjectReference crMoref, ref string strResourcePoolPath,
            ref string strFolderPath, ref string strDCName)
        {
            string FUNC = "GetResourcePoolPathForHost";

            logger.DebugLvl(FUNC, 2, "Start >>");
            string strInventoryName = "";
            string strCurrObjectName = "";
            ManagedObjectReference datacenterMoRef = new ManagedObjectReference();
            ManagedObjectReference parentMoRef = new ManagedObjectReference();
            string strHostName = "";
            strResourcePoolPath = "";

            // Each pass moves one step up and puts "/" plus the parent's name in front of the
            // path. The loop stops once crMoref itself is the Datacenter, so the datacenter name
            // is the last one added inside the loop.
            while (!crMoref.type.Equals("Datacenter"))
            {
                parentMoRef = (ManagedObjectReference)_GetPropFromMoref(crMoref, "parent");
                if (parentMoRef.type.Equals("Datacenter"))
                {
                    datacenterMoRef = parentMoRef;
                }

                // The final path segment is the name of the compute resource's or cluster's own
                // root resource pool, not a name on the walked chain. If no such parent is passed,
                // strHostName stays empty and the path ends in "/".
                if (parentMoRef.type.Equals("ComputeResource") || parentMoRef.type.Equals("ClusterComputeResource"))
                {
                    ManagedObjectReference resourcePool = (ManagedObjectReference)_GetPropFromMoref(parentMoRef,
                        "resourcePool");
                    strHostName = (string)_GetPropFromMoref(resourcePool, "name");
                }

                strCurrObjectName = (string)_GetPropFromMoref(parentMoRef, "name");
                strInventoryName = strCurrObjectName + strInventoryName;
                strInventoryName = "/" + strInventoryName;
                crMoref = parentMoRef;
            }
            strDCName = (string)_GetPropFromMoref(datacenterMoRef, "name");
            // After the loop crMoref is the datacenter. Its parent folder supplies the top segment
            // of both paths, kept in strCurrObjectName for the folder path below.
            parentMoRef = (ManagedObjectReference)_GetPropFromMoref(crMoref, "parent");
            strCurrObjectName = (string)_GetPropFromMoref(parentMoRef, "name");
            strInventoryName = strCurrObjectName + strInventoryName;
            strInventoryName = "/" + strInventoryName;
            strInventoryName += "/";
            strInventoryName += strHostName;
            logger.DebugLvl(FUNC, 2, "Resource Pool Path[{0}]", strInventoryName);
            strResourcePoolPath = strInventoryName;

            // now get the folder path
            string strVMFolderName = "";
            strFolderPath = "";
            // GetVMFolderPath returns "<datacenter name>/<vmFolder name>", for example "DC1/vm".
            // The lines below put "/" plus the top folder's name in front of it.
            GetVMFolderPath(datacenterMoRef, ref strVMFolderName);
            strFolderPath = strFolderPath + "/";
            strFolderPath = strFolderPath + strCurrObjectName;
            strFolderPath = strFolderPath + "/";
            strFolderPath = strFolderPath + strVMFolderName;
            logger.DebugLvl(FUNC, 2, "VM Folder Path[{0}]", strFolderPath);

            return VimConstants_All.SUCCESS;
        }

        /// <summary>
        /// Picks the datastore with the most free space that is reachable from a resource pool's
        /// owner, which is its host's compute resource or its cluster. The owner's moref value is
        /// returned alongside the datastore name. Returns FAILURE if the pool, owner or datastore
        /// list cannot be found, or on an exception.
        /// </summary>
        public int SelectDatastoreFromResourcePool(string strMoRef, out string strHostOrClusterMoref, out string strDSName)
        {
            string FUNC = "SelectDatastoreFromResourcePool";
            strHostOrClusterMoref = "";
            strDSName = "";
            try
            {
                ManagedObjectReference resPool = vmUtils.GetMoref(strMoRef);
                if (resPool == null)
                    return VimConstants_All.FAILURE;
                // Get Host MoRef from Resource pool Moref.
                ManagedObjectReference hostOrClusterMoref = (ManagedObjectReference)_GetPropFromMoref(resPool,
                    "owner");
                if (hostOrClusterMoref == null)
                {
                    logger.Error(FUNC, "Could not find Cluster MoRef for resource pool: [{0}]", resPool);
                    return VimConstants_All.FAILURE;
                }
                strHostOrClusterMoref = hostOrClusterMoref.Value.ToString();
                List<DatastoreSummary> dsNames = vmUtils.GetDatastoreSummaryListFromMoref(hostOrClusterMoref);
                if (dsNames == null)
                {
                    logger.Error(FUNC, "Could not get ds moref list from {0}", hostOrClusterMoref.Value.ToString());
                    return VimConstants_All.FAILURE;
                }
                long maxDataspace = 0;
                string bestdatastore = "";
                foreach (DatastoreSummary dsSummary in dsNames)
                {
                    // Backup datastores are never chosen, however much free space they report.
                    if (dsSummary.name.Contains("GX_BACKUP"))
                        continue;
                    // The comparison is strict, so on a tie the first datastore in list order
                    // wins. Example: A 50, B 80, X_GX_BACKUP 200 gives B. If no eligible datastore
                    // reports more than zero free space, strDSName stays empty and the call still
                    // returns SUCCESS.
                    if (maxDataspace < dsSummary.freeSpace)
                    {
                        maxDataspace = dsSummary.freeSpace;
                        bestdatastore = dsSummary.name;
                    }
                }
                strDSName = bestdatastore;
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception occured: [{0}]", e.ToString());
                return VimConstants_All.FAILURE;
            }
            return VimConstants_All.SUCCESS;
        }
        /// <summary>
        /// Joins the object's name and the name of its vmFolder property with "/", for example
        /// "DC1/vm". It expects a datacenter reference, since it reads the "vmFolder" property.
        /// </summary>
        public int GetVMFolderPath(ManagedObjectReference crMoref, ref string strVMFolderPath)
        {
            string strInventoryName = " ";
            string strCurrObjectName = " ";
            strInventoryName = (string)_GetPropFromMoref(crMoref, "name");
            strInventoryName += "/";
            ManagedObjectReference parentMoRef = (ManagedObjectReference)_GetPropFromMoref(crMoref, "vmFolder");
            strCurrObjectName = (string)_GetPropFromMoref(parentMoRef, "name");
            strInventoryName += strCurrObjectName;
            strVMFolderPath = strInventoryName;
            return VimConstants_All.SUCCESS;
        }
        /// <summary>
        /// Turns a network summary into a name and moref pair, choosing by the network's managed
        /// object type. Plain networks give a name only. Opaque networks also give their
        /// opaqueNetworkId. Distributed port groups give "portgroup (switch)" and their moref
        /// value. Unknown types, uplink port groups and exceptions yield the empty strings set
        /// below.
        /// </summary>
        private SNetworkInfoLib _GetNWInfoFromNWSummary(NetworkSummary nwSummary)
        {
            string FUNC = "_GetNWInfoFromNWSummary";
            SNetworkInfoLib sNetworkInfo;
            sNetworkInfo = new SNetworkInfoLib();
            sNetworkInfo.strNetworkName = "";
            sNetworkInfo.strNetworkMoref = "";
            try
            {
                string nwName = "";
                string nwMoref = "";
                if (nwSummary.network.type.Equals("Network"))
                {
                    nwName = nwSummary.name;
                }
                else if (nwSummary.network.type.Equals("OpaqueNetwork"))
                {
                    // The cast assumes that a summary for an OpaqueNetwork is always an
                    // OpaqueNetworkSummary. If it is not, the catch below logs the error and both
                    // fields stay empty.
                    OpaqueNetworkSummary summary = (OpaqueNetworkSummary)nwSummary;
                    nwName = nwSummary.name;
                    nwMoref = summary.opaqueNetworkId;
                }
                else if (nwSummary.network.type.Equals("DistributedVirtualPortgroup"))
                {
                    /*
                     * Need to retreive two properties for the MoRef. tag and config.
                     */
                    Tag[] tags = null;
                    DVPortgroupConfigInfo dvPortGroupConfigInfo = null;
                    // Reads both properties in one call, and loops over the returned set by name
                    // because the order of the properties in propSet is not relied on.
                    ObjectContent[] objects = vmUtils.GetObjectProperties(null, nwSummary.network, new String[] { "config", "tag" });
                    foreach (DynamicProperty dp in objects[0].propSet)
                    {
                        if (dp.name == "tag")
                            tags = (Tag[])dp.val;
                        else if (dp.name == "config")
                            dvPortGroupConfigInfo = (DVPortgroupConfigInfo)dp.val;
                    }

                    foreach (Tag tag in tags)
                    {
                        // Uplink port groups are returned at once with empty name and moref, so
                        // callers that drop blank names leave them out of network lists.
                        if (tag.key.Equals("SYSTEM/DVS.UPLINKPG", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return sNetworkInfo;
                        }
                    }

                    if (dvPortGroupConfigInfo != null)
                    {
                        string dvSwitchMoRefName = vmUtils.GetNetworkNameFromNetworkMoref(dvPortGroupConfigInfo.distributedVirtualSwitch);
                        // If the switch name cannot be resolved, both values stay empty, so the
                        // port group is treated like an unusable network.
                        if (dvSwitchMoRefName.Length > 0)
                        {
                            nwName = nwSummary.name + " (" + dvSwitchMoRefName + ")";
                            nwMoref = nwSummary.network.Value;
                        }
                    }
                }
                else
                {
                    logger.Error(FUNC, "Unknown network type [{0}] for [{1}]", nwSummary.network.type, nwSummary.network.Value);
                }

                // The fields are assigned only after all branches finish, so an exception anywhere
                // in the try leaves the empty defaults set above.
                sNetworkInfo.strNetworkName = nwName;
                sNetworkInfo.strNetworkMoref = nwMoref;
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
            return sNetworkInfo;
        }
        /// <summary>
        /// Reads the "summary" property for a network moref and hands it to
        /// _GetNWInfoFromNWSummary. When the summary is null or reading it throws, the newly
        /// constructed value is returned as it is; its name and moref are not set to empty strings
        /// here, unlike in the summary-based path.
        /// </summary>
        private SNetworkInfoLib _GetNWInfoFromNWMoref(ManagedObjectReference nwMoref)
        {
            string FUNC = "_GetNWInfoFromNWMoref";

            SNetworkInfoLib sNetworkInfo;
            sNetworkInfo = new SNetworkInfoLib();
            try
            {
                NetworkSummary nwSummary = (NetworkSummary)_GetPropFromMoref(nwMoref,
                    "summary");
                if (nwSummary != null)
                {
                    return _GetNWInfoFromNWSummary(nwSummary);
                }
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
            return sNetworkInfo;
        }
        /// <summary>
        /// Fill VM Information from VMSummary only
        /// </summary>
        /// <param name="vmSummary"></param>
        /// <returns></returns>
        public SVMInfoLib _GetVMInfoFromVMSummary(VirtualMachineSummary vmSummary, ulong nBasicPropFlags, int nExPropFlags)
        {
            // Builds a VM record from a summary that is already in hand, with no further server
            // reads here. Helper VMs whose config name contains "VCB-HELPER" get the blank record.
            // Exceptions are logged and not rethrown, so the caller always receives a record.
            string FUNC = "_GetVMInfoFromVMSummary";
            SVMInfoLib vmInfo = vmUtils.new_SVMInfoLib();
            try
            {
                if (vmSummary.config.name.Contains("VCB-HELPER"))
                {
                    return vmInfo;
                }
                _FillVMInfoFromVMSummary(ref vmInfo, vmSummary, nBasicPropFlags, nExPropFlags);
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
            return vmInfo;
        }

        /// <summary>
        /// Fill VM Info from VMSummary
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <param name="vmSummary"></param>
        public void _FillVMInfoFromVMSummary(ref SVMInfoLib vmInfo, VirtualMachineSummary vmSummary, ulong nBasicPropFlags, int nExPropFlags)
        {
            string FUNC = "_FillVMInfoFromVMSummary";

            try
            {
                // Exceptions from vmUtils are logged and swallowed, so vmInfo may be left partly
                // filled with no sign to the caller beyond the log.
                vmUtils.FillVMInfoFromVMSummary(ref vmInfo, vmSummary, nBasicPropFlags, nExPropFlags);
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
        }

        /// <summary>
        /// Builds a VM record in which the file, disk and extra-config details come from a
        /// snapshot's config rather than the live VM. strsnapMoref is both input and output: if it
        /// is empty, the most recent snapshot is looked up and its moref value is written back;
        /// otherwise it names the snapshot to use. Early exits return a partly filled record with
        /// bIsSnapPresent unset. Exceptions are rethrown as FormatException.
        /// </summary>
        public SVMInfoLib _GetVMInfoFromVMSnapshotMoref(ManagedObjectReference vmMoref, ulong nBasicPropFlags,
            int nExPropFlags, ref string strsnapMoref)
        {
            string FUNC = "_GetVMInfoFromVMSnapshotMoref";
            SVMInfoLib vmInfo = vmUtils.new_SVMInfoLib();
            ManagedObjectReference snapMoRef = new ManagedObjectReference();
            try
            {
                SFileLayoutLib fileLayout;
                fileLayout.diskList = new List<SDiskLib>();
                fileLayout.snapshotList = new List<SSnapshotLib>();
                fileLayout.fileList = new List<SVMFileLib>();

                if (!vmMoref.type.Equals("VirtualMachine"))
                    return vmInfo;

                string strName = null;
                ManagedObjectReference hostMoref = null;
                VirtualMachineConfigInfo vmConfigInfo = null;
                VirtualMachineRuntimeInfo vmRuntimeInfo = null;
                VirtualMachineSummary vmSummary = null;
                //Get Vm properties
                if (!vmUtils.GetVMProps(vmMoref, ref strName, ref hostMoref, ref vmSummary, ref vmConfigInfo, ref vmRuntimeInfo))
                    return vmInfo;

                // The summary, config and runtime are all needed below, so a VM missing any of
                // them gets the blank record.
                if (!((vmSummary != null) && (vmConfigInfo != null)) || (vmRuntimeInfo == null))
                    return vmInfo;

                //Check if is helper type, exit early
                if (vmConfigInfo.name.Contains("VCB-HELPER"))
                {
                    return vmInfo;
                }
                //Fill VM info from VM summary, this covers the following cell values
                //alternateGuestName, changeVersion, memoryMB, memoryOverheadUsage
                //numCPU, strGuest, strGuestOSName, strGuestOSVer
                //strUUID, toolsStatus, toolsVersion, upTime, vmPathName
                _FillVMInfoFromVMSummary(ref vmInfo, vmSummary, nBasicPropFlags, nExPropFlags);

                if (strsnapMoref.Equals(""))
                {
                    VirtualMachineSnapshotInfo snapInfo =
                        (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");

                    // With no snapshot tree, or no recent snapshot in it, the function returns
                    // after the summary fill, and strsnapMoref stays empty.
                    snapMoRef = (snapInfo != null) ? vmUtils.GetRecentSnapshotMoref(snapInfo.rootSnapshotList) : null;

                    if (snapMoRef != null)
                    {
                        strsnapMoref = snapMoRef.Value;
                    }
                    else
                    {
                        logger.Debug(FUNC, "could not get snapshot for vm [{0}]", vmMoref.Value.ToString());
                        return vmInfo;
                    }
                }
                else
                {
                    // A caller-supplied value is trusted to be a snapshot moref value; only its
                    // type is set here, and no lookup checks that it exists before the config read
                    // below.
                    snapMoRef.type = "VirtualMachineSnapshot";
                    snapMoRef.Value = strsnapMoref;
                }

                VirtualMachineConfigInfo vmSnapConfigInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(snapMoRef, "config");
                if (vmSnapConfigInfo == null)
                {
                    logger.Debug(FUNC, "could not get config  for vm [{0}] snapshot", vmMoref.Value.ToString(),
                        snapMoRef.Value.ToString());
                    return vmInfo;
                }

                // Set only after the snapshot config was read, so callers can use it to tell a
                // full snapshot record from an early exit.
                vmInfo.bIsSnapPresent = true;

                //Fill the information pertaining to VMFiles, disk layout and filelayout
                _FillFileInfo(ref vmInfo, ref vmMoref, ref vmSnapConfigInfo, nBasicPropFlags, nExPropFlags);
                //Extended configuration - description, guestInfo
                _FillExtraConfigInfo(ref vmInfo, vmSnapConfigInfo, nBasicPropFlags, nExPropFlags);
                if ((nBasicPropFlags & ((ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_DATA)) != 0)
                {
                    _FillHostInfo(ref vmInfo, vmRuntimeInfo, nBasicPropFlags, nExPropFlags);
                }

                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_PATH_INFO) != 0)
                {
                    vmInventory.GetVMPaths(vmMoref, out vmInfo.vmPaths);
                }

                // When VM_INFO_BASIC_PATH_INFO is set, this call also runs GetVMPaths, so vmPaths
                // is filled a second time with the same arguments.
                _FillAdditionalVMInfo(ref vmInfo, nBasicPropFlags, nExPropFlags, vmMoref, vmConfigInfo, vmRuntimeInfo);

            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception in _GetVMInfoFromVMSnapshotMoref - {0}", e.ToString());
                string errStr = "_GetVMInfoFromVMSnapshotMoref failed! " + e.GetType() + e.ToString() + e.Data + e.Message;
                // Every failure is rethrown as FormatException carrying the full text, for the
                // caller to catch.
                throw new FormatException(errStr);
            }
            return vmInfo;
        }

        /// <summary>
        /// Fill VM MO view. Add support for more properties if need be.
        /// </summary>
        /// <param name="vmMoref"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <returns></returns>
        public SVMInfoLib _GetVMInfoFromVMMoref(ManagedObjectReference vmMoref, ulong nBasicPropFlags, int nExPropFlags)
        {
            string FUNC = "_GetVMInfoFromVMMoref";
            SVMInfoLib vmInfo = vmUtils.new_SVMInfoLib();

            try
            {
                if (!vmMoref.type.Equals("VirtualMachine"))
                    return vmInfo;
                logger.DebugLvl(FUNC, 2, "Start>>");
                logger.DebugLvl(FUNC, 5, "vmMoref-[{0}] nBasicPropFlags-[{1}] nExPropFlags-[{2}]", vmMoref.Value,
                    nBasicPropFlags, nExPropFlags);

                string strName = null;
                ManagedObjectReference hostMoref = null;
                VirtualMachineConfigInfo vmConfigInfo = null;
                VirtualMachineRuntimeInfo vmRuntimeInfo = null;
                VirtualMachineSummary vmSummary = null;
                //Get Vm properties
                if (!vmUtils.GetVMProps(vmMoref, ref strName, ref hostMoref, ref vmSummary, ref vmConfigInfo,
                    ref vmRuntimeInfo))
                    return vmInfo;

                if (!((vmSummary != null) && (vmConfigInfo != null)) || (vmRuntimeInfo== null))
                    return vmInfo;
                //Check if is helper type, exit early
                if (vmConfigInfo.name.Contains("VCB-HELPER"))
                {
                    return vmInfo;
                }

                //Fill VM info from VM summary, this covers the following cell values
                //alternateGuestName, changeVersion, memoryMB, memoryOverheadUsage
                //numCPU, strGuest, strGuestOSName, strGuestOSVer
                //strUUID, toolsStatus, toolsVersion, upTime, vmPathName
                _FillVMInfoFromVMSummary(ref vmInfo, vmSummary, nBasicPropFlags, nExPropFlags);

                _FillAdditionalVMInfo(ref vmInfo, nBasicPropFlags, nExPropFlags, vmMoref, vmConfigInfo,
                    vmRuntimeInfo);

                // Overwrites any tools version set from the summary with the one in the VM's
                // config, but only when the config has a tools section.
                if (vmConfigInfo.tools != null)
                    vmInfo.toolsVersion = vmConfigInfo.tools.toolsVersion;

                //Fill the information pertaining to host
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_DATA) != 0)
                {
                    _FillHostInfo(ref vmInfo, vmRuntimeInfo, nBasicPropFlags, nExPropFlags);
                }

                _FillExtraConfigInfo(ref vmInfo, vmConfigInfo, nBasicPropFlags, nExPropFlags);
                //Fill the information pertaining to VMFiles, disk layout and filelayout
                _FillFileInfo(ref vmInfo, ref vmMoref, ref vmConfigInfo, nBasicPropFlags, nExPropFlags);

                // Runs last, after the file layout is filled, for every VM regardless of flags
                // here; any flag checks belong to _FillSnapshotInfo itself.
                _FillSnapshotInfo(ref vmInfo, vmMoref, nBasicPropFlags, nExPropFlags);
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception in _GetVMInfoFromVMMoref - {0}", e.ToString());
                string errStr = "_GetVMInfoFromVMMoref failed! " + e.GetType() + e.ToString() + e.Data + e.Message;
                throw new FormatException(errStr);
            }
            logger.DebugLvl(FUNC, 2, "End<<");
            return vmInfo;
        }
        /// <summary>
        /// Fill vminfo structure with additional details that have not been retrieved through vm summary.
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <param name="nBasicPropFlags"></param>
        /// <param name="nExPropFlags"></param>
        /// <param name="vmMoref"></param>
        /// <param name="vmConfigInfo"></param>
        /// <param name="vmRuntimeInfo"></param>
        public void _FillAdditionalVMInfo(ref SVMInfoLib vmInfo, ulong nBasicPropFlags, int nExPropFlags, ManagedObjectReference vmMoref,
            VirtualMachineConfigInfo vmConfigInfo, VirtualMachineRuntimeInfo vmRuntimeInfo)
        {
            string FUNC = "_FillAdditionalVMInfo";
            try
            {
                // Stays null unless VM_INFO_GUEST_INFO is set, and it is then passed as null to
                // GetNetworkForVM below.
                GuestInfo guestInfo = null;
                // Additional guest information
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_GUEST_INFO) != 0)
                {
                    long guestSize = 0;
                    guestInfo = (GuestInfo) vmUtils._GetPropFromMoref(vmMoref, "guest");
                    if (guestInfo != null)
                    {
                        if (guestInfo.disk != null)
                        {
                            foreach (GuestDiskInfo disk in guestInfo.disk)
                            {
                                // Used space is summed over guest disks in the units the guest
                                // reports. Example: disks of 100 with 40 free and 50 with 10 free
                                // give 60 + 40 = 100. A null guest or disk list leaves guestSize
                                // at 0 instead of keeping an earlier value.
                                long diskUsedSpace = disk.capacity - disk.freeSpace;
                                guestSize += diskUsedSpace;
                            }
                        }
                    }
                    vmInfo.guestSize = guestSize;
                }

                //Fill Path information
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_PATH_INFO) != 0)
                {
                    vmUtils.GetResourcePoolPathForVM(vmMoref, out vmInfo.strResourcePoolPath);
                    vmUtils.GetInventoryPathForVM(vmMoref, out vmInfo.strInventoryPath);
                    vmInventory.GetVMPaths(vmMoref, out vmInfo.vmPaths);

                    //Fill cluster information
                    ManagedObjectReference crMoRef = vmUtils.GetHostComputeResource(vmRuntimeInfo.host);
                    // Only a cluster parent fills the cluster fields. A standalone host's
                    // ComputeResource leaves them as they were. _FillHostInfo sets the same fields
                    // from its own lookup.
                    if (crMoRef != null)
                    {
                        if (crMoRef.type.Equals("ClusterComputeResource"))
                        {
                            vmInfo.clusterName = vmUtils.GetMorefName(crMoRef);
                            vmInfo.clusterMoref = crMoRef;
                            vmInfo.clusterMorefString = crMoRef.Value.ToString();
                        }
                    }
                }
                //Fill network information
                if (vmConfigInfo != null)
                    vmUtils.GetNetworkForVM(vmConfigInfo.name, vmMoref, vmConfigInfo.hardware, guestInfo, out vmInfo.networkCards);
                //Fill off time information
                if ((ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_DATA_POWERSTATETIME ==
                    (nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_DATA_POWERSTATETIME))
                {
                    logger.debug("Getting Power off time.");

                    // -1 means "not powered off" or "unknown". It relies on poweredState and moRef
                    // having been set by the summary fill, which callers run first.
                    if (vmInfo.poweredState == (int)VirtualMachinePowerState.poweredOn)
                    {
                        vmInfo.m_nPowerOffTimeInHours = -1;
                    }
                    else
                    {
                        if (vmUtils.GetVMPowerOffTime(vmInfo.moRef, vmInfo.hostName,
                                                      ref vmInfo.m_nPowerOffTimeInHours) == VimConstants_All.FAILURE)
                        {
                            vmInfo.m_nPowerOffTimeInHours = -1;
                        }
                    }
                }
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_OWNERS) != 0)
                {
                    //Fill Owners
                    vmPermissions.GetVMOwners(vmMoref, out vmInfo.owners);
                }
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_ATTRIBUTES) != 0)
                {
                    //Fill Custom fields.
                    vmUtils.FillCustomFields(vmMoref, out vmInfo.customAttributes, null, null);
                }

                if (vmConfigInfo != null)
                {
                    vmInfo.strFirmware = vmConfigInfo.firmware;
                    // memoryAllocation is read without a null check; if it is missing, the
                    // exception skips the guest OS fallbacks below.
                    vmInfo.vmVersion = vmConfigInfo.version.ToString();
                    vmInfo.changeTrackingEnabled = vmConfigInfo.changeTrackingEnabled;
                    vmInfo.memoryResvInMB = vmConfigInfo.memoryAllocation.reservation;

                    // Fill Guest OS if empty
                    if (string.IsNullOrEmpty(vmInfo.strGuestOSName))
                        vmInfo.strGuestOSName = vmConfigInfo.guestFullName;
                    if (string.IsNullOrEmpty(vmInfo.strGuestOSVersion))
                        vmInfo.strGuestOSVersion = vmConfigInfo.guestId;
                }
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
        }
        /// <summary>
        /// Fill host information in VMInfo structure
        /// </summary>
        /// <param name="vmInfo"></param>
        /// <param name="vmRuntimeInfo"></param>
        private void _FillHostInfo(ref SVMInfoLib vmInfo, VirtualMachineRuntimeInfo vmRuntimeInfo, ulong nBasicPropFlags, int nExPropFlags)
        {
            if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_DATA) != 0)
            {
                ManagedObjectReference hostMoref = null;
                string hostName = null;
                ManagedObjectReference crMoref = null;
                HostListSummary hostListSummary = null;
                HostRuntimeInfo hostRuntimeInfo = null;
                if (vmRuntimeInfo != null)
                {
                    vmInfo.connectionState = (int)vmRuntimeInfo.connectionState;
                    hostMoref = vmRuntimeInfo.host;
                    // GetHostProps returns the host's compute resource as well, so cluster fields
                    // come from the same call without another read. hostListSummary.config is used
                    // without a null check, and nothing here catches an exception it raises.
                    if (vmUtils.GetHostProps(hostMoref, ref hostName, ref crMoref, ref hostListSummary, ref hostRuntimeInfo))
                    {
                        vmInfo.hostName = hostName;
                        vmInfo.hostVersion = hostListSummary.config.product.version;
                        vmInfo.hostBuild = hostListSummary.config.product.build;
                        vmInfo.hostFullVersion = hostListSummary.config.product.fullName;
                        vmInfo.hostConnectionState = (int)hostRuntimeInfo.connectionState;
                        if ((crMoref != null) && (crMoref.type.Equals("ClusterComputeResource")))
                        {
                            vmInfo.clusterName = vmUtils.GetMorefName(crMoref);
                            vmInfo.clusterMoref = crMoref;
                            vmInfo.clusterMorefString = crMoref.Value.ToString();
                        }
                    }
                }

                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_PATH_INFO) != 0)
                {
                    string DataCenterName;
                    string DataCenterPath;
                    // Datacenter fields are written only when the lookup succeeds; otherwise they
                    // keep their earlier values.
                    if (vmUtils.GetHostDatacenter(hostMoref, out DataCenterName, out DataCenterPath))
                    {
                        vmInfo.strDataCenterName = DataCenterName;
                        vmInfo.strDataCenterPath = DataCenterPath;
                    }
                }
            }
        }
        /// <summary>
        /// Builds one host record: identity and cluster membership, hardware and runtime figures
        /// from the summary, then optional parts chosen by flags in nBasicPropFlags: network
        /// adapters and vSAN fault domain, the full VM list, datastores, networks, storage adapters
        /// and datacenter. The list fields are set to empty lists before their flag tests, so they
        /// are non-null whenever the method gets that far. An exception is logged, and the partly
        /// filled record is returned with an empty host name.
        /// </summary>
        private SHostInfoLib _GetHostInfoFromHostMoref(ManagedObjectReference hostMoref, ulong nBasicPropFlags,
                                                      int nExPropFlags)
        {
            string FUNC = "_GetHostInfoFromHostMoref";

            SHostInfoLib sHostInfo;
            sHostInfo = new SHostInfoLib();
            try
            {
                string hostName = (string)_GetPropFromMoref(hostMoref, "name");
                sHostInfo.moRef = hostMoref;
                sHostInfo.strMoRef = hostMoref.Value.ToString();
                sHostInfo.strHostName = hostName;

                // If the parent is cluster folder(ie no cluster) then don't fetch the 
                // cluster properties
                // If the parent is cluster(ie host belongs to a cluster) then collect 

                ManagedObjectReference crMoRef = new ManagedObjectReference();
                crMoRef = (ManagedObjectReference)_GetPropFromMoref(hostMoref, "parent");
                // A host whose parent is a cluster is marked clustered. Any other parent type,
                // such as a standalone ComputeResource, leaves the cluster fields unset.
                if (crMoRef.type.Equals("ClusterComputeResource"))
                {
                    sHostInfo.bClustered = true;
                    sHostInfo.clusterName = (string)_GetPropFromMoref(crMoRef, "name");
                    sHostInfo.strClusterMoref = crMoRef.Value.ToString();
                    sHostInfo.clusterMoref = crMoRef;
                }
                else
                {
                    sHostInfo.bClustered = false;
                }
                HostListSummary hostListSummary = (HostListSummary)_GetPropFromMoref(hostMoref,
                "summary");

                if (hostListSummary != null)
                {
                    sHostInfo.version = hostListSummary.config.product.version;
                    sHostInfo.fullVersion = hostListSummary.config.product.fullName;
                    HostHardwareSummary hardware = hostListSummary.hardware;
                    if (hardware != null)
                    {
                        sHostInfo.manufacturer = hardware.vendor;
                        sHostInfo.model = hardware.model;
                        sHostInfo.logicalProcessors = hardware.numCpuThreads;
                        sHostInfo.processorSockets = hardware.numCpuPkgs;
                        // Integer division, guarded against zero sockets. Example: 16 cores on 2
                        // packages gives 8; 10 cores on 4 packages gives 2, and the remainder is
                        // lost.
                        if (sHostInfo.processorSockets != 0)
                            sHostInfo.coresPerSocket = hardware.numCpuCores / sHostInfo.processorSockets;
                        // Total capacity is the per-thread clock times the thread count. Example:
                        // 2400 MHz × 32 threads = 76800 MHz. Here logicalProcessors is the thread
                        // count, not the core count.
                        sHostInfo.cpuTotalMhz = hardware.cpuMhz * sHostInfo.logicalProcessors;
                        sHostInfo.memoryTotalBytes = hardware.memorySize;
                        // Usage figures are filled only inside the hardware branch, so a summary
                        // without hardware also leaves cpuUsedMhz and memoryUsedMBytes unset.
                        if (hostListSummary.quickStats != null)
                        {
                            sHostInfo.cpuUsedMhz = hostListSummary.quickStats.overallCpuUsage;
                            sHostInfo.memoryUsedMBytes = hostListSummary.quickStats.overallMemoryUsage;
                        }
                    }
                    HostRuntimeInfo runtime = hostListSummary.runtime;
                    if (runtime != null)
                    {
                        sHostInfo.connectionState = (int)runtime.connectionState;
                        sHostInfo.maintenanceMode = runtime.inMaintenanceMode;
                    }
                }
                // Adapters and the vSAN fault domain come from the host config, which is read only
                // when VM_INFO_NETWORK is set.
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_NETWORK) != 0)
                {
                    //Get Host Config
                    HostConfigInfo hostConfigInfo = (HostConfigInfo)_GetPropFromMoref(hostMoref, "config");
                    if (hostConfigInfo != null)
                    {
                        fillHostNetworkAdapters(ref sHostInfo, hostConfigInfo);
                    }

                    if (hostConfigInfo != null && hostConfigInfo.vsanHostConfig != null)
                    {
                        if (hostConfigInfo.vsanHostConfig.faultDomainInfo != null)
                        {
                            sHostInfo.faultDomain = hostConfigInfo.vsanHostConfig.faultDomainInfo.name;
                        }
                    }
                }
                sHostInfo.vmInfoList = new List<SVMInfoLib>();

                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST) != 0)
                {
                    // numVMAndTemplates counts what FillVMInfoList added. Without
                    // VM_INFO_BASIC_FULL_LIST, vmInfoList stays empty and the count is left unset.
                    FillVMInfoList(ref sHostInfo.vmInfoList, hostMoref, nBasicPropFlags, nExPropFlags);
                    sHostInfo.numVMAndTemplates = sHostInfo.vmInfoList.Count;
                }

                sHostInfo.datastoreList = new List<SDatastoreInfoLib>();
                // This flag comes from VMInfoPropFlags.S_VM_PROP rather than
                // VimConstants_All.DataFlags like the other tests here.
                if ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_HOST_DS_LIST) != 0)
                {
                    datastore.FillDSInfoList(ref sHostInfo.datastoreList, hostMoref, nBasicPropFlags, nExPropFlags);
                }

                sHostInfo.nwList = new List<SNetworkInfoLib>();
                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.VM_INFO_NETWORK_FULL) != 0)
                {
                    string err = "";
                    List<SNetworkInfoLib> nwList = GetNWInfoList(ref err, hostMoref);
                    if (nwList.Count > 0)
                    {
                        foreach (SNetworkInfoLib nwInfo in nwList)
                        {
                            // Networks with null or empty names are left out of the host's list.
                            if (nwInfo.strNetworkName != null && nwInfo.strNetworkName.Length > 0)
                                sHostInfo.nwList.Add(nwInfo);
                        }
                    }
                    else if (err.Length > 0)
                    {
                        logger.debug("Error enumerating host [{0}] network list. Err {1}", hostName, err);
                    }

                }

                /** Get local storage HBA info **/
                sHostInfo.storageAdapterList = new List<SHostStorageAdapterInfoLib>();

                if ((nBasicPropFlags & (ulong)VimConstants_All.DataFlags.DATASTORE_INFO_ADAPTER) != 0)
                {
                    // Replaces the empty list set above with whatever GetAdapterList returns.
                    sHostInfo.storageAdapterList = datastore.GetAdapterList(hostMoref);
                }

                // Datacenter name and path are read only when this bit of nBasicPropFlags is set.
                if (0 != (nBasicPropFlags & 0x10000000UL))
                {
                    vmUtils.GetHostDatacenter(hostMoref, out sHostInfo.strHostDatacenter,
                                                out sHostInfo.strHostDatacenterPath);
                }
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
                sHostInfo.strHostName = "";
            }
            return sHostInfo;
        }

        /// <summary>
        /// Copies the host's VMkernel NICs and physical NICs into adapter lists. Each list is
        /// created only when the matching array is non-null, so otherwise it keeps its earlier
        /// value. An exception mid-loop leaves the adapters added so far in place and is only
        /// logged.
        /// </summary>
        private void fillHostNetworkAdapters(ref SHostInfoLib sHostInfo, HostConfigInfo hostConfigInfo)
        {
            string FUNC = "fillHostNetworkAdapters";
            try
            {
                HostNetworkInfo netInfo = hostConfigInfo.network;
                if (netInfo.vnic != null)
                {
                    sHostInfo.virtualNetAdapterList = new List<SHostNetworkAdapterInfoLib>();
                    foreach (HostVirtualNic vnic in netInfo.vnic)
                    {
                        SHostNetworkAdapterInfoLib vnicInfo;
                        vnicInfo = new SHostNetworkAdapterInfoLib();

                        vnicInfo.device = vnic.device;
                        vnicInfo.portGroup = vnic.portgroup;
                        vnicInfo.macAddress = vnic.spec.mac;
                        // vnic.spec.ip is read without a null check; if it is missing, the
                        // exception ends both loops.
                        vnicInfo.ipAddress = vnic.spec.ip.ipAddress;
                        vnicInfo.subnetMask = vnic.spec.ip.subnetMask;
                        sHostInfo.virtualNetAdapterList.Add(vnicInfo);
                    }
                }
                if (netInfo.pnic != null)
                {
                    sHostInfo.physicalNetAdapterList = new List<SHostNetworkAdapterInfoLib>();
                    foreach (PhysicalNic pnic in netInfo.pnic)
                    {
                        SHostNetworkAdapterInfoLib pnicInfo;
                        pnicInfo = new SHostNetworkAdapterInfoLib();
                        pnicInfo.macAddress = pnic.mac;
                        pnicInfo.wakeOnLANSupported = pnic.wakeOnLanSupported;
                        pnicInfo.device = pnic.device;
                        // linkSpeed is absent for a NIC with no link, so speed then keeps its
                        // default value.
                        if (pnic.linkSpeed != null)
                            pnicInfo.speed = pnic.linkSpeed.speedMb;
                        sHostInfo.physicalNetAdapterList.Add(pnicInfo);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(FUNC, "Exception - {0}", e.ToString());
            }
        }

        /// <summary>
        /// Forwards to the overload that takes a file layout, passing none. The cast chooses that
        /// overload for the null argument.
        /// </summary>
        private List<SDiskLib> _GetDiskInfoArr(ManagedObjectReference vmMoref, VirtualHardware hardware)
        {
            return _GetDiskInfoArr(vmMoref, hardware, (VirtualMachineFileLayoutEx)null);
        }
    }
}
