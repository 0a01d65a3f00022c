/*
 * Builds per-disk and per-controller descriptions of a virtual machine from its hardware device
 * list and file layout, and forwards lifecycle requests (power, create, clone, customize,
 * reconfigure, delete, relocate) to vmOperation, vmUtils and vmPermissions. Most wrappers turn a
 * bool result into a Tribool int and, on failure, copy the helper's last error into
 * lastErrorString for the caller to read. _GetDiskInfoArr feeds both GetDiskControllerInfoArr and
 * StubVM. StubVM runs a fixed sequence on one VM: it resolves the VM, host and datacenter, deletes
 * every disk and parent disk file, removes snapshots, detaches the remaining disks from the VM and
 * then consolidates. Its progress counters and partial-success flag go back through the caller's
 * context.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace VISDKWrapper
{
    public partial class TalneRen
    {
        /// <summary>
        /// Returns one SDiskLib per VirtualDisk device, in the order of hardware.device; other
        /// device types are only logged. A null hardware or device array gives an empty list, never
        /// null. When no layout is passed, the VM's "layoutEx" property is fetched from the server,
        /// so callers that already hold it can pass it in and save that round trip.
        /// </summary>
        private List<SDiskLib> _GetDiskInfoArr(Vim25Api.ManagedObjectReference vmMoref, Vim25Api.VirtualHardware hardware, Vim25Api.VirtualMachineFileLayoutEx vmFileLayoutObj = null)
        {
            string mName = "TalneRen::_GetDiskInfoArr";
            List<SDiskLib> diskInfoArr = new List<SDiskLib>();

            if (hardware == null)
                return diskInfoArr;

            if (hardware.device == null)
                return diskInfoArr;

            // Maps each layout file key to its file info so GetVMDiskCurrSize can size flat Ver2
            // disks; a repeated key keeps the last entry.
            Dictionary<int, Vim25Api.VirtualMachineFileLayoutExFileInfo> fileInfoDict = new Dictionary<int, Vim25Api.VirtualMachineFileLayoutExFileInfo>();
            Vim25Api.VirtualMachineFileLayoutExDiskLayout[] layoutDiskInfo = null;
            if (vmFileLayoutObj == null)
                vmFileLayoutObj = (Vim25Api.VirtualMachineFileLayoutEx)vmUtils._GetPropFromMoref(vmMoref, "layoutEx");

            if (vmFileLayoutObj != null)
            {
                Vim25Api.VirtualMachineFileLayoutExFileInfo[] layoutFileInfo = vmFileLayoutObj.file;
                foreach (Vim25Api.VirtualMachineFileLayoutExFileInfo fileInfo in layoutFileInfo)
                {
                    fileInfoDict[fileInfo.key] = fileInfo;
                }
                // layoutDiskInfo stays null when no layout could be obtained and is handed to
                // GetVMDiskCurrSize as it is.
                layoutDiskInfo = vmFileLayoutObj.disk;
            }

            for (int i = 0; i < hardware.device.Length; i++)
            {
                // Every device is logged at debug level 30 before the disk type test, so the
                // summary of controllers and other devices shows up here too.
                logger.DebugLvl(mName, 30, "VM={0} type={1} summary={2}", vmMoref.Value.ToString(), hardware.device[i].GetType().Name.ToString(), hardware.device[i].deviceInfo.summary.ToString());
                if (hardware.device[i] is Vim25Api.VirtualDisk)
                {
                    Vim25Api.VirtualDisk vmDevDisk = (Vim25Api.VirtualDisk)hardware.device[i];
                    // Numeric flags start at -1 (unknown) and strings at empty, so any field a
                    // backing branch below does not set reads as unknown rather than as false or
                    // zero.
                    SDiskLib vmDiskInfo = new SDiskLib();
                    vmDiskInfo.parentDiskFiles = new List<string>();
                    string strDiskMode = "";
                    vmDiskInfo.nSplit = -1;
                    vmDiskInfo.nFlat = -1;
                    vmDiskInfo.nRawDeviceMap = -1;
                    vmDiskInfo.nRDMCompatMode = -1;
                    vmDiskInfo.nIndependentMode = -1;
                    vmDiskInfo.nPersistentMode = -1;
                    vmDiskInfo.strFileName = "";
                    vmDiskInfo.strParentFileName = "";
                    // The capacity is the larger of the two reported sizes, computed in long. For
                    // example, capacityInKB = 1048576 gives 1073741824 bytes, and that figure
                    // stands if capacityInBytes is 0 or smaller.
                    vmDiskInfo.llMaxSizeInBytes = vmDevDisk.capacityInKB * ((long)1024);
                    if (vmDiskInfo.llMaxSizeInBytes < vmDevDisk.capacityInBytes)
                        vmDiskInfo.llMaxSizeInBytes = vmDevDisk.capacityInBytes;
                    vmDiskInfo.llCurrSizeInBytes = 0;
                    vmDiskInfo.strUUID = "";
                    vmDiskInfo.strChangeId = "";
                    vmDiskInfo.nDeviceKey = vmDevDisk.key;
                    vmDiskInfo.nUnitNumber = vmDevDisk.unitNumber;
                    vmDiskInfo.nDatastoreType = -1; // datastore type unknown
                    vmDiskInfo.strParentNameForMultidatastore = "";
                    vmDiskInfo.strLabel = vmDevDisk.deviceInfo.label;
                    vmDiskInfo.nThinProvisioned = -1; // thin provisioned unknown
                    vmDiskInfo.nEagerZero = -1; // eager zero unknown
                    vmDiskInfo.strLUNUUID = "";
                    string strDiskControllerNum = "";
                    // FindDiskControllerInfo looks up the device whose key is controllerKey in the
                    // same device array and fills the controller type, the bus number text and the
                    // SCSI type through ref. When it returns false, nControllerBusNumber is not
                    // set here.
                    if (FindDiskControllerInfo(vmDevDisk.controllerKey,
                                               hardware.device,
                                               ref vmDiskInfo.strControllerType,
                                               ref strDiskControllerNum,
                                               ref vmDiskInfo.strScsiControllerType))
                    {
                        // Controller Type will be filled in FindDiskControllerInfo directly

                        // Disk Controller Numbers are Integers in the format select in the format 0123456
                        vmDiskInfo.nControllerBusNumber = int.Parse(strDiskControllerNum);
                    }

                    // A null backing leaves the file name, modes, sizes and datastore fields at
                    // their unknown defaults, but the disk is still added to the list.
                    Vim25Api.VirtualDeviceFileBackingInfo backInfo = (Vim25Api.VirtualDeviceFileBackingInfo)vmDevDisk.backing;
                    if (backInfo != null)
                    {
                        vmDiskInfo.strFileName = backInfo.fileName;
                        // This starts as the disk's own datastore. Each recognised backing branch
                        // replaces it with the datastore of the last disk in the parent chain,
                        // which is the disk itself when there is no parent, and that decides which
                        // datastore summary is read below.
                        Vim25Api.ManagedObjectReference dataStoreMoref = backInfo.datastore;
                        if (backInfo is Vim25Api.VirtualDiskFlatVer1BackingInfo)
                        {
                            Vim25Api.VirtualDiskFlatVer1BackingInfo flatVer1BackingInfo = (Vim25Api.VirtualDiskFlatVer1BackingInfo)backInfo;

                            // Flat disks get nFlat 1; split is mapped from bool to 1 or 0.
                            vmDiskInfo.nSplit = (flatVer1BackingInfo.split ? 1 : 0);
                            vmDiskInfo.nFlat = 1;
                            // Split Ver1 disks get a fixed current size of 2147483648 bytes
                            // instead of a size derived from capacity, per the workaround noted
                            // here.
                            if (vmDiskInfo.nSplit == 1)
                            {
                                // horrible workaround VMFSonNFS split diskimages leave reporting incorrect capacityInKB 
                                vmDiskInfo.llCurrSizeInBytes = (2147483648L);
                            }
                            else
                            {
                                // Non-split Ver1 disks are treated as fully allocated, so the
                                // current size equals the capacity computed above.
                                vmDiskInfo.llCurrSizeInBytes = vmDiskInfo.llMaxSizeInBytes;
                            }
                            strDiskMode = flatVer1BackingInfo.diskMode;
                            Vim25Api.VirtualDiskFlatVer1BackingInfo backInfoParent = flatVer1BackingInfo;
                            string diskImageForDatastoreName = "";
                            // Walks to the base disk and appends every ancestor's file name,
                            // nearest first. diskImageForDatastoreName ends as the last ancestor
                            // that itself has a parent. For child -> A -> B -> base,
                            // parentDiskFiles is [A, B, base], the parent file is base and that
                            // name is B. For child -> base it stays empty.
                            while (backInfoParent.parent != null)
                            {
                                backInfoParent = backInfoParent.parent;
                                vmDiskInfo.parentDiskFiles.Add(backInfoParent.fileName);
                                if (backInfoParent.parent != null)
                                {
                                    diskImageForDatastoreName = backInfoParent.fileName;
                                }
                            }
                            // With no parent the loop does not run, so the parent file name is the
                            // disk's own file name.
                            vmDiskInfo.strParentFileName = backInfoParent.fileName;
                            // In the Ver1 branch, a chain with fewer than two ancestors falls back
                            // to the base file name. The other branches leave
                            // strParentNameForMultidatastore empty in that case.
                            if (diskImageForDatastoreName.Length == 0)
                                vmDiskInfo.strParentNameForMultidatastore = backInfoParent.fileName;
                            else
                                vmDiskInfo.strParentNameForMultidatastore = diskImageForDatastoreName;

                            // Datastore taken from the base disk of the chain.
                            dataStoreMoref = backInfoParent.datastore;
                        }
                        else if (backInfo is Vim25Api.VirtualDiskFlatVer2BackingInfo)
                        {
                            Vim25Api.VirtualDiskFlatVer2BackingInfo flatVer2BackingInfo = (Vim25Api.VirtualDiskFlatVer2BackingInfo)backInfo;

                            // Ver2 backings also carry the disk UUID, the change id used for
                            // change tracking and the thin-provisioning flag.
                            vmDiskInfo.strUUID = flatVer2BackingInfo.uuid;
                            vmDiskInfo.strChangeId = flatVer2BackingInfo.changeId;
                            vmDiskInfo.nSplit = (flatVer2BackingInfo.split ? 1 : 0);
                            vmDiskInfo.nFlat = 1;
                            vmDiskInfo.nThinProvisioned = (flatVer2BackingInfo.thinProvisioned ? 1 : 0);
                            // eagerlyScrub is only meaningful when its Specified companion is set,
                            // following the XmlSerializer optional-value pattern; otherwise
                            // nEagerZero stays -1.
                            if (flatVer2BackingInfo.eagerlyScrubSpecified)
                                vmDiskInfo.nEagerZero = (flatVer2BackingInfo.eagerlyScrub ? 1 : 0);
                            if (vmDiskInfo.nSplit == 1)
                            {
                                // horrible workaround VMFSonNFS split diskimages leave reporting incorrect capacityInKB 
                                vmDiskInfo.llCurrSizeInBytes = (2147483648L);
                            }
                            else
                            {
                                // Non-split Ver2 disks are the only type whose current size comes
                                // from the file layout, by way of GetVMDiskCurrSize. The other
                                // types use the backing's own figure or the capacity.
                                vmDiskInfo.llCurrSizeInBytes = GetVMDiskCurrSize(vmDiskInfo, layoutDiskInfo, fileInfoDict);
                            }
                            Vim25Api.VirtualDiskFlatVer2BackingInfo backInfoParent = flatVer2BackingInfo;
                            string diskImageForDatastoreName = "";
                            strDiskMode = flatVer2BackingInfo.diskMode;
                            // Same parent-chain walk as the Ver1 branch, with no fallback when the
                            // chain has fewer than two ancestors.
                            while (backInfoParent.parent != null)
                            {
                                backInfoParent = backInfoParent.parent;
                                vmDiskInfo.parentDiskFiles.Add(backInfoParent.fileName);
                                if (backInfoParent.parent != null)
                                {
                                    diskImageForDatastoreName = backInfoParent.fileName;
                                }
                            }
                            vmDiskInfo.strParentFileName = backInfoParent.fileName;
                            vmDiskInfo.strParentNameForMultidatastore = diskImageForDatastoreName;
                            dataStoreMoref = backInfoParent.datastore;
                        }
                        else if (backInfo is Vim25Api.VirtualDiskSparseVer1BackingInfo)
                        {
                            Vim25Api.VirtualDiskSparseVer1BackingInfo sparseVer1BackingInfo = (Vim25Api.VirtualDiskSparseVer1BackingInfo)backInfo;

                            // Sparse disks are marked non-flat, and their current size is the
                            // space the backing reports as used, converted from KB to bytes.
                            vmDiskInfo.nSplit = (sparseVer1BackingInfo.split ? 1 : 0);
                            vmDiskInfo.nFlat = 0;
                            vmDiskInfo.llCurrSizeInBytes = (sparseVer1BackingInfo.spaceUsedInKB * 1024);
                            strDiskMode = sparseVer1BackingInfo.diskMode;
                            Vim25Api.VirtualDiskSparseVer1BackingInfo backInfoParent = sparseVer1BackingInfo;
                            string diskImageForDatastoreName = "";
                            // Same parent-chain walk as the flat branches.
                            while (backInfoParent.parent != null)
                            {
                                backInfoParent = backInfoParent.parent;
                                vmDiskInfo.parentDiskFiles.Add(backInfoParent.fileName);
                                if (backInfoParent.parent != null)
                                {
                                    diskImageForDatastoreName = backInfoParent.fileName;
                                }
                            }
                            vmDiskInfo.strParentFileName = backInfoParent.fileName;
                            vmDiskInfo.strParentNameForMultidatastore = diskImageForDatastoreName;
                            dataStoreMoref = backInfoParent.datastore;
                        }
                        else if (backInfo is Vim25Api.VirtualDiskSparseVer2BackingInfo)
                        {
                            Vim25Api.VirtualDiskSparseVer2BackingInfo sparseVer2BackingInfo = (Vim25Api.VirtualDiskSparseVer2BackingInfo)backInfo;

                            // Sparse Ver2 adds the UUID and change id to the Ver1 fields.
                            vmDiskInfo.strUUID = sparseVer2BackingInfo.uuid;
                            vmDiskInfo.strChangeId = sparseVer2BackingInfo.changeId;
                            vmDiskInfo.nSplit = (sparseVer2BackingInfo.split ? 1 : 0);
                            vmDiskInfo.nFlat = 0;
                            vmDiskInfo.llCurrSizeInBytes = (sparseVer2BackingInfo.spaceUsedInKB * 1024);
                            strDiskMode = sparseVer2BackingInfo.diskMode;
                            Vim25Api.VirtualDiskSparseVer2BackingInfo backInfoParent = sparseVer2BackingInfo;
                            string diskImageForDatastoreName = "";
                            // Same parent-chain walk as the flat branches.
                            while (backInfoParent.parent != null)
                            {
                                backInfoParent = backInfoParent.parent;
                                vmDiskInfo.parentDiskFiles.Add(backInfoParent.fileName);
                                if (backInfoParent.parent != null)
                                {
                                    diskImageForDatastoreName = backInfoParent.fileName;
                                }
                            }
                            vmDiskInfo.strParentFileName = backInfoParent.fileName;
                            vmDiskInfo.strParentNameForMultidatastore = diskImageForDatastoreName;
                            dataStoreMoref = backInfoParent.datastore;
                        }
                        else if (backInfo is Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)
                        {
                            Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo rdmVer1BackingInfo = (Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)backInfo;

                            // Raw device mappings leave split and flat at -1, mark nRawDeviceMap 1
                            // and record the LUN UUID.
                            vmDiskInfo.strUUID = rdmVer1BackingInfo.uuid;
                            vmDiskInfo.strChangeId = rdmVer1BackingInfo.changeId;
                            vmDiskInfo.nSplit = (-1);
                            vmDiskInfo.nFlat = (-1);
                            vmDiskInfo.nRawDeviceMap = (1);
                            vmDiskInfo.strLUNUUID = rdmVer1BackingInfo.lunUuid;

                            // Only the exact string "physicalMode" gives 1. Any other value,
                            // including null, is recorded as 0.
                            if (rdmVer1BackingInfo.compatibilityMode == "physicalMode") // virtualMode otherwise
                                vmDiskInfo.nRDMCompatMode = 1;
                            else
                                vmDiskInfo.nRDMCompatMode = 0;
                            // An RDM's current size is taken as its full capacity.
                            vmDiskInfo.llCurrSizeInBytes = vmDiskInfo.llMaxSizeInBytes;
                            strDiskMode = rdmVer1BackingInfo.diskMode;
                            Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo backInfoParent = rdmVer1BackingInfo;
                            string diskImageForDatastoreName = "";
                            // Same parent-chain walk as the other backing types.
                            while (backInfoParent.parent != null)
                            {
                                backInfoParent = backInfoParent.parent;
                                vmDiskInfo.parentDiskFiles.Add(backInfoParent.fileName);
                                if (backInfoParent.parent != null)
                                {
                                    diskImageForDatastoreName = backInfoParent.fileName;
                                }
                            }
                            vmDiskInfo.strParentFileName = backInfoParent.fileName;
                            vmDiskInfo.strParentNameForMultidatastore = diskImageForDatastoreName;
                            dataStoreMoref = backInfoParent.datastore;
                        }
                        else
                        {
                            // For an unrecognised backing, strDiskMode stays empty, so the checks
                            // below record the disk as persistent and not independent, and only
                            // the disk's own datastore is looked up.
                            logger.debug(mName, "Unknown backing type {0} for disk device {1} key {2}", backInfo.GetType().Name, i, vmDevDisk.key);
                        }
                        // The mode flags come from substring tests. "persistent" gives persistent
                        // 1 and independent 0. "independent_persistent" gives 1 and 1.
                        // "independent_nonpersistent" contains both words and gives persistent 0
                        // and independent 1.
                        if (strDiskMode.Contains("nonpersistent"))
                            vmDiskInfo.nPersistentMode = 0;
                        else
                            vmDiskInfo.nPersistentMode = 1;
                        if (strDiskMode.Contains("independent"))
                            vmDiskInfo.nIndependentMode = 1;
                        else
                            vmDiskInfo.nIndependentMode = 0;
                        if (dataStoreMoref != null)
                        {
                            // This is one server call per disk with a datastore reference. Types
                            // map as follows: exact "VMFS" is 0; anything starting with NFS in any
                            // case (so NFS41 as well) is 1; exact "vsan" is 2; exact "VVOL" is 3.
                            // Any other type is logged and leaves the type at -1.
                            Vim25Api.DatastoreSummary dataStoreSummary = (Vim25Api.DatastoreSummary)vmUtils._GetPropFromMoref(dataStoreMoref, "summary");
                            if (dataStoreSummary != null)
                            {
                                vmDiskInfo.strDataStoreName = dataStoreSummary.name;
                                if (dataStoreSummary.type == "VMFS")
                                    vmDiskInfo.nDatastoreType = (0);
                                else if (dataStoreSummary.type.StartsWith("NFS", StringComparison.InvariantCultureIgnoreCase))
                                    vmDiskInfo.nDatastoreType = (1);
                                else if (dataStoreSummary.type == "vsan")
                                    vmDiskInfo.nDatastoreType = (2);
                                else if (dataStoreSummary.type == "VVOL")
                                    vmDiskInfo.nDatastoreType = (3);
                                else
                                    logger.Error(mName, "Unknown datastore type {0} for disk device {1} key {2}", dataStoreSummary.type, i, vmDevDisk.key);

                                // The file name part skips the "[name] " prefix, which is the name
                                // length plus 3 characters. For "[ds1] vm/vm.vmdk" that leaves
                                // "vm/vm.vmdk", which is appended to the datastore url minus its
                                // first five characters.
                                vmDiskInfo.strVMFSPath = dataStoreSummary.url.Substring(5); // remove leading /vmfs
                                // Dont add slash since fileName has one
                                vmDiskInfo.strVMFSPath += (vmDiskInfo.strFileName.Substring((dataStoreSummary.name.Length + 3)));
                            }
                        }
                    }

                    // Update the disk label (if required).  When the VM is inflated, Label is initially set to
                    // "Hard Disk n", while if we rebuild a VM from scratch (e.g. back up whole chains from 
                    // scratch) the device labels are "Disk-n.vmdk" - this breaks the assumption that "Hard Disk n"
                    // corresponds to Disk-n.vmdk throughout the rest of the code, so we need to update.
                    string diskNumber = Regex.Match(vmDiskInfo.strLabel, @"\d+").Value;

                    // The label is rebuilt from its first run of digits and compared exactly.
                    // "Disk-12.vmdk" becomes "Hard disk 12", "Hard Disk 3" (capital D) becomes
                    // "Hard disk 3", and "Hard disk 3" is left alone.
                    if (!string.IsNullOrEmpty(diskNumber))
                    {
                        string expectedLabel = string.Format("Hard disk {0}", diskNumber);
                        if (vmDiskInfo.strLabel != expectedLabel)
                        {
                            logger.Debug(mName, "Updating disk label from [{0}] to [{1}]", vmDiskInfo.strLabel, expectedLabel);
                            vmDiskInfo.strLabel = expectedLabel;
                        }
                    }
                    else
                    {
                        // A label with no digits is kept as it is, and the disk is still added to
                        // the list.
                        logger.Error(mName, "Could not find disk number from label [{0}]", vmDiskInfo.strLabel);
                    }
                    diskInfoArr.Add(vmDiskInfo);
                }

            }
            return diskInfoArr;
        }

        /// <summary>
        /// Lists controllers in two passes. The first takes every VirtualController device that
        /// FillDiskControllerInfo accepts. The second adds a bare controller, carrying only the bus
        /// number, controller type and SCSI type, for each disk whose triple matches none of the
        /// controllers found. diskList is expected to come from _GetDiskInfoArr on the same
        /// hardware.
        /// </summary>
        private List<SDiskControllerLib> GetDiskControllerInfoArr(Vim25Api.ManagedObjectReference vmMoref, Vim25Api.VirtualHardware hardware, List<SDiskLib> diskList)
        {
            List<SDiskControllerLib> diskControllerArr = new List<SDiskControllerLib>();

            // populate disk controllers with all devices found from VMWare API
            foreach (Vim25Api.VirtualDevice device in hardware.device)
            {
                if (device is Vim25Api.VirtualController)
                {
                    SDiskControllerLib diskController = new SDiskControllerLib();
                    if (vmUtils.FillDiskControllerInfo(device, ref diskController))
                    {
                        diskControllerArr.Add(diskController);
                    }
                }
            }
            // check for any disks that still did not find a controller and need to add one to the list (because ESXi didnt contain them in the list?)
            foreach (SDiskLib disk in diskList)
            {
                bool bFound = false;
                foreach (SDiskControllerLib controller in diskControllerArr)
                {
                    // A match needs all three values equal. The strings are compared ordinally,
                    // and two null types count as equal.
                    if (controller.nControllerBusNumber == disk.nControllerBusNumber &&
                       controller.strControllerType == disk.strControllerType &&
                       controller.strScsiControllerType == disk.strScsiControllerType)
                    {
                        bFound = true; // controller already exists for this disk

                        break;
                    }
                }
                if (bFound)
                    continue;

                // Add new disk controller to list
                SDiskControllerLib newController = new SDiskControllerLib();
                newController.strControllerType = disk.strControllerType;
                newController.strScsiControllerType = disk.strScsiControllerType;
                newController.nControllerBusNumber = disk.nControllerBusNumber;

                // Because the synthesized controller joins the list being searched, later disks
                // with the same triple match it, so each missing triple is added only once.
                diskControllerArr.Add(newController);
            }

            return diskControllerArr;
        }

        /// <summary>
        /// Exposes vmUtils' property lookup. The caller casts the returned object to the type it
        /// expects for strPath, as StubVM does with the datastore "browser".
        /// </summary>
        public object _GetPropFromMoref(Vim25Api.ManagedObjectReference vmMoref, string strPath)
        {
            return vmUtils._GetPropFromMoref(vmMoref, strPath);
        }

        /// <summary>
        /// Resolves the VM by name and GUID, then passes the moref, an empty string and the hours
        /// reference to vmUtils, returning its int result.
        /// </summary>
        public int GetVMPowerOffTime(string strVMName, string strVMGuid, ref int m_nPowerOffTimeInDays, ref int m_nPowerOffTimeInHours)
        {
            Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            return vmUtils.GetVMPowerOffTime(vmMoref, "", ref m_nPowerOffTimeInHours);
        }

        /// <summary>
        /// The wrappers below follow one pattern: a bool from vmOperation becomes Tribool.True or
        /// Tribool.False. On failure the helper's last error is copied into lastErrorString. On
        /// success lastErrorString is not touched, so it may still hold an earlier message.
        /// </summary>
        public int PowerOnVM(string strVMName, string strVMGuid)
        {
            if (!vmOperation.PowerOnVM(strVMName, strVMGuid))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }

        public int PowerOffVM(string strVMName, string strVMGuid)
        {
            // Same pattern as PowerOnVM.
            if (!vmOperation.PowerOffVM(strVMName, strVMGuid))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }

        public int ShutdownVM(string strVMName, string strVMGuid)
        {
            // Same pattern as PowerOnVM.
            if (!vmOperation.ShutdownVM(strVMName, strVMGuid))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }

        public int SuspendVM(string strVMName, string strVMGuid)
        {
            // Same pattern as PowerOnVM.
            if (!vmOperation.SuspendVM(strVMName, strVMGuid))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }

        public int MountVMTools(string strVMName, string strVMGuid)
        {
            // Same pattern as PowerOnVM.
            if (!vmOperation.MountVMTools(strVMName, strVMGuid))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }

        public int RenameVM(string strVMName, string strVMGuid, string strNewVMName)
        {
            // Maps the bool result straight to Tribool without updating lastErrorString.
            return (vmOperation.RenameVM(strVMName, strVMGuid, strNewVMName) ? (int)Tribool.True : (int)Tribool.False);
        }
        public int Reconfig_UUID(string strVMName, string strVMGuid, string strNewBiosUuid, string strNewInstanceUuid)
        {
            // Uses the same ReconfigVM overload as AnnotateVM, here with the two UUIDs set and a
            // null annotation.
            return (vmOperation.ReconfigVM(strVMName, strVMGuid, strNewBiosUuid, strNewInstanceUuid, null) ? (int)Tribool.True : (int)Tribool.False);
        }

        //Start_VMWrap_s
        public int CreateVM(string strVMName, string strHostName, string strDatastoreName, string strResourcePoolPath, string strInventoryPath, ref string strCreatedVMGuid)
        {
            // The int from vmOperation is returned unchanged. Only an exact Tribool.False copies
            // the error text; any other value passes through as it is.
            int nRet = vmOperation.CreateVM(strVMName, strHostName, strDatastoreName, strResourcePoolPath, strInventoryPath, ref strCreatedVMGuid);
            if (nRet == (int)Tribool.False)
                lastErrorString = vmOperation.GetLastErrorString();

            return nRet;
        }

        public int CreateVirtualMachine(SVMInfoLib vm, ref string strCreatedVMGuid)
        {
            // The GUID output is cleared first, then set from vm.strUuid after the call whatever
            // nRet is, so the caller must check nRet before trusting it.
            strCreatedVMGuid = "";
            int nRet = vmOperation.CreateVirtualMachine(ref vm);
            if (nRet == (int)Tribool.False)
            {
                lastErrorString = vmOperation.GetLastErrorString();
            }
            strCreatedVMGuid = vm.strUuid;
            return nRet;
        }

        public int CloneAndReConfigVM_Task(ref SVMInfoLib vm, string templateName, string templateGuid, out string strTaskMoref)
        {
            // On failure the task output stays empty. On success only the moref's Value string is
            // returned, not the whole reference.
            strTaskMoref = string.Empty;
            Vim25Api.ManagedObjectReference taskMoref;
            if (!vmOperation.CloneAndReConfigVM_Task(ref vm, templateName, templateGuid, out taskMoref))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }
            else
            {
                strTaskMoref = taskMoref.Value;
                return (int)Tribool.True;
            }
        }
        //End_VMWrap_s
        public int CustomizeVM(ref SVMInfoLib vm, string strAdminPass)
        {
            // Same Tribool pattern as the power wrappers. vm is passed by ref, so changes made by
            // vmOperation reach the caller.
            if (!vmOperation.CustomizeVM(ref vm, strAdminPass))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return (int)Tribool.False;
            }

            return (int)Tribool.True;
        }
        public bool ReconfigVM(ref SVMInfoLib vmInfo)
        {
            // Returns a plain bool rather than Tribool, but still copies the error text on
            // failure.
            if (!vmOperation.ReconfigVM(ref vmInfo))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }

            return true;
        }
        public int DeleteVM(string strVMName, string strVMGuid)
        {
            // The cached moref for this GUID is cleared whether or not the delete succeeded, so
            // the next lookup for that GUID asks the server again.
            int nRet = vmOperation._DeleteVM(strVMName, strVMGuid);
            if (nRet == (int)Tribool.False)
                lastErrorString = vmOperation.GetLastErrorString();

            vmUtils.ClearVMMorefCache(strVMGuid);

            return nRet;
        }

        public bool RelocateVM(string strVMName, string strVMGuid, string strDestHost, string strDestDatastore, string strDestResourcePool, bool thinProvision, List<SDiskLib> diskList)
        {
            // Blocking form. Only the bool result and, on failure, the error text come back.
            bool status = vmOperation.RelocateVM(strVMName, strVMGuid, strDestHost, strDestDatastore, strDestResourcePool, thinProvision, diskList);
            if (!status)
                lastErrorString = vmOperation.GetLastErrorString();

            return status;
        }

        public bool RelocateVM_Task(string strVMName, string strVMGuid, string strDestHost, string strDestDatastore, string strDestResourcePool, bool thinProvision, List<SDiskLib> diskList, ref string strTaskMoref)
        {
            Vim25Api.ManagedObjectReference taskMoref;
            // The task reference is written only on success. On failure the caller's strTaskMoref
            // keeps its incoming value.
            bool status = vmOperation.RelocateVM_Task(strVMName, strVMGuid, strDestHost, strDestDatastore, strDestResourcePool, thinProvision, diskList, out taskMoref);
            if (!status)
                lastErrorString = vmOperation.GetLastErrorString();
            else
                strTaskMoref = taskMoref.Value;

            return status;
        }

        /// <summary>
        /// The bool reports whether the check could run: false means the VM lookup failed or an
        /// exception was thrown. Whether a relocate is actually running is signalled only by
        /// strTaskMoref being non-empty.
        /// </summary>
        public bool IsRelocateTaskInProgress(string strVMName, string strVMGuid, out string strTaskMoref)
        {
            string mName = "IsRelocateInProgress";
            strTaskMoref = "";
            try
            {
                Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(mName, "Could not find VM [{0}]", strVMName);
                    return false;
                }
                // recentTask lists the tasks the server still reports for this VM.
                Vim25Api.ManagedObjectReference[] recentTasks = (Vim25Api.ManagedObjectReference[])vmUtils._GetPropFromMoref(vmMoref, "recentTask");
                if (recentTasks == null)
                    return true; // no tasks running or queued up

                foreach (var taskMoref in recentTasks)
                {
                    Vim25Api.TaskInfo taskInfo = vmUtils.GetTaskInfo(taskMoref);
                    // Tasks whose info cannot be read are skipped rather than failing the whole
                    // check.
                    if (taskInfo == null)
                        continue;
                    if (taskInfo.state == Vim25Api.TaskInfoState.running)
                    {
                        // Relocate tasks are recognised by either a non-empty name
                        // "RelocateVM_Task" or a non-empty descriptionId
                        // "VirtualMachine.relocate", to cover both ways the task can be reported.
                        if ((!string.IsNullOrEmpty(taskInfo.name) && taskInfo.name == "RelocateVM_Task") || // vSphere5 way
                           (!string.IsNullOrEmpty(taskInfo.descriptionId) && taskInfo.descriptionId == "VirtualMachine.relocate")) // vSphere4 have name==null descriptionId="VirtualMachine.relocate"
                        {
                            strTaskMoref = taskMoref.Value.ToString();
                            return true;
                        }
                    }
                }
                return true; // We didnt find the relocate task running
            }
            catch (System.Exception e) { logger.Error(mName, "Exception - {0}", e.ToString()); return false; }
        }

        public bool VerifyAccountForBackup(out List<string> missingPrivileges)
        {
            // vmPermissions fills missingPrivileges itself. Only the error text is copied here on
            // failure.
            bool status = vmPermissions.VerifyUserAccountPrivilegesForBackup(out missingPrivileges);
            if (!status)
                lastErrorString = vmPermissions.LastErrorString;
            return status;
        }

        public bool VerifyAccountForRestore(out List<string> missingPrivileges)
        {
            // Same pattern as VerifyAccountForBackup.
            bool status = vmPermissions.VerifyUserAccountPrivilegesForRestore(out missingPrivileges);
            if (!status)
                lastErrorString = vmPermissions.LastErrorString;
            return status;
        }

        public bool VerifyAccountForSnap(out List<string> missingPrivileges)
        {
            // Same pattern as VerifyAccountForBackup.
            bool status = vmPermissions.VerifyUserAccountPrivilegesForSnap(out missingPrivileges);
            if (!status)
                lastErrorString = vmPermissions.LastErrorString;
            return status;
        }

        /// <summary>
        /// Checks the given privileges on one managed object. If any are missing, they are joined
        /// with ", " (["A","B"] becomes "A, B"), logged and stored in lastErrorString. A false
        /// result with an empty list leaves lastErrorString unchanged. An exception is logged by
        /// message only and gives false.
        /// </summary>
        public bool CheckPrivilegesOnObject(Vim25Api.ManagedObjectReference moref, string[] privileges)
        {
            string mName = "CheckPrivilegesOnObject";
            try
            {
                List<string> missingPrivileges;
                bool status = vmPermissions.CheckPrivilegesOnObject(moref, privileges, out missingPrivileges);
                if (status == false && missingPrivileges.Count > 0)
                {
                    string strMissingPrivs = "";
                    foreach (string missingPriv in missingPrivileges)
                    {
                        if (strMissingPrivs.Length > 0)
                            strMissingPrivs += ", ";
                        strMissingPrivs += missingPriv;
                    }
                    logger.Error(mName, "Missing privileges [{0}]", strMissingPrivs);
                    lastErrorString = strMissingPrivs;
                }
                return status;
            }
            catch (System.Exception e) { logger.Error(mName, "Exception - {0}", e.Message); return false; }
        }

        public bool CheckRelocatePrivilegeOnHost(string strHostName)
        {
            string mName = "CheckRelocatePrivilegeOnHost";
            try
            {
                Vim25Api.ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);
                if (hostMoref == null)
                {
                    logger.Error(mName, "Could not find host {0}", strHostName);
                    return false;
                }

                // Relocation needs both migration privileges on the host, plus the right to cancel
                // a task.
                string[] privileges = { "Resource.HotMigrate", "Resource.ColdMigrate", "Global.CancelTask" };

                return CheckPrivilegesOnObject(hostMoref, privileges);
            }
            catch (System.Exception e) { logger.Error(mName, "Exception - {0}", e.Message); return false; }
        }

        /// <summary>
        /// Archives a VM in place, and the order of steps matters. It resolves the VM, host and
        /// datacenter, then verifies the GUID and deletes every disk file and parent file. If every
        /// file is accounted for, it removes the snapshots, detaches the disks still listed in the
        /// configuration and consolidates. It returns false if resolution fails, if any file is not
        /// deleted, or if snapshot removal fails. After that point it always returns true, and
        /// later problems only set bPartialSuccess.
        /// </summary>
        public bool StubVM(ref StubVMCtxLib stubVMCtx)
        {
            string mName = "StubVM";
            Vim25Api.ManagedObjectReference srcVMMoref = null;

            List<string> diskArrayToDelete = new List<string>();
            Vim25Api.ManagedObjectReference dataStoreMoref = null;
            Vim25Api.ManagedObjectReference datacenterMoref = null;
            Vim25Api.ManagedObjectReference hostMoref = null;

            logger.Debug(mName, "[VMArchiving] Datacenter [{0}] VM Name [{1}] VM GUID [{2}]", stubVMCtx.strDatacenterName, stubVMCtx.strVMName, stubVMCtx.strVMGuid);

            srcVMMoref = vmUtils._GetMorefFromVMName(stubVMCtx.strVMName, stubVMCtx.strVMGuid);
            if (srcVMMoref == null)
            {
                logger.Debug(mName, "[VMArchiving] VM moref cannot be found VM={0} uuid={1}", stubVMCtx.strVMName, stubVMCtx.strVMGuid);
                return false;
            }

            hostMoref = vmUtils.GetHostMoref(stubVMCtx.strHostName);
            if (hostMoref == null)
            {
                logger.Debug(mName, "[VMArchiving] Host moref cannot be found for host={0}", stubVMCtx.strHostName);
                return false;
            }

            datacenterMoref = vmUtils.GetDatacenterMoref(stubVMCtx.strDatacenterName);
            if (datacenterMoref == null)
            {
                logger.Debug(mName, "[VMArchiving] faile to get datacenter moref for {0} datacenter", stubVMCtx.strDatacenterName.ToString());
                return false;
            }

            Vim25Api.VirtualMachineConfigInfo vmConfigInfo;
            vmConfigInfo = (Vim25Api.VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(srcVMMoref, "config");
            // The GUID may match either the BIOS UUID or the instance UUID. The config is also
            // reused later to seed the disk re-read.
            if (vmConfigInfo == null || (vmConfigInfo.uuid != stubVMCtx.strVMGuid && vmConfigInfo.instanceUuid != stubVMCtx.strVMGuid))
            {
                logger.Debug(mName, "[VMArchiving] Uuid does not match for VM={0} uuid={1} uuidServer={2}", stubVMCtx.strVMName, stubVMCtx.strVMGuid, (vmConfigInfo != null ? vmConfigInfo.uuid : ""));

                return false;
            }

            List<SDiskLib> diskInfoArr = _GetDiskInfoArr(srcVMMoref, vmConfigInfo.hardware);
            if (diskInfoArr == null)
            {
                logger.Debug(mName, "[VMArchiving] Disk info not found for VM={0} uuid={1}", stubVMCtx.strVMName, stubVMCtx.strVMGuid);
                return false;
            }

            string strVMDatastore = "";
            // This empty reference is replaced before any delete call. Any file that reaches the
            // delete step has first switched strVMDatastore away from "" and fetched that
            // datastore's browser.
            Vim25Api.ManagedObjectReference hostDsBrowserMoref = new Vim25Api.ManagedObjectReference();

            foreach (SDiskLib diskInfo in diskInfoArr)
            {
                // Each disk contributes its own file and then its whole parent chain. A base disk
                // shared by several disks appears once per disk, since no de-duplication is done.
                diskArrayToDelete.Add(diskInfo.strFileName);
                if (diskInfo.parentDiskFiles != null)
                {
                    foreach (string strParentFile in diskInfo.parentDiskFiles)
                    {
                        diskArrayToDelete.Add(strParentFile);
                    }
                }
            }
            logger.Debug(mName, "[VMArchiving] Disk count for deletetion {0}", diskArrayToDelete.Count);

            stubVMCtx.nDisksDeleted = 0;
            // The total counts files, parents included, not disk devices.
            stubVMCtx.nTotalDisks = diskArrayToDelete.Count;
            stubVMCtx.bPartialSuccess = false;
            foreach (string diskFilePath in diskArrayToDelete)
            {
                // A file whose datastore name cannot be read is skipped without being counted, so
                // it alone keeps nDisksDeleted below the total.
                string vmDatastore = vmUtils.GetDatastoreNameFromVMFileName(diskFilePath);
                if (vmDatastore.Length <= 0)
                {
                    logger.Debug(mName, "[VMArchiving] Datastore name cannot be found for disk={0} vm={1}", diskFilePath, stubVMCtx.strVMName);
                    continue;
                }
                // The datastore moref and its browser are looked up only when the datastore
                // changes between consecutive files. A failed lookup aborts the whole stub,
                // leaving bPartialSuccess false even if earlier files were already deleted.
                if (vmDatastore != strVMDatastore)
                {
                    strVMDatastore = vmDatastore;
                    dataStoreMoref = vmUtils.GetDatastoreMorefFromDatacenter(datacenterMoref, strVMDatastore);

                    if (dataStoreMoref == null)
                    {
                        logger.Debug(mName, "[VMArchiving] Datastore moref cannot be found for ds={0} vm={1}", strVMDatastore, stubVMCtx.strVMName);
                        return false;
                    }

                    hostDsBrowserMoref = (Vim25Api.ManagedObjectReference)_GetPropFromMoref(dataStoreMoref, "browser");
                    if (hostDsBrowserMoref == null)
                    {
                        logger.Debug(mName, "[VMArchiving] Datastore browser cannot be found for ds={0} vm={1}", strVMDatastore, stubVMCtx.strVMName);
                        return false;
                    }
                }

                /* For an unknown reason (bad mojo), sometimes a DeleteVirtualDisk_Task will invoke a 
                 * datastore search task that hangs on weird edge cases. What seems to cause reliable
                 * failure is a snapshot with d and c states to be present in the .vmx - that the vm needing
                 * archiving has been backed up through this product and stubbed partially prior to a third-party
                 * snapshot being triggered - seems to lead to accumulation of d and c state entries within the .vmx. 
                 * Why the corulation? Unknown, but repeatable. Currently the workaround is to remove the 
                 * offending snapshots.
                 * 
                 * This mojo causes stuck archiving and needs further work. 
                 * 
                 * Optional alternatives to using DeleteVirtualDisk_Task include :-
                 *      FileManager.DeleteDatastoreFile_Task - Deleting VirtualDisks
                 *      Invoking evil C functions to delete a datastore file rather than going through the VIM API
                 *      Exporting the VM as OVF and then importing back across, and then deleting the old
                 * 
                 * All of the above were considered to be too via riskier than powering on a VM quarterly
                 * during maintainance to force consolidation.  
                 * 
                */

                logger.Debug(mName, "[VMArchiving] Deleting datastore file {0}", diskFilePath.ToString());
                // A file that the host cannot find is counted as deleted, so files removed by an
                // earlier run do not stop the count from reaching the total.
                if (vmOperation.CheckDatastoreFile(hostMoref, diskFilePath))
                {
                    // Servers reporting 500 or higher, which the log below ties to vSphere 5.0,
                    // use DeleteVirtualDisk with the datacenter. Older ones use
                    // DeleteDataStoreFile, which reports success as Tribool.
                    if (vmUtils._mconnection.GetConnectionVersion() >= 500)
                    {
                        if (vmOperation.DeleteVirtualDisk(diskFilePath, hostDsBrowserMoref, datacenterMoref))
                        {
                            stubVMCtx.nDisksDeleted++;
                        }
                    }
                    else
                    {
                        if ((int)Tribool.True == vmOperation.DeleteDataStoreFile(diskFilePath, hostDsBrowserMoref))
                        {
                            stubVMCtx.nDisksDeleted++;
                        }
                    }

                }
                else
                {
                    stubVMCtx.nDisksDeleted++;
                    logger.Error(mName, "[VMArchiving] Disk file [{0}] does not exists.", diskFilePath.ToString());
                }
            }
            // Example with 4 files: 0 deleted returns false with no partial flag, 3 deleted
            // returns false with bPartialSuccess true, and 4 deleted carries on. A VM with no
            // disks has 0 of 0 and also carries on.
            if ((stubVMCtx.nDisksDeleted == 0) && (diskArrayToDelete.Count != 0))
            {
                logger.Error(mName, "[VMArchiving] Returning failure as we could not delete any disks for VM {0}", stubVMCtx.strVMName.ToString());
                return false;

            }
            else if (stubVMCtx.nDisksDeleted != diskArrayToDelete.Count)
            {
                logger.Error(mName, "[VMArchiving] Unable to delete some of disks for VM {0}", stubVMCtx.strVMName.ToString());
                stubVMCtx.bPartialSuccess = true;
                return false;
            }

            /* Workaround for strange mojo with accumulated snapshots trigger VIM / VMX crashes through d and c states */

            int nRet = vmOperation.RemoveSnapshots(stubVMCtx.strVMName, stubVMCtx.strVMGuid, true);
            // Snapshot removal runs only after every disk file is accounted for. Its failure is
            // the last point at which StubVM returns false.
            if (nRet == (int)Tribool.False)
            {
                logger.Debug(mName, "[VMArchiving] Failed to delete snapshots of VM [{0}]", stubVMCtx.strVMName);
                stubVMCtx.bPartialSuccess = true;
                return false;
            }
            else
            {
                logger.Debug(mName, "[VMArchiving]Successfully deleted snapshots of VM [{0}]", stubVMCtx.strVMName);
            }
            /* Remove all disks from .vmx */

            SVMInfoLib vmInfo = new SVMInfoLib();
            // Seeds a fresh SVMInfoLib with the VM's identity so _FillFileInfo can rebuild the
            // disk list as the configuration now stands, after the files were deleted.
            vmInfo.strInstanceUuid = vmConfigInfo.instanceUuid;
            vmInfo.strBiosUuid = vmConfigInfo.uuid;
            vmInfo.strName = vmConfigInfo.name;
            nRet = _FillFileInfo(ref vmInfo, ref srcVMMoref, ref vmConfigInfo, 16ul, 0);
            // Without a disk list the detach step is skipped, but consolidation is still
            // attempted.
            if (nRet == (int)Tribool.False)
            {
                logger.Error(mName, "[VMArchiving] Failed to get disk list for VM [{0}]", stubVMCtx.strVMName);
                stubVMCtx.bPartialSuccess = true;
            }
            else
            {
                foreach (SDiskLib disk in vmInfo.diskList)
                {
                    // Each disk is detached on its own. A failure marks partial success and the
                    // loop moves on to the next disk.
                    nRet = (int)RemoveDiskFromVM(stubVMCtx.strVMName, stubVMCtx.strVMGuid, disk.strFileName, false);
                    if (nRet == (int)Tribool.False)
                    {
                        logger.Debug(mName, "[VMArchiving] Failed to delete [{0}] disk from VM [{1}]", disk.strFileName, stubVMCtx.strVMName);
                        stubVMCtx.bPartialSuccess = true;
                    }
                    else
                    {
                        logger.Debug(mName, "[VMArchiving] Successfully removed disk [{0}] from VM [{1}]", disk.strFileName, stubVMCtx.strVMName);
                    }
                }
            }
            /* Try and do a consolidation */

            if (vmUtils._mconnection.GetConnectionVersion() >= 500)
            {
                // Consolidation is attempted only on connection version 500 or higher. Its failure
                // only sets the partial flag.
                bool bNeedsReboot = false;
                if (!ConsolidateVMDisks(stubVMCtx.strVMName, stubVMCtx.strVMGuid, out bNeedsReboot))
                {
                    logger.Error(mName, "[VMArchiving] Failed to ConsolidateVMDisks for VM [{0}]", stubVMCtx.strVMName);
                    stubVMCtx.bPartialSuccess = true;
                }
            }
            else
            {
                logger.Debug(mName, "[VMArchiving] Not attempting ConsolidateVMDisks for VM [{0}] as it is only supported for vSphere 5.0 and above.", stubVMCtx.strVMName);
            }

            // Reaching this point means the files and snapshots are gone. Callers must read
            // bPartialSuccess to learn whether detaching or consolidation fell short.
            return true;
        }

        public int AnnotateVM(string strVMName, string strVMGuid, string strAnnotation)
        {
            // Uses the same ReconfigVM overload as Reconfig_UUID, with null UUIDs and the
            // annotation text, and does not update lastErrorString.
            return (vmOperation.ReconfigVM(strVMName, strVMGuid, null, null, strAnnotation) ? (int)Tribool.True : (int)Tribool.False);
        }
    }
}
