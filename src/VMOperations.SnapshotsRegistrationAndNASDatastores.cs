/*
 * Adds the snapshot, change-tracking, VM registration, storage rescan and NFS datastore operations
 * of the VMOperations class. Each public method resolves a VM, host or datastore to a managed
 * object reference through vmUtils, issues a call on _mconnection.Service, waits for the returned
 * task where there is one, and maps the outcome to a VixConstants code. Details go to logger, and
 * several methods also leave a message in m_lastErrorString for the caller. The convenience
 * overloads (by name, by host name, by mount info) resolve their inputs and then hand off to one
 * worker. The worker CreateNASDatastore retries creation and uses VerifyNASDatastoreForNFSShare
 * when the server reports that the datastore already exists.
 */
using System;
using System.Linq;
using System.Threading;
using Vim25Api;
using CVVSWrapperLibManaged;
using System.Net;
using System.Diagnostics;

using System.Web.Services.Protocols;


namespace VISDKWrapper
{
    public partial class VMOperations
    {
        /// <summary>
        /// Turns the raw snapshot id into a VirtualMachineSnapshot reference and passes it to the
        /// reference-based RemoveSnapshot_Task overload. taskMoref stays null unless that overload
        /// sets it. A failed reference build or a false result from the overload yields VIX_FALSE.
        /// An exception yields VIX_FALSE with the exception text in m_lastErrorString.
        /// </summary>
        public int RemoveSnapshot_Task(string strVMName, string strVMGUID, string strSnapshotMoRef, out ManagedObjectReference taskMoref)
        {
            string FUNCTION_NAME = "RemoveSnapshot_Task";

            taskMoref = null;

            m_lastErrorString = "";

            int retVal = VixConstants.VIX_TRUE;

            ManagedObjectReference snapshotMoRef = null;

            
            try
            {
                // The string holds only the object id, so the managed type must be supplied here
                // for the server to resolve it.
                snapshotMoRef = vmUtils.CreateMoref(strSnapshotMoRef, "VirtualMachineSnapshot");
                if (snapshotMoRef == null)
                {
                    m_lastErrorString = "Failed to prepare Snapshot Moref for [" + strVMName + "] [" + strVMGUID + "] [" + strSnapshotMoRef + "]";
                    logger.Debug(FUNCTION_NAME, "{0}", m_lastErrorString);
                    return VixConstants.VIX_FALSE;
                }

                // The false argument and the filling of taskMoref belong to the overload; this
                // method only converts its bool result into a Vix code.
                if (!RemoveSnapshot_Task(snapshotMoRef, false, out taskMoref))
                {
                    return VixConstants.VIX_FALSE;
                }
                
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while removing Snapshot {0} from VM {1} - {2}", strSnapshotMoRef, strVMName, ex.ToString());
                m_lastErrorString = ex.ToString();
                retVal = VixConstants.VIX_FALSE;
            }
            return retVal;
        }
        /// <summary>
        /// The public removal wrappers differ only in the snapshot name they target: SNAPSHOT_NAME
        /// here, REPLICATION_SNAPSHOT_NAME in the one below.
        /// </summary>
        public int RemoveSnapshots(string strVMName, string strVMGuid, bool bDeleteAll)
        {
            return RemoveSnapshotsBySnapName(strVMName, strVMGuid, bDeleteAll, SNAPSHOT_NAME);
        }
        public int RemoveReplicationSnapshots(string strVMName, string strVMGuid, bool bDeleteAll)
        {
            return RemoveSnapshotsBySnapName(strVMName, strVMGuid, bDeleteAll, REPLICATION_SNAPSHOT_NAME);
        }

        /// <summary>
        /// Looks up the VM, reads its "snapshot" property and hands the root snapshot list to the
        /// tree-walking RemoveSnapshots overload. An unknown VM or an exception yields VIX_FALSE. A
        /// VM with no snapshots succeeds without any call.
        /// </summary>
        private int RemoveSnapshotsBySnapName(string strVMName, string strVMGuid, bool bDeleteAll, string strSnapshotName)
        {
            string FUNCTION_NAME = "RemoveSnapshotsBySnapName";

            ManagedObjectReference vmMoref = null;

            int retVal = VixConstants.VIX_FALSE;
            try
            {
                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    return retVal;
                }

                // The property comes back null when the VM has no snapshots, which is why the null
                // case below falls straight through to success.
                VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");

                if (snapInfo != null)
                {
                    // DateTime.MinValue is the date argument for a removal that uses no age
                    // cutoff; RemoveOldSnapshots passes a real cutoff in the same position. The
                    // empty string and bDeleteAll are forwarded unchanged.
                    if (RemoveSnapshots(strVMName, snapInfo.rootSnapshotList, strSnapshotName, "", DateTime.MinValue, bDeleteAll) == VixConstants.VIX_FALSE)
                        return VixConstants.VIX_FALSE;
                }

                retVal = VixConstants.VIX_SUCCESS;
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while removing Snapshots from VM {0} - {1}", strVMName, ex.ToString());
            }
            return retVal;
        }
        /// <summary>
        /// Removes backup snapshots older than the given number of hours. The cutoff is measured
        /// against the server clock, and bDeleteAll is always false here.
        /// </summary>
        public int RemoveOldSnapshots(string strVMName, string strVMGuid, int hours)
        {
            string FUNCTION_NAME = "RemoveOldSnapshots";

            ManagedObjectReference vmMoref = null;

            int retVal = VixConstants.VIX_FALSE;

            DateTime BindTime;
            try
            {
                // Server time is used so the cutoff does not depend on the local clock. With hours
                // = 24 and a server time of 10:00, BindTime becomes 10:00 on the previous day.
                BindTime = _mconnection.GetCurrentServerTime();
                BindTime = BindTime.Subtract(TimeSpan.FromHours(hours));

                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    return retVal;
                }

                VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");

                if (snapInfo != null)
                {
                    // The removal result is not checked, so once the VM is found and no exception
                    // occurs the method returns VIX_SUCCESS.
                    RemoveSnapshots(strVMName, snapInfo.rootSnapshotList, SNAPSHOT_NAME, "", BindTime, false);
                }

                retVal = VixConstants.VIX_SUCCESS;
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while removing Snapshots from VM {0} - {1}", strVMName, ex.ToString());
            }
            return retVal;
        }
        /// <summary>
        /// Counts, depth first, the snapshots in the subtree whose name equals snapshotName, adding
        /// to the caller's count. Children are visited before their parent. A false result from any
        /// recursive call stops the walk and propagates upward. For example, a root named
        /// SNAPSHOT_NAME with one child named otherwise and one child named SNAPSHOT_NAME adds 2.
        /// </summary>
        private bool CountSnapshots(string strVMName, VirtualMachineSnapshotTree[] snapTreeRoot, string snapshotName, ref int count)
        {
            foreach (VirtualMachineSnapshotTree snapTree in snapTreeRoot)
            {
                if (snapTree.childSnapshotList != null)
                {
                    if (!CountSnapshots(strVMName, snapTree.childSnapshotList, snapshotName, ref count))
                        return false;
                }
                // A null or empty name counts every snapshot in the tree.
                if (string.IsNullOrEmpty(snapshotName) || snapTree.name == snapshotName)
                {
                    count++;
                }

            }
            return true;
        }
        /// <summary>
        /// Reports, through count, how many snapshots named SNAPSHOT_NAME the VM has in its whole
        /// tree. It returns false when the VM cannot be found, the walk fails or an exception
        /// occurs.
        /// </summary>
        public bool CountBackupSnapshots(string strVMName, string strVMGuid, out int count)
        {
            string FUNCTION_NAME = "CountBackupSnapshots";
            // The out value is reset first, so callers read 0 on every failure path and when no
            // snapshots exist.
            count = 0;

            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(FUNCTION_NAME, "Could not find VM {0} {1}", strVMName, strVMGuid);
                    return false;
                }

                VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");

                // A VM without snapshots has a null snapshot property; the method then returns
                // true with count 0.
                if (snapInfo != null)
                {
                    if (!CountSnapshots(strVMName, snapInfo.rootSnapshotList, SNAPSHOT_NAME, ref count))
                        return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while counting Snapshots from VM {0} - {1}", strVMName, ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same flow as CountBackupSnapshots, but only snapshots named REPLICATION_SNAPSHOT_NAME
        /// are counted.
        /// </summary>
        public bool CountReplicationSnapshots(string strVMName, string strVMGuid, out int count)
        {
            string FUNCTION_NAME = "CountReplicationSnapshots";
            count = 0;

            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(FUNCTION_NAME, "Could not find VM {0} {1}", strVMName, strVMGuid);
                    return false;
                }

                VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");

                if (snapInfo != null)
                {
                    if (!CountSnapshots(strVMName, snapInfo.rootSnapshotList, REPLICATION_SNAPSHOT_NAME, ref count))
                        return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while counting Snapshots from VM {0} - {1}", strVMName, ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reverts the VM to whatever snapshot the server marks as current, waiting for the task to
        /// finish. Only a finished task reporting "success" gives VIX_TRUE. A missing VM, a missing
        /// current snapshot or a failed task give VIX_FALSE.
        /// </summary>
        public int RevertToCurrentSnapshot(string strVMName, string strVMGuid)
        {
            string FUNCTION_NAME = "RevertToSnapshot";

            ManagedObjectReference task = null;
            ManagedObjectReference vmMoref = null;
            int retVal = VixConstants.VIX_FALSE;

            // These lookups sit outside the try block, so exceptions from them reach the caller
            // instead of becoming VIX_FALSE.
            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                return retVal;
            }

            VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");
            // Either null means there is nothing to revert to, so the method stops before any task
            // is started.
            if (snapInfo == null || snapInfo.currentSnapshot == null)
            {
                logger.Debug(FUNCTION_NAME, "No current snapshot exists for VM {0}", strVMName);
                return VixConstants.VIX_FALSE;
            }
            logger.Debug(FUNCTION_NAME, "Reverting Current Snapshot {0} for VM {1}", snapInfo.currentSnapshot.Value, strVMName);
            try
            {
                task = _mconnection.Service.RevertToCurrentSnapshot_Task(vmMoref, null, false, false);
                // WaitForTask yields the final task state as text; any value other than "success"
                // is logged with that text.
                string strResult = vmUtils.WaitForTask(task);
                if (strResult.Equals("success"))
                {
                    logger.DebugLvl(FUNCTION_NAME, 2, "Successfully reverted Snapshot for VM {0}", strVMName);
                    retVal = VixConstants.VIX_TRUE;
                }
                else
                {
                    logger.Error(FUNCTION_NAME, "Failed to revert Snapshot for VM {0} - {1}", strVMName, strResult);
                }
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while reverting Snapshot for VM {0} - {1}", strVMName, ex.ToString());
            }
            return retVal;
        }
        /// <summary>
        /// Turns on changed block tracking for the VM, but only when it has no snapshots. A VM that
        /// already has tracking enabled succeeds without a reconfigure. A null configuration, a
        /// failed task or an exception leaves VIX_FALSE.
        /// </summary>
        public int SetChangeTrackingEnabled(string strVMName, string strVMGUID)
        {
            string FUNCTION_NAME = "SetChangeTrackingEnabled";

            ManagedObjectReference task = null;
            ManagedObjectReference vmMoref = null;
            int retVal = VixConstants.VIX_FALSE;

            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);

            try
            {
                // A non-null snapshot property means at least one snapshot exists, and the method
                // refuses with a message in m_lastErrorString.
                VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");
                if (snapInfo != null)
                {
                    logger.Error(FUNCTION_NAME, "Change tracking cannot be enabled on VM {0} because there are snapshots present", strVMName);
                    m_lastErrorString = "Change tracking cannot be enabled when snapshots are present";
                    return VixConstants.VIX_FALSE;
                }

                VirtualMachineConfigInfo configInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
                if (configInfo != null)
                {
                    if (configInfo.changeTrackingEnabled == false)
                    {
                        VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
                        configSpec.changeTrackingEnabled = true;
                        // The XML-serialized proxy sends an optional value-type field only when
                        // its Specified flag is set; without it the reconfigure would carry no
                        // tracking setting.
                        configSpec.changeTrackingEnabledSpecified = true;

                        task = _mconnection.Service.ReconfigVM_Task(vmMoref, configSpec);
                        string strResult = vmUtils.WaitForTask(task);
                        if (strResult.Equals("success"))
                        {
                            retVal = VixConstants.VIX_SUCCESS;
                        }
                        else
                        {
                            logger.Error(FUNCTION_NAME, "Failed to enable change tracking on VM {0} - {1}", strVMName, strResult);
                        }
                    }
                    else
                    {
                        // Already enabled counts as success, so repeated calls are harmless.
                        retVal = VixConstants.VIX_SUCCESS;
                    }


                }
            }
            catch (Exception e)
            {
                logger.Error(FUNCTION_NAME, "Exception while enabling change tracking on VM {0} - {1}", strVMName, e.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Mirror of SetChangeTrackingEnabled that turns tracking off. It has no snapshot check,
        /// and a VM whose tracking is already off succeeds without a task.
        /// </summary>
        public int SetChangeTrackingDisabled(string strVMName, string strVMGUID)
        {
            string FUNCTION_NAME = "SetChangeTrackingDisabled";

            ManagedObjectReference task = null;
            ManagedObjectReference vmMoref = null;
            int retVal = VixConstants.VIX_FALSE;


            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);

            try
            {
                VirtualMachineConfigInfo configInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
                if (configInfo != null)
                {
                    if (configInfo.changeTrackingEnabled)
                    {
                        VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
                        configSpec.changeTrackingEnabled = false;
                        configSpec.changeTrackingEnabledSpecified = true;

                        task = _mconnection.Service.ReconfigVM_Task(vmMoref, configSpec);
                        string strResult = vmUtils.WaitForTask(task);
                        if (strResult.Equals("success"))
                        {
                            retVal = VixConstants.VIX_SUCCESS;
                        }
                        else
                        {
                            logger.Error(FUNCTION_NAME, "Failed to disable change tracking on VM {0} - {1}", strVMName, strResult);
                        }
                    }
                    else
                    {
                        retVal = VixConstants.VIX_SUCCESS;
                    }


                }
            }
            catch (Exception e)
            {
                logger.Error(FUNCTION_NAME, "Exception while disabling change tracking on VM {0} - {1}", strVMName, e.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Sets change tracking to Flag with one reconfigure task, or does nothing when the VM
        /// already matches. It has no snapshot check. A failed task is not logged; it only leaves
        /// VIX_FALSE, and exceptions are logged through logger.error.
        /// </summary>
        public int ConfigureChangeTracking(string strVMName, string strVMGUID, bool Flag)
        {
            ManagedObjectReference task = null;
            ManagedObjectReference vmMoref = null;
            int retVal = VixConstants.VIX_FALSE;


            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);

            try
            {
                VirtualMachineConfigInfo configInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
                if (configInfo != null)
                {
                    // Matching state is reported as success without contacting the server again.
                    if (configInfo.changeTrackingEnabled == Flag)
                        retVal = VixConstants.VIX_SUCCESS;
                    else
                    {
                        VirtualMachineConfigSpec configSpec = new VirtualMachineConfigSpec();
                        configSpec.changeTrackingEnabled = Flag;
                        configSpec.changeTrackingEnabledSpecified = true;

                        task = _mconnection.Service.ReconfigVM_Task(vmMoref, configSpec);
                        string strResult = vmUtils.WaitForTask(task);
                        if (strResult.Equals("success"))
                            retVal = VixConstants.VIX_SUCCESS;
                    }
                }
            }
            catch (Exception e)
            {
                logger.error("exception - {0}", e.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Resolves the host name and the optional resource pool and folder names to references,
        /// then registers through the reference-based overload.
        /// </summary>
        public int RegisterVM(string hostName, string VMXName, string strVMName, string strResourcePool, string strVMFolder, out ManagedObjectReference vmMoref)
        {
            ManagedObjectReference hostMoref;
            ManagedObjectReference hostChildMoref;
            ManagedObjectReference resPool;
            ManagedObjectReference vmFolder;
            bool standalone;
            vmMoref = null;
            // A failed lookup stops here, so the overload below is only reached with a compute
            // resource, a pool and a folder.
            if (!FindCreateVirtualMachineObjects(hostName, strResourcePool, strVMFolder, out hostMoref, out hostChildMoref, out resPool, out vmFolder, out standalone))
            {
                return VixConstants.VIX_FALSE;
            }
            return RegisterVM(hostMoref, VMXName, strVMName, resPool, vmFolder, out vmMoref);

        }
        /// <summary>
        /// Registers the VM configuration file on the host. It first checks that the host and the
        /// file's datastore are connected. A null pool or folder is filled with the host's default.
        /// A VM that is already registered counts as success, and its existing reference is
        /// returned in vmMoref.
        /// </summary>
        public int RegisterVM(ManagedObjectReference hostMoref, string VMXName, string strVMName, ManagedObjectReference rpMoref, ManagedObjectReference vmFolderMoref, out ManagedObjectReference vmMoref)
        {
            string FUNCTION_NAME = "RegisterVirtualMachine_Task";

            int retVal = VixConstants.VIX_FALSE;

            ManagedObjectReference task = null;

            bool isTemplate = false;

            vmMoref = null;

            logger.Debug(FUNCTION_NAME, "RegisterVM_Task start>>");

            try
            {

                // The host check runs first so a disconnected host fails with a clear message in
                // m_lastErrorString before any datastore lookup.
                bool bConnected = vmUtils.IsHostConnected(hostMoref);
                if (bConnected == false)
                {
                    logger.Debug(FUNCTION_NAME, "Host [{0}] is not connected", hostMoref.Value.ToString());
                    m_lastErrorString = "Host is not connected";
                    return VixConstants.VIX_FALSE;
                }
                // The datastore name is taken from the configuration file path and resolved on
                // this host. Registration is refused when that datastore is not connected.
                string strDataStore = vmUtils.GetDatastoreNameFromVMFileName(VMXName);
                ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(strDataStore, "", hostMoref);
                bool bDSConnected = vmUtils.IsDatastoreConnected(dsMoref);
                if (bDSConnected == false)
                {
                    logger.Debug(FUNCTION_NAME, "Datastore [{0}] is not connected", strDataStore.ToString());
                    m_lastErrorString = string.Format("Datastore [{0}] is not connected", strDataStore.ToString());
                    return VixConstants.VIX_FALSE;
                }

                if (rpMoref == null)
                {
                    // With no pool given, the pool defaults to the root resource pool of the
                    // host's parent compute resource.
                    ManagedObjectReference computeResourceMoref = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostMoref, "parent");
                    if (computeResourceMoref != null)
                    {
                        rpMoref = (ManagedObjectReference)vmUtils._GetPropFromMoref(computeResourceMoref, "resourcePool");
                    }
                    if (rpMoref == null)
                    {
                        logger.Error(FUNCTION_NAME, "resource pool for [{0}] could not be locatedvm config", hostMoref.Value);
                        return VixConstants.VIX_FALSE;
                    }
                }

                if (vmFolderMoref == null)
                {

                    ManagedObjectReference datacenterMoref;
                    // With no folder given, the folder defaults to the vmFolder of the datacenter
                    // that contains the host.
                    datacenterMoref = vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
                    if (datacenterMoref != null)
                    {
                        vmFolderMoref = (ManagedObjectReference)vmUtils._GetPropFromMoref(datacenterMoref, "vmFolder");
                    }
                    if (vmFolderMoref == null)
                    {
                        logger.Error(FUNCTION_NAME, "vm folder for [{0}] could not be locatedvm config", hostMoref.Value);
                        return VixConstants.VIX_FALSE;
                    }
                }

                logger.Debug(FUNCTION_NAME, "vm config:{0}", VMXName);

                // A .vmtx file registers as a template. The pool is dropped because template
                // registration goes without a resource pool.
                if (VMXName.Contains(".vmtx"))
                {
                    isTemplate = true;
                    rpMoref = null;
                }

                // A vApp cannot be the target of a plain registration, so a VirtualApp pool
                // registers the VM as a child of that vApp instead.
                if (rpMoref != null && rpMoref.type == "VirtualApp")
                    task = _mconnection.Service.RegisterChildVM_Task(rpMoref, VMXName, strVMName, hostMoref);
                else
                    task = _mconnection.Service.RegisterVM_Task(vmFolderMoref, VMXName, strVMName, isTemplate, rpMoref, hostMoref);


                // The full TaskInfo is needed, not just its state, so that the new VM reference
                // and the fault type can be read.
                TaskInfo tInfo = vmUtils.WaitForTaskInfo(task);
                if (tInfo.state == TaskInfoState.success)
                {
                    logger.Debug(FUNCTION_NAME, "Virtual Machine Registration Successful.");
                    vmMoref = (ManagedObjectReference)tInfo.result;
                    retVal = VixConstants.VIX_SUCCESS;
                }
                else
                {
                    LocalizedMethodFault lfault = tInfo.error;
                    // An AlreadyExists or FileAlreadyExists fault is treated as success when the
                    // VM can be found by name on this host. The empty third argument means no GUID
                    // is used in that lookup.
                    if (lfault.fault.GetType() == typeof(AlreadyExists) || lfault.fault.GetType() == typeof(FileAlreadyExists))
                    {
                        logger.Debug(FUNCTION_NAME, "Virtual Machine {0} is already registered on specified host.", strVMName.ToString());
                        vmMoref = vmUtils._GetMorefFromVMName(hostMoref, strVMName, "");
                        if (vmMoref == null)
                        {
                            logger.Error(FUNCTION_NAME, "Unable to get moref for already registered Virtual Machine Registration");
                            retVal = VixConstants.VIX_FALSE;
                        }
                        else
                        {
                            retVal = VixConstants.VIX_SUCCESS;
                        }
                    }
                    else
                    {
                        logger.Error(FUNCTION_NAME, "Virtual Machine Registration failed [{0}].", lfault.localizedMessage.ToString());
                        retVal = VixConstants.VIX_FALSE;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while registering virtual machine [{0}] - {1}",VMXName,ex.ToString());
                return VixConstants.VIX_FALSE;
            }


            return retVal;
        }
        /// <summary>
        /// Removes the VM from inventory without deleting its files, then drops its entry from the
        /// vmUtils reference cache. The result is VIX_SUCCESS, or VIX_FALSE on any exception.
        /// </summary>
        public int UnregisterVM(ManagedObjectReference vmMoref)
        {
            string FUNCTION_NAME = "UnregisterVM";

            
            int retVal = 0;
            try
            {
                VirtualMachineConfigInfo vmConfig = new VirtualMachineConfigInfo();
                // The instance UUID is read before unregistering, because it keys the cache entry
                // cleared below.
                vmUtils.GetVMConfig(vmMoref, ref vmConfig);
                string guid = vmConfig.instanceUuid;

                _mconnection.Service.UnregisterVM(vmMoref);
                logger.Debug(FUNCTION_NAME, "UnregisterVM() Successful");

                // Clearing the cache keeps later name or GUID lookups from returning a reference
                // to the removed VM.
                vmUtils.ClearVMMorefCache(guid);
                retVal = VixConstants.VIX_SUCCESS;

            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while unregistering virtual machine [{0}] - {1}", vmMoref.Value.ToString(), ex.ToString());
                return VixConstants.VIX_FALSE;
            }


            return retVal;
        }
        /// <summary>
        /// Looks the VM up by name and GUID and unregisters it.
        /// </summary>
        public int UnregisterVM(string VMName, string VMGUID)        
        {
            string FUNCTION_NAME = "UnregisterVM";
            int retVal = 0;
            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(VMName, VMGUID);
                // When the VM is not found, retVal keeps its initial 0 instead of a named
                // VixConstants value.
                if (vmMoref != null)
                    retVal = UnregisterVM(vmMoref);
                else
                    logger.Debug(FUNCTION_NAME, "Could not Find VM to Unregister");
            }
            catch (Exception ex)
            {
                logger.Error(FUNCTION_NAME, "Exception while unregistering virtual machine [{0}] - {1}", VMName, ex.ToString());
                return VixConstants.VIX_FALSE;
            }


            return retVal;
        }

        /// <summary>
        /// Finds the host bus adapter that matches the given adapter description, rescans it, then
        /// rescans VMFS volumes on the host's storage system. No match gives VIX_FALSE. Exceptions
        /// give VIX_FALSE with their message in m_lastErrorString.
        /// </summary>
        public int RescanHBA(ManagedObjectReference hostMoref, SHostStorageAdapterInfoLib adapter)
        {
            string FUNCTION_NAME = "RescanHBA";

            int retVal = VixConstants.VIX_FALSE;

            try
            {
                logger.Debug(FUNCTION_NAME, "Start >>");

                string strHBAUID = "";
                logger.Debug(FUNCTION_NAME, "hba :{0}", adapter.strportWorldWideName.ToString());

                Vim25Api.HostConfigManager hostConfigManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");

                ManagedObjectReference storageSystem = hostConfigManager.storageSystem;

                DynamicProperty[] hbaProps = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.hostBusAdapter");
                // The property request returns a single DynamicProperty whose value is the host's
                // adapter array.
                HostHostBusAdapter[] hba = (HostHostBusAdapter[])hbaProps[0].val;

                // The first match wins. iSCSI adapters match on iSCSI name and Fibre Channel
                // adapters on port WWN, both ignoring case. Adapters of any other type are never
                // considered.
                for (int scsiCount = 0; scsiCount < hba.Length; scsiCount++)
                {
                    if (hba[scsiCount] is HostInternetScsiHba)
                    {
                        HostInternetScsiHba tempAdapter = (HostInternetScsiHba)hba[scsiCount];
                        if (adapter.strIscsiName.Equals((tempAdapter.iScsiName), StringComparison.CurrentCultureIgnoreCase))
                        {
                            strHBAUID = (tempAdapter).device;
                            break;
                        }
                    }
                    else if (hba[scsiCount] is HostFibreChannelHba)
                    {
                        HostFibreChannelHba tempAdapter = (HostFibreChannelHba)hba[scsiCount];
                        // The WWN is stored as a number and compared as lowercase hex without
                        // leading zeros. For example, 0x2100001B32A9F0C1 becomes
                        // "2100001b32a9f0c1", which matches "2100001B32A9F0C1" here.
                        if (adapter.strportWorldWideName.Equals(Convert.ToString(tempAdapter.portWorldWideName, 16), StringComparison.CurrentCultureIgnoreCase))
                        {
                            strHBAUID = (tempAdapter).device;
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(strHBAUID))
                {
                    logger.Error(FUNCTION_NAME, "Unable to find adapter to rescan");
                    return VixConstants.VIX_FALSE;
                }
                logger.Debug(FUNCTION_NAME, "HBA to rescan is :{0}", strHBAUID.ToString());
                // The adapter rescan runs before the VMFS rescan, so volumes on newly visible
                // devices can be picked up.
                _mconnection.Service.RescanHba(storageSystem, strHBAUID);

                _mconnection.Service.RescanVmfs(storageSystem);

                retVal = VixConstants.VIX_SUCCESS;
            }
            catch (Exception ex)
            {
                logger.Debug(FUNCTION_NAME, "Err:{0}", ex.ToString());
                m_lastErrorString = ex.Message;
                retVal = VixConstants.VIX_FALSE;
            }
            return retVal;
        }
        /// <summary>
        /// Rescans every adapter and then the VMFS volumes on the host's storage system. It returns
        /// VIX_SUCCESS when both calls complete, and otherwise logs and returns VIX_FALSE.
        /// </summary>
        public int RescanAll(ManagedObjectReference moref)
        {
            string FUNCTION_NAME = "RescanAll";

            logger.Debug(FUNCTION_NAME, "Start >>");
            int retVal = VixConstants.VIX_FALSE;

            // This lookup sits outside the try block, so its failures reach the caller.
            Vim25Api.HostConfigManager hostConfigManager = (HostConfigManager)vmUtils._GetPropFromMoref(moref, "configManager");
   
            ManagedObjectReference storageSystem = hostConfigManager.storageSystem;

            try
            {
              
                _mconnection.Service.RescanAllHba(storageSystem);
                _mconnection.Service.RescanVmfs(storageSystem);

                retVal = VixConstants.VIX_SUCCESS;
            }
            catch (Exception ex)
            {
                string strErrMsg = "RescanAll Failed with error:" + ex.GetType().ToString() + ex.ToString();
                logger.Debug(FUNCTION_NAME, "{0}", strErrMsg);
            }
            logger.Debug(FUNCTION_NAME, "End >>");
            return retVal;
        }

        /// <summary>
        /// Looks through the host's datastores for an NFS datastore backed by the given server and
        /// share. If the match has another name it is renamed to datastoreName. The first match
        /// decides the result, and VIX_FALSE means no NAS datastore on the host matched.
        /// </summary>
        public int VerifyNASDatastoreForNFSShare(ManagedObjectReference hostmoref, string datastoreName, string nfsServer, string nfsShare)
        {
            int retVal = VixConstants.VIX_FALSE;
            string FUNCTION_NAME = "VerifyNASDatastoreForNFSShare";


            ManagedObjectReference[] dsMorefs =
                    (ManagedObjectReference[])vmUtils._GetPropFromMoref(hostmoref, "datastore");

            for (int i = 0; i < dsMorefs.Length; i++)
            {
                DynamicProperty[] props =
                        vmUtils.getDynamicProarray(dsMorefs[i], "info");
                // Datastores without readable info are skipped rather than failing the search.
                if ((props == null) || (props.Length == 0))
                {
                    continue;
                }

                if (props[0].val is Vim25Api.NasDatastoreInfo)
                {
                    Vim25Api.NasDatastoreInfo DSNasInfo = (Vim25Api.NasDatastoreInfo)props[0].val;
                    Vim25Api.HostNasVolume DSNasVolume = DSNasInfo.nas;
                    // The server must match exactly, but the share path ignores trailing slashes,
                    // so "/exports/vm/" matches "/exports/vm".
                    if (DSNasVolume.remoteHost.Equals(nfsServer) && nfsShare.TrimEnd('/').Equals(DSNasVolume.remotePath.TrimEnd('/')))
                    {
                        // A datastore with the same NFS Server/Share but a different name is renamed
                        if (!DSNasVolume.name.Equals(datastoreName))
                        {
                            logger.Debug(FUNCTION_NAME, "Renaming datastore {0} to {1}", DSNasVolume.name,datastoreName);

                            // The rename result becomes the result of the whole check.
                            retVal = RenameDatastore(dsMorefs[i], datastoreName);
                        }
                        else
                        {
                            logger.Debug(FUNCTION_NAME, "datastore {0} already mounted for NFS Server [{1}] Share [{2}]", DSNasVolume.name, DSNasVolume.remoteHost, DSNasVolume.remotePath);
                            retVal = VixConstants.VIX_SUCCESS;
                        }

                        break;
                    }
                }
            }

      
            return retVal;
        }

        
        /// <summary>
        /// Mounts an NFS share as a datastore on the host. An existing datastore of the same name
        /// ends the call: success when it is accessible, VIX_FALSE when it is not. Creation is
        /// retried after a null result or a PlatformConfigFault when bAllowRetry is set. A timeout,
        /// a duplicate-name fault or an already-exists fault can still end in success when the
        /// datastore is found afterwards.
        /// </summary>
        public int CreateNASDatastore(ManagedObjectReference hostmoref, string datastoreName,string nfsServer, string nfsShare, string strDatastoreType, bool  bAllowRetry)
        {
            string FUNCTION_NAME = "CreateNASDatastore";
            int iCreateRetry = 0;
            int nMaxCreateAttempts = 5;
            int nWaitBetweenAttempts = 1000 ;  //ms
            bool isRetry = true;
            bool bKeepTrying;

            CVPIWrapper cvpiWrapper = new CVPIWrapper();
            // Registry values, when present, replace the defaults of 5 attempts and 1000 ms
            // between them.
            cvpiWrapper.getRegistryValue("nNASDatastoreCreationAttempts", ref nMaxCreateAttempts, Int32.MinValue, Int32.MaxValue);
            cvpiWrapper.getRegistryValue("nWaitTimeForNASDatastoreCreation", ref nWaitBetweenAttempts, Int32.MinValue, Int32.MaxValue);
            logger.DebugLvl(FUNCTION_NAME, 2, "nNASDatastoreCreationAttempts = [{0}] nWaitTimeForNASDatastoreCreation = [{1}]", nMaxCreateAttempts.ToString(), nWaitBetweenAttempts.ToString());

            try
            {

                logger.Debug(FUNCTION_NAME, "dsNfsName: {0}", datastoreName);

                ManagedObjectReference dsMoref = null;
                dsMoref = vmUtils.GetDatastoreMoref(datastoreName, "", hostmoref);

                // Only the name is checked here, not the server or share behind it.
                if (dsMoref != null)
                {
                    DatastoreSummary dsSummaryInfoOld = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary");
                    if (dsSummaryInfoOld.accessible)
                    {
                        logger.Debug(FUNCTION_NAME, "Datastore [{0}] is already present.", datastoreName);
                        return VixConstants.VIX_SUCCESS;
                    }
                    logger.Debug(FUNCTION_NAME, "Datastore is present on ESX server but not in accessible state.");
                    return VixConstants.VIX_FALSE;
                    
                }

                // Make arguments ready for createNasDatastore call

                HostConfigManager configMgr = (HostConfigManager)vmUtils._GetPropFromMoref(hostmoref, "configManager");

                ManagedObjectReference dsMgrRef = configMgr.datastoreSystem;
               
                HostNasVolumeSpec nfsVol = new HostNasVolumeSpec();
                nfsVol.accessMode = "readWrite";
                nfsVol.localPath = datastoreName;

                // An empty or "nfs" type gives plain NFS. Any other type is passed through as
                // given, and the server also goes into remoteHostNames.
                if (strDatastoreType.Length == 0 || strDatastoreType.Equals("nfs", StringComparison.OrdinalIgnoreCase))
                {
                    nfsVol.type = "NFS";
                }
                else
                {
                    nfsVol.type = strDatastoreType;
                    nfsVol.remoteHostNames = new string[] { nfsServer };
                }
                nfsVol.remotePath = nfsShare;
                nfsVol.remoteHost = nfsServer;
                
                do
                {
                    // The counter is incremented before the attempt, and the retry flag is cleared
                    // so that only the check at the bottom can request another pass.
                    iCreateRetry++;
                    bKeepTrying = false;

                    try
            {
                        dsMoref = _mconnection.Service.CreateNasDatastore(dsMgrRef, nfsVol);
                        // A returned reference counts only if its summary says the datastore is
                        // accessible. A null summary also fails.
                        if (dsMoref != null)
                        {
                            DatastoreSummary dsSummaryInfo = (DatastoreSummary)vmUtils._GetPropFromMoref(dsMoref, "summary");
                            if (dsSummaryInfo != null)
                            {
                                if (!dsSummaryInfo.accessible)
                                {
                                    logger.Debug(FUNCTION_NAME, "Datastore is not accessible");
                                    return VixConstants.VIX_FALSE;
                                }
                                return VixConstants.VIX_SUCCESS;
                            }
                            logger.Debug(FUNCTION_NAME, "dsSummaryInfo is null.");
                            return VixConstants.VIX_FALSE;
                    }
                        // A null reference from the server falls through to the retry check
                        // instead of failing at once.
                        isRetry = true;
                }

                    catch (WebException we)
                    {
                        // On a timeout with retries allowed, the datastore may have been created
                        // anyway. A non-null result from HandleNASDatastoreCreationTimeout is
                        // taken as success; every other WebException path returns VIX_FALSE.
                        if (we.Status == WebExceptionStatus.Timeout)
                    {
                            logger.Debug(FUNCTION_NAME, "NASDatastore Timeout Exception");

                            if (bAllowRetry)
                            {
                                if (vmUtils.HandleNASDatastoreCreationTimeout(hostmoref, datastoreName) != null)
                            {
                                // datastore was already mounted, return success
                                return VixConstants.VIX_SUCCESS;
                                }
                            }
                    }
                    logger.Debug(FUNCTION_NAME, "CreateNASDatastore failed with error: {0}", we.ToString());
                        return VixConstants.VIX_FALSE;
                }
                   
                    catch (SoapException soapEx)
                    {
                        // The fault kind is read from the local name of the first element of the
                        // SOAP detail.
                        logger.Debug(FUNCTION_NAME, "SOAP : {0}", soapEx.Detail.FirstChild.LocalName);

                        // A duplicate name means a datastore with this name is already there,
                        // which is reported as success.
                        if (soapEx.Detail.FirstChild.LocalName.Equals("DuplicateNameFault"))
                        {
                            logger.Debug(FUNCTION_NAME, "SOAP : Datastore already present.Return success");
                            return VixConstants.VIX_SUCCESS;
                        }
                        else if (soapEx.Detail.FirstChild.LocalName.Equals("PlatformConfigFaultFault"))
                        {
                            string reason, message;
                            // For a PlatformConfigFault, the reason and message are copied into
                            // m_lastErrorString for the caller, and the attempt is retried.
                            vmUtils.ParseReasonAndMessageFromSoapException(soapEx, out reason, out message);
                            logger.Error(FUNCTION_NAME, "PlatformConfigFaultFault Exception - [{0}] - [{1}] - [{2}]", soapEx.Message, reason, message);
        
                            if (!string.IsNullOrEmpty(reason))
                                m_lastErrorString = reason;
                            if (!string.IsNullOrEmpty(message))
                                m_lastErrorString += " " + message;
                            isRetry = true;
                }
                        else if (soapEx.Detail.FirstChild.LocalName.Equals("AlreadyExistsFault"))
                        {
                            logger.Debug(FUNCTION_NAME, "Datastore already present");
                            // When the fault says the mount already exists, the outcome depends on
                            // finding a datastore for this server and share, renaming it if
                            // needed.
                            return VerifyNASDatastoreForNFSShare( hostmoref, datastoreName, nfsServer, nfsShare);
            }

                        else
                        {
                            logger.Debug(FUNCTION_NAME, "CreateNASDatastore Failed with error:" + soapEx.ToString());
                            return VixConstants.VIX_FALSE;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(FUNCTION_NAME, "CreateNASDatastore Exception - {0}",ex.ToString());
                        return VixConstants.VIX_FALSE;
                    }

                    // Retries continue while the counter is at most the maximum. With the default
                    // of 5, passes 1 to 5 each sleep and retry, and pass 6 is the last, giving up
                    // to six calls. A maximum of 0 or less gives a single attempt.
                    if (isRetry && bAllowRetry && iCreateRetry <= nMaxCreateAttempts)
                        {
                        Thread.Sleep(nWaitBetweenAttempts);
                        bKeepTrying = true;
                    }

                } while (bKeepTrying == true) ; // CreateNASDatastore required multiple attempts sometimes . Keep trying a few attempts
            }
            catch (Exception ex)
            {
                logger.Debug(FUNCTION_NAME, "Exception - {0}", ex.ToString());
                return VixConstants.VIX_FALSE;
            }

            // Reached only when every allowed attempt ended in a retryable result.
            return VixConstants.VIX_FALSE;
        }        
        /// <summary>
        /// Resolves the host by name and creates a plain NFS datastore; the empty type selects NFS
        /// in the worker.
        /// </summary>
        public int CreateNASDatastore(string hostName, string datastoreName, string nfsServer, string nfsShare, bool bAllowRetry)
        {
            ManagedObjectReference hostmoref = vmUtils.GetHostMoref(hostName);
            if (hostmoref == null)
            {
                logger.error("unable to find host {0}", hostName);
                m_lastErrorString = "Unable to find host";
                return VixConstants.VIX_FALSE;
            }
            return CreateNASDatastore(hostmoref, datastoreName, nfsServer, nfsShare, "", bAllowRetry);
        }
        /// <summary>
        /// Builds the server and share from the mount info's extent list, then creates the
        /// datastore with retries always allowed.
        /// </summary>
        public int CreateNASDatastore(ManagedObjectReference hostmoref, SDatastoreInfoLib dsMountInfo, string strDatastoreType)
        {
            string FUNCTION_NAME = "CreateNASDatastore";
            string strNfsServer = "";
            string strNfsShare = "";
            // Each extent overwrites the values, so the last extent supplies the server and share.
            // The share path is carried in strUUID. An empty list leaves both as empty strings.
            foreach (SSCSILUNInfoLib extentInfo in dsMountInfo.extentsInfoList)
            {
                SSCSILUNInfoLib lunInfo = extentInfo;
                logger.Debug(FUNCTION_NAME, "NFS Server [{0}] Share [{1}] Datastore Type [{2}]", lunInfo.TargetAdapter.strRemoteHost.ToString(), lunInfo.strUUID.ToString(), strDatastoreType.ToString());
                strNfsShare = lunInfo.strUUID;
                strNfsServer = lunInfo.TargetAdapter.strRemoteHost;
            }

            return CreateNASDatastore(hostmoref, dsMountInfo.strDataStoreName, strNfsServer, strNfsShare, strDatastoreType, true);
         }

        /// <summary>
        /// Unregisters every VM on the datastore that is not in the connected state, then removes
        /// the datastore through the host's datastore system. It returns VIX_TRUE on success, and
        /// otherwise VIX_FALSE with the exception message in m_lastErrorString.
        /// </summary>
        public int RemoveDatastore(ManagedObjectReference hostMoref, ManagedObjectReference dsMoref)
        {
            int retVal = VixConstants.VIX_FALSE;
            m_lastErrorString = "";
            try
            {
                ObjectContent[] vmSummaryList = null;
                vmUtils.GetVMSummaryListFromMoref(dsMoref, out vmSummaryList, 0, 0);
                if (vmSummaryList != null)
                {
                    foreach (ObjectContent vmObject in vmSummaryList)
                    {
                        foreach (DynamicProperty dynProp in vmObject.propSet)
                        {
                            if (dynProp.val is VirtualMachineSummary)
                            {

                                VirtualMachineSummary vmSummary = (VirtualMachineSummary)dynProp.val;
                                // Only VMs in a non-connected state are unregistered; connected
                                // VMs stay registered. The result of each unregister is not
                                // checked.
                                if (vmSummary.runtime.connectionState != VirtualMachineConnectionState.connected)
                                {
                                    logger.debug("unregistering VM [{0}]", vmSummary.config.name);
                                    UnregisterVM(vmObject.obj);
                                }
                            }
                        }
                    }
                }
                HostConfigManager hostConfigManager = (HostConfigManager)vmUtils._GetPropFromMoref(hostMoref, "configManager");

                ManagedObjectReference storageSystem = hostConfigManager.datastoreSystem;
                // The removal targets the host's datastoreSystem even though the local variable is
                // named storageSystem.
                _mconnection.Service.RemoveDatastore(storageSystem, dsMoref);
                retVal = VixConstants.VIX_TRUE;

            }
            catch (Exception ex)
            {
                logger.error("failed to remove datastore - {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                retVal = VixConstants.VIX_FALSE;
            }
            return retVal;
        }
    }
}
