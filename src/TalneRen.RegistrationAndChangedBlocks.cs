/*
 * Moves files between local disk and VM datastores, registers and re-registers VMs, reads
 * changed-block data from snapshots, resolves duplicate VM UUIDs across inventory lists, and reads
 * or writes VM extra-config and host options. Transfers and registrations go through the shared
 * vmHttpClient, vmUtils and vmOperation helpers. Lookups go from a VM name plus GUID, or a
 * snapshot moref string, to a ManagedObjectReference, and then to the properties read from it.
 * Successful registrations store the moref against the VM's GUID with CacheVMMoref, and
 * UnRegisterVM clears that entry. Duplicate-UUID passes share m_duplicateVMGuidList, so a UUID
 * found once is changed on every later sighting. Most public methods return 1 or true on success
 * and 0, false or an empty value on failure, and log the exceptions they catch instead of
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CVVSWrapperLibManaged;
using Vim25Api;

namespace VISDKWrapper
{
    // TalneRen Interface
    public partial class TalneRen
    {
        /// <summary>
        /// Tries a ticket-based download first when CheckUseHttpTicket allows it, then a direct
        /// download from the host. It returns 1 if either succeeds and 0 otherwise. A ticket
        /// attempt that returns false falls through to the direct path. A ticket attempt that
        /// throws goes straight to the catch and returns 0 without trying the direct path.
        /// </summary>
        public int DownloadDatastoreFileFromHost(string esxHostName, string strFileName, 
                                  string strVMFolderName,    
                                  string strDatastoreName, string localFile)
        {
            string methodName = "DownloadDatastoreFileFromHost";

            try
            {
               if(CheckUseHttpTicket(esxHostName))
               {
                   if (vmHttpClient.DownloadFileUsingTicket(esxHostName, strFileName,
                                   strVMFolderName, strDatastoreName, localFile))
                   {
                       return 1;
                   }
                   else
                   {
                       logger.Debug(methodName, "Unable to Download file from host:[{0}] using the generic ticket",
                           esxHostName);
                   }
               }

               // Reached when tickets are not used for this host or the ticket download returned
               // false.
               if (vmHttpClient.DownloadFileFromHost(esxHostName, strFileName,
                               strVMFolderName, strDatastoreName, localFile))
               {
                   return 1;
               }
               
            }
            catch (Exception e)
            {
                this.logger.Error(methodName, "exception - {0}", e.ToString());
            }

            return 0;
        }
        /// <summary>
        /// A single upload addressed by datacenter rather than by host, with no ticket path or
        /// fallback. Exceptions are logged only at debug level and give 0.
        /// </summary>
        public int UploadDatastoreFile(string strFileName,
                                  string strVMFolderName,
                                  string strDatastoreName,
                                  string strDatacenterName, string localFile)
        {
            string methodName = "UploadDatastoreFile";
           
            try
            {
                if (vmHttpClient.UploadFile(strFileName, strVMFolderName, strDatastoreName, strDatacenterName, localFile))
                {
                    return 1;
                }
            }
            catch (Exception e)
            {
                this.logger.Debug(methodName, "exception - {0}", e.ToString());
            }

            return 0;
        }
        /// <summary>
        /// Same ticket-then-direct order as DownloadDatastoreFileFromHost. The closing debug
        /// message is written after a failed direct upload and also after any caught exception, so
        /// it marks every path that returns 0 here.
        /// </summary>
        public int UploadDatastoreFileToHost(string esxHostName, string strFileName,
                                                string strVMFolderName,
                                                string strDatastoreName,string localFile)
        {
            string methodName = "UploadDatastoreFileToHost";
            
            try
            {
               if(CheckUseHttpTicket(esxHostName))
               {
                   if (vmHttpClient.UploadFileUsingTicket(esxHostName, strFileName,
                                                strVMFolderName, strDatastoreName, localFile))
                   {
                       return 1;
                   }
                   else
                   {
                       logger.Debug(methodName, "Unable to upload file to host:[{0}] using the generic ticket ",
                           esxHostName);
                   }
               }


                if (vmHttpClient.UploadFileToHost(esxHostName, strFileName,
                                                     strVMFolderName, strDatastoreName, localFile))
                {
                    return 1;
                }
            }
            catch (Exception e)
            {
                this.logger.Debug(methodName,"exception - {0}",e.ToString());
            }

            logger.Debug(methodName, "Unable to upload file to host: [{0}] directly", esxHostName.ToString());

            return 0;
        }

        /// <summary>
        /// Registers the VMX and keeps whatever BIOS and instance UUIDs it already has.
        /// </summary>
        public int RegisterVM(string strHostName, string strVMXPath, string VMName,
                                string strResourcePool, string strVMFolder, ref string newGuid)
        {
            return _RegisterVM(strHostName, strVMXPath, VMName, strResourcePool, strVMFolder, ref newGuid,
                               false);
        }
        /// <summary>
        /// Registers with empty resource pool and folder names and asks _RegisterVM to give the new
        /// VM fresh BIOS and instance UUIDs.
        /// </summary>
        public int RegisterVMWithNewUUID(string strHostName, string strVMXPath, string VMName, ref string newGuid)
        {
            return _RegisterVM(strHostName, strVMXPath, VMName, "", "", ref newGuid, true);
        }
        /// <summary>
        /// Resolves the host, and registers the VMX only if no VM is already known for that path.
        /// It then re-reads the VM summary until both UUIDs are non-empty or the attempts run out.
        /// On success it sets newGuid from GetInstanceOrBiosUuid and caches the moref under it. It
        /// returns 1 on success. It returns 0 on a missing host, failed registration, failed UUID
        /// change, UUIDs still empty after the attempts, or any exception.
        /// </summary>
        int _RegisterVM(string strHostName, string strVMXPath, string VMName,
                                string strResourcePool, string strVMFolder, ref string newGuid, bool changeUuids)
        {
            string methodName = "RegisterVM";
            int ret = 0;
            ManagedObjectReference vmMoref    = null;

            try
            {
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);

                if (hostMoref == null)
                {
                    logger.Error(methodName, "Could not find host {0} to register vmx {1}", strHostName, strVMXPath);
                    return 0;
                }

                // A VMX that is already registered is reused as is. In that case neither
                // registration nor the UUID change runs, even when changeUuids is true.
                vmMoref    = vmUtils._GetMorefFromVMXPath(strVMXPath);

                if (vmMoref == null)
                {
                    ret = vmOperation.RegisterVM(strHostName, strVMXPath, VMName,
                                                        strResourcePool, strVMFolder, out vmMoref);
                    if (ret == 0)
                        return 0; // generic error - do not retry

                    // Both UUIDs are replaced with new random GUIDs. If the reconfigure fails, the
                    // VM registered just above is unregistered through the service before
                    // returning 0.
                    if (changeUuids)
                    {
                        string dupBiosUuid = System.Guid.NewGuid().ToString();
                        string dupInstanceUuid = System.Guid.NewGuid().ToString();
                        bool bReconfigVMRet;
                        bReconfigVMRet = vmOperation.ReconfigVM(vmMoref, dupBiosUuid, 
                                                dupInstanceUuid, null);
                        if (bReconfigVMRet == false)
                        {
                            vmUtils._mconnection.Service.UnregisterVM(vmMoref);
                            return 0;
                        }
                    }

                }


                bool retry = false;
                int count = 0;
                VirtualMachineSummary summary = null;
                // The default of 5 is replaced by the nRegisterVMAttempts registry value when one
                // is read, and any Int32 is accepted. Because the loop is do-while, a value of 0
                // or below still gives one summary read.
                int nRegisterVMAttempts = 5;
                CVPIWrapper cvpiWrapper = new CVPIWrapper();
                cvpiWrapper.getRegistryValue("nRegisterVMAttempts", ref nRegisterVMAttempts, Int32.MinValue, Int32.MaxValue);
                logger.DebugLvl(methodName, 2, "Register VM attepmt Value :[{0}]", nRegisterVMAttempts.ToString());


                // With the default of 5, reads happen after waits of 0, 5, 10, 15 and 20 seconds.
                // The sleep uses count before it is incremented, so the total wait is at most 50
                // seconds.
                do
                {
                    if (retry)
                    {
                        //Wait 5 secs longer on every retry before querying again
                        System.Threading.Thread.Sleep(1000 * 5 * count);
                    }

                    retry = false;
                    count++;
                    // The summary is re-read on every pass because UUIDs can still be empty right
                    // after registration.
                    summary = (VirtualMachineSummary)_GetPropFromMoref(vmMoref, "summary");

                    //Validating the host, name, instanceUUID and biosUUID and retrying if any UUID is invalid
                    if (summary.runtime.host.Value != hostMoref.Value)
                    {
                        // A host or name mismatch is only logged. It neither sets retry nor fails
                        // the call.
                        logger.Error(methodName, "Virtual Machine {0} is registered on a different host {1} as {2} expected {3}",
                                      strVMXPath, summary.runtime.host.Value.ToString(), summary.config.name, hostMoref.Value.ToString());
                    }

                    if (summary.config.name != VMName)
                    {
                        logger.Error(methodName, "Virtual Machine {0} is registered with a different name {1} expected {2}",
                                     strVMXPath, summary.config.name, VMName);
                    }

                    if (String.IsNullOrEmpty(summary.config.instanceUuid))
                    {
                        logger.Error(methodName, "InstanceUuid is invalid for Virtual Machine {0}.Retry...", strVMXPath);
                        retry = true;
                    }

                    if (String.IsNullOrEmpty(summary.config.uuid))
                    {
                        logger.Error(methodName, "BiosUuid is invalid for Virtual Machine {0}", strVMXPath);
                        retry = true;
                    }

                } while (retry && count < nRegisterVMAttempts);

                // retry is still true only when the last pass still saw an empty UUID. The VM is
                // then unregistered so no registration without UUIDs is left behind.
                if (retry)
                {
                    vmOperation.UnregisterVM(vmMoref);
                    return 0;
                }

                // The returned GUID and the cache key come from the final summary, so they reflect
                // any UUIDs set above.
                newGuid = vmUtils.GetInstanceOrBiosUuid(summary.config.instanceUuid, summary.config.uuid);
                vmUtils.CacheVMMoref(vmMoref, newGuid);

                return 1;
            }
            catch (Exception e)
            {
                // Exceptions end with 0 and, unlike the attempts-exhausted path, do not unregister
                // a VM registered earlier in this call.
                logger.Error(methodName, "Exception - {0}", e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Returns vmOperation's result and clears the cached moref for the GUID whenever that call
        /// returns, even when it returns 0. If the unregister throws, ret stays 0 and the cache is
        /// not touched.
        /// </summary>
        public int UnRegisterVM(string VMName, string VMGUID)
        {
            int ret = 0;
            string methodName = "UnRegisterVM";
            try
            {
                ret = vmOperation.UnregisterVM(VMName, VMGUID);
                vmUtils.ClearVMMorefCache(VMGUID);
            }
            catch (Exception e)
            {
                logger.Debug(methodName, "Error:{0}", e.GetType().ToString() + e.ToString());
            }

            return ret;
        }
        /// <summary>
        /// Finds the VM by name and GUID and reads its host, VMX path, parent folder and, for
        /// non-templates, its resource pool. Non-templates have their instance UUID set back to the
        /// caller's GUID. The VM is then unregistered and registered again at the same host, path,
        /// pool and folder. strVMGuid is updated to the UUID of the new registration, and the new
        /// moref is cached under it. The method returns 1 only if every step succeeds.
        /// </summary>
        public int ReRegisterVM(string strVMName, ref string strVMGuid)
        {
            string methodName = "ReregisterVM";
            int ret = 0;
            ManagedObjectReference vmMoref     = null;

            VirtualMachineSummary vmSummary = null;
            ManagedObjectReference resourcePool = null;
            ManagedObjectReference hostMoref    = null;
            ManagedObjectReference parentMoref  = null;

            // Kept because strVMGuid is overwritten after registration, while the reconfigure
            // needs the GUID the caller passed in.
            String oldGuid = strVMGuid;

            try
            {
                logger.Debug(methodName, "Reregistering the VM with name: [{0}] and UUID: [{1}]", strVMName, strVMGuid);

                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Debug(methodName, "Could not find VM {0} to reregister", strVMName);
                    return 0;
                }

                String newBiosUuid, vmPathName, hostName;

                int nRegisterVMAttempts = 5;
                CVPIWrapper cvpiWrapper = new CVPIWrapper();
                cvpiWrapper.getRegistryValue("nRegisterVMAttempts", ref nRegisterVMAttempts, Int32.MinValue, Int32.MaxValue);
                logger.DebugLvl(methodName, 2, "Register VM attempt Value :[{0}]", nRegisterVMAttempts.ToString());

                int count = 0;
                bool retry = false;
                // continue in a do-while jumps to the condition with retry already true, so each
                // failed check counts as an attempt. The condition uses <=, so the default of 5
                // allows 6 reads, with waits of 1, 2, 3, 4 and 5 seconds between them.
                do
                {
                    if(retry) System.Threading.Thread.Sleep(1000 * count);

                    count++;
                    // Set before the checks so every early continue leaves it true. Only a pass
                    // that gets through all four checks clears it.
                    retry = true;

                    vmSummary = (VirtualMachineSummary)_GetPropFromMoref(vmMoref, "summary");
                    if (vmSummary == null)
                    {
                        logger.Debug(methodName, "Could not get summary property for VM {0}", strVMName);
                        continue;
                    }

                    if (vmSummary.config == null)
                    {
                        logger.Debug(methodName, "Could not get summary-config property for VM {0}", strVMName);
                        continue;
                    }

                    if (vmSummary.runtime == null)
                    {
                        logger.Debug(methodName, "Could not get summary-runtime-config property for VM {0}", strVMName);
                        continue;
                    }

                    if (String.IsNullOrEmpty(vmSummary.config.uuid))
                    {
                        logger.Debug(methodName, "VM config UUID is empty for VM {0}", strVMName);
                        continue;
                    }

                    retry = false;
                } while (retry && count <= nRegisterVMAttempts);

                if(retry)
                {
                    logger.Debug(methodName, "Could not get all properties for registering the VM {0}", strVMName);
                    return 0;
                }
                else
                {
                    hostMoref = vmSummary.runtime.host;
                    vmPathName = vmSummary.config.vmPathName;
                    hostName = vmUtils.GetHostNameFromHostMoref(hostMoref);
                    // The VM's current parent folder is reused as the folder for the new
                    // registration.
                    parentMoref = (ManagedObjectReference)_GetPropFromMoref(vmMoref, "parent");
                    newBiosUuid = vmSummary.config.uuid;

                    logger.DebugLvl(methodName, 2, "VM Path Name:[{0}] HostName:[{1}]", vmSummary.config.vmPathName, hostName);
                    logger.DebugLvl(methodName, 2, "current BIOS GUID:[{0}] Instance UUID:[{1}]",
                        vmSummary.config.uuid, vmSummary.config.instanceUuid);


                    // Templates skip the resource pool read and leave resourcePool null. For other
                    // VMs, a null pool is only logged and is still passed to RegisterVM.
                    if (vmSummary.config.template == false)
                    {
                        resourcePool = (ManagedObjectReference)_GetPropFromMoref(vmMoref, "resourcePool");

                        if (resourcePool == null)
                        {
                            logger.Debug(methodName, "Failed to get resource pool Moref for VM {0}", strVMName.ToString());
                        }
                    }

                }

                if (!vmSummary.config.template)
                {
                    // Argument order follows the reconfigure call in _RegisterVM (BIOS UUID, then
                    // instance UUID). The current BIOS UUID is kept, and the caller's original
                    // GUID is written as the instance UUID.
                    bool bReconfigVMRet = vmOperation.ReconfigVM(vmMoref, newBiosUuid, oldGuid, null);
                    if (bReconfigVMRet == false)
                    {
                        logger.Debug(methodName, "Failed to reconfigure UUIDs for VM {0}", strVMName);
                        return 0;
                    }
                }

                logger.Debug(methodName, "Unregistering VM: [{0}] UUID: [{1}]", strVMName, strVMGuid);
                // strVMGuid still holds the caller's value here, so the VM is removed under the
                // identity it was found by.
                ret = vmOperation.UnregisterVM(strVMName, strVMGuid);
                if (ret == 0)
                    return 0;
                logger.Debug(methodName, "Reregistering VM [{0}] on host [{1}] from path [{2}]", strVMName, hostName, vmPathName);
                // The moref-based overload is used with the values captured above. vmMoref is
                // replaced by the reference to the new registration.
                ret = vmOperation.RegisterVM(hostMoref, vmPathName, strVMName, resourcePool, parentMoref, out vmMoref);
                if (ret == 0)
                    return 0;

                // A null summary here returns 0 even though the VM has already been registered
                // again.
                vmSummary = (VirtualMachineSummary)_GetPropFromMoref(vmMoref, "summary");
                if (vmSummary == null)
                {
                    logger.Debug(methodName, "Could not get summary property for VM {0}", strVMName);
                    return 0;
                }

                logger.Debug(methodName, "VM Name: [{0}], Moref: [{1}], InstanceUUID: [{2}], BiosGUID: [{3}]", strVMName, vmMoref.Value,
                    vmSummary.config.instanceUuid, vmSummary.config.uuid);
                // Through ref, the caller receives the GUID of the new registration, which may
                // differ from the one passed in.
                strVMGuid = vmUtils.GetInstanceOrBiosUuid(vmSummary.config.instanceUuid, vmSummary.config.uuid);

                vmUtils.CacheVMMoref(vmMoref, strVMGuid);

                logger.Debug(methodName, "VMMoref GUID after registration:[{0}]", strVMGuid);
            }
            catch (Exception e)
            {
                logger.Error(methodName, "ReRegisterVM failed for VM [{0}] - {1}", strVMName, e.ToString());
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Templates are re-registered instead of reloaded. strVMGuid is a by-value parameter, so
        /// any new GUID that ReRegisterVM produces stays local and does not reach this method's
        /// caller. Other VMs get a service Reload, and only that call is wrapped in the try.
        /// </summary>
        public int ReloadVM(string strVMName, string strVMGuid)
        {
           string methodName = "ReloadVM";
           int ret = 0;
            ManagedObjectReference vmMoref = null;
           
           vmMoref  = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            if (vmMoref == null)
            {
                logger.Debug(methodName, "Could not find VM {0} to reload", strVMName.ToString());
                return 0;
            }

            VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)_GetPropFromMoref(vmMoref, "config");
            if (config == null)
            {
                logger.Debug(methodName, "Could not get config property for VM {0}", strVMName.ToString());
                return 0;
            }

            if (config.template == true)
                return this.ReRegisterVM(strVMName, ref strVMGuid);

            try
            {

                _connection.Service.Reload(vmMoref);
                ret = 1;
            }
            catch (Exception e)
            {
                logger.Debug(methodName, "Reload failed! - {0}", e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Returns 0 without logging when the VM cannot be found, and returns 1 only after the
        /// service call completes.
        /// </summary>
        public int MarkAsTemplate(string strVMName, string strVMGuid)
        {
            string methodName = "MarkAsTemplate";
            int ret = 0;
            ManagedObjectReference vmMoref  = null;
           
           vmMoref  = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
            try
            {
                if (vmMoref!=null)
                {
                    this._connection.Service.MarkAsTemplate(vmMoref);
                    ret = 1;
                }
            }
            catch (Exception e)
            {
                string error = "MarkAsTemplate failed!" + e.GetType().ToString() + e.ToString();
                logger.Debug(methodName, "{0}", error);
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds the snapshot moref from its string value, reads the disks in the snapshot's
        /// hardware, and returns the change ID of the first disk whose file name matches exactly.
        /// Every failure, and a missing disk, gives an empty string.
        /// </summary>
        public string GetChangeIdForDisk(string strVMName, string strVMGUID, string strDiskName, string strSnapshotMoref)
        {
            string methodName = "GetChangeIdForDiskBySnapName";

            ManagedObjectReference vmMoref            = null;
            ManagedObjectReference snapshotInfoMoref  = null;

            List<SDiskLib> DiskInfoList       = null;
            String         strChangeId            = "";

            if (String.IsNullOrEmpty(strSnapshotMoref))
            {
                logger.Debug(methodName, "Snapshot Moref received is empty");
                return strChangeId;
            }
            // Only the value string is supplied, so the type is fixed to VirtualMachineSnapshot to
            // match the check in _GetDiskInfoArrFromVMSnapshotMoref.
            snapshotInfoMoref = vmUtils.CreateMoref(strSnapshotMoref, "VirtualMachineSnapshot");

            if (snapshotInfoMoref == null)
            {
                string error = "Failed to prepare Snapshot Moref for [" + strVMName + "] [" + strVMGUID + "] [" + strSnapshotMoref + "]";
                logger.Debug(methodName, "{0}", error);
                return strChangeId;
            }

            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);
            if (vmMoref == null)
            {
                logger.Debug(methodName, "Could not find VM Moref for {0} {1}", strVMName, strVMGUID);
                return strChangeId;
            }
            DiskInfoList = _GetDiskInfoArrFromVMSnapshotMoref(snapshotInfoMoref, vmMoref);
            if (DiskInfoList == null)
            {
                logger.Debug(methodName, "Could not find Disk Info from Snapshot {0} Moref for {1} {2}", snapshotInfoMoref.Value, strVMName, strVMGUID);
                return strChangeId;
            }
            foreach (SDiskLib disk in DiskInfoList)
            {
                if (disk.strFileName == strDiskName)
                {
                    strChangeId = disk.strChangeId;
                    break;
                }
            }

            return strChangeId;
        }

        /// <summary>
        /// Resolves the VM, the snapshot and the disk's device key, then asks the service for
        /// changed extents from llStartOffset onward. Each failure returns the pre-initialised
        /// result: offset 0, length 0 and an empty, non-null extent list. Callers can therefore
        /// always iterate changedAreaList.
        /// </summary>
        public SDiskChangeInfoLib QueryChangedDiskAreas(   string strVMName,            string strVMGUID,
                                                            string strDiskName,            string strChangeId,
                                                            Int64  llStartOffset,          string strSnapshotMoref )
        {
            string methodName = "QueryChangedDiskAreasPrivate";
            ManagedObjectReference vmMoref              = null;
            ManagedObjectReference snapshotInfoMoref    = null;
            DiskChangeInfo         diskChangeInfo       = null;
            int                    nDeviceKey           = 0;

            List<SDiskLib>        DiskInfoList       = null;
            SDiskChangeInfoLib    diskChangeInfoLib  = default(SDiskChangeInfoLib);

            diskChangeInfoLib.llStartOffset            = 0;
            diskChangeInfoLib.llLength                 = 0;
            diskChangeInfoLib.changedAreaList          = new List<SDiskChangeExtentLib>();
            
            if (String.IsNullOrEmpty(strSnapshotMoref))
            {
                logger.Debug(methodName, "Snapshot Moref received is empty");
                return diskChangeInfoLib;
            }
            snapshotInfoMoref = vmUtils.CreateMoref(strSnapshotMoref, "VirtualMachineSnapshot");

            if (snapshotInfoMoref == null )
            {
                string error = "Failed to prepare Snapshot Moref for [" + strVMName + "] [" + strVMGUID + "] [" + strSnapshotMoref + "]";
                logger.Debug(methodName, "{0}", error);
                return diskChangeInfoLib;
            }

            vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);
            if (vmMoref == null)
            {
                logger.Debug(methodName, "Could not find VM Moref for {0} {1}", strVMName, strVMGUID);
                return diskChangeInfoLib;
            }
            DiskInfoList = _GetDiskInfoArrFromVMSnapshotMoref(snapshotInfoMoref, vmMoref);
            if (DiskInfoList == null)
            {
                logger.Debug(methodName, "Could not find Disk Info from Snapshot {0} Moref for {1} {2}", snapshotInfoMoref.Value, strVMName, strVMGUID);
                return diskChangeInfoLib;
            }
            foreach (SDiskLib eachDisk in DiskInfoList)
            {
                if (eachDisk.strFileName == strDiskName)
                {
                    nDeviceKey = eachDisk.nDeviceKey;
                    break;
                }
            }
            // A device key of 0 is used as "disk not found", because nDeviceKey starts at 0 and is
            // only set on a file-name match.
            if ( nDeviceKey == 0 )
            {
                logger.Debug(methodName, "Could not find device key for disk {0} from Snapshot {1} Moref for {2} {3}", strDiskName, snapshotInfoMoref.Value, strVMName, strVMGUID);
                return diskChangeInfoLib;
            }

            try
            {
                // An empty change ID is sent as "*", which in the vSphere changed-block API asks
                // for all allocated areas rather than changes since an earlier ID.
                if (strChangeId == "")
                    strChangeId = "*";
                diskChangeInfo = _connection.Service.QueryChangedDiskAreas(vmMoref, snapshotInfoMoref, nDeviceKey, 
                                                                            llStartOffset,strChangeId);

                // The reply covers only startOffset to startOffset + length. A caller walking a
                // whole disk calls again from llStartOffset + llLength until the disk end is
                // reached.
                diskChangeInfoLib.llStartOffset = diskChangeInfo.startOffset;
                diskChangeInfoLib.llLength = diskChangeInfo.length;
                // No changedArea array means no extents in the covered range, and the list stays
                // empty.
                if (diskChangeInfo.changedArea != null)
                {
                    foreach (DiskChangeExtent eachDiskChangeArea in diskChangeInfo.changedArea)
                    {

                        SDiskChangeExtentLib eachDiskChangeAreaLib;
                        eachDiskChangeAreaLib.llStart  = eachDiskChangeArea.start;
                        eachDiskChangeAreaLib.llLength = eachDiskChangeArea.length;
                        diskChangeInfoLib.changedAreaList.Add(eachDiskChangeAreaLib);
                    }
                }
            }
            catch (Exception e)
            {
                // Returns the struct as filled so far. If the service call itself threw, that is
                // the empty default.
                logger.Debug(methodName, "Exception during QueryChangedDiskAreas {0}", e.Message);
                return diskChangeInfoLib;
            } 
            
            return diskChangeInfoLib;
        }

        /// <summary>
        /// Uses the snapshot name GX_BACKUP.
        /// </summary>
        public ManagedObjectReference _GetSnapshotMorefFromVMMoref(ManagedObjectReference vmMoref)
        {
            return _GetSnapshotMorefFromVMMorefBySnapName(vmMoref, "GX_BACKUP");
        }
        /// <summary>
        /// Returns null for any moref whose type is not VirtualMachine, for a VM with no snapshot
        /// info, or when anything throws (including a null vmMoref). Otherwise
        /// GetRecentSnapshotMoref picks the match from the whole snapshot tree.
        /// </summary>
        public ManagedObjectReference _GetSnapshotMorefFromVMMorefBySnapName(ManagedObjectReference vmMoref, string strSnapName)
        {
            ManagedObjectReference retMoref = null;
            try
            {
                if (!vmMoref.type.Equals("VirtualMachine"))
                    return null;

                VirtualMachineSnapshotInfo snapshotInfo = (VirtualMachineSnapshotInfo)_GetPropFromMoref(vmMoref, "snapshot");
                if(snapshotInfo != null)
                {
                    retMoref = vmUtils.GetRecentSnapshotMoref(snapshotInfo.rootSnapshotList, strSnapName);
                }
            }
            catch
            {
                return null;
            }
            return retMoref;
        }
        /// <summary>
        /// Disk details come from the snapshot's own config, so they describe the hardware as it
        /// was at snapshot time, even though vmMoref is passed along for the lookup. The result is
        /// null for a null or wrongly typed snapshot moref and on exceptions. It is an empty list
        /// when the snapshot has no config.
        /// </summary>
        private List<SDiskLib> _GetDiskInfoArrFromVMSnapshotMoref(ManagedObjectReference vmSnapshotMoref, ManagedObjectReference vmMoref)
        {
            List<SDiskLib> va = new List<SDiskLib>();

            try
            {
                if (vmSnapshotMoref == null)
                {
                    logger.Debug("_GetDiskInfoArrFromVMSnapshotMoref", "vmSnapshot Moref is null");
                    return null;
                }
                if (!vmSnapshotMoref.type.Equals("VirtualMachineSnapshot"))
                {
                    logger.Debug("_GetDiskInfoArrFromVMSnapshotMoref", "vmSnapshot Moref is an incorrect type {0}", vmSnapshotMoref.type.ToString());
                    return null;
                }

                VirtualMachineConfigInfo Config = (VirtualMachineConfigInfo)_GetPropFromMoref(vmSnapshotMoref, "config");
                if (Config != null)
                {
                    va = _GetDiskInfoArr(vmMoref, Config.hardware);
                }
            }
            catch (Exception e)
            {
                logger.Debug("_GetDiskInfoArrFromVMSnapshotMoref", "Error:{0} {1}", e.GetType(), e.ToString());
                return null;
            }
            return va;
        }

        /// <summary>
        /// The default depends on vmUtils.GetUseInstanceUuid: disabled (1) when it returns true,
        /// enabled (0) otherwise. The nDisableFixDuplicateVMGuids registry value overrides that
        /// default, and any non-zero result disables fixing. Exceptions leave the result false,
        /// which keeps fixing enabled.
        /// </summary>
        public bool IsFixDuplicateVMGuidsDisabled()
        {
            bool ret = false;
            try
            {
                int nFlag = 0;
                if (vmUtils.GetUseInstanceUuid()) nFlag = 1;
                CVPIWrapper theCVPIWrapper = new CVPIWrapper();
                theCVPIWrapper.getRegistryValue("nDisableFixDuplicateVMGuids", ref nFlag, Int32.MinValue, Int32.MaxValue);
                if (nFlag != 0)
                    ret = true;
            }
            catch{}
            return ret;
        }
        /// <summary>
        /// Each VM j in host i is compared with every host k from i onward, including host i
        /// itself. Pairs with earlier hosts were already covered on their own pass. With 3 hosts,
        /// host 0's VMs are checked against hosts 0, 1 and 2, and host 2's only against host 2.
        /// Within one list, a VM is not matched with itself because the moref check rejects equal
        /// morefs.
        /// </summary>
        void FixDuplicateVMGuids(ref List<SHostInfoLib> hostInfoList)
        {
            string methodName = "FixDuplicateVMGuids";
            try
            {
                if (IsFixDuplicateVMGuidsDisabled()) return;
                for (int i = 0; i < hostInfoList.Count; i++)
                {
                    for (int j = 0; j < hostInfoList[i].vmInfoList.Count; j++)
                    {
                        for (int k = i; k < hostInfoList.Count; k++)
                        {
                            FixDuplicateVMGuidsInVMList(    hostInfoList[k].vmInfoList, 
                                                            hostInfoList[i].vmInfoList,
                                                            j);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                logger.Error(methodName, "Exception - {0}", e.ToString());
            }
        }
        /// <summary>
        /// Same triangular comparison as the host-list overload, applied to each datacenter's VM
        /// list.
        /// </summary>
        void FixDuplicateVMGuids(ref List<SDataCenterInfoLib> dataCenterList)
        {
            string methodName = "FixDuplicateVMGuids";
            try
            {
                if (IsFixDuplicateVMGuidsDisabled()) return;
                for (int i = 0; i < dataCenterList.Count; i++)
                {
                    for (int j = 0; j < dataCenterList[i].vmInfoList.Count; j++)
                    {
                        for (int k = i; k < dataCenterList.Count; k++)
                        {
                            FixDuplicateVMGuidsInVMList(dataCenterList[k].vmInfoList,
                                                            dataCenterList[i].vmInfoList,
                                                            j);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "Exception - {0}", e.ToString());
            }
        }
        /// <summary>
        /// Same triangular comparison as the host-list overload, applied to each cluster's VM list.
        /// </summary>
        void FixDuplicateVMGuids(ref List<SClusterInfoLib> clusterList)
        {
            string methodName = "FixDuplicateVMGuids";
            try
            {
                if (IsFixDuplicateVMGuidsDisabled()) return;
                for (int i = 0; i < clusterList.Count; i++)
                {
                    for (int j = 0; j < clusterList[i].vmInfoList.Count; j++)
                    {
                        for (int k = i; k < clusterList.Count; k++)
                        {
                            FixDuplicateVMGuidsInVMList(clusterList[k].vmInfoList,
                                                            clusterList[i].vmInfoList,
                                                            j);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "Exception - {0}", e.ToString());
            }
        }
        /// <summary>
        /// Every VM of every pool in the tree is compared against all pools reachable from
        /// rootResourcePoolList, and child pools are handled by recursion. Unlike the list
        /// overloads, each pair is visited from both sides. Even so, a VM whose UUID was already
        /// changed no longer matches, and recorded UUIDs go through the duplicate list.
        /// </summary>
        void FixDuplicateVMGuids_ResourcePool(  List<SResourcePoolInfoLib> rootResourcePoolList,
                                                List<SResourcePoolInfoLib> resourcePoolList)
        {
            string methodName = "FixDuplicateVMGuids_ResourcePool";
            logger.DebugLvl(methodName, 2, "Start>>");
            try
            {
                if (IsFixDuplicateVMGuidsDisabled()) return;
                for (int i = 0; i < resourcePoolList.Count; i++)
                {
                    for (int j = 0; j < resourcePoolList[i].vmInfoList.Count; j++)
                    {
                        FixDuplicateVMGuids_ResourcePool(   rootResourcePoolList,
                                                            resourcePoolList[i].vmInfoList,
                                                            j);
                        
                    }
                    FixDuplicateVMGuids_ResourcePool(rootResourcePoolList, resourcePoolList[i].childPoolList);
                }
            }
            catch (Exception e)
            {
                logger.Error(methodName, "Exception - {0}", e.ToString());
            }
            logger.DebugLvl(methodName, 2, "End<<");
        }
        /// <summary>
        /// Depth-first walk that compares one VM with every VM in resourcePoolList and in all its
        /// descendant pools.
        /// </summary>
        void FixDuplicateVMGuids_ResourcePool(  List<SResourcePoolInfoLib> resourcePoolList, 
                                                List<SVMInfoLib> vmInfoList,
                                                int vmInfoListIndex)
        {
            for (int i = 0; i < resourcePoolList.Count; i++)
            {
                FixDuplicateVMGuidsInVMList(resourcePoolList[i].vmInfoList,vmInfoList,vmInfoListIndex);
                FixDuplicateVMGuids_ResourcePool(resourcePoolList[i].childPoolList,vmInfoList,vmInfoListIndex);
            }
        }
        void FixDuplicateVMGuids(ref List<SVAppInfoLib> vAppList)
        {
        }
        /// <summary>
        /// Skips VMs with no UUID. A UUID already recorded in m_duplicateVMGuidList is changed on
        /// the list-two VM at once, without searching list one. Otherwise, each list-one VM with
        /// the same UUID but a different moref is a duplicate, and the UUID is recorded. A side
        /// whose VMX path contains _GX_BACKUP protects the other side from being changed.
        /// </summary>
        void FixDuplicateVMGuidsInVMList(   List<SVMInfoLib> vmInfoListOne,
                                            List<SVMInfoLib> vmInfoListTwo, 
                                            int vmInfoListTwoIndex)
        {
            string methodName = "FixDuplicateVMGuidsInVMList";
            if (vmInfoListTwo[vmInfoListTwoIndex].strUuid == null	||
                vmInfoListTwo[vmInfoListTwoIndex].strUuid.Equals(""))
            {
                //skip vms without uuids
                return;
            }
            //see if we have fixed this uuid already and fix it again
            foreach(string guid in m_duplicateVMGuidList)
            {
                if (vmInfoListTwo[vmInfoListTwoIndex].strUuid == guid)
                {
                    logger.Debug(methodName, "Duplicate Guid Found {0} {1} (duplicate guid list)",
                        vmInfoListTwo[vmInfoListTwoIndex].strUuid,
                        vmInfoListTwo[vmInfoListTwoIndex].strName);
                    FixDuplicateVMGuid(ref vmInfoListTwo, vmInfoListTwoIndex);
                    return;
                }
            }

            for (int i = 0; i < vmInfoListOne.Count; i++)
            {
                if (vmInfoListTwo[vmInfoListTwoIndex].strUuid == vmInfoListOne[i].strUuid &&
                    vmInfoListTwo[vmInfoListTwoIndex].strMoRef != vmInfoListOne[i].strMoRef)
                {
                    bool fixOne = true; 
                    bool fixTwo = true;
                    // When the list-two VM lives under a _GX_BACKUP path, the list-one VM keeps
                    // its UUID and only the backup copy gets a new one, and the reverse for list
                    // one. If both paths contain it, neither VM is changed, but the UUID is still
                    // recorded.
                    if (vmInfoListTwo[vmInfoListTwoIndex].strConfigFile.Contains("_GX_BACKUP"))
                        fixOne = false;
                    if (vmInfoListOne[i].strConfigFile.Contains("_GX_BACKUP"))
                        fixTwo = false;

                    logger.Debug(methodName, "Duplicate Guid Found {0} {1} {2}", 
                                    vmInfoListTwo[vmInfoListTwoIndex].strUuid,
                                    vmInfoListTwo[vmInfoListTwoIndex].strName,
                                    vmInfoListOne[i].strName);

                    //we fixed it once, remember that because we have to do this very early
                    m_duplicateVMGuidList.Add(vmInfoListTwo[vmInfoListTwoIndex].strUuid);
                    if (fixOne)   FixDuplicateVMGuid(ref vmInfoListOne, i);
                    if (fixTwo) FixDuplicateVMGuid(ref vmInfoListTwo, vmInfoListTwoIndex);
                }
            }
        }
        /// <summary>
        /// Templates and VMs with fault tolerance configured are left unchanged. For other VMs, a
        /// random GUID is written as the BIOS UUID while the instance UUID argument stays null. The
        /// modified copy is written back into the list only when ReconfigVM succeeds, so later
        /// comparisons see the new UUID only after a successful change.
        /// </summary>
        void FixDuplicateVMGuid(ref List<SVMInfoLib> vmInfoList, int vmInfoListIndex)
        {
            string methodName = "FixDuplicateVMGuid";
            if (vmInfoList[vmInfoListIndex].templateVM)
            {
                logger.Debug(methodName, "Not Changing Duplicate Guid For template VM {0}", 
                                vmInfoList[vmInfoListIndex].strName);
            }
            else if (vmInfoList[vmInfoListIndex].faultToleranceState != FaultToleranceState.notConfigured)
            {
                logger.Debug(methodName, "Not Changing Duplicate Guid For Fault Tolerant VM {0}",
                                vmInfoList[vmInfoListIndex].strName);
            }
            else
            {
                System.Guid guid = new System.Guid();
                guid = System.Guid.NewGuid();
                SVMInfoLib tempVMInfoLib = vmInfoList[vmInfoListIndex];
                tempVMInfoLib.strUuid = guid.ToString();

                logger.Debug(methodName, "Changing Duplicate Guid For {0} {1} to {2}", 
                                vmInfoList[vmInfoListIndex].strName, vmInfoList[vmInfoListIndex].strUuid, tempVMInfoLib.strUuid);

                bool bRet = vmOperation.ReconfigVM(tempVMInfoLib.moRef, tempVMInfoLib.strUuid, null, null);
              
                if (bRet == false)
                    logger.Error(methodName, "Failed to reconfigure VM with new Guid");
                else
                    vmInfoList[vmInfoListIndex] = tempVMInfoLib;
            }
        }

        /// <summary>
        /// Any result other than 1 from ReconfigVM saves vmOperation's last error text in
        /// lastErrorString before returning false.
        /// </summary>
        public bool SetConfigValues(string strVMName, string strVMGUID, List<SVMOptionValueLib> optionValues)
        {
            string methodName = "setConfigValues";

            int ret = vmOperation.ReconfigVM(strVMName, strVMGUID, optionValues);
            if (ret != 1 )
            {
                lastErrorString = vmOperation.GetLastErrorString();
                logger.Error(methodName, "Failed to reconfigure VM with extra config values");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces whatever list the caller passed with a new one holding every extraConfig entry,
        /// with each value turned into a string with ToString.
        /// </summary>
        public bool GetConfigValues(string strVMName, string strVMGUID, ref List<SVMOptionValueLib> optionValues)
        {
            string methodName = "getConfigValues";

            ManagedObjectReference vmMoref      = null;

            vmMoref  = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);

            if (vmMoref == null)
            {
                logger.Error(methodName, "Failed to find VM [{0}]", strVMName);
                return false;
            }

            VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)vmUtils._GetPropFromMoref(vmMoref, "config");
            if (config == null)
            {
                logger.Error(methodName, "Failed to find VM configuration [{0}]", strVMName);
                return false;
            }

            optionValues = new List<SVMOptionValueLib>();

            foreach (OptionValue value in config.extraConfig)
            {
                SVMOptionValueLib tempOptionValue = default(SVMOptionValueLib);
                tempOptionValue.key   = value.key;
                tempOptionValue.value = value.value.ToString();

                optionValues.Add(tempOptionValue);
            }

            return true;
        }

        /// <summary>
        /// QueryOptions may return several entries for the name. Only entries whose key matches
        /// exactly are changed, and the whole returned array is then sent back with UpdateOptions.
        /// Int64 options keep their type: "1024" becomes 1024L, and an unparsable string becomes 0
        /// because TryParse sets its out value to 0. Other option types receive the string as
        /// given. It returns 0 when the host or key is not found or on any exception.
        /// </summary>
        public int SetHostConfigValue(string strHostName, string key, string value)
        {
            string methodName = "SetHostConfigValue";

            try
            {
                ManagedObjectReference hostOptionManager = vmUtils.GetHostOptionManager(strHostName);
                if (hostOptionManager == null)
                    return 0;

                bool match = false;

                OptionValue[] values = this._connection.Service.QueryOptions(hostOptionManager, key);
                if (values != null)
                {
                    foreach (OptionValue eachOptionValue in values)
                    {
                        if (eachOptionValue.key == key)
                        {
                            match = true;
                            if (eachOptionValue.value is Int64)
                            {
                                Int64 longValue;
                                Int64.TryParse(value, out longValue);
                                eachOptionValue.value = longValue;
                            }
                            else
                            {
                                eachOptionValue.value = value;
                            }
                        }
                    }
                }
                if (!match)
                {
                    logger.Error(methodName, "Did not find option key [{0}] for host [{1}]", key, strHostName);
                    return 0;
                }
                this._connection.Service.UpdateOptions(hostOptionManager, values);
                return 1;
            }
            catch (Exception e)
            {
                logger.Error(methodName, "Exception - {0}", e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 with the first exact key match turned into a string with ToString. Otherwise
        /// value stays "" and 0 is returned. There is no try block here, so exceptions from the
        /// lookups reach the caller.
        /// </summary>
        public int GetHostConfigValue(string strHostName, string key, out string value)
        {
            string methodName = "getHostConfigValue";

            value = "";

            ManagedObjectReference hostOptionManager = vmUtils.GetHostOptionManager(strHostName);
            if (hostOptionManager == null)
                return 0;

            OptionValue[] values = this._connection.Service.QueryOptions(hostOptionManager, key);
            if (values != null)
            {
                foreach (OptionValue eachOptionValue in values)
                {
                    if (eachOptionValue.key == key)
                    {
                        value = eachOptionValue.value.ToString();
                        return 1;
                    }
                }
            }
            logger.Error(methodName, "Unable to find config value [{0}] on host [{1}]", key, strHostName);

            return 0;
        }
        

        /*
         * This function get all configured options in the host (which is host setting not VM setting)
         * Caller must check the returned value of optionValues.
         */
        public int GetHostConfigValues(string strHostName, ref List<SVMOptionValueLib> optionValues)
        {
            ManagedObjectReference hostOptionManager = vmUtils.GetHostOptionManager(strHostName);
            if (hostOptionManager == null)
                return 0;

            // Reads the option manager's full setting list, not a single key, and returns 0 if
            // either the manager or the list is missing.
            OptionValue[] settings = (OptionValue[])vmUtils._GetPropFromMoref(hostOptionManager, "setting");
            if (settings == null)
                return 0;

            // Existing entries are kept and new ones are appended. A caller passing a list with 2
            // entries to a host with 10 settings gets 12 back.
            if (optionValues == null)
                optionValues = new List<SVMOptionValueLib>();

            foreach (OptionValue eachOptVal in settings)
            {
                SVMOptionValueLib APIOptVal = default(SVMOptionValueLib);
                APIOptVal.key = eachOptVal.key;
                APIOptVal.value = eachOptVal.value.ToString();
                optionValues.Add(APIOptVal);
            }

            return 1;
        }

    }
}
