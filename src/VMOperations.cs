/*
 * Drives single-VM operations against a vSphere connection: relocation, cloning (plain or with
 * hardware reconfiguration), power on and off, guest shutdown, guest customization and
 * reconfiguration. Most operations come in pairs. A *_Task method resolves the VM by name and GUID
 * through VMUtils, builds the API spec, starts the server task and hands back its reference
 * through an out parameter. A matching blocking method calls it and waits on that task through
 * VMUtils. Failures are reported by returning false, and many paths also write a message into
 * m_lastErrorString for GetLastErrorString to read, so callers should read it straight after the
 * failing call. The connection, logger and utility helper are injected once and shared by every
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VISDKWrapper;

using CVVSWrapperLibManaged;
using System.Diagnostics;
using Vim25Api;

namespace VISDKWrapper
{
    public partial class VMOperations
    {
        /// <summary>
        /// Connection whose Service issues every vSphere call here; its API version also decides
        /// whether a resource pool goes into a relocation.
        /// </summary>
        private SvcConnection _mconnection;
        private EvDebugWrapper logger;
        /// <summary>
        /// Message from the most recent failure that recorded one. Several methods reset it to ""
        /// on entry, but not every failure path writes it, so after some failures it still holds
        /// whatever an earlier call left.
        /// </summary>
        private string m_lastErrorString;
        /// <summary>
        /// Helper for VM lookup, property reads, spec building and task waiting; every operation
        /// depends on it.
        /// </summary>
        private VMUtils vmUtils = null;
        private const string SNAPSHOT_NAME = "__GX_BACKUP__";
        private const string REPLICATION_SNAPSHOT_NAME = "__GX_REPLICATION__";
        /// <summary>
        /// Keeps the three collaborators for later use; nothing is validated here.
        /// </summary>
        public VMOperations(SvcConnection _connection, EvDebugWrapper _logger, VMUtils _utils)
        {
            _mconnection = _connection;
            logger = _logger;
            vmUtils = _utils;
        }

        /// <summary>
        /// Returns null before anything has been recorded, and "" after a method that clears it on
        /// entry and then fails without writing a message.
        /// </summary>
        public string GetLastErrorString()
        {
            return m_lastErrorString;
        }

        /// <summary>
        /// Starts a relocation and returns without waiting; taskMoRef is set only when the server
        /// returns a task. The spec gets a destination host and datastore when named, a resource
        /// pool on API versions below 700, and per-disk locators when thin conversion or a per-disk
        /// list is requested. Every lookup failure returns false with a message; exceptions are
        /// caught and their message recorded.
        /// </summary>
        public bool RelocateVM_Task(String strVMName, String strVMGuid, String strDestHost, String strDestDatastore, String strDestResourcePool, Boolean thinProvision, List<SDiskLib> diskList, out ManagedObjectReference taskMoRef)
        {
            String m_funcname = "RelocateVM_Task";
            taskMoRef = null;
            try
            {
                VirtualMachineRelocateSpec relocSpec = new VirtualMachineRelocateSpec();
                ManagedObjectReference moHost = null;
                ManagedObjectReference datastoreMoRef = null;
                ManagedObjectReference destResPoolMo = null;

                logger.Debug(m_funcname, "Relocate VM : [{0}] to Host : [{1}] Datastore : [{2}] Resource pool : [{3}] Convert to Thin Provision : [{4}]", strVMName, strDestHost, strDestDatastore, strDestResourcePool, thinProvision);

                // The VM is resolved from both name and GUID, and the reference is reused for
                // every property read below.
                ManagedObjectReference vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoRef == null)
                {
                    logger.Error(m_funcname, "Cannot Find VM [{0},{1}] to relocate", strVMName, strVMGuid);
                    m_lastErrorString = "Unable to find VM";
                    return false;
                }
                
                // With a named host, the reference goes into the spec and the VM moves there. With
                // no host, the VM's current host from its runtime info is used only as the context
                // for the datastore and pool lookups below, and relocSpec.host stays unset.
                if (!String.IsNullOrEmpty(strDestHost))
                {
                    moHost = vmUtils.GetHostMoref(strDestHost);
                    if (moHost == null)
                    {
                        m_lastErrorString = "Unable to find destination host [" + strDestHost + "].";
                        logger.Error(m_funcname, m_lastErrorString);
                        return false;
                    }
                    relocSpec.host = moHost;
                }
                else
                {
                    VirtualMachineRuntimeInfo vminfo = (VirtualMachineRuntimeInfo)vmUtils._GetPropFromMoref(vmMoRef, "runtime");
                    moHost = vminfo.host;
                }
                if (!String.IsNullOrEmpty(strDestDatastore))
                {
                    // The datastore name is resolved relative to moHost, so a datastore not
                    // visible from that host fails the whole relocation.
                    datastoreMoRef = vmUtils.GetDatastoreMoref(strDestDatastore,"", moHost);
                    if (datastoreMoRef == null)
                    {
                        m_lastErrorString = "Unable to find destination Datastore:[" + strDestDatastore+ "] on host [" + strDestHost+"]";
                        logger.Error(m_funcname, m_lastErrorString);
                        return false;
                    }                    
                    relocSpec.datastore = datastoreMoRef;
                }
                // Below API version 700 a resource pool must be resolved from moHost and the given
                // path, and failure aborts. At 700 or above no pool is put in the spec, and
                // strDestResourcePool is not consulted.
                if (_mconnection.GetConnectionApiVersion() < 700)
                {
                    bool bSearchResPool = false;

                    destResPoolMo = vmUtils.GetResourcePoolMorefFromHostAndPath(moHost, strDestResourcePool, out bSearchResPool);

                    if (destResPoolMo == null)
                    {
                        m_lastErrorString = "Unable to find destination resource pool :[" + strDestResourcePool + "] on host [" + strDestHost + "]";
                        logger.Error(m_funcname, m_lastErrorString);
                        return false;
                    }
                    relocSpec.pool = destResPoolMo;
                }

                // The VM's config is needed for its device list, which drives the per-disk
                // locators.
                VirtualMachineConfigInfo config  = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoRef, "config");
                if (config == null)
                {
                    m_lastErrorString = "Unable to get VM Configuration details.";
                    logger.Error(m_funcname, "Unable to get VM configuration for VM MoRef [{0}]", vmMoRef.ToString());
                    return false;
                }

                // Per-disk locators are built only when thin conversion is requested or a disk
                // list is supplied. Otherwise relocSpec.disk stays null and only the VM-level
                // datastore is given.
                if (thinProvision || (diskList != null && diskList.Count > 0))
                {
                    // The array is sized by the total device count, while dictDisk counts only
                    // VirtualDisk devices, so trailing slots stay null. Example: three devices
                    // with one disk give an array of length 3 with index 0 filled and indexes 1
                    // and 2 null.
                    VirtualMachineRelocateSpecDiskLocator[] relocSpecLocators = new VirtualMachineRelocateSpecDiskLocator[config.hardware.device.Length];
                    int dictDisk = 0;
                    for (Int32 j = 0; j < config.hardware.device.Length; j++)
                    {
                        if (config.hardware.device[j] is VirtualDisk)
                        {
                            VirtualDisk vDisk = (VirtualDisk)config.hardware.device[j];
                            relocSpecLocators[dictDisk] = new VirtualMachineRelocateSpecDiskLocator();
                            // By default each disk follows the VM-level datastore, which is null
                            // when no destination datastore was named.
                            relocSpecLocators[dictDisk].datastore = relocSpec.datastore;
                            relocSpecLocators[dictDisk].diskId = vDisk.key;
                            VirtualDiskFlatVer2BackingInfo diskInfo = null;
                            // For flat (VMDK) backings, the backing object read from the config is
                            // modified in place and sent as the locator's backing.
                            if (vDisk.backing != null && vDisk.backing is VirtualDiskFlatVer2BackingInfo)
                            {
                                diskInfo = (VirtualDiskFlatVer2BackingInfo)vDisk.backing;
                                
                                // The per-disk entry can only turn thin on, never off. Example:
                                // with thinProvision false, an entry with nThinProvisioned 1 makes
                                // this disk thin. With thinProvision true, an entry with 0 still
                                // leaves it thin.
                                bool isThin = thinProvision;
                                bool isEagerlyScrub = false;
                                if (diskList != null)
                                {
                                    foreach (SDiskLib disk in diskList)
                                    {
                                        // Entries match on an exact, case-sensitive file-name
                                        // comparison, and the first match wins. If the entry's
                                        // datastore name does not resolve, the disk keeps the
                                        // default datastore and no error is raised.
                                        if (disk.strFileName == diskInfo.fileName)
                                        {
                                            ManagedObjectReference newdest = vmUtils.GetDatastoreMoref(disk.strDataStoreName, "", moHost);
                                            if (newdest != null)
                                                relocSpecLocators[dictDisk].datastore = newdest;
                                            if (disk.nThinProvisioned == 1)
                                                isThin = true;
                                            if (disk.nEagerZero == 1)
                                                isEagerlyScrub = true;
                                            break;
                                        }
                                    }
                                }

                                // thinProvisioned is always marked as specified for flat disks, so
                                // a disk not chosen for thin is explicitly sent as thick.
                                if (isThin)
                                {
                                    diskInfo.thinProvisionedSpecified = true;
                                    diskInfo.thinProvisioned = true;
                                }
                                else
                                {
                                    diskInfo.thinProvisionedSpecified = true;
                                    diskInfo.thinProvisioned = false;
                                }
                                // Eager zeroing is only ever added. When not requested,
                                // eagerlyScrub keeps whatever the existing backing carried.
                                if (isEagerlyScrub)
                                {
                                    diskInfo.eagerlyScrub = true;
                                    diskInfo.eagerlyScrubSpecified = true;
                                }

                                relocSpecLocators[dictDisk].diskBackingInfo = (VirtualDeviceBackingInfo)diskInfo;                                                          
                            }
                            else if (vDisk.backing != null && vDisk.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                            {
                                VirtualDiskRawDiskMappingVer1BackingInfo disk = (VirtualDiskRawDiskMappingVer1BackingInfo)vDisk.backing;
                                diskInfo = new VirtualDiskFlatVer2BackingInfo();
                                diskInfo.fileName = disk.fileName;
                                diskInfo.diskMode = disk.diskMode;
                                
                                bool isThin = thinProvision;
                                if (diskList != null)
                                {
                                    foreach (SDiskLib tempDisk in diskList)
                                    {
                                        if (tempDisk.strFileName == disk.fileName)
                                        {
                                            ManagedObjectReference mor = vmUtils.GetDatastoreMoref(tempDisk.strDataStoreName, "", moHost);
                                            if (mor != null)
                                                relocSpecLocators[dictDisk].datastore = mor;
                                            if (tempDisk.nThinProvisioned == 1)
                                                isThin = true;
                                            break;
                                        }
                                    }
                                }

                                if (isThin)
                                {
                                    diskInfo.thinProvisionedSpecified = true;
                                    diskInfo.thinProvisioned = true;
                                }
                                relocSpecLocators[dictDisk].diskBackingInfo = (VirtualDeviceBackingInfo)diskInfo;                                                              
                            }                            
                            // The counter advances for every VirtualDisk, including ones with
                            // neither backing type; their locator keeps a datastore and diskId but
                            // no backing info.
                            dictDisk++;
                        }
                    }
                    relocSpec.disk = relocSpecLocators;
                }

                // Default move priority is requested; success here only means the server accepted
                // the task, not that the move finished.
                taskMoRef = _mconnection.Service.RelocateVM_Task(vmMoRef, relocSpec, VirtualMachineMovePriority.defaultPriority, true);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return false;

        }

        /// <summary>
        /// Blocking relocation: starts the task through RelocateVM_Task, then waits with
        /// WaitForTaskInfo so the error text can be read on failure. If the wait returns null,
        /// retVal keeps the true set when the task started, and the method reports success.
        /// </summary>
        public bool  RelocateVM(String strVMName, String strVMGuid, String strDestHost, String strDestDatastore, String strDestResourcePool, Boolean thinProvision, List<SDiskLib> diskList)
        {
            String m_funcname = "RelocateVM";

            bool retVal = false;
            ManagedObjectReference taskMoRef = null;

            retVal = RelocateVM_Task(strVMName, strVMGuid, strDestHost, strDestDatastore, strDestResourcePool, thinProvision, diskList, out taskMoRef);
            if (!retVal || taskMoRef == null)
                return false;

            TaskInfo taskInfo = vmUtils.WaitForTaskInfo(taskMoRef);

            if (taskInfo != null)
            {
                if (taskInfo.state == TaskInfoState.success)
                {
                    logger.Debug(m_funcname, "RelocateVM_Task task for VM {0} completed successfully.", strVMName);
                    retVal = true;
                }
                else
                {
                    // On any non-success state the server's localized error message becomes the
                    // last error string.
                    logger.Error(m_funcname, "RelocateVM_Task task for VM {0} failed. Reason {1}", strVMName, taskInfo.error.localizedMessage.ToString());
                    m_lastErrorString = taskInfo.error.localizedMessage;
                    retVal = false;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Starts a clone whose hardware is adjusted toward vmInfo. It resolves the source VM,
        /// reads its properties, and resolves the destination host, resource pool and folder from
        /// vmInfo's host name, pool path and inventory path. It then picks the datastore, describes
        /// the source's current hardware, and has BuildDeviceConfigSpec fill the config spec. A
        /// nonzero status from any step returns false before the clone is requested.
        /// </summary>
        public bool CloneAndReConfigVM_Task(ref SVMInfoLib vmInfo, String srcVmName, String srcVmGuid, out ManagedObjectReference taskMoRef)
        {

            String m_funcname = "CloneAndReConfigVM";

            bool retVal = false;
            taskMoRef = null;
            try
            {
                ManagedObjectReference vmMoRef = vmUtils._GetMorefFromVMName(srcVmName, srcVmGuid);
                if (vmMoRef == null)
                {
                    logger.Error(m_funcname, "Unable to find source VM Name:[{0}], Guid[{1}]", srcVmName, srcVmGuid);
                    m_lastErrorString = "Unable to find VM";
                    return false;
                }
                // vmInfo is passed by ref, so the caller's moRef now holds the source VM's
                // reference, not the clone's.
                vmInfo.moRef = vmMoRef;
                ManagedObjectReference vmFolderMoRef = new ManagedObjectReference();
                VirtualMachineSummary vmSummary = new VirtualMachineSummary();
                VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
                VirtualMachineRuntimeInfo vmRuntimeInfo = new VirtualMachineRuntimeInfo();

                if (!vmUtils.GetVMProps(vmMoRef, ref srcVmName, ref vmFolderMoRef, ref vmSummary, ref vmConfigInfo, ref vmRuntimeInfo))
                {
                    logger.Error(m_funcname, "Can't get VM properties for source VM Name:[{0}], Guid[{1}]", srcVmName, srcVmGuid);
                    return false;
                }
                vmFolderMoRef = vmRuntimeInfo.host;

                ManagedObjectReference hostMorethefVM = null;
                ManagedObjectReference resPoolMoRef = null;
                ManagedObjectReference datastorefolder = null;
                ManagedObjectReference vmFolderMoref = null;

                VirtualMachineCloneSpec vmCloneSpec = new VirtualMachineCloneSpec();
                VirtualMachineRelocateSpec vmRelocSpec = new VirtualMachineRelocateSpec();
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();


                if (!FindCreateVirtualMachineObjects(vmInfo.hostName, vmInfo.strResourcePoolPath, vmInfo.strInventoryPath, out hostMorethefVM, out datastorefolder, out resPoolMoRef, out vmFolderMoref, out retVal))
                {
                    return false;
                }

                vmRelocSpec.pool = resPoolMoRef;
                // The clone lands on the resolved host and pool. A null datastore leaves placement
                // to the server unless a name match below sets one.
                vmRelocSpec.host = hostMorethefVM;
                vmRelocSpec.datastore = null;

                // The datastore is chosen by exact name among the datastores attached to the
                // destination host; the first match wins. An empty or unmatched name leaves the
                // datastore null without failing.
                if (!String.IsNullOrEmpty(vmInfo.strDataStoreName))
                {
                    ManagedObjectReference[] datastores = (ManagedObjectReference[])vmUtils._GetPropFromMoref(hostMorethefVM, "datastore");
                    for (int counter = 0; counter < datastores.Length; counter++)
                    {
                        if (((DatastoreInfo)vmUtils._GetPropFromMoref(datastores[counter], "info")).name == vmInfo.strDataStoreName)
                        {
                            vmRelocSpec.datastore = datastores[counter];
                            break;
                        }
                    }
                }

                vmCloneSpec.location = vmRelocSpec;
                // The clone is created powered off and as a regular VM rather than a template.
                vmCloneSpec.powerOn = false;
                vmCloneSpec.template = false;

                // A fresh SVMInfoLib is filled with the source's current hardware, plus memory,
                // CPU, disk and NIC counts. BuildDeviceConfigSpec receives it alongside the
                // requested vmInfo, the chosen datastore and the host.
                SVMInfoLib _vmInfo = vmUtils.new_SVMInfoLib();
                        
                vmUtils.GetVMHardwareInfoArr(vmConfigInfo.name, ref _vmInfo, vmConfigInfo.hardware);

                _vmInfo.memorySizeInMB = vmConfigInfo.hardware.memoryMB;
                _vmInfo.numDisks = _vmInfo.diskList.Count;
                _vmInfo.numOfCPU = vmConfigInfo.hardware.numCPU;
                _vmInfo.numEthernetCards = _vmInfo.networkCards.Count;

                int status = vmUtils.BuildDeviceConfigSpec(ref vmInfo, ref _vmInfo, ref vmConfigInfo, ref vmConfigSpec, vmRelocSpec.datastore, hostMorethefVM);
                if (status != 0)
                {
                    return false;
                }

                vmCloneSpec.config = vmConfigSpec;
                
                // The clone goes into the resolved VM folder under vmInfo.strName.
                taskMoRef = _mconnection.Service.CloneVM_Task(vmMoRef, vmFolderMoref, vmInfo.strName, vmCloneSpec);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception e)
            {
                // Only exceptions record a message here; the lookup and spec-building failures
                // above return false without touching m_lastErrorString, except for the missing
                // source VM.
                logger.Error(m_funcname, "CloneAndReConfigVM_Task failed! {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }

            return false;
        }
        /// <summary>
        /// Blocking variant of CloneAndReConfigVM_Task. When WaitForTask reports "success", the
        /// task result is read as the new VM's reference, and its config supplies the UUID written
        /// back into vmInfo.strUuid. Failures and exceptions are only logged, and m_lastErrorString
        /// is not written here.
        /// </summary>
        public bool CloneAndReConfigVM(ref SVMInfoLib vmInfo, String srcVmName, String srcVmGuid)
        {
            String m_funcname = "CloneAndReConfigVM";
            
            bool retVal = false;
            ManagedObjectReference taskMoRef = null;
            try
            {
                retVal = CloneAndReConfigVM_Task(ref vmInfo, srcVmName, srcVmGuid, out taskMoRef);
                if (retVal && taskMoRef != null)
                {
                    string status = vmUtils.WaitForTask(taskMoRef);
                    if (status.Equals("success"))
                    {
                        logger.Debug(m_funcname, "CloneAndReConfigVM VM successful!");
                        
                        TaskInfo info = vmUtils.GetTaskInfo(taskMoRef);
                        ManagedObjectReference vms = (ManagedObjectReference)info.result;
                        
                        VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
                        vmUtils.GetVMConfig(vms, ref vmConfigInfo);

                        // Both the instance UUID and the BIOS UUID are passed in; which one is
                        // returned is decided inside VMUtils.
                        vmInfo.strUuid = vmUtils.GetInstanceOrBiosUuid(vmConfigInfo.instanceUuid, vmConfigInfo.uuid);

                        return true;
                    }
                    else
                    {
                        logger.Error(m_funcname, "CloneAndReConfigVM VM Failed!");
                    }
                }
                else
                {
                    logger.Error(m_funcname, "CloneAndReConfigVM VM Failed!");
                }
            }
            catch (Exception e)
            {
                string trace1 = "CloneAndReConfigVM_Task failed!" + e.GetType().ToString() + e.ToString(); 
                logger.Debug(m_funcname, "{0}", trace1);
            }
            return false;
        }


        /// <summary>
        /// Same placement steps as CloneAndReConfigVM_Task, but the config spec is left empty, so
        /// no hardware changes are requested. Unlike that method, it does not write the source
        /// reference into vmInfo.moRef, and a missing source VM records no message.
        /// </summary>
        public bool CloneVM_Task(ref SVMInfoLib vmInfo, String srcVmName, String srcVmGuid, out ManagedObjectReference taskMoRef)
        {

            String m_funcname = "CloneVM_Task";

            bool retVal = false;
            taskMoRef = null;
            try
            {
                ManagedObjectReference vmMoRef = vmUtils._GetMorefFromVMName(srcVmName, srcVmGuid);
                if (vmMoRef == null)
                {
                    logger.Error(m_funcname, "Unable to find source VM Name:[{0}], Guid[{1}]", srcVmName, srcVmGuid);
                    return false;
                }

                ManagedObjectReference vmFolderMoRef = new ManagedObjectReference();
                VirtualMachineSummary vmSummary = new VirtualMachineSummary();
                VirtualMachineConfigInfo vmConfigInfo = new VirtualMachineConfigInfo();
                VirtualMachineRuntimeInfo vmRuntimeInfo = new VirtualMachineRuntimeInfo();

                if (!vmUtils.GetVMProps(vmMoRef, ref srcVmName, ref vmFolderMoRef, ref vmSummary, ref vmConfigInfo, ref vmRuntimeInfo))
                {
                    logger.Error(m_funcname, "Can't get VM properties for source VM Name:[{0}], Guid[{1}]", srcVmName, srcVmGuid);
                    return false;
                }


                vmFolderMoRef = vmRuntimeInfo.host;
                ManagedObjectReference hostMorethefVM = null;
                ManagedObjectReference resPoolMoRef = null;
                ManagedObjectReference datastorefolder = null;
                ManagedObjectReference vmFolderMoref = null;

                VirtualMachineCloneSpec vmCloneSpec = new VirtualMachineCloneSpec();
                VirtualMachineRelocateSpec vmRelocSpec = new VirtualMachineRelocateSpec();
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();


                if (!FindCreateVirtualMachineObjects(vmInfo.hostName, vmInfo.strResourcePoolPath, vmInfo.strInventoryPath, out hostMorethefVM, out datastorefolder, out resPoolMoRef, out vmFolderMoref, out retVal))
                {
                    return false;
                }

                vmRelocSpec.pool = resPoolMoRef;
                vmRelocSpec.host = hostMorethefVM;
                vmRelocSpec.datastore = null;

                if (!String.IsNullOrEmpty(vmInfo.strDataStoreName))
                {
                    ManagedObjectReference[] datastores = (ManagedObjectReference[])vmUtils._GetPropFromMoref(hostMorethefVM, "datastore");
                    for (int counter = 0; counter < datastores.Length; counter++)
                    {
                        if (((DatastoreInfo)vmUtils._GetPropFromMoref(datastores[counter], "info")).name == vmInfo.strDataStoreName)
                        {
                            vmRelocSpec.datastore = datastores[counter];
                            break;
                        }
                    }

                }

                vmCloneSpec.location = vmRelocSpec;
                vmCloneSpec.powerOn = false;
                vmCloneSpec.template = false;
                vmCloneSpec.config = vmConfigSpec;
                
                taskMoRef = _mconnection.Service.CloneVM_Task(vmMoRef, vmFolderMoref, vmInfo.strName, vmCloneSpec);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception e)
            {
                string trace1 = "CloneVM_Task failed!" + e.GetType().ToString() + e.ToString();
                logger.Error(m_funcname, "{0}", trace1);
                // Unlike most methods here, the full exception text including its type and stack
                // is stored as the last error, not just e.Message.
                m_lastErrorString = trace1;
                return false;
            }

            return false;
        }
        /// <summary>
        /// Blocking clone; returns true only when WaitForTask reports "success". Unlike
        /// CloneAndReConfigVM, it does not read back the new VM's UUID. All failures are logged at
        /// debug level only.
        /// </summary>
        public bool CloneVM(ref SVMInfoLib vmInfo, String srcVmName, string srcVmGuid)
        {
            String m_funcname = "CloneVM";

            bool retVal = false;
            ManagedObjectReference taskMoRef = null;
            try
            {
                retVal = CloneVM_Task(ref vmInfo, srcVmName, srcVmGuid, out taskMoRef);
                if (retVal && taskMoRef != null)
                {
                    string status = vmUtils.WaitForTask(taskMoRef);
                    if (status.Equals("success"))
                    {
                        logger.Debug(m_funcname, "Clone VM Successful!");
                        return true;
                    }
                    logger.Debug(m_funcname, "Clone VM Failed!");
                }
                else
                {
                    logger.Debug(m_funcname, "Clone VM Failed!");
                }
            }
            catch (Exception e)
            {
                string trace1 = "CloneVM_Task failed!" + e.GetType().ToString() + e.ToString();
                logger.Debug(m_funcname, "{0}", trace1);
            }
            return false;
        }

        /// <summary>
        /// Starts a power-on and clears the last error first. A VM that is already powered on
        /// returns true with taskRef still null, which PowerOnVM treats as "nothing to do". Any
        /// other power state, such as suspended, goes through a power-on call. The VM lookup runs
        /// outside the try, so exceptions thrown by it reach the caller.
        /// </summary>
        public bool PowerOnVM_Task(String strVMName, String strVMGuid, out ManagedObjectReference taskRef)
        {
            String m_funcname = "PowerOnVM_Task";

            ManagedObjectReference vmMoRef = null;
            taskRef = null;
            m_lastErrorString = "";

            vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoRef == null)
            {
                logger.Error(m_funcname, "Could not find VM {0} {1} for PowerOn", strVMName, strVMGuid);
                return false;
            }
            try
            {
                int powerOnAllVM = 0;
                CVPIWrapper cvpi = new CVPIWrapper();
                // powerOnAllVM starts at 0 and is passed by ref, so it stays 0 unless the registry
                // read writes it. The whole int range is given as the allowed bounds.
                cvpi.getRegistryValue("nUsePowerOnMultiVM", ref powerOnAllVM, int.MinValue, int.MaxValue);

                VirtualMachineSummary vmSummary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoRef, "summary");

                if (vmSummary.runtime.powerState == VirtualMachinePowerState.poweredOn)
                {
                    return true;
                }

                // Only the exact value 1 selects the multi-VM call, made on the VM's datacenter
                // with a one-element list. Any other value uses the single-VM call with no host
                // argument.
                if (powerOnAllVM == 1)
                {
                    logger.Debug(m_funcname, "Registry key to Use PowerOnMultiVM is set");
                    ManagedObjectReference datacenterMoref = vmUtils.GetDatacenterMorefFromVMMoref(vmMoRef);
                    List<ManagedObjectReference> vmMorefs = new List<ManagedObjectReference>();

                    vmMorefs.Add(vmMoRef);
                    taskRef = _mconnection.Service.PowerOnMultiVM_Task(datacenterMoref, vmMorefs.ToArray(), null);
                }
                else
                {
                    taskRef = _mconnection.Service.PowerOnVM_Task(vmMoRef, null);
                }

                if (taskRef != null)
                    return true;
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception during PowerOnVM_Task {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Blocking power-on. True with a null task means the VM was already on. A non-"success"
        /// status string from WaitForTask becomes the last error. When PowerOnVM_Task fails, its
        /// own message, or "" if the VM was not found, is what remains.
        /// </summary>
        public bool PowerOnVM(String strVMName, String strVMGuid)
        {
            string m_funcname = "PowerOnVM";
            ManagedObjectReference taskMoRef=null;
            
            m_lastErrorString = "";
            
            try
            {                
                bool retVal = PowerOnVM_Task(strVMName, strVMGuid, out taskMoRef);
                if (retVal)
                {
                    if (taskMoRef == null)
                    {
                        logger.Debug(m_funcname, "VM is already powered on!");
                        return true;
                    }

                    string status = vmUtils.WaitForTask(taskMoRef);                        
                    if (status.Equals("success"))
                    {
                        logger.Debug(m_funcname, "Power ON VM Successful!");
                        return true;
                    }
                    else
                    {
                        m_lastErrorString = status;
                        logger.Debug(m_funcname, "Power ON VM Failed! - {0}", status);
                    }
                }
            }
            catch (Exception e)
            {                
                logger.Error(m_funcname, "Exception during PowerOnVM_Task {0}", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Requests a guest OS shutdown and returns true as soon as the request is accepted,
        /// without waiting for the VM to reach poweredOff. An already-off VM returns true at once.
        /// When tools are not installed, it falls back to a hard PowerOffVM. Any other tools status
        /// still attempts the guest shutdown. Only the ShutdownGuest call is inside the try; lookup
        /// and summary reads can throw to the caller.
        /// </summary>
        public bool ShutdownVM(String strVMName, string strVMGuid)
        {
            String m_funcname = "ShutdownVM";
            m_lastErrorString = "";

            ManagedObjectReference vmMoRef=null;

            vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);

            if (vmMoRef == null)
            {
                logger.Error(m_funcname, "Could not find VM {0} {1} for Shutdown", strVMName, strVMGuid);
                return false;
            }

            VirtualMachineSummary vmSummary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoRef, "summary");

            if (vmSummary.runtime.powerState == VirtualMachinePowerState.poweredOff)
            {
                return true;
            }

            if (vmSummary.guest.toolsStatus == VirtualMachineToolsStatus.toolsNotInstalled)
            {
                return PowerOffVM(strVMName, strVMGuid);
            }

            try
            {                
                _mconnection.Service.ShutdownGuest(vmMoRef);
                return true ;
            }
            catch (Exception e)
            {
                string trace1 = "ShutdownGuest failed!" + e.GetType().ToString() + e.ToString();
                // The full exception text, not just its message, becomes the last error.
                m_lastErrorString = e.ToString(); 
                logger.Debug(m_funcname, "{0}", trace1);
            }

            return false;
        }

        /// <summary>
        /// Starts a power-off and clears the last error first. An already-off VM returns true with
        /// taskRef null. The summary read happens outside the try, so a failure there propagates
        /// unless the caller catches it, as PowerOffVM does.
        /// </summary>
        public bool PowerOffVM_Task(String strVMName, String strVMGuid, out ManagedObjectReference taskRef)
        {
            String m_funcname = "PowerOffVM_Task";

            ManagedObjectReference vmMoRef = null;

            m_lastErrorString = "";
            taskRef = null;
            vmMoRef = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoRef == null)
            {
                logger.Error(m_funcname, "Could not find VM {0} {1} for PowerOff", strVMName, strVMGuid);
                return false;
            }

            VirtualMachineSummary vmSummary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoRef, "summary");

            if (vmSummary.runtime.powerState == VirtualMachinePowerState.poweredOff)
            {
                return true;
            }

            try
            {
                taskRef = _mconnection.Service.PowerOffVM_Task(vmMoRef);
                if (taskRef != null)
                    return true;
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception during PowerOffVM_Task {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Blocking power-off. A null task after success means the VM was already off. A failed
        /// task's status string becomes the last error, and exceptions from PowerOffVM_Task are
        /// caught here and their message recorded.
        /// </summary>
        public bool PowerOffVM(String strVMName, String strVMGuid)
        {
            String m_funcname = "PowerOffVM";

            bool retVal = false;
            ManagedObjectReference taskMoRef = null;

            m_lastErrorString = "";

            try
            {
                
                retVal = PowerOffVM_Task(strVMName, strVMGuid, out taskMoRef);
                if (retVal)
                {
                    if (taskMoRef == null)
                    {
                        logger.Debug(m_funcname, "VM is already powered off!");
                        return true;
                    }

                    string status = vmUtils.WaitForTask(taskMoRef);
                    if (status.Equals("success"))
                    {
                        logger.Debug(m_funcname, "Power Off VM Successful!");
                        return true;
                    }
                    else
                    {
                        m_lastErrorString = status;
                        logger.Debug(m_funcname, "Power Off VM Failed!");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception during PowerOffVM {0}", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Starts guest customization. vmInfo.moRef is looked up from name and UUID only when it is
        /// null and a non-empty UUID is given; an existing moRef is used as is. The customization
        /// spec, including the admin password, is built by VMUtils, and a nonzero status returns
        /// false without a message.
        /// </summary>
        public bool CustomizeVM_Task(ref SVMInfoLib vmInfo, String strAdminPass, out ManagedObjectReference taskMoRef)
        {
            String m_funcname = "CustomizeVM_Task";

            taskMoRef = null;
            if (vmInfo.moRef == null && vmInfo.strUuid != null && vmInfo.strUuid != "")
            {
                // Because vmInfo is by ref, a looked-up reference stays in the caller's vmInfo for
                // later calls.
                vmInfo.moRef = vmUtils._GetMorefFromVMName(vmInfo.strName, vmInfo.strUuid);
            }
            try
            {
                CustomizationSpec customizeSpec = new CustomizationSpec();
                int status = vmUtils.BuildCustomizationSpec(ref vmInfo, strAdminPass, ref customizeSpec);
                if (status != 0)
                    return false;
                taskMoRef = _mconnection.Service.CustomizeVM_Task(vmInfo.moRef, customizeSpec);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception during CustomizeVM_Task {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Blocking customization. A non-"success" status string becomes the last error and is
        /// logged as an error; a failure while starting the task leaves whatever CustomizeVM_Task
        /// recorded.
        /// </summary>
        public bool CustomizeVM(ref SVMInfoLib vmInfo, String strAdminPass)
        {
            String m_funcname = "CustomizeVM";

            bool retVal = false;
            ManagedObjectReference taskMoRef = null;

            retVal = CustomizeVM_Task(ref vmInfo, strAdminPass, out taskMoRef);
            if (retVal && taskMoRef != null)
            {
                string status = vmUtils.WaitForTask(taskMoRef);
                if (status.Equals("success"))
                {
                    logger.Debug(m_funcname, "Customize VM Successful!");
                    return true;
                }
                m_lastErrorString = status;
                logger.Error(m_funcname, "Customize VM Failed! - {0}", status);
            }
            return false;
        }

        /// <summary>
        /// Starts a hardware reconfiguration toward vmInfo. The VM is resolved the same way as in
        /// CustomizeVM_Task, but a still-null moRef returns false here. The current config,
        /// including firmware, is described in _vmInfo so BuildDeviceConfigSpec can build the spec.
        /// No datastore is passed, and the VM's own host is given. The host and config reads run
        /// before the try.
        /// </summary>
        public bool ReconfigVM_Task(ref SVMInfoLib vmInfo, out ManagedObjectReference taskMoRef)
        {
            String m_funcname = "ReconfigVM_Task";

            VirtualMachineConfigInfo vmConfig = new VirtualMachineConfigInfo();
            SVMInfoLib _vmInfo = vmUtils.new_SVMInfoLib();
            taskMoRef = null;
            m_lastErrorString = "";

            if (vmInfo.moRef == null && vmInfo.strUuid != null && vmInfo.strUuid != "")
            {
                vmInfo.moRef = vmUtils._GetMorefFromVMName(vmInfo.strName, vmInfo.strUuid);
            }
            if (vmInfo.moRef == null)
                return false;
            ManagedObjectReference hostMoRef = vmUtils.GetHostMorefFromVMMoref(vmInfo.moRef);
            
            // Fails when the config cannot be read; the null check covers GetVMConfig leaving the
            // ref argument null.
            if (!vmUtils.GetVMConfig(vmInfo.moRef, ref vmConfig)  || vmConfig == null)
            {
                logger.Error(m_funcname, "Unable to get VM configuration for VM MoRef [{0}]", vmInfo.moRef == null ? "" : vmInfo.moRef.ToString());
                return false;
            }

            vmUtils.GetVMHardwareInfoArr(vmConfig.name, ref _vmInfo, vmConfig.hardware);
            _vmInfo.memorySizeInMB = vmConfig.hardware.memoryMB;
            _vmInfo.numDisks = _vmInfo.diskList.Count;
            _vmInfo.numOfCPU = vmConfig.hardware.numCPU;
            _vmInfo.numEthernetCards = _vmInfo.networkCards.Count;
            _vmInfo.strFirmware = vmConfig.firmware;

            try
            {
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                int status = vmUtils.BuildDeviceConfigSpec(ref vmInfo, ref _vmInfo, ref vmConfig, ref vmConfigSpec, null, hostMoRef);
                if (status != 0)
                    return false;

                taskMoRef = _mconnection.Service.ReconfigVM_Task(vmInfo.moRef, vmConfigSpec);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception e)
            {
                // Exceptions are only debug-logged, so the last error stays "" from the reset on
                // entry.
                string trace1 = "ReconfigVM_Task failed!" + e.GetType().ToString() + e.ToString();
                logger.Debug(m_funcname, "{0}", trace1);
                return false;
            }
            return false;
        }
        /// <summary>
        /// Blocking reconfiguration; a non-"success" status string becomes the last error.
        /// </summary>
        public bool ReconfigVM(ref SVMInfoLib vmInfo)
        {
            String m_funcname = "ReconfigVM";

            bool retVal = false;
            ManagedObjectReference taskMoRef = null;

            retVal = ReconfigVM_Task(ref vmInfo, out taskMoRef);
            if (retVal && taskMoRef != null)
            {
                string status = vmUtils.WaitForTask(taskMoRef);
                if (status.Equals("success"))
                {
                    logger.Debug(m_funcname, "ReconfigVM Successful!");
                    return true;
                }
                m_lastErrorString = status;
                logger.Debug(m_funcname, "Reconfig VM Failed! - {0}", status);
            }

            return false;
        }
        /// <summary>
        /// Changes only the BIOS UUID, instance UUID and annotation of an already resolved VM, and
        /// waits for the task itself. Each value goes into the spec only when non-null, non-empty
        /// and, for the UUIDs, not equal to Guid.Empty's string form. If all three are skipped, an
        /// empty spec is still submitted. Failures are logged but never written to
        /// m_lastErrorString.
        /// </summary>
        public bool ReconfigVM(ManagedObjectReference vmMoref, string strNewUuid, string strNewInstanceUuid, string strAnnotation)
        {
            String m_funcname = "ReconfigVM";

            if (vmMoref == null)
            {
                logger.Error(m_funcname, "ReconfigVM failed : vmMoref is null.");
                return false;
            }

            try
            {
                ManagedObjectReference taskMoRef;
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();

                if (strNewUuid != null && strNewUuid.Length > 0 && strNewUuid != Guid.Empty.ToString())
                    vmConfigSpec.uuid = strNewUuid;
                if (strNewInstanceUuid != null && strNewInstanceUuid.Length > 0 && strNewInstanceUuid != Guid.Empty.ToString())
                    vmConfigSpec.instanceUuid = strNewInstanceUuid;
                if (strAnnotation != null && strAnnotation.Length > 0)
                    vmConfigSpec.annotation = strAnnotation;

                // Logged at error level on the normal path; the instance UUID shown is null when
                // it was skipped above.
                logger.Error(m_funcname, "ReconfigVM with instance UUID:[{0}] for VM Moref:[{1}]", vmConfigSpec.instanceUuid, vmMoref.Value.ToString());
                              
                taskMoRef = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                // Waits synchronously, so this overload has no separate task-starting variant and
                // returns only after the server finishes.
                string taskStatus = vmUtils.WaitForTask(taskMoRef);
                if (taskStatus.Equals("success"))
                {
                    return true;
                }
                logger.Error(m_funcname, "ReconfigVM_Task failed {0}", taskStatus);
                
            }
            catch (Exception e)
            {
                logger.Error(m_funcname, "Exception - {0}", e.ToString());
                return false;
            }
            return false;

        }
    }
}
