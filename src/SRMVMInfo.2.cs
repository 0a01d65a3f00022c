/*
 * Fills an SVMInfoLib record for one virtual machine from vSphere data: video RAM, network cards
 * and a VMI ROM flag from the hardware device list, tools version and log directory from the
 * config, per-datastore space usage, and memory allocation settings. fillSRMVMAllInfo is the entry
 * point and runs the hardware, config, perf, datastore and resource steps in that order. The
 * datastore step first builds allVMFiles from the VM's file layout. It then browses each
 * datastore's folder named after the VM and sorts every file it finds by matching it against that
 * list. vmUtils and _connection must point at the same connection, which setConnection keeps in
 * step.
 */
using System;
using System.Collections.Generic;
using Vim25Api;
using CVVSWrapperLibManaged;
using System.Web.Services.Protocols;

namespace VISDKWrapper
{
    class SRMVMInfo : TalneRen
    {
        public EvDebugWrapper logger;
        /// <summary>
        /// One file from the VM's layout, tagged with one of the VM_FILE_TYPE_* values. Because it
        /// is a struct, each Add to allVMFiles stores a copy, so one instance can be reused while
        /// filling the list.
        /// </summary>
        public struct VMFileLayout
        {
            public int fileType;
            public string fileName;
        };

        private VMUtils vmUtils;

        /* VM file type */
        public const int VM_FILE_TYPE_DISK = 1;
        public const int VM_FILE_TYPE_SNAPSHOT = 2;
        public const int VM_FILE_TYPE_LOG = 3;
        public const int VM_FILE_TYPE_CONFIG = 4;
        public const int VM_FILE_TYPE_SWAP = 5;

        /// <summary>
        /// Replaced with a new list on every fillSRMVMDataStoreInfo call, so it only ever describes
        /// the VM handled by the latest call.
        /// </summary>
        public List<VMFileLayout> allVMFiles;

        /// <summary>
        /// _connection comes from the base class; vmUtils is built from it here so that task waits
        /// go through the same connection.
        /// </summary>
        public SRMVMInfo(SvcConnection _pconnection, EvDebugWrapper _logger)
        {
            _connection = _pconnection;
            vmUtils = new VMUtils(_connection, _logger);
            logger = _logger;
        }

        /// <summary>
        /// The helper is rebuilt so that waiting on tasks uses the new connection. vmUtils is
        /// per instance, so the change reaches this instance only.
        /// </summary>
        public void setConnection(SvcConnection _bConnection)
        {
            _connection = _bConnection;
            vmUtils = new VMUtils(_connection, logger);
        }

        /// <summary>
        /// Returns true only when WaitForTask reports the string "success". result is assigned
        /// before the wait, so on a failed task it still holds the task reference. Any exception is
        /// logged and turned into false.
        /// </summary>
        private Boolean getDatastoreBrowseResult(ManagedObjectReference hdb, string dsName,
                                        HostDatastoreBrowserSearchSpec spec,
                                        ref ManagedObjectReference result)
        {
            string strLogCat = "SearchDatastore_Task";

            try
            {
                result = _connection.Service.SearchDatastore_Task(hdb, dsName, spec);
                string strR = vmUtils.WaitForTask(result);
                if (strR.Equals("success") == false)
                {
                    logger.Debug(strLogCat, "SearchDatastore_Task failed {0}.", strR.ToString());
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                string strE = ("SearchDatastore_Task Failed" + e.GetType().ToString() + e.ToString());
                logger.Debug(strLogCat, "getDatastoreBrowseResult:{0}", strE);
                return false;
            }
        }


        /// <summary>
        /// Returns 1 once every device has been visited and 0 when hardware or its device list is
        /// null or any device throws. A device whose deviceInfo or summary is null throws in the
        /// log call and ends the loop. Network cards added before the failure stay in
        /// vmInfo.networkCards.
        /// </summary>
        private int _GetVMHardwareInfoArr (String vmName, ref SVMInfoLib vmInfo, VirtualHardware hardware)
        {
            int status = 0;

            if (hardware == null)
                return status;
            if (hardware.device == null)
                return status;

            try
            {
                for (int j = 0; j < hardware.device.Length; j++)
                {
                    VirtualDevice device = hardware.device[j];
                    Type devType = hardware.device[j].GetType();
                    logger.DebugLvl("vmConfigInfo.hardware.device", 30,
                            "VM={0} type={1} summary={2}", 
                            vmName, devType.Name.ToString(),
                            hardware.device[j].deviceInfo.summary.ToString());
                    // Device kinds are picked by the runtime type's short name for the ROM and the
                    // video card, and by an is-test for network cards.
                    if (devType.Name.Equals("VirtualMachineVMIROM")==true)
                    {
                        vmInfo.supportPVEnabled = true;
                    }
                    if (devType.Name.Equals("VirtualMachineVideoCard")==true)
                    {
                        VirtualMachineVideoCard devVideo = (VirtualMachineVideoCard)hardware.device[j];
                        if (devVideo != null)
                        {
                            vmInfo.videoRamSizeInKb = devVideo.videoRamSizeInKB;
                        }
                    }
                    else if (device is VirtualEthernetCard)
                    {
                        VirtualEthernetCard nicBacking = (device as VirtualEthernetCard);

                        SVMNetworkCardLib nicCard;
                        nicCard = new SVMNetworkCardLib();
                        nicCard.label = nicBacking.deviceInfo.label;
                        nicCard.networkName = nicBacking.deviceInfo.summary;
                        nicCard.macAddress = nicBacking.macAddress;
                        nicCard.key = nicBacking.key;
                        // A card with no connectable info is reported as disconnected.
                        if (nicBacking.connectable != null)
                            nicCard.isConnected = nicBacking.connectable.connected;
                        else
                            nicCard.isConnected = false;
                        vmInfo.networkCards.Add(nicCard);
                    }
                }

                status = 1;
            }
            catch (Exception e)
            {
                logger.Debug("vmConfigInfo.hardware.device", "VM={0}: Exception while accessing devices - {1}:{2}", vmName, e.GetType(), e.ToString());
            }
            return status;
        }

        /// <summary>
        /// Copies only the tools version and the log directory, and leaves each field untouched
        /// when its source object is null.
        /// </summary>
        public void fillSRMVMConfigInfo(VirtualMachineConfigInfo vmConfigInfo,
                           ref SVMInfoLib vmInfo)
        {
            if (vmConfigInfo.tools != null)
            {
                vmInfo.toolsVersion = vmConfigInfo.tools.toolsVersion;
            }
            if (vmConfigInfo.files != null)
                vmInfo.workingLocation = vmConfigInfo.files.logDirectory;
        }

        public void fillSRMVMPerfInfo(ManagedObjectReference vmMoref, ref SVMInfoLib vmInfo, 
                                      CPerfInfo mPerfInfo,
                                      int nExPropFlags)
        {
            /* not needed at this point as we don't need perf for SRM VM Info*/
        }

        /// <summary>
        /// The layout list is rebuilt before the datastores are scanned, because the per-file
        /// classification below depends on it.
        /// </summary>
        public void fillSRMVMDataStoreInfo(ManagedObjectReference vmMoref,
                                           ref SVMInfoLib vmInfo)
        {
            VMFileLayout afile;
            afile = new VMFileLayout();
            allVMFiles = new List<VMFileLayout>();

            VirtualMachineFileLayout layout_ = (VirtualMachineFileLayout)this._GetPropFromMoref(vmMoref, "layout");

            /* snapshot files */
            if (layout_ != null)
            {
                if (layout_.snapshot != null)
                {
                    foreach (VirtualMachineFileLayoutSnapshotLayout slayout in layout_.snapshot)
                    {
                        foreach (String s in slayout.snapshotFile)
                        {
                            afile.fileType = VM_FILE_TYPE_SNAPSHOT;
                            afile.fileName = s;
                            allVMFiles.Add(afile);
                        }
                    }
                }

                if (layout_.disk != null)
                {
                    foreach (VirtualMachineFileLayoutDiskLayout virtualDiskLayout in layout_.disk)
                    {
                        foreach (String diskFileName in virtualDiskLayout.diskFile)
                        {
                            afile.fileType = VM_FILE_TYPE_DISK;
                            afile.fileName = diskFileName;
                            allVMFiles.Add(afile);
                        }
                    }
                }

                if (layout_.logFile != null)
                {
                    foreach (String logFileName in layout_.logFile)
                    {
                        afile.fileType = VM_FILE_TYPE_LOG;
                        afile.fileName = logFileName;
                        allVMFiles.Add(afile);
                    }
                }
                if (layout_.configFile != null)
                {
                    foreach (String configFileName in layout_.configFile)
                    {
                        afile.fileType = VM_FILE_TYPE_CONFIG;
                        afile.fileName = configFileName;
                        allVMFiles.Add(afile);
                    }
                }
                // swapFile is a single name rather than an array, so at most one swap entry is
                // added.
                if (layout_.swapFile != null)
                {
                    afile.fileType = VM_FILE_TYPE_SWAP;
                    afile.fileName = layout_.swapFile;
                    allVMFiles.Add(afile);
                }
            }

            ManagedObjectReference[] srm_datastore =
                    (ManagedObjectReference[])this._GetPropFromMoref(vmMoref, "datastore");
            if (srm_datastore != null)
            {
                for (int i = 0; i < srm_datastore.Length; i++)
                {
                    DatastoreSummary dsSummary =
                        (DatastoreSummary)this._GetPropFromMoref(srm_datastore[i], "summary");
                    if (dsSummary != null)
                    {
                        VMSVDataStore sdStore;
                        sdStore = new VMSVDataStore();

                        sdStore.capacity = dsSummary.capacity;
                        sdStore.freeSpace = dsSummary.freeSpace;
                        // This first value is capacity minus free space for the whole datastore.
                        // It is overwritten further down with the VM-only total when the folder
                        // search succeeds.
                        sdStore.spaceUsed = dsSummary.capacity - dsSummary.freeSpace;
                        sdStore.name = dsSummary.name;
                        sdStore.fileSystemType = dsSummary.type;
                        // An inaccessible datastore leaves connectivityStatus at whatever
                        // SVMInfoLib's VMSVDataStore default is.
                        if (dsSummary.accessible == true)
                            sdStore.connectivityStatus = "UP";

                        ManagedObjectReference browser =
                            (ManagedObjectReference)this._GetPropFromMoref(srm_datastore[i], "browser");

                        if (browser != null)
                        {
                            HostDatastoreBrowserSearchSpec spec = new HostDatastoreBrowserSearchSpec();
                            FileQueryFlags ffq = new FileQueryFlags();
                            ffq.modification = true;    /* required for latest timestamp */
                            ffq.fileSize = true;
                            ffq.fileOwner = true;
                            ffq.fileOwnerSpecified = true;
                            ffq.fileType = true;
                            spec.details = ffq;

                            spec.searchCaseInsensitive = true;

                            ManagedObjectReference result = new ManagedObjectReference();

                            // The bracketed name plus a space and the VM name form a datastore
                            // path; for datastore ds1 and VM web01 the search path is "[ds1]
                            // web01". vmInfo.strName must already be set by the caller.
                            String dsName = "[" + dsSummary.name + "]";
                            /*check the folder*/
                            String path = dsName + " " + vmInfo.strName;

                            if (getDatastoreBrowseResult(browser, path, spec, ref (result)) == true)
                            {
                                TaskInfo dsFileInfo = (TaskInfo)this._GetPropFromMoref(result, "info");

                                // This continue skips the Add at the end of the loop, so a
                                // datastore whose task info or file list is missing is left out of
                                // vmInfo.dataStores entirely.
                                if (dsFileInfo == null)
                                    continue;

                                HostDatastoreBrowserSearchResults srmResult =
                                        (HostDatastoreBrowserSearchResults)dsFileInfo.result;

                                FileInfo[] allFiles = srmResult.file;

                                if (allFiles == null)
                                    continue;

                                for (int j = 0; j < allFiles.Length; j++)
                                {
                                    bool found = false;
                                    // Search results carry short names while layout entries are
                                    // full datastore paths, so a match is a substring test. The
                                    // first layout entry that contains the name decides the
                                    // category. Because the list holds snapshots, then disks,
                                    // logs, configs and swap, earlier kinds win. For example,
                                    // "web01.vmdk" is contained in "[ds1] web01/web01.vmdk" and is
                                    // counted as a disk.
                                    foreach (VMFileLayout vmFile in allVMFiles)
                                    {
                                        if (vmFile.fileName.Contains(allFiles[j].path) == true)
                                        {
                                            if (vmFile.fileType == VM_FILE_TYPE_DISK)
                                            {
                                                sdStore.virtualDiskSpace += allFiles[j].fileSize;
                                                sdStore.numVirtualDisks++;
                                                found = true;
                                                break;
                                            }
                                            else if (vmFile.fileType == VM_FILE_TYPE_CONFIG ||
                                                vmFile.fileType == VM_FILE_TYPE_LOG)
                                            {
                                                sdStore.otherVMSpace += allFiles[j].fileSize;
                                                found = true;
                                                break;
                                            }
                                            else if (vmFile.fileType == VM_FILE_TYPE_SNAPSHOT)
                                            {
                                                sdStore.snapshotSpace += allFiles[j].fileSize;
                                                found = true;
                                                break;
                                            }
                                            else if (vmFile.fileType == VM_FILE_TYPE_SWAP)
                                            {
                                                sdStore.swapSpace += allFiles[j].fileSize;
                                                found = true;
                                                break;
                                            }
                                        }
                                    }
                                    // A file that matched nothing is still counted as a disk when
                                    // its ToString text names VmDiskFileInfo, which is the type
                                    // the browser uses for virtual disk results.
                                    if ((found == false) && (allFiles[j].ToString().Contains("VmDiskFileInfo") == true))
                                    {
                                        /*this is our disk, but didn't match to any of the disk files in the vm layout*/
                                        sdStore.virtualDiskSpace += allFiles[j].fileSize;
                                        sdStore.numVirtualDisks++;
                                    }
                                }

								// After a successful search, spaceUsed becomes the sum of the four
								// VM categories, replacing the datastore-wide figure set earlier.
								// Files that matched nothing and are not disks add nothing.
								sdStore.spaceUsed = sdStore.virtualDiskSpace + sdStore.snapshotSpace + sdStore.otherVMSpace + sdStore.swapSpace;
                            }
                        }
                        vmInfo.dataStores.Add(sdStore);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception here is rethrown as FormatException carrying the original type and text,
        /// including a NullReferenceException when resourceConfig comes back null. Fields already
        /// copied before the failure keep their values.
        /// </summary>
        public void fillVMOtherInfo(ManagedObjectReference vmMoref,
                           ref SVMInfoLib vmInfo)
        {
            try
            {
                ResourceConfigSpec runtime = (ResourceConfigSpec)this._GetPropFromMoref(vmMoref, "resourceConfig");
                if (runtime.memoryAllocation != null)
                {
                    vmInfo.memoryReservation = runtime.memoryAllocation.reservation;
                    // A negative limit, such as -1, is stored as 0.
                    if (runtime.memoryAllocation.limit < 0)
                        vmInfo.memoryLimit = 0;
                    else
                        vmInfo.memoryLimit = runtime.memoryAllocation.limit;
                    if(runtime.memoryAllocation.shares!=null)
                        vmInfo.memoryShares = runtime.memoryAllocation.shares.shares;
                    vmInfo.memoryOverheadLimit = runtime.memoryAllocation.overheadLimit;
                }
            }
            catch (Exception e)
            {
                String strMSG =
                    "_GetVMInfoFromVMMoref failed at VirtualMachineSummary! " +
                    e.GetType().ToString() + e.ToString();
            
                throw new FormatException(strMSG);
            }
        }


        /// <summary>
        /// vAppEnabled is only ever set to true here, so a record reused across VMs keeps an
        /// earlier true. fillVMOtherInfo runs last, so when it throws, the hardware, config and
        /// datastore data are already in vmInfo. The status returned by _GetVMHardwareInfoArr is
        /// not checked, so a failed hardware read does not stop the later steps.
        /// </summary>
        public void fillSRMVMAllInfo(ref SVMInfoLib vmInfo,
                              ManagedObjectReference vmMoref,
                              VirtualMachineConfigInfo vmConfigInfo,
                              CPerfInfo mPerfInfo,
                              int nExPropFlags)
        {
            VmConfigInfo vCfg = vmConfigInfo.vAppConfig;
            if (vCfg != null)
            {
                vmInfo.vAppEnabled = true;
            }

            /* fill in the VM hardware info */
            this._GetVMHardwareInfoArr(vmConfigInfo.name, ref vmInfo,vmConfigInfo.hardware);

            /* Fill config info */
            fillSRMVMConfigInfo(vmConfigInfo, ref vmInfo);
            fillSRMVMPerfInfo(vmMoref, ref vmInfo, mPerfInfo, nExPropFlags);
            // This step reads vmInfo.strName to build the datastore search path, so the name must
            // be filled before fillSRMVMAllInfo is called.
            fillSRMVMDataStoreInfo(vmMoref, ref vmInfo);
            fillVMOtherInfo(vmMoref, ref vmInfo);
        }
    }
}
