/*
 * Works out how many hours ago a virtual machine was powered off by reading its vSphere event
 * history. initialize stores the service handles and the VM reference. CreateEventHistoryCollector
 * must run before the other calls, since each of them uses the collector it stores.
 * CreateEventFilterSpec builds the property request that ParseEvents or ParseHostEvents pass to
 * RetrieveProperties. The parse methods then hand matching events to GetPowerOffTime, which writes
 * the hour count through the ref argument, and DestroyEventHistoryCollector releases the collector
 * afterwards.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Web.Services.Protocols;
using Vim25Api;
using CVVSWrapperLibManaged;

namespace VISDKWrapper
{
    public class EventHistoryCollectorMonitor
    {
        VimService m_vimService;
        ServiceContent m_serviceContent;
        /// <summary>
        /// Set only by CreateEventHistoryCollector; null until then, so every other method here
        /// depends on that call having run.
        /// </summary>
        ManagedObjectReference m_evtHistoryCollector;
        ManagedObjectReference m_vmMoref;
        EvDebugWrapper m_logger;
        /// <summary>
        /// Source of the server's clock, so that event ages are measured against server time rather
        /// than local time.
        /// </summary>
        SvcConnection _mconnection;

        public void initialize(SvcConnection _connection,VimService service, Vim25Api.ServiceContent serviceContent, ManagedObjectReference vmMoref, EvDebugWrapper logger)
        {
            m_vimService = service;
            m_serviceContent = serviceContent;
            m_vmMoref = vmMoref;
            m_logger = logger;
            _mconnection = _connection;
        }

        /// <summary>
        /// Any failure, including a collector that was never created, is only logged at debug level
        /// and not rethrown.
        /// </summary>
        public void DestroyEventHistoryCollector()
        {
            string sFunticName = "DestroyEventHistoryCollector";
            try
            {
                m_vimService.DestroyCollector(m_evtHistoryCollector);
            }
            catch (Exception ex)
            {
                m_logger.Debug(sFunticName, "Exception : {0}", ex.Message);
            }
        }

        /// <summary>
        /// The collector only gathers events whose entity is the stored VM reference.
        /// </summary>
        public void CreateEventHistoryCollector()
        {
            EventFilterSpec spec = new EventFilterSpec();
            spec.entity = new EventFilterSpecByEntity();
            spec.entity.entity = m_vmMoref;
            m_evtHistoryCollector = m_vimService.CreateCollectorForEvents(m_serviceContent.eventManager, spec);

        }


        /// <summary>
        /// Requests only the collector's latestPage property, with no traversal (empty selectSet),
        /// and skip set to false so that the collector object itself is reported.
        /// </summary>
        public PropertyFilterSpec CreateEventFilterSpec()
        {
            PropertySpec propSpec = new PropertySpec();
            propSpec.all = false;
            propSpec.allSpecified = true;
            propSpec.pathSet = new string[] { "latestPage" };
            propSpec.type = m_evtHistoryCollector.type;

            PropertySpec[] specSet = new PropertySpec[] { propSpec };

            ObjectSpec objSpec = new ObjectSpec();
            objSpec.obj = m_evtHistoryCollector;
            objSpec.skip = false;
            objSpec.skipSpecified = true;
            objSpec.selectSet = new SelectionSpec[0];

            ObjectSpec[] objSet = new ObjectSpec[] { objSpec };

            PropertyFilterSpec spec = new PropertyFilterSpec();
            spec.propSet = specSet;
            spec.objectSet = objSet;

            return spec;
        }
        /// <summary>
        /// Past events give a negative span; for example, an event 2 days 5 hours 40 minutes before
        /// server time gives Days -2 and Hours -5, so -48 + -5 = -53, negated to 53. Leftover
        /// minutes are dropped.
        /// </summary>
        public void GetPowerOffTime(Event evt, ref int nPowerOffHours)
        {
            string sFunticName = "GetPowerOffTime";
            DateTime dtCurServerTime = _mconnection.GetCurrentServerTime();
            int nHoursOld = (evt.createdTime - dtCurServerTime).Days * 24;
            int nPowerOffHourstmp = nHoursOld + (evt.createdTime - dtCurServerTime).Hours;
            nPowerOffHours = nPowerOffHourstmp * -1;
            m_logger.Error(sFunticName, "Time on Server       : {0}", dtCurServerTime.ToLocalTime().ToString());
            m_logger.Error(sFunticName, "Power off event Time : {0}", evt.createdTime.ToLocalTime().ToString());

            m_logger.Error(sFunticName, "Power off Hours      : {0}", nPowerOffHours.ToString());

        }
        /// <summary>
        /// Returns true when the event settles the answer and the scan should stop. VM or host
        /// connect and disconnect events also count as the power-off moment, and a power-on event
        /// found first yields 0 hours.
        /// </summary>
        private bool CheckForPowerOffEvent(ref Event evt, ref int nPowerOffHours)
        {
            string sFunticName = "CheckForPowerOffEvent";
            if (evt is VmDisconnectedEvent ||  evt is VmConnectedEvent || evt is HostDisconnectedEvent || evt is HostConnectedEvent)
            {
                m_logger.Debug(sFunticName, "We have found a Host disconnect\\Connected Event before finding a power off event. We will consider this as the power off time. ");
                GetPowerOffTime(evt, ref nPowerOffHours);
                return true;
            }
            if (evt is VmPoweredOffEvent)
            {
                GetPowerOffTime(evt, ref nPowerOffHours);
                return true;
            }
            else if (evt is VmPoweredOnEvent)
            {
                m_logger.Debug(sFunticName, "We have found a Power on event before finding a power off event on this VM which is powered off. This is an error condition, we will consider power off time as 0 in this case");
                nPowerOffHours = 0;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns 1 when nPowerOffHours has been set and 0 when no usable event was found. The
        /// search runs in three stages: the latest page, then earlier pages, then the oldest event.
        /// </summary>
        public int ParseEvents(PropertyFilterSpec spec, ref int nPowerOffHours)
        {
            string sFunticName = "ParseEvents";

            ObjectContent[] objs = m_vimService.RetrieveProperties(m_serviceContent.propertyCollector, new PropertyFilterSpec[] { spec });
            // When objs is non-null, its first element is assumed to exist; only its propSet is
            // checked for null.
            if (objs == null)
            {
                m_logger.Debug(sFunticName, "No Events retrieved! VM={0}",
                m_vmMoref.Value);
                return 0;
            }
            // An empty latestPage becomes an empty array, so the loop is skipped and the later
            // events.Length check fails.
            Event[] events = (objs[0].propSet == null) ? new Event[0] : (Event[])objs[0].propSet[0].val;
            for(int nEvtCnt = 0; nEvtCnt < events.Length; nEvtCnt++)
            {
                Event evt = events[nEvtCnt];
                m_logger.DebugLvl(sFunticName, 2, "Time : {0} {1} {2}",evt.createdTime.ToString(),evt.GetType().ToString(), evt.fullFormattedMessage.ToString());
                if (CheckForPowerOffEvent(ref evt, ref nPowerOffHours)) {
                    //found power off time
                    return 1;
                }
            }
            // ResetCollector positions the collector at the latest page, so each
            // ReadPreviousEvents call walks further back in batches of up to 100 until an empty or
            // null batch ends the loop.
            m_vimService.ResetCollector(m_evtHistoryCollector);
            while (true)
            {
                Event[] evtHistoryEvents = m_vimService.ReadPreviousEvents(m_evtHistoryCollector, 100);
                if (evtHistoryEvents == null || evtHistoryEvents.Length == 0)
                {
                    break;
                }
                for(int i = 0; i < evtHistoryEvents.Length; i++)
                {
                    Event evt = evtHistoryEvents[i];
                    m_logger.DebugLvl(sFunticName, 2, "Time : {0} {1} {2}", evt.createdTime.ToString(), evt.GetType().ToString(), evt.fullFormattedMessage.ToString());

                    if (CheckForPowerOffEvent(ref evt, ref nPowerOffHours))
                    {
                        //found power off time
                        return 1;
                    }
                }

            };
            // No deciding event was found, so the collector is rewound to the oldest retained
            // event and only that single event is read.
            m_vimService.RewindCollector(m_evtHistoryCollector);
            Event[] evtHistoryEvents1 = m_vimService.ReadNextEvents(m_evtHistoryCollector, 1);
            if (evtHistoryEvents1 == null || evtHistoryEvents1.Length == 0)
            {
                m_logger.Debug(sFunticName, "No Event found! VM={0}",
                m_vmMoref.Value);
                return 0;
            }

            // The oldest event is used as a fallback only if the latest page held events;
            // otherwise 0 is returned with nPowerOffHours left unchanged.
            if (events.Length > 0)
            {

                Event evt = evtHistoryEvents1[0];
                m_logger.Error(sFunticName, "Using the First event as power off event is not there in the event list.");
                m_logger.Error(sFunticName, "Time : {0} {1} {2}", evt.createdTime.ToString(), evt.GetType().ToString(), evt.fullFormattedMessage.ToString());
                GetPowerOffTime(evt, ref nPowerOffHours);

                return 1;
            }

            m_logger.DebugLvl(sFunticName, 2, "No Events retrieved! VM={0}",
            m_vmMoref.Value);

            return 0;
        }
        /// <summary>
        /// Unlike ParseEvents, this does not check event types: whenever the latest page is
        /// non-empty, the oldest retained event's time is taken as the power-off time. It returns 1
        /// on success and 0 otherwise.
        /// </summary>
        public int ParseHostEvents(PropertyFilterSpec spec, ref int nPowerOffHours)
        {
            string sFunticName = "ParseHostEvents";

            ObjectContent[] objs = m_vimService.RetrieveProperties(m_serviceContent.propertyCollector, new PropertyFilterSpec[] { spec });
            if (objs == null)
            {
                m_logger.Debug(sFunticName, "No Events retrieved! VM={0}",
                m_vmMoref.Value);
                return 0;
            }
            // The latest page is read only to test whether any events exist; its contents are
            // never examined.
            Event[] events = (objs[0].propSet == null) ? new Event[0] : (Event[])objs[0].propSet[0].val;

            // Rewinding moves to the oldest event so that ReadNextEvents with a count of 1 returns
            // that event alone.
            m_vimService.RewindCollector(m_evtHistoryCollector);
            Event[] evtHistoryEvents1 = m_vimService.ReadNextEvents(m_evtHistoryCollector, 1);
            if (evtHistoryEvents1 == null || evtHistoryEvents1.Length == 0)
            {
                m_logger.Debug(sFunticName, "No Event found! VM={0}",
                m_vmMoref.Value);
                return 0;
            }

            if (events.Length > 0)
            {

                Event evt = evtHistoryEvents1[0];
                m_logger.Error(sFunticName, "Using the First event from host Event list.");
                m_logger.Error(sFunticName, "Time : {0} {1} {2}", evt.createdTime.ToString(), evt.GetType().ToString(), evt.fullFormattedMessage.ToString());
                GetPowerOffTime(evt, ref nPowerOffHours);

                return 1;
            }

            m_logger.DebugLvl(sFunticName, 2, "No Events retrieved! VM={0}",
            m_vmMoref.Value);

            return 0;
        }
    }
}
