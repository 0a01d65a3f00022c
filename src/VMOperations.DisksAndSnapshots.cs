/*
 * Adds, removes and edits a VM's virtual disks and CD-ROM ISO backings, and creates, reverts and
 * removes snapshots through the Vim25 web service. Most operations follow the same path: resolve
 * the VM's managed object reference from its name and GUID, read its "config" or "snapshot"
 * property, build a one-entry device change or call a snapshot method, then wait for the returned
 * server task and compare its result string with "success". Methods whose names end in _Task only
 * start the server task and hand back its reference; the matching methods without the suffix start
 * it, wait for it and report the outcome. Failures are logged, and many paths also store a message
 * in the shared m_lastErrorString field for the caller to read.
 */
namespace VISDKWrapper
{
    using CVVSWrapperLibManaged;
    using System;
    using System.Threading;
    using System.Web.Services.Protocols;
    using Vim25Api;

    public partial class VMOperations
    {
        /// <summary>
        /// Attaches a disk to the VM and returns 1 on success or 0 on failure, with the reason left
        /// in m_lastErrorString. The disk goes on the VM's first datastore, in a free slot of an
        /// existing SCSI controller or of one added here. The existing, overwrite and isRDM flags
        /// decide whether a new file is created, whether an old one is deleted first, and which
        /// backing type is used.
        /// </summary>
        public int AddDiskToVM(string strVMName, string strVMGuid, string strDiskName, long capacity, bool thin, bool eagerZero, bool existing, bool overwrite, bool isRDM)
        {
            string MethodName = "AddDiskToVM";
            int result = 0;
            ManagedObjectReference vmMoref = null;
            // Cleared first so that after this call the field holds only an error raised by this
            // call.
            m_lastErrorString = "";

            // Returns null when no VM matches the name and GUID pair, which ends the call with 0
            // before any change is made.
            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(MethodName, "Unable to find VM {0} to add disk", new object[] { strVMName });
                m_lastErrorString = "Unable to Find VM";
                return 0;
            }
            // The VM's datastore property is an array of references; only its first entry is used
            // as the datastore for the new disk's backing.
            ManagedObjectReference[] datastores = (ManagedObjectReference[])vmUtils._GetPropFromMoref(vmMoref, "datastore");
            ManagedObjectReference datastoreMoref = datastores[0];

            ManagedObjectReference dataStoreFolderMoref = null;
            // Only when connected straight to a host rather than to vCenter, the host's single
            // datacenter is looked up by the fixed name "ha-datacenter" and the disk's folder is
            // created in it if missing.
            if (!vmUtils._mconnection.IsVCenterConnection())
            {
                dataStoreFolderMoref = vmUtils.GetDatacenterMoref("ha-datacenter");
                // strDiskName must contain a '/', because the folder is everything before the last
                // one. For example "[ds1] rdm/disk1.vmdk" gives "[ds1] rdm".
                string strFolder = strDiskName.Substring(0, strDiskName.LastIndexOf('/'));
                // create RDM folder if it doesnt exist
                CreateDataStoreFolder(strFolder, dataStoreFolderMoref);
            }

            // Find a scsi controller on the VM to use to add our disk
            int controllerKey = 0;
            int controllerUnit = 0;
            // On success the out values give the controller key and the unit number that the new
            // disk will use.
            if (!FindScsiControllerForDisk(vmMoref, out controllerKey, out controllerUnit))
            {
                // if no scsi controller exists - add another one
                bool foundScsi = false;
                // If no controller has a free unit, one new SCSI controller is added and the
                // search runs exactly once more.
                if (AddScsiControllerToVM(vmMoref)) 
                {
                    if (FindScsiControllerForDisk(vmMoref, out controllerKey, out controllerUnit))
                    {
                        foundScsi = true;
                    }
                }
                // Reached when adding the controller failed or the second search still found no
                // free unit.
                if (!foundScsi)
                {
                    logger.Error(MethodName, "Unable to find scsi controller on VM {0} to add disk {1}", new object[] { strVMName, strDiskName });
                    m_lastErrorString = "Unable to find available scsi controller";
                    return 0;
                }
            }

            try
            {
                ManagedObjectReference taskMor = null;

                // The config spec carries a single device change, so this reconfigure touches only
                // the new disk.
                VirtualMachineConfigSpec VmSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] diskSpec = new VirtualDeviceConfigSpec[1];
                diskSpec[0] = new VirtualDeviceConfigSpec();
                VmSpec.deviceChange = diskSpec;

                VirtualDisk disk = new VirtualDisk();
                // An RDM disk gets a raw-mapping backing with only the file name, datastore and
                // persistent mode set, so the thin and eagerZero arguments apply only to the flat
                // backing below.
                if (isRDM)
                {
                    VirtualDiskRawDiskMappingVer1BackingInfo rawBacking = new VirtualDiskRawDiskMappingVer1BackingInfo();
                    rawBacking.fileName = strDiskName;
                    rawBacking.datastore = datastoreMoref;
                    rawBacking.diskMode = "persistent";
                    disk.backing = rawBacking;
                }
                else
                {
                    VirtualDiskFlatVer2BackingInfo newDiskBacking = new VirtualDiskFlatVer2BackingInfo();
                    newDiskBacking.datastore = datastoreMoref;
                    newDiskBacking.fileName = strDiskName;
                    newDiskBacking.diskMode = "persistent";
                    newDiskBacking.split = false;
                    newDiskBacking.thinProvisioned = thin;
                    // The serializer leaves out value-type fields unless their Specified flag is
                    // true, so without these two flags the thin and eager-scrub choices would not
                    // be sent at all.
                    newDiskBacking.thinProvisionedSpecified = true;
                    newDiskBacking.eagerlyScrub = eagerZero;
                    newDiskBacking.eagerlyScrubSpecified = true;
                    newDiskBacking.writeThrough = false;
                    disk.backing = newDiskBacking;
                }

                // A negative key is a temporary key for a device that is being added. The server
                // assigns the real key when it applies the change.
                disk.key = -1000000;
                disk.controllerKey = controllerKey;
                disk.controllerKeySpecified = true;
                disk.unitNumber = controllerUnit;
                disk.unitNumberSpecified = true;

                // Capacity is in bytes, need to round the size in K up or we get a different size than the origin
                disk.capacityInKB = capacity / 1024;
                // Bytes are turned into whole KB, rounding up so the disk is never smaller than
                // requested. For example 10,000 bytes gives 10000 / 1024 = 9 with 784 left over,
                // so 10 KB is sent.
                if ((capacity % 1024) > 0)
                {
                    disk.capacityInKB++;
                    logger.Error(MethodName, "Rounding disk size up to {0}k for odd sized capacity {1}", new object[] { disk.capacityInKB, capacity });
                }

                diskSpec[0].operation = VirtualDeviceConfigSpecOperation.add;
                diskSpec[0].operationSpecified = true;
                // existing=false means a new file is created. existing=true with overwrite=false
                // attaches the file already on the datastore and sends no file operation.
                // overwrite=true deletes any file at that path and then creates a new one.
                if (!existing || overwrite)
                {
                    if (overwrite)
                    {
                        // The VM's summary supplies the host it runs on, and that host is used
                        // both to check for the file and to delete it.
                        VirtualMachineSummary vmSummary = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoref, "summary");
                        if (overwrite && CheckDatastoreFile(vmSummary.runtime.host, strDiskName))
                        {
                            logger.Debug(MethodName, "Disk {0} already exists and will be deleted", new object[] { strDiskName });
                            // A failed delete is only logged. The reconfigure still runs, and its
                            // task result alone decides the return value.
                            if (!DeleteDiskFromDatastore(vmSummary.runtime.host, strDiskName)) 
                            {
                                logger.Error(MethodName, "Failed to delete Disk {0}", new object[] { strDiskName });
                            }
                        }
                    }
                    diskSpec[0].fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                    diskSpec[0].fileOperationSpecified = true;
                }
                diskSpec[0].device = disk;

                // The server applies the spec as a task, and the method blocks until that task
                // ends. Any result string other than "success" is returned to the caller as the
                // error text.
                taskMor = _mconnection.Service.ReconfigVM_Task(vmMoref, VmSpec);
                string res = vmUtils.WaitForTaskToComplete(taskMor);
                if (res.Equals("success"))
                {
                    result = 1;
                }
                else
                {
                    logger.Error(MethodName, "Failed to reconfigure VM {0} to add disk VM {1} - {2}", new object[] { strVMName, strDiskName, res });
                    m_lastErrorString = res;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the spec, the file check, the delete or the reconfigure
                // call all end up here and give a result of 0.
                logger.Error(MethodName, "Exception while reconfiguring VM {0} - {1}", new object[] { strVMName, ex.ToString() });
                m_lastErrorString = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Detaches the VM's disk whose backing file name equals strDiskName and optionally
        /// destroys that file. Returns 1 on success and 0 on failure. Unlike AddDiskToVM, it logs
        /// failures without writing m_lastErrorString.
        /// </summary>
        public int RemoveDiskFromVM(string strVMName, string strVMGuid, string strDiskName, bool delete)
        {
            string MethodName = "RemoveDiskFromVM";
            int result = 0;
            ManagedObjectReference vmMoref = null;
            VirtualDevice driveToRemove = null;
            ManagedObjectReference taskMor = null;


            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(MethodName, "Unable to find VM {0} to remove disk", new object[] { strVMName });
                return 0;
            }

            VirtualMachineConfigInfo vmConfigInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
            if (vmConfigInfo == null)
            {
                logger.Error(MethodName, "Unable to get config for VM {0}", new object[] { strVMName });
                return 0;
            }

            // The match is an exact, case-sensitive comparison of the full file name, and the
            // first matching disk wins. Disks whose backing is not file-based are skipped.
            foreach (VirtualDevice device in vmConfigInfo.hardware.device)
            {
                if (device is VirtualDisk)
                {
                    VirtualDisk disk = device as VirtualDisk;
                    if (disk.backing is VirtualDeviceFileBackingInfo)
                    {
                        VirtualDeviceFileBackingInfo backing = disk.backing as VirtualDeviceFileBackingInfo;
                        if (backing.fileName == strDiskName)
                        {
                            driveToRemove = device;
                            break;
                        }
                    }
                }
            }

            if (driveToRemove == null)
            {
                logger.Error(MethodName, "Unable to locate device for disk {0} to remove", new object[] { strDiskName });
                return 0;
            }

            try
            {
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] diskSpec = new VirtualDeviceConfigSpec[1];
                diskSpec[0] = new VirtualDeviceConfigSpec();
                vmConfigSpec.deviceChange = diskSpec;
                // The device object is the one read from the VM's config, so the server can
                // identify it by its existing key.
                diskSpec[0].operation = VirtualDeviceConfigSpecOperation.remove;
                diskSpec[0].operationSpecified = true;
                // With delete set, the destroy file operation also removes the disk file from the
                // datastore. Without it, only the device is removed and the file stays.
                if (delete)
                {
                    diskSpec[0].fileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
                    diskSpec[0].fileOperationSpecified = true;
                }
                diskSpec[0].device = driveToRemove;

                taskMor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                // Any result string other than "success" is logged, and the method returns 0.
                string res = vmUtils.WaitForTask(taskMor);
                if (res.Equals("success"))
                {
                    result = 1;
                }
                else
                {
                    logger.Error(MethodName, "Failed to delete virtual disk [{0}] from VM [{1}] with error - [{2}]", new object[] { strDiskName, strVMName, res });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "exception - {0}", new object[] { ex.ToString() });
            }
            return result;

        }

        /// <summary>
        /// Finds the CD-ROM whose file backing name equals strISOPath exactly. It then either
        /// removes the whole drive or keeps the drive and swaps its backing so that the ISO is no
        /// longer attached. Returns true only when the reconfigure task reports success.
        /// </summary>
        public bool RemoveISOFromVM(string strVMName, string strVMGuid, string strISOPath, bool bRemoveDevice)
        {
            string MethodName = "RemoveISOFromVM";
            bool result = false;
            VirtualDevice driveToRemove = null;
            ManagedObjectReference taskMor = null;


            ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(MethodName, "Unable to find VM {0} to remove disk", new object[] { strVMName });
                return false;
            }

            VirtualMachineConfigInfo vmConfigInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
            if (vmConfigInfo == null)
            {
                logger.Error(MethodName, "Unable to get config for VM {0}", new object[] { strVMName });
                return false;
            }

            // Only CD-ROM devices with a file-based backing are checked. The first one whose file
            // name matches is used.
            foreach (VirtualDevice device in vmConfigInfo.hardware.device)
            {
                if (device is VirtualCdrom)
                {
                    VirtualCdrom disk = device as VirtualCdrom;
                    if (disk.backing is VirtualDeviceFileBackingInfo)
                    {
                        VirtualDeviceFileBackingInfo backing = disk.backing as VirtualDeviceFileBackingInfo;
                        if (backing.fileName == strISOPath)
                        {
                            driveToRemove = device;
                            break;
                        }
                    }
                }
            }

            if (driveToRemove == null)
            {
                logger.Error(MethodName, "Unable to locate device for ISO {0} to remove", new object[] { strISOPath });
                return false;
            }

            try
            {
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] diskSpec = new VirtualDeviceConfigSpec[1];
                diskSpec[0] = new VirtualDeviceConfigSpec();
                vmConfigSpec.deviceChange = diskSpec;
                diskSpec[0].operationSpecified = true;
                diskSpec[0].device = driveToRemove;
                // bRemoveDevice=true sends a remove operation for the drive. false sends an edit
                // of the same device with a new backing.
                if (bRemoveDevice)
                {
                    diskSpec[0].operation = VirtualDeviceConfigSpecOperation.remove;
                }
                else
                {
                    diskSpec[0].operation = VirtualDeviceConfigSpecOperation.edit;
                    // need to switch the backingType to client device
                    VirtualCdromRemoteAtapiBackingInfo cdBacking = new VirtualCdromRemoteAtapiBackingInfo();
                    cdBacking.deviceName = "";
                    diskSpec[0].device.backing = cdBacking;


                }

                taskMor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                // The task result alone decides the return value. Errors are logged but not stored
                // in m_lastErrorString.
                string res = vmUtils.WaitForTask(taskMor);
                if (res.Equals("success"))
                {
                    result = true;
                }
                else
                {
                    logger.Error(MethodName, "Failed to remove ISO [{0}] from VM [{1}] with error - [{2}]", new object[] { strISOPath, strVMName, res });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "exception - {0}", new object[] { ex.ToString() });
            }
            return result;

        }

        // Change disk UUID
        public int ChangeDiskUUID(string strVMName, string strVMGuid, string strDiskName)
        {
            // Gives the disk whose backing file name equals strDiskName a fresh random UUID by
            // sending an edit of that device. Returns 1 on success and 0 on failure.
            string MethodName = "ChangeDiskUUID";
            int result = 0;

            ManagedObjectReference vmMoref = null;
            VirtualDevice vDisk = null;
            ManagedObjectReference taskMor = null;


            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Error(MethodName, "Unable to find VM {0} to remove disk", new object[] { strVMName });
                return 0;
            }

            VirtualMachineConfigInfo vmConfigInfo = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
            if (vmConfigInfo == null)
            {
                logger.Error(MethodName, "Unable to get config for VM {0}", new object[] { strVMName });
                return 0;
            }

            // Same lookup as in RemoveDiskFromVM: the first disk whose file backing name is an
            // exact match.
            foreach (VirtualDevice device in vmConfigInfo.hardware.device)
            {
                if (device is VirtualDisk)
                {
                    VirtualDisk disk = device as VirtualDisk;
                    if (disk.backing is VirtualDeviceFileBackingInfo)
                    {
                        VirtualDeviceFileBackingInfo backing = disk.backing as VirtualDeviceFileBackingInfo;
                        if (backing.fileName == strDiskName)
                        {
                            vDisk = device;
                            break;
                        }
                    }
                }
            }

            if (vDisk == null)
            {
                logger.Error(MethodName, "Unable to locate device for disk {0} to edit", new object[] { strDiskName });
                return 0;
            }

            try
            {
                VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
                VirtualDeviceConfigSpec[] diskSpec = new VirtualDeviceConfigSpec[1];
                diskSpec[0] = new VirtualDeviceConfigSpec();
                vmConfigSpec.deviceChange = diskSpec;

                VirtualDisk disk = vDisk as VirtualDisk;
                // Only a flat version 2 backing is handled here. Any other file backing, such as a
                // raw mapping, makes diskBacking null, so the next line throws and the catch below
                // returns 0.
                VirtualDiskFlatVer2BackingInfo diskBacking = disk.backing as VirtualDiskFlatVer2BackingInfo;
                // The new UUID is written into the backing object read from the config, and that
                // same device is sent back in the edit spec.
                diskBacking.uuid = System.Guid.NewGuid().ToString();

                diskSpec[0].operation = VirtualDeviceConfigSpecOperation.edit;
                diskSpec[0].operationSpecified = true;

                diskSpec[0].device = vDisk;

                taskMor = _mconnection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                string res = vmUtils.WaitForTask(taskMor);
                if (res.Equals("success"))
                {
                    result = 1;
                }
                else
                {
                    logger.Error(MethodName, "Failed to edit virtual disk [{0}] on VM [{1}] with error - [{2}]", new object[] { strDiskName, strVMName, res });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "exception - {0}", new object[] { ex.ToString() });
            }
            return result;
        }

        /// <summary>
        /// Starts a snapshot task on the VM and returns right away with the task reference in
        /// taskMoRef. It does not wait. Returns false when the VM is not found, the call throws, or
        /// no task reference comes back.
        /// </summary>
        public bool CreateSnapshot_Task(string strVMName, string strVMGuid, string snapshotName, string snapshotDesc, bool memory, bool fileSystem, out ManagedObjectReference taskMoRef)
        {
            string MethodName = "CreateSnapshot_Task";

            ManagedObjectReference vmMor = null;
            taskMoRef = null;

            vmMor = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMor == null)
            {
                logger.Error(MethodName, "Could not find VM {0}, VM Guid {1}", new object[] { strVMName, strVMGuid });
                return false;
            }

            try
            {
                // memory and fileSystem are passed in order as the service's memory-state and
                // quiesce arguments.
                taskMoRef = _mconnection.Service.CreateSnapshot_Task(vmMor, snapshotName, snapshotDesc, memory, fileSystem);
                if (taskMoRef != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while creating Snapshot from VM {0} - {1}", new object[] { strVMName, ex.ToString() });
                m_lastErrorString = ex.Message;
                return false;
            }
            // Reached when the service returned a null task reference. m_lastErrorString is not
            // set on this path.
            return false;
        }

        /// <summary>
        /// Starts the snapshot task, waits for it, and returns the new snapshot's reference, or
        /// null on any failure, with the reason in m_lastErrorString.
        /// </summary>
        public ManagedObjectReference CreateSnapshot(string strVMName, string strVMGuid, string snapshotName, string snapshotDesc, bool memory, bool fileSystem)
        {
            string MethodName = "CreateSnapshot";

            ManagedObjectReference taskMoRef = null;
            ManagedObjectReference snapMoref = null;

            m_lastErrorString = "";

            try
            {
                // The null check on taskMoRef repeats the guarantee of a true return, so a task is
                // always present past this point.
                if (!CreateSnapshot_Task(strVMName, strVMGuid, snapshotName, snapshotDesc, memory, fileSystem, out taskMoRef) || taskMoRef == null)
                {
                    return null;
                }

                logger.DebugLvl(MethodName, 10, "Started Create Snapshot task {0} for VM {1}", new object[] { taskMoRef.Value, strVMName });
                // The wait fills snapMoref from the task, and the result string tells whether the
                // task succeeded.
                string result = vmUtils.WaitForTask(taskMoRef, ref snapMoref);
                if (result.Equals("success"))
                {
                    // A successful task that gave no snapshot reference is logged, and null is
                    // still returned, so callers see it the same as a failure.
                    if(snapMoref == null)
                        logger.Error(MethodName, "Snapshot task {0} did not report a snapshot result", new object[] { taskMoRef.Value });
                    return snapMoref;
                }

                logger.Error(MethodName, "Failed to create Snapshot from VM {0} - {1}", new object[] { strVMName, result });
                m_lastErrorString = result;
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "CreateSnapshot exception! {0}", new object[] { ex.ToString() });
                m_lastErrorString = ex.Message;
                return null;
            }

        }

        /// <summary>
        /// Overload that takes only the memory and quiesce flags. The name defaults to
        /// SNAPSHOT_NAME, and the description is built by CreateSnapshotWithName.
        /// </summary>
        public ManagedObjectReference CreateSnapshot(string strVMName, string strVMGuid, bool memory, bool fileSystem, string strSnapshotName = SNAPSHOT_NAME)
        {
            return CreateSnapshotWithName(strVMName, strVMGuid, memory, fileSystem, strSnapshotName);
        }

        /// <summary>
        /// Same as the overload above, but always uses REPLICATION_SNAPSHOT_NAME, so replication
        /// snapshots can be told apart by name.
        /// </summary>
        public ManagedObjectReference CreateReplicationSnapshot(string strVMName, string strVMGuid, bool memory, bool fileSystem)
        {
            return CreateSnapshotWithName(strVMName, strVMGuid, memory, fileSystem, REPLICATION_SNAPSHOT_NAME);
        }

        /// <summary>
        /// Builds a description from the job id, the local machine name and the current local time,
        /// then calls the full CreateSnapshot. Returns the snapshot reference or null.
        /// </summary>
        private ManagedObjectReference CreateSnapshotWithName(string strVMName, string strVMGuid, bool memory, bool fileSystem, string strSnapshotName)
        {
            string MethodName = "CreateSnapshot";

            ManagedObjectReference snapMoRef = null;
            string snapshotName = strSnapshotName;
            string snapshotDesc = string.Format("Snapshot created by Pelvevel for job {0} from {1} at {2}", logger.GetJobId(), System.Environment.MachineName, DateTime.Now.ToString());
            snapMoRef = CreateSnapshot(strVMName, strVMGuid, snapshotName, snapshotDesc, memory, fileSystem);
            if (snapMoRef != null)
            {
                logger.DebugLvl(MethodName, 10, "Successfully created Snapshot {0} {1} from VM {2}", new object[] { strSnapshotName, snapMoRef.Value, strVMName });
            }
            else
            {
                return null;
            }

            return snapMoRef;
        }

        /// <summary>
        /// Starts a revert of the VM to the given snapshot without waiting, and returns the task
        /// reference in taskMoRef. Returns false when the call throws or gives no task.
        /// </summary>
        public bool RevertSnapshot_Task(ManagedObjectReference snapMoRef, bool supressPowerOn, out ManagedObjectReference taskMoRef)
        {
            string MethodName = "RevertSnapshot_Task";

            taskMoRef = null;

            try
            {
                // The host argument is passed as null. The trailing true marks the power-on
                // suppression flag as specified, so supressPowerOn is actually sent.
                taskMoRef = _mconnection.Service.RevertToSnapshot_Task(snapMoRef, null, supressPowerOn, true);
                if(taskMoRef != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while reverting Snapshot {0}:{1} - {2}", new object[] { snapMoRef.type, snapMoRef.Value, ex.ToString() });
                return false;
            }
            return false;
        }

        /// <summary>
        /// Reverts to the given snapshot and waits for the task. Returns true only on a "success"
        /// result. Otherwise the task result or the exception message is left in m_lastErrorString.
        /// </summary>
        public bool RevertSnapshot(ManagedObjectReference snapMoRef, bool supressPowerOn)
        {
            string MethodName = "RevertSnapshot";
            ManagedObjectReference taskMoRef = null;

            try
            {
                if (RevertSnapshot_Task(snapMoRef, supressPowerOn, out taskMoRef)
                    && taskMoRef != null)
                {
                    string result = vmUtils.WaitForTask(taskMoRef);
                    if (result.Equals("success"))
                    {
                        logger.Debug(MethodName, "Revert Snapshot Successful!");
                        return true;
                    }
                    m_lastErrorString = result;
                    logger.Debug(MethodName, "Revert snapshot Failed! - {0}", new object[] { result });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception during RevertSnapshot_Task {0}", new object[] { ex.ToString() });
                m_lastErrorString = ex.Message;
            }
            return false;
        }


        /// <summary>
        /// Name-based variant: it resolves the VM, finds the snapshot by name and creation time,
        /// and starts the revert without waiting. Returns false if the VM or the snapshot is not
        /// found.
        /// </summary>
        public bool RevertSnapshot_Task(string strVMName, string strVMGuid, string snapshotName, DateTime createTime, bool supressPowerOn, out ManagedObjectReference taskMoRef)
        {
            string MethodName = "RevertSnapshot";

            taskMoRef = null;

            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(MethodName, "Could not find VM {0}", new object[] { strVMName });
                    return false;
                }

                // Both snapshotName and createTime are passed to the lookup, so two snapshots with
                // the same name can be told apart by their creation time.
                ManagedObjectReference snapMoRef = vmUtils.GetVmSnapshot(vmMoref, snapshotName, createTime);
                if(snapMoRef == null)
                {
                    logger.Error(MethodName, "Could not find snapshot {0}", new object[] { snapshotName });
                    return false;
                }

                taskMoRef = _mconnection.Service.RevertToSnapshot_Task(snapMoRef, null, supressPowerOn, true);
                if (taskMoRef != null)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while reverting Snapshot on VM {0} - {1}", new object[] { strVMName, ex.ToString() });
                return false;
            }
            return false;
        }

        /// <summary>
        /// Waiting counterpart of the name-based RevertSnapshot_Task. Returns true only when the
        /// revert task reports "success".
        /// </summary>
        public bool RevertSnapshot(string strVMName, string strVMGuid, string snapshotName, DateTime createTime, bool supressPowerOn)
        {
            string MethodName = "RevertSnapshot";
            ManagedObjectReference taskMoRef = null;

            try
            {
                if (RevertSnapshot_Task(strVMName, strVMGuid, snapshotName, createTime, supressPowerOn, out taskMoRef) 
                    && taskMoRef != null)
                {
                    string result = vmUtils.WaitForTask(taskMoRef);
                    if (result.Equals("success"))
                    {
                        logger.Debug(MethodName, "Revert Snapshot Successful!");
                        return true;
                    }
                    m_lastErrorString = result;
                    logger.Debug(MethodName, "Revert snapshot Failed! - {0}", new object[] { result });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception during RevertSnapshot_Task {0}", new object[] { ex.ToString() });
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Starts removal of the given snapshot without waiting. removeChildren decides whether its
        /// child snapshots go too. Clears m_lastErrorString first and sets it only if the call
        /// throws.
        /// </summary>
        public bool RemoveSnapshot_Task(ManagedObjectReference snapMoRef, bool removeChildren, out ManagedObjectReference taskMoRef)
        {
            string MethodName = "RemoveSnapshot_Task";
            taskMoRef = null;
            m_lastErrorString = "";

            try
            {
                // The last two arguments leave the consolidate option unset, so the server uses
                // its default.
                taskMoRef = _mconnection.Service.RemoveSnapshot_Task(snapMoRef, removeChildren, false, false);
                if (taskMoRef != null)
                    return true;
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while removing Snapshot {0} - {1}", new object[] { snapMoRef.Value, ex.ToString() });
                m_lastErrorString = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Removes the given snapshot and waits for the task. Returns true only on "success".
        /// Otherwise the task result or exception message goes into m_lastErrorString.
        /// </summary>
        public bool RemoveSnapshot(ManagedObjectReference snapMoRef, bool removeChildren)
        {
            string MethodName = "RemoveSnapshot";
            ManagedObjectReference taskMoRef = null;

            try
            {
                if (RemoveSnapshot_Task(snapMoRef, removeChildren, out taskMoRef)
                    && taskMoRef != null)
                {
                    string result = vmUtils.WaitForTask(taskMoRef);
                    if (result.Equals("success"))
                    {
                        logger.Debug(MethodName, "Remove Snapshot Successful!");
                        return true;
                    }
                    m_lastErrorString = result;
                    logger.Debug(MethodName, "Remove snapshot Failed! - {0}", new object[] { result });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception during RemoveSnapshot_Task {0}", new object[] { ex.ToString() });
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Resolves the VM and the snapshot by name and creation time, then starts the removal
        /// without waiting. A missing VM, a missing snapshot or a null task all return false.
        /// </summary>
        public bool RemoveSnapshot_Task(string strVMName, string strVMGuid, string snapshotName, DateTime createTime, bool removeChildren, out ManagedObjectReference taskMoRef)
        {
            string MethodName = "RemoveSnapshot";

            taskMoRef = null;
            m_lastErrorString = "";

            try
            {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(MethodName, "Could not find VM {0}", new object[] { strVMName });
                    return false;
                }

                ManagedObjectReference snapMoref = vmUtils.GetVmSnapshot(vmMoref, snapshotName, createTime);
                if (snapMoref == null)
                {
                    logger.Error(MethodName, "Could not find snapshot {0}", new object[] { snapshotName });
                    return false;
                }

                taskMoRef = _mconnection.Service.RemoveSnapshot_Task(snapMoref, removeChildren, false, false);
                if (taskMoRef == null)
                {
                    logger.Error(MethodName, "Failed to remove Snapshot {0}", new object[] { snapMoref.Value });
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while removing Snapshot {0} from VM {1} - {2}", new object[] { snapshotName, strVMName, ex.ToString() });
                return false;
            }

        }

        /// <summary>
        /// Waiting counterpart of the name-based RemoveSnapshot_Task. Returns true only when the
        /// removal task reports "success".
        /// </summary>
        public bool RemoveSnapshot(string strVMName, string strVMGuid, string snapshotName, DateTime createTime, bool removeChildren)
        {
            string MethodName = "RemoveSnapshot";
            ManagedObjectReference taskMoRef = null;

            try
            {
                if (RemoveSnapshot_Task(strVMName, strVMGuid, snapshotName, createTime, removeChildren, out taskMoRef)
                    && taskMoRef != null)
                {
                    string result = vmUtils.WaitForTask(taskMoRef);
                    if (result.Equals("success"))
                    {
                        logger.Debug(MethodName, "Revert Snapshot Successful!");
                        return true;
                    }
                    m_lastErrorString = result;
                    logger.Debug(MethodName, "Revert snapshot Failed! - {0}", new object[] { result });
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception during RevertSnapshot_Task {0}", new object[] { ex.ToString() });
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Removes one snapshot without its children and waits for the task. Returns 1 on success
        /// or 0 on failure, with the reason in m_lastErrorString. RemoveAllSnapshots and
        /// RemoveSnapshots use it to remove one tree node at a time.
        /// </summary>
        private int RemoveSnapshot(string strVMName, string strSnapName, ManagedObjectReference snapMoref)
        {
            string MethodName = "RemoveSnapshot";
            ManagedObjectReference taskMoRef = null;
            int result = 0;
            m_lastErrorString = "";

            logger.DebugLvl(MethodName, 10, "Removing Snapshot {0} {1} from VM {2}", new object[] { strSnapName, snapMoref.Value, strVMName });
            try
            {
                // removeChildren is false, so only this node goes. Callers that walk the tree
                // remove the children themselves.
                taskMoRef = _mconnection.Service.RemoveSnapshot_Task(snapMoref, false, false, false);
                if (taskMoRef != null)
                {
                    logger.DebugLvl(MethodName, 10, "Started remove Snapshot task {0} for VM {1} Snapshot {2}", new object[] { taskMoRef.Value, strVMName, snapMoref.Value });
                    string resultStat = vmUtils.WaitForTask(taskMoRef );
                    if (resultStat.Equals("success"))
                    {
                        logger.DebugLvl(MethodName, 10, "Successfully removed Snapshot {0} {1} from VM {2}", new object[] { strSnapName, snapMoref.Value, strVMName });
                        result = 1;
                    }
                    else
                    {
                        logger.Error(MethodName, "Failed to remove Snapshot {0} {1} from VM {2} - {3}",
                            new object[] { strSnapName, snapMoref.Value, strVMName, resultStat });
                        m_lastErrorString = resultStat;

                    }
                }
                else
                {
                    logger.Error(MethodName, "Failed to start remove Snapshot task {0} {1} from VM {2}", new object[] { strSnapName, snapMoref.Value, strVMName });
                    m_lastErrorString = "Could not start RemoveSnapshot_Task";

                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodName, "Exception while removing Snapshot {0} {1} from VM {2} - {3}",
                        new object[] { strSnapName, snapMoref.Value, strVMName, ex.ToString() });
                m_lastErrorString = ex.Message;

            }
            return result;
        }


        /// <summary>
        /// Walks a snapshot tree depth first and removes every snapshot, each node's children
        /// before the node itself. Returns 1 when all are gone or the array is empty. It stops at
        /// the first failed removal and returns 0, and snapshots already removed stay removed.
        /// </summary>
        public int RemoveAllSnapshots(string strVMName, VirtualMachineSnapshotTree[] snapTreeRoot)
        {
            int result = 1;

            // Remove all snapshots in tree
            foreach (VirtualMachineSnapshotTree snap in snapTreeRoot)
            {
                if (snap.childSnapshotList != null)
                {
                    // Children are handled first, so a parent is removed only after its whole
                    // subtree is gone.
                    if (RemoveAllSnapshots(strVMName, snap.childSnapshotList) == 0)
                        return 0;
                }
                if (RemoveSnapshot(strVMName, snap.name, snap.snapshot) == 0)
                    return 0;
            }
            return result;
        }

        /// <summary>
        /// Walks the snapshot tree children first and removes the nodes that pass the filter
        /// described below. Returns 0 at the first failed removal and 1 otherwise. snapshotMoref
        /// must not be null, because it is compared with each node.
        /// </summary>
        private int RemoveSnapshots(string strVMName, VirtualMachineSnapshotTree[] snapTreeRoot, string snapshotName, string snapshotMoref, DateTime olderThan, bool bDeleteAll)
        {
            string MethodName = "RemoveSnapshots";
            int result = 1;

            // Remove all other snapshots
            foreach (VirtualMachineSnapshotTree snap in snapTreeRoot)
            {
                if (snap.childSnapshotList != null)
                {
                    if (RemoveSnapshots(strVMName, snap.childSnapshotList, snapshotName, snapshotMoref, olderThan, bDeleteAll) == 0)
                        return 0;
                }

                // A node is considered when its name equals snapshotName, its reference value
                // equals snapshotMoref, or bDeleteAll is set. Being considered does not yet mean
                // it is removed.
                if (snap.name == snapshotName || snapshotMoref.Equals(snap.snapshot.Value) || bDeleteAll)
                {
                    bool bRemoveSnap = false;
                    // A considered node is removed when no reference and no cutoff time were
                    // given, when the given reference matches it, or when a cutoff was given and
                    // the node was created earlier, compared in UTC. For example, with
                    // SNAPSHOT_NAME and reference "snapshot-42", a same-named node "snapshot-7" is
                    // kept and "snapshot-42" is removed. With an empty reference and no cutoff,
                    // every node named SNAPSHOT_NAME is removed.
                    if (snapshotMoref.Length == 0 && olderThan == DateTime.MinValue)
                    {
                        bRemoveSnap = true;
                    }
                    else if (snapshotMoref.Length > 0 && snapshotMoref == snap.snapshot.Value)
                    {
                        bRemoveSnap = true;
                    }
                    else if(olderThan != DateTime.MinValue && snap.createTime.ToUniversalTime() < olderThan.ToUniversalTime())
                    {
                        logger.Debug(MethodName, "Removing Snapshot {0} because it has expired  created {1} reference {2}", new object[] { snap.snapshot.Value, snap.createTime.ToLocalTime(), olderThan.ToLocalTime() });

                        bRemoveSnap = true;
                    }

                    if (bRemoveSnap)
                    {
                        if (RemoveSnapshot(strVMName, snap.name, snap.snapshot) == 0)
                            return 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the snapshot whose reference value is strSnapshotMoref from the VM's tree.
        /// Returns 1 on success, 0 on failure. When the VM's snapshot info stays unavailable after
        /// the retries, it returns 1 as long as the VM's summary can still be read.
        /// </summary>
        public int RemoveSnapshot(string strVMName, string strVMGuid, string strSnapshotMoref)
        {
            string MethodName = "RemoveSnapshot";
            ManagedObjectReference vmMoref = null;
            int result = 1;

            try
            {
                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(MethodName, "Could not find VM {0} to remove snapshot {1}", new object[] { strVMName, strSnapshotMoref });
                    return 0;
                }

                // The property read is retried while it returns null. Attempts 1 to 5 sleep 2
                // seconds each, so the sixth null read gives up after about 10 seconds of waiting.
                int attempts = 0;
                int maxAttempts = 5;
                bool retry = false;
                do
                {
                    attempts++;
                    retry = false;

                    VirtualMachineSnapshotInfo snapshotInfo = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");
                    if (snapshotInfo != null)
                    {
                        retry = false;
                        // SNAPSHOT_NAME only widens the set of nodes checked. With a non-empty
                        // reference, only the node with that exact value is removed. With an empty
                        // reference, every node named SNAPSHOT_NAME goes.
                        result = RemoveSnapshots(strVMName, snapshotInfo.rootSnapshotList, SNAPSHOT_NAME, strSnapshotMoref, DateTime.MinValue, false);
                    }
                    else
                    {
                        if (attempts > maxAttempts)
                        {
                            retry = false;
                            logger.Error(MethodName, "Could not find root snapshot tree for VM {0} to remove snapshot {1}", new object[] { strVMName, strSnapshotMoref });

                            // The summary read only checks that the VM still answers. If it does,
                            // the missing snapshot info is treated as nothing left to remove, and
                            // the result is 1.
                            VirtualMachineSummary vmSum = (VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoref, "summary");
                            if (vmSum == null)
                            {
                                logger.Error(MethodName, "Could not find vm [{0}] summary to verify snapshot {1}", new object[] { strVMName, strSnapshotMoref });
                                return 0;
                            }

                            // Didnt find our snapshot so return success
                            result = 1;
                        }
                        else
                        {
                            retry = true;
                            logger.Error(MethodName, "Failed to get snapshot info for VM [{0}] to remove snapshot [{1}]. Retrying {2} of {3} times.", new object[] { strVMName, strSnapshotMoref, attempts, maxAttempts });
                            // Blocks the calling thread between attempts, giving the server time
                            // before the snapshot property is read again.
                            Thread.Sleep(2000);
                        }
                    }
                } while (retry == true);
            }
            catch (Exception ex)
            {
                // Any exception during lookup, retries or removal returns 0. This method does not
                // set m_lastErrorString itself, though the single-snapshot removals it calls may.
                logger.Error(MethodName, "Exception while removing Snapshots from VM {0} - {1}", new object[] { strVMName, ex.ToString() });
                return 0;
            }
            return result;
        }
    }

}
