/*
 * Extends the partial wrapper class with VM-level operations over a vSphere SOAP connection:
 * snapshot lookup, sizing, revert and file naming, host hardware-version checks, disk block
 * mapping through disk-manager leases, alarm clearing, RDM and network changes, and log bundle
 * download. Methods resolve VM or host morefs through vmUtils and read properties with
 * _GetPropFromMoref. They then either call _connection.Service directly or delegate to
 * vmOperation, copying its last error into lastErrorString on failure. Block mapping shares one
 * lease-renew timer across overlapping calls, reference-counted by StartDiskLeaseRenewTimer and
 * StopDiskLeaseRenewTimer. Many methods catch exceptions, log them, and report failure through a
 * false, empty or zero result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Threading;
using System.Web.Services.Protocols;

using System.Security.Cryptography.X509Certificates;
using Vim25Api;

namespace VISDKWrapper {
    public partial class TalneRen {

        /// <summary>
        /// Builds the VM info from a moref string. The config read serves only to get the instance
        /// UUID, and the entry for that UUID is cleared from vmUtils' moref cache before
        /// _GetVMInfoFromVMMoref runs. The flag arguments pass through unchanged.
        /// </summary>
        public SVMInfoLib GetVMInfoForVMByMoref(string strVMMoref, UInt64 nBasicPropFlags, int nExPropFlags) {
            ManagedObjectReference vmMoref = new ManagedObjectReference {
                type = EMObjTypeV1.VirtualMachine.ToString(),
                Value = strVMMoref
            };

            VirtualMachineConfigInfo vmci = new VirtualMachineConfigInfo();
            vmUtils.GetVMConfig(vmMoref, ref vmci);
            string strVMUuid = vmci.instanceUuid;
            vmUtils.ClearVMMorefCache(strVMUuid);

            return _GetVMInfoFromVMMoref(vmMoref, nBasicPropFlags, nExPropFlags);
        }

        /// <summary>
        /// Pass-through to the datastore helper; no checks are made here.
        /// </summary>
        public List<string> GetPageInfoForExtent(string strHostName, string LunUUID, string PageNameSpace, int namespaceid) {
            return datastore.GetPageInfoForExtent(strHostName, LunUUID, PageNameSpace, namespaceid);
        }

        /// <summary>
        /// Checks whether a host can run a given virtual hardware version. The input may be
        /// "vmx-13" or just "13"; either form is normalised to an integer and a two-digit key, then
        /// compared with the hwVersion the host's environment browser reports. Returns false with a
        /// log entry when a lookup fails, the query throws, or the requested version is higher;
        /// only the last case sets lastErrorString.
        /// </summary>
        public bool VerifyVMXVersionForHost(string strVMXVersion, string strHostName) {
            string strApiName = "VerifyVMXVersionForHost";

            try {
                // The prefix match ignores case, so "VMX-9" is handled like "vmx-9"; the digits
                // start right after the four prefix characters.
                int idxVmxVer = strVMXVersion.IndexOf("vmx-", StringComparison.InvariantCultureIgnoreCase);
                if (idxVmxVer != (-1)) {
                    idxVmxVer = idxVmxVer + 4;
                }
                else {
                    // Without the prefix the whole string is taken as the number.
                    idxVmxVer = 0;
                }

                string strVmxVer = strVMXVersion.Substring(idxVmxVer);
                int nVmxVersion = 0;
                // A non-numeric remainder leaves nVmxVersion at 0, which formats as "vmx-00" and
                // can never exceed the host's hwVersion in the check below.
                int.TryParse(strVmxVer, out nVmxVersion);
                // D2 pads to two digits: input "vmx-7" gives 7 and the key "vmx-07", while input
                // "13" gives "vmx-13".
                string strVMXVersion2 = string.Format("vmx-{0}", nVmxVersion.ToString("D2"));

                ManagedObjectReference mrefHost = vmUtils.GetHostMoref(strHostName);
                if (mrefHost == null) {
                    logger.Error(strApiName, "Unable to get host moref {0}", strHostName);
                    return false;
                }

                // The host's parent is the compute resource that owns the environment browser, as
                // the log text below also says; the property value is cast without a type check.
                ManagedObjectReference hostFolder = (ManagedObjectReference)vmUtils._GetPropFromMoref(mrefHost, "parent");
                if (hostFolder == null) {
                    logger.Error(strApiName, "Unable to get host compute resource {0}", strHostName);
                    return false;
                }

                ManagedObjectReference envBrowser = (ManagedObjectReference)vmUtils._GetPropFromMoref(hostFolder, "environmentBrowser");
                if (envBrowser == null) {
                    logger.Error(strApiName, "Unable to get host environment browser {0}", strHostName);
                    return false;
                }

                VirtualMachineConfigOption vmConfigOption = null;
                try {
                    // The key asks for the config option of the requested version on this host.
                    vmConfigOption = _connection.Service.QueryConfigOption(envBrowser, strVMXVersion2, mrefHost);
                }
                catch (SoapException se)
                {
                    // When the server rejects that key with an InvalidArgumentFault, the query is
                    // repeated with a null key, so the host's default config option is used and
                    // its hwVersion still bounds the comparison. Any other SOAP fault is rethrown
                    // into the outer catch, which returns false.
                    if (se.Detail.FirstChild.LocalName.Equals("InvalidArgumentFault"))
                    {
                        // if we fail, give second attempt at vmx version without query.
                        vmConfigOption = _connection.Service.QueryConfigOption(envBrowser, null, mrefHost);
                    }
                    else
                    {
                        throw se;
                    }
                }
                
                if (vmConfigOption == null) {
                    logger.Error(strApiName, "Unable to query config option from environment browser {0}", strHostName);
                    return false;
                }

                // Only a higher requested version fails: a request of 15 against a reported
                // hwVersion of 13 returns false, while 13 or lower returns true.
                if (nVmxVersion > vmConfigOption.hardwareOptions.hwVersion) {
                    String serverVersion = vmUtils.GetHostVersionString(mrefHost, true);
                    logger.Error(strApiName, "Host [{0}] Version [{1}] does not support hardware version [{2}], default version supported is [{3}]", strHostName, serverVersion, strVMXVersion2, vmConfigOption.hardwareOptions.hwVersion);
                    // Only this failure sets a user-facing lastErrorString; the earlier failures
                    // are just logged.
                    lastErrorString = "Virtual machine hardware version [" + strVMXVersion2 + "] is not supported by host [" + strHostName + "]." +
                        " Virtual hardware version [" + vmConfigOption.hardwareOptions.hwVersion.ToString() + "] is the highest version supported by the host.";
                    return false;
                }

                return true;
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Finds a snapshot of the VM by its moref value and returns its name, creation time,
        /// backup manifest file and quiesced flag. The outputs are set to empty, DateTime.MinValue
        /// and false first, so callers see those defaults whenever false is returned, whether the
        /// snapshot is absent or a lookup throws.
        /// </summary>
        public bool GetSnapshotInfo(string strVMName, string strVMGuid, string strSnapshotMoref, out string snapshotName, out DateTime createTime, out string backupManifestFile, out bool quiesced) {
            string strApiName = "GetSnapshotInfo";
            snapshotName = "";
            createTime = DateTime.MinValue;
            backupManifestFile = "";
            quiesced = false;

            try {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);

                // The snapshot property holds the whole tree; its rootSnapshotList is searched
                // recursively.
                VirtualMachineSnapshotInfo snapList = (VirtualMachineSnapshotInfo)vmUtils._GetPropFromMoref(vmMoref, "snapshot");
                if (FindSnapshotInfo(snapList.rootSnapshotList, strSnapshotMoref, 
                                     ref snapshotName, ref createTime, ref backupManifestFile, ref quiesced))
                    return true;
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Depth-first pre-order search over the snapshot tree: each node is compared before its
        /// children, and the first node whose moref value equals the string wins, so the ref
        /// outputs are written only on a match. Example: roots [A, B] with A's child C; looking for
        /// C checks A, then C, and never reaches B.
        /// </summary>
        private bool FindSnapshotInfo(VirtualMachineSnapshotTree[] snapshotTree, string strSnapshotMoref,
                                      ref string snapshotName, ref DateTime createTime, ref string backupManifestFile, ref bool quiesced) {
            foreach (VirtualMachineSnapshotTree tree in snapshotTree) {
                if (tree.snapshot.Value == strSnapshotMoref) {
                    snapshotName = tree.name;
                    createTime = tree.createTime;
                    backupManifestFile = tree.backupManifest;
                    quiesced = tree.quiesced;
                    return true;
                }
                else if (tree.childSnapshotList != null) {
                    if (FindSnapshotInfo(tree.childSnapshotList, strSnapshotMoref, ref snapshotName, ref createTime, 
                                         ref backupManifestFile, ref quiesced))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums the sizes of disk extent files that belong to disks newer than the given snapshot.
        /// The snapshot's config yields every backing file in each disk's parent chain; each disk
        /// extent in the VM's file layout has its suffix stripped and is skipped when the stripped
        /// name is in that set. On an exception false is returned and snapshotSize keeps whatever
        /// had been summed so far.
        /// </summary>
        public bool GetSnapshotSize(string strVMName, string strVMGuid, string strSnapshotMoRef, out UInt64 snapshotSize) {
            string strApiName = "GetSnapshotSize";
            snapshotSize = 0;
            try {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null) {
                    logger.Error(strApiName, "Can't find VM [{0}][{1}]", strVMName, strVMGuid);
                    return false;
                }

                // when requested snapshot moref is empty, consider linked clone
                ManagedObjectReference snapMoref;
                // _GetSnapshotMorefFromVMMoref supplies the moref in that case; a null result from
                // either branch ends the call with false.
                if (string.IsNullOrEmpty(strSnapshotMoRef))
                    snapMoref = _GetSnapshotMorefFromVMMoref(vmMoref);
                else
                    snapMoref = vmUtils.CreateMoref(strSnapshotMoRef, EMObjTypeV1.VirtualMachineSnapshot.ToString());
                if (snapMoref == null) {
                    logger.Error(strApiName, "Can't find VM [{0}][{1}] snapshot [{2}]", strVMName, strVMGuid, strSnapshotMoRef);
                    return false;
                }

                // get snapshot config
                VirtualMachineConfigInfo vmConfig = (VirtualMachineConfigInfo)_GetPropFromMoref(snapMoref, "config");
                if (vmConfig == null) {
                    logger.Error(strApiName, "Failed to get VM [{0}][{1}] snapshot [{2}] config", strVMName, strVMGuid, strSnapshotMoRef);
                    return false;
                }
                // A set, so disks sharing a base file add each chain member once.
                HashSet<string> parentFiles = new HashSet<string>();
                foreach (VirtualDevice virtualDevice in vmConfig.hardware.device) {
                    if (virtualDevice is VirtualDisk) {
                        VirtualDisk disk = virtualDevice as VirtualDisk;
                        if (disk.backing is VirtualDiskFlatVer2BackingInfo) {
                            // Walks from the snapshot's own backing file up through every parent,
                            // so the set holds the whole chain for each flat disk. Example: a disk
                            // on vm-000001.vmdk whose parent is vm.vmdk adds both names.
                            for (VirtualDiskFlatVer2BackingInfo vdiskFlatVer2 = disk.backing as VirtualDiskFlatVer2BackingInfo;
                                 (vdiskFlatVer2 != null); vdiskFlatVer2 = vdiskFlatVer2.parent) {
                                parentFiles.Add(vdiskFlatVer2.fileName);
                            }
                        }
                        else if (disk.backing is VirtualDiskRawDiskMappingVer1BackingInfo) {
                            // Raw device mapping backings are walked the same way; other backing
                            // types add nothing.
                            for (VirtualDiskRawDiskMappingVer1BackingInfo vdiskRaw = disk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;
                                 (vdiskRaw != null); vdiskRaw = vdiskRaw.parent) {
                                parentFiles.Add(vdiskRaw.fileName);
                            }
                        }
                    }
                }

                // get VM File layout
                List<SVMFileLib> vmFileList;
                // The layout is read for the VM itself, not the snapshot, so it also lists files
                // of disks created after the snapshot; the null, empty and zero arguments are
                // passed as they stand.
                if (!GetFileListFromLayoutEx(vmMoref, null, "", 0, out vmFileList)) {
                    logger.Error(strApiName, "Failed to get VM [{0}][{1}] file layout", strVMName, strVMGuid);
                    return false;
                }
                foreach (SVMFileLib vmFile in vmFileList) {
                    // Only disk files flagged as extents count; descriptors and other VM files are
                    // skipped.
                    if (((vmFile.eFileType != EVMFileTypeLib.diskFile) || (vmFile.diskExtent == false)))
                        continue;

                    // The text from the last '-' up to the last '.' is cut out to turn an extent
                    // name back into its disk's name. Example: vm-flat.vmdk becomes vm.vmdk and
                    // vm-000002-delta.vmdk becomes vm-000002.vmdk. A name without '-' gives an
                    // index of -1, so Remove throws and the outer catch returns false.
                    int backingFileNameStindex = vmFile.strName.LastIndexOf('-');
                    int extnNameStindex = vmFile.strName.LastIndexOf('.');
                    string removeExtnName = vmFile.strName.Remove(backingFileNameStindex, (extnNameStindex - backingFileNameStindex));

                    // Continuing the example with a chain of vm-000001.vmdk and vm.vmdk:
                    // vm-flat.vmdk and vm-000001-delta.vmdk are skipped, while
                    // vm-000002-delta.vmdk is added to the total.
                    if (parentFiles.Contains(removeExtnName)) {
                        logger.debugLvl(10, "Skipping snapshot file {0}", vmFile.strName);
                        continue;
                    }

                    logger.debugLvl(2, "Adding {0:n0} bytes for {1}", vmFile.lSize, vmFile.strName);
                    // lSize is cast to UInt64 before adding, and the running sum is kept in the
                    // out parameter itself.
                    snapshotSize += (UInt64)vmFile.lSize;
                }
                return true;
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Delegates to vmOperation and, only on failure, copies its last error string so callers
        /// of this class can read it here.
        /// </summary>
        public bool ReconfigureVMNetworks(string strVMName, string strVMGuid, List<SVMNetworkCardLib> networkCardList, bool applyToAllNics) {
            bool bResult = vmOperation.ReconfigureVMNetworks(strVMName, strVMGuid, networkCardList, applyToAllNics);
            if (!bResult)
                lastErrorString = vmOperation.GetLastErrorString();
            return bResult;
        }

        /// <summary>
        /// Same delegation pattern as ReconfigureVMNetworks; the boot order, CD flag and both EFI
        /// flags pass through unchanged.
        /// </summary>
        public bool ReconfigureVMBootOptions(string strVMName, string strVMGuid, List<string> bootDiskFileOrder, bool bootFromCD,
                                             bool efiSecureBootSpecified, bool efiSecureBoot) {
            bool bResult = vmOperation.ReconfigureVMBootOptions(strVMName, strVMGuid, bootDiskFileOrder, bootFromCD,
                                                                efiSecureBootSpecified, efiSecureBoot);
            if (!bResult)
                lastErrorString = vmOperation.GetLastErrorString();
            return bResult;
        }

        /// <summary>
        /// Returns whatever the performance helper returns and fills pemb through it; the condition
        /// map is passed on unchanged.
        /// </summary>
        public int GetPerformanceCounters(ManagedObjectReference vmMoref, string strVMName, 
                                          Dictionary<wEAlarmCondition, Tuple<int, int>> cond,
                                          ref PerfEntityMetricBase pemb) {
            // The performance helper is created and initialised once, on first use. After that it
            // is only re-checked against the current connection.
            if (m_perfInfo == null) {
                // The helper keeps the connection, strFocus and logger supplied at this creation;
                // later calls only ask it to check the current connection.
                m_perfInfo = new CPerfInfo(_connection, strFocus, logger);
                m_perfInfo.Init();
            }
            else {
                m_perfInfo.checkConnection(_connection);
            }

            return m_perfInfo.GetPerformanceCounters(vmMoref, strVMName, cond, ref pemb);
        }

        /// <summary>
        /// Reverts by looking the snapshot up first: the moref is resolved to its name and creation
        /// time through GetSnapshotInfo, and vmOperation.RevertSnapshot is then called with that
        /// name and time rather than the moref. Returns false if either step fails; the manifest
        /// and quiesced outputs are not used.
        /// </summary>
        public bool RevertToSnapshot(string strVMName, string strVMGuid, string strSnapshotMoref) {
            string strApiName = "RevertToSnapshot";
            string snapshotName = "";
            DateTime createTime = new DateTime();
            string backupManifestFile;
            bool quiesced;

            if (!GetSnapshotInfo(strVMName, strVMGuid, strSnapshotMoref, out snapshotName, out createTime, out backupManifestFile, out quiesced)) {
                logger.Error(strApiName, "Failed to find snapshot with Moref - {0}", strSnapshotMoref);
                return false;
            }

            if (!vmOperation.RevertSnapshot(strVMName, strVMGuid, snapshotName, createTime, true)) {
                logger.Error(strApiName, "Failed to revert to snapshot with Moref - {0}", strSnapshotMoref);
                return false;
            }

            logger.Debug(strApiName, "Reverted VM {0} to snapshot with Moref - {1}", strVMName, strSnapshotMoref);
            return true;
        }

        /// <summary>
        /// Returns the first file ending in .vmsn listed for the given snapshot in the VM's layout
        /// property. An empty string comes back when the moref is empty or cannot be built, the VM
        /// is not found, or no such file exists. EndsWith here is case-sensitive and uses the
        /// current culture.
        /// </summary>
        public string GetSnapshotFileNameUsingSnapMoref(string strVMName,
            string strVMGUID,
            string strSnapshotMoref)
        {
            string strApiName = "GetSnapshotFileNameUsingSnapMoref";
            
            ManagedObjectReference vmMoref = null;
            ManagedObjectReference SnapMoref = null;
            string snapFileName = "";

            if (string.IsNullOrEmpty(strSnapshotMoref))
            {
                logger.Debug(strApiName, "Snapshot Moref received is empty");
                return snapFileName;
            }

            SnapMoref = vmUtils.CreateMoref(strSnapshotMoref, EMObjTypeV1.VirtualMachineSnapshot.ToString());

            if (SnapMoref == null)
            {
                string Details = "Failed to prepare Snapshot Moref for [" + strVMName + "] [" + strVMGUID + "] [" + strSnapshotMoref + "]";
                logger.Debug(strApiName, "{0}", Details);
                return snapFileName;
            }

            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);

            if (vmMoref == null)
            {
                logger.Debug(strApiName, "Could not find VM Moref for {0} {1}", strVMName, strVMGUID);
                return snapFileName;
            }
            
            VirtualMachineFileLayout layout = null;
            // The layout property lists each snapshot with its key and the files that belong to
            // it.
            layout = (VirtualMachineFileLayout)_GetPropFromMoref(vmMoref, "layout");
            VirtualMachineFileLayoutSnapshotLayout[] snaplayout = null;

            // get all the snapshot layout (none when the VM has no snapshot)
            snaplayout = layout.snapshot ?? new VirtualMachineFileLayoutSnapshotLayout[0];

            foreach (var snapsht in snaplayout)
            {
                // Only the Value is compared, so the moref type set by CreateMoref plays no part
                // in matching.
                if (snapsht.key.Value.Equals(SnapMoref.Value))
                {
                    foreach (var fName in snapsht.snapshotFile)
                    {
                        if (fName.EndsWith(".vmsn"))
                        {
                            return fName;
                        }
                    }
                }
            }

            return snapFileName;
        }


        /// <summary>
        /// Reference-counted start of the shared lease-renew timer: the first caller, or any caller
        /// after the count has fallen to zero, creates a new auto-resetting timer that invokes
        /// RenewAllLeases, and every caller increments the count. The lock keeps the check,
        /// creation and increment together, so two callers cannot both create a timer.
        /// </summary>
        void StartDiskLeaseRenewTimer() {
            string strApiName = "StartDiskLeaseRenewTimer";

            lock (c_diskLeaseRefreshTimerThreadCountLock) {
                // Only create timer if it has not been started, or if it has been stopped
                if ((c_diskLeaseRefreshTimerThreadCount == 0) || (c_diskLeaseRefreshTimer == null)) {
                    // The default is 120 seconds; a registry value named nDiskLeaseRenewInterval
                    // replaces it, with the full Int32 range accepted by the read.
                    int nRenewIntvl = 120; // 2 minutes
                    CVVSWrapperLibManaged.CVPIWrapper cpi = new CVVSWrapperLibManaged.CVPIWrapper();
                    cpi.getRegistryValue("nDiskLeaseRenewInterval", ref nRenewIntvl, Int32.MinValue, Int32.MaxValue);
                    // Values above 135 are capped: a registry setting of 300 gives 135 and a
                    // 135000 ms timer, while 60 stays at 60 seconds. Only the upper bound is
                    // enforced here.
                    if (nRenewIntvl > 135) nRenewIntvl = 135;
                    c_diskLeaseRefreshTimer = new System.Timers.Timer(nRenewIntvl * 1000);

                    // Elapsed is raised on a thread-pool thread, so RenewAllLeases runs apart from
                    // the thread that started the timer.
                    c_diskLeaseRefreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(RenewAllLeases);

                    c_diskLeaseRefreshTimer.AutoReset = true;
                    c_diskLeaseRefreshTimer.Enabled = true;
                    logger.Debug(strApiName, "Disk lease renew timer has started with an interval of {0} seconds", nRenewIntvl);
                }

                Interlocked.Increment(ref c_diskLeaseRefreshTimerThreadCount);
            }
        }

        /// <summary>
        /// Decrements the shared count and, once it reaches zero or below, stops and disposes the
        /// timer. The field is not cleared, but the next StartDiskLeaseRenewTimer sees a count of
        /// zero and creates a new timer. Each call must pair with one earlier start so the count
        /// stays balanced.
        /// </summary>
        void StopDiskLeaseRenewTimer() {
            string strApiName = "StopDiskLeaseRenewTimer";
            lock (c_diskLeaseRefreshTimerThreadCountLock) {
                Interlocked.Decrement(ref c_diskLeaseRefreshTimerThreadCount);
                if (c_diskLeaseRefreshTimerThreadCount <= 0) {
                    if (c_diskLeaseRefreshTimer != null) {
                        c_diskLeaseRefreshTimer.Stop();
                        c_diskLeaseRefreshTimer.Dispose();
                        logger.Debug(strApiName, "Disk lease renew timer has stopped");
                    }
                }
            }
        }

        /// <summary>
        /// Acquires a disk-manager lease on a disk of the given snapshot and builds its block map.
        /// Extents are grouped by backing element into RetTotalMapArea, the disk's total size is
        /// recorded, and the ddb options are copied into RetdiskAttributesList. Both ref outputs
        /// are replaced with fresh objects at the start, discarding earlier contents. Returns 1 on
        /// success and 0 on failure; the finally block releases the lease and stops the renew
        /// timer, also after the early returns inside the try.
        /// </summary>
        public int GetDiskBlockInfoList(
            string strVMName,
            string strVMUUID,
            string strSnapshotMoref,
            string strDiskPath,
            bool bMultiExtent,
            ref SDiskTotalBlockInfoLib RetTotalMapArea,
            ref List<SVMOptionValueLib> RetdiskAttributesList) {

            int nResult = 0;
            string strApiName = "GetDiskBlockInfoList";
            ManagedObjectReference DiskManagerMoref = null;
            HostDiskManagerLeaseInfo DiskManagerLeaseInfo = null;
            HostDiskBlockInfo hostBlockInfo = null;
            ManagedObjectReference leaseInfo = null;
            Int64 HostRemainingLengthToMap = 0;
            Int64 HostBlockMapStart = 0;
            bool bAllocationComplete = false;
            
            RetTotalMapArea = new SDiskTotalBlockInfoLib();
            RetdiskAttributesList = new List<SVMOptionValueLib>();
            RetTotalMapArea.TotalMapAreaList = new List<SDiskBlockMapInfoLib>();

            try
            {
                // A null moref from CreateMoref ends the call with 0 before any lease is taken or
                // the timer started.
                ManagedObjectReference snapshotMoref = vmUtils.CreateMoref(strSnapshotMoref, EMObjTypeV1.VirtualMachineSnapshot.ToString());

                if (snapshotMoref == null)
                {
                    logger.Debug(strApiName, "Failed to get snapshot Moref");
                    return nResult;
                }
                // When the connection reports no disk manager the whole mapping block is skipped,
                // and the call still returns 1 with empty results.
                DiskManagerMoref = _connection.InternalContent.diskManager;
                if (DiskManagerMoref != null)
                {
                    // get the disk manager lease info
                    DiskManagerLeaseInfo = GetHostDiskManagerLeaseInfo(bMultiExtent, DiskManagerMoref, snapshotMoref, strDiskPath);
                    // Every call here is paired with the StopDiskLeaseRenewTimer in the finally
                    // block, so the shared timer keeps running while at least one lease is open.
                    // The finally block stops it only when a disk manager was found, as here.
                    StartDiskLeaseRenewTimer();
                    if (DiskManagerLeaseInfo != null)
                    {
                        // The lease moref is needed for further region mappings; hostBlockInfo
                        // holds the first mapping window and is replaced by each
                        // LeaseMapDiskRegion call.
                        leaseInfo = DiskManagerLeaseInfo.lease;
                        hostBlockInfo = DiskManagerLeaseInfo.blockInfo;
                        RetTotalMapArea.totalsize = hostBlockInfo.size;

                        // These track the last extent copied across all passes; their sum is the
                        // end of the mapped data, used for the trailing-gap check below.
                        Int64 LogicalExtentStart = 0;
                        Int64 LengthToMap = 0;
                        
                        logger.DebugLvl(strApiName, 2, "Total Size:[{0}]", hostBlockInfo.size);
                        // Each pass merges the current mapping window, then either asks the lease
                        // for the next window or finishes. bAllocationComplete ends the loop,
                        // while the multi-extent and fully-mapped cases leave by break.
                        do
                        {
                            // get the first set of block info
                            if (hostBlockInfo != null)
                            {
                                foreach (HostDiskBlockInfoMapping map in hostBlockInfo.map)
                                {
                                    bool bFind = false;
                                    SDiskBlockMapInfoLib MapTotalInfo;
                                    MapTotalInfo = new SDiskBlockMapInfoLib();
                                    MapTotalInfo.MapAreaList = new List<SDiskBlockMapExtentLib>();
                                    MapTotalInfo.element = map.element;

                                    logger.DebugLvl(strApiName, 2, "Element:[{0}] HostBlockMapLength:[{1}] HostBlockMapStart:[{2}]", map.element.ToString(), hostBlockInfo.mapLength, hostBlockInfo.mapStart);

                                    // Extents are grouped per element: an element already in the
                                    // result gets the new extents appended to its list, otherwise
                                    // a new entry is added. Example: two passes both reporting
                                    // element E yield one entry for E holding the extents of both
                                    // passes.
                                    foreach (SDiskBlockMapInfoLib RetdiskChainList in RetTotalMapArea.TotalMapAreaList)
                                    {
                                        if (RetdiskChainList.element.Equals(MapTotalInfo.element))
                                        {
                                            // add the map information to the return value
                                            foreach (HostDiskBlockInfoExtent extent in map.extent)
                                            {
                                                SDiskBlockMapExtentLib extentData;

                                                // The struct is filled field by field; the chained
                                                // assignments also record this extent as the latest
                                                // seen.
                                                extentData.length = LengthToMap = extent.length;
                                                extentData.logicalStart = LogicalExtentStart = extent.logicalStart;
                                                extentData.physicalStart = extent.physicalStart;
                                                logger.DebugLvl(strApiName, 2, "Map logical Start:[{0}] Map physical Start:[{1}] length to read:[{2}]", extent.logicalStart, extent.physicalStart, extent.length);
                                                RetdiskChainList.MapAreaList.Add(extentData);
                                            }
                                            bFind = true;
                                            break;
                                        }
                                    }

                                    if (!bFind)
                                    {
                                        // add the map information to the return value
                                        foreach (HostDiskBlockInfoExtent extent in map.extent)
                                        {
                                            SDiskBlockMapExtentLib extentData;
                                            extentData.length = LengthToMap = extent.length;
                                            extentData.logicalStart = LogicalExtentStart = extent.logicalStart;
                                            extentData.physicalStart = extent.physicalStart;
                                            logger.DebugLvl(strApiName, 2, "Map logical Start:[{0}] Map physical Start:[{1}] length to read:[{2}]", extent.logicalStart, extent.physicalStart, extent.length);
                                            MapTotalInfo.MapAreaList.Add(extentData);
                                        }
                                        RetTotalMapArea.TotalMapAreaList.Add(MapTotalInfo);
                                    }
                                }
                                // The block info filled in during init might lack the entire VMDK file
                                // blocks. It allocates blocks only in pages of 18MB (initial allocation) of file
                                // For filling in initial data we don't need multiple map calls, in global optimization code we
                                // will map the entire VMDK file in 18MB chunks making multiple map calls
                                if (bMultiExtent)
                                {
                                    logger.Debug(strApiName, "This is multi-extent datastore.Disk Path: [{0}]", strDiskPath);
                                    break;
                                }

                                // The next window starts right after the current one. Example:
                                // size 40, mapStart 0 and mapLength 18 give a next start of 18
                                // with 22 left; the next window of 18 gives 36 with 4 left, and a
                                // window of 4 brings the remainder to 0.
                                HostBlockMapStart = (hostBlockInfo.mapStart + hostBlockInfo.mapLength);

                                HostRemainingLengthToMap = hostBlockInfo.size - HostBlockMapStart;
                                logger.DebugLvl(strApiName, 2, "Map Start:[{0}] Map Len:[{1}]", HostBlockMapStart, HostRemainingLengthToMap);

                                // we'll keep track of how big the entire VMDK file is
                                // we can only map files locally that appear allocated
                                if (HostRemainingLengthToMap != 0)
                                {
                                    // This is the last extent. Assume it is fully allocated at the end of call or when in a position
                                    // not to get any more mappings
                                    if (hostBlockInfo.mapLength == 0 && (hostBlockInfo.mapStart + HostRemainingLengthToMap == hostBlockInfo.size))
                                    {
                                        // create a "alias" map
                                        logger.DebugLvl(strApiName, 2, "HostBlockMapLength is zero..Adding the last extent");

                                        // With mapLength 0 the size check above always holds,
                                        // since the remainder was computed from that same start.
                                        // Every entry whose element appears in the current window
                                        // and whose extent starts exactly at the next map start
                                        // gets an extent of the remaining length with
                                        // physicalStart 0. Example: size 40, mapStart 36,
                                        // mapLength 0 gives 4, so an extent at 36 becomes length
                                        // 4.
                                        foreach (SDiskBlockMapInfoLib chain in RetTotalMapArea.TotalMapAreaList)
                                        {
                                            foreach (HostDiskBlockInfoMapping map in hostBlockInfo.map)
                                            {
                                                if (chain.element.Equals(map.element))
                                                {
                                                    logger.DebugLvl(strApiName, 2, "Updating the last extent for element:[{0}]", chain.element.ToString());
                                                    // Entries are replaced by index because the list
                                                    // holds structs; changing a copy taken from the list
                                                    // would leave the list as it was.
                                                    for (int i = 0; i < chain.MapAreaList.Count; i++)
                                                    {
                                                        if (chain.MapAreaList[i].logicalStart == HostBlockMapStart)
                                                        {
                                                            logger.DebugLvl(strApiName, 2, "Updating length to read for offset:[{0}]", chain.MapAreaList[i].logicalStart);
                                                            SDiskBlockMapExtentLib map1;

                                                            map1.logicalStart = chain.MapAreaList[i].logicalStart;
                                                            map1.physicalStart = 0;
                                                            map1.length = HostRemainingLengthToMap;
                                                            chain.MapAreaList[i] = map1;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Setting the flag ends the do-while after this pass.
                                        bAllocationComplete = true;

                                    }
                                    else
                                    {
                                        // map the remaining region of the disk through the lease
                                        if (leaseInfo != null)
                                        {
                                            // On success hostBlockInfo now holds the next window
                                            // and the loop runs again; on failure the call returns
                                            // 0 and the finally block still releases the lease and
                                            // stops the timer.
                                            if (LeaseMapDiskRegion(HostBlockMapStart, HostRemainingLengthToMap, ref leaseInfo, ref hostBlockInfo) == false)
                                            {
                                                logger.Error(strApiName, "Failed to GetRemainingDiskMap NextMapStart [{0}] RemainingMaplength[{1}]", HostBlockMapStart, HostRemainingLengthToMap);
                                                return 0;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Nothing is left to map, so this pass is the last; only a gap
                                    // after the final extent may still need covering.
                                    bAllocationComplete = true;
                                    // When the last extent ends before the disk size, the tail is
                                    // added as a zero-physical extent under the element
                                    // "<ZERO>/00000", appended to an existing entry with that
                                    // element or to a new one. Example: size 100 with a last
                                    // extent at 80 of length 10 adds an extent at 90 of length 10.
                                    if (LogicalExtentStart + LengthToMap != hostBlockInfo.size)
                                    {
                                        // This is a case where the written blocks are at the end of the disk. We do a mapping of the
                                        // blocks a page at a time. Hence when this happens add an explicit map for it
                                        bool bFound = false;
                                        foreach (SDiskBlockMapInfoLib chain in RetTotalMapArea.TotalMapAreaList)
                                        {
                                            if (chain.element.Equals("<ZERO>/00000"))
                                            {
                                                bFound = true;
                                                SDiskBlockMapExtentLib map;
                                                map.length = (hostBlockInfo.size - (LogicalExtentStart + LengthToMap));
                                                map.logicalStart = LogicalExtentStart + LengthToMap;
                                                map.physicalStart = 0;
                                                logger.DebugLvl(strApiName, 2, "Last Map logical Start:[{0}] Map physical Start:[{1}] length to read:[{2}]", map.logicalStart, map.physicalStart, map.length);
                                                chain.MapAreaList.Add(map);
                                            }
                                        }

                                        if (!bFound)
                                        {
                                            SDiskBlockMapInfoLib MapTotalInfo;
                                            MapTotalInfo = new SDiskBlockMapInfoLib();
                                            MapTotalInfo.MapAreaList = new List<SDiskBlockMapExtentLib>();
                                            MapTotalInfo.element = "<ZERO>/00000";
                                            SDiskBlockMapExtentLib extentData;

                                            extentData.length = (hostBlockInfo.size - (LogicalExtentStart + LengthToMap));
                                            extentData.logicalStart = LogicalExtentStart + LengthToMap;
                                            extentData.physicalStart = 0;
                                            logger.DebugLvl(strApiName, 2, "Last Map logical Start:[{0}] Map physical Start:[{1}] length to read:[{2}]", extentData.logicalStart, extentData.physicalStart, extentData.length);
                                            MapTotalInfo.MapAreaList.Add(extentData);
                                            RetTotalMapArea.TotalMapAreaList.Add(MapTotalInfo);
                                        }
                                    }

                                    // Leaves the do-while at once; bAllocationComplete is also
                                    // set, so the loop condition agrees.
                                    break;
                                }
                            }
                        }
                        while (bAllocationComplete == false);

                        // we have complete information for this guy
                        // Get the disk attributes
                        foreach (OptionValue option in DiskManagerLeaseInfo.ddbOption)
                        {
                            SVMOptionValueLib valueLib;
                            valueLib.key = option.key;
                            // Each option value is stored through ToString, so the list holds only
                            // keys and string values.
                            valueLib.value = option.value.ToString();
                            RetdiskAttributesList.Add(valueLib);
                        }
                    }
                    else
                    {
                        // A failed acquisition returns 0; the finally block still stops the timer
                        // started above, while there is no lease to release.
                        logger.Debug(strApiName, "AcquireLease Failed");
                        return 0;
                    }
                }
                // Reached after a full mapping, or when no disk manager was found.
                nResult = 1;
            }
            catch (Exception ex)
            {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
                nResult = 0;
            }
            finally
            {
                // Releases only a lease that was actually acquired; DiskManagerLeaseInfo stays
                // null when acquisition failed or threw.
                if (DiskManagerLeaseInfo != null)
                {
                    if (DiskManagerLeaseInfo.lease != null)
                    {
                        logger.Debug(strApiName, "Releasing the Disk lease:[{0}] for Disk Path:[{1}]", DiskManagerLeaseInfo.lease.Value.ToString(), strDiskPath);
                        // A failed release is only logged, so the renew timer below is still
                        // stopped and the result is kept.
                        try
                        {
                            _connection.Service.ReleaseLease(DiskManagerLeaseInfo.lease);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(strApiName, "Exception - {0}", ex.ToString());
                        }
                    }
                }
                // Mirrors the condition under which StartDiskLeaseRenewTimer was called, keeping
                // the shared count balanced.
                if (DiskManagerMoref != null)
                    StopDiskLeaseRenewTimer();
            }
            return nResult;
        }

        /// <summary>
        /// Timer callback for the shared renew timer: asks the disk manager to renew every lease it
        /// holds in one call, so no per-lease list is kept here. Exceptions are logged and the
        /// auto-resetting timer keeps firing.
        /// </summary>
        void RenewAllLeases(Object source, System.Timers.ElapsedEventArgs args) {
            string strApiName = "RenewAllLeases";
            try {
                _connection.Service.RenewAllLeases(_connection.InternalContent.diskManager);
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception: [{0}]", ex.ToString());
            }
        }

        /// <summary>
        /// Acquires a lease on the given disk of the snapshot: multi-extent disks use AcquireLease,
        /// all others AcquireLeaseExt with the extra flag set to true. Returns null after logging
        /// when the call throws; GetDiskBlockInfoList treats null as a failed acquisition.
        /// </summary>
        public HostDiskManagerLeaseInfo GetHostDiskManagerLeaseInfo(bool bMultiExtent, ManagedObjectReference DiskManagerMoref, ManagedObjectReference snapshotMoref, string strDiskPath) {
            string strApiName = "GetHostDiskManagerLeaseInfo";
            HostDiskManagerLeaseInfo DiskManagerLeaseInfo = null;

            try {
                if (bMultiExtent) {
                    DiskManagerLeaseInfo = _connection.Service.AcquireLease(DiskManagerMoref, snapshotMoref, strDiskPath);
                }
                else {
                    DiskManagerLeaseInfo = _connection.Service.AcquireLeaseExt(DiskManagerMoref, snapshotMoref, strDiskPath, true);
                }

                if (DiskManagerLeaseInfo != null)
                    logger.Debug(strApiName, "Acquired New Disk lease:[{0}] for Disk Path:[{1}]", DiskManagerLeaseInfo.lease.Value.ToString(), strDiskPath);
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
                DiskManagerLeaseInfo = null;
            }
            return DiskManagerLeaseInfo;
        }

        /// <summary>
        /// Asks the lease for the block map of the region starting at NextMapStart with the given
        /// remaining length and stores it in hostDiskBlockInfo through ref. On an exception the ref
        /// value is left as it was and false is returned; leaseInfo is never changed although it is
        /// passed by ref.
        /// </summary>
        public bool LeaseMapDiskRegion(Int64 NextMapStart, Int64 RemainingMaplength, ref ManagedObjectReference leaseInfo, ref HostDiskBlockInfo hostDiskBlockInfo) {
            string strApiName = "LeaseMapDiskRegion";

            try {
                hostDiskBlockInfo = _connection.Service.LeaseMapDiskRegion(leaseInfo, NextMapStart, RemainingMaplength);
                logger.DebugLvl(strApiName, 2, "LeaseMapDiskRegion successful");
                return true;
            }
            catch (Exception ex) {
                logger.Error(strApiName, "Exception - {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Acknowledges every triggered alarm on the VM and then sets each one's status to green. A
        /// null alarm list counts as empty and returns true. Returns false if the VM is not found
        /// or any call throws; alarms handled before the throw keep their new state.
        /// </summary>
        public bool ClearVMAlarms(string strVMName, string strVMGUID) {
            try {
                ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);
                if (vmMoref == null)
                    return false;

                var arrayOfAlarmStates = (AlarmState[])_GetPropFromMoref(vmMoref, "triggeredAlarmState");
                foreach (var alarmState in arrayOfAlarmStates ?? new AlarmState[0]) {
                    _connection.Service.AcknowledgeAlarm(
                        _connection.ServiceContent.alarmManager,
                        alarmState.alarm,        // to which alarm?
                        alarmState.entity);      // on whom?

                    // Reset triggering condition, because we have set it to true above to ensure "reset" is valid
                    // Set triggering condition (this is important if alarm appears again, for some reason, you cannot acknowledge it again...)
                    _connection.Service.SetAlarmStatus(
                        _connection.ServiceContent.alarmManager,
                        alarmState.alarm,    // for which alarm we want to change the status? 
                        alarmState.entity,   // for which host we want to change the status? 
                        ManagedEntityStatus.green);     // disarm to state green
                }

                return true;
            }
            catch (Exception ex) {
                logger.error("Exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Delegates to vmOperation; a null or empty return string signals failure, and only then
        /// is the last error copied.
        /// </summary>
        public string AddRDMToVM(string strVMName, string strVMGUID, string strVMFolderName,
            string strDatastoreName, int nRDMCompatMode, int nIndependentMode, int nPersistentMode, string strLunUUID) {
            string strReturn = vmOperation.AddRDMToVM(strVMName, strVMGUID, strVMFolderName, strDatastoreName,
                                                       nRDMCompatMode, nIndependentMode, nPersistentMode, strLunUUID);
            if ((strReturn == null) || (strReturn.Length == 0)) {
                lastErrorString = vmOperation.GetLastErrorString();
            }
            return strReturn;
        }

        /// <summary>
        /// Fills dsInfoLib with extent information for the SCSI LUN whose uuid matches. Both lists
        /// are replaced once the host is found, so a later failure leaves them empty. When no LUN
        /// matches, true is returned with empty lists; only the first match is used.
        /// </summary>
        public bool GetLUNInformationForRDM(string strESXServer, string strLUNUUID, ref SDatastoreInfoLib dsInfoLib) {
            string strApiName = "GetLUNInformationForRDM";
            ManagedObjectReference hostMoref = null;
            hostMoref = vmUtils.GetHostMoref(strESXServer);
            if (hostMoref == null) {
                logger.Debug(strApiName, "Could not get the moref of the host [{0}]", strESXServer);
                return false;
            }

            dsInfoLib.extentsList = new List<string>();
            dsInfoLib.extentsInfoList = new List<SSCSILUNInfoLib>();

            try {
                // Only the first dynamic property is read, and its value is cast to the LUN array.
                DynamicProperty[] localPropertyarray = vmUtils.getDynamicProarray(hostMoref, "config.storageDevice.scsiLun");
                ScsiLun[] objArray = (ScsiLun[])localPropertyarray[0].val;

                if (objArray == null) {
                    logger.Debug(strApiName, "Cannot fetch scsiLun for the host [{0}]", strESXServer);
                    return false;
                }

                // get the exact scsi lun information
                for (int lcv = 0; lcv < objArray.Length; lcv++) {
                    // String.Equals here is ordinal and case-sensitive.
                    if (objArray[lcv].uuid.Equals(strLUNUUID)) {
                        string strExtentID = "";
                        SSCSILUNInfoLib objDSNaa = new SSCSILUNInfoLib();
                        datastore.PopulateExtentInformation(hostMoref, objArray[lcv], ref strExtentID, ref objDSNaa);
                        dsInfoLib.extentsList.Add(strExtentID);
                        dsInfoLib.extentsInfoList.Add(objDSNaa);
                        break;
                    }
                }
            }
            catch (Exception ex) {
                logger.Debug(strApiName, "GetLUNInformationForRDM exception - {0}", ex.ToString());
                // Only the exception path sets lastErrorString; the other false returns just log.
                lastErrorString = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a log bundle task on the diagnostic manager, waits for it, and returns the
        /// download URL of the first bundle, or an empty string when the task does not succeed or
        /// yields no output.
        /// </summary>
        private string GenerateLogBundle(string esxHostName) {
            bool bIncludeDefault = false;
            // One slot: filled with the named host's moref, or left null when no host name is
            // given.
            ManagedObjectReference[] hostArray = new ManagedObjectReference[1];

            // esxHostName will be available in case of VC, and empty in case of ESX
            if (!string.IsNullOrEmpty(esxHostName)) {
                hostArray[0] = vmUtils.GetHostMoref(esxHostName);
                // Default logs are included for a direct host connection or when no host is named;
                // with a vCenter connection and a named host only that host's bundle is requested.
                if (!IsVCenterConnection())
                    bIncludeDefault = true;
            }
            else {
                bIncludeDefault = true;
            }

            ManagedObjectReference diagmgrMoref = _connection.ServiceContent.diagnosticManager;
            ManagedObjectReference taskMoref = _connection.Service.GenerateLogBundles_Task(
                       diagmgrMoref,
                       bIncludeDefault,
                       hostArray);

            object output;
            // Any task state other than "success" counts as failure.
            if (vmUtils.WaitForTask(taskMoref, out output) != "success") {
                return "";
            }
            if (output == null)
                return "";
            DiagnosticManagerBundleInfo[] bundleInfo = (DiagnosticManagerBundleInfo[])output;
            string bundleURL = bundleInfo[0].url;
            return bundleURL.Replace("/*", "/" + _connection.GetHost());
        }

        /// <summary>
        /// Generates a bundle, then downloads it into localFolder under the file name taken after
        /// the URL's last '/'. An empty host name is shown as the connected host in the log text
        /// and is passed on to GenerateLogBundle as is. Returns false when no URL is produced, the
        /// download reports failure, or anything throws.
        /// </summary>
        private bool DownloadLogBundle(string esxHostName, string localFolder) {
            string strApiName = "DownloadLogBundle";
            try {
                string esxDisplayName = esxHostName;
                if (string.IsNullOrEmpty(esxDisplayName))
                    esxDisplayName = _connection.GetHost();
                logger.Debug(strApiName, "Generating log bundle for [{0}]", esxDisplayName);
                string url = GenerateLogBundle(esxHostName);
                if (string.IsNullOrEmpty(url))
                    return false;
                string fname = url.Substring(url.LastIndexOf('/') + 1);
                string lpath = Path.Combine(localFolder, fname);

                logger.Debug(strApiName, "Downloading log bundle for [{0}]", esxDisplayName);
                if (!vmHttpClient._DownloadFile(lpath, url, null))
                    return false;
                logger.Debug(strApiName, "Generated and downloaded log bundle for [{0}] to [{1}]", esxDisplayName, lpath);
                return true;
            }
            catch (Exception ex) {
                logger.Error(strApiName, "exception - {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Public entry point for a named host's bundle.
        /// </summary>
        public bool DownloadHostLogBundle(string esxHostName, string localFolder) {
            return DownloadLogBundle(esxHostName, localFolder);
        }

        /// <summary>
        /// The empty host name makes GenerateLogBundle request the connected server's bundle with
        /// default logs included.
        /// </summary>
        public bool DownloadServerLogBundle(string localFolder) {
            return DownloadLogBundle("", localFolder);
        }

        /// <summary>
        /// Adds a virtual network on the named host through vmOperation. An unknown host returns
        /// false without touching lastErrorString; a failed add copies vmOperation's error.
        /// </summary>
        public bool AddVirtualNetwork(string networkName, string esxHostName) {
            ManagedObjectReference hostMoref;
            hostMoref = vmUtils.GetHostMoref(esxHostName);

            if (hostMoref == null) {
                return false;
            }

            if (!vmOperation.AddVirtualNetwork(hostMoref, networkName)) {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }

            return true;
        }


    }
}
