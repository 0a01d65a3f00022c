/*
 * Drives virtual machine lifecycle operations (reconfigure, rename, destroy, suspend and create)
 * against the Vim25 web service held in _mconnection.Service. The public methods mostly resolve a
 * VM managed object reference from a name and guid with vmUtils._GetMorefFromVMName, start a
 * server task, and block in vmUtils.WaitForTask, counting only the exact status string "success"
 * as success. Failures come back as false or 0, and most paths also store a message in the shared
 * m_lastErrorString field, which several methods reset to empty on entry. CreateVM first calls
 * FindCreateVirtualMachineObjects to resolve the host, compute resource, resource pool and folder,
 * then builds a spec and caches the new VM's reference under its guid, while _DeleteVM clears that
 * cache and retries once when the first destroy fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper {
    public partial class VMOperations {

        #region VMOperations

        /// <summary>
        /// ReconfigVM: Sets Uuid and InstanceUuid of VM
        /// </summary>
        /// <param name="strVMName">Name of the VM to be reconfigured</param>
        /// <param name="strVMGuid">Generated guid for the VM</param>
        /// <param name="strNewUuid">Uuid</param>
        /// <param name="strNewInstanceUuid">Instance Uuid</param>
        /// <param name="strAnnotation">Description for the VM</param>
        /// <returns>true if reconfig VM operations succeeds</returns>

        public bool ReconfigVM(String strVMName, String strVMGuid, String strNewUuid,
                String strNewInstanceUuid, String strAnnotation) {
            ManagedObjectReference mor = null;

            // A failed lookup returns false at once, without logging and without touching
            // m_lastErrorString.
            mor = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (mor == null)
                return false;

            // The uuid, instance uuid and annotation change is done by the overload that takes the
            // managed object reference; its bool result is passed straight back.
            return ReconfigVM(mor, strNewUuid, strNewInstanceUuid, strAnnotation);
        }

        /// <summary>
        /// ReconfigVM: Sets extra config options of VM
        /// </summary>
        /// <param name="strVMName">Name of the VM to be reconfigured</param>
        /// <param name="strVMGuid">Generated guid for the VM</param>
        /// <param name="optionValues">List of key value options to be reconfigured</param>
        public int ReconfigVM(String strVMName, String strVMGuid, List<SVMOptionValueLib> optionValues) {
            string methodName = "ReconfigVM";
            ManagedObjectReference mor = null;
            // Unlike the bool overload, a VM that cannot be found gives 0 here, the same value as
            // a failed task.
            mor = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (mor == null)
                return 0;

            int retVal = 0;
            try {
                ManagedObjectReference task;

                // Build VirtualMachineConfigSpec
                VirtualMachineConfigSpec spec = new VirtualMachineConfigSpec();
                // One OptionValue is built per list entry, copying key and value in order, so an
                // empty list sends an empty extraConfig array; a null list throws inside the try
                // and ends as a logged 0.
                OptionValue[] options = new OptionValue[optionValues.Count];
                for(int i = 0; i < optionValues.Count; i++) {
                    // Fill in each key value options
                    options[i] = new OptionValue();
                    options[i].key = optionValues[i].key;
                    options[i].value = optionValues[i].value;
                }
                // Only extraConfig is filled in, so the reconfigure request carries no other
                // setting changes.
                spec.extraConfig = options;
                task = _mconnection.Service.ReconfigVM_Task(mor, spec);

                // Any status other than "success" leaves retVal at 0 but does not record the
                // status in m_lastErrorString.
                string status = vmUtils.WaitForTask(task);
                if (status.Equals("success")) {
                    retVal = 1;
                }
            } catch (System.Exception ex) {
                // Exceptions are logged only at Debug level; the message is kept for the caller in
                // m_lastErrorString.
                m_lastErrorString = ex.Message;
                logger.Debug(methodName, "ReconfigVM_Task failed! - {0}", ex.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Rename the vm
        /// </summary>
        /// <param name="strVMName">Name of the VM to be be renamed</param>
        /// <param name="strVMGuid">Generated guid for the VM</param>
        /// <param name="strNewVMName">New name of the VM</param>
        /// <returns></returns>
        public bool RenameVM(String strVMName, String strVMGuid, String strNewVMName) {
            string methodName = "RenameVM";

            try {
                // The lookup is inside the try, so an exception thrown while resolving the VM also
                // ends in false.
                ManagedObjectReference vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoRef == null) {
                    logger.Error(methodName, "Failed to locate MoRef of VM {0} with GUID {1}", strVMName, strVMGuid);
                    return false;
                }

                // Rename_Task renames the VM object itself; the name and guid used to find it are
                // the old ones.
                ManagedObjectReference taskRef = _mconnection.Service.Rename_Task(vmMoRef, strNewVMName);

                // monitor the activity
                string st = vmUtils.WaitForTask(taskRef);

                // A failed status is logged but not stored in m_lastErrorString, so callers only
                // see false.
                if (!st.Equals("success")) {
                    logger.Error(methodName, "RenameVM_Task failed {0}", st);
                    return false;
                }

                return true;
            } catch (System.Exception e) {
                logger.Error(methodName, "Exception - {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes a SDMS VM
        /// </summary>
        /// <param name="strVMName">                  Name of the VM to be deleted</param>
        /// <param name="strVMGuid">                  Generated guid for the VM</param>
        /// <returns>1 if success, 0 otherwise</returns>
        public int _DeleteVM(String strVMName, String strVMGuid) {

            string methodName = "DeleteVM";
            ManagedObjectReference vmMoRef = null;
            ManagedObjectReference taskRef = null;

            // The error string is cleared first so that a value left by an earlier call is never
            // reported for this deletion.
            m_lastErrorString = "";
            // A guid is required because the config check below compares it with the VM's uuids
            // before anything is destroyed.
            if (strVMGuid == null || strVMGuid.Length == 0) {

                logger.Error(methodName, "VM Guid is not specified");
                m_lastErrorString = String.Format("Invalid VM Guid for deletion");
                return 0;
            }

            vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoRef == null) {
                logger.Error(methodName, "Unable to get find vm {0} to delete", strVMName);
                m_lastErrorString = String.Format("Unable to find vm");
                // A VM that cannot be found returns 1, the same value as a successful delete,
                // while m_lastErrorString still says the VM was not found.
                return 1;
            }

            // Get VM config info
            VirtualMachineConfigInfo vmConfig = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoRef, "config");
            if(vmConfig == null) {
                logger.Error(methodName, "Unable to get config for VM {0}", strVMName);
                m_lastErrorString = String.Format("Unable to get config for VM");
                return 0;
            }

            // Deletion goes ahead only if the guid equals either the BIOS uuid or the instance
            // uuid, ignoring case; for example "ABC1" matches a uuid of "abc1", while a VM whose
            // uuids both differ is refused with "Mismatched guid".
            if (String.Compare(vmConfig.uuid, strVMGuid, true) != 0 &&
                String.Compare(vmConfig.instanceUuid, strVMGuid, true) != 0) {
                logger.Error(methodName, "Guid of VM {0} does not match VM to delete {1}",
                    strVMName, vmMoRef.Value);
                m_lastErrorString = String.Format("Mismatched guid");
                return 0;
            }

            try {
                // A failed first attempt does not return; it falls into the retry branch below,
                // and a successful one skips straight to returning 1.
                taskRef = _mconnection.Service.Destroy_Task(vmMoRef);
                string st = vmUtils.WaitForTask(taskRef);
                if (!st.Equals("success")) {
                    logger.Error(methodName, "Retry VM deletion after clearing cache.");
                    // Destroy can fail if cached moref is stale. get a new moref and retry.
                    // vm uuid,instanceUuid and config had been validated prior to calling Destroy, so its
                    // safe to to part the cache and proceed to get the real moref of the VM to be deleted.
                    vmUtils.ClearVMMorefCache(strVMGuid);
                    vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                    if (vmMoRef == null) {
                        logger.Error(methodName, "Unable to get find vm moref {0}", strVMName);
                        m_lastErrorString = String.Format("Unable to find vm");
                        return 0;
                    }
                    taskRef = _mconnection.Service.Destroy_Task(vmMoRef);
                    st = vmUtils.WaitForTask(taskRef);
                    // Only the second failure is final, and its task status string becomes the
                    // error message.
                    if (!st.Equals("success")) {
                        logger.Error(methodName, "DeleteVM_Task failed {0}", st);
                        m_lastErrorString = st;
                        return 0;
                    }
                }
            } catch (System.Exception e) {
                logger.Error(methodName, "DeleteVM_Task exception! {0}", e.ToString());
                m_lastErrorString = e.Message;
                return 0;
            }
            // Reached when either the first or the retried destroy finished with "success".
            return 1;
        }

        /// <summary>
        /// SuspendVM_Task returns the task reference of suspendVM task. It doesn't wait for
        /// to complete.
        /// </summary>
        /// <param name="strVMName">Name of the VM to be suspended</param>
        /// <param name="strVMGuid">Generated guid for the VM</param>
        /// <param name="taskRef">Task reference value returned back from suspend VM</param>
        /// <returns>bool suspend VM return success or failure</returns>

        public bool SuspendVM_Task(String strVMName, String strVMGuid, out ManagedObjectReference taskRef)
        {
            string methodName = "SuspendVM";
            // The out reference is null on every path that returns false, so callers can test it
            // as well as the result.
            taskRef = null;
            m_lastErrorString = "";

            // The lookup sits outside the try, so an exception thrown here reaches the caller
            // rather than being logged.
            ManagedObjectReference vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);

            if (vmMoRef == null) {
                return false;
            }

            try {
                // Returns as soon as the server hands back a task reference; the caller must wait
                // on it, for example through WaitForTask as SuspendVM does.
                taskRef = _mconnection.Service.SuspendVM_Task(vmMoRef);
                if (taskRef != null) return true;
            } catch (System.Exception e) {
                logger.Error(methodName, "Exception during SuspendVM_Task {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            // A null task reference without an exception falls through to false with
            // m_lastErrorString still empty.
            return false;
        }

        /// <summary>
        /// Suspend a virtual machine to disk and wait for its completion
        /// </summary>
        /// <param name="strVMName">Name of the VM to be suspended</param>
        /// <param name="strVMGuid">Generated guid for the VM</param>
        /// <returns>bool success or failure</returns>

        public bool SuspendVM(String strVMName, String strVMGuid) {
            string methodName = "SuspendVM";
            bool ret = false;
            ManagedObjectReference taskRef = null;
            m_lastErrorString = "";

            try {
                // If SuspendVM_Task fails, ret is false and the method ends in false, keeping
                // whatever m_lastErrorString that call set.
                ret = SuspendVM_Task(strVMName, strVMGuid, out taskRef);
                if (ret == true && taskRef != null) {
                    // Wait for the task to complete
                    string st = vmUtils.WaitForTask(taskRef);
                    if (st.Equals("success")) {
                        logger.Debug(methodName, "Suspend VM Successful!");
                        return true;
                    } else {
                        // The failing task status string is stored as the error, and the outcome
                        // is logged only at Debug level.
                        m_lastErrorString = st;
                        logger.Debug(methodName, "Suspend VM Failed!");
                    }
                }
            } catch (System.Exception e) {
                logger.Error(methodName, "Exception during Suspend VM{0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Creates a bare VM with one CPU, 256 MB of memory and four SCSI controllers, and returns
        /// 1 on success or 0 on failure; vmGuid is cleared on entry and set only when the new VM's
        /// config can be read.
        /// </summary>
        public int CreateVM(
            String vmName,
            String hostName,
            String dsNameOrClusterMoref,
            String resourcePoolPath,
            String inventoryPath,
            ref string vmGuid) {
            string methodName = "CreateVM";
            int retVal = 0;
            ManagedObjectReference taskMoRef = null;
            ManagedObjectReference hostMoref = null;
            ManagedObjectReference computeResourceMoref = null;
            ManagedObjectReference resourcePoolMoref = null;
            ManagedObjectReference vmFolderMoref = null;
            ManagedObjectReference vmMoref = null;
            bool isVApp = false;
            String datastoreName = "";

            m_lastErrorString = "";
            vmGuid = "";
            // On failure the helper has already logged and filled m_lastErrorString, so this just
            // returns 0.
            if (!FindCreateVirtualMachineObjects(hostName, resourcePoolPath, inventoryPath,
                out hostMoref, out computeResourceMoref, out resourcePoolMoref, out vmFolderMoref,
                out isVApp)) {
                return 0;
            }

            try {
                // The connection check runs only when the host argument resolved to a host; for a
                // cluster or compute resource hostMoref is null and it is skipped.
                if (hostMoref != null) {
                    HostListSummary hostSummary = (HostListSummary)vmUtils._GetPropFromMoref(hostMoref, "summary");
                    if (hostSummary.runtime.connectionState != HostSystemConnectionState.connected) {
                        logger.Error(methodName, "Host {0} is not connected", hostName);
                        m_lastErrorString = string.Format("Host {0} is not connected", hostName);
                        return 0;
                    }
                }

                ManagedObjectReference datastoreMor = null;

                // The helper resolves either a datastore name or a datastore cluster reference and
                // hands back the datastore name used for the VM files below.
                if (!FindCreateVirtualMachineDatastore(dsNameOrClusterMoref, hostMoref, hostName, out datastoreMor, out datastoreName)) {
                    logger.Error(methodName, "Error finding datastore or datastore cluster {0}", dsNameOrClusterMoref);
                    return 0;
                }

                // The name is wrapped in brackets only when it neither starts with "[" nor ends
                // with "]"; for example "ds1" becomes "[ds1]", while "[ds1" is left as it is.
                if (!datastoreName.StartsWith("[") && !datastoreName.EndsWith("]")) {
                    datastoreName = "[" + datastoreName + "]";
                }
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                vmConfigSpec.name = vmName;
                // With no specific host, or a host version of 400 or more, hardware version vmx-07
                // is used; a host reporting 350 would get vmx-04.
                if ((hostMoref == null) || vmUtils.GetHostVersion(hostMoref) >= 400) {
                    vmConfigSpec.version = "vmx-07";
                } else {
                    vmConfigSpec.version = "vmx-04";
                }
                // Guest type and CPU count are fixed values and do not depend on any argument.
                vmConfigSpec.guestId = "winNetStandardGuest";
                vmConfigSpec.numCPUs = 1;

                // The config wizard will reject attempts to create a SDMS VM with < 256MiB
                vmConfigSpec.memoryMB = 256;
                VirtualMachineFileInfo vmFileInfo = new VirtualMachineFileInfo();
                // Only the bracketed datastore is given, with no folder or file name, for both the
                // VM files and the snapshot directory.
                vmFileInfo.vmPathName = datastoreName;
                vmFileInfo.snapshotDirectory = datastoreName;
                vmConfigSpec.files = vmFileInfo;

                // Four device changes, one per SCSI controller on buses 0 to 3; the array is
                // attached to the spec before the entries are filled in, which works because the
                // spec holds the same array object.
                VirtualDeviceConfigSpec[] deviceConfigs = new VirtualDeviceConfigSpec[4];
                deviceConfigs[0] = new VirtualDeviceConfigSpec();
                deviceConfigs[1] = new VirtualDeviceConfigSpec();
                deviceConfigs[2] = new VirtualDeviceConfigSpec();
                deviceConfigs[3] = new VirtualDeviceConfigSpec();
                vmConfigSpec.deviceChange = deviceConfigs; 

                VirtualLsiLogicController diskController = new VirtualLsiLogicController();
                diskController.busNumber = 0;
                // Each new controller gets its own negative key, as devices being added in a spec
                // carry temporary keys until the server assigns real ones.
                diskController.key = -1000;
                diskController.sharedBus = VirtualSCSISharing.noSharing;

                VirtualLsiLogicController diskController1 = new VirtualLsiLogicController();
                diskController1.busNumber = 1;
                diskController1.key = -1001;
                diskController1.sharedBus = VirtualSCSISharing.noSharing;

                VirtualLsiLogicController diskController2 = new VirtualLsiLogicController();
                diskController2.busNumber = 2;
                diskController2.key = -1002;
                diskController2.sharedBus = VirtualSCSISharing.noSharing;

                VirtualLsiLogicController diskController3 = new VirtualLsiLogicController();
                diskController3.busNumber = 3;
                diskController3.key = -1003;
                diskController3.sharedBus = VirtualSCSISharing.noSharing;

                deviceConfigs[0].operation = VirtualDeviceConfigSpecOperation.add;
                // Each operationSpecified flag must be true, or the serializer leaves the
                // operation out of the request.
                deviceConfigs[0].operationSpecified = true;
                deviceConfigs[0].device = diskController;
                deviceConfigs[1].operation = VirtualDeviceConfigSpecOperation.add;
                deviceConfigs[1].operationSpecified = true;
                deviceConfigs[1].device = diskController1;
                deviceConfigs[2].operation = VirtualDeviceConfigSpecOperation.add;
                deviceConfigs[2].operationSpecified = true;
                deviceConfigs[2].device = diskController2;
                deviceConfigs[3].operation = VirtualDeviceConfigSpecOperation.add;
                deviceConfigs[3].operationSpecified = true;
                deviceConfigs[3].device = diskController3;

                // A resource pool found to be a vApp needs CreateChildVM_Task on that pool; any
                // other pool is used with the folder-based CreateVM_Task.
                if (!isVApp)
                    taskMoRef = _mconnection.Service.CreateVM_Task(vmFolderMoref,
                        vmConfigSpec, resourcePoolMoref, hostMoref);
                else
                    taskMoRef = _mconnection.Service.CreateChildVM_Task(resourcePoolMoref,
                        vmConfigSpec, hostMoref);
            
                // This WaitForTask overload also returns the task result through vmMoref, which is
                // the reference of the newly created VM.
                string st = vmUtils.WaitForTask(taskMoRef, ref vmMoref);

                if (st.Equals("success"))
                {
                    VirtualMachineConfigInfo vmConfigInfo =
                        (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
                    if (vmConfigInfo != null) {
                        // The guid comes from GetInstanceOrBiosUuid, which is given the instance
                        // uuid and the BIOS uuid; caching the reference under it lets later
                        // guid-based lookups reach the new VM.
                        vmGuid = vmUtils.GetInstanceOrBiosUuid(vmConfigInfo.instanceUuid, vmConfigInfo.uuid);
                        vmUtils.CacheVMMoref(vmMoref, vmGuid);
                    }

                    // Success is reported even if the config could not be read, in which case
                    // vmGuid stays empty and nothing is cached.
                    retVal = 1;
                }
                else
                {
                    logger.Error(methodName, "CreateVM_Task failed! {0}", st);
                    m_lastErrorString = st;
                }

            }
            catch (System.Exception e)
            {
                logger.Error(methodName, "CreateVM_Task exception! {0}", e.ToString());
                m_lastErrorString = e.Message;

            }

            return retVal;
        }

        /// <summary>
        /// Resolves the objects CreateVM needs; it returns true only when compute resource,
        /// resource pool and folder are all found, while hostMoref may stay null when the argument
        /// names a cluster or compute resource.
        /// </summary>
        private bool FindCreateVirtualMachineObjects(string strHostNameOrClusterMoref, string resourcePoolPath,
            string inventoryPath, out ManagedObjectReference hostMoref, out ManagedObjectReference computeResourceMoref,
            out ManagedObjectReference resourcePoolMoref, out ManagedObjectReference vmFolderMoref, out bool isVApp) {
            string methodName = MethodBase.GetCurrentMethod().Name;
            hostMoref = null;
            computeResourceMoref = null;
            resourcePoolMoref = null;
            vmFolderMoref = null;
            isVApp = false;

            try {
                // When the argument resolves to a host, its parent is taken as the compute
                // resource that owns it.
                ManagedObjectReference tempHostMoref = vmUtils.GetHostMoref(strHostNameOrClusterMoref);
                if (tempHostMoref != null) {
                    hostMoref = tempHostMoref;
                    computeResourceMoref = (ManagedObjectReference)vmUtils.GetDynamicProperty(hostMoref, "parent");
                    if (computeResourceMoref == null) {
                        logger.Error(methodName, "Unable to get compute resource for host [{0}]", strHostNameOrClusterMoref);
                        m_lastErrorString = string.Format("Host {0} compute resource could not be found", strHostNameOrClusterMoref);
                        return false;
                    }
                } else {
                    // Check if this is stand alone host in a compute resource
                    tempHostMoref = vmUtils.GetMoref(strHostNameOrClusterMoref);
                    if (tempHostMoref == null) {
                        logger.Error(methodName, "Unable to get host/cluster moref {0}", strHostNameOrClusterMoref);
                        m_lastErrorString = string.Format("Host {0} could not be found", strHostNameOrClusterMoref);
                        return false;
                    }
                    computeResourceMoref = tempHostMoref;
                }

                if (!string.IsNullOrEmpty(resourcePoolPath)) {
                    // A path starting with "/" is resolved under the host, or under the compute
                    // resource when there is no host, and only this route can set isVApp; any
                    // other non-empty value is treated as a managed object reference string.
                    if (resourcePoolPath.StartsWith("/")) {
                        if (hostMoref != null)
                            resourcePoolMoref = vmUtils.GetResourcePoolMorefFromHostAndPath(hostMoref, resourcePoolPath, out isVApp);
                        else
                            resourcePoolMoref = vmUtils.GetResourcePoolMorefFromClusterAndPath(computeResourceMoref,
                                resourcePoolPath, out isVApp);
                    } else {
                        resourcePoolMoref = vmUtils.GetMoref(resourcePoolPath);
                    }
                }

                // With no pool given, or one that could not be resolved, the compute resource's
                // root resource pool is used and isVApp stays false.
                if (resourcePoolMoref == null)
                    resourcePoolMoref = (ManagedObjectReference)vmUtils.GetDynamicProperty(computeResourceMoref, "resourcePool");

                if (!string.IsNullOrEmpty(inventoryPath)) {
                    // A path starting with "/" is looked up through the service's search index;
                    // otherwise the string is treated as a managed object reference.
                    if (inventoryPath.StartsWith("/")) {
                        vmFolderMoref = _mconnection.Service.FindByInventoryPath(_mconnection.ServiceContent.searchIndex, inventoryPath);
                    } else {
                        vmFolderMoref = vmUtils.GetMoref(inventoryPath);
                    }
                }

                if (vmFolderMoref == null) {
                    // Without a usable folder, the VM folder of the datacenter that contains the
                    // compute resource is used.
                    ManagedObjectReference dataCenterMoref = vmUtils.GetDatacenterMorefFromHostMoref(computeResourceMoref);
                    if (dataCenterMoref != null) {
                        vmFolderMoref = (ManagedObjectReference)vmUtils.GetDynamicProperty(dataCenterMoref, "vmFolder");
                    }
                }
            } catch (System.Exception e) {
                // An exception is only logged; the missing-object check below then turns it into
                // false with an error message.
                logger.Error(methodName, "Caught exception finding CreateVirtualMachine objects {0}", e.ToString());
            }

            // The message names each missing object; for example, with the pool and folder missing
            // it ends "(resourcePool) (vmFolder) ".
            if (resourcePoolMoref == null || computeResourceMoref == null || vmFolderMoref == null) {
                string missingObj = "Unable to find required objects for CreateVirtualMachine ";
                if (computeResourceMoref == null)
                    missingObj = missingObj + "(compute) ";
                if (resourcePoolMoref == null)
                    missingObj = missingObj + "(resourcePool) ";
                if (vmFolderMoref == null)
                    missingObj = missingObj + "(vmFolder) ";
                logger.Error(methodName, "{0}", missingObj);
                m_lastErrorString = string.Format("Required object {0} could not be found", missingObj);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a controller type to the base value of its controller key range; the match is
        /// case-sensitive, and a null, empty or unknown type gives 0. For example, "ide" gives 200
        /// and "nvme" gives 31000.
        /// </summary>
        private int GetDiskControllerKeyStartValue(string strDiskControllerType) {
            string methodName = "GetDiskControllerKeyBaseValue";

            if (string.IsNullOrEmpty(strDiskControllerType)) {
                logger.DebugLvl(methodName, 2,
                    "Warning: Controller type information is missing");
                return 0;
            }

            int diskControllerKeyRange = 0;
            switch (strDiskControllerType) {
                case "scsi":
                    diskControllerKeyRange = 1000;
                    break;
                case "ide":
                    diskControllerKeyRange = 200;
                    break;
                case "sata":
                    diskControllerKeyRange = 15000;
                    break;
                case "nvme":
                    diskControllerKeyRange = 31000;
                    break;
                default:
                    logger.Debug(methodName,
                        "Warning: Unexpected disk controller type [{0}] received. The map of disk controller type to disk controller key may need to be updated. Using 0 for now",
                        strDiskControllerType);
                    break;
            }

            return diskControllerKeyRange;
        }
    }
    #endregion VMOperations
}
