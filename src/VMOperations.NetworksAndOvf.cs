/*
 * Drives a vSphere connection to change virtual machines and hosts. It rewires network cards, adds
 * raw device mapping disks, creates or removes host virtual switches, mounts the tools installer,
 * sets the managed-by extension, changes boot order and runs an OVF import through an HTTP NFC
 * lease. Most VM changes follow the same path: resolve the VM reference through vmUtils, build a
 * VirtualMachineConfigSpec, submit ReconfigVM_Task on _mconnection, then block in WaitForTask and
 * treat only the string "success" as success. Failures are logged and often copied into the shared
 * m_lastErrorString. An import needs StartOVFImport first, then uploads with optional
 * UpdateOVFImportProgress calls, then FinishOVFImport on the same lease reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Principal;
using System.Web.Services.Protocols;
using System.Web;

using Vim25Api;

using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public partial class VMOperations
    {
        /// <summary>
        /// Pairs the given settings with the VM's Ethernet cards in device order, edits every
        /// paired card in memory and sends all edits in one reconfigure task. Returns true when the
        /// VM has no Ethernet cards or the task reports "success", and false on any lookup failure,
        /// task failure or exception.
        /// </summary>
        public bool ReconfigureVMNetworks(string strVMName, string strVMGuid, List<SVMNetworkCardLib> newNetworkList, bool applyToAllNics)
        {
            string methodName = "ReconfigVMNetworks";
            // Rejecting an empty list here guarantees that index 0 exists for the applyToAllNics
            // branch and that the first card always gets an entry.
            if (newNetworkList.Count == 0)
            {
                logger.Error(methodName, "Specified network card list is empty for VM  [{0}/{1}]", strVMName, strVMGuid);
                return false;
            }
            // Cleared so that a value left by an earlier call is not read as this call's error;
            // only the task-failure path below sets it again.
            m_lastErrorString = "";
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(methodName, "Unable to get VM MoRef [{0}/{1}]", strVMName, strVMGuid);
                return false;
            }
            ManagedObjectReference hostMoref = vmUtils.GetHostMorefFromVMMoref(vmMoref);
            if (hostMoref == null)
            {
                logger.Error(methodName, "Unable to get Host MoRef for [{0}/{1}]", strVMName, strVMGuid);
                return false;
            }
            VirtualMachineConfigInfo vmConfig = new VirtualMachineConfigInfo();
            // GetVMConfig fills vmConfig through ref, so both its false return and a null result
            // are treated as failure.
            if(!vmUtils.GetVMConfig(vmMoref, ref vmConfig) || vmConfig == null)
            {
                logger.Error(methodName, "Unable to get VM configuration for VM MoRef [{0}]", vmMoref.Value.ToString());
                return false;
            }
            try
            {
                List<VirtualDeviceConfigSpec> listDeviceChanges = new List<VirtualDeviceConfigSpec>();
                // Counts only Ethernet cards that received an entry, so cards are paired by their
                // position among network cards and not by device key.
                int i = 0;
                // Reconfigure all existing network cards to connect to existing networks
                foreach (VirtualDevice device in vmConfig.hardware.device)
                {
                    if (device is VirtualEthernetCard)
                    {
                        SVMNetworkCardLib newConfig;
                        if (applyToAllNics)
                        {
                            // Every card gets the first entry, and i is never advanced, so the
                            // list length does not matter in this mode.
                            newConfig = newNetworkList[0];
                            logger.DebugLvl(methodName, 10, "Applying same network configuration to all network cards");
                        }
                        else
                        {
                            // Example: a VM with three cards and a two-entry list pairs cards one
                            // and two with entries 0 and 1; the third card is skipped, gets no
                            // edit spec and keeps its current settings.
                            if (i >= newNetworkList.Count)
                            {
                                continue;
                            }
                            newConfig = newNetworkList[i++];
                        }
                        logger.DebugLvl(methodName, 10, "Connecting network card [{0}] to network [{1}]",
                           newConfig.label, newConfig.networkName);
                        bool retVal = true;
                        // The connected and start-connected flags from the entry are applied only
                        // when a network name or id is given; otherwise the block below forces
                        // both to false.
                        if (!String.IsNullOrEmpty(newConfig.networkName) || !String.IsNullOrEmpty(newConfig.networkId))
                        {
                            device.connectable.startConnected = newConfig.isConnected;
                            device.connectable.connected = newConfig.isConnected;
                            VirtualEthernetCard ethernetCard = device as VirtualEthernetCard;
                            // The card is passed by ref and its backing may be changed by
                            // ConnectVMNetworkCardToNetwork; the returned flag decides whether the
                            // fallback below runs.
                            retVal = vmUtils.ConnectVMNetworkCardToNetwork(ref ethernetCard, newConfig.networkName,
                                newConfig.networkId, hostMoref);
                        }
                        if (!retVal)
                        {
                            // If network connection failed, configure device with no network 
                            VirtualEthernetCardNetworkBackingInfo newNetworkBacking = new VirtualEthernetCardNetworkBackingInfo();
                            // A standard network backing with an empty device name leaves the card
                            // attached to no network.
                            newNetworkBacking.deviceName = "";
                            device.backing = newNetworkBacking;
                        }
                        // A card given neither a network name nor an id, or whose connect call
                        // failed, is forced to disconnected here.
                        if ((String.IsNullOrEmpty(newConfig.networkName) && String.IsNullOrEmpty(newConfig.networkId)) || !retVal)
                        {
                            // Failed to connect to new network for whatever reason
                            device.connectable.startConnected = false;
                            device.connectable.connected = false;
                            // A card that had a legacy backing and was given no network gets the
                            // same empty standard backing as a failed card.
                            if(device.backing is VirtualEthernetCardLegacyNetworkBackingInfo)
                            {
                                VirtualEthernetCardNetworkBackingInfo newNetworkBacking = new VirtualEthernetCardNetworkBackingInfo();
                                newNetworkBacking.deviceName = "";
                                device.backing = newNetworkBacking;
                            }
                        }
                        // The whole device object taken from the fetched configuration, changed in
                        // place, is sent as an edit; cards skipped above are not part of the
                        // change list.
                        VirtualDeviceConfigSpec deviceConfigSpec = new VirtualDeviceConfigSpec();
                        deviceConfigSpec.device = device;
                        deviceConfigSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                        deviceConfigSpec.operationSpecified = true;
                        listDeviceChanges.Add(deviceConfigSpec);
                    }
                }

                // Because the first card always gets an entry, an empty change list here means the
                // VM has no Ethernet cards, which counts as success.
                if(listDeviceChanges.Count == 0)
                {
                    logger.Debug(methodName, "No network card found in configuration of VM {0} MoRef {1}", strVMName, vmMoref.Value.ToString());
                    return true;
                }
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                vmConfigSpec.deviceChange = listDeviceChanges.ToArray();
                ManagedObjectReference taskMoref = _mconnection.Service.ReconfigVM_Task(
                    vmMoref, vmConfigSpec);
                // A null task reference falls through to the final return false without logging.
                if (taskMoref != null)
                {
                    string result = vmUtils.WaitForTask(taskMoref);
                    if (result.Equals("success"))
                    {
                        return true;
                    }
                    else
                    {
                        logger.Error(methodName, "Failed to reconfigure networks for VM {0} MoRef {1} - {2}", strVMName, vmMoref.Value.ToString(), result);
                        m_lastErrorString = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged only at debug level and do not set m_lastErrorString.
                logger.Debug(methodName, "{0}", ex.ToString());
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns the first card whose label matches without regard to case. An empty label or no
        /// match returns false and leaves the out value at its default.
        /// </summary>
        private bool FindNetworkCardByLabel(string label, List<SVMNetworkCardLib> networkCardList, out SVMNetworkCardLib networkCard)
        {
            string methodName = "FindNetworkCardByLabel";
            networkCard = default(SVMNetworkCardLib);
            if(String.IsNullOrEmpty(label))
            {
                logger.Error(methodName, "Network adapter label is not specified");
                return false;
            }
            foreach(SVMNetworkCardLib nc in networkCardList)
            {
                if (label.Equals(nc.label, StringComparison.OrdinalIgnoreCase))
                {
                    networkCard = nc;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the host's config manager and asks its storage system to refresh the host's
        /// storage information. Returns 1 once the refresh call returns, and 0 when the config
        /// manager is null or any exception is raised.
        /// </summary>
        public int RefreshHostStorageSystem(ManagedObjectReference HostMoref)
        {
            string methodName = "RefreshHostStorageSystem";
            logger.Debug(methodName, "Start >>");
            int iRet = 0;
            try
            {
                HostConfigManager hcm = (HostConfigManager)vmUtils._GetPropFromMoref(
                  HostMoref, "configManager");
                if (hcm == null)
                {
                    logger.Debug(methodName, "HostConfig is NULL");
                    return 0;
                }
                ManagedObjectReference hssMoref = hcm.storageSystem;
                vmUtils._mconnection.Service.RefreshStorageSystem(hssMoref);
                iRet = 1;
            }
            catch (Exception ex)
            {
                logger.Debug(methodName, "Exception : {0}", ex.ToString());
            }
            logger.Debug(methodName, "End >>");
            return iRet;
        }
        /// <summary>
        /// Adds a raw device mapping disk for a host LUN to a VM found by name only. Returns the
        /// datastore path of the new mapping file on success and an empty string on failure. The
        /// steps run in order: resolve VM, host, datastore and datacenter, find the LUN, obtain a
        /// controller slot, choose an unused file name, build the backing, then run one reconfigure
        /// task that adds the disk and creates its file.
        /// </summary>
        public String AddRDMToVM(String strVMName, String strVMGUID, String strVMFolderName, String strDatastoreName, int nRDMCompatMode,
                                int nIndependentMode, int nPersistentMode, string strLunUUID)
        {
            String strRDMFullName = "";
            string methodName = "AddRDMToVM";
            string strCompatMode;
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName);
            if (vmMoref == null)
            {
                logger.Debug(methodName, "vmMoref is null");
                m_lastErrorString = "vmMoref is null for VM name" + strVMName;
                return strRDMFullName;
            }
            ManagedObjectReference hostMoref = vmUtils.GetHostMorefFromVMMoref(vmMoref);
            if (hostMoref == null)
            {
                logger.Debug(methodName, "hostMoref is null");
                m_lastErrorString = "hostMoref is null for VM" + strVMName;
                return strRDMFullName;
            }
            // The datastore is looked up by name relative to the VM's current host.
            ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(strDatastoreName, "", hostMoref);
            if (dsMoref == null)
            {
                logger.Debug(methodName, "dsMoref is null");
                m_lastErrorString = "dsMoref is null for DS" + strDatastoreName;
                return strRDMFullName;
            }
            ManagedObjectReference dcMoref = vmUtils.GetDatacenterMorefFromVMMoref(vmMoref);
            if (dcMoref == null)
            {
                logger.Debug(methodName, "dcMoref is null");
                m_lastErrorString = "dcMoref is null for VM" + strVMName;
                return strRDMFullName;
            }
            String strHostName = vmUtils.GetHostNameFromHostMoref(hostMoref);
            // The datacenter name is needed only by CheckDatastoreFile when probing for existing
            // file names.
            string dcName = (string)vmUtils._GetPropFromMoref(dcMoref, "name");

            // Reads the host's SCSI LUN list; the loop below picks the first LUN whose uuid
            // contains strLunUUID as a substring, so a short fragment selects whichever matching
            // LUN comes first.
            DynamicProperty[] dps = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.scsiLun");
            ScsiLun[] lunArray = (ScsiLun[])(dps[0].val);
            int i = 0;
            bool lunFound = false;

            for (; i < lunArray.Length; i++)
            {
                if(lunArray[i].uuid.Contains(strLunUUID))
                {
                    lunFound = true;
                    break;
                }
            }

            if(!lunFound)
            {
                m_lastErrorString = "Couldn't find the LUN with UUID " + strLunUUID + " on host " + strHostName;
                return strRDMFullName;
            }

            //lunArray[i] now has the lun we need for the RDM.
            int scsiCtrlKey;
            int unitNumber;
            // FindScsiControllerForDisk returns a controller key and a free unit number. If it
            // finds none, one controller is added and the search is retried once before giving up.
            if (!FindScsiControllerForDisk(vmMoref, out scsiCtrlKey, out unitNumber))
            {
                bool bCreated = false;
                if (AddScsiControllerToVM(vmMoref))
                {
                    if(FindScsiControllerForDisk(vmMoref, out scsiCtrlKey, out unitNumber))
                        bCreated = true;
                }
                if(!bCreated)
                {
                    logger.Error(methodName, "Unable to find scsi controller on VM {0}", strVMName);
                    m_lastErrorString = "Unable to find scsi controller on VM " + strVMName;
                    return strRDMFullName;
                }
            }
            //create a new file name
            Boolean bFound = false;
            string strRDMFileName = "";
            string strRDMPath = "";
            // Example: controller key 1000, unit 1 and VM "web" give "scsi-1000-1-web_100.vmdk";
            // if that file exists the suffix moves to 110, then 120, and so on.
            int nHelper = 100;
            while (!bFound)
            {
                strRDMFileName = "scsi-" + scsiCtrlKey.ToString() + "-" + unitNumber.ToString()
                    + "-" + strVMName + "_" + nHelper.ToString() + ".vmdk";
                strRDMPath = "[" + strDatastoreName + "] " + strVMFolderName + "/" + strRDMFileName;
                // A result of 1 is treated as "name already taken". The loop has no upper bound
                // and ends only at the first name not reported as existing.
                if (1 == CheckDatastoreFile(strRDMFileName, strVMFolderName, strDatastoreName, dcName, false))
                {
                    logger.Debug(methodName, "File [{0}] found, generating new name", strRDMFileName);
                    nHelper = nHelper + 10;
                    continue;
                }
                bFound = true;
            }

            VirtualDiskRawDiskMappingVer1BackingInfo info = new VirtualDiskRawDiskMappingVer1BackingInfo();
            String strCompatibilityMode = "";

            // Mode 0 is virtual compatibility, where diskMode is built from the two flags:
            // independent and persistent gives "independent_persistent", only persistent gives
            // "persistent", and neither gives "nonpersistent".
            if (nRDMCompatMode == 0)
            {
                info.compatibilityMode = "virtualMode";
                if (nIndependentMode == 1)
                    strCompatibilityMode = "independent_";
                if (nPersistentMode == 1)
                    strCompatibilityMode = strCompatibilityMode + "persistent";
                else
                    strCompatibilityMode = strCompatibilityMode + "nonpersistent";
            }
            // In physical mode diskMode stays empty. Any mode other than 0 or 1 leaves
            // compatibilityMode unset and diskMode empty.
            if (nRDMCompatMode == 1)
                info.compatibilityMode = "physicalMode";

            // This combined text is used only in the debug log below.
            strCompatMode = info.compatibilityMode + " " + strCompatibilityMode;
            // The device name of the matched LUN ties the mapping file to the raw device.
            info.deviceName = lunArray[i].deviceName;
            info.fileName = strRDMPath;
            info.diskMode = strCompatibilityMode;

            VirtualDisk disk = new VirtualDisk();
            disk.backing = info;
            disk.controllerKey = scsiCtrlKey;
            disk.controllerKeySpecified = true;
            // A negative key marks the disk as a new device, so the server assigns its real key.
            disk.key = -1;
            disk.unitNumber = unitNumber;
            disk.unitNumberSpecified = true;
            VirtualDeviceConfigSpec[] deviceConfigSpec = new VirtualDeviceConfigSpec[1];
            deviceConfigSpec[0] = new VirtualDeviceConfigSpec();
            deviceConfigSpec[0].device = disk;
            deviceConfigSpec[0].operation = VirtualDeviceConfigSpecOperation.add;
            // The create file operation makes the server create the mapping file at info.fileName
            // as part of the same add.
            deviceConfigSpec[0].fileOperation = VirtualDeviceConfigSpecFileOperation.create;
            deviceConfigSpec[0].operationSpecified = true;
            deviceConfigSpec[0].fileOperationSpecified = true;

            try
            {
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                vmConfigSpec.deviceChange = deviceConfigSpec;

                logger.Debug(methodName, "Adding new RDM to VM [{0}] with LUN UUID [{1}] and options [{2}]",
                    strVMName, strLunUUID, strCompatMode);
                ManagedObjectReference taskmor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                String result = vmUtils.WaitForTask(taskmor);

                // A task result other than "success" is logged and returns an empty path;
                // m_lastErrorString is not updated on this path.
                if (result.Equals("success"))
                    return strRDMPath;
                else
                {
                    logger.Debug(methodName, "Error - {0}", result);
                    return strRDMFullName;
                }
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.ToString();
                return strRDMFullName;
            }
        }

        /// <summary>
        /// Creates a standard virtual switch named networkName with 120 ports, then a port group of
        /// the same name on it with an empty policy. The switch must exist first because the port
        /// group refers to it by vswitchName. Any exception returns false with its message in
        /// m_lastErrorString, including one from AddPortGroup after the switch has already been
        /// created.
        /// </summary>
        public bool AddVirtualNetwork(ManagedObjectReference hostMoref, String networkName)
        {
            string methodName = "AddVirtualNetwork";
            try
            {
                HostConfigManager configManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                ManagedObjectReference networkSystemMoref = configManager.networkSystem;

                HostVirtualSwitchSpec hostVirtualSwitchSpec = new HostVirtualSwitchSpec();
                hostVirtualSwitchSpec.numPorts = 120;
                _mconnection.Service.AddVirtualSwitch(networkSystemMoref, networkName, hostVirtualSwitchSpec);

                HostPortGroupSpec hostPortGroupSpec = new HostPortGroupSpec();
                hostPortGroupSpec.name = networkName;
                hostPortGroupSpec.vswitchName = networkName;
                hostPortGroupSpec.policy = new HostNetworkPolicy();
                _mconnection.Service.AddPortGroup(networkSystemMoref, hostPortGroupSpec);
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the host virtual switch named networkName through the host network system; the
        /// port group is not removed by a separate call.
        /// </summary>
        public bool RemoveVirtualNetwork(ManagedObjectReference hostMoref, String networkName)
        {
            string methodName = "RemoveVirtualNetwork";
            try
            {
                HostConfigManager configManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                ManagedObjectReference networkSystemMoref = configManager.networkSystem;

                _mconnection.Service.RemoveVirtualSwitch(networkSystemMoref, networkName);
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts mounting the tools installer on a VM. Only the poweredOff state is rejected, so a
        /// suspended VM still reaches MountToolsInstaller. Returns true once that call returns
        /// without an exception.
        /// </summary>
        public bool MountVMTools(string strVMName, string strVMGuid)
        {
            string methodName = "MountToolsVM";
            m_lastErrorString = "";
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(methodName, "Could not find VM {0} {1} for PowerOff", strVMName, strVMGuid);
                return false;
            }
            VirtualMachineSummary vmSummary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(
                vmMoref, "summary");
            if (vmSummary.runtime.powerState == VirtualMachinePowerState.poweredOff)
            {
                logger.Error(methodName, "VM {0} {1} is Powered Off. It needs to be powered on before mount tools can be initiated.", strVMName, strVMGuid);
                m_lastErrorString = "VM is Powered Off.It needs to be powered on before mount tools can be initiated.";
                return false;
            }
            try
            {
                _mconnection.Service.MountToolsInstaller(vmMoref);
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception during MountToolsVM {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the VM's managed-by extension key and type through a reconfigure task whose spec
        /// carries only that field. Returns true only on "success"; m_lastErrorString is set only
        /// when an exception is raised.
        /// </summary>
        public bool SetVMManagedBy(string strVMName, string strVMGuid, string extKey, string extType)
        {
            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error("SetVMManagedBy", "Could not find VM {0} {1} for setting extension {2}", strVMName, strVMGuid, extKey);
                    return false;
                }

                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                ManagedByInfo managedInfo = new ManagedByInfo();
                managedInfo.type = extType;
                managedInfo.extensionKey = extKey;
                vmConfigSpec.managedBy = managedInfo;

                ManagedObjectReference taskmor = null;
                taskmor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                string result = vmUtils.WaitForTask(taskmor);
                if (result.Equals("success"))
                {
                    return true;
                }
                logger.Error("SetVMManagedBy", "ReconfigVM_Task failed {0}", result);
            }
            catch (Exception ex)
            {
                logger.Error("SetVMManagedBy", "Exception during ReconfigVM_Task {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Begins an OVF import of vm into the inventory. It validates the name, host and
        /// datastore, resolves the placement objects, builds an import spec, calls ImportVApp,
        /// waits for the lease to report its info, and fills uploadMap with the upload URL for each
        /// OVF file path. On true, the caller uploads to those URLs and then completes the lease
        /// returned in leaseMoref.
        /// </summary>
        public bool StartOVFImport(String ovfDescriptor, ref SVMInfoLib vm, out ManagedObjectReference leaseMoref,
            out ManagedObjectReference vmMoref, out Dictionary<string, string> uploadMap, 
            List<SVMOptionValueLib> propertyMap, List<SVMOptionValueLib> networkMap)
        {
            string methodName = "StartOVFImport";
            leaseMoref = null;
            vmMoref = null;
            // The out values are set before any check, so every early return leaves both
            // references null and the map empty.
            uploadMap = new Dictionary<string, string>();
            try
            {
                ManagedObjectReference ovfMgrMor = _mconnection.ServiceContent.ovfManager;
                if(String.IsNullOrEmpty(vm.strName))
                {
                    logger.Error(methodName, "VM name is not set");
                    return false;
                }
                if (String.IsNullOrEmpty(vm.hostName))
                {
                    logger.Error(methodName, "VM Host name is not set");
                    return false;
                }
                if (String.IsNullOrEmpty(vm.strDataStoreName))
                {
                    logger.Error(methodName, "VM Datastore name is not set");
                    return false;
                }
                ManagedObjectReference hostMoref = null;
                ManagedObjectReference resPoolMoref = null;
                ManagedObjectReference dcFolderMoref = null;
                ManagedObjectReference vmFolderMoref = null;
                bool bFreshlyCreated;
                // Resolves the host, datacenter folder, resource pool and VM folder from the host
                // name and the two paths; a false result ends the import.
                if (!FindCreateVirtualMachineObjects(vm.hostName, vm.strResourcePoolPath, vm.strInventoryPath,
                        out hostMoref, out dcFolderMoref, out resPoolMoref,
                        out vmFolderMoref, out bFreshlyCreated))
                {
                    return false;
                }
                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(vm.strDataStoreName, "", hostMoref);
                if (dsMoref == null)
                {
                    m_lastErrorString = "Unable to find Datastore:[" + vm.strDataStoreName + "] on host [" + vm.hostName + "]";
                    logger.Error(methodName, m_lastErrorString);
                    return false;
                }
                OvfCreateImportSpecParams importParams = new OvfCreateImportSpecParams();
                importParams.entityName = vm.strName;
                importParams.deploymentOption = "";
                importParams.locale = "";
                // Each key/value pair is copied in list order into propertyMapping; an empty list
                // leaves the field unset.
                if(propertyMap.Count > 0)
                {
                    importParams.propertyMapping = new KeyValue[propertyMap.Count];
                    int j = 0;
                    foreach(SVMOptionValueLib optionValue in propertyMap)
                    {
                        importParams.propertyMapping[j] = new KeyValue();
                        importParams.propertyMapping[j].key = optionValue.key;
                        importParams.propertyMapping[j].value = optionValue.value;
                        j++;
                    }
                }
                if(networkMap.Count > 0)
                {
                    importParams.networkMapping = new OvfNetworkMapping[networkMap.Count];
                    int j = 0;
                    foreach(SVMOptionValueLib optionValue in networkMap)
                    {
                        importParams.networkMapping[j] = new OvfNetworkMapping();
                        importParams.networkMapping[j].name = optionValue.key;
                        // The key is the network name used in the OVF and the value is a host
                        // network name, resolved to a reference through GetNetworkMoref on the
                        // target host.
                        importParams.networkMapping[j].network = vmUtils.GetNetworkMoref(optionValue.value, "", hostMoref);
                        j++;
                    }
                }
                // The server turns the descriptor and parameters into an import spec plus the list
                // of files the OVF needs uploaded.
                OvfCreateImportSpecResult cisr = _mconnection.Service.CreateImportSpec(ovfMgrMor, ovfDescriptor, resPoolMoref, dsMoref, importParams);

                // ImportVApp returns the HTTP NFC lease reference, later handed back to the caller
                // as leaseMoref.
                ManagedObjectReference importTaskMor = _mconnection.Service.ImportVApp(resPoolMoref, cisr.importSpec, vmFolderMoref, hostMoref);

                bool bObtainedInfo = false;
                HttpNfcLeaseInfo httpNfcLeaseInfo = null;
                // Polls the lease once per second until its info appears. A fault on the lease
                // ends the wait with false and its localized message, and there is no limit on the
                // number of attempts.
                do
                {
                    LocalizedMethodFault fault = (LocalizedMethodFault)vmUtils._GetPropFromMoref(importTaskMor, "error");
                    if (fault != null)
                    {
                        m_lastErrorString = fault.localizedMessage;
                        return false;
                    }
                    httpNfcLeaseInfo = (HttpNfcLeaseInfo)vmUtils._GetPropFromMoref(importTaskMor, "info");
                    if (httpNfcLeaseInfo != null)
                        bObtainedInfo = true;
                    else
                        Thread.Sleep(1000);
                }
                while (!bObtainedInfo);
                logger.Debug(methodName, "Import Started for VM [{0}] via lease [{1}]", httpNfcLeaseInfo.entity.Value, importTaskMor.Value);
                // Files are paired with device URLs by matching the lease importKey to the file
                // item deviceId. Example: an item with deviceId "/vm/disk0" maps its path to the
                // URL whose importKey is "/vm/disk0"; an item with no matching URL is left out of
                // the map.
                foreach (OvfFileItem item in cisr.fileItem)
                {
                    foreach (HttpNfcLeaseDeviceUrl dUrl in httpNfcLeaseInfo.deviceUrl)
                    {
                        if (dUrl.importKey == item.deviceId)
                        {
                            logger.Debug(methodName, "File [{0}] Url [{1}] [{2:n0}] [{3:n0}]", item.path, dUrl.url, item.size, dUrl.fileSize);
                            uploadMap[item.path]=dUrl.url;
                            break;
                        }
                    }
                }

                // The lease's entity is the VM being created by the import.
                vmMoref = httpNfcLeaseInfo.entity;
                leaseMoref = importTaskMor;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "exception - {0}", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Marks the import lease complete; call this after all uploads from uploadMap have
        /// finished. Returns true once the call returns and false on any exception.
        /// </summary>
        public bool FinishOVFImport(ManagedObjectReference leaseMoref)
        {
            string methodName = "FinishOVFImport";
            try
            {
                logger.Debug(methodName, "Completing Import Lease [{0}]", leaseMoref.Value);
                _mconnection.Service.HttpNfcLeaseComplete(leaseMoref);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "exception - {0}", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Reports upload progress on the lease; progressPercent is passed through unchanged, with
        /// no range check here.
        /// </summary>
        public bool UpdateOVFImportProgress(ManagedObjectReference leaseMoref, int progressPercent)
        {
            string methodName = "UpdateOVFImportProgress";
            try
            {
                logger.Debug(methodName, "Updating Import Lease [{0}] Progress = {1}%", leaseMoref.Value, progressPercent);
                _mconnection.Service.HttpNfcLeaseProgress(leaseMoref, progressPercent);
                return true;
            }
            catch(Exception ex)
            {
                logger.Error(methodName, "exception - {0}", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Picks the accessible datastore with the most free space from a datastore cluster given
        /// by its reference value. Returns true only when one is chosen, with its summary in
        /// dsSummary; a bad reference, a non-cluster type, no children or an exception returns
        /// false.
        /// </summary>
        bool SelectDatastoreFromDatastoreCluster(string strDSClusterMoref, out DatastoreSummary dsSummary)
        {
            bool bRetVal = false;
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            dsSummary = null;
            long freeSpace = 0;
            DatastoreSummary dss;
            try
            {
                // Example: "[group-p123]" becomes "group-p123"; text without both brackets is used
                // as is.
                if (strDSClusterMoref.StartsWith("[") && strDSClusterMoref.EndsWith("]"))
                    strDSClusterMoref = strDSClusterMoref.Substring(1, strDSClusterMoref.Length - 2);
                ManagedObjectReference dsClusterMoref = vmUtils.GetMoref(strDSClusterMoref);

                // Only a reference of type StoragePod, a datastore cluster, is accepted.
                if (dsClusterMoref == null || dsClusterMoref.type != "StoragePod")
                    return bRetVal;

                ObjectContent[] objContent;
                int dssCount = vmUtils.GetDatastoreSummaryListFromMoref(dsClusterMoref, "childEntity", out objContent);
                if (dssCount == 0)
                    return bRetVal;

                foreach (ObjectContent oc in objContent)
                {
                    foreach (DynamicProperty dp in oc.propSet)
                    {
                        if (dp.name == "summary")
                        {
                            dss = dp.val as DatastoreSummary;
                            // The strict comparison with freeSpace starting at 0 means ties keep
                            // the earlier datastore and one with no free space is never chosen.
                            // Example: A accessible with 50 GB, B inaccessible with 80 GB, C
                            // accessible with 80 GB gives C.
                            if (dss != null && dss.accessible && (freeSpace < dss.freeSpace))
                            {
                                freeSpace = dss.freeSpace;
                                dsSummary = dss;
                            }
                        }
                    }
                }
                if (dsSummary == null)
                    return bRetVal;
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception occurred processing Datastore Cluster [{0}] - [{1}]", strDSClusterMoref, ex.ToString());
                return bRetVal;
            }
            return true;
        }
        /// <summary>
        /// Resolves a datastore reference and name from either a datastore cluster reference or a
        /// plain datastore name on the host. Returns false when no accessible datastore can be
        /// found or an exception is raised.
        /// </summary>
        bool FindCreateVirtualMachineDatastore(string dsNameOrClusterMoref, ManagedObjectReference hostMoref, string hostName,
                                            out ManagedObjectReference datastoreMoref, out string dsName)
        {
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            datastoreMoref = null;
            dsName = "";
            try
            {
                // Input beginning with "group-p", with or without a leading bracket and in any
                // case, is first treated as a datastore cluster reference.
                if (dsNameOrClusterMoref.StartsWith("group-p", StringComparison.CurrentCultureIgnoreCase) || dsNameOrClusterMoref.StartsWith("[group-p", StringComparison.CurrentCultureIgnoreCase))
                {
                    DatastoreSummary dsSummary;
                    if (SelectDatastoreFromDatastoreCluster(dsNameOrClusterMoref, out dsSummary) && dsSummary != null)
                    {
                        datastoreMoref = dsSummary.datastore;
                        dsName = dsSummary.name;
                    }
                    else
                    {
                        logger.Error(methodName, "Unable to get a datastore from datastore cluster {0}", dsNameOrClusterMoref);
                        m_lastErrorString = String.Format("Unable to get a datastore from datastore cluster {0}", dsNameOrClusterMoref);
                    }
                }
                // dsName is still empty when the input was not a cluster reference or cluster
                // selection failed, so in both cases the same text is tried as a datastore name on
                // the host.
                if (String.IsNullOrEmpty(dsName))
                {
                    dsName = dsNameOrClusterMoref;
                    datastoreMoref = vmUtils.GetDatastoreMoref(dsName, "", hostMoref);

                    if (datastoreMoref == null)
                    {
                        logger.Error(methodName, "Unable to get datastore [{0}] moref from host [{1}]", dsName, hostName);
                        m_lastErrorString = String.Format("Unable to find datastore [{0}] on host [{1}]", dsName, hostName);
                        return false;
                    }
                    // A datastore found by name must also report itself accessible; the cluster
                    // path checks this flag during selection.
                    DatastoreSummary ds = (DatastoreSummary)vmUtils._GetPropFromMoref(datastoreMoref, "summary");
                    if (!ds.accessible)
                    {
                        logger.Error(methodName, "Datastore is not accessible from host [{0}]", hostName);
                        m_lastErrorString = String.Format("datastore [{0}] is not accessible from host [{1}]", dsName, hostName);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(methodName, "Exception occurred processing Datastore [{0}]", dsNameOrClusterMoref);
                logger.Error(methodName, "Exception - {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the VM's boot order: an optional CD-ROM first, then one entry for each device
        /// whose file backing matches a name in bootDiskFileOrder, in that list's order. It can
        /// also set EFI secure boot. Returns true only when the reconfigure task reports "success".
        /// </summary>
        public bool ReconfigureVMBootOptions(string strVMName, string strVMGuid, List<String> bootDiskFileOrder,
           bool bootFromCD, bool efiSecureBootSpecified, bool efiSecureBoot)
        {
            string methodName = "ReconfigureVMBootOptions";
            m_lastErrorString = "";
            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(methodName, "Cannot Find VM [{0},{1}] to reconfigure", strVMName, strVMGuid);
                    m_lastErrorString = "Unable to find VM";
                    return false;
                }
                List<VirtualMachineBootOptionsBootableDevice> bootOrder = new List<VirtualMachineBootOptionsBootableDevice>();
                // The CD-ROM requested by bootFromCD is always placed ahead of any entry from the
                // file list.
                if (bootFromCD)
                {
                    VirtualMachineBootOptionsBootableCdromDevice bootCd = new VirtualMachineBootOptionsBootableCdromDevice();
                    bootOrder.Add(bootCd);
                }
                VirtualMachineConfigInfo info = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
                // Names are compared exactly and with case, against the backing fileName as stored
                // in the VM config; a name that matches no device adds nothing.
                foreach (String fileName in bootDiskFileOrder)
                {
                    foreach (VirtualDevice device in info.hardware.device)
                    {
                        if (device.backing is VirtualDeviceFileBackingInfo)
                        {
                            VirtualDeviceFileBackingInfo fb = device.backing as VirtualDeviceFileBackingInfo;
                            if (fileName == fb.fileName)
                            {
                                if (device is VirtualDisk)
                                {
                                    VirtualMachineBootOptionsBootableDiskDevice bootDisk = new VirtualMachineBootOptionsBootableDiskDevice();
                                    bootDisk.deviceKey = device.key;
                                    bootOrder.Add(bootDisk);
                                }
                                else if (device is VirtualCdrom)
                                {
                                    // CD-ROM boot entries carry no device key, so a matched CD-ROM
                                    // adds a generic CD entry and can repeat one added above.
                                    VirtualMachineBootOptionsBootableCdromDevice bootCd = new VirtualMachineBootOptionsBootableCdromDevice();
                                    bootOrder.Add(bootCd);
                                }
                            }
                        }
                    }
                }
                // The built array replaces the boot order and may be empty when no CD is requested
                // and no file matches.
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                vmConfigSpec.bootOptions = new VirtualMachineBootOptions();
                vmConfigSpec.bootOptions.bootOrder = bootOrder.ToArray();
                // Secure boot is sent only when efiSecureBootSpecified is true; otherwise the spec
                // leaves the current setting out.
                if (efiSecureBootSpecified)
                {
                    vmConfigSpec.bootOptions.efiSecureBootEnabledSpecified = true;
                    vmConfigSpec.bootOptions.efiSecureBootEnabled = efiSecureBoot;
                }
                ManagedObjectReference taskmor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                string result = vmUtils.WaitForTask(taskmor);
                if (result.Equals("success"))
                {
                    return true;
                }
                logger.Error(methodName, "Failed to reconfigure VM {0} boot options- {1}", strVMName, result);
                m_lastErrorString = result;
            }
            catch(Exception ex)
            {
                logger.Error(methodName, "Exception while reconfiguring VM {0} {1} {2}", strVMName, strVMGuid, ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return false;
        }
    }
}
