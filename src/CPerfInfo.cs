/*
 * Looks up a fixed set of vSphere performance counters on the server and queries their values for
 * a managed entity, mainly to decide whether a VM is idle against per-condition thresholds. Init
 * must run first: _FillPerfCounterIds replaces each table entry's placeholder server id with the
 * id the server's performance manager uses, and every later lookup maps the table's internal ids
 * to those server ids. A query goes from a condition through GetPerformanceCounter, which picks
 * the counter and sampling interval, to GetPerfParamsByMoRef. That method filters the available
 * metrics with GetSelectedPerfMetrics and then calls QueryPerf or QueryPerfComposite. The refresh
 * rate, the cached composite results and the counter table are per-instance state shared by all
 * these calls.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using CVllibMgd;
using Vim25Api;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public partial class CPerfInfo
    {
        private const int defaultPeriod = 15;
        /// <summary>
        /// defaultInterval serves two roles: the sampling interval in seconds when no longer span
        /// applies, and the maxSample cap on every query.
        /// </summary>
        private const int defaultInterval = 300;

        private SvcConnection m_connection;
        public VMUtils m_vmUtils;

        private EvDebugWrapper m_logger;

        /// <summary>
        /// Seconds between real-time samples. It starts at 20 and is replaced by the server's
        /// refresh rate on the first query that gets a provider summary.
        /// </summary>
        private int m_nRefreshRate;
        /// <summary>
        /// Stays false until a summary has actually been read, so a null summary makes the next
        /// query ask again.
        /// </summary>
        private bool m_bRefreshRateGot;
        private string m_strFocus;

        static NameValueCollection lastCollectedHostTimes =
               new NameValueCollection();

        /// <summary>
        /// Set only by composite queries: the local time at which m_cachedPerfMetrics, the child
        /// entities' metrics, was fetched.
        /// </summary>
        private DateTime m_cachedTime;
        private PerfEntityMetricBase[] m_cachedPerfMetrics = null;

        /// <summary>
        /// Counters this class can query, matched to server counters by group, name and rollup. The
        /// numbers 1, 2, 20–22, 40 and 60–63 are the internal ids callers use. The -1 is the server
        /// id until _FillPerfCounterIds finds a match, and an entry still at -1 afterwards makes
        /// GetPerfCounterServerIDFromInternalID return -1.
        /// </summary>
        private SPerfCounterInfo[] m_perfCounterInfoArr = new SPerfCounterInfo[]{
            //For CPU
            new SPerfCounterInfo ("cpu", "usagemhz", "average",  "", 2, -1),
            new SPerfCounterInfo ("cpu", "usage", "average", "", 1, -1),

            // for memory
            new SPerfCounterInfo ("mem", "usage","average","", 60, -1),
            new SPerfCounterInfo ("mem", "swaptarget","average","", 61, -1),
            new SPerfCounterInfo ("mem", "swapin", "average", "", 62, -1),
            new SPerfCounterInfo ("mem", "swapout", "average", "", 63, -1),

            // for disk 
            new SPerfCounterInfo ("disk", "usage", "average", "", 20, -1),
            new SPerfCounterInfo ("disk", "write", "average", "", 21, -1),
            new SPerfCounterInfo ("disk", "read", "average", "", 22, -1),

            // for net
            new SPerfCounterInfo ("net", "usage", "average", "",  40, -1)
        };

        /// <summary>
        /// Builds its own VMUtils on the given connection. No server call is made here, so Init
        /// must follow before any query.
        /// </summary>
        public CPerfInfo(SvcConnection connection, string strFocus, EvDebugWrapper logger)
        {
            m_connection = connection;
            m_vmUtils = new VMUtils(m_connection, logger);
            m_nRefreshRate = 20;        // We query performance stats at every 20s.
            m_bRefreshRateGot = false;
            m_logger = logger;
            m_strFocus = strFocus;

        }
        /// <summary>
        /// Replaces the connection only when the current one reports it is not connected; a live
        /// connection is kept even if a different one is passed.
        /// </summary>
        public void checkConnection(SvcConnection connection) {
            if (!m_connection.isConnected())
                m_connection = connection;
        }

        /// <summary>
        /// Returns 1 when both setup steps return nonzero and 0 otherwise; exceptions from the
        /// server property reads propagate to the caller.
        /// </summary>
        public int Init()
        {
            if (_FillPerfCounterIds() == 0)
                return 0;

            if (_FillHistoricalIntervals() == 0)
                return 0;

            return 1;
        }

        /// <summary>_FillPerfCounterIds
        ///     This fills the m_perfCounterInfoArr array with the counter Ids available on the
        /// server for the list of performance counters we are intrested in.
        /// 
        /// </summary>
        private int _FillPerfCounterIds()
        {
            string strMsg = "_FillPerfCounterIds";
            PerfCounterInfo[] pServerPerfCounter =
               (PerfCounterInfo[])m_vmUtils._GetPropFromMoref(
               m_connection.ServiceContent.perfManager,
               "perfCounter"
               );

            // Each server counter is compared with each table entry on group key, name key and the
            // rollup type's enum name (e.g. average). A match copies the server's unit key and
            // counter key into the entry; if several server counters match one entry, the last one
            // wins.
            for (int i = 0; i < pServerPerfCounter.Length; i++)
            {
                for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
                {
                    if (m_perfCounterInfoArr[j].m_strGroupInfo == pServerPerfCounter[i].groupInfo.key &&
                        m_perfCounterInfoArr[j].m_strNameInfo == pServerPerfCounter[i].nameInfo.key &&
                        m_perfCounterInfoArr[j].m_strRollType == pServerPerfCounter[i].rollupType.ToString()
                       )
                    {
                        m_perfCounterInfoArr[j].m_strUnitInfo = pServerPerfCounter[i].unitInfo.key;
                        m_perfCounterInfoArr[j].m_nCounterIdServer = pServerPerfCounter[i].key;
                        m_logger.DebugLvl("Counter", 30, m_perfCounterInfoArr[j].m_strGroupInfo + "." +
                                        m_perfCounterInfoArr[j].m_strNameInfo + "." +
                                        m_perfCounterInfoArr[j].m_strRollType +
                                        " UnitInfo=" + m_perfCounterInfoArr[j].m_strUnitInfo +
                                        " CounterIdInternal=" + m_perfCounterInfoArr[j].m_nCounterIdInternal +
                                        " CounterIdServer=" + m_perfCounterInfoArr[j].m_nCounterIdServer
                        );
                    }
                }
            }

            // An entry still at -1 had no server match. Each such entry is logged as an error, and
            // then the full server counter list is dumped at debug level. The method still returns
            // 1, so Init proceeds with those entries unresolved.
            bool bFail = true;
            for (int i = 0; i < m_perfCounterInfoArr.Length; i++)
            {
                if (m_perfCounterInfoArr[i].m_nCounterIdServer == -1)
                {
                    m_logger.Error(strMsg, "Counter [{0}] was not found [{1}] [{2}]",
                    m_perfCounterInfoArr[i].m_nCounterIdInternal,
                    m_perfCounterInfoArr[i].m_strGroupInfo,
                    m_perfCounterInfoArr[i].m_strNameInfo);
                    bFail = false;
                }
            }

            if (!bFail)
            {
                for (int i = 0; i < pServerPerfCounter.Length; i++)
                {
                    m_logger.Debug(strMsg, "{0} {1}.{2}  [{3}:{4}] - {5}",
                            pServerPerfCounter[i].key,
                            pServerPerfCounter[i].groupInfo.key,
                            pServerPerfCounter[i].nameInfo.key,
                            pServerPerfCounter[i].rollupType,
                            pServerPerfCounter[i].statsType,
                            pServerPerfCounter[i].nameInfo.summary);
                }
            }

            return 1;
        }


        private int _FillHistoricalIntervals()
        {
           
            PerfInterval[] pervIntervalArr = (PerfInterval[])m_vmUtils._GetPropFromMoref(m_connection.ServiceContent.perfManager, "historicalInterval");
            int i = 0;
            while (i < pervIntervalArr.Length)
            {
                i++;
            }

            return 1;

        }

        // Create a list perf counters matching the group name
        private int[] _GetPerfCounterArray(string[] strGroupNameArr)
        {
            // Walks the table in order and collects the server id of every entry whose group is in
            // strGroupNameArr. For {"disk"} that gives the ids of disk.usage, disk.write and
            // disk.read. A group listed twice adds its ids twice, and unresolved entries
            // contribute -1.
            System.Collections.ArrayList arrPerfCounter =
                                     new System.Collections.ArrayList();

            for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
            {
                for (int i = 0; i < strGroupNameArr.Length; i++)
                {
                    if (m_perfCounterInfoArr[j].m_strGroupInfo == strGroupNameArr[i])
                    {
                        arrPerfCounter.Add(m_perfCounterInfoArr[j].m_nCounterIdServer);
                    }
                }
            }
            int[] pRetPerfCounters = new int[arrPerfCounter.Count];

            for (int i = 0; i < arrPerfCounter.Count; i++)
                pRetPerfCounters[i] = (int)arrPerfCounter[i];

            return pRetPerfCounters;
        }

        private PerfMetricId[] GetSelectedPerfMetrics(ManagedObjectReference moref,
                                                       string[] strGroupNameArr,
                                                       int[] perfCounterIDs,
                                                       int interval)
        {
            // Asks the server which metrics the entity offers at this interval; the two false
            // flags leave the begin and end times unset.
            PerfMetricId[] availPerfMetricIds =  
                m_connection.Service.QueryAvailablePerfMetric( 
                    m_connection.ServiceContent.perfManager, 
                    moref, default(DateTime), false, default(DateTime), false, 
                    interval, true 
                );
             
            // If the user has not passed proper perf stats then get perf data for
            // all perf counters of the given groups
            int[] perfcounters = null;
            if (perfCounterIDs != null && perfCounterIDs.Length != 0)
            {
                perfcounters = perfCounterIDs;
            }
            else
            {
                perfcounters = _GetPerfCounterArray(strGroupNameArr);
            }

            System.Collections.ArrayList perfMetricIds = 
                new System.Collections.ArrayList();

            // Now build the PerfMetricId list (filtering on the stats selected above)
            for(int i=0; i<availPerfMetricIds.Length; i++) { 
            
                for(int j=0; j<perfcounters.Length; j++) { 

                    // Only the aggregate metric of a counter is taken, identified by a null or
                    // empty instance, so per-device instances are skipped. The break stops after
                    // the first matching counter, so each available metric is added at most once.
                    if (availPerfMetricIds[i].counterId == perfcounters[j] && 
                         (availPerfMetricIds[i].instance == null || availPerfMetricIds[i].instance.Length == 0))
                    {
                            PerfMetricId perfMetricId = new PerfMetricId();
                            perfMetricId.instance = availPerfMetricIds[i].instance;
                            perfMetricId.counterId = availPerfMetricIds[i].counterId;

                            perfMetricIds.Add(perfMetricId);
                            break;
                    }
                } 
            }
            
            // When no metric is usable, the counters the entity does offer are logged, and null
            // tells the caller that nothing can be queried.
            if(perfMetricIds.Count == 0) {
                LogAvailablePerfMetrics(availPerfMetricIds);
                return null;
            }
         
            PerfMetricId[] retPerfMetricIdArray = new PerfMetricId[perfMetricIds.Count];

            for (int i = 0; i < perfMetricIds.Count; i++)
                retPerfMetricIdArray[i] = (PerfMetricId)perfMetricIds[i];

            return retPerfMetricIdArray;
        }

        /// <summary>
        /// Queries one entity and returns true with pemb set, or false with pemb null on any
        /// failure, logging the reason. With nDays &gt; 0 it asks for a historical range of nDays
        /// ending at the server's current time, at the given interval. Otherwise it asks for
        /// real-time samples at the refresh rate. strGroupNameArr matters only when perfCounterIDs
        /// is null or empty.
        /// </summary>
        private bool GetPerfParamsByMoRef(ManagedObjectReference moref,
                                          string[] strGroupNameArr,
                                          int[] perfCounterIDs,
                                          string entityName,
                                          int period,
                                          int interval,
                                          int nDays,
                                          bool composite,
                                          out PerfEntityMetricBase pemb)
        {
            DateTime endTime;
            DateTime startTime;
            PerfEntityMetricBase[] val = null;

            pemb = null;

            // read the refresh rate for this server connection
            if (m_bRefreshRateGot == false)
            {
                // Asked only once per instance, using the first entity queried; the rate it
                // returns then applies to every later entity.
                PerfProviderSummary summary =  
                    m_connection.Service.QueryPerfProviderSummary( 
                        m_connection.ServiceContent.perfManager, moref
                    );

                if (summary != null)
                {
                    m_nRefreshRate = summary.refreshRate;
                    m_bRefreshRateGot = true;
                }
            }

            // The window is anchored on the server's clock, converted to local time, rather than
            // on this machine's clock.
            endTime = m_connection.GetCurrentServerTime().ToLocalTime();
            startTime = endTime;

            if(nDays > 0) {
                // Example: nDays 10 gives a start 240 hours before endTime.
                startTime = endTime.AddDays(-(double)nDays);
                m_logger.debug("Collecting {0} from {1} to {2}.",
                        entityName, startTime, endTime);
            } else {
                // In real-time mode the caller's interval is overwritten, so metric availability
                // is also checked at the refresh rate.
                interval = m_nRefreshRate;
            }

            PerfMetricId[] perfIDs = GetSelectedPerfMetrics(moref, 
                                                            strGroupNameArr, 
                                                            perfCounterIDs,
                                                            interval);
            if (perfIDs == null)
            {
                m_logger.error("GetSelectedPerfMetrics did not return any data. Performance counters are not available for this type.");
                return false;
            }
            PerfQuerySpec[] qspecArray = new PerfQuerySpec[1];
            qspecArray[0] = new PerfQuerySpec();
            qspecArray[0].entity = moref;
            qspecArray[0].metricId = perfIDs;
            // Caps the samples returned per metric at defaultInterval, i.e. 300.
            qspecArray[0].maxSample = defaultInterval;
            qspecArray[0].maxSampleSpecified = true;

            // Historical queries carry the time window and the interval; real-time ones carry only
            // the refresh rate as intervalId.
            if(nDays > 0) {
                qspecArray[0].endTime = endTime;
                qspecArray[0].endTimeSpecified = true;
                qspecArray[0].startTime = startTime;
                qspecArray[0].startTimeSpecified = true;
                qspecArray[0].intervalId = interval;
                qspecArray[0].intervalIdSpecified = true;
            } else {
                qspecArray[0].intervalId = m_nRefreshRate;
                qspecArray[0].intervalIdSpecified = true;
            }

            try
            {
                // Composite mode returns the entity's own metrics in pemb and keeps the child
                // entities' metrics in m_cachedPerfMetrics with the fetch time. Plain mode needs
                // exactly one result for its single spec.
                if (composite)
                {
                    PerfCompositeMetric returnval;
                    returnval = m_connection.Service.QueryPerfComposite(
                        m_connection.ServiceContent.perfManager, qspecArray[0]);
                    if (returnval == null)
                    {
                        m_logger.error("QueryPerfComposite did not return any data. Performance counters are not available for this type.");
                        return false;
                    }
                    pemb = returnval.entity;
                    m_cachedPerfMetrics = returnval.childEntity;
                    m_cachedTime = DateTime.Now;
                }
                else
                {
                    val = 
                        m_connection.Service.QueryPerf( 
                            m_connection.ServiceContent.perfManager, qspecArray
                        );
                    if (val == null || val.Length != 1) {
                        m_logger.error("QueryPerf did not return any data. Performance counters are not available for this type.");
                        return false;
                    }
                    pemb = val[0];
                }
            }
            catch (Exception ex)
            {
                // Any exception from either query is logged with the entity name and turned into
                // false; pemb is still null at that point.
                m_logger.error("Exception quering performance data for {0} - {1}", 
                        entityName, ex.ToString());
                return false;
            }
           
            return true;

        }



        /// <summary>IsVMIdle
        /// 
        ///     This function checks if the target is running any workload or not
        /// by collecting the performance stats of each condition from the server.
        ///
        ///  strVMName - Name of the VM.
        ///  cond      - Conditions with the number of days and the threshold value.
        ///
        /// If vm is idle, then it returns 1 else returns 0.
        /// </summary>
        public int IsVMIdle(ManagedObjectReference vmMoref,
                                   string strVMName, System.Collections.Generic.Dictionary<wEAlarmCondition,
                                   System.Tuple<int, int>> cond)
        {
           
            string strMsg = "SPerfCounterInfo::IsVMIdle";

            try
            {
                // All conditions must hold. The first condition whose data can't be read, or which
                // _IsVMIdle reports as busy, returns 0. An empty dictionary returns 1, and an
                // exception is logged at debug level and returns 0.
                foreach (var condition in cond)
                {
                    var counter = condition.Key;
                    int nDays = condition.Value.Item1;
                    int nConditionVal = condition.Value.Item2;

                    var pemb = new Vim25Api.PerfEntityMetricBase();
                    // nConditionVal goes by ref because GetPerformanceCounter may rescale it
                    // (CPU), and the scaled value is what _IsVMIdle compares against.
                    var perfCounter = GetPerformanceCounter (vmMoref, strVMName, counter, nDays, ref nConditionVal,
                                                         ref pemb);
                    if (perfCounter == 1)
                    {
                        var nIdle = _IsVMIdle(ref pemb, strVMName, nConditionVal);
                        if (nIdle == 0)
                            return 0;
                    }
                    else
                    { 
                        m_logger.Error("[PowerMgmt]", "Power management criteria is not satisfied as performance counters are not available.");
                        return 0;
                    }
                }
                
                return 1;
            }
            catch (Exception ex)
            {
                m_logger.Debug(strMsg, "exception - {0}", ex.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Formats a server counter id as group.name.rollup followed by the unit key in
        /// parentheses; an id not in the table gives an empty string.
        /// </summary>
        private string _GetPerfCounterNameFromID(int nPerfCounterID)
        {
 
            for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
            {
                if (m_perfCounterInfoArr[j].m_nCounterIdServer == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[j].m_strGroupInfo + "."
                        + m_perfCounterInfoArr[j].m_strNameInfo + "."
                        + m_perfCounterInfoArr[j].m_strRollType + " ("
                        + m_perfCounterInfoArr[j].m_strUnitInfo + ")";
                }
            }

            return "";
        }

        /// <summary>
        /// Reverse of the server-id lookup: returns the internal id of the first entry with this
        /// server id, or -1 if there is none.
        /// </summary>
        private int _GetPerfCounterInternalIDFromID(int nPerfCounterID)
        {
            for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
            {
                if (m_perfCounterInfoArr[j].m_nCounterIdServer == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[j].m_nCounterIdInternal;
                }
            }
            return -1;
        }

        //This method maps internal ID to server id
        public int GetPerfCounterServerIDFromInternalID(int nPerfCounterID)
        {
            // Linear scan for the entry with this internal id. Returns -1 both for an unknown
            // internal id and for a known one that _FillPerfCounterIds never resolved.
            for (int j = 0; j < m_perfCounterInfoArr.Length; j++)
            {
                if (m_perfCounterInfoArr[j].m_nCounterIdInternal == nPerfCounterID)
                {
                    return m_perfCounterInfoArr[j].m_nCounterIdServer;
                }
            }
            return -1;
        }

        //This function returns the single counter performance value for the given period of time
        private int GetPerformanceCounter(
                ManagedObjectReference vmMoref,
                string strVMName,
                wEAlarmCondition counter,
                int nDays,
                ref int nConditionVal,
                ref PerfEntityMetricBase pemb)
        {   
            // Returns -1 for an unknown condition or an unresolved counter, 0 when the query
            // fails, and 1 with pemb filled. The group array holds a single null entry; it is
            // never consulted, because an explicit counter id is always passed below.
            string[] strGroupNameArr = new string[1];
            int interval = defaultInterval;

            int nPerformanceCounter = -1;

            // Each condition maps to exactly one internal counter id from the table.
            switch (counter)
            {
                case wEAlarmCondition.ALARM_CONDN_CPU:
                    m_logger.debugLvl(2, "Check for CPU Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 1;
                    // vSphere reports cpu.usage in hundredths of a percent, so the threshold is
                    // scaled to match: 5 becomes 500. The caller sees the scaled value through
                    // ref.
                    nConditionVal = nConditionVal * 100;
                    break;
                case wEAlarmCondition.ALARM_CONDN_MEM:
                    m_logger.debugLvl(2, "Check for MEM Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 60;
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK:
                    m_logger.debugLvl(2, "Check for DISK Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 20;
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK_WRITE:
                    m_logger.debugLvl(2, "Check for DISK WRITE Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 21;
                    // Disk write and read ignore the requested days. nDays 0 makes
                    // GetPerfParamsByMoRef run a real-time query at the refresh rate.
                    nDays = 0;
                    break;
                case wEAlarmCondition.ALARM_CONDN_DISK_READ:
                    m_logger.debugLvl(2, "Check for DISK READ Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 22;
                    nDays = 0;
                    break;
                case wEAlarmCondition.ALARM_CONDN_NET:
                    m_logger.debugLvl(2, "Check for NET Condition for Days [" + nDays + "]");
                    nPerformanceCounter = 40;
                    break;
                default:
                    m_logger.error("Bad condition {0} found. Aborting.", counter);
                    return -1;
            }

            // get performance counter on based of server id
            int counterServerId = GetPerfCounterServerIDFromInternalID(nPerformanceCounter);
            if (counterServerId < 0)
                return -1;

            // The interval in seconds comes from the span. Spans of 0–1 days, or over 365, keep
            // 300; 2–7 days give 1800; 8–30 days give 7200; 31–365 days give 86400. Example: nDays
            // 14 queries at 7200, i.e. 12 samples a day.
            if (nDays > 1 && nDays <= 7)
                interval = 1800;
            else if (nDays > 7 && nDays <= 30)
                interval = 7200;
            else if (nDays > 30 && nDays <= 365)
                interval = 86400;

            int nNumInstances = 1;

            int[] perfServerCountersArr = new int[nNumInstances];

            perfServerCountersArr[0] = counterServerId;

            // Called with period -1 and in non-composite mode; the single server id makes the
            // group list irrelevant.
            bool bGetPerfData =
                    GetPerfParamsByMoRef(vmMoref, strGroupNameArr, perfServerCountersArr,
                                         strVMName, -1, interval,
                                         nDays,
                                         false, out pemb);

            if (bGetPerfData == false) {
                return 0;
            }

            return 1;
        }

        //This function returns all combined performance counter values for the given period of time
        public int GetPerformanceCounters(ManagedObjectReference vmMoref,
                                         string strVMName,
                                         System.Collections.Generic.Dictionary<wEAlarmCondition,
                                         System.Tuple<int, int>> cond,
                                         ref PerfEntityMetricBase pemb)
        {
            // Returns at once with the first non-1 code from GetPerformanceCounter (-1 or 0). It
            // returns 1 when every condition was read and 0 on an exception. An empty dictionary
            // returns 1 and leaves pemb untouched.
            string strMsg = "GetPerformanceCounters";

            try
            {
                // Each call sets pemb. The first PerfEntityMetric is kept and the series of the later
                // ones are appended to it; a result of another type replaces pemb.
                PerfEntityMetric combined = null;
                foreach (var condition in cond)
                {
                    var counter       = condition.Key;
                    int nDays         = condition.Value.Item1;
                    int nConditionVal = condition.Value.Item2;

                    // nConditionVal is a local copy here, so the CPU rescaling does not reach the
                    // caller.
                    var perfCounter = GetPerformanceCounter (vmMoref, strVMName, counter, nDays, ref nConditionVal, ref pemb);
                    if (perfCounter != 1)
                        return perfCounter;
                    var metric = pemb as PerfEntityMetric;
                    if (combined != null && metric != null) {
                        // The first PerfEntityMetric object itself is extended, so the object
                        // returned by the first call ends up holding every series; two conditions
                        // with one series each leave it with two.
                        combined.value = (combined.value ?? new PerfMetricSeries[0]).Concat(metric.value ?? new PerfMetricSeries[0]).ToArray();
                        pemb = combined;
                    }
                    else
                        combined = metric;
                }

                return 1;
            }
            catch (Exception ex)
            {
                m_logger.Debug(strMsg, "exception - {0}", ex.ToString());
            }

            return 0;
        }

        private void
            LogAvailablePerfMetrics(PerfMetricId[] availPerfMetricIds)
        {
            // Fetches the server counter list again and logs each counter the entity offers. A
            // counter is logged once per matching metric id, so a counter with several instances
            // appears several times.
            string strMsg = "LogAvailablePerfMetrics";

            PerfCounterInfo[] counters =
                (PerfCounterInfo[]) m_vmUtils._GetPropFromMoref(
                    m_connection.ServiceContent.perfManager,
                    "perfCounter");

            for (int i = 0; i < counters.Length; i++) {
                for (int j = 0; j < availPerfMetricIds.Length; j++) {
                    if (availPerfMetricIds[j].counterId == counters[i].key) {
                        m_logger.Debug(strMsg, "{0} {1} {2}   {3}",
                                counters[i].key,
                                counters[i].groupInfo.key,
                                counters[i].nameInfo.key,
                                counters[i].nameInfo.summary);
                    }
                }
            }
        }
    }
}
