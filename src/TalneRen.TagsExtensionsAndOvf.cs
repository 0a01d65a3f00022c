/*
 * Adds vSphere operations to a partial class: storage-policy attach and detach on a VM's virtual
 * disks, VM tag lookups, time and version queries, extension registration and the managedBy
 * setting, a three-step OVF import, VM state checks, and first class disk registration.
 * Storage-policy methods resolve the VM, read its device list, build one edit spec per virtual
 * disk, and submit a single ReconfigVM_Task that they wait on. Tag methods go through m_vmTags,
 * which is created lazily on first use. State is shared through _connection, vmUtils, vmOperation
 * and logger. Failures are mostly reported as false, null or an empty string, with lastErrorString
 * set on many paths.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Vim25Api;
using System.Linq;
using System.Xml.Serialization;

using CVVSWrapperLibManaged;
using RestSharp;
using System.ServiceModel;


namespace VISDKWrapper
{
    public partial class TalneRen
    {
        /// <summary>
        /// Makes every virtual disk of the VM carry the named storage policy. If the policy does
        /// not exist, it is created from the capability. If any disk already has a policy that
        /// lacks the capability, the method returns false before reconfiguring anything, even if
        /// edits for earlier disks were already queued. Only disk-level profiles are changed;
        /// vmConfigSpec.vmProfile is never set here. Example: with three disks, where one already
        /// has the target policy and two have none, two edit specs are sent in one reconfigure
        /// task.
        /// </summary>
        public bool AttachVMStoragePolicyToVM(string vmName, string vmGuid, string storagePolicyName, string capability)
        {
            // The profile id, not the name, is what goes into each disk's profile spec and what is
            // compared with the policy each disk already has.
            string strStoragePolicyId = GetPBMWrapper().FindProfileByName(storagePolicyName);
            if (string.IsNullOrEmpty(strStoragePolicyId))
            {
                logger.error("Creating storage policy {0} id {1}", storagePolicyName, capability);
                // A failed creation returns an empty id, which ends the call before the VM is
                // looked up.
                strStoragePolicyId = CreateVMStoragePolicy(storagePolicyName, capability);
                if (string.IsNullOrEmpty(strStoragePolicyId))
                {
                    return false;
                }

            }

            // Both the name and the GUID are passed to the lookup. A null moref means the VM could
            // not be resolved, so nothing is reconfigured.
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(vmName, vmGuid);
            if (null == vmMoref)
            {
                logger.error("Couldn't fetch moref of VM {0} ", vmGuid);
                return false;
            }

            VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
            if (!vmUtils.GetVMConfig(vmMoref, ref vmConfigInfo) || null == vmConfigInfo)
            {
                logger.error("Couldn't fetch config of VM {0} ", vmGuid);
                return false;
            }
            // Set once a disk is seen, so an empty change list with this flag false means the VM
            // has no disk to attach the policy to.
            Boolean hasVirtualDisk = false;

            // Collects one edit spec per disk that needs the policy, so all changes go out in a
            // single reconfigure task.
            List<VirtualDeviceConfigSpec> result = new List<VirtualDeviceConfigSpec>();
            foreach (VirtualDevice vD in vmConfigInfo.hardware.device)
            {
                if (vD is VirtualDisk)
                {
                    VirtualDisk _disk = vD as VirtualDisk;
                    hasVirtualDisk = true;
                    bool shouldCorrectStoragePolicy = true;
                    // Asks the policy service which profile the disk has now, keyed by the vCenter
                    // instance UUID, the VM moref value and the disk's device key. An empty result
                    // means the disk has no policy.
                    string existingPolicyId = GetPBMWrapper().FindProfileForVirtualDisk(_connection.ServiceContent.about.instanceUuid, vmMoref.Value, _disk.key);
                    if(!string.IsNullOrEmpty(existingPolicyId))
                    {
                        // A disk already bound to a policy that does not meet the capability is
                        // treated as a conflict and aborts the whole operation rather than being
                        // overwritten.
                        if(!GetPBMWrapper().CheckProfileForCapability(existingPolicyId,capability))
                        {
                            logger.error("Storage policy {0} is already attached to vm [{1}] disk [{2}] and it does not have the required capability [{3}]", existingPolicyId, vmName, _disk.key, capability);
                            return false;
                        }
                        // A disk that already has the target policy is skipped, so a repeat call
                        // on a fully configured VM sends no reconfigure task.
                        shouldCorrectStoragePolicy = !strStoragePolicyId.Equals(existingPolicyId);
                    }
                    if(shouldCorrectStoragePolicy)
                    {
                        // A defined-profile spec binds the disk to the given profile id. The edit
                        // operation keeps the existing disk device and changes only its profile.
                        VirtualMachineDefinedProfileSpec defPrSpec = new VirtualMachineDefinedProfileSpec();
                        defPrSpec.profileId = strStoragePolicyId;

                        VirtualDeviceConfigSpec diskConfigSpec = new VirtualDeviceConfigSpec();
                        diskConfigSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                        diskConfigSpec.operationSpecified = true;
                        diskConfigSpec.profile = new VirtualMachineProfileSpec[] { defPrSpec };
                        diskConfigSpec.device = _disk;

                        result.Add(diskConfigSpec);

                        logger.error("Attaching storage policy [{0} ({1}), capability {2}] to vm [{3}] disk [{4}] profile [{5}]", storagePolicyName, strStoragePolicyId, capability, vmName, _disk.key, existingPolicyId);
                    }
                }
            }
            // No changes needed: true if every disk already had the policy, false if the VM has
            // no disk.
            if (result.Count == 0)
            {
                if (hasVirtualDisk)
                    return true;
                else
                {
                    logger.error("No disks were found to be associated");
                    return false;
                }
            }

            VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
            // Only disk device changes are sent. The VM home profile is left as it is.
            vmConfigSpec.deviceChange = result.ToArray();

            // The cached profile lookups are cleared right after the reconfigure call and before
            // its result is checked, so later FindProfileForVirtualDisk calls query again instead
            // of reusing associations that may have changed.
            ManagedObjectReference taskMoref = _connection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
            GetPBMWrapper().ClearCachedProfiles();
            if (null == taskMoref)
                return false;

            // Blocks until the task info is available. A null result is reported as a failure to
            // start the task.
            TaskInfo taskInfo = vmUtils.WaitForTaskInfo(taskMoref);
            if (null == taskInfo)
            {
                logger.error("Failed to start ReconfigureVM task to attach storage policy [{0}] to VM [{1}]", storagePolicyName, vmName);
                return false;
            }
            // The task's localized error text is kept in lastErrorString so the caller can show
            // why the reconfigure failed.
            if (TaskInfoState.success != taskInfo.state)
            {
                logger.error("ReconfigureVM task failed to attach storage policy [{0}] to VM [{1}] - {2}", storagePolicyName, vmName, taskInfo.error.localizedMessage);
                lastErrorString = taskInfo.error.localizedMessage;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes every storage policy from the VM. Each disk that currently reports a policy gets
        /// an empty profile spec, and the VM-level profile is also set to empty. Because vmProfile
        /// is always set, a reconfigure task is submitted even when no disk had a policy.
        /// </summary>
        public bool DetachVMStoragePolicyFromVM(string vmName, string vmGuid)
        {
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(vmName, vmGuid);
            if (null == vmMoref)
            {
                logger.error("Couldn't get VM [{0}]'s moref", vmName);
                return false;
            }

            VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
            if (!vmUtils.GetVMConfig(vmMoref, ref vmConfigInfo) || null == vmConfigInfo)
            {
                logger.error("Couldn't get VM [{0}]'s config", vmName);
                return false;
            }

            // Disks without a policy get no spec. Disks with any policy are cleared, whatever that
            // policy is.
            List<VirtualDeviceConfigSpec> result = new List<VirtualDeviceConfigSpec>();
            foreach (VirtualDevice vD in vmConfigInfo.hardware.device)
            {
                if (vD is VirtualDisk)
                {
                    VirtualDisk _disk = vD as VirtualDisk;


                    string existingPolicyId = GetPBMWrapper().FindProfileForVirtualDisk(_connection.ServiceContent.about.instanceUuid, vmMoref.Value, _disk.key);
                    if (!string.IsNullOrEmpty(existingPolicyId))
                    {
                        VirtualMachineEmptyProfileSpec emptyPrSpec = new VirtualMachineEmptyProfileSpec();

                        VirtualDeviceConfigSpec diskConfigSpec = new VirtualDeviceConfigSpec();
                        diskConfigSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                        diskConfigSpec.operationSpecified = true;
                        diskConfigSpec.profile = new VirtualMachineProfileSpec[] { emptyPrSpec };
                        diskConfigSpec.device = _disk;

                        result.Add(diskConfigSpec);
                    }
                }
            }

            VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
            vmConfigSpec.deviceChange = result.ToArray();

            // The empty VM-level profile clears the policy on the VM home files as well as on the
            // disks.
            VirtualMachineEmptyProfileSpec vmEmptyProfileSpec = new VirtualMachineEmptyProfileSpec();
            vmConfigSpec.vmProfile = new VirtualMachineProfileSpec[] { vmEmptyProfileSpec };

            ManagedObjectReference taskMoref = _connection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
            GetPBMWrapper().ClearCachedProfiles();
            if (null == taskMoref)
            {
                logger.error("Cannot configure VM[{0}], Err:[Invalid taskMoref]", vmName);
                return false;
            }
            TaskInfo taskInfo = vmUtils.WaitForTaskInfo(taskMoref);
            if (null == taskInfo)
            {
                logger.error("Failed to start ReconfigureVM task to detach storage policy from VM [{0}]", vmName);
                return false;
            }
            if (TaskInfoState.success != taskInfo.state)
            {
                logger.error("ReconfigureVM task failed to detach storage policy from VM [{0}] - {1}", vmName, taskInfo.error.localizedMessage);
                lastErrorString = taskInfo.error.localizedMessage;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Removes storage policies only from disks whose current policy meets the capability.
        /// Disks with a policy that lacks the capability, or with no policy, are logged and left
        /// unchanged. storagePolicyName is used only in log messages and is not matched against the
        /// disks' policies. The VM home profile is not touched.
        /// </summary>
        public bool DetachVMStoragePolicyFromVM(string vmName, string vmGuid, string storagePolicyName, string capability)
        {
            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(vmName, vmGuid);
            if (null == vmMoref)
            {
                logger.error("Couldn't get VM [{0}]'s moref", vmName);
                return false;
            }

            VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
            if (!vmUtils.GetVMConfig(vmMoref, ref vmConfigInfo) || null == vmConfigInfo)
            {
                logger.error("Couldn't get VM [{0}]'s config", vmName);
                return false;
            }

            List<VirtualDeviceConfigSpec> result = new List<VirtualDeviceConfigSpec>();
            foreach (VirtualDevice vD in vmConfigInfo.hardware.device)
            {
                if (vD is VirtualDisk)
                {
                    VirtualDisk _disk = vD as VirtualDisk;


                    // An empty id means the disk has no policy, so it falls through to the
                    // not-attached branch and gets no spec.
                    string existingPolicyId = GetPBMWrapper().FindProfileForVirtualDisk(_connection.ServiceContent.about.instanceUuid, vmMoref.Value, _disk.key);
                    if (!string.IsNullOrEmpty(existingPolicyId))
                    {
                        // Example: if disk 2000 has a policy with the capability and disk 2001 has
                        // one without it, only disk 2000 gets an empty profile spec.
                        if (!GetPBMWrapper().CheckProfileForCapability(existingPolicyId, capability))
                        {
                            logger.error("Storage policy {0} is already attached to vm [{1}] disk [{2}] and it does not have the required capability [{3}]", existingPolicyId, vmName, _disk.key, capability);
                        }
                        else
                        {
                            logger.error("Dissociating Disk [{0}] vmname:[{1}] capability:[{2}] from Storage Policy:[{3}]",_disk.diskObjectId,vmName,capability,existingPolicyId);
                            VirtualMachineEmptyProfileSpec emptyPrSpec = new VirtualMachineEmptyProfileSpec();

                            VirtualDeviceConfigSpec diskConfigSpec = new VirtualDeviceConfigSpec();
                            diskConfigSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                            diskConfigSpec.operationSpecified = true;
                            diskConfigSpec.profile = new VirtualMachineProfileSpec[] { emptyPrSpec };
                            diskConfigSpec.device = _disk;

                            result.Add(diskConfigSpec);
                        }
                    }
                    else
                    {
                        logger.error("Storage policy {0} is not attached to VM [{1}] disk [{2}] capability:[{3}]", existingPolicyId, vmName, _disk.key, capability);
                    }
                }
            }

            // With nothing to detach, the call counts as a success without any reconfigure task,
            // unlike AttachVMStoragePolicyToVM, which returns false when the VM has no disks.
            if (result.Count == 0)
            {
                logger.error("No disks were found to be associated");
                return true;
            }

            // Only disk device changes are sent here, with no VM-level empty profile as in the
            // two-argument overload.
            VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
            vmConfigSpec.deviceChange = result.ToArray();
            
            ManagedObjectReference taskMoref = _connection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
            GetPBMWrapper().ClearCachedProfiles();
            if (null == taskMoref)
            {
                logger.error("Cannot configure VM[{0}], Err:[Invalid taskMoref]", vmName);
                return false;
            }
            TaskInfo taskInfo = vmUtils.WaitForTaskInfo(taskMoref);
            if (null == taskInfo)
            {
                logger.error("Failed to start ReconfigureVM task to detach storage policy [{0}] from VM [{1}]", storagePolicyName, vmName);
                return false;
            }
            if (TaskInfoState.success != taskInfo.state)
            {
                logger.error("ReconfigureVM task failed to detach storage policy [{0}] from VM [{1}] - [{2}]", storagePolicyName, vmName, taskInfo.error.localizedMessage);
                lastErrorString = taskInfo.error.localizedMessage;
                return false;
            }
            logger.error("Detached Storage policy [{0}] from VM [{1}] Capability:[{2}]", storagePolicyName, vmName, capability);
            return true;
        }

        /// <summary>
        /// Resolves the host first, then finds the datastore through that host, and returns the
        /// datastore's connected state. A false result does not tell apart a missing host, a
        /// missing datastore and a disconnected datastore.
        /// </summary>
        public bool IsDatastoreConnected(string strDatastoreName, string strHostName)
        {
            string func = "IsDatastoreConnected";
            ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);
            if (null == hostMoref)
            {
                logger.Debug(func, "Could not get moref for host [{0}]", strHostName);
                return false;
            }
            // The datastore lookup is scoped to the host moref found above.
            ManagedObjectReference datastoreMoref = vmUtils.GetDatastoreMoref(strDatastoreName, "", hostMoref);
            if (null == datastoreMoref)
            {
                logger.Debug(func, "Could not get moref for datastore [{0}]", strDatastoreName);
                return false;
            }
            return vmUtils.IsDatastoreConnected(datastoreMoref);
        }

        /// <summary>
        /// Creates the shared VMTags instance through getInstance on first use and checks on every
        /// call that tagging is supported on this connection. Every tag method calls it before
        /// touching m_vmTags.
        /// </summary>
        private bool InitVMTagsForPersistance()
        {
            if (m_vmTags == null)
                m_vmTags = VMTags.getInstance(_connection, logger, vmUtils);
            if (null == m_vmTags)
                return false;
            // The support check runs even when m_vmTags already exists, so a connection without
            // tag support keeps failing here.
            if (!m_vmTags.CheckTagsSupported())
                return false;
            return true;
        }

        /// <summary>
        /// Returns the tags attached to one VM, or null when the moref is empty or tagging is
        /// unavailable. The list comes from VMTags through its out parameter.
        /// </summary>
        public List<SInventoryInfoLib> GetTagsForVM(string vmMoref)
        {
            const string functionTag = "GetTagsForVM";
            // validate vmMoref

            if (string.IsNullOrEmpty(vmMoref))
            {
                logger.Error(functionTag, "Invalid vmMoref provided");
                return null;
            }

            if (!InitVMTagsForPersistance())
            {
                logger.Error(functionTag, "Cannot perform tagging operations as VMTags component is not available");
                return null;
            }

            List<SInventoryInfoLib> tags;
            // The VMTags entity-type prefix is added only when it is missing, so callers can pass
            // either a bare moref value or one that already has the prefix, and VMTags always
            // receives the prefixed form.
            if (!vmMoref.StartsWith(VMTags.VM_MOREF_ENTITY_TYPE))
                vmMoref = VMTags.VM_MOREF_ENTITY_TYPE + vmMoref;
            m_vmTags.GetTagsForVM(vmMoref, out tags);
            return tags;
        }

        /// <summary>
        /// Attaches the given tags to a VM. It returns false when tagging is unavailable, the moref
        /// is empty, or the tag list is null or empty. A failure inside VMTags copies its last
        /// error into lastErrorString.
        /// </summary>
        public bool AttachTagsToVM(string vmMoref, List<SInventoryInfoLib> vmTags)
        {
            const string functionTag = "AttachtagsToVM";

            if (!InitVMTagsForPersistance())
                return false;

            // validate vmMoref
            if (string.IsNullOrEmpty(vmMoref))
            {
                logger.Error(functionTag, "Invalid vmMoref provided");
                return false;
            }

            // An empty list is rejected rather than treated as a no-op.
            if (null == vmTags || 0 == vmTags.Count)
            {
                logger.Error(functionTag, "No tags are provided");
                return false;
            }
            if (!vmMoref.StartsWith(VMTags.VM_MOREF_ENTITY_TYPE))
                vmMoref = VMTags.VM_MOREF_ENTITY_TYPE + vmMoref;

            if (!m_vmTags.AttachTagsToVM(vmMoref, vmTags))
            {
                lastErrorString = m_vmTags.GetLastErrorString();
                return false;
            }

            return true;
        }
        /// <summary>
        /// Wraps vmUtils.GetAllGuestOS for a host name or a cluster moref. Any exception is logged
        /// and turned into a null result.
        /// </summary>
        public List<SGuestOSInfoLib> GetSupportedGuestOSInfoListForHostOrCluster(string strHostNameOrClusterMoref)
        {
            string func = "GetSupportedGuestOSInfoListForHostOrCluster";
            try
            {
                List<SGuestOSInfoLib> guestOSList = vmUtils.GetAllGuestOS(strHostNameOrClusterMoref);
                return guestOSList;
            }
            catch (Exception ex)
            {
                logger.Error(func, "Exception - {0}", ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Lists the VMs that carry a tag. Either the tag name or the tag id is enough, and null is
        /// returned when both are empty. VMTags returns morefs, which may include non-VM inventory
        /// objects; GetVMInfoListForMorefList expands those into VMs.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForTag(string tagName, string tagId, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            if (string.IsNullOrEmpty(tagName) && string.IsNullOrEmpty(tagId))
                return null;
            List<ManagedObjectReference> morefList;
            // m_vmTags is created on first use by InitVMTagsForPersistance.
            if (!InitVMTagsForPersistance())
                return null;
            if (!m_vmTags.GetVMInfoListForTag(tagName, tagId, out morefList))
                return null;
            return GetVMInfoListForMorefList(morefList, nBasicPropFlags, nExPropFlags);
        }
        /// <summary>
        /// Same flow as GetVMInfoListForTag, but matches every object in a tag category instead of
        /// a single tag.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForCategory(string categoryName, string catgeoryId, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            if (string.IsNullOrEmpty(categoryName) && string.IsNullOrEmpty(catgeoryId))
                return null;
            List<ManagedObjectReference> morefList;
            if (!InitVMTagsForPersistance())
                return null;
            if (!m_vmTags.GetVMInfoListForCategory(categoryName, catgeoryId, out morefList))
                return null;
            return GetVMInfoListForMorefList(morefList, nBasicPropFlags, nExPropFlags);
        }
        /// <summary>
        /// Turns a moref list into VM info entries. VM morefs are either fetched one by one with
        /// the full property set or buffered and fetched in batches. Any other inventory type is
        /// expanded with BrowseInventoryByMoref. Batched VMs are appended only when a batch is
        /// flushed, so the output order can differ from the input order.
        /// </summary>
        private List<SVMInfoLib> GetVMInfoListForMorefList(List<ManagedObjectReference> morefList, UInt64 nBasicPropFlags, int nExPropFlags)
        {
            string func = "GetVMInfoListForMorefList";
            // When the basic flags request the full property set, each VM is read on its own
            // through _GetVMInfoFromVMMoref instead of through the batched summary query.
            bool fetchFullList = CheckFullVMBasicPropFlags(nBasicPropFlags);

            List<SVMInfoLib> vmInfoList = new List<SVMInfoLib>();
            List<ManagedObjectReference> vmList = new List<ManagedObjectReference>();
            bool bFailOnUnknownMoref = false;
            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            // The registry value is read into bFailOnUnknownMoref. When it is true, a moref of
            // unknown type that cannot be browsed is skipped instead of failing the whole list.
            cvpiWrapper.getRegistryValue("bIgnoreUnknownMorefsInDiscovery", ref bFailOnUnknownMoref);
            foreach (ManagedObjectReference moref in morefList)
            {
                EInventoryTypeLib moType = vmUtils.GetInventoryTypeFromMorefType(moref);
                if (moType == EInventoryTypeLib.VM)
                {
                    if (fetchFullList)
                    {
                        SVMInfoLib vmInfo = _GetVMInfoFromVMMoref(moref, nBasicPropFlags, nExPropFlags);
                        // Entries with an empty name are dropped, so VMs that could not be read do
                        // not appear in the result.
                        if (vmInfo.strName.Length > 0)
                            vmInfoList.Add(vmInfo);
                    }
                    else
                    {
                        vmList.Add(moref);
                        // VMs are queried in groups of 50. Example: for 120 VM morefs, batches are
                        // sent at the 50th and 100th entries, and the remaining 20 are sent after
                        // the loop.
                        if (vmList.Count < 50)
                            continue;
                        ObjectContent[] vmContentList;
                        // A zero return from the summary query is treated as failure, and the
                        // whole list is abandoned with null.
                        if (0 == vmUtils.GetVMSummaryListFromVMMorefList(vmList, out vmContentList, nBasicPropFlags, nExPropFlags))
                            return null;
                        vmUtils.FillVMInfoListFromObjectContentList(ref vmInfoList, vmContentList, nBasicPropFlags, nExPropFlags);
                        vmList.Clear();
                    }
                }
                else
                {
                    // Non-VM objects are expanded into the VMs under them using the same property
                    // flags.
                    List<SVMInfoLib> vmInfoList1 = BrowseInventoryByMoref(moref.Value.ToString(), moType, nBasicPropFlags, nExPropFlags);
                    if (null == vmInfoList1)
                    {
                        // Only an Unknown type can be skipped. A failed browse of any known type
                        // still returns null for the whole list.
                        if(moType == EInventoryTypeLib.Unknown && bFailOnUnknownMoref)
                        {
                            logger.Error(func, "Error fetching VMs for {0}, continuing",moref.Value.ToString());
                            continue;
                        }
                        return null;
                    }

                    vmInfoList.AddRange(vmInfoList1);
                }
            }
            // Flushes the last partial batch, which holds fewer than 50 VMs.
            if(!fetchFullList &&  vmList.Count > 0)
            {
                ObjectContent[] vmContentList;
                if (0 == vmUtils.GetVMSummaryListFromVMMorefList(vmList, out vmContentList, nBasicPropFlags, nExPropFlags))
                    return null;
                vmUtils.FillVMInfoListFromObjectContentList(ref vmInfoList, vmContentList, nBasicPropFlags, nExPropFlags);
            }
            return vmInfoList;

        }

        /// <summary>
        /// Returns the vCenter server time as text. There is no exception handling here, so
        /// connection errors reach the caller.
        /// </summary>
        public string GetCurrentTimeOnServer()
        {
            return vmUtils._mconnection.GetCurrentServerTime().ToString();
        }

        /// <summary>
        /// Reads a host's clock through its date-time system manager. Every failure, including an
        /// empty host name, an unknown host, a missing configManager or dateTimeSystem, or an
        /// exception, returns an empty string instead of throwing.
        /// </summary>
        public string GetCurrentTimeOnHost(string strHost)
        {
            const string functionTag = "GetCurrentTimeOnHost";
            if(string.IsNullOrEmpty(strHost))
            {
                logger.DebugLvl(functionTag, 2, "Hostname is empty");
                return "";
            }
            try
            {
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHost);
                if (null == hostMoref)
                {
                    logger.DebugLvl(functionTag, 2, "Cannot find moref for host [{0}]", strHost);
                    return "";
                }
                // The configManager property carries the moref of the host's date-time system,
                // which QueryDateTime needs.
                HostConfigManager configManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");
                if (null == configManager)
                {
                    logger.DebugLvl(functionTag, 2, "Cannot find configManager moref for host [{0}]", strHost);
                    return "";
                }
                if (null == configManager.dateTimeSystem)
                {
                    logger.DebugLvl(functionTag, 2, "Cannot find dateTimeSystem moref for host [{0}]", strHost);
                    return "";
                }
                return _connection.Service.QueryDateTime(configManager.dateTimeSystem).ToString();
            }
            catch (Exception ex)
            {
                logger.Debug(functionTag,"Exception: [{0}]" , ex.ToString());
                return "";
            }

        }

        /// <summary>
        /// Makes sure the product's vCenter extension is registered, registering it only when
        /// FindExtension does not return it. The extension key is the same key that
        /// SetVMManagedByPelvevel later passes to SetVMManagedBy. When the extension already
        /// exists, the call returns true without any privilege check.
        /// </summary>
        public bool RegisterCVViExtension()
        {
            const string functionTag = "RegisterCVViExtension";
            Extension ex = vmUtils.FindExtension("com.pelvevel.vsa");
            if (null == ex)
            {
                // The Extension.Register privilege is checked before any registration attempt, so
                // a user without it gets false instead of an error from the registration call.
                if (!CheckRegisterExtensionPrivileges())
                    return false;
                CVViExtension cviExt = new CVViExtension();
                if (!vmOperation.RegisterExtension(ref cviExt.GetExtension()))
                {
                    logger.Error(functionTag, "Failed to register the Pelvevel vCenter extension");
                    lastErrorString = vmOperation.GetLastErrorString();
                    return false;
                }
                logger.Debug(functionTag, "Registered the Pelvevel vCenter Extension.");
            }


            return true;
        }

        /// <summary>
        /// Checks the Extension.Register privilege on the extension manager object. Exceptions are
        /// logged and give false.
        /// </summary>
        private bool CheckRegisterExtensionPrivileges()
        {
            const string functionTag = "CheckRegisterExtensionPrivileges";
            try
            {
                string[] privilegesNeeded = { "Extension.Register" };
                return CheckPrivilegesOnObject(_connection.ServiceContent.extensionManager, privilegesNeeded);
            }
            catch (Exception ex)
            {
                logger.Error(functionTag, "Exception - [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Checks the VirtualMachine.Config.ManagedBy privilege on the VM. When the VM cannot be
        /// found, it records the name and GUID in lastErrorString.
        /// </summary>
        private bool CheckVMManagedByPrivileges(string strVMName, string strVMGuid)
        {
            const string functionTag = "CheckVMManagedByPrivileges";
            try
            {
                ManagedObjectReference mor = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if(null == mor)
                {
                    lastErrorString = string.Format("Cannot find moref for VM [{0}] GUID: [{1}]", strVMName, strVMGuid);
                    logger.Error(functionTag, lastErrorString);
                    return false;
                }
                string[] privilegesNeeded = { "VirtualMachine.Config.ManagedBy" };
                if (!CheckPrivilegesOnObject(mor, privilegesNeeded))
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(functionTag, "Exception - [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Marks the VM as managed by the extension. It registers the extension first if needed,
        /// then checks the managedBy privilege on the VM, then sets the extension key with the type
        /// "vm".
        /// </summary>
        public bool SetVMManagedByPelvevel(string strVMName, string strVMGuid)
        {
            if (RegisterCVViExtension())
            {
                if (!CheckVMManagedByPrivileges(strVMName, strVMGuid))
                    return false;

                return vmOperation.SetVMManagedBy(strVMName, strVMGuid, "com.pelvevel.vsa", "vm");
            }
            return false;
        }
        /// <summary>
        /// Clears the VM's managedBy setting by passing empty key and type. The extension does not
        /// need to be registered for this.
        /// </summary>
        public bool UnSetVMManagedByExtension(string strVMName, string strVMGuid)
        {
            if (!CheckVMManagedByPrivileges(strVMName, strVMGuid))
                return false;

            return vmOperation.SetVMManagedBy(strVMName, strVMGuid, "", "");
        }

        /// <summary>
        /// Copies the vCenter version, build and full name from the service content's about info.
        /// The out value is created before the try, so it is set even when an exception makes the
        /// method return false.
        /// </summary>
        public bool GetMgmtVersion(out SMgmtVersionLib mgmtVersionLib)
        {
            const string functionTag = "GetMgmtVersion";
            mgmtVersionLib = new SMgmtVersionLib();
            try
            {
                mgmtVersionLib.strVersion = _connection.ServiceContent.about.version;
                mgmtVersionLib.strBuild = _connection.ServiceContent.about.build;
                mgmtVersionLib.strFullVersion = _connection.ServiceContent.about.fullName;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(functionTag, "Exception - {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Parses an OVF descriptor through the OVF manager and returns its default entity name,
        /// its network names as network cards, and its vApp property ids. Errors are logged, the
        /// exception message goes to lastErrorString, and false is returned.
        /// </summary>
        public bool ParseOVF(string ovfDescriptor, out SVMInfoLib vm, out List<string> propertyKeys)
        {
            vm = new SVMInfoLib();
            propertyKeys = new List<string>();
            try
            {
                ManagedObjectReference ovfManager = _connection.ServiceContent.ovfManager;
                OvfParseDescriptorParams descriptorParams = new OvfParseDescriptorParams();
                // Empty deployment option and locale are passed in the parse parameters.
                descriptorParams.deploymentOption = "";
                descriptorParams.locale = "";
                OvfParseDescriptorResult descriptorResult = _connection.Service.ParseDescriptor(ovfManager, ovfDescriptor, descriptorParams);
                // The descriptor's default entity name becomes the VM name. It is the name used
                // when no other name is supplied.
                vm.strName = descriptorResult.defaultEntityName;
                if (descriptorResult.network?.Length > 0)
                {
                    vm.networkCards = new List<SVMNetworkCardLib>();
                    foreach (OvfNetworkInfo network in descriptorResult.network)
                    {
                        SVMNetworkCardLib networkCard = new SVMNetworkCardLib();
                        networkCard.networkName = network.name;
                        vm.networkCards.Add(networkCard);
                    }
                }
                // A descriptor without properties gives a null array, which is treated as empty so
                // propertyKeys ends up empty instead of throwing.
                foreach(VAppPropertyInfo property in descriptorResult.property ?? new VAppPropertyInfo[0])
                {
                    propertyKeys.Add(property.id);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.error("exception - {0}", ex.ToString());
                lastErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// First step of an OVF import. The descriptor is parsed to check the caller's inputs,
        /// networks are mapped, and the import is started. The caller gets the lease moref and a
        /// map of files to upload. UpdateOVFImportProgress and FinishOVFImport take that lease
        /// moref later.
        /// </summary>
        public bool StartOVFImport(string ovfDescriptor, ref SVMInfoLib vm, out string strLeaseMoref, out List<SVMOptionValueLib> uploadMap, List<SVMOptionValueLib> propertyMap)
        {
            strLeaseMoref = "";
            uploadMap = new List<SVMOptionValueLib>();
            SVMInfoLib parsedVM;
            List<string> parsedProperties;
            // The descriptor is parsed first so that network counts and property keys can be
            // checked before any import starts.
            if(!ParseOVF(ovfDescriptor, out parsedVM, out parsedProperties))
            {
                return false;
            }
            List<SVMOptionValueLib> networkMap = new List<SVMOptionValueLib>();
            if (vm.networkCards?.Count > 0)
            {
                // Networks are mapped by position: the i-th network in the descriptor maps to the
                // i-th network card the caller supplied. Example: descriptor networks ["VM
                // Network", "Backend"] with supplied names ["prod", "db"] give VM Network to prod
                // and Backend to db.
                if (vm.networkCards?.Count == parsedVM.networkCards?.Count)
                {
                    for (int i = 0; i < vm.networkCards.Count; i++)
                    {
                        SVMOptionValueLib networkMapping = new SVMOptionValueLib();
                        networkMapping.key = parsedVM.networkCards[i].networkName;
                        networkMapping.value = vm.networkCards[i].networkName;
                        networkMap.Add(networkMapping);
                    }
                }
                else
                {
                    // A count mismatch is only logged. networkMap stays empty and the import
                    // continues without any network mapping.
                    logger.error("only [{0}] of [{1}] networks were supplied", vm.networkCards.Count, parsedVM.networkCards?.Count ?? 0);
                }
            }
            List<string> invalidProperties = new List<string>();
            // Every property key the caller passes must be one the descriptor declares. Example:
            // with declared ["ip", "dns"], a key "gateway" is collected as invalid.
            foreach(SVMOptionValueLib propertyTest in propertyMap)
            {
                if(!parsedProperties.Contains(propertyTest.key))
                {
                    logger.error("property [{0}] is not valid", propertyTest.key);
                    invalidProperties.Add(propertyTest.key);
                }
            }
            // All invalid keys are reported together with the valid list, and the import is not
            // started.
            if(invalidProperties.Count > 0)
            {
                logger.debug("Valid properties are: [{0}]", string.Join(",", parsedProperties));
                lastErrorString = string.Format("Property [{0}] is not valid.  Valid properties are [{1}]", string.Join(",", invalidProperties), string.Join(",", parsedProperties));
                return false;
            }

            ManagedObjectReference leaseMoref, vmMoref;
            Dictionary<string, string> fileMap;
            // vmOperation starts the import and returns the lease, the new VM's moref, and the
            // files to upload.
            if (!vmOperation.StartOVFImport(ovfDescriptor, ref vm, out leaseMoref, out vmMoref, out fileMap, propertyMap, networkMap))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }

            strLeaseMoref = leaseMoref.Value;
            foreach(KeyValuePair<string,string> file in fileMap)
            {
                SVMOptionValueLib optionValue;
                // SVMOptionValueLib is a value type, so each field is set on a fresh local before
                // the entry is added to uploadMap.
                optionValue.key = file.Key;
                optionValue.value = file.Value;
                uploadMap.Add(optionValue);

            }
            // vm is reloaded from the new VM's moref, with the same flag values FinishOVFImport
            // uses, so the caller's vm now carries the strMoRef that FinishOVFImport needs.
            vm = _GetVMInfoFromVMMoref(vmMoref, 48UL, 0);
            return true;

            
        }

        /// <summary>
        /// Completes the import on the lease, which is rebuilt from its string value with type
        /// HttpNfcLease, then reloads the VM.
        /// </summary>
        public bool FinishOVFImport(string strLeaseMoref, ref SVMInfoLib vm)
        {
            ManagedObjectReference leaseMoref = vmUtils.CreateMoref(strLeaseMoref, "HttpNfcLease");
            if(!vmOperation.FinishOVFImport(leaseMoref))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            // Relies on vm.strMoRef having been set by StartOVFImport.
            vm = GetVMInfoForVMByMoref(vm.strMoRef, 48UL, 0);
            return true;
        }

        /// <summary>
        /// Reports upload progress on the import lease, rebuilding the lease moref from its string
        /// in the same way as FinishOVFImport.
        /// </summary>
        public bool UpdateOVFImportProgress(string strLeaseMoref, int progressPercent)
        {
            ManagedObjectReference leaseMoref = vmUtils.CreateMoref(strLeaseMoref, "HttpNfcLease");
            if (!vmOperation.UpdateOVFImportProgress(leaseMoref, progressPercent))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;

        }

        /// <summary>
        /// Returns true when CreateSnapshot_Task is in the VM's disabledMethod list. managedBy then
        /// holds the label of the extension that manages the VM. A missing VM, an empty list or an
        /// exception gives false.
        /// </summary>
        public bool CheckCreateSnapshotMethodDisabled(string strVMName, string strVMGuid, out string managedBy)
        {
            managedBy = "";
            try
            {
                ManagedObjectReference vmPath = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (null == vmPath)
                    return false;
                string[] disabledMethods = (string[])vmUtils._GetPropFromMoref(vmPath, "disabledMethod");
                if (null != disabledMethods)
                {
                    if (disabledMethods.Contains("CreateSnapshot_Task"))
                    {
                        VirtualMachineSummary summary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmPath, "summary");

                        // The managedBy extension key from the VM summary is looked up to get a
                        // readable label. If no extension is found, managedBy stays empty but the
                        // result is still true.
                        string extensionKey = summary.config.managedBy.extensionKey;
                        Vim25Api.Extension ex = vmUtils.FindExtension(extensionKey);
                        if (null != ex) 
                        { 
                            managedBy = ex.description.label; 
                        }
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.debug("Exception checking for disabled methods on VM [{0}] - {1}", strVMName, ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Scans the VM's recentTask list and returns the first task in the running state, with its
        /// moref value and name. Tasks in any other state are ignored. A missing VM, no tasks or an
        /// exception gives false with empty outputs.
        /// </summary>
        public bool CheckForRunningTaskOnVM(string strVMName, string strVMGuid, out string strTaskMoref, out string strTaskName)
        {
            strTaskMoref = "";
            strTaskName = "";
            try
            {
                ManagedObjectReference vmPath = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (null == vmPath)
                    return false;
                ManagedObjectReference[] taskMorefs = (ManagedObjectReference[])vmUtils._GetPropFromMoref(vmPath, "recentTask");
                if (null == taskMorefs)
                    return false;
                foreach(ManagedObjectReference taskMoref in taskMorefs)
                {
                    // A task whose info cannot be read is skipped rather than ending the scan.
                    TaskInfo info = vmUtils.GetTaskInfo(taskMoref, false);
                    if(null != info)
                    {
                        if(info.state == TaskInfoState.running)
                        {
                            strTaskMoref = taskMoref.Value.ToString();
                            strTaskName = info.name;
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                logger.debug("Exception checking for running tasks on VM [{0}] - {1}", strVMName, ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Registers an existing disk file as a first class disk. The datastore URL is built from
        /// the file, folder, datastore and datacenter names, and RegisterDisk is called on the
        /// vStorage object manager under diskName.
        /// </summary>
        public bool RegisterFirstClassDisk(string fileName, string folderName, string strDatastoreName, string strDatacenterName, string diskName)
        {
            string vmdkUrl = vmHttpClient.FormURL(fileName, folderName, strDatastoreName, strDatacenterName);
            try
            {
                // On success, the registered object's name and id are logged. Any exception is
                // logged with the URL and gives false.
                VStorageObject firstDiskRegistered = _connection.Service.RegisterDisk(_connection.ServiceContent.vStorageObjectManager, vmdkUrl, diskName);
                logger.debug("Registered first class disk [{0}] as {1} {2}", vmdkUrl, firstDiskRegistered.config.name, firstDiskRegistered.config.id.id);
                return true;
            }
            catch (Exception ex)
            {
                logger.error("Exception registering first class disk {0} - {1}", vmdkUrl, ex.ToString());
                return false;
            }
        }
    }
}
