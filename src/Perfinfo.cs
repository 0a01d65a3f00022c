using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using Vim25Api;
using CVVSWrapperLibManaged;


namespace VISDKWrapper
{
    /// <summary>
    /// Describes one counter this class needs, keyed by group, name and rollup type.
    /// m_nCounterIdServer starts at -1 and keeps that value until the server's counter list
    /// supplies a match.
    /// </summary>
    struct SPerfCounterInfo
    {
        public SPerfCounterInfo(string strGroupInfo, string strNameInfo, string strRollType,
            string strUnitInfo, int nCounterIdInternal, int nCounterIdServer)
        {
            m_strGroupInfo = strGroupInfo;
            m_strNameInfo = strNameInfo;
            m_strRollType = strRollType;
            m_strUnitInfo = strUnitInfo;
            // The internal id is this class's own numbering. Callers such as GetPerformanceCounter
            // use it and convert it to the server id before any query.
            m_nCounterIdInternal = nCounterIdInternal;
            m_nCounterIdServer = nCounterIdServer;
        }

        public String m_strGroupInfo;
        public String m_strNameInfo;
        public String m_strRollType;
        public String m_strUnitInfo;
        public int m_nCounterIdInternal;
        public int m_nCounterIdServer;
    }

    /// <summary>
    /// A class that encapsulate the performance info from a VI Sdk server.
    /// It provides a wrapper to the PerformanceManager managed Object on the server.
    /// </summary>
    public class CPerfInfo
    {
        /// <summary>
        /// Unused in the code shown here. GetPerformanceCounter passes -1 as the period instead.
        /// </summary>
        const int defaultPeriod = 15; // default is every 15 minutes
        // 3600 (1hr) = 5 min reading rates. 5hrs gives 60
        const int defaultInterval = 300;
        SvcConnection m_connection;

        public VMUtils m_vmUtils;
        private EvDebugWrapper m_logger;
        private int m_nRefreshRate;
        private bool m_bRefreshRateGot;
        private String m_strFocus;
        private DateTime m_cachedTime;
        /// <summary>
        /// Written only by composite queries, and together with m_cachedTime. Nothing shown here
        /// reads it back.
        /// </summary>
        private PerfEntityMetricBase[] m_cachedPerfMetrics = null;

        /// <summary>
        /// Structure containing all the data needed to get the relevant counters
        /// from server.
        /// </summary>
        private SPerfCounterInfo[] m_perfCounterInfoArr = new SPerfCounterInfo[] {
            new SPerfCounterInfo("cpu", "usagemhz", "average", "", 2, -1 ),
            new SPerfCounterInfo("cpu", "usage", "average", "",1,-1),
            new SPerfCounterInfo("mem", "usage", "average","",60,-1),
            new SPerfCounterInfo("mem", "swaptarget", "average","",61,-1),
            new SPerfCounterInfo("mem", "swapin", "average","",62,-1),
            new SPerfCounterInfo("mem", "swapout", "average","",63,-1),
            new SPerfCounterInfo("disk", "usage", "average","",20,-1),
            new SPerfCounterInfo("disk", "write", "average","",21,-1),
            new SPerfCounterInfo("disk", "read", "average","",22,-1),
            new SPerfCounterInfo("net", "usage", "average","",40,-1)
        };

        /// <summary>
        /// This function will create a new instance of the class, with a live connection
        /// to the service through an SvcConnection interface.
        /// </summary>
        /// <param name="connection">A connection to the VIServer</param>

        public CPerfInfo(SvcConnection connection, String strFocus, EvDebugWrapper logger)
        {
            m_connection = connection;
            m_vmUtils = new VMUtils(m_connection, logger);

            // This is a fallback refresh rate. It is used for real-time queries until
            // QueryPerfProviderSummary supplies the server's value.
            m_nRefreshRate = 20;
            m_bRefreshRateGot = false;
            m_logger = logger;
            m_strFocus = strFocus;
        }

        public void checkConnection(SvcConnection connection)
        {
            // The connection is swapped only when the current one has dropped. A live connection
            // is kept even if a different one is passed in.
            if (!m_connection.isConnected())
                m_connection = connection;
        }

        /// <summary>
        /// This function Initializes the Performance Manager wrapper, including
        /// determining the counter Ids for the interesting counters on the server.
        /// </summary>
        /// <returns>1 if initializaton was successful, 0 if not. </returns>

        public int Init()
        {
            // The counter ids must be resolved before any query is made. Without them every lookup
            // gives -1 and GetPerformanceCounter returns -1.
            if (_FillPerfCounterIds() == 0)
                return 0;

            if (_FillHistoricalIntervals() == 0)
                return 0;

            return 1;
        }

        /// <summary>
        /// Read the perfCounter property of the performance manager to determine the counter ids
        /// from our Enum that are available on this server.
        /// We don't want any counter not supported on the server. That should
        /// never happen as Vmware uses counters from a global enumerated list on all
        /// its servers.
        /// </summary>
        /// <returns>1 if everythibng is fine, 0 otherwise.</returns>

        private int _FillPerfCounterIds()
        {
            String strFunctionName = "_FillPerfCounterIds";
            PerfCounterInfo[] perfCounterInfoArr = (PerfCounterInfo[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.perfManager, "perfCounter");

            // Loop thru all the items in the array returned from the server. For each item, try
            // and find a matching key in our own internal array. If there is a match, update
            // our internal array with the id our data structure that is the same as the Id
            // returned from the server. This is the crux of our algorithm.
            for (int i = 0; i < perfCounterInfoArr.Length; i++)
            {
                // The match needs group, name and rollup type all to agree. The same group and
                // name with a different rollup, such as maximum, is ignored.
                for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
                {
                    if (m_perfCounterInfoArr[j].m_strGroupInfo == perfCounterInfoArr[i].groupInfo.key &&
                        m_perfCounterInfoArr[j].m_strNameInfo == perfCounterInfoArr[i].nameInfo.key &&
                       m_perfCounterInfoArr[j].m_strRollType == perfCounterInfoArr[i].rollupType.ToString())
                    {
                        m_perfCounterInfoArr[j].m_strUnitInfo = perfCounterInfoArr[i].unitInfo.key;
                        // From here on, queries use the server-side key and not the internal id.
                        m_perfCounterInfoArr[j].m_nCounterIdServer = perfCounterInfoArr[i].key;
                        m_logger.DebugLvl("Counter", 30, m_perfCounterInfoArr[j].m_strGroupInfo + "."
                                                                    + m_perfCounterInfoArr[j].m_strNameInfo + "."
                                                                    + m_perfCounterInfoArr[j].m_strRollType + " UnitInfo="
                                                                    + m_perfCounterInfoArr[j].m_strUnitInfo + " CounterIdInternal="
                                                                    + m_perfCounterInfoArr[j].m_nCounterIdInternal.ToString() + " CounterIdServer="
                                                                    + m_perfCounterInfoArr[j].m_nCounterIdServer.ToString());
                    }
                }
            }

            // allCountersFound stays true when every counter was found. It becomes false
            // when at least one is missing.
            bool allCountersFound = true;
            foreach(SPerfCounterInfo info in m_perfCounterInfoArr)
            {
                if (info.m_nCounterIdServer == -1)
                {
                    m_logger.Error(strFunctionName, "Counter [{0}] was not found [{1}] [{2}]",
                                                        info.m_nCounterIdInternal, info.m_strGroupInfo, info.m_strNameInfo);
                    allCountersFound = false;
                }
            }

            // Missing counters only trigger a dump of the server's full counter list for
            // diagnosis. The method still returns 1, so Init succeeds regardless.
            if (!allCountersFound)
            {
                for (int i = 0; i < perfCounterInfoArr.Length; i++)
                    m_logger.Debug(strFunctionName, "{0} {1}.{2}  [{3}:{4}] - {5}", perfCounterInfoArr[i].key,
                                   perfCounterInfoArr[i].groupInfo.key,
                                   perfCounterInfoArr[i].nameInfo.key,
                                   perfCounterInfoArr[i].rollupType,
                                   perfCounterInfoArr[i].statsType,
                                   perfCounterInfoArr[i].nameInfo.summary);
            }

            // Counters that were not found keep -1, and later lookups for them fail with -1.
            return 1;
        }

        /// <summary>
        /// Fills in the historical interval data i.e. daily, weekly, monthly
        /// 
        /// </summary>
        /// <returns>1 if everything is fine, 0 otherwise.</returns>

        private int _FillHistoricalIntervals()
        {
            PerfInterval[] perfIntervalArr = (PerfInterval[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.perfManager, "historicalInterval");

            int i = 0;

            // Only the property fetch has an effect here. The loop just counts the intervals, and
            // the method always returns 1.
            while (i < perfIntervalArr.Length)
            {
                i++;
            }

            return 1;
        }

        /// <summary>
        /// Collects the server ids of every counter whose group is in strGroupNameArr. A group that
        /// was never resolved contributes -1 entries.
        /// </summary>
        private int[] _GetPerfCounterArray(String[] strGroupNameArr)
        {
            ArrayList al = new ArrayList();

            for (int i = 0; i < m_perfCounterInfoArr.Length; i++)
            {
                for (int j = 0; j < strGroupNameArr.Length; j++)
                {
                    if (m_perfCounterInfoArr[i].m_strGroupInfo == strGroupNameArr[j])
                    {
                        al.Add(m_perfCounterInfoArr[i].m_nCounterIdServer);
                    }
                }
            }

            // Copies the ArrayList into an int[], keeping the order of m_perfCounterInfoArr.
            int[] counterIds = new int[al.Count];

            for (int i = 0; i < al.Count; i++)
            {
                counterIds[i] = (int)al[i];
            }

            return counterIds;
        }

        /// <summary>
        /// Checks the performance stats of the given VM against the given threshold.
        /// </summary>
        /// <returns>1 if no sample exceeds the threshold; 0 if a sample exceeds it or the performance
        /// counters are not available.</returns>

         private int _IsVMIdle(ref PerfEntityMetricBase pemb, String strVMName, int nValue)
        {
            if (pemb == null)
            {
                m_logger.Error("[PowerMgmt]", " Invalid parameters. Performance counters are not available for this type.");
                return 0;
            }

            // The casts assume a PerfEntityMetric. Any other subtype throws InvalidCastException,
            // which IsVMIdle catches and turns into 0.
            PerfMetricSeries[] perfMetricArr = ( (PerfEntityMetric)pemb ).value;
            PerfSampleInfo[] perfSampleInfoArr = ( (PerfEntityMetric)pemb ).sampleInfo;

            if (perfMetricArr == null || perfSampleInfoArr == null)
            {
                m_logger.Error("[PowerMgmt]", " Failed to get sample info. Performance counters are not available for this type.");
                return 0;
            }

            long lMaxValue = 0;
            for (int id = 0; id < perfMetricArr.Length; id++)
            {
                // Only integer series are checked. Series of any other type are skipped and count
                // as idle.
                if (perfMetricArr[id] is PerfMetricIntSeries)
                {
                    PerfMetricIntSeries perfMetric = (PerfMetricIntSeries)perfMetricArr[id];

                    long[] aValues = perfMetric.value;
                    if (perfMetric == null)
                        continue;

                    m_logger.Debug("[PowerMgmt]", "              User input : " + nValue);

                    bool cond = false;
                    for (int j = 0; j < aValues.Length; j++)
                    {
                        // Only the aggregate series, with an empty instance, is compared against
                        // the threshold. Per-instance series such as single disks or NICs are
                        // ignored.
                        if (perfMetricArr[id].id.instance.Length == 0)
                        {
                            if (lMaxValue < aValues[j])
                                lMaxValue = aValues[j];
                            // Any single sample above the threshold fails the check. For example,
                            // with nValue 500 the samples 100, 600, 20 give 0.
                            if (aValues[j] > nValue)
                            {
                                cond = true;
                            }

                        }
                    }
                    // The decision is made per series. The first series that exceeds the threshold
                    // ends the check with 0.
                    if (cond)
                    {
                        m_logger.Debug("[PowerMgmt]", "              Max counter available from VCenter: " + lMaxValue);
                        m_logger.Debug("[PowerMgmt]", " This performance counter does not satisfy the Power management criteria.");
                        return 0;
                    }

                }
            }
            m_logger.Debug("[PowerMgmt]", "              Max counter available from VCenter: " + lMaxValue);
            // Also returns 1 when there are no integer series or no aggregate samples at all.
            return 1;
        }

        /// <summary>
        /// Gets the available performance counters from the server and checks for the required counters
        /// are available.
        /// </summary>
        /// <param name="moref">A managed object reference for the entity (normally VM).</param>
        /// <param name="perfCounterIDs">An array of the performance counters required.</param>
        /// <param name="interval">The interval (historical) for which the performance data is required</param>
        /// <returns>A list of performance counters that are supported on this entity on this VCenter. Returns null if no data is available.</returns>
        private PerfMetricId[] GetSelectedPerfMetrics(ManagedObjectReference moref, String[] strGroupNameArr, int[] perfCounterIDs, int interval)
        {

            // Asks which metrics the server actually collects for this entity at the given
            // interval. This keeps counters that are requested but not collected out of the query.
            PerfMetricId[] availPerfMetricIds = m_connection.Service.QueryAvailablePerfMetric(m_connection.ServiceContent.perfManager,
                                                                                        moref,
                                                                                        DateTime.MinValue,
                                                                                        false,
                                                                                        DateTime.MinValue,
                                                                                        false,
                                                                                        interval,
                                                                                        true);

            //if no counter ids are specified, get the performance counters from the given groups
            int[] pfCounterIDArr;
            // Explicit ids take precedence. The group names are used only when perfCounterIDs is
            // null or empty.
            if (perfCounterIDs != null && perfCounterIDs.Length > 0)
                pfCounterIDArr = perfCounterIDs;
            else
                pfCounterIDArr = _GetPerfCounterArray(strGroupNameArr);

            //compile the list of avail performance metrics
            ArrayList foundCounters = new ArrayList();

            for (int i = 0; i < availPerfMetricIds.Length; i++)
            {
                for (int j = 0; j < pfCounterIDArr.Length; j++)
                {
                    if (availPerfMetricIds[i].counterId == pfCounterIDArr[j])
                    {

                        // Only aggregate metrics with no instance are kept, to match the filter in
                        // _IsVMIdle. The break stops the same id from being added twice.
                        if (availPerfMetricIds[i].instance == null ||
                            availPerfMetricIds[i].instance.Length == 0)
                        {
                            PerfMetricId perfId = new PerfMetricId();
                            perfId.instance = availPerfMetricIds[i].instance;
                            perfId.counterId = availPerfMetricIds[i].counterId;

                            foundCounters.Add(perfId);
                            break;
                        }
                    }
                }
            }

            // make sure that we have at least one performance counter
            if (foundCounters.Count == 0)
            {
                // Logs what the entity does offer so that an empty match can be diagnosed.
                LogAvailablePerfMetrics(availPerfMetricIds);
                return null;
            }

            PerfMetricId[] requiredPerfMetricIDs = new PerfMetricId[foundCounters.Count];
            for (int i = 0; i < foundCounters.Count; i++)
                requiredPerfMetricIDs[i] = (PerfMetricId)foundCounters[i];

            return requiredPerfMetricIDs;
        }

        /// <summary>
        /// Query performance stats for the giveen moref and counter names. Also sets the number of seconds
        /// that can elapse between the fetching of performance stats from the server.
        /// </summary>
        /// <param name="moref">A managed object reference for the entity (normally VM).</param>
        /// <param name="perfCounterIDs">An array of the performance counters required.</param>
        /// <param name="entityName">The entity name(normally VM name).</param>
        /// <param name="period">The number of seconds that can elapse between the fetching of performance stats from the server.</param>
        /// <param name="interval">The interval (historical) for which the performance data is required</param>
        /// <param name="composite">If this is set, the performance stats will be returned in the CompositeNode</param>
        /// <param name="pemb">The return value containing the performance stats. Returns null if it failed.</param>
        /// <returns>false, if there was an error. true otherwise</returns>
        private bool GetPerfParamsByMoRef(ManagedObjectReference moref, String[] strGroupNameArr, int[] perfCounterIDs, String entityName, int period, int interval, int nDays, bool composite, out PerfEntityMetricBase pemb)
        {

            //reset return value;
            pemb = null;

            //check to see how frequently we poll
            if (!m_bRefreshRateGot)
            {
                PerfProviderSummary perf_provider_summary = m_connection.Service.QueryPerfProviderSummary(m_connection.ServiceContent.perfManager, moref);

                if (perf_provider_summary != null)
                {
                    m_nRefreshRate = perf_provider_summary.refreshRate;
                    m_bRefreshRateGot = true;
                }
            }

            // Server time is used instead of local time so that the window lines up with the
            // server's sample timestamps.
            DateTime endDate = m_connection.GetCurrentServerTime().ToLocalTime();
            DateTime startDate = endDate;

            // nDays 0 or less means a real-time query. The interval is then the refresh rate and
            // no time window is set.
            if (nDays > 0)
            {
                startDate = endDate.AddDays(-nDays);
                m_logger.debug("Collecting {0} from {1} to {2}.", entityName, startDate, endDate);
            }
            else
            {
                interval = m_nRefreshRate;
            }

            //get the avail perf metrics for this vm
            PerfMetricId[] requiredPerfMetricIDs = GetSelectedPerfMetrics(moref, strGroupNameArr, perfCounterIDs, interval);
            if (requiredPerfMetricIDs == null)
            {
                m_logger.error("GetSelectedPerfMetrics did not return any data. Performance counters are not available for this type.");
                return false;
            }


            PerfQuerySpec[] aPerfQuerySpec = new PerfQuerySpec[1];
            aPerfQuerySpec[0] = new PerfQuerySpec();
            aPerfQuerySpec[0].entity = moref;
            aPerfQuerySpec[0].metricId = requiredPerfMetricIDs;
            // Caps the number of samples returned at 300. A long window at a fine interval may be
            // cut short.
            aPerfQuerySpec[0].maxSample = defaultInterval;
            aPerfQuerySpec[0].maxSampleSpecified = true;

            if (nDays > 0)
            {
                aPerfQuerySpec[0].endTime = endDate;
                aPerfQuerySpec[0].endTimeSpecified = true;
                aPerfQuerySpec[0].startTime = startDate;
                aPerfQuerySpec[0].startTimeSpecified = true;
                aPerfQuerySpec[0].intervalId = interval;
                aPerfQuerySpec[0].intervalIdSpecified = true;
            }
            else
            {
                aPerfQuerySpec[0].intervalId = m_nRefreshRate;
                aPerfQuerySpec[0].intervalIdSpecified = true;
            }

            // Query the composite counters i.e. across all VMs
            // This only needed when fetching VM disk stats for now.
            // This doesn't work with Vmware 6 onwards.
            try
            {
                if (composite)
                {
                    PerfCompositeMetric comp = m_connection.Service.QueryPerfComposite(m_connection.ServiceContent.perfManager, aPerfQuerySpec[0]);
                    if (comp == null)
                    {
                        m_logger.error("QueryPerfComposite did not return any data. Performance counters are not available for this type.");
                        return false;
                    }
                    pemb = comp.entity;
                    // A composite query also caches the child entities' metrics, stamped with
                    // local time.
                    m_cachedPerfMetrics = comp.childEntity;
                    m_cachedTime = System.DateTime.Now;
                }
                else
                {
                    PerfEntityMetricBase[] aPemb = m_connection.Service.QueryPerf(m_connection.ServiceContent.perfManager, aPerfQuerySpec);
                    if (aPemb == null || aPemb.Length != 1)
                    {
                        m_logger.error("QueryPerf did not return any data. Performance counters are not available for this type.");
                        return false;
                    }

                    pemb = aPemb[0];
                }
            }
            catch (Exception exc)
            {
                m_logger.error("Exception quering performance data for {0} - {1}", entityName, exc.ToString());
                return false;
            }

            //means some success
            return true;
        }

        /// <summary>
        ///  Gets the performance stats for the given moref and counter names. Also sets the number of seconds
        /// that can elapse between the fetching of performance stats from the server.
        /// </summary>
        /// <param name="vmMoref">A managed object reference for the Virtual machine.</param>
        /// <param name="strVMName">The Virtual machine name.</param>
        /// <param name="cond">The conditions to check, each with its number of days and threshold value.</param>
        /// <returns>0, if there was an error or if vm is not idle, 1 otherwise</returns>
        public int IsVMIdle(ManagedObjectReference vmMoref, String strVMName, Dictionary<wEAlarmCondition, Tuple<int, int>> cond)
        {
            String teststr = "SPerfCounterInfo::IsVMIdle";

            try
            {
                // Every condition must pass. The first condition that fails, or that has no data,
                // makes the VM not idle.
                foreach (KeyValuePair<wEAlarmCondition, Tuple<int, int>> pair in cond)
                {
                    int nValue = pair.Value.Item2;
                    int days = pair.Value.Item1;
                    
                    PerfEntityMetricBase aPemb = new PerfEntityMetricBase();

                    // nValue is passed by ref because GetPerformanceCounter may rescale it to the
                    // counter's units, as it does for CPU.
                    int nResult = GetPerformanceCounter(vmMoref, strVMName, pair.Key, days, ref nValue,
                                             ref aPemb);

                    if (nResult == 1)
                    {
                        if (_IsVMIdle(ref aPemb, strVMName, nValue) == 0)
                        {
                            // Any one counter above its threshold decides the result, and the
                            // remaining conditions are not queried.
                            return 0;
                        }
                    }
                    else
                    {
                        m_logger.Error("[PowerMgmt]", "Power management criteria is not satisfied as performance counters are not available.");
                        return 0;
                    }
                    
                }

                // if we get to end it means the VM is idle
                return 1;

            }
            catch (Exception exc)
            {
                m_logger.Debug(teststr, "exception - {0}", exc.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Gets a readable name for the given server counter ID.
        /// </summary>
        /// <param name="nPerfCounterID">Server counter ID</param>
        /// <returns>The counter name, or an empty string if the counter is unknown</returns>
        private String _GetPerfCounterNameFromID(int nPerfCounterID)
        {
            for (int i = 0; i < m_perfCounterInfoArr.Length; i++)
            {

                if (m_perfCounterInfoArr[i].m_nCounterIdServer == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[i].m_strGroupInfo + "." + m_perfCounterInfoArr[i].m_strNameInfo + "." +
                          m_perfCounterInfoArr[i].m_strRollType + " (" + m_perfCounterInfoArr[i].m_strUnitInfo + ")";
                }
            }

            // The empty string marks a counter this class does not track, or one the server did
            // not resolve.
            return "";
        }

        private int _GetPerfCounterInternalIDFromID(int nPerfCounterID)
        {
            for (int i = 0; i < m_perfCounterInfoArr.Length; i++)
            {

                if (m_perfCounterInfoArr[i].m_nCounterIdServer == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[i].m_nCounterIdInternal;
                }
            }

            return -1;
        }

        /// <summary>
        /// Converts the internal id to the server id
        /// </summary>
        /// <param name="nPerfCounterID">Internal counter ID</param>
        /// <returns>The Server Counter ID</returns>
        public int GetPerfCounterServerIDFromInternalID(int nPerfCounterID)
        {
            for (int i = 0; i < m_perfCounterInfoArr.Length; i++)
            {

                if (m_perfCounterInfoArr[i].m_nCounterIdInternal == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[i].m_nCounterIdServer;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the performance stats for the given moref and counter names. Also sets the number of seconds
        /// that can elapse between the fetching of performance stats from the server.
        /// </summary>
        /// <param name="vmMoref">A managed object reference for the Virtual machine.</param>
        /// <param name="strVMName">The Virtual machine name.</param>
        /// <param name="counter">The performance counter for which the data is required.</param>
        /// <param name="nDays">Number of days of data required.</param>
        /// <param name="pemb">The returned data containing the performance stats</param>
        /// <returns>1 on success, 0 if the query failed, -1 if the counter is not available</returns>
        private int GetPerformanceCounter(ManagedObjectReference vmMoref, String strVMName,
                                     wEAlarmCondition counter, int nDays, ref int nConditionVal, ref PerfEntityMetricBase pemb)
        {
            String[] perfCounterSubGroups = new String[1];

            int periodSeconds = defaultInterval;

            int perfCounterID = -1;

            // The ids below are internal ids from m_perfCounterInfoArr, not server ids.
            switch (counter)
            {
                case wEAlarmCondition.ALARM_CONDN_CPU:
                    m_logger.debugLvl(2,"Check for CPU Condition for Days [" + nDays + "]");
                    perfCounterID = 1; // cpu.usage.average

                    // cpu.usage is reported in hundredths of a percent, so a threshold of 5
                    // percent becomes 500.
                    nConditionVal = nConditionVal * 100;
                    break;
                case wEAlarmCondition.ALARM_CONDN_MEM:
                    m_logger.debugLvl(2, "Check for MEM Condition for Days [" + nDays + "]");
                    perfCounterID = 60; // mem.usage.average
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK:
                    m_logger.debugLvl(2, "Check for DISK Condition for Days [" + nDays + "]");
                    perfCounterID = 20; // disk.usage.average
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK_WRITE:
                    m_logger.debugLvl(2, "Check for DISK WRITE Condition for Days [" + nDays + "]");
                    perfCounterID = 21; // disk.write.average
                    // Disk read and write are always queried in real time, whatever number of days
                    // was asked for.
                    nDays = 0;
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK_READ:
                    m_logger.debugLvl(2, "Check for DISK READ Condition for Days [" + nDays + "]");
                    perfCounterID = 22; // disk.read.average
                    nDays = 0;

                    break;
                case wEAlarmCondition.ALARM_CONDN_NET:
                    m_logger.debugLvl(2, "Check for NET Condition for Days [" + nDays + "]");
                    perfCounterID = 40; // net.usage.average
                    break;

                default:
                    m_logger.error("Bad condition {0} found. Aborting.", counter);
                    return -1;
            }

            int nActualCounterId = GetPerfCounterServerIDFromInternalID(perfCounterID);
            // -1 means the server did not report this counter during Init.
            if (nActualCounterId < 0)
                return -1;

            // The interval gets coarser with the length of the window. For 2 to 7 days it is 1800,
            // for 8 to 30 days 7200, for 31 to 365 days 86400, and otherwise 300. These checks
            // rely on being run in this order.
            if (nDays > 1)
            {
                periodSeconds = 1800;
            }

            if (nDays > 7)
            {
                periodSeconds = 7200;
            }

            if (nDays > 30)
            {
                periodSeconds = 86400;
            }

            // Windows longer than a year fall back to 300 seconds.
            if (nDays > 365)
            {
                periodSeconds = defaultInterval;
            }

            int[] perfCounterArr = new int[1];
            perfCounterArr[0] = nActualCounterId;

            // The group array holds one null element and goes unused, because an explicit counter
            // id is always given.
            bool bResult = GetPerfParamsByMoRef(vmMoref,
                                                  perfCounterSubGroups,
				                                  perfCounterArr, 
                                                  strVMName,
                                                  -1,
                                                  periodSeconds,
                                                  nDays,
                                                  false, // not composite for now
                                                  out pemb);

            // 0 means the query failed, while -1 above means the counter is unavailable.
            if (!bResult)
            {
                return 0;
            }

            return 1;

        }

        /// <summary>
        /// Gets the performance stats for the given moref and counter names. Also sets the number of seconds
        /// that can elapse between the fetching of performance stats from the server.
        /// </summary>
        /// <param name="vmMoref">A managed object reference for the Virtual machine.</param>
        /// <param name="strVMName">The Virtual machine name.</param>
        /// <param name="cond">The conditions to query, each with its number of days and threshold value.</param>
        /// <param name="pemb">The returned data containing the performance stats</param>
        /// <returns>1 on success, otherwise the failing result</returns>
        public int GetPerformanceCounters(ManagedObjectReference vmMoref, String strVMName, Dictionary<wEAlarmCondition, Tuple<int, int>> cond, ref PerfEntityMetricBase pemb)
        {
            String teststr = "GetPerformanceCounters";

            try
            {
                // Each call sets pemb. The first PerfEntityMetric is kept and the series of the later
                // ones are appended to it; a result of another type replaces pemb.
                PerfEntityMetric combined = null;
                foreach (KeyValuePair<wEAlarmCondition, Tuple<int, int>> pair in cond)
                {
                    int nValue = pair.Value.Item2;
                    int days = pair.Value.Item1;
                    int nResult = GetPerformanceCounter(vmMoref, strVMName, pair.Key, days, ref nValue, ref pemb);
                    if (nResult != 1 )
                    {
                        return nResult; 
                    }
                    PerfEntityMetric metric = pemb as PerfEntityMetric;
                    if (combined != null && metric != null)
                    {
                        combined.value = (combined.value ?? new PerfMetricSeries[0]).Concat(metric.value ?? new PerfMetricSeries[0]).ToArray();
                        pemb = combined;
                    }
                    else
                        combined = metric;
                }

                return 1;
            }
            catch (Exception exc)
            {
                m_logger.Debug(teststr, "exception - {0}", exc.ToString());
            }
            // Reached only after an exception, which is reported as 0.
            return 0;
        }

        private void LogAvailablePerfMetrics(PerfMetricId[] availPerfMetricIds)
        {
            String strFunctionName = "LogAvailablePerfMetrics";
            // Fetches the counter list from the server again to turn ids into readable names. This
            // costs one extra server call, made only when a failure is being logged.
            PerfCounterInfo[] perfCounterInfoArr = (PerfCounterInfo[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.perfManager, "perfCounter");
            for (int i = 0; i < perfCounterInfoArr.Length; i++)
            {

                for (int j = 0; j < availPerfMetricIds.Length; j++)
                {
                    if (availPerfMetricIds[j].counterId == perfCounterInfoArr[i].key)
                    {
                        m_logger.Debug(strFunctionName, "{0} {1} {2}   {3}", perfCounterInfoArr[i].key,
                                      perfCounterInfoArr[i].groupInfo.key,
                                      perfCounterInfoArr[i].nameInfo.key,
                                      perfCounterInfoArr[i].nameInfo.summary);
                    }
                }
            }
        }
        /// <summary>
        /// Not used anywhere in the code shown here. Being static, it would be shared across all
        /// instances.
        /// </summary>
        private static NameValueCollection lastCollectedHostTimes = new NameValueCollection();
    }
}
