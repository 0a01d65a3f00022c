/*
 * Checks TalneRen's VM idle test and performance-sample queries against the server the StandIn
 * fixture starts, using the powered-on VM DC0_H0_VM0. The constructor connects and resolves that
 * VM's managed object reference once, and Dispose disconnects after each test. Condition builds
 * the one-entry condition map that IsVMIdle and GetPerformanceCounters both take, and tests add
 * entries to it for multi-condition cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The VM idle check and the performance counters, computed from the samples the stand-in's performance
    /// manager reports for the powered-on VM DC0_H0_VM0 (DC0_C0_APP0_VM0 is powered off).
    /// </summary>
    public class PerformanceTests : IClassFixture<StandIn>, IDisposable
    {
        private const string VM = "DC0_H0_VM0";
        private readonly StandIn m_standIn;
        private readonly TalneRen m_vc;
        private readonly ManagedObjectReference m_vm;

        public PerformanceTests(StandIn vc)
        {
            m_standIn = vc;
            m_vc = vc.Connect();
            // Single throws unless exactly one browsed entry has this name, so a missing or
            // duplicated VM fails every test at construction.
            m_vm = m_vc.BrowseInventoryByName("DC0_H0", EInventoryTypeLib.Host, 1, 0).Single(v => v.strName == VM).moRef;
        }

        public void Dispose()
        {
            m_vc.Disconnect();
        }

        private static Dictionary<wEAlarmCondition, Tuple<int, int>> Condition(wEAlarmCondition condition, int threshold)
        {
            // The tuple's first item is fixed at 1 and its second is the threshold the tests vary.
            return new Dictionary<wEAlarmCondition, Tuple<int, int>> { { condition, Tuple.Create(1, threshold) } };
        }

        [Fact]
        public void EveryConditionHasSamplesAndIsIdleOnlyOverThem()
        {
            foreach (wEAlarmCondition condition in Enum.GetValues(typeof(wEAlarmCondition)))
            {
                var samples = new List<long>();
                Assert.True(m_vc.GetPerformanceValuesForVM(VM, m_vm.Value, condition, 1, ref samples), condition.ToString());
                Assert.NotEmpty(samples);
                // At least one positive sample is what lets threshold 0 below read as busy.
                Assert.Contains(samples, s => s > 0);

                // With a positive sample, threshold 0 is exceeded, so the result is 0 (not idle);
                // at 1000000 no sample exceeds it, giving 1.
                Assert.Equal(0, m_vc.IsVMIdle(VM, "", Condition(condition, 0)));
                Assert.Equal(1, m_vc.IsVMIdle(VM, "", Condition(condition, 1000000)));
            }

            var both = Condition(wEAlarmCondition.ALARM_CONDN_MEM, 1000000);
            both.Add(wEAlarmCondition.ALARM_CONDN_DISK, Tuple.Create(1, 0));
            // Memory is under its 1000000 threshold but disk exceeds 0, so the VM is not idle;
            // raising disk to 1000000 makes it idle, showing every condition must be met.
            Assert.Equal(0, m_vc.IsVMIdle(VM, "", both));
            both[wEAlarmCondition.ALARM_CONDN_DISK] = Tuple.Create(1, 1000000);
            Assert.Equal(1, m_vc.IsVMIdle(VM, "", both));
        }

        [Fact]
        public void APoweredOffOrUnknownVMIsNotIdleAndHasNoValues()
        {
            Assert.Equal(0, m_vc.IsVMIdle("DC0_C0_APP0_VM0", "", Condition(wEAlarmCondition.ALARM_CONDN_CPU, 1000000)));
            Assert.Equal(0, m_vc.IsVMIdle("novm", "", Condition(wEAlarmCondition.ALARM_CONDN_CPU, 1000000)));
            var samples = new List<long>();
            Assert.False(m_vc.GetPerformanceValuesForVM("novm", "vm-0", wEAlarmCondition.ALARM_CONDN_CPU, 1, ref samples));
            // 99 is outside the defined conditions, so the result is 0.
            Assert.Equal(0, m_vc.IsVMIdle(VM, "", Condition((wEAlarmCondition)99, 1000000)));
        }

        [Fact]
        public void GetPerformanceCountersReturnsTheSamplesAlsoAfterAReconnect()
        {
            for (int connect = 0; connect < 2; connect++)
            {
                PerfEntityMetricBase metric = null;
                Assert.Equal(1, m_vc.GetPerformanceCounters(m_vm, VM, Condition(wEAlarmCondition.ALARM_CONDN_DISK_WRITE, 0), ref metric));
                PerfEntityMetric samples = (PerfEntityMetric)metric;
                Assert.NotEmpty(samples.sampleInfo);
                // Each sample timestamp pairs with one value in the single integer series
                // returned.
                Assert.Equal(samples.sampleInfo.Length, ((PerfMetricIntSeries)samples.value.Single()).value.Length);

                Assert.Equal(1, m_vc.Disconnect());
                // Reconnecting the same wrapper must let the next loop pass query again
                // successfully.
                Assert.Equal(1, m_vc.Connect(m_standIn.Url, m_standIn.User, m_standIn.Password));
            }
            PerfEntityMetricBase both = null;
            var cpuAndMem = Condition(wEAlarmCondition.ALARM_CONDN_CPU, 0);
            cpuAndMem.Add(wEAlarmCondition.ALARM_CONDN_MEM, Tuple.Create(1, 0));
            Assert.Equal(1, m_vc.GetPerformanceCounters(m_vm, VM, cpuAndMem, ref both));
            // Two conditions yield series for two distinct counter ids.
            Assert.Equal(2, ((PerfEntityMetric)both).value.Select(s => s.id.counterId).Distinct().Count());
            PerfEntityMetricBase none = null;
            Assert.Equal(-1, m_vc.GetPerformanceCounters(m_vm, VM, Condition((wEAlarmCondition)99, 0), ref none));
        }
    }
}
