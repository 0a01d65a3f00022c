/*
 * Manages I/O filters and VM storage policies on a cluster, plus two small host and VM helpers.
 * Filter work goes through the server's IoFilterManager. InstallIOFilterVIB and
 * UninstallIOFilterVIB read the filter's state with GetIOFilterStatusInfo, which fills in issues
 * through QueryIOFilterIssues. If an earlier operation is still pending they run
 * ResolveIOFilterInstallIssues, then start the install, upgrade or uninstall task and wait for it.
 * Storage-policy methods first pass CheckPBMSupport, which caches privilege results under a lock.
 * They then use the PbmWrapper from GetPBMWrapper, which is created once and reconnected on every
 * call. Failures are reported as false, null or an empty string, and the text of a failed task is
 * copied into lastErrorString.
 */
namespace VISDKWrapper
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using Vim25Api;
    using System.IO;
    using CVVSWrapperLibManaged;
    using System.Web.Services;
    using System.Threading;
    using System.Security;
    using System.Security.Permissions;
    using System.Security.Authentication;


    using System.Web.Script.Serialization;

    using RestSharp;

    using System.Runtime.Serialization.Json;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    public partial class TalneRen
    {
        /// <summary>
        /// Resolves the host by name before asking vmOperation to remove the network, and copies
        /// vmOperation's error text into lastErrorString only when the removal itself fails.
        /// </summary>
        public bool RemoveVirtualNetwork(string networkName, string esxHostName)
        {
            Vim25Api.ManagedObjectReference hostMoref = vmUtils.GetHostMoref(esxHostName);
            if (hostMoref == null)
            {
                // An unknown host returns false and leaves lastErrorString as it was, so callers
                // cannot tell this case apart from a removal failure by that string alone.
                return false;
            }
            else if (!vmOperation.RemoveVirtualNetwork(hostMoref, networkName))
            {
                this.lastErrorString = vmOperation.GetLastErrorString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks the VM up by strMoRef, not by name; strVMName is only handed on to
        /// GetPerformanceCounters. Values from the first returned series are appended to metrics,
        /// which is never cleared, so reusing a list accumulates results across calls.
        /// </summary>
        public bool GetPerformanceValuesForVM(string strVMName, string strMoRef, wEAlarmCondition condition, int days, ref List<long> metrics)
        {
            Vim25Api.ManagedObjectReference vmMoref = vmUtils.GetMoref(strMoRef);
            if (vmMoref == null)
                return false;
            // A one-entry request map pairs the condition with the tuple (days, 0), and
            // GetPerformanceCounters reads it; a count of zero or less from that call is treated
            // as failure.
            Dictionary<wEAlarmCondition, Tuple<int, int>> test2 = new Dictionary<wEAlarmCondition, Tuple<int, int>>();
            Vim25Api.PerfEntityMetricBase perfEntityMetric = new Vim25Api.PerfEntityMetricBase();
            test2.Add(condition, Tuple.Create<int, int>(days, 0));
            if (GetPerformanceCounters(vmMoref, strVMName, test2, ref perfEntityMetric) <= 0)
                return false;

            // If no metric or no series came back, the method still returns true with metrics
            // unchanged; only the first series is ever read.
            if (perfEntityMetric != null && ((Vim25Api.PerfEntityMetric)(perfEntityMetric)).value != null && ((Vim25Api.PerfEntityMetric)(perfEntityMetric)).value[0] != null)
            {
                // Only an integer series is accepted; a series of any other type makes the method
                // return false.
                Vim25Api.PerfMetricIntSeries result = ((Vim25Api.PerfEntityMetric)(perfEntityMetric)).value[0] as Vim25Api.PerfMetricIntSeries;
                if (result == null)
                    return false;

                foreach (long r in result.value)
                    metrics.Add(r);
            }
            return true;
        }


        /// <summary>
        /// Returns one VM entry per distinct VM that has a disk using the named filter on the
        /// cluster. It returns null when the cluster, the filter status or the disk query fails,
        /// and an empty list when no disks use the filter.
        /// </summary>
        public List<SVMInfoLib> GetIOFilterAttachedVMList(string strClusterMoref, string strIoFilterName)
        {
            const string strCurrentMethod = "GetIOFilterAttachedVMList";

            Vim25Api.ManagedObjectReference clusterMoRef = vmUtils.GetMoref(strClusterMoref);
            if (clusterMoRef == null)
            {
                logger.error("Failed to install IO filter, Error:[Failed to get the moref for {0}]", strClusterMoref);
                return null;
            }

            SIOFilterResultLib sIoFilterStatus;
            // The filter id passed to the disk query comes from this status lookup, matched by
            // filter name.
            bool ret = GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, "", out sIoFilterStatus);
            if (!ret)
            {
                logger.error("Failed to fetch IO filters info");
                return null;
            }

            try
            {
                List<SVMInfoLib> attachedVMs = new List<SVMInfoLib>();
                // Keyed by the VM moref value so a VM with several filtered disks is listed once;
                // disks on vm-12, vm-12 and vm-40 give two entries, in first-seen order.
                Dictionary<string, SVMInfoLib> attachedVMSet = new Dictionary<string, SVMInfoLib>();
                VirtualDiskId[] disks = _connection.Service.QueryDisksUsingFilter(_connection.ServiceContent.ioFilterManager, sIoFilterStatus.strId, clusterMoRef);
                if (disks != null && disks.Length > 0)
                {
                    foreach (VirtualDiskId disk in disks)
                    {
                        if (!attachedVMSet.ContainsKey(disk.vm.Value))
                        {
                            SVMInfoLib vmInfo = new SVMInfoLib();
                            vmInfo = _GetVMInfoFromVMMoref(disk.vm, 0ul, 0);
                            attachedVMs.Add(vmInfo);
                            attachedVMSet.Add(disk.vm.Value, vmInfo);
                        }
                    }
                }
                return attachedVMs;

            }
            catch (Exception ex)
            {
                // Any exception from the disk query or from building VM info yields null, the same
                // result as the setup failures above.
                logger.Error(strCurrentMethod, "Failed to determine disks that have filter attached, Exception:[{0}] ", ex.ToString());
                return null;
            }
        }





        /// <summary>
        /// Installs or upgrades a filter on a cluster. It checks the cluster and its hosts, reads
        /// the filter's state, and resolves any pending operation before re-reading that state. It
        /// then upgrades when the requested version is newer, or installs when the filter is not in
        /// an installed state, and finally logs per-host status. Every failing step returns false.
        /// </summary>
        public bool InstallIOFilterVIB(string strClusterMoref, string strIoFilterName, string strVibUrl)
        {
            const string strCurrentMethod = "InstallIOFilterVIB";

            Vim25Api.ManagedObjectReference clusterMoRef = vmUtils.GetMoref(strClusterMoref);
            if (clusterMoRef == null)
            {
                logger.error("Failed to install IO filter, Error:[Failed to get the clustermoref for {0}]", strClusterMoref);
                return false;
            }
            // The cluster name is used only in log messages.
            string strClusterName = (string)_GetPropFromMoref(clusterMoRef, "name");
            string strHostVersion = "";

            //
            // Determine the host type 
            // 
            Vim25Api.ManagedObjectReference[] hostList = (Vim25Api.ManagedObjectReference[])_GetPropFromMoref(clusterMoRef, "host");
            // A cluster with no hosts cannot be installed to and fails here.
            if ((hostList == null) || (hostList.Length == 0))
            {
                logger.error("Failed to install IO filter, Err:[No host found to be associated with cluster: {0}]", strClusterName);
                return false;
            }
            // use first host as reference to determine host version. All host must have same version 
            foreach (Vim25Api.ManagedObjectReference hostMoref in hostList)
            {
                // Only the first host is read, since the loop breaks after one pass; the first
                // three characters of its version are kept, so "6.7.0" gives "6.7".
                strHostVersion = _GetHostInfoFromHostMoref(hostMoref, 9007199254740992ul, 0).version.Substring(0, 3);
                break;
            }
            if (string.IsNullOrEmpty(strHostVersion))
            {
                logger.error("Failed to determine host version from a cluster: {0}", strClusterName);
                return false;
            }

            //
            // Get the status of given IO Filter. 
            // 
            SIOFilterResultLib sIoFilterStatus;
            // A filter that is not listed on the cluster still returns true here, with state
            // Unknown, which sends the method to the install branch below.
            bool ret = GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, "", out sIoFilterStatus);
            if (!ret)
            {
                logger.error("Failed to get IO filter {0} status info", strIoFilterName);
                return ret;
            }

            const string strOfflineBundleSubPath = "/offline-bundle.zip";
            // The last path segment is taken before the bundle suffix is appended. For a URL
            // ending in "/vibs/1.2.3" the filename is "1.2.3" and the URL becomes
            // ".../vibs/1.2.3/offline-bundle.zip"; the reverse order would yield
            // "offline-bundle.zip" as the version text.
            string strVibUrlFilename = strVibUrl.Substring(strVibUrl.LastIndexOf('/') + 1);
            strVibUrl += strOfflineBundleSubPath;

            logger.error("IO Filter: {0} VibUrl: {1}", strIoFilterName, strVibUrl);
            // GetIOFilterStatusInfo maps the Install and Upgrade operation types both to Install,
            // so a filter in the Install state also passes through resolution before any version
            // comparison.
            if (sIoFilterStatus.eFilterState == EIOFilterState.Install || sIoFilterStatus.eFilterState == EIOFilterState.Uninstall)
            {
                //
                // Some operation on filter is not complete, try resolving issues. 
                // 
                logger.error("Calling ResolveIssues for IOFilter: {0}, state {1} ", strIoFilterName, sIoFilterStatus.eFilterState);

                // If resolution fails, per-host errors are logged and nothing is installed or
                // upgraded.
                if (!ResolveIOFilterInstallIssues(clusterMoRef, sIoFilterStatus.strId))
                {
                    LogIOFilterStatus(strClusterMoref, strIoFilterName);
                    return false;
                }

                // Status is read again so the branch below acts on the state left after
                // resolution, not on the state that was read before it.
                if (!GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, "", out sIoFilterStatus))
                {
                    logger.error("Failed to get IO filter {0} status info", strIoFilterName);
                    return false;
                }
            }
            //
            // Now that no pending operation is in progress, do upgrade or install based on install state. 
            //
            if (sIoFilterStatus.eFilterState == EIOFilterState.Install)
            {
                //
                // Filter is in installed state. Upgrade it if the requested version is newer.
                //
                try
                {
                    // The filename must parse as a Version such as "1.2.3"; any other text throws
                    // and returns false. strVersion is the filter version cut at its first '-', so
                    // "1.2.3-100" becomes "1.2.3". Requesting "1.3.0" over "1.2.3" compares as 1
                    // and upgrades.
                    Version newVIBVersion = new Version(strVibUrlFilename);
                    Version currInstalledVersion = new Version(sIoFilterStatus.strVersion);
                    int ret1 = newVIBVersion.CompareTo(currInstalledVersion);
                    if (ret1 > 0)
                    {
                        logger.error("Triggering upgrade of {0} from {1} to {2} ", strIoFilterName, sIoFilterStatus.strVersion, newVIBVersion);
                        // ret takes the upgrade result, replacing the true left by the status
                        // lookup.
                        ret = UpgradeIOFilter(clusterMoRef, sIoFilterStatus.strId, strVibUrl);
                    }
                    else
                    {
                        // An equal or older requested version starts no upgrade, and ret stays
                        // true from the status lookup, so the call counts as success.
                        logger.error("IO filter {0} version {1} is installed, requested to install version {2}", strIoFilterName, sIoFilterStatus.strVersion, newVIBVersion);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(strCurrentMethod, "Failed to upgrade driver:[{0}], Error:[{1}] ", strIoFilterName, ex.ToString());
                    return false;
                }
            }
            else
            {
                logger.debug("Installing IO filter {0}", strIoFilterName);
                // Reached for Unknown (not listed) and for any state other than Install left after
                // resolution; the task targets the cluster with the bundle URL.
                Vim25Api.ManagedObjectReference taskMoref = _connection.Service.InstallIoFilter_Task(_connection.ServiceContent.ioFilterManager, strVibUrl, clusterMoRef);
                string strTaskResult = vmUtils.WaitForTask(taskMoref);
                // WaitForTask returns a string, and only an exact "success" counts; any other text
                // is kept in lastErrorString.
                if (strTaskResult.Equals("success"))
                {
                    ret = true;
                    logger.debug("Successfully installed IO filter {0} on cluster {1}", strIoFilterName, strClusterName);
                }
                else
                {
                    ret = false;
                    lastErrorString = (string)strTaskResult.Clone();
                    logger.error("Failed to install IO filter {0} on cluster {1}, Error:[{2}]", strVibUrl, strClusterName, strTaskResult);
                }
            }

            // Per-host status is logged after install, upgrade or no-op alike, whatever ret holds.
            LogIOFilterStatus(strClusterMoref, strIoFilterName);
            return ret;
        }

        /// <summary>
        /// Reads the filter status again and logs it. The lookup's return value is ignored, but the
        /// out value always starts with an empty host list, so the loop still runs safely after a
        /// failed lookup. hostStatusList is filled only when issues were reported, so every listed
        /// host has issues.
        /// </summary>
        public void LogIOFilterStatus(string strClusterMoref, string strIoFilterName)
        {
            SIOFilterResultLib sIoFilterStatus;
            GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, "", out sIoFilterStatus);

            if (sIoFilterStatus.eFilterInstallStatus != EIOFilterInstallStatus.IO_FILTER_ERR_SUCCESS)
                logger.error("IO Filter name [{0}], status [{1}]", strIoFilterName, sIoFilterStatus.eFilterInstallStatus);
            foreach (SIOFilterHostResultLib hostStatus in sIoFilterStatus.hostStatusList)
            {
                logger.error("Errors on host:[{0}]", hostStatus.host);
                foreach (string str in hostStatus.errStrList)
                {
                    logger.error("{0}", str);
                }
            }
        }

        /// <summary>
        /// Removes a filter from a cluster. A filter missing from the cluster list returns true,
        /// because ret still holds the successful lookup result. A pending uninstall is resolved
        /// instead of starting a new task, and status is logged at the end.
        /// </summary>
        public bool UninstallIOFilterVIB(string strClusterMoref, string strIoFilterName)
        {
            Vim25Api.ManagedObjectReference clusterMoRef = vmUtils.GetMoref(strClusterMoref);
            if (clusterMoRef == null)
            {
                logger.error("Failed to uninstall IO filter, Error:[Failed to get the clustermoref for {0}]", strClusterMoref);
                return false;
            }
            string strClusterName = (string)_GetPropFromMoref(clusterMoRef, "name");

            SIOFilterResultLib sIoFilterStatus;
            bool ret = GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, "", out sIoFilterStatus);
            if (!ret)
            {
                logger.error("Failed to get IO filter {0} status info", strIoFilterName);
                return ret;
            }
            // Unknown means no filter with this name was found on the cluster, so there is nothing
            // to uninstall.
            if (sIoFilterStatus.eFilterState == EIOFilterState.Unknown)
            {
                logger.error("IO filter {0} not found in installed filters list", strIoFilterName);
                return ret;
            }

            if (sIoFilterStatus.eFilterState == EIOFilterState.Uninstall)
            {
                logger.error("Previous uninstall was not successful, calling ResolveIssues");
                // The resolution result becomes the return value; no new uninstall task is started
                // in this branch.
                ret = ResolveIOFilterInstallIssues(clusterMoRef, sIoFilterStatus.strId);
            }
            else
            {
                logger.debug("Uninstalling IO filter {0}", strIoFilterName);
                // The uninstall is addressed by the filter id from the status lookup, not by its
                // name.
                Vim25Api.ManagedObjectReference taskMoref = _connection.Service.UninstallIoFilter_Task(_connection.ServiceContent.ioFilterManager, sIoFilterStatus.strId, clusterMoRef);

                string strTaskResult = vmUtils.WaitForTask(taskMoref);
                if (strTaskResult.Equals("success"))
                {
                    ret = true;
                    logger.debug("Successfully uninstalled IO filter {0} from cluster {1}", sIoFilterStatus.strId, strClusterName);
                }
                else
                {
                    ret = false;
                    lastErrorString = (string)strTaskResult.Clone();
                    logger.error("Failed to uninstall IO filter {0} from cluster {1}, Error:[{2}]", sIoFilterStatus.strId, strClusterName, lastErrorString);
                }
            }

            LogIOFilterStatus(strClusterMoref, strIoFilterName);
            return ret;
        }

        /// <summary>
        /// The storage policy is created only after the VIB install or upgrade succeeds.
        /// CreateVMStoragePolicy's result is ignored, so the return value reflects the VIB step
        /// alone.
        /// </summary>
        public bool InstallIOFilter(string strClusterMoref, string strIoFilterName, string strStoragePolicyName, string strCapabilityId, string strVibUrl)
        {
            bool ret = false;

            ret = InstallIOFilterVIB(strClusterMoref, strIoFilterName, strVibUrl);

            if (ret)
            {
                CreateVMStoragePolicy(strStoragePolicyName, strCapabilityId);
            }
            return ret;
        }

        /// <summary>
        /// The policy is deleted first and its result ignored; the return value is the VIB
        /// uninstall result.
        /// </summary>
        public bool UninstallIOFilter(string strClusterMoref, string strIoFilterName, string strStoragePolicyName)
        {
            DeleteVMStoragePolicy(strStoragePolicyName);

            return UninstallIOFilterVIB(strClusterMoref, strIoFilterName);
        }


        /// <summary>
        /// Public pass-through to GetIOFilterStatusInfo with identical arguments and result.
        /// </summary>
        public bool GetIOFilterStatus(string strClusterMoref, string strIoFilterName, string capabilityId, out SIOFilterResultLib sIoFilterStatus)
        {
            return GetIOFilterStatusInfo(strClusterMoref, strIoFilterName, capabilityId, out sIoFilterStatus);
        }


        /// <summary>
        /// Fills ioFilterInfo from the first cluster filter whose name matches case-insensitively,
        /// then adds issue details through QueryIOFilterIssues. It returns false for an unknown
        /// cluster, an unparsable version or an exception. When no filter matches, or the server
        /// returns no list, it returns true with state Unknown and no id.
        /// </summary>
        public bool GetIOFilterStatusInfo(string strClusterMoref, string ioFilterName, string capabilityId, out SIOFilterResultLib ioFilterInfo)
        {
            const string strCurrentMethod = "GetIOFilterStatusInfo";

            ioFilterInfo = new SIOFilterResultLib();
            ioFilterInfo.capabilityId = capabilityId;
            ioFilterInfo.hostStatusList = new List<SIOFilterHostResultLib>();
            // Defaults are set before any early return, so callers always receive a non-null host
            // list and a definite state.
            ioFilterInfo.eFilterState = EIOFilterState.Unknown;     // Indicate that we do not yet know the current state with controlled VM. 
            ioFilterInfo.eFilterInstallStatus = EIOFilterInstallStatus.IO_FILTER_ERR_SUCCESS;

            Vim25Api.ManagedObjectReference clusterMoRef = vmUtils.GetMoref(strClusterMoref);
            if (clusterMoRef == null)
            {
                logger.error("Failed to get IO filter id, Error:[Failed to get the clustermoref of {0}]", strClusterMoref);
                return false;
            }

            // First query the installed IO Filter
            Vim25Api.ClusterIoFilterInfo[] list = _connection.Service.QueryIoFilterInfo(_connection.ServiceContent.ioFilterManager, clusterMoRef);
            // A null filter list is treated as empty, which ends in the not-found result.
            foreach (Vim25Api.ClusterIoFilterInfo filter in list ?? new Vim25Api.ClusterIoFilterInfo[0])
            {
                try
                {
                    if (string.Compare(filter.name, ioFilterName, true) == 0)
                    {
                        ioFilterInfo.strId = filter.id;
                        ioFilterInfo.strName = filter.name;
                        // An operation type other than Install, Upgrade or Uninstall leaves the
                        // state Unknown even though the id and name are filled in.
                        if (string.Compare(filter.opType, "Install", true) == 0)
                            ioFilterInfo.eFilterState = EIOFilterState.Install;
                        else if (string.Compare(filter.opType, "Upgrade", true) == 0)
                            ioFilterInfo.eFilterState = EIOFilterState.Install;
                        else if (string.Compare(filter.opType, "Uninstall", true) == 0)
                            ioFilterInfo.eFilterState = EIOFilterState.Uninstall;

                        // For "1.2.3-100" the index is 5, giving "1.2.3"; a version with no '-'
                        // (index -1) or starting with one (index 0) is rejected. A null version
                        // throws and is caught below.
                        int idx = filter.version.IndexOf('-');
                        if (idx <= 0)
                        {
                            logger.Error(strCurrentMethod, "Failed to get ID of IO filter:[{0}], Error:[Couldn't parse the version: {1} info] ", ioFilterName, filter.version);
                            return false;
                        }

                        ioFilterInfo.strVersion = filter.version.Substring(0, idx);

                        // The loop ends at the first match; its result is whatever the issue query
                        // returns.
                        return QueryIOFilterIssues(clusterMoRef, ref ioFilterInfo);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(strCurrentMethod, "Failed to get ID of IO filter:[{0}], Exception:[{1}] ", ioFilterName, ex.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Marks the status UNKNOWN and clears the host list before querying, so a null result or
        /// an exception leaves UNKNOWN for callers. Reported host issues set HOST_ISSUES with one
        /// entry per host. Otherwise the status is SUCCESS, downgraded to
        /// CAPABILITY_IDS_UNAVAILABLE when a given capability id is missing from storage policies.
        /// </summary>
        public bool QueryIOFilterIssues(Vim25Api.ManagedObjectReference clusterMoRef, ref SIOFilterResultLib ioFilterInfo)
        {
            const string strCurrentMethod = "QueryIOFilterIssues";
            try
            {
                // Now that we have ID, query for config issues associated with current status of this ID. 
                // Use this ID to query further details from the system. 
                ioFilterInfo.eFilterInstallStatus = EIOFilterInstallStatus.IO_FILTER_ERR_UNKNOWN;
                // A fresh list keeps repeated calls on the same struct from accumulating entries.
                ioFilterInfo.hostStatusList = new List<SIOFilterHostResultLib>();

                IoFilterQueryIssueResult ioFilterQuery = _connection.Service.QueryIoFilterIssues(_connection.ServiceContent.ioFilterManager, ioFilterInfo.strId, clusterMoRef);

                if (ioFilterQuery == null)
                {
                    logger.error("Failed to query IO filter issues, Error:[Empty IoFilterQueryIssueResult returned]");
                    return false;
                }

                if (ioFilterQuery.hostIssue != null)
                {
                    ioFilterInfo.eFilterInstallStatus = EIOFilterInstallStatus.IO_FILTER_ERR_HOST_ISSUES;
                    foreach (IoFilterHostIssue hostIssue in ioFilterQuery.hostIssue)
                    {
                        SIOFilterHostResultLib hostStatus = new SIOFilterHostResultLib();
                        // Each host moref is turned into its name so log lines show readable
                        // hosts.
                        hostStatus.host = (string)_GetPropFromMoref(hostIssue.host, "name");
                        hostStatus.errStrList = new List<string>();
                        // Every message of every fault on the host is flattened into errStrList in
                        // order.
                        foreach (LocalizedMethodFault fault in hostIssue.issue)
                        {
                            foreach (LocalizableMessage msg in fault.fault.faultMessage)
                                hostStatus.errStrList.Add(msg.message);
                        }
                        ioFilterInfo.hostStatusList.Add(hostStatus);
                    }
                }
                else
                {
                    ioFilterInfo.eFilterInstallStatus = EIOFilterInstallStatus.IO_FILTER_ERR_SUCCESS;
                    // The capability check calls GetPBMWrapper, which reconnects; a failed connect
                    // only sets lastErrorString, and the check itself is left to the wrapper.
                    if (!string.IsNullOrEmpty(ioFilterInfo.capabilityId))
                    {
                        // If capability ID is cached, verify if this CapablityID is still available in the system.
                        if (!GetPBMWrapper().DoesStoragePolicyCapabilityExists(ioFilterInfo.capabilityId))
                            ioFilterInfo.eFilterInstallStatus = EIOFilterInstallStatus.IO_FILTER_ERR_CAPABILITY_IDS_UNAVAILABLE;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(strCurrentMethod, "Failed to query status of filter:{0} id:{1}, Exception:{2} ", ioFilterInfo.strName, ioFilterInfo.strId, ex.ToString());
                return false;
            }

        }


        /// <summary>
        /// Starts an upgrade task for the filter id with the new bundle URL and waits; only an
        /// exact "success" result returns true, and any other result text is stored in
        /// lastErrorString.
        /// </summary>
        public bool UpgradeIOFilter(Vim25Api.ManagedObjectReference clusterMoRef, string strIoFilterId, string vibUrl)
        {
            Vim25Api.ManagedObjectReference taskMoref = _connection.Service.UpgradeIoFilter_Task(_connection.ServiceContent.ioFilterManager, strIoFilterId, clusterMoRef, (string)vibUrl.Clone());
            string strTaskResult = vmUtils.WaitForTask(taskMoref);
            if (strTaskResult.Equals("success"))
            {
                logger.debug("Successfully upgraded IO filter.");
                return true;
            }
            else
            {
                lastErrorString = strTaskResult;
                logger.error("Failed to upgraded IO filter {0}, error {1}", strIoFilterId, strTaskResult);
                return false;
            }
        }
        /// <summary>
        /// Asks the server to resolve installation errors for the filter on the cluster and waits;
        /// the success rule and error handling are the same as for the upgrade.
        /// </summary>
        public bool ResolveIOFilterInstallIssues(Vim25Api.ManagedObjectReference clusterMoRef, string strIoFilterId)
        {
            Vim25Api.ManagedObjectReference taskMoref = _connection.Service.ResolveInstallationErrorsOnCluster_Task(_connection.ServiceContent.ioFilterManager, strIoFilterId, clusterMoRef);
            string strTaskResult = vmUtils.WaitForTask(taskMoref);
            if (strTaskResult.Equals("success"))
            {
                logger.debug("Successfully resolved IO filter {0} config issues", strIoFilterId);
                return true;
            }
            else
            {
                lastErrorString = (string)strTaskResult.Clone();
                logger.error("Failed to resolve IO filter {0} install issues from cluster Error {1}", strIoFilterId, strTaskResult);
                return false;
            }
        }

        /// <summary>
        /// Returns PBM wrapper, if the wrapper is not already initialized, it will create
        /// the wrapper instance.
        /// </summary>
        /// <returns>Returns the PBM Wrapper</returns>
        private PbmWrapper GetPBMWrapper()
        {
            // Created lazily once; later calls reuse the same instance.
            if (this.m_pbmWrapper == null)
                this.m_pbmWrapper = new PbmWrapper(this.logger, this._connection);
            // Connect is attempted on every call, not only at creation. A failure is logged and
            // recorded, but the wrapper is still returned, so callers receive an object and not
            // null.
            if (!this.m_pbmWrapper.Connect())
            {
                this.lastErrorString = "Failed to connect to PBM wrapper";
                this.logger.error("Failed to connect PBM wrapper");
            }
            return this.m_pbmWrapper;
        }

        /// <summary>
        /// Return true if this ESX release supports PBM storage apis
        /// </summary>
        /// <returns></returns>
        private bool CheckPBMSupport(bool checkForUpdatePermission = false)
        {
            try
            {
                // If PBM is not supported on version, skip permission checks.
                if (this.vmUtils._mconnection.GetConnectionVersion() < 600)
                    return false;

                // The lock lets only one thread query and store the privileges. If
                // CheckPrivilegesOnObject throws, c_pbmPermissionsValid stays false, so the next
                // call queries again.
                lock (c_pbmPermissionsValidLock )
                {
                    if (c_pbmPermissionsValid == false)
                    {
                        // Once c_pbmPermissionsValid is true, later calls reuse these two results
                        // without asking the server.
                        c_pbmViewPermission = CheckPrivilegesOnObject(_connection.ServiceContent.rootFolder, new string[] { "StorageProfile.View" });
                        c_pbmUpdatePermission = CheckPrivilegesOnObject(_connection.ServiceContent.rootFolder, new string[] { "StorageProfile.Update"});
                        c_pbmPermissionsValid = true;
                    }
                }
                // With checkForUpdatePermission set, both privileges are required; otherwise view
                // alone is enough.
                if (checkForUpdatePermission == true)    // Check for Update implies permissions to view profiles are available. 
                    return c_pbmUpdatePermission == true && c_pbmViewPermission == true;

                if (c_pbmViewPermission == true)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                logger.error("Exception - {0}", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Creates VM Storage Policy for IOFilter intergration. 
        /// </summary>
        /// <param name="storagePolicyName">Storage policy Name</param>
        /// <param name="capability">Capability Id</param>
        /// <returns>Id of the created profile, or an empty string</returns>
        public string CreateVMStoragePolicy(string storagePolicyName, string capability)
        {
            int TryCount = 3;
            do
            {
                Thread.Sleep(10000);
                string profileId = GetPBMWrapper().CreateProfile(storagePolicyName, capability);
                if (!string.IsNullOrEmpty(profileId))
                {
                    logger.debug("Successfully created VM Storage Policy {0} Capability Id {1} ", storagePolicyName, capability);
                    return profileId;
                }

                TryCount--;
            } while (TryCount > 0);
            logger.debug("Failed to create VM Storage Policy {0} Capability Id {1} ", storagePolicyName, capability);
            return "";
        }

        /// <summary>
        /// Deleted a storage policy in the system
        /// </summary>
        /// <param name="storagePolicyName">Storage policy Name</param>
        /// <returns>true or false</returns>
        public bool DeleteVMStoragePolicy(string storagePolicyName)
        {
            // One attempt only, with no CheckPBMSupport gate, so a missing privilege surfaces as a
            // failed delete.
            if (GetPBMWrapper().DeleteProfile(storagePolicyName) == false)
            {
                logger.debug("Failed to Delete {0} storage policy", storagePolicyName);
                return false;
            }

            logger.debug("Deleted {0} storage policy", storagePolicyName);
            return true;
        }

        /// <summary>
        /// Get the VM Storage policy for a VM
        /// </summary>
        /// <param name="vmMoref">Moref of VM</param>
        /// <param name="storagePolicyId">Storage Policy MoRef</param>
        /// <param name="storagePolicyName">Storage Policy Name</param>
        /// <returns>true or false</returns>
        public bool GetVMStoragePolicyForVM(Vim25Api.ManagedObjectReference vmMoref, out string storagePolicyId, out string storagePolicyName)
        {
            storagePolicyId = "";
            storagePolicyName = "";
            try
            {
                if (CheckPBMSupport() == false)
                    return false;

                storagePolicyId = GetPBMWrapper().FindProfileForVirtualMachine(_connection.ServiceContent.about.instanceUuid, vmMoref.Value);
                if (string.IsNullOrEmpty(storagePolicyId))
                    return false;

                storagePolicyName = GetPBMWrapper().GetProfileName(storagePolicyId);
                return true;
            }
            catch (Exception ex)
            {
                logger.error("exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Get the VM Storage policy for a Virtual disk.
        /// </summary>
        /// <param name="vmMoref">Moref of VM</param>
        /// <param name="diskKey">Unique key of a VM disk</param>
        /// <param name="storagePolicyId">Storage Policy MoRef</param>
        /// <param name="storagePolicyName">Storage Policy Name</param>
        /// <returns>true or false</returns>
        public bool GetVMStoragePolicyForVMDisk(Vim25Api.ManagedObjectReference vmMoref, int diskKey, out string storagePolicyId, out string storagePolicyName)
        {
            storagePolicyId = "";
            storagePolicyName = "";
            try
            {
                if (CheckPBMSupport() == false)
                    return false;

                storagePolicyId = GetPBMWrapper().FindProfileForVirtualDisk(_connection.ServiceContent.about.instanceUuid, vmMoref.Value, diskKey);
                if (string.IsNullOrEmpty(storagePolicyId))
                    return false;

                storagePolicyName = GetPBMWrapper().GetProfileName(storagePolicyId);
                return true;
            }
            catch (Exception ex)
            {
                logger.error("exception - {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Get the VM Storage policy for a VM and its disks.
        /// </summary>
        /// <param name="vmName">Name of VM</param>
        /// <param name="vmGuid">VM Instance UUID</param>
        /// <param name="vmStoragePolicyName">Storage policy name for VM</param>
        /// <param name="vmStoragePolicyId">Storage policy Id for VM</param>
        /// <param name="diskList">List of disks</param>
        /// <returns></returns>
        public bool GetVMStoragePolicies(string vmName, string vmGuid, out string vmStoragePolicyName, out string vmStoragePolicyId, ref List<SDiskLib> diskList)
        {
            vmStoragePolicyName = "";
            vmStoragePolicyId = "";

            if (CheckPBMSupport() == false)
                return false;

            if (GetPBMWrapper() == null)
            {
                logger.error("PBM Wrapper is invalid");
                return false;
            }

            Vim25Api.ManagedObjectReference vmMoref = vmUtils._GetMorefFromVMName(vmName, vmGuid);
            if (vmMoref == null)
            {
                logger.error("Failed to get moref for vm {0}", vmName);
                return false;
            }

            //
            // Get VM storage policy
            //
            GetVMStoragePolicyForVM(vmMoref, out vmStoragePolicyId, out vmStoragePolicyName);

            //
            // Get storage policy for each disk 
            //
            List<SDiskLib> tmpDiskList = new List<SDiskLib>();
            foreach (SDiskLib d in diskList)
            {
                // Each entry is copied into a local before its policy fields are filled as out
                // arguments, and the rebuilt list then replaces the caller's list.
                SDiskLib tmpD = d;
                GetVMStoragePolicyForVMDisk(vmMoref, tmpD.nDeviceKey, out tmpD.vmStoragePolicyId, out tmpD.vmStoragePolicyName);
                tmpDiskList.Add(tmpD);
            }
            diskList = tmpDiskList;
            return true;
        }

        /// <summary>
        /// Look up datastores that are compatible with specified VM Storage policy 
        /// </summary>
        /// <param name="storagePolicyMoref">Storage policy moref</param>
        /// <param name="dsList">Datastores to be searched</param>
        /// <returns>List of compatible datastores</returns>
        public List<SDatastoreInfoLib> GetCompatibleDatastoresForStoragePolicy(string storagePolicyMoref, List<string> dsList)
        {
            try
            {
                if (CheckPBMSupport() == false)
                    return null;

                if (GetPBMWrapper() == null)
                {
                    logger.error("PBM Wrapper is invalid");
                    return null;
                }

                if (dsList == null || dsList.Count <= 0)
                {
                    logger.error("Datastore list is either empty or null");
                    return null;
                }

                List<string> strCompatibleDSList = GetPBMWrapper().GetCompatibleDatastores(storagePolicyMoref, dsList);
                if (strCompatibleDSList == null)
                {
                    logger.error("Failed to get compatible datastore list for storage policy");
                    return null;
                }

                List<SDatastoreInfoLib> compatibleDSList = new List<SDatastoreInfoLib>();
                foreach (string strDS in strCompatibleDSList)
                {
                    // Each returned id is wrapped as a moref of type "Datastore" before its info
                    // is read.
                    Vim25Api.ManagedObjectReference DSMoref = vmUtils.CreateMoref(strDS, "Datastore");
                    SDatastoreInfoLib dsInfo = datastore._GetDSInfoFromDSMoref(DSMoref, null);
                    // Datastores whose info comes back with an empty name are left out of the
                    // result.
                    if (dsInfo.strDataStoreName.Length > 0)
                        compatibleDSList.Add(dsInfo);
                }
                return compatibleDSList;
            }
            catch (Exception ex)
            {
                logger.error("exception - {0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Attaches VM Storage policy to VM and its disks.
        /// If VM Storage policy (or moref) info is not available with disks, it will fetch from provided vmStoragePolicyName. 
        /// </summary>
        /// <param name="vmName">VM Name</param>
        /// <param name="vmGuid">VM Instance UUID</param>
        /// <param name="vmStoragePolicyName">Storage policy name for VM</param>
        /// <param name="vmStoragePolicyId">Storage policy Id for VM</param>
        /// <param name="diskList">List of disks</param>
        /// <returns>True or false</returns>
        public bool AttachVMStoragePolicyToVMAndDisks(string vmName, string vmGuid, string vmStoragePolicyName, string vmStoragePolicyId, List<SDiskLib> diskList)
        {
            if (this.CheckPBMSupport(true) == false)
                return false;

            // A given id wins over a name; the name is looked up only when the id is empty.
            if (string.IsNullOrEmpty(vmStoragePolicyId) == true && string.IsNullOrEmpty(vmStoragePolicyName) == false)
            {
                vmStoragePolicyId = this.GetPBMWrapper().FindProfileByName(vmStoragePolicyName);
                if (string.IsNullOrEmpty(vmStoragePolicyId))
                {
                    this.logger.error("Couldn't find storage policy id for {0} ", vmStoragePolicyName);
                    return false;
                }
            }

            Vim25Api.ManagedObjectReference vmMoref = this.vmUtils._GetMorefFromVMName(vmName, vmGuid);
            if (vmMoref == null)
            {
                this.logger.error("Couldn't fetch moref of VM {0} ", vmGuid);
                return false;
            }

            Vim25Api.VirtualMachineConfigInfo vmConfig = new VirtualMachineConfigInfo();
            if (!this.vmUtils.GetVMConfig(vmMoref, ref vmConfig) || vmConfig == null)
            {
                this.logger.error("Couldn't fetch config of VM {0} ", vmGuid);
                return false;
            }

            List<VirtualDeviceConfigSpec> deviceConfigSpecList = new List<VirtualDeviceConfigSpec>();

            foreach (SDiskLib disk in diskList)
            {
                string diskStoragePolicyId = disk.vmStoragePolicyId;
                // Unlike the VM-level lookup, a failed disk name lookup does not abort; the empty
                // id causes the disk to be skipped below.
                if (string.IsNullOrEmpty(disk.vmStoragePolicyId) == true && string.IsNullOrEmpty(disk.vmStoragePolicyName) == false)
                {
                    diskStoragePolicyId = this.GetPBMWrapper().FindProfileByName(disk.vmStoragePolicyName);
                    if (string.IsNullOrEmpty(diskStoragePolicyId))
                    {
                        this.logger.error("Couldn't find storage policy id for {0} ", disk.vmStoragePolicyName);
                    }
                }

                if (string.IsNullOrEmpty(diskStoragePolicyId))
                    continue;

                Vim25Api.VirtualDisk virtualDisk = null;
                // Only VirtualDisk devices are compared, by device key, against the disk's
                // nDeviceKey.
                foreach (Vim25Api.VirtualDevice vd in vmConfig.hardware.device)
                {
                    if (vd is Vim25Api.VirtualDisk)
                    {
                        if (vd.key == disk.nDeviceKey)
                        {
                            virtualDisk = vd as Vim25Api.VirtualDisk;
                            break;
                        }
                    }
                }
                if (virtualDisk == null)
                {
                    this.logger.error("Couldn't find virtual device {0} to attach storage policy {1} ", disk.nDeviceKey, diskStoragePolicyId);
                    continue;
                }

                VirtualMachineDefinedProfileSpec diskDefinedProfileSpec = new VirtualMachineDefinedProfileSpec();
                diskDefinedProfileSpec.profileId = diskStoragePolicyId;
                VirtualDeviceConfigSpec diskDeviceConfigSpec = new VirtualDeviceConfigSpec();
                // An edit of the existing device object, so only the attached profile changes on
                // that disk.
                diskDeviceConfigSpec.operation = VirtualDeviceConfigSpecOperation.edit;
                diskDeviceConfigSpec.operationSpecified = true;
                diskDeviceConfigSpec.profile = new VirtualMachineProfileSpec[] { diskDefinedProfileSpec };
                diskDeviceConfigSpec.device = virtualDisk;
                deviceConfigSpecList.Add(diskDeviceConfigSpec);
            }

            VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();
            vmConfigSpec.deviceChange = deviceConfigSpecList.ToArray();

            VirtualMachineDefinedProfileSpec vmDefinedProfileSpec = new VirtualMachineDefinedProfileSpec();
            vmDefinedProfileSpec.profileId = vmStoragePolicyId;
            vmConfigSpec.vmProfile = new VirtualMachineProfileSpec[] { vmDefinedProfileSpec };

            // result true means another attempt is needed; the one-minute sleep runs only before a
            // retry. If all three attempts fail, currentTry reaches 3, the loop exits and false is
            // returned; any success sets result false and exits at once.
            const int retryCount = 3;
            int currentTry = 0;
            TimeSpan defaultDelay = TimeSpan.FromMinutes(1);
            bool result = false;

            do
            {
                if (result == true)
                    Thread.Sleep(defaultDelay);

                currentTry++;

                Vim25Api.ManagedObjectReference task = _connection.Service.ReconfigVM_Task(vmMoref, vmConfigSpec);
                // Cached profiles are cleared after every submission, even a failed one, so later
                // lookups reread from the storage-policy service.
                this.GetPBMWrapper().ClearCachedProfiles();
                if (task == null)
                {
                    this.logger.error("Failed to start ReconfigureVM task to attach storage policy [{0}] to VM [{1}]", vmStoragePolicyName, vmName);
                    result = true;   // retry for transient failures.
                    continue;
                }

                TaskInfo taskInfo = this.vmUtils.WaitForTaskInfo(task);
                if (taskInfo == null)
                {
                    this.logger.error("Failed to start ReconfigureVM task to attach storage policy [{0}] to VM [{1}]", vmStoragePolicyName, vmName);
                    result = true;   // retry for transient failures.
                    continue;
                }
                else if (taskInfo.state != TaskInfoState.success)
                {
                    this.logger.error("ReconfigureVM task failed to attach storage policy [{0}] to VM [{1}] - {2}", vmStoragePolicyName, vmName, taskInfo.error.localizedMessage);
                    // lastErrorString holds the message from the most recent failed attempt.
                    this.lastErrorString = taskInfo.error.localizedMessage;
                    result = true;   // retry for transient failures.
                    continue;
                }

                result = false; // success

            } while (retryCount > currentTry && result == true);

            // Inverted because result true here means the final attempt still needed a retry.
            return !result;
        }
    };
};
