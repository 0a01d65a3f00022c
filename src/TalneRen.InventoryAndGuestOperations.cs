/*
 * Wraps vSphere inventory, datastore, disk-consolidation and guest-file calls behind integer or
 * boolean results, and is one part of a partial class. Most methods find a managed object
 * reference for a VM or host through vmUtils, read properties from it, and then delegate to the
 * vmOperation, vmInventory, datastore or guest helpers. When a helper fails, the error text is
 * copied into the shared lastErrorString so that callers can read why. Disk consolidation runs in
 * a fixed order: consolidate, check the runtime flag again, then scan other VMs on the same
 * datastore for disks that share this VM's files and may hold locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Web.UI;
using System.Net.NetworkInformation;
using System.ServiceModel;

using Vim25Api;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public partial class TalneRen
    {
        /// <summary>
        /// Set backup status info in the VM's Backup status custom field
        /// </summary>
        public int SetBackupStatusCustomField(string strVMName, string strVMGuid, string vcClientName, string backupSetName, string subClientName, ulong parentJobId, ulong vmJobId)
        {
            // The wrapper is used only to read registry settings, here the custom field name.
            CVPIWrapper cvpi = new CVPIWrapper();
            try
            {
                //Get the custom value name
                string customFieldName = cvpi.getRegistryValue("BackupStatusCustomFieldName", "Backup Status");
                // An empty or missing name counts as success (1), so a backup is never failed just
                // because the status field is turned off.
                if (string.IsNullOrEmpty(customFieldName))
                    return 1; //No name for the field, so ignore

                //Determine whether the job is started using command center or distributed subclient
                ulong job = (vmJobId != 0) ? vmJobId : parentJobId;
                StringBuilder statusBuilder = new StringBuilder();
                statusBuilder.AppendFormat("Backup Job ID [{0}]  Client: [{1}], Backup Set: [{2}], Subclient: [{3}]", job, vcClientName, backupSetName, subClientName);
                if (vmJobId != 0)
                    statusBuilder.AppendFormat(" Parent Backup Job ID [{0}]", parentJobId);

                //Set the custom field value
                SetCustomField(strVMName, strVMGuid, customFieldName, statusBuilder.ToString());

                // SetCustomField's result is not checked. Its failures are logged inside it, and
                // this method still returns 1.
                return 1; //Success

            }
            catch (Exception ex)
            {
                // Any exception, including one from the registry read, is logged and turned into
                // 0.
                logger.error("Exception - {0}", ex.ToString());
                return 0;
            }

        }

        /// <summary>
        /// Returns 1 only when the VM is found, AddCustomField succeeds and setCustomValue does not
        /// throw. A missing VM or an exception returns 0.
        /// </summary>
        public int SetCustomField(string strVMName, string strVMGuid, string strCustomField, string strValue)
        {
            //IN strVMName          - Virtual machine name
            //IN strCustomField     - Name of the custom field
            //IN strValue           - Value to be persisted
            string MdbName = "SetCustomField";
            int nRetVal = 0;

            logger.DebugLvl(MdbName, 10, " IN");

            try
            {
                //Get the VM Moref for the VM 
                Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);

                //If the virtual machine instance is found, set the value for the custom field value, else return error.
                if (vmMoref != null)
                {
                    // The field must be registered with AddCustomField before setCustomValue is
                    // called. A 0 from AddCustomField stops the method before any value is
                    // written.
                    if (AddCustomField(strCustomField) == 0) return 0;
                    // The value is written through the shared connection's service, using the
                    // field name as the key.
                    _connection.Service.setCustomValue(vmMoref, strCustomField, strValue);
                    nRetVal = 1;
                }
                else
                {
                    // This path returns 0 without throwing, because nRetVal is still 0.
                    logger.Debug(MdbName, "_GetMorefFromVMName returned NULL for - VM {0} GUID {1}", strVMName, strVMGuid);
                }
            }
            catch (Exception e)
            {
                logger.Debug(MdbName, "Exception - {0}", e.ToString());
                nRetVal = 0;
            }
            return nRetVal;
        }

        /// <summary>
        /// Reads a string custom field in two steps. It maps the field name to its numeric key
        /// through the VM's availableField definitions, then finds the matching entry in the VM's
        /// customValue list. Every failure throws inside the try block and ends as a logged 0
        /// return. strValue is changed only on success.
        /// </summary>
        public int GetCustomField(string strVMName, string strVMGuid, string strCustomField, ref string strValue)
        {
            //IN strVMName          - Virtual machine name
            //IN strVMGuid          - Virtual machine GUID
            //IN strCustomField     - Name of the custom field
            //OUT strValue          - Value persisted in the custom field
            string MdbName = "GetCustomField";
            string availableField = "availableField";
            string customValue = "customValue";
            int nRetVal = 0;
            int nKey = 0;

            try
            {
                //First get the VM Moref for the VM 
                Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);

                // Throwing here sends the missing VM case into the shared catch block, so all
                // failures return 0 the same way.
                if (vmMoref == null)
                {
                    throw (new Exception("_GetMorefFromVMName returned NULL for " + strVMName + " with GUID " + strVMGuid));
                }

                //First get the key for the custom field name
                Vim25Api.CustomFieldDef[] customFields = (Vim25Api.CustomFieldDef[])_GetPropFromMoref(vmMoref, availableField);

                if (customFields == null)
                    throw (new Exception("_GetPropFromMoref returned NULL for " + availableField));

                Vim25Api.CustomFieldValue[] customValues = (Vim25Api.CustomFieldValue[])_GetPropFromMoref(vmMoref, customValue);

                if (customValues == null)
                    throw (new Exception("_GetPropFromMoref returned NULL for " + customValue));

                // The first definition whose name matches exactly (case-sensitive) gives the key.
                foreach (Vim25Api.CustomFieldDef field in customFields)
                {
                    if (field.name == strCustomField)
                    {
                        nKey = field.key;
                        break;
                    }
                }

                // A key of 0 is treated as "name not found", because nKey starts at 0.
                if (nKey == 0)
                {
                    throw (new Exception("Key value for" + customValue + "custom field not found."));
                }

                //Second get the custom field value
                foreach (Vim25Api.CustomFieldValue value in customValues)
                {
                    if (value.key == nKey)
                    {
                        // The matched value is cast directly to a string value. A non-string
                        // custom value would throw here and return 0 through the catch block.
                        Vim25Api.CustomFieldStringValue sValue = (Vim25Api.CustomFieldStringValue)value;
                        strValue = sValue.value;
                        logger.Debug(MdbName, "Custom filed : {0}:", strValue);

                        nRetVal = 1;
                        break;
                    }
                }

                // This throws when the field is defined but the VM has no value stored under that
                // key.
                if (nRetVal != 1)
                {
                    throw (new Exception("Value for" + customValue + "custom field not found."));
                }


            }
            catch (Exception e)
            {
                logger.Debug(MdbName, "Exception - {0}", e.ToString());
                nRetVal = 0;
            }
            return nRetVal;
        }

        public bool GetHostVMKernelIPList(string strHostName, ref string strVMKernelIPList)
        {
            // check registry to see if we need to look at Virtual Port groups
            string MdbName = "GetHostVMKernelIPList";
            // IPv6 addresses are included unless the registry value bIncludeVMKernelIPV6 says
            // otherwise.
            bool bIncludeV6 = true;
            CVPIWrapper CVPi = new CVPIWrapper();
            CVPi.getRegistryValue("bIncludeVMKernelIPV6", ref bIncludeV6);

            // The output is cleared before the try block, so every false return leaves an empty
            // string and never partial text from an earlier call.
            strVMKernelIPList = "";

            try
            {
                //Get the host moref
                Vim25Api.ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);

                if (hostMoref == null)
                {
                    logger.Debug(MdbName, "Host [{0}] Moref not found", strHostName);
                    return false;
                }

                // Reading the host "config" property gives access to the network section and its
                // virtual NIC array.
                Vim25Api.HostConfigInfo hostConfig = (Vim25Api.HostConfigInfo)vmUtils._GetPropFromMoref(hostMoref, "config");
                Vim25Api.HostNetworkInfo hostNetwork = hostConfig.network;

                Vim25Api.HostVirtualNic[] vnics = hostNetwork.vnic;

                for (int i = 0; i < vnics.Length; i++)
                {
                    Vim25Api.HostVirtualNicSpec vnicspec = vnics[i].spec;
                    // NICs without a spec or IP configuration are skipped and add nothing to the
                    // list.
                    if (vnicspec != null)
                    {
                        Vim25Api.HostIpConfig ipconfig = vnicspec.ip;
                        if (ipconfig != null)
                        {
                            // The IPv4 address and its separator are added whenever an IP config
                            // exists. If the address itself is null, only the "|" is added, and
                            // the list is then non-empty.
                            strVMKernelIPList += ipconfig.ipAddress;
                            strVMKernelIPList += "|";

                            Vim25Api.HostIpConfigIpV6AddressConfiguration ipV6Config = ipconfig.ipV6Config;
                            // IPv6 entries are added only when the registry flag allows them and
                            // the host reports an address array.
                            if (ipV6Config != null && bIncludeV6 && ipV6Config.ipV6Address != null)
                            {
                                Vim25Api.HostIpConfigIpV6Address[] v6_adresses = ipV6Config.ipV6Address;
                                foreach (Vim25Api.HostIpConfigIpV6Address ip in v6_adresses)
                                {
                                    strVMKernelIPList += ip.ipAddress;
                                    strVMKernelIPList += "|";
                                }
                            }
                        }
                    }
                }
                logger.Debug(MdbName, "VMKernel List:{0}", strVMKernelIPList.ToString());
                // An empty result means no NIC gave an address, and this is reported as failure.
                if (strVMKernelIPList.Equals(""))
                    return false;

            }
            catch (Exception e)
            {
                logger.Debug(MdbName, "Exception - {0}", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the inventory browse fails. A successful browse that finds nothing
        /// returns an empty list, so callers must check both cases.
        /// </summary>
        public List<SInventoryInfoLib> BrowseInventory(string strPath, SInventoryInfoLib BrowseNode, ulong nBasicPropFlags, int nExPropFlags)
        {
            List<SInventoryInfoLib> browseList = new List<SInventoryInfoLib>();

            //Webcalls
            if (!vmInventory.Browse(strPath, BrowseNode, ref browseList))
                return null;
            return browseList;
        }

        /// <summary>
        /// Passes straight through to vmOperation and returns its integer result unchanged.
        /// </summary>
        public int ConfigureChangeTracking(string strVMName, string strVMGUID, Boolean Flag)
        {
            int result = 0;

            result = vmOperation.ConfigureChangeTracking(strVMName, strVMGUID, Flag);

            return result;
        }
        /// <summary>
        /// Resolves the datacenter by name, then creates the folder under it. The lookup result is
        /// passed on unchecked.
        /// </summary>
        public int CreateDataStoreFolder(String folderName, String strDataCenterName)
        {
            int result = vmOperation.CreateDataStoreFolder(folderName, vmUtils.GetDatacenterMoref(strDataCenterName));

            return result;
        }

        /// <summary>
        /// Builds a ResourcePool reference from the moref string alone and then fills in its name
        /// and VMs. The object returned is always non-null.
        /// </summary>
        public SResourcePoolInfoLib GetRPInfoForRP(string strRPName, string strRPMoref, ulong nBasicPropFlags, int nExPropFlags)
        {
            Vim25Api.ManagedObjectReference RPmoref = new Vim25Api.ManagedObjectReference();
            SResourcePoolInfoLib RPInfo = new SResourcePoolInfoLib();

            RPmoref.type = "ResourcePool"; ;
            RPmoref.Value = strRPMoref;

            if (RPmoref != null)
            {
                RPInfo = _GetRPInfoFromRPMoref(RPmoref, nBasicPropFlags, nExPropFlags);
            }

            return RPInfo;
        }

        /// <summary>
        /// Reads the pool's "name" property and then fills an empty VM list through FillVMInfoList,
        /// which receives the list by reference.
        /// </summary>
        private SResourcePoolInfoLib _GetRPInfoFromRPMoref(Vim25Api.ManagedObjectReference RPMoref, ulong nBasicPropFlags, int nExPropFlags)
        {
            SResourcePoolInfoLib rpInfo = new SResourcePoolInfoLib();

            string RPName = (string)_GetPropFromMoref(RPMoref, "name");
            rpInfo.strResourcePoolName = RPName;

            //Create empty VM list
            rpInfo.vmInfoList = new List<SVMInfoLib>();

            //Fill VM list
            FillVMInfoList(ref rpInfo.vmInfoList, RPMoref, nBasicPropFlags, nExPropFlags);

            return rpInfo;
        }

        /// <summary>
        /// Returns null when the inventory lookup fails. Otherwise it returns the VM list, adding
        /// extra details to each entry when the requested flags call for it.
        /// </summary>
        public List<SVMInfoLib> BrowseInventoryByMoref(string strMoref, EInventoryTypeLib MorefType, ulong nBasicPropFlags, int nExPropFlags)
        {
            string MdbName = "BrowseInventoryByMoref";
            List<SVMInfoLib> browseList = new List<SVMInfoLib>();

            //Webcalls
            if (!vmInventory.BrowseInventoryByMoref(strMoref, MorefType, ref browseList, nBasicPropFlags, nExPropFlags))
                return null;

            // The VM-attributes bit is masked out before the check, so that bit alone never
            // triggers the extra per-VM lookups.
            ulong maskFlags = nBasicPropFlags & (~VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_ATTRIBUTES);
            if (CheckFullVMBasicPropFlags(maskFlags))
            {
                logger.Debug(MdbName, "Getting Additional VMInfo for {0} VMs", browseList.Count);
                List<SVMInfoLib> updateBrowseList = new List<SVMInfoLib>();
                // Each entry gets its own _FillAdditionalVMInfo call, which means one round of
                // lookups per VM. The enriched copies are collected in a new list that replaces
                // the original.
                foreach (SVMInfoLib browseVM in browseList)
                {
                    SVMInfoLib updateVMInfo = browseVM;             //Copy struct
                    _FillAdditionalVMInfo(ref updateVMInfo, nBasicPropFlags, nExPropFlags, browseVM.moRef, null, null);
                    updateBrowseList.Add(updateVMInfo);
                }
                return updateBrowseList;
            }
            return browseList;
        }

        /// <summary>
        /// Same flow as BrowseInventoryByMoref, but the starting object is found by name. It
        /// returns null on lookup failure and enriches each VM when the masked flags pass the
        /// check.
        /// </summary>
        public List<SVMInfoLib> BrowseInventoryByName(string strName, EInventoryTypeLib MorefType, ulong nBasicPropFlags, int nExPropFlags)
        {
            string MdbName = "BrowseInventoryByName";            
            List<SVMInfoLib> browseList = new List<SVMInfoLib>();
            //Webcalls
            if (!vmInventory.BrowseInventoryByName(strName, MorefType, ref browseList, nBasicPropFlags, nExPropFlags))
                return null;

            ulong maskFlags = nBasicPropFlags & (~VMInfoPropFlags.S_VM_PROP.VM_PROP_VM_ATTRIBUTES);
            if (CheckFullVMBasicPropFlags(maskFlags))
            {
                logger.Debug(MdbName, "Getting Additional VMInfo for {0} VMs", browseList.Count);
                List<SVMInfoLib> updateBrowseList = new List<SVMInfoLib>();
                foreach (SVMInfoLib browseVM in browseList)
                {
                    SVMInfoLib updateVMInfo = browseVM;             //Copy struct
                    _FillAdditionalVMInfo(ref updateVMInfo, nBasicPropFlags, nExPropFlags, browseVM.moRef, null, null);
                    updateBrowseList.Add(updateVMInfo);
                }
                return updateBrowseList;
            }
            return browseList;
        }

        /// <summary>
        /// Never returns null. When the object is not found or an exception occurs, a freshly
        /// constructed info with unset fields is returned, and the exception is only logged.
        /// </summary>
        public SInventoryInfoLib GetInventoryObjectByMoref(string strMoref, EInventoryTypeLib MorefType, ulong nBasicPropFlags, int nExPropFlags)
        {
            string MdbName = "GetInventoryObjectByMoref";

            SInventoryInfoLib info = new SInventoryInfoLib();
            //Obj info instance
            try
            {
                //Webcalls
                Vim25Api.ManagedObjectReference inv = vmInventory.GetInventoryMoref(strMoref, MorefType);

                if (inv != null)
                {
                    info.strName = vmUtils.GetMorefName(inv);

                    // Only datastores get a GUID, and it is the moref value itself. All other
                    // types leave strGUID unset.
                    switch (MorefType)
                    {
                        case EInventoryTypeLib.Datastore:
                            info.strGUID = inv.Value;
                            break;
                    }
                    info.type = vmUtils.GetInventoryTypeFromMorefType(inv);
                    // children is set to null explicitly, because this lookup covers a single
                    // object and does not browse below it.
                    info.children = null;
                    info.moref = inv;
                }
            }
            catch (Exception e)
            {
                logger.Error(MdbName, "Exception - {0}", e.ToString());
            }
            return info;
        }

        /// <summary>
        /// Returns 1 when every datastore checked has at least percentageSpace percent free.
        /// Returns 0 when any datastore is low, and also when the VM, its config, its host or a
        /// datastore cannot be resolved. Only the low-space case sets lastErrorString, to the list
        /// gathered by the private overload.
        /// </summary>
        public int CheckDatastoreSpace(string VMName, string VMGUID, int percentageSpace)
        {
            string MdbName = "CheckdatastoreSpace";

            try
            {
                bool retval = false;
                bool checkVMWorkFolderOnly = false;
                String strLowDatastores = "";
                Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(VMName, VMGUID);
                if (vmMoref == null)
                {
                    logger.Error("Could not find VM [{0}]", VMName);
                    return 0;
                }
                Vim25Api.VirtualMachineConfigInfo vmConfig = (Vim25Api.VirtualMachineConfigInfo)_GetPropFromMoref(vmMoref, "config");
                if (vmConfig == null)
                {
                    logger.Error("Could not get VM [{0}] Config info", VMName);
                    return 0;
                }

                //Get the host the VM is on
                Vim25Api.ManagedObjectReference hostMoref = vmUtils.GetHostMorefFromVMMoref(vmMoref);
                if (hostMoref == null)
                {
                    logger.Error("Could not find host for VM [{0}]", VMName);
                    return 0;
                }
                int hostVersion = vmUtils.GetHostVersion(hostMoref);
                // Host versions use the same scaled form as the connection version check (500 for
                // 5.0). Hosts below 500 check only the datastore of the snapshot directory.
                if (hostVersion < 500)
                {
                    checkVMWorkFolderOnly = true;
                }
                else if (vmConfig.extraConfig != null)
                {
                    // The setting snapshot.redoNotWithParent is matched case-insensitively. A true
                    // value also limits the check to the snapshot directory's datastore.
                    foreach (Vim25Api.OptionValue value in vmConfig.extraConfig)
                    {
                        if (String.Compare(value.key, "snapshot.redoNotWithParent", true) == 0)
                        {
                            bool boolVal = false;
                            // TryParse accepts "true" in any letter case. Any other text leaves
                            // boolVal false, so the full per-disk check is used.
                            Boolean.TryParse(value.value.ToString(), out boolVal);
                            if (boolVal)
                            {
                                checkVMWorkFolderOnly = true;
                                break;
                            }
                        }

                    }
                }

                if (checkVMWorkFolderOnly)
                {
                    //Get the datastore for the VM's workingfolder
                    string vmWorkDSName = "";


                    try
                    {
                        // The datastore name is taken from the part inside brackets. For example,
                        // "[ds1] vm/" gives start 1 and length IndexOf(']') - 1 = 3, which yields
                        // "ds1". A path without brackets throws, is caught, and returns 0.
                        vmWorkDSName = vmConfig.files.snapshotDirectory.Substring(vmConfig.files.snapshotDirectory.IndexOf('[') + 1, vmConfig.files.snapshotDirectory.IndexOf(']') - 1);
                    }
                    catch
                    {
                        logger.error("Failed to parse datastore name from working folder [{0}]", vmConfig.files.snapshotDirectory);
                        return 0;
                    }

                    // Only the name is passed. An empty strDataStoreName in the result is the sign
                    // that the lookup failed.
                    SDatastoreInfoLib vmWorkDSInfo = GetDSInfoForDS(vmWorkDSName, "", "", 0, 0);
                    if (string.IsNullOrEmpty(vmWorkDSInfo.strDataStoreName))
                    {
                        logger.error("Failed to get datastore info for [{0}]", vmWorkDSName);
                        return 0;
                    }

                    logger.DebugLvl(MdbName, 2, "Checking space on datastore:{0}", vmWorkDSInfo.strDataStoreName.ToString());
                    // The overload returns false when space is low. That sets retval and adds the
                    // datastore to strLowDatastores.
                    if (!CheckDatastoreSpace(vmWorkDSInfo, percentageSpace, ref strLowDatastores))
                        retval = true;


                }
                else
                {
                    //Check all the datastores
                    //Keep a list of datastores we process.  Does the config return multiple disks on the same datastore?
                    HashSet<string> dsProcessedList = new HashSet<string>();
                    // Each device is examined, but only VirtualDisk devices with a file backing
                    // produce a datastore. Other devices leave deviceDSmoref null and are skipped.
                    for (int i = 0; i < vmConfig.hardware.device.Length; i++)
                    {
                        //Check for datastore type                
                        Vim25Api.ManagedObjectReference deviceDSmoref = null;
                        if (((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]) is Vim25Api.VirtualDisk)
                        {
                            if (((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing != null)
                            {
                                if (((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing is Vim25Api.VirtualDiskFlatVer2BackingInfo)
                                {
                                    Vim25Api.VirtualDiskFlatVer2BackingInfo vDiskFlatBack = ((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                                    // Independent disks are skipped, so their datastores count
                                    // only if another disk also lives there.
                                    if (vDiskFlatBack.diskMode.Contains("independent"))
                                    {
                                        //Ignore independent disks
                                        continue;
                                    }
                                }
                                else if (((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing is Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo)
                                {
                                    Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo vDiskFlatBack = ((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing as Vim25Api.VirtualDiskRawDiskMappingVer1BackingInfo;
                                    // Physical-mode RDMs are skipped in the same way. Virtual-mode
                                    // RDMs fall through to the file-backing check below.
                                    if (vDiskFlatBack.compatibilityMode == Vim25Api.VirtualDiskCompatibilityMode.physicalMode.ToString())
                                    {
                                        //Ignore Physical RDM
                                        continue;
                                    }
                                }

                                if (((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing is Vim25Api.VirtualDeviceFileBackingInfo)
                                {
                                    Vim25Api.VirtualDeviceFileBackingInfo vDiskFileBack = ((Vim25Api.VirtualDevice)vmConfig.hardware.device[i]).backing as Vim25Api.VirtualDeviceFileBackingInfo;
                                    deviceDSmoref = vDiskFileBack.datastore;
                                }
                            }
                        }
                        //Check if we already processed this Datastore
                        if (deviceDSmoref != null)
                        {
                            // The HashSet of moref values makes sure each datastore is checked
                            // once, even when several disks sit on it.
                            if (!dsProcessedList.Contains(deviceDSmoref.Value))
                            {
                                SDatastoreInfoLib dsInfo = datastore._GetDSInfoFromDSMoref(deviceDSmoref, null);

                                logger.DebugLvl(MdbName, 2, "Checking space on datastore:{0}", dsInfo.strDataStoreName.ToString());
                                if (!CheckDatastoreSpace(dsInfo, percentageSpace, ref strLowDatastores))
                                    retval = true;
                                dsProcessedList.Add(deviceDSmoref.Value);
                            }
                        }
                    }
                }
                // All datastores are checked before returning, so the error lists every low
                // datastore and not just the first one.
                if (retval)
                {
                    lastErrorString = strLowDatastores;
                    return 0;
                }

                return 1;
            }
            catch (Exception e)
            {
                logger.Error(MdbName, "Exception - {0}", e.ToString());
                return 0;
            }

        }

        /// <summary>
        /// Returns true when free space as a percentage of total size is at least checkPercent.
        /// Otherwise it appends "[name] xx.x%" to strLowDatastores, separated by ", ", and returns
        /// false. For example, 20 GB free of 100 GB gives 20.0, which fails a 25 check and adds
        /// "[ds] 20.0%".
        /// </summary>
        private bool CheckDatastoreSpace(SDatastoreInfoLib dsInfo, int checkPercent, ref string strLowDatastores)
        {
            // The division is done in double. A zero total gives NaN or infinity instead of
            // throwing. NaN fails the comparison below, and infinity passes it.
            double percentFree = (double)dsInfo.i64FreeSpace / (double)dsInfo.i64TotalSize * 100;

            logger.debug("Datastore: [{0}] has {1}% free space     ({2:n} bytes remaining of {3:n} total bytes)", dsInfo.strDataStoreName, percentFree.ToString("00.0"), dsInfo.i64FreeSpace, dsInfo.i64TotalSize);
            if (percentFree >= checkPercent)
                return true;

            //Datastore doesn't have enough space
            if (!string.IsNullOrEmpty(strLowDatastores))
                strLowDatastores = strLowDatastores + ", ";
            strLowDatastores = strLowDatastores + string.Format("[{0}] {1}%", dsInfo.strDataStoreName, percentFree.ToString("0.0"));

            return false; //Not enough space
        }

        /// <summary>
        /// Returns "" when the host is not found or on any exception. Otherwise it returns the
        /// "name" property of the host's datacenter.
        /// </summary>
        public string GetDatacenterNameFromHostName(string hostName)
        {
            string MdbName = "GetDatacenterNameFromHostName";

            string dcName = "";
            try
            {
                Vim25Api.ManagedObjectReference hostMoref = vmUtils.GetHostMoref(hostName);
                if (hostMoref != null)
                {
                    Vim25Api.ManagedObjectReference dcMoref = vmUtils.GetDatacenterMorefFromHostMoref(hostMoref);
                    dcName = (string)vmUtils._GetPropFromMoref(dcMoref, "name");
                }
                else
                {
                    logger.Error(MdbName, "Could not find host [{0}]", hostName);
                }
            }
            catch (Exception e)
            {
                logger.Error(MdbName, "Exception - {0}", e.ToString());
            }
            return dcName;
        }

        /// <summary>
        /// Returns true on success and also when the connection version is below 500, where
        /// consolidation is skipped. On failure, retry tells the caller whether another attempt may
        /// succeed, and lastErrorString holds the consolidation error plus any lock details found.
        /// </summary>
        public bool ConsolidateVMDisks(string strVMName, string strVMGuid, out bool retry)
        {
            String consolidateResult = "";
            retry = false;
            //First check if this is a 5.0 or higher host.  Consolidation supported only for 5.0+ hosts
            if (vmUtils._mconnection.GetConnectionVersion() >= 500)
            {
                // A true result here is not trusted alone. The runtime consolidation flag is
                // checked again straight after.
                bool result = vmOperation.ConsolidateVMDisks(strVMName, strVMGuid);

                if (result)
                {
                    //ConsolidateVM doesn't always return an error when not able to consolidate (disks locked)
                    //Check to see if the VM still has the consolidation flag
                    if (CheckVMConsolidateStatus(strVMName, strVMGuid))
                    {
                        result = false;
                        consolidateResult = "VM still needs consolidation.";
                    }
                }
                else
                {
                    consolidateResult = vmOperation.GetLastErrorString();
                }

                // The lock scan always runs on failure. It sets retry and may fill lastErrorString
                // with details about attached disks.
                if (!result)
                {
                    if (CheckConsolidateVMDisksError(strVMName, strVMGuid, out retry))
                    {
                        // When locks were found, their details (already in lastErrorString) are
                        // placed after the consolidation message. Otherwise only the consolidation
                        // message is kept.
                        lastErrorString = string.Format("{0}  {1}", consolidateResult, lastErrorString);
                    }
                    else
                    {
                        lastErrorString = consolidateResult;
                    }
                    return false;
                }

                return true;
            }

            logger.Debug("ConsolidateVMDisks", "Disk consolidation is only supported for vSphere 5.0 and above");
            return true;

        }

        /// <summary>
        /// Returns true when at least one of this VM's disks has files attached to another VM on
        /// the same datastore. The caller then adds the details built in lastErrorString. retry
        /// starts as true and is turned off by the per-disk check or when the VM is missing.
        /// </summary>
        private bool CheckConsolidateVMDisksError(string strVMName, string strVMGuid, out bool retry)
        {
            string MdbName = "CheckConsolidateVMDisksError";
            retry = true;
            bool result = false;
            try
            {
                Vim25Api.ManagedObjectReference vmMoref = null;
                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                // A missing VM reports "error found" with retry turned off, so the caller stops
                // retrying.
                if (vmMoref == null)
                {
                    logger.Error(MdbName, "Could not find VM {0} {1}", strVMName, strVMGuid);
                    retry = false;
                    return true;
                }

                Vim25Api.VirtualMachineConfigInfo config = vmUtils._GetPropFromMoref(vmMoref, "config") as Vim25Api.VirtualMachineConfigInfo;
                if (config == null)
                {
                    return false;
                }

                // The shared error text is cleared before the scan, so only messages from this
                // scan are added to it.
                lastErrorString = "";
                // Every disk is checked, even after a match, so all locking VMs add their
                // messages.
                foreach (Vim25Api.VirtualDevice device in config.hardware.device)
                {
                    if (device is Vim25Api.VirtualDisk)
                    {
                        Vim25Api.VirtualDisk vDisk = device as Vim25Api.VirtualDisk;
                        if (CheckConsolidateVMDiskError(vmMoref, vDisk, ref retry))
                        {
                            result = true;  //We found at least 1 error
                        }
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Determine if the disk is locked by another VM
        /// </summary>
        private bool CheckConsolidateVMDiskError(Vim25Api.ManagedObjectReference vmMoref, Vim25Api.VirtualDisk diskDevice, ref bool retry)
        {
            // Only flat version-2 backed disks are examined. Any other backing is reported as "no
            // error".
            if (!(diskDevice.backing is Vim25Api.VirtualDiskFlatVer2BackingInfo))
                return false;
            Vim25Api.VirtualDiskFlatVer2BackingInfo curDiskBack = diskDevice.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;

            //First get list of disks
            Vim25Api.VirtualDiskFlatVer2BackingInfo mychildDiskBacking = curDiskBack;
            List<string> vmDiskList = new List<string>();
            // The file names are gathered by walking from the current delta up through each parent
            // to the base disk. For example, vm-000002.vmdk, then vm-000001.vmdk, then vm.vmdk. A
            // match against any link in the chain counts.
            do
            {
                vmDiskList.Add(mychildDiskBacking.fileName);
                mychildDiskBacking = mychildDiskBacking.parent;
            } while (mychildDiskBacking != null);

            //Find all VM disk references on DS
            Vim25Api.ObjectContent[] datastoreVMs = null;
            // The datastore's "vm" list is read along with each VM's config. If that query fails,
            // the disk is treated as having no error.
            if (!vmUtils.GetVMPropertyListFromMoref(curDiskBack.datastore, "vm", new string[] { "config" }, out datastoreVMs))
                return false;

            foreach (Vim25Api.ObjectContent ds2VM in datastoreVMs)
            {
                // Moref values are compared so that this VM's own use of its disks is not counted
                // as a lock.
                if (ds2VM.obj.Value == vmMoref.Value)
                    continue;   //Ignore the current VM

                foreach (Vim25Api.DynamicProperty prop in ds2VM.propSet)
                {
                    if (prop.name == "config")
                    {
                        Vim25Api.VirtualMachineConfigInfo ds2VMConfig = prop.val as Vim25Api.VirtualMachineConfigInfo;

                        //Find which disk is still using this VM's disk files
                        foreach (Vim25Api.VirtualDevice ds2Device in ds2VMConfig.hardware.device)
                        {
                            if (ds2Device is Vim25Api.VirtualDisk)
                            {
                                Vim25Api.VirtualDisk ds2Disk = ds2Device as Vim25Api.VirtualDisk;
                                if (diskDevice.backing is Vim25Api.VirtualDiskFlatVer2BackingInfo)
                                {
                                    Vim25Api.VirtualDiskFlatVer2BackingInfo ds2DiskBack = ds2Disk.backing as Vim25Api.VirtualDiskFlatVer2BackingInfo;
                                    Vim25Api.VirtualDiskFlatVer2BackingInfo ds2ChildDiskBacking = ds2DiskBack;
                                    // Each other VM's disk chain is walked from its top file to
                                    // its base. Any file in that chain that is also in this VM's
                                    // chain marks a shared file.
                                    while (ds2DiskBack != null)
                                    {
                                        //Is the VMDK locked by this VM?
                                        if (vmDiskList.Contains(ds2DiskBack.fileName))
                                        {
                                            bool retryRemove = false;
                                            // Only independent-nonpersistent disks are removed
                                            // automatically from the other VM. The removal uses
                                            // that VM's top-level file name, not the shared parent
                                            // file.
                                            if (ds2DiskBack.diskMode == Vim25Api.VirtualDiskMode.independent_nonpersistent.ToString())
                                            {
                                                logger.debug("Attempting to remove virtual disk [{0}] from virtual machine [{1}]", ds2ChildDiskBacking.fileName, ds2VMConfig.name);
                                                // A removal result of 1 keeps retry as set and
                                                // changes the message to "was". Any other result
                                                // turns retry off, because the lock stays in place.
                                                if (vmOperation.RemoveDiskFromVM(ds2VMConfig.name, ds2VMConfig.instanceUuid, ds2ChildDiskBacking.fileName, false) == 1)
                                                    retryRemove = true;
                                                else
                                                    retry = false;
                                            }
                                            // The method returns after the first shared file it
                                            // finds, so each disk adds at most one message.
                                            lastErrorString += string.Format("Virtual disk file [{0}] {1} attached to virtual machine [{2}].  ", ds2ChildDiskBacking.fileName, retryRemove ? "was" : "is", ds2VMConfig.name);
                                            return true;
                                        }
                                        ds2DiskBack = ds2DiskBack.parent;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Returns true only when the VM's runtime summary reports that consolidation is needed.
        /// Lookup failures and exceptions return false, which ConsolidateVMDisks reads as "no
        /// consolidation needed".
        /// </summary>
        public bool CheckVMConsolidateStatus(string strVMName, string strVMGuid)
        {
            string MdbName = "CheckVMConsolidateStatus";
            try
            {
                Vim25Api.ManagedObjectReference vmMoref = null;
                vmMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGuid);
                if (vmMoref == null)
                {
                    logger.Error(MdbName, "Could not find VM {0} {1} to check consolidation status", strVMName, strVMGuid);
                    return false;
                }
                Vim25Api.VirtualMachineSummary vmSummary = (Vim25Api.VirtualMachineSummary)vmUtils._GetPropFromMoref(vmMoref, "summary");
                if (vmSummary == null)
                {
                    logger.Error(MdbName, "Could not get vmSummary for VM {0} {1} to check consolidation status", strVMName, strVMGuid);
                    return false;
                }
                if (vmSummary.runtime.consolidationNeeded)
                    return true;
                return false;

            }
            catch (Exception e)
            {
                logger.Error(MdbName, "Exception - {0}", e.ToString());
                return false;
            }
        }
        /// <summary>
        /// On failure the guest helper's error text is copied into lastErrorString. The remaining
        /// guest wrappers below handle failure in the same way.
        /// </summary>
        public bool ComputeGuestSize(string strVMName, string strVMGuid, out ulong guestSize)
        {
            if (!guest.ComputeGuestSize(strVMName, strVMGuid, out guestSize))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// The list of files comes straight from the guest helper. Only the error text is copied
        /// here, and the list is not checked.
        /// </summary>
        public bool BrowseGuest(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword, out List<SGuestFileLib> guestFiles)
        {
            if (!guest.BrowseGuest(strVMName, strVMGuid, guestPath, guestUser, guestPassword, out guestFiles))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }
        public bool BrowseGuestFolders(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword, out List<SGuestFileLib> guestFolders)
        {
            if (!guest.BrowseGuestFolders(strVMName, strVMGuid, guestPath, guestUser, guestPassword, out guestFolders))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        public bool CreateGuestFolder(string strVMName, string strVMGuid, string guestPath, string guestUser, string guestPassword)
        {
            if (!guest.CreateGuestFolder(strVMName, strVMGuid, guestPath, guestUser, guestPassword))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }
        public bool CopyFileFromGuest(string strVMName, string strVMGuid, string localFile, string guestFile, string guestUser, string guestPassword)
        {
            if (!guest.CopyFileFromGuest(strVMName, strVMGuid, localFile, guestFile, guestUser, guestPassword))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }
        public bool CopyFileToGuest(string strVMName, string strVMGuid, string localFile, string guestFile, string guestUser, string guestPassword, bool overwrite)
        {
            if (!guest.CopyFileToGuest(strVMName, strVMGuid, localFile, guestFile, guestUser, guestPassword, overwrite))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        public bool ChangeGuestFileAttributes(string strVMName, string strVMGuid, string guestFile, string guestUser, string guestPassword, SGuestFileLib guestFileAttributes)
        {
            if (!guest.ChangeGuestFileAttributes(strVMName, strVMGuid, guestFile, guestUser, guestPassword, guestFileAttributes))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// exitCode is whatever the guest helper sets. A true return only means that the call
        /// succeeded, not that the exit code was zero.
        /// </summary>
        public bool ExecuteProcessInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string process, string args, string workingFolder, int timeoutSecs, out int exitCode)
        {
            if (!guest.ExecuteProcessInGuest(strVMName, strVMGuid, guestUser, guestPassword, process, args, workingFolder, timeoutSecs, out exitCode))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        public bool ExecuteScriptInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string scriptLoc, string scriptArguments, string guestFolder, int timeoutSecs, string scriptLogFile, out int exitCode)
        {
            if (!guest.ExecuteScriptInGuest(strVMName, strVMGuid, guestUser, guestPassword, scriptLoc, scriptArguments, guestFolder, timeoutSecs, scriptLogFile, out exitCode))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// running is set by the guest helper. A false return means the query failed, not that the
        /// process stopped.
        /// </summary>
        public bool IsProcessRunningInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string process, long pid, out bool running)
        {
            if (!guest.IsProcessRunningInGuest(strVMName, strVMGuid, guestUser, guestPassword, process, pid, out running))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }
        public bool GetGuestTempFolder(string strVMName, string strVMGuid, string guestUser, string guestPassword, ref string guestTempFolder)
        {
            if (!guest.GetGuestTempFolder(strVMName, strVMGuid, guestUser, guestPassword, ref guestTempFolder))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        public bool DeleteDirectoryInGuest(string strVMName, string strVMGuid, string guestUser, string guestPassword, string guestFolder)
        {
            if (!guest.DeleteDirectoryInGuest(strVMName, strVMGuid, guestUser, guestPassword, guestFolder))
            {
                lastErrorString = guest.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the server clock as whole seconds since 1970-01-01. Convert.ToInt64 rounds any
        /// fractional second to the nearest whole value.
        /// </summary>
        public long GetCurrentServerTime()
        {
            DateTime fStart = new DateTime(1970, 1, 1);
            DateTime fServerStart = vmUtils._mconnection.GetCurrentServerTime();
            return Convert.ToInt64((fServerStart - fStart).TotalSeconds);
        }

        /// <summary>
        /// Finds the first layout entry whose key equals the disk's device key and sums the sizes
        /// of its chain's files through GetDiskSizeFromList. A null layout list, no matching key,
        /// or an exception returns 0.
        /// </summary>
        public long GetVMDiskCurrSize(SDiskLib disk, Vim25Api.VirtualMachineFileLayoutExDiskLayout[] vmDiskLayoutList, Dictionary<int, Vim25Api.VirtualMachineFileLayoutExFileInfo> vmFileLayoutDict)
        {
            const string MdbName = "TalneRen::GetVMDiskCurrSize";

            long currSize = 0;
            try
            {
                if (vmDiskLayoutList == null)
                    return 0;
                foreach (var diskLayout in vmDiskLayoutList)
                {
                    if (diskLayout.key == disk.nDeviceKey)
                    {
                        logger.DebugLvl(MdbName, 5, "Found matching entry in disk chain with key {0} for VM disk {1}", disk.nDeviceKey, disk.strFileName);

                        currSize = GetDiskSizeFromList(disk.strFileName, diskLayout.chain, vmFileLayoutDict);
                        logger.DebugLvl(MdbName, 5, "Enumerated current size of VM disk {0} as {1} bytes", disk.strFileName, currSize);
                        return currSize;
                    }
                }
                logger.Debug(MdbName, "Unable to find matching record for VM disk {0}", disk.strFileName);
            }
            catch (Exception e)
            {
                logger.Debug(MdbName, "Caught unhandled exception : {0}", e.Message.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Adds up the size of every file key in every unit of the chain, which covers the base
        /// disk and all of its deltas. For example, file keys 3 and 5 with sizes 10 and 4 give 14.
        /// A key missing from the dictionary, or a null fileKey array, throws and makes the result
        /// 0.
        /// </summary>
        public long GetDiskSizeFromList(String vmDiskName, Vim25Api.VirtualMachineFileLayoutExDiskUnit[] fileChain, Dictionary<int, Vim25Api.VirtualMachineFileLayoutExFileInfo> vmFileLayoutDict)
        {
            const string MdbName = "TalneRen::GetDiskSizeFromList";
            long calcSize = 0;
            try
            {
                if (fileChain == null || vmFileLayoutDict == null)
                    return 0;

                foreach (var diskEntry in fileChain)
                {
                    foreach (var keyEntry in diskEntry.fileKey)
                    {
                        logger.DebugLvl(MdbName, 5, "\t Adding virtual disk {0} size {1} bytes", vmFileLayoutDict[keyEntry].name, vmFileLayoutDict[keyEntry].size);
                        calcSize += vmFileLayoutDict[keyEntry].size;
                    }
                }
                return calcSize;
            }
            catch (Exception e)
            {
                logger.Debug(MdbName, "Caught unhandled exception : {0}", e.Message.ToString());
                return 0;
            }

        }
        /// <summary>
        /// vmOperation returns 0 for failure, and that becomes false with its error text copied
        /// into lastErrorString.
        /// </summary>
        public bool CreateNASDatastore(string hostName, string dsName, string nfsServer, string nfsPath, bool bAllowRetry)
        {
            if (vmOperation.CreateNASDatastore(hostName, dsName, nfsServer, nfsPath, bAllowRetry) == 0)
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;

        }

        /// <summary>
        /// Same error handling as CreateNASDatastore: 0 from vmOperation means failure and copies
        /// its error text into lastErrorString.
        /// </summary>
        public bool RemoveDatastore(string strHostName, string strDSName)
        {
            if (vmOperation.RemoveDatastore(strHostName, strDSName) == 0)
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the delta disk creation location for the VM.  
        /// If the datastore name is not passed in, only the working folder is updated.
        /// </summary>
        public bool SetVMSnapshotLocation(string strVMName, string strVMGuid, string strDataStoreName, string folderName, bool version4host)
        {
            // When the call fails, vmOperation's error text is copied into lastErrorString so the
            // caller can read it.
            if (!vmOperation.SetVMSnapshotLocation(strVMName, strVMGuid, strDataStoreName, folderName, version4host))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;
        }

        public Boolean ResetNetworkConnections(String vmname, String vmguid)
        {
            // The boolean result from vmOperation is returned unchanged, and lastErrorString is
            // not updated here.
            return vmOperation.ResetNetworkConnections(vmname, vmguid);
        }
    }
}
