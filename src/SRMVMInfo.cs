/*
 * Fills a VM's SVMInfoLib record from vSphere data: network cards and some hardware flags from the
 * device list, the tools version and log directory, per-datastore space usage and memory
 * allocation settings. fillSRMVMAllInfo runs these steps in a fixed order. The datastore step
 * first collects the VM's file names by type from its file layout. It then searches each datastore
 * for files under the VM's name and sorts their sizes into disk, snapshot, swap and other space.
 * vmUtils is static, so every instance shares the one built by the latest constructor or
 * setConnection call.
 */
namespace VISDKWrapper
{
    using System.Collections.Generic;

    using DorlaFenResourceMgrLibWrapper;

    using Vim25Api;

    using CVVSWrapperLibManaged;

    class SRMVMInfo : TalneRen
    {
        public EvDebugWrapper logger;
        private static VMUtils vmUtils;

        /// <summary>
        /// File type codes stored in VMFileLayout.fileType; fillSRMVMDataStoreInfo uses them to
        /// choose which space total a found file is added to.
        /// </summary>
        public const int VM_FILE_TYPE_DISK = 1;    // vmdk filenames
        public const int VM_FILE_TYPE_SNAPSHOT = 2;    // snapshot filenames
        public const int VM_FILE_TYPE_LOG = 3;    // log filenames
        public const int VM_FILE_TYPE_CONFIG = 4;    // config filenames
        public const int VM_FILE_TYPE_SWAP = 5;    // swap filename

        public struct VMFileLayout
        {
            public int fileType;
            public string fileName;
        }
        /// <summary>
        /// Rebuilt by each fillSRMVMDataStoreInfo call, so it holds the layout files of the VM
        /// processed last.
        /// </summary>
        public List<VMFileLayout> allVMFiles;

        public SRMVMInfo(SvcConnection _pconnection, EvDebugWrapper _logger)
        {
            _connection = _pconnection;
            vmUtils = new VMUtils(_connection, _logger);
            logger = _logger;
        }

        /// <summary>
        /// Also rebuilds the shared vmUtils, so the other instances switch to this connection too.
        /// </summary>
        public void setConnection(SvcConnection _bConnection)
        {
            _connection = _bConnection;
            vmUtils = new VMUtils(_connection, logger);
        }


        // Starts a datastore search task and waits for it to finish;
        // the task reference is returned in result.
        private bool getDatastoreBrowseResult(ManagedObjectReference hdb, 
                                              string dsName, 
                                              HostDatastoreBrowserSearchSpec spec, 
                                              ref ManagedObjectReference result)
        {
            string strFunctionName = "SearchDatastore_Task";
            try
            {
                result = _connection.Service.SearchDatastore_Task(hdb, dsName, spec);
                // WaitForTask blocks until the task ends and returns its phase. Any phase other
                // than "success" is logged and returns false, and result still holds the task
                // reference.
                string phase = vmUtils.WaitForTask(result);
                if (phase.Equals("success"))
                {
                   return true;
                }
                else
                {
                    logger.Debug(strFunctionName, "SearchDatastore_Task failed {0}.", phase.ToString());
                    return false;
                }
            }
            catch (System.Exception e)
            {
                // A failure to start or wait on the task is logged at debug level and reported as
                // false, never thrown.
                string excep = "SearchDatastore_Task Failed" + e.GetType() + e.ToString();
                logger.Debug(strFunctionName, "getDatastoreBrowseResult:{0}", excep.ToString());
                return false;
            }  
        }

        // This function creates the network card guest array of SVMNetworkCardLib.
        // Only full supported devices results in creating array of SVMNetworkCardLib.
        // returns error code.
        private int _GetVMHardwareInfoArr(string vmName, ref SVMInfoLib vmInfo, VirtualHardware hardware)
        {
            // Returns 1 after walking all devices, and 0 for null hardware, a null device list or
            // any exception. Cards are appended to vmInfo.networkCards without clearing it, so a
            // device that throws part-way leaves the cards found before it.
            int nRetval = 0;
            
            if (hardware == null)   return nRetval;
            if (hardware.device == null) return nRetval;

            try
            {
                for (int i = 0; i < hardware.device.Length; i++)
                {
                    VirtualDevice card = hardware.device[i];
                    System.Type type = ((object)hardware.device[i]).GetType();
                    logger.DebugLvl("vmConfigInfo.hardware.device", 30,
                        "VM={0} type={1} summary={2}",
                        vmName, type.Name.ToString(), hardware.device[i].deviceInfo.summary.ToString());

                    // A VMI ROM device sets supportPVEnabled; this method only ever sets the flag,
                    // never clears it.
                    if (type.Name.Equals("VirtualMachineVMIROM"))
                    {
                        vmInfo.supportPVEnabled = true;
                    }

                    if (type.Name.Equals("VirtualMachineVideoCard"))
                    {
                        VirtualMachineVideoCard videoDevice = (VirtualMachineVideoCard)hardware.device[i];
                        if (videoDevice != null)
                            vmInfo.videoRamSizeInKb = videoDevice.videoRamSizeInKB;
                    }
                    else if (card is VirtualEthernetCard)
                    {
                        var device = card as VirtualEthernetCard;
                        var guestCard = new SVMNetworkCardLib( );
                        guestCard.label = device.deviceInfo.label;
                        guestCard.networkName = device.deviceInfo.summary;
                        guestCard.macAddress = device.macAddress;
                        guestCard.key = device.key;
                        // A card without connectable info counts as disconnected.
                        if (device.connectable != null)
                            guestCard.isConnected = device.connectable.connected;
                        else
                            guestCard.isConnected = false;

                        vmInfo.networkCards.Add(guestCard);
                    }
                }

                nRetval = 1;
            }
            catch (System.Exception e)
            {
                logger.Debug("vmConfigInfo.hardware.device", "VM={0}: Exception while accessing devices - {1}:{2}",
                    vmName, e.GetType(), e.ToString());
            }
       
            return nRetval;
        }

        /// <summary>
        /// Get Config Info. 
        /// 
        /// </summary>
        public void fillSRMVMConfigInfo(VirtualMachineConfigInfo vmConfigInfo, ref SVMInfoLib vmInfo)
        {
            // A missing tools or files section leaves the matching field as it was.
            if (vmConfigInfo.tools != null)
            {
                vmInfo.toolsVersion = vmConfigInfo.tools.toolsVersion;
            }
            if (vmConfigInfo.files != null)
                vmInfo.workingLocation = vmConfigInfo.files.logDirectory;
        }

        public void fillSRMVMPerfInfo(ManagedObjectReference vmMoref, ref SVMInfoLib vmInfo, CPerfInfo mPerfInfo, int nExPropFlags)
        {
        }
                     
        //function to fill in the datastore info for a VM from its moref
        public void fillSRMVMDataStoreInfo(ManagedObjectReference vmMoref, ref SVMInfoLib vmInfo)
        {
            // VMFileLayout is a struct, so each Add stores a copy, and reusing fileLayout for
            // every entry doesn't change earlier ones.
            VMFileLayout fileLayout;
            fileLayout = new VMFileLayout();
            allVMFiles = new List<VMFileLayout>();
            VirtualMachineFileLayout vmFileLayout = (VirtualMachineFileLayout)_GetPropFromMoref(vmMoref, "layout");
            if (vmFileLayout != null)   {
                // Entries are added snapshot files first, then disk, log, config and swap. The
                // matching loop below takes the first entry that fits, so a name in both the
                // snapshot and disk lists counts as snapshot space.
                if(vmFileLayout.snapshot!=null )
                {
                    VirtualMachineFileLayoutSnapshotLayout[] snapLayout = vmFileLayout.snapshot;
                    for(int snapCount = 0;snapCount < snapLayout.Length; snapCount++)   {
                        string[] snapFile = snapLayout[snapCount].snapshotFile;
                        for(int i=0; i<snapFile.Length; i++){
                            fileLayout.fileType = VM_FILE_TYPE_SNAPSHOT;
                            fileLayout.fileName = snapFile[i];
                            allVMFiles.Add(fileLayout);
                        }
                    }
                }
                if (vmFileLayout.disk != null)  {
                    VirtualMachineFileLayoutDiskLayout[] diskLayout = vmFileLayout.disk;
                    for(int diskCount = 0;diskCount < diskLayout.Length; diskCount++)   {
                        string[] diskFile = diskLayout[diskCount].diskFile;
                        for(int i=0; i<diskFile.Length; i++)    {
                            fileLayout.fileType = VM_FILE_TYPE_DISK;
                            fileLayout.fileName = diskFile[i];
                            allVMFiles.Add(fileLayout);
                        }
                    }
                }                
                if (vmFileLayout.logFile != null) {
                    string[] logFile = vmFileLayout.logFile;
                    for(int i=0; i<logFile.Length;i++)  {
                        fileLayout.fileType = VM_FILE_TYPE_LOG;
                        fileLayout.fileName = logFile[i];
                        allVMFiles.Add(fileLayout);
                    }
                }
                if (vmFileLayout.configFile != null) {
                    string[] configFile = vmFileLayout.configFile;
                    for (int i = 0; i < configFile.Length; i++) {
                        fileLayout.fileType = VM_FILE_TYPE_CONFIG;
                        fileLayout.fileName = configFile[i];
                        allVMFiles.Add(fileLayout);
                    }
                }
                if (vmFileLayout.swapFile != null) {
                    fileLayout.fileType = VM_FILE_TYPE_SWAP;
                    fileLayout.fileName = vmFileLayout.swapFile;
                    allVMFiles.Add(fileLayout);
                }
            }

            ManagedObjectReference[] datastores =
                (ManagedObjectReference[])_GetPropFromMoref(vmMoref, "datastore");
            if (datastores != null)
            {
                for (int j = 0; j < datastores.Length; j++)
                {
                    DatastoreSummary summary =
                            (DatastoreSummary)_GetPropFromMoref(datastores[j], "summary");
                    if (summary == null)
                        continue;

                    VMSVDataStore ds;
                    ds = new VMSVDataStore();
                    ds.capacity = summary.capacity;
                    ds.freeSpace = summary.freeSpace;
                    // Used space starts as the whole datastore's capacity minus its free space. It
                    // is replaced by the VM's own total only when the file search succeeds.
                    ds.spaceUsed = summary.capacity - summary.freeSpace;
                    ds.name = summary.name;
                    ds.fileSystemType = summary.type;
                    // connectivityStatus is left unset when the datastore is inaccessible.
                    if (summary.accessible)
                        ds.connectivityStatus = "UP";

                    ManagedObjectReference browser = 
                        (ManagedObjectReference) _GetPropFromMoref(datastores[j], "browser");
                    if (browser != null) 
                    {
                        HostDatastoreBrowserSearchSpec spec =
                            new HostDatastoreBrowserSearchSpec();
                        // File size is requested because each found file's fileSize is summed into
                        // the totals below.
                        FileQueryFlags fileQuery =
                            new FileQueryFlags();
                        fileQuery.modification = true;
                        fileQuery.fileSize = true;
                        fileQuery.fileOwner = true;
                        fileQuery.fileOwnerSpecified = true;
                        fileQuery.fileType = true;
                        spec.details = fileQuery;
                        spec.searchCaseInsensitive = true;

                        ManagedObjectReference result = new ManagedObjectReference();

                        // Searches the datastore path "[name] vmName", e.g. "[ds1] web01",
                        // case-insensitively.
                        string searchStr = "[" + summary.name + "]" + " " + vmInfo.strName;
                        if (getDatastoreBrowseResult(browser, searchStr, spec, ref result))
                        {
                            TaskInfo taskInfo = (TaskInfo)_GetPropFromMoref(result, "info");
                            // This continue, like the one for a null file list, also skips the Add
                            // at the end, so this datastore is not reported for the VM.
                            if (taskInfo == null)
                                continue;
                            HostDatastoreBrowserSearchResults searchResults =
                                (HostDatastoreBrowserSearchResults)taskInfo.result;
                            FileInfo[] infos = searchResults.file;
                            if (infos == null)
                                continue;
                            for (int k = 0; k < infos.Length; k++)
                            {
                                bool found = false;
                                foreach (VMFileLayout f in allVMFiles)
                                {
                                    // Layout names are full datastore paths, while search results
                                    // give paths relative to the searched folder, so a substring
                                    // test links them. The first matching entry decides the
                                    // bucket, and config and log files share otherVMSpace.
                                    if (f.fileName.Contains(infos[k].path))
                                    {
                                        if (f.fileType == VM_FILE_TYPE_DISK)
                                        {
                                            ds.virtualDiskSpace += infos[k].fileSize;
                                            ds.numVirtualDisks++;
                                            found = true;
                                            break;
                                        }
                                        else if (f.fileType == VM_FILE_TYPE_CONFIG
                                            || f.fileType == VM_FILE_TYPE_LOG)
                                        {
                                            ds.otherVMSpace += infos[k].fileSize;
                                            found = true;
                                            break;
                                        }
                                        else if (f.fileType == VM_FILE_TYPE_SNAPSHOT)
                                        {
                                            ds.snapshotSpace += infos[k].fileSize;
                                            found = true;
                                            break;
                                        }
                                        else if (f.fileType == VM_FILE_TYPE_SWAP)
                                        {
                                            ds.swapSpace += infos[k].fileSize;
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                //Some files are not in vmFileLayout even though they belong to the VM.
                                //Check extension type for those files.
                                if (!found)
                                {
                                    // An unlisted file counts as virtual disk space when the
                                    // browser typed it as VmDiskFileInfo. This is detected through
                                    // the default ToString, which yields the runtime type name;
                                    // any other unlisted file is ignored.
                                    if (((object)infos[k]).ToString().Contains("VmDiskFileInfo"))
                                    {
                                        ds.virtualDiskSpace += infos[k].fileSize;
                                        ds.numVirtualDisks++;
                                    }
                                }
                            }
                            // Used space becomes the sum of the four VM buckets, e.g. 40 disk + 2
                            // snapshot + 1 other + 4 swap = 47.
                            ds.spaceUsed = ds.virtualDiskSpace + ds.snapshotSpace 
                                            + ds.otherVMSpace + ds.swapSpace;
                        }//end get browse Result
                    }
                    vmInfo.dataStores.Add(ds);
                }
            }
        }

        //functiont to fill in other info for a VM from its moref
        public void fillVMOtherInfo(ManagedObjectReference vmMoref, ref SVMInfoLib vmInfo)
        {
            try
            {
                // A null resourceConfig throws here. Like any other error in this method, it is
                // rethrown as FormatException with the original type and text in the message.
                ResourceConfigSpec resourceConfig = 
                    (ResourceConfigSpec)_GetPropFromMoref(vmMoref, "resourceConfig");

                if (resourceConfig.memoryAllocation != null)
                {
                    vmInfo.memoryReservation = resourceConfig.memoryAllocation.reservation;
                    // vSphere uses -1 for an unlimited memory limit, and any negative limit is
                    // stored as 0.
                    if(resourceConfig.memoryAllocation.limit < 0)
                        vmInfo.memoryLimit = 0;
                    else
                        vmInfo.memoryLimit = resourceConfig.memoryAllocation.limit;
                    if (resourceConfig.memoryAllocation.shares != null)
                        vmInfo.memoryShares = resourceConfig.memoryAllocation.shares.shares;
                    vmInfo.memoryOverheadLimit = resourceConfig.memoryAllocation.overheadLimit;
                }
            }
            catch (System.Exception e)
            {
                string excep = "_GetVMInfoFromVMMoref failed at VirtualMachineSummary! " +
                                e.GetType() + e.ToString();
                throw new System.FormatException(excep);
            }
        }

        /// <summary>
        /// Fill SVMInfoLib struct by querying VC for other informations besides
        /// VirtualMachineSummary, VirtualMachineConfigInfo and VirtualMachineRuntimeInfo.
        /// currently fill memory, datastore and VM working directory info  
        /// If this function fails, it throws an exception. 
        /// </summary>
        public void fillSRMVMAllInfo(
                ref SVMInfoLib vmInfo,
                ManagedObjectReference vmMoref,
                VirtualMachineConfigInfo vmConfigInfo,
                CPerfInfo mPerfInfo,
                int nExPropFlags)
        {
            // Only the presence of vApp config sets vAppEnabled; it is never reset to false here.
            VmConfigInfo vAppInfo = vmConfigInfo.vAppConfig;
            if (vAppInfo != null)
            {
                vmInfo.vAppEnabled = true;
            }

            // The return code is ignored, so a hardware read failure does not stop the remaining
            // steps.
            _GetVMHardwareInfoArr(vmConfigInfo.name, ref vmInfo, vmConfigInfo.hardware);

            fillSRMVMConfigInfo(vmConfigInfo, ref vmInfo);

            fillSRMVMPerfInfo(vmMoref, ref vmInfo, mPerfInfo, nExPropFlags);

            // Exceptions from the datastore step are not caught, so they end the sequence before
            // the memory settings are read. Failures in fillVMOtherInfo arrive as FormatException.
            fillSRMVMDataStoreInfo(vmMoref, ref vmInfo);

            fillVMOtherInfo(vmMoref, ref vmInfo);

        }
    }

}
