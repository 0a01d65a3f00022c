/*
 * Thin entry points on the partial class that pass disk, snapshot, datastore, host-rescan,
 * VM-lookup and datastore-file requests to the vmOperation, datastore, vmUtils and vmHttpClient
 * members. They turn the answers into 1/0 or true/false results. Many of them copy the delegate's
 * GetLastErrorString into the shared lastErrorString field on failure, so a caller reads the cause
 * from that field after a 0 or false. Snapshot mounting mounts NFS datastores one by one, sends
 * the rest through resignature, and writes the resignatured entries back into the restore context.
 * Host rescans read registry switches through CVPIWrapper and can extend to other hosts that share
 * the datastores. GetDSInfoForDS can trigger such a rescan and then query a datastore's LUNs again
 * when their inquiry data comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using CVVSWrapperLibManaged;
using System.Security.Cryptography.X509Certificates;

namespace VISDKWrapper
{
    public partial class TalneRen
    {
        /// <summary>
        /// Any nonzero result from vmOperation.AddDiskToVM becomes 1. Only an exact 0 counts as
        /// failure, and then the delegate's message is copied into lastErrorString so the caller
        /// can report it.
        /// </summary>
        public int AddDiskToVM(string strVMName, string strVMGuid, string strDiskName, long capacity, bool thin, bool eagerZero, bool existing, bool overwrite, bool isRDM)
        {
            if (vmOperation.AddDiskToVM(strVMName, strVMGuid, strDiskName, capacity, thin, eagerZero, existing, overwrite, isRDM) == 0)
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// On failure this returns 0 without touching lastErrorString, so the field still holds
        /// whatever an earlier failing call stored.
        /// </summary>
        public int RemoveDiskFromVM(string strVMName, string strVMGuid, string strDiskName, bool delete)
        {
            if (vmOperation.RemoveDiskFromVM(strVMName, strVMGuid, strDiskName, delete) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Same pattern as the int wrappers, but keeps the delegate's bool result and stores its
        /// error text when it reports false.
        /// </summary>
        public bool RemoveISOFromVM(string strVMName, string strVMGuid, string strISOPath, bool removeDevice)
        {
            if (!vmOperation.RemoveISOFromVM(strVMName, strVMGuid, strISOPath, removeDevice))
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Maps the delegate's exact 0 to 0, with its error text copied, and every other value to
        /// 1.
        /// </summary>
        public int ChangeDiskUUID(string strVMName, string strVMGuid, string strDiskName)
        {
            if (vmOperation.ChangeDiskUUID(strVMName, strVMGuid, strDiskName) == 0)
            {
                lastErrorString = vmOperation.GetLastErrorString();
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Always uses the fixed snapshot name shown below and no description. On success the Value
        /// string of the returned reference goes into the ref argument; on failure that argument
        /// keeps its incoming value.
        /// </summary>
        public int CreateBackupSnapshot(string strVMName, string strVMGUID, bool memory, bool fileSystem, ref string strSnapshotMoRef)
        {
            ManagedObjectReference taskMoRef = vmOperation.CreateSnapshot(strVMName, strVMGUID, memory, fileSystem, "__GX_BACKUP__");
            if (taskMoRef != null)
            {
                strSnapshotMoRef = taskMoRef.Value;
                return 1;
            }
            lastErrorString = vmOperation.GetLastErrorString();
            return 0;
        }
        /// <summary>
        /// Like CreateBackupSnapshot but with a name chosen by the caller; the ref argument is
        /// written only when a reference comes back.
        /// </summary>
        public int CreateSnapshotWithName(string strVMName, string strVMGUID, string strSnapshotName, string strSnapshotDesc, bool memory, bool fileSystem, ref string strSnapshotMoRef)
        {
            ManagedObjectReference taskMoRef = null;

            // A null or empty description selects the overload that takes only the name, passed as
            // its last argument. Otherwise the overload with name and description placed before
            // the two bool flags is used, so the argument order differs between the two calls.
            if (String.IsNullOrEmpty(strSnapshotDesc))
                taskMoRef = vmOperation.CreateSnapshot(strVMName, strVMGUID, memory, fileSystem, strSnapshotName);
            else
                taskMoRef = vmOperation.CreateSnapshot(strVMName, strVMGUID, strSnapshotName, strSnapshotDesc, memory, fileSystem);

            if (taskMoRef != null)
            {
                strSnapshotMoRef = taskMoRef.Value;
                return 1;
            }
            lastErrorString = vmOperation.GetLastErrorString();
            return 0;
        }
        /// <summary>
        /// Delegates to a dedicated replication-snapshot call that takes no name; result and ref
        /// handling match CreateBackupSnapshot.
        /// </summary>
        public int CreateReplicationSnapshot(string strVMName, string strVMGUID, bool memory, bool fileSystem, ref string strSnapshotMoRef)
        {
            ManagedObjectReference taskMoRef = vmOperation.CreateReplicationSnapshot(strVMName, strVMGUID, memory, fileSystem);
            if (taskMoRef != null)
            {
                strSnapshotMoRef = taskMoRef.Value;
                return 1;
            }
            lastErrorString = vmOperation.GetLastErrorString();
            return 0;
        }
        /// <summary>
        /// The delegate's int is returned unchanged, so values other than 0 and 1 reach the caller
        /// as they are; only 0 records an error message.
        /// </summary>
        public int RemoveSnapshot(string strVMName, string strVMGUID, string strSnapshotMoRef)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.RemoveSnapshot(strVMName, strVMGUID, strSnapshotMoRef);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            return isSuccess;
        }

        /// <summary>
        /// Hands back the removal task's reference: the out reference from the delegate is copied
        /// as its Value string into strTaskMoref after any error text is recorded.
        /// </summary>
        public int RemoveSnapshot_Task(string strVMName, string strVMGUID, string strSnapshotMoRef, ref string strTaskMoref)
        {
            int isSuccess = 0;
            ManagedObjectReference taskMoRef = null;
            isSuccess = vmOperation.RemoveSnapshot_Task(strVMName, strVMGUID, strSnapshotMoRef, out taskMoRef);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            strTaskMoref = taskMoRef.Value;
            return isSuccess;
        }

        /// <summary>
        /// Passes false as the delegate's third argument and otherwise follows RemoveSnapshot: the
        /// raw status is returned and a message is stored on 0.
        /// </summary>
        public int RemoveSnapshots(string strVMName, string strVMGUID)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.RemoveSnapshots(strVMName, strVMGUID, false);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            return isSuccess;
        }
        /// <summary>
        /// The hours value goes straight to the delegate; this wrapper does not check its range.
        /// </summary>
        public int RemoveOldSnapshots(string strVMName, string strVMGUID, int hours)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.RemoveOldSnapshots(strVMName, strVMGUID, hours);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            return isSuccess;
        }
        /// <summary>
        /// count is assigned by the delegate whatever the outcome. A false from it becomes 0 and,
        /// unlike the snapshot creators, no error text is stored.
        /// </summary>
        public int CountBackupSnapshots(string strVMName, string strVMGUID, out int count)
        {
            if (!vmOperation.CountBackupSnapshots(strVMName, strVMGUID, out count))
                return 0;
            return 1;
        }
        /// <summary>
        /// Mirrors CountBackupSnapshots for replication snapshots, again storing no error text on
        /// failure.
        /// </summary>
        public int CountReplicationSnapshots(string strVMName, string strVMGUID, out int count)
        {
            if (!vmOperation.CountReplicationSnapshots(strVMName, strVMGUID, out count))
                return 0;
            return 1;
        }
        /// <summary>
        /// Raw status passthrough; unlike its neighbours it records no error text on 0.
        /// </summary>
        public int RevertToCurrentSnapshot(string strVMName, string strVMGUID)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.RevertToCurrentSnapshot(strVMName, strVMGUID);
            return isSuccess;
        }
        /// <summary>
        /// Raw status passthrough with the delegate's error text stored on 0;
        /// SetChangeTrackingDisabled below follows the same pattern.
        /// </summary>
        public int SetChangeTrackingEnabled(string strVMName, string strVMGUID)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.SetChangeTrackingEnabled(strVMName, strVMGUID);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            return isSuccess;
        }
        public int SetChangeTrackingDisabled(string strVMName, string strVMGUID)
        {
            int isSuccess = 0;
            isSuccess = vmOperation.SetChangeTrackingDisabled(strVMName, strVMGUID);
            if (isSuccess == 0)
                lastErrorString = vmOperation.GetLastErrorString();
            return isSuccess;
        }
        /// <summary>
        /// Unmounts every datastore in the context from the named host. A failure on any datastore
        /// makes the result 0, even when a later datastore unmounts successfully.
        /// </summary>
        public int UnMountSnap(SnapRestoreCtxLib snapRestoreCtx, string strLoalVMGUID)
        {
            // Starting at 0 means that a host which cannot be resolved, or an empty datastore
            // list, yields 0 and falls through to the error copy at the end.
            int isSuccess = 0;
            string strFnName = "UnMountSnap";
            // Holds the first failing datastore's message. A null message is replaced by "" so
            // that any failure still leaves this variable non-null as a marker.
            string strUnmountError = null;
            logger.DebugLvl(strFnName, 2, "Start >>");
            try
            {
                // The host is resolved once by name and used for every datastore in the context.
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(snapRestoreCtx.strEsxServerName);
                if (hostMoref != null)
                {
                    // The primary-device flag is read once from the context and passed unchanged
                    // to every unmount.
                    bool primaryDeviceMount = snapRestoreCtx.bPrimaryDeviceMount;
                    foreach (SDatastoreInfoLib dsInfo in snapRestoreCtx.datastores)
                    {
                        // isSuccess is overwritten on each pass, which is why the marker is kept.
                        // Example: three datastores returning 1, 0 (message "busy") and 1 end the
                        // loop with isSuccess 1; the marker then forces 0, and lastErrorString
                        // becomes "busy".
                        isSuccess = datastore.UnMountSnap(hostMoref, dsInfo, strLoalVMGUID, primaryDeviceMount);
                        if (isSuccess == 0 && strUnmountError == null)
                            strUnmountError = datastore.GetLastErrorString() ?? "";
                    }
                    if (strUnmountError != null)
                    {
                        isSuccess = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; isSuccess keeps whatever value it had when the
                // exception was thrown.
                string strError = "UnMountSnap Failed with error:" + ex.GetType() + ex.ToString();
                logger.Debug(strFnName, "{0}", strError);
            }
            logger.Debug(strFnName, "End >>\n\n");
            if (isSuccess == 0)
            {
                // The first recorded unmount message takes priority over the datastore's current
                // last error, which may belong to a later datastore.
                lastErrorString = strUnmountError ?? datastore.GetLastErrorString();
            }
            return isSuccess;
        }
        public int MountSnap(SnapRestoreCtxLib snapRestoreCtx)
        {
            int isSuccess = 0;
            string strFnName = "MountSnap";
            // Same marker idea as in UnMountSnap: it holds the message of the first failed NFS
            // mount, with "" standing in for a null message.
            string strNFSMountError = null;
            try
            {
                logger.DebugLvl(strFnName, 2, "Start >>");
                ManagedObjectReference hostMoref = null;
                int nEsxVersion = 0;
                List<SDatastoreInfoLib> nonNFSDataStores = new List<SDatastoreInfoLib>();
                int nNFSMountSuccess = 0;
                logger.Debug(strFnName, "ESX server to mount:{0}", snapRestoreCtx.strEsxServerName);
                for (int i = 0; i < snapRestoreCtx.datastores.Count; i++)
                {
                    // The host is looked up by the same name on every pass, and a missing host
                    // ends the whole call at once with 0. hostMoref and nEsxVersion keep the
                    // values from the last pass for the resignature step below.
                    hostMoref = vmUtils.GetHostMoref(snapRestoreCtx.strEsxServerName);
                    if (hostMoref == null)
                    {
                        logger.Error(strFnName, "Could not find host {0} to mount snapshot", snapRestoreCtx.strEsxServerName);
                        lastErrorString = "Could not find host [" + snapRestoreCtx.strEsxServerName + "]";
                        return 0;
                    }
                    nEsxVersion = vmUtils.GetHostVersion(hostMoref);
                    // Datastores whose type starts with "nfs", in any letter case, are mounted
                    // here one at a time; all others are set aside for resignature.
                    if (snapRestoreCtx.datastores[i].strDataStoreType.StartsWith("nfs", StringComparison.OrdinalIgnoreCase))
                    {
                        isSuccess = datastore.MountSnap(hostMoref, snapRestoreCtx.datastores[i]);
                        if (isSuccess == 0 && strNFSMountError == null)
                            strNFSMountError = datastore.GetLastErrorString() ?? "";
                        // Counts NFS datastores attempted, whether or not the mount succeeded, so
                        // that the comparison below detects an all-NFS request.
                        nNFSMountSuccess++;
                    }
                    else
                    {
                        nonNFSDataStores.Add(snapRestoreCtx.datastores[i]);
                    }
                }

                // Also true for an empty datastore list (0 == 0): no mount ran, isSuccess is still
                // 0, and the call returns 0. For an all-NFS list the outcome is read from
                // isSuccess, which holds the status of the final NFS mount.
                if (nNFSMountSuccess == snapRestoreCtx.datastores.Count)
                {
                    logger.Debug(strFnName, "Only NFS datastore creation request.");
                    if (isSuccess == 1)
                    {
                        return 1;
                    }
                    lastErrorString = datastore.GetLastErrorString();
                    return 0;
                }

                // Versions are compared as integers such as 400 for 4.x. The resignature call
                // takes the non-NFS list by ref and its entries are copied back into the context's datastores.
                if (nEsxVersion >= 400)
                {
                    //perform resignature on all LUNs at once for ESXi4.x and above servers
                    isSuccess = datastore.signatureVolume(hostMoref, ref nonNFSDataStores, snapRestoreCtx.bResignatureVol);
                    // j walks the resignatured list in order while i walks the context, and each
                    // non-NFS slot takes the next entry. Example: types [nfs, vmfs, vmfs] give a
                    // two-entry list [A, B]; slot 0 is skipped, slot 1 gets A and slot 2 gets B.
                    // The loop stops early if the returned list is shorter.
                    int j = 0;
                    for (int i = 0; i < snapRestoreCtx.datastores.Count && j < nonNFSDataStores.Count; i++)
                    {
                        if (!snapRestoreCtx.datastores[i].strDataStoreType.StartsWith("nfs", StringComparison.OrdinalIgnoreCase))
                            snapRestoreCtx.datastores[i] = nonNFSDataStores[j++];
                    }
                }
                else
                {
                    //Perform resignature on each LUN for < ESXi4.x server
                    for (int i = 0; i < snapRestoreCtx.datastores.Count; i++)
                    {
                        // NFS entries were already mounted in the first loop, so they are skipped
                        // here.
                        if (snapRestoreCtx.datastores[i].strDataStoreType.StartsWith("nfs", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Each non-NFS datastore is mounted separately, and isSuccess ends with
                        // the status of the last one.
                        isSuccess = datastore.MountSnap(hostMoref, snapRestoreCtx.datastores[i]);
                    }
                }
                // In a mixed list, a failed NFS mount makes the call fail even when resignature
                // reported success.
                if (strNFSMountError != null)
                {
                    isSuccess = 0;
                }
            }
            catch (Exception ex)
            {
                string strError = "MountSnap Failed" + ex.GetType() + ex.ToString();
                logger.Debug(strFnName, "{0}", strError);
                // An exception always yields 0. lastErrorString then falls back to the datastore's
                // last error unless an NFS message was recorded.
                isSuccess = 0;
            }

            if (isSuccess == 0)
            {
                lastErrorString = strNFSMountError ?? datastore.GetLastErrorString();
            }
            logger.Debug(strFnName, "End >>\n\n");
            return isSuccess;
        }
        /// <summary>
        /// Rescans storage on one host, choosing the style of rescan by host version and registry
        /// settings. It can extend the rescan to other hosts that share the datastores in dsList.
        /// </summary>
        public int RefreshHostAdapter(string strHostNameToRefresh, SHostStorageAdapterInfoLib adapterInfo, List<SDatastoreInfoLib> dsList)
        {
            int isSuccess = 0;
            string strFnName = "RefreshHostAdapter";
            try
            {
                logger.Debug(strFnName, "Host:{0} to refresh", strHostNameToRefresh.ToString());
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostNameToRefresh);
                if (hostMoref == null)
                {
                    logger.Debug(strFnName, "Host Moref not found");
                    // A missing host returns 0 at once, before the exit path that copies error
                    // text, so lastErrorString is left unchanged.
                    return 0;
                }

                int nEsxVersion = vmUtils.GetHostVersion(hostMoref);
                if (nEsxVersion >= 400)
                {
                    logger.Debug(strFnName, "ESX version 4.x or higher Found.  Do Just rescan");
                    // The "nRescanAllHBA" switch starts false. When it reads true every adapter is
                    // rescanned; otherwise only the adapter described by adapterInfo is rescanned,
                    // with a full rescan as fallback when the targeted one returns 0.
                    bool rescanAllHBA = false;
                    CVPIWrapper cvpi = new CVPIWrapper();
                    cvpi.getRegistryValue("nRescanAllHBA", ref rescanAllHBA);
                    if (rescanAllHBA == true)
                    {
                        logger.Debug(strFnName, "nRescanAllHBA registry key is set, perform rescan on all HBAs");
                        isSuccess = vmOperation.RescanAll(hostMoref);
                    }
                    else
                    {
                        isSuccess = vmOperation.RescanHBA(hostMoref, adapterInfo);
                        if (isSuccess == 0)
                            isSuccess = vmOperation.RescanAll(hostMoref);
                    }
                    // Only hosts whose parent is a cluster extend the rescan to other hosts that
                    // share the listed datastores. A failure there is logged and does not change
                    // isSuccess, and with a null dsList that step does nothing and returns 1.
                    if (IsHostInCluster(hostMoref))
                    {
                        if (RescanHostAssociatedwithDS(hostMoref, dsList) == 0)
                        {
                            logger.Debug(strFnName, "Failed to scan all the Hosts in a cluster");
                        }
                    }
                    // The "nRefreshStorageSystem" switch adds a storage-system refresh whose
                    // result is ignored.
                    bool refreshStorageSystem = false;
                    cvpi.getRegistryValue("nRefreshStorageSystem", ref refreshStorageSystem);
                    if (refreshStorageSystem == true)
                    {
                        logger.Debug(strFnName, "Refreshing Host Storage system and datastores");
                        vmOperation.RefreshHostStorageSystem(hostMoref);
                    }
                }
                else
                {
                    logger.Debug(strFnName, "ESX version 4.x or higher Not Found");
                    if (hostMoref != null)
                    {
                        // For hosts below version 400, resignature is turned on for the length of
                        // a full rescan and turned off again afterwards. Each call overwrites
                        // isSuccess.
                        isSuccess = vmOperation.EnableResigature(hostMoref, true);
                        isSuccess = vmOperation.RescanAll(hostMoref);
                        isSuccess = vmOperation.EnableResigature(hostMoref, false);
                    }
                }
                // Every path that reaches this line without an exception returns 1, whatever the
                // rescan calls returned.
                isSuccess = 1;
            }
            catch (Exception ex)
            {
                string strError = "RefreshHostAdapter Failed with error" + ex.GetType() + ex.ToString();
                logger.Debug(strFnName, "{0}", strError);
                lastErrorString = vmOperation.GetLastErrorString();
            }
            // Only an exception gets here with 0; the vmOperation message stored in the catch is
            // then replaced by the datastore's last error.
            if (isSuccess == 0)
            {
                lastErrorString = datastore.GetLastErrorString();
            }
            return isSuccess;
        }
        /// <summary>
        /// Reads the host's parent reference and compares its type string exactly with
        /// "ClusterComputeResource". Any exception, including one from a null parent, is logged and
        /// yields false.
        /// </summary>
        public bool IsHostInCluster(ManagedObjectReference HostMoref)
        {
            string strFnName = "IsHostInCluster";
            try
            {
                ManagedObjectReference ParentMoref = (ManagedObjectReference)_GetPropFromMoref(HostMoref, "parent");
                if (ParentMoref.type.Equals("ClusterComputeResource"))
                {
                    logger.DebugLvl(strFnName, 2, "ESX Host:[{0}] is part of cluster.", HostMoref.Value.ToString());
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Debug(strFnName, "{0}", e.ToString());
            }
            return false;
        }
        /// <summary>
        /// Rescans the other hosts that have the named datastores mounted. A null list or host, or
        /// datastores without names, give 1 with no work done; any exception gives 0 with
        /// vmOperation's error text.
        /// </summary>
        public int RescanHostAssociatedwithDS(ManagedObjectReference HostMoref, List<SDatastoreInfoLib> dsList)
        {
            string strFnName = "RescanHostAssociatedwithDS";
            try
            {
                if (dsList != null && HostMoref != null)
                {
                    for (int m = 0; m < dsList.Count; m++)
                    {
                        if (!string.IsNullOrEmpty(dsList[m].strDataStoreName))
                        {
                            logger.Debug(strFnName, "Datastore [{0}]is exposed to:[{1}] ESX server", dsList[m].strDataStoreName.ToString(), HostMoref.Value.ToString());
                            // The datastore is found by name alone: an empty GUID and no host are
                            // passed.
                            ManagedObjectReference dsMoref = vmUtils.GetDatastoreMoref(dsList[m].strDataStoreName, "", null);
                            if (dsMoref != null)
                            {
                                DatastoreHostMount[] hosts = (DatastoreHostMount[])vmUtils._GetPropFromMoref(dsMoref, "host");
                                // Rescan all HBA's on only those hosts, to which datastore is exposed.
                                logger.Debug(strFnName, "Datastore is exposed to:[{0}] ESX server", hosts.Length.ToString());
                                for (int k = 0; k < hosts.Length; k++)
                                {
                                    // The host passed in is skipped; RefreshHostAdapter has
                                    // already rescanned it before calling here.
                                    if (HostMoref.Value.Equals(hosts[k].key.Value))
                                    {
                                        continue;
                                    }
                                    logger.Debug(strFnName, "Performing refresh on host:[{0}]", hosts[k].key.Value.ToString());
                                    int iRegValue = 0;
                                    CVPIWrapper cvpi = new CVPIWrapper();
                                    // "nRescanAllParallel" is read again for each other host. With
                                    // iRegValue left at 0, each host is rescanned in turn and the
                                    // loops continue.
                                    cvpi.getRegistryValue("nRescanAllParallel",ref iRegValue, Int32.MinValue, Int32.MaxValue);
                                    if (iRegValue == 0)
                                    {
                                        if (hosts[k].key != null)
                                        {
                                            vmOperation.RescanAll(hosts[k].key);
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise, when the passed host sits in a cluster, every
                                        // host in that cluster is rescanned in parallel. The
                                        // method then returns at once with that result, so
                                        // remaining mounts and datastores are not visited; a host
                                        // outside a cluster just moves on to the next mount.
                                        ManagedObjectReference ParentMoref = (ManagedObjectReference)_GetPropFromMoref(HostMoref, "parent");
                                        if (ParentMoref.type.Equals("ClusterComputeResource"))
                                        {
                                            logger.Debug(strFnName, "ESX server:[{0}] is part of cluster.Perform refresh on all the ESX server which are part of cluster", HostMoref.Value.ToString());
                                            ManagedObjectReference[] ESXServerlist = (ManagedObjectReference[])_GetPropFromMoref(ParentMoref, "host");
                                            if (vmOperation.RescanAll_Parallel(ESXServerlist) == 0)
                                            {
                                                logger.Debug(strFnName, "RescanAll_Parallel Failed");
                                                return 0;
                                            }
                                            return 1;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                string strError = "RescanHostAssociatedwithDS Failed with error" + ex.GetType() + ex.ToString();
                logger.Debug(strFnName, "{0}", strError);
                lastErrorString = vmOperation.GetLastErrorString();
                return 0;
            }
        }
        /// <summary>
        /// Returns the host's devices for strIdentifier. An unknown host yields an empty list, and
        /// any empty result stores the datastore's last error text.
        /// </summary>
        public List<SSCSILUNInfoLib> GetDeviceList(string strHostNameTO, string strIdentifier)
        {
            string strFnName = "GetDeviceList";
            List<SSCSILUNInfoLib> devices = new List<SSCSILUNInfoLib>();
            ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostNameTO);
            if (hostMoref != null)
            {
                devices = datastore.GetDeviceList(hostMoref, strIdentifier);
            }
            if (devices.Count == 0)
            {
                lastErrorString = datastore.GetLastErrorString();
            }

            logger.Debug(strFnName, "End >>\n\n");
            return devices;
        }
        /// <summary>
        /// Resolves the VM by name and GUID and reads its info through the snapshot-aware helper,
        /// which also receives strSnapshotMoRef by ref. A VM that cannot be found, or an exception,
        /// yields a newly constructed SVMInfoLib.
        /// </summary>
        public SVMInfoLib GetVMInfoForVMSnapshot(string strVMName, string strVMGUID, UInt64 nBasicPropFlags, Int32 nExPropFlags, ref string strSnapshotMoRef)
        {
            string strFnName = "GetVMInfoForVMSnapshot";
            ManagedObjectReference VMMoref = null;
            SVMInfoLib vmInfo = new SVMInfoLib();
            try
            {
                VMMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);
                if (VMMoref != null)
                {
                    vmInfo = _GetVMInfoFromVMSnapshotMoref(VMMoref, nBasicPropFlags, nExPropFlags, ref strSnapshotMoRef);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Exception in GetVMInfoForVMSnapshot VMName {0} - {1}", strVMName, ex.ToString());
            }
            return vmInfo;
        }
        /// <summary>
        /// The VM is looked up without a host first. Only when that fails and a host name is given
        /// is it searched again under that host; no match or an exception returns a new empty
        /// SVMInfoLib.
        /// </summary>
        public SVMInfoLib GetVMInfoForVM(string strVMName, string strVMGUID, string strHostName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            string strFnName = "GetVMInfoForVM";
            ManagedObjectReference VMMoref = null;
            SVMInfoLib vmInfo = new SVMInfoLib();
            try
            {
                VMMoref = vmUtils._GetMorefFromVMName(strVMName, strVMGUID);
                if (VMMoref == null && strHostName.Length > 0)
                {
                    ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);
                    if (hostMoref != null)
                        VMMoref = vmUtils._GetMorefFromVMName(hostMoref, strVMName, strVMGUID);
                    else
                        logger.Debug(strFnName, "Could not find host {0}", strHostName.ToString());
                }
                if (VMMoref != null)
                {
                    vmInfo = _GetVMInfoFromVMMoref(VMMoref, nBasicPropFlags, nExPropFlags);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Exception in GetVMInfoForVM VMName {0} - {1}", strVMName, ex.ToString());
            }
            return vmInfo;
        }
        /// <summary>
        /// Same as GetVMInfoForVM, but locates the VM from its VMX path; failures return a new
        /// empty SVMInfoLib.
        /// </summary>
        public SVMInfoLib GetVMInfoForVMByVMX(string strVMXPath, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            string strFnName = "GetVMInfoForVMByVMX";
            ManagedObjectReference VMMoref = null;
            SVMInfoLib vmInfo = new SVMInfoLib();
            try
            {
                VMMoref = vmUtils._GetMorefFromVMXPath(strVMXPath);
                if (VMMoref != null)
                {
                    vmInfo = _GetVMInfoFromVMMoref(VMMoref, nBasicPropFlags, nExPropFlags);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Exception getting VMInfo By VMX {0} - {1}", strVMXPath, ex.ToString());
            }
            return vmInfo;
        }

        /// <summary>
        /// The return value tells whether the search could run, not whether the VM exists: it is
        /// true whenever a folder was resolved and no exception occurred. A match is reported
        /// through strVMUUID, which is filled with the VM's instance or BIOS UUID and stays "" when
        /// no VM matched.
        /// </summary>
        public bool DoesVMExist(string strVMName, string strHostNameOrClusterMoref, string strInventoryPath, string strResourcePoolPath, out string strVMUUID)
        {
            string strFnName = "DoesVMExist";
            bool bVMExists = false;
            strVMUUID = "";
            ManagedObjectReference VMMoref;

            // The argument is tried first as a host name. If no host matches, it is taken as a
            // managed object reference string, which the code below treats as a cluster.
            ManagedObjectReference defaultHostMoref = vmUtils.GetHostMoref(strHostNameOrClusterMoref);
            ManagedObjectReference clusterMoref = null;
            if (defaultHostMoref == null)
            {
                clusterMoref = vmUtils.GetMoref(strHostNameOrClusterMoref);
                if (clusterMoref == null)
                {
                    logger.Debug(strFnName, "Failed to get the destination host or cluster for {0}.", strHostNameOrClusterMoref);
                    return false;
                }
            }

            try
            {
                ManagedObjectReference vmFolder = null;
                if (!string.IsNullOrEmpty(strInventoryPath))
                {
                    // A path starting with "/" is resolved as an inventory folder path; any other
                    // non-empty value is taken as a managed object reference string.
                    if (strInventoryPath.StartsWith("/"))
                        vmFolder = vmInventory.GetInventoryMoref(strInventoryPath, EInventoryTypeLib.Folder);
                    else
                        vmFolder = vmUtils.GetMoref(strInventoryPath);
                }
                else
                {
                    logger.DebugLvl(strFnName, 2, "InventoryPath is empty, getting default folder location from {0}.",
                        strHostNameOrClusterMoref);
                    // With no inventory path, the datacenter's vmFolder property is used. The same
                    // datacenter lookup is given the cluster reference when no host was found.
                    ManagedObjectReference dataCenter = null;
                    if (defaultHostMoref != null)
                        dataCenter = vmUtils.GetDatacenterMorefFromHostMoref(defaultHostMoref);
                    else if (clusterMoref != null)
                        dataCenter = vmUtils.GetDatacenterMorefFromHostMoref(clusterMoref);
                    if (dataCenter != null)
                    {
                        vmFolder = (ManagedObjectReference)vmUtils.GetDynamicProperty(dataCenter, "vmFolder");
                    }
                }
                if (vmFolder == null)
                {
                    logger.Error(strFnName, "Failed to get the destination folder location.");
                    return false;
                }
                // Folders list their contents under "childEntity", while the resource pool check
                // below uses "vm".
                if (CheckMorefForVMName(vmFolder, "childEntity", strVMName, out VMMoref, out strVMUUID))
                {
                    string strInvPath;
                    // On a match the VM's inventory path is looked up only for the log line.
                    vmUtils.GetInventoryPathForVM(VMMoref, out strInvPath);
                    logger.Debug(strFnName, "VM {0} exists in vCenter at {1} ", strVMName, strInvPath);
                    bVMExists = true;
                }
                // Check the resource pool if the VM was not found in VMFolder
                if (!string.IsNullOrEmpty(strResourcePoolPath) && !bVMExists)
                {
                    ManagedObjectReference resourcePool = null;
                    bool bResourceCreated = false;
                    // The resource pool is resolved relative to the host or the cluster, whichever
                    // was found earlier. This search runs only when the folder search found
                    // nothing.
                    if (defaultHostMoref != null)
                        resourcePool = vmUtils.GetResourcePoolMorefFromHostAndPath(defaultHostMoref, strResourcePoolPath,
                                                                                 out bResourceCreated);
                    else if (clusterMoref != null)
                        resourcePool = vmUtils.GetResourcePoolMorefFromClusterAndPath(clusterMoref, strResourcePoolPath,
                                                                                 out bResourceCreated);
                    if (CheckMorefForVMName(resourcePool, "vm", strVMName, out VMMoref, out strVMUUID))
                    {
                        string strResourcePath;
                        vmUtils.GetResourcePoolPathForVM(VMMoref, out strResourcePath);
                        logger.Debug(strFnName, "VM {0} exists in vCenter at resource pool {1} ", strVMName, strResourcePath);
                        bVMExists = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Exception VMName {0} - {1}", strVMName, ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches VM summaries from the given property of moref and returns the first whose
        /// configured name equals strVMName ignoring case; for example, "web01" matches "WEB01".
        /// Both outputs are reset to null and "" first, so a failed fetch or no match returns false
        /// with those values.
        /// </summary>
        private bool CheckMorefForVMName(ManagedObjectReference moref, string vmListPropName, string strVMName, out ManagedObjectReference vmMoref, out string strVMUuid)
        {
            string strFnName = "CheckMorefForVMName";
            vmMoref = null;
            strVMUuid = "";
            ObjectContent[] ocaVMs;
            if (vmUtils.GetVMSummaryListFromMoref(moref, vmListPropName, out ocaVMs, 0, 0) == 0)
            {
                logger.Error(strFnName, "Failed to get VM summary list {0} from {1}", vmListPropName, moref.Value.ToString());
                return false;
            }
            foreach (ObjectContent vmOc in ocaVMs)
            {
                foreach (DynamicProperty dp in vmOc.propSet)
                {
                    if (dp.val is VirtualMachineSummary)
                    {
                        VirtualMachineSummary VMSummary = (VirtualMachineSummary)dp.val;
                        if (VMSummary.config.name != null &&
                            VMSummary.config.name.Equals(strVMName, StringComparison.OrdinalIgnoreCase))
                        {
                            vmMoref = VMSummary.vm;
                            // The UUID comes from GetInstanceOrBiosUuid, given both the instance
                            // UUID and the BIOS UUID.
                            strVMUuid = vmUtils.GetInstanceOrBiosUuid(VMSummary.config.instanceUuid, VMSummary.config.uuid);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 1 when a VM with that name, in any case, is listed in the host's "vm" property.
        /// An unknown host, no match or an exception gives 0, and no error text is stored.
        /// </summary>
        public int CheckHostForVMName(string hostName, string VMName)
        {
            string strFnName = "CheckHostForVMName";
            try
            {
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(hostName);
                if (hostMoref == null)
                {
                    logger.Debug(strFnName, "Could not find host {0}", hostName);
                    return 0;
                }
                ManagedObjectReference vmMoRef;
                string strVMUuid;
                if (CheckMorefForVMName(hostMoref, "vm", VMName, out vmMoRef, out strVMUuid))
                    return 1;
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Exception checking host {0} for VMName{1} - {2}", hostName, VMName, ex.ToString());
            }
            return 0;

        }
        public SDatastoreInfoLib GetDSInfoForDS(string strDSName, string strDSGUID, string strHostName, UInt64 nBasicPropFlags, Int32 nExPropFlags)
        {
            string strFnName = "GetDSInfoForDS";
            SDatastoreInfoLib dsInfo = new SDatastoreInfoLib();
            ManagedObjectReference dsMoref = null;
            ManagedObjectReference hostMoref = null;
            try
            {
                // An empty host name leaves hostMoref null, and the datastore is then looked up
                // without a host.
                if (strHostName.Length > 0)
                    hostMoref = vmUtils.GetHostMoref(strHostName);

                if (hostMoref != null)
                    logger.DebugLvl(strFnName, 2, "HostName:{0} HostMoref:{1}", strHostName.ToString(), hostMoref.Value.ToString());

                logger.DebugLvl(strFnName, 2, "DS Name:[{0}] DS GUID:[{1}]", strDSName.ToString(), strDSGUID.ToString());

                dsMoref = vmUtils.GetDatastoreMoref(strDSName, strDSGUID, hostMoref);
                if (dsMoref != null)
                {
                    dsInfo = datastore._GetDSInfoFromDSMoref(dsMoref, hostMoref);
                }
                else
                {
                    logger.Debug(strFnName, "No information found for data store:[{0}]", strDSName.ToString());
                    // A datastore that is not found returns the blank object before its extent and
                    // VM lists are created, so those lists are not set in that case.
                    return dsInfo;
                }
                // From here on both extent lists are non-null, even when the extent flag is off.
                dsInfo.extentsInfoList = new List<SSCSILUNInfoLib>();
                dsInfo.extentsList = new List<string>();
                if ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_DS_EXTENT_LIST) != 0)
                {
                    // extentsList is passed in for the callee to fill alongside the LUN info list
                    // it returns.
                    dsInfo.extentsInfoList = datastore.GetLUNSAssociatedWithDS(hostMoref, dsMoref, dsInfo.extentsList);
                    if (dsInfo.extentsInfoList != null && dsInfo.extentsInfoList.Count > 0)
                    {
                        // Only the first extent is checked: a non-null but empty inquiry string
                        // triggers a rescan and a second query, while a null one does not.
                        if (dsInfo.extentsInfoList[0].strStandardInquiry != null
                            && dsInfo.extentsInfoList[0].strStandardInquiry.Length == 0)
                        {
                            logger.Debug(strFnName, "Standard Disk inquiry field is empty,doing a rescan and retrying.");
                            // We may have had a change in the configuration, so need to rescan the HBA before querying for
                            // device information.
                            SHostInfoLib hostInfo = GetHostInfoForHost(strHostName,
                                                                       nBasicPropFlags |
                                                                       134217728UL, nExPropFlags);
                            SHostStorageAdapterInfoLib adapterInfo = new SHostStorageAdapterInfoLib();
                            // Each adapter typed exactly "iscsi" or "fiber" triggers its own
                            // RefreshHostAdapter call, with the iSCSI name or WWN copied into both
                            // identifier fields of the one reused adapterInfo. Passing a null
                            // dsList keeps that refresh from rescanning other hosts.
                            for (int j = 0; j < hostInfo.storageAdapterList.Count; j++)
                            {
                                if (hostInfo.storageAdapterList[j].strAdapterType != null)
                                {
                                    if (hostInfo.storageAdapterList[j].strAdapterType.Equals("iscsi"))
                                    {
                                        adapterInfo.strportWorldWideName = hostInfo.storageAdapterList[j].strIscsiName;
                                        adapterInfo.strIscsiName = hostInfo.storageAdapterList[j].strIscsiName;
                                        RefreshHostAdapter(strHostName, adapterInfo, null);
                                    }
                                    if (hostInfo.storageAdapterList[j].strAdapterType.Equals("fiber"))
                                    {
                                        adapterInfo.strportWorldWideName = hostInfo.storageAdapterList[j].strportWorldWideName;
                                        adapterInfo.strIscsiName = hostInfo.storageAdapterList[j].strportWorldWideName;
                                        RefreshHostAdapter(strHostName, adapterInfo, null);
                                    }
                                }
                            }
                            dsInfo.extentsInfoList = datastore.GetLUNSAssociatedWithDS(hostMoref, dsMoref, dsInfo.extentsList);
                        }
                    }
                }
                dsInfo.vmInfoList = new List<SVMInfoLib>();
                if ((nBasicPropFlags & VMInfoPropFlags.S_VM_PROP.VM_PROP_DS_VM_LIST) != 0)
                {
                    // datastore.vmWrapper is set to this instance before FillDSInfoVMInfoList
                    // runs; the fill receives dsInfo by ref and fills its vmInfoList.
                    datastore.vmWrapper = this;
                    datastore.FillDSInfoVMInfoList(ref dsInfo, dsMoref, nBasicPropFlags, nExPropFlags);
                }
                return dsInfo;
            }
            catch (Exception ex)
            {
                // On an exception, whatever dsInfo holds at that point is returned, which may be
                // partly filled.
                logger.Error(strFnName, "Exception - {0}", ex.ToString());
                return dsInfo;
            }
        }
        /// <summary>
        /// Copies within one folder and datastore: both file names share strVMFolderName and
        /// strDataStoreName, and the host name is passed along. The status is returned as it is,
        /// and exceptions are not caught here.
        /// </summary>
        public int CopyDatastoreFile(string strSrcFileName,
            string strDstFileName, string strVMFolderName, string strDataStoreName, string strDataCenterName,
            string strHostName)
        {
            int isSuccess = vmOperation.CopyDatastoreFile(strSrcFileName, strDstFileName, strVMFolderName, strDataStoreName,
                strDataCenterName, strHostName);
            return isSuccess;
        }

        /// <summary>
        /// Overload for copying between locations: source and destination each have their own
        /// folder and datastore within one datacenter.
        /// </summary>
        public int CopyDatastoreFile(string strSrcFileName, string strSrcVMFolderName, string strSrcDataStoreName,
            string strDstFileName, string strDstVMFolderName, string strDstDataStoreName, string strDataCenterName)
        {
            int isSuccess = vmOperation.CopyDatastoreFile(strSrcFileName, strSrcVMFolderName, strSrcDataStoreName, strDstFileName,
                strDstVMFolderName, strDstDataStoreName, strDataCenterName);
            return isSuccess;
        }
        /// <summary>
        /// Exceptions are logged at debug level and reported as 0; any other status passes through
        /// unchanged.
        /// </summary>
        public int DeleteDatastoreFile(string strFileName, string strVMFolderName, string strDataStoreName, string strDataCenterName)
        {
            string strFnName = "DeleteDatastoreFile";

            int isSuccess = 0;

            try
            {
                isSuccess = vmOperation.DeleteDatastoreFile(strFileName, strVMFolderName, strDataStoreName, strDataCenterName);
            }
            catch (Exception ex)
            {
                logger.Debug(strFnName, "Error:{0}", ex.GetType() + ex.ToString());
            }

            return isSuccess;

        }
        /// <summary>
        /// Same pattern as DeleteDatastoreFile, but exceptions are logged as errors; bDoNotFormPath
        /// is passed straight to the delegate.
        /// </summary>
        public int CheckDatastoreFile(string strFileName, string strVMFolderName, string strDataStoreName, string strDataCenterName, bool bDoNotFormPath)
        {
            string strFnName = "CheckDatastoreFile";

            int isSuccess = 0;

            try
            {
                isSuccess = vmOperation.CheckDatastoreFile(strFileName, strVMFolderName, strDataStoreName, strDataCenterName, bDoNotFormPath);
            }
            catch (Exception ex)
            {
                logger.Error(strFnName, "Error:{0}", ex.GetType() + ex.ToString());
            }

            return isSuccess;
        }

        /// <summary>
        /// Downloads through the HTTP client into localFile. True becomes 1, while false or an
        /// exception becomes 0, with nothing stored in lastErrorString.
        /// </summary>
        public int DownloadDatastoreFile(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName, string localFile)
        {
            string strFnName = "DownloadDatastoreFile";
            try
            {
                if (vmHttpClient.DownloadFile(strFileName, strVMFolderName, strDatastoreName, strDatacenterName, localFile))
                    return 1;
            }
            catch (Exception ex)
            {
                logger.Error(strFnName, "exception - {0}", ex.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Returns the download URL that the HTTP client builds, or "" when the client reports
        /// failure or throws.
        /// </summary>
        public string GetDownloadDatastoreFileUrl(string strFileName, string strVMFolderName, string strDatastoreName, string strDatacenterName)
        {
            string strFnName = "DownloadDatastoreFile";
            try
            {
                string strUrl;
                if (vmHttpClient.GetDownloadFileUrl(strFileName, strVMFolderName, strDatastoreName, strDatacenterName, out strUrl))
                    return strUrl;
            }
            catch (Exception ex)
            {
                logger.Error(strFnName, "exception - {0}", ex.ToString());
            }
            return "";
        }
        /// <summary>
        /// True only for a vCenter connection where "nUseHTTPTicket" is nonzero (it starts at 1)
        /// and the host's version is at least 550. Example: a host reporting 600 gives true, 500
        /// gives false, and an unknown host keeps version 0 and gives false.
        /// </summary>
        private bool CheckUseHttpTicket(string esxHostName)
        {
            if (!IsVCenterConnection())
                return false;
            int nUseHttpTicket = 1;
            CVPIWrapper cvpi = new CVPIWrapper();
            cvpi.getRegistryValue("nUseHTTPTicket", ref nUseHttpTicket, Int32.MinValue, Int32.MaxValue);
            if (nUseHttpTicket != 0)
            {
                int nHostVersion = 0;
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(esxHostName);
                if (hostMoref != null)
                    nHostVersion = vmUtils.GetHostVersion(hostMoref);
                if (nHostVersion >= 550)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Checks the single privilege Host.Config.SystemManagement on the named host; an unknown
        /// host or an exception gives false.
        /// </summary>
        public bool CheckDownloadFromHostPrivilege(string strHostName)
        {
            string strFnName = "CheckDownloadFromHostPrivilege";
            try
            {
                ManagedObjectReference hostMoref = vmUtils.GetHostMoref(strHostName);
                if (hostMoref == null)
                {
                    logger.Error(strFnName, "Could not find host {0}", strHostName);
                    return false;
                }
                string[] privs = { "Host.Config.SystemManagement" };
                return CheckPrivilegesOnObject(hostMoref, privs);
            }
            catch (Exception ex)
            {
                logger.Error(strFnName, "Exception - {0}", ex.ToString());
                return false;
            }
        }
    }
}
