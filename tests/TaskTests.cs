/*
 * Exercises the task helpers of TalneRen (WaitForTask, CheckTaskProgress, CancelTask,
 * CheckNewVMTaskProgress and the per-VM running-task lookups) against a server fixture started
 * with command-line options. Each test connects its own TalneRen, starts tasks either through the
 * wrapper or directly through its _connection.Service, reads them back through the wrapper and
 * disconnects at its end. TaskTests share one SlowStandIn, whose four-second task time keeps a
 * relocate running long enough to observe and cancel it. TaskHistoryTests use ExpiringStandIn so
 * that a finished task drops out of the live objects and has to be read from the history. Find and
 * HostOf resolve inventory paths and a VM's current host for the assertions.
 */
using System;
using System.Threading;
using Vim25Api;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>A stand-in whose tasks run for four seconds after the call that asks for them.</summary>
    public class SlowStandIn : StandIn
    {
        /// <summary>
        /// Passes the option pair -task-time 4s to the base constructor; the four seconds leave
        /// room for the one-second WaitForTask, the progress check and the cancel in
        /// ARunningRelocateIsSeenOnTheVMWithProgressAndIsCancelled.
        /// </summary>
        public SlowStandIn() : base("-task-time", "4s")
        {
        }
    }

    /// <summary>A stand-in whose finished tasks leave the live objects a second after they end.</summary>
    public class ExpiringStandIn : StandIn
    {
        /// <summary>
        /// The one-second expiry is shorter than the 2500 ms sleep in
        /// AnExpiredTaskIsReadFromTheHistory, so by the time that test reads its tasks they are
        /// gone from the live objects.
        /// </summary>
        public ExpiringStandIn() : base("-task-expiry", "1s")
        {
        }
    }

    /// <summary>
    /// Kept apart from TaskTests because it needs the expiring fixture rather than the slow one;
    /// xUnit creates one fixture instance per test class and shares it among that class's tests.
    /// </summary>
    public class TaskHistoryTests : IClassFixture<ExpiringStandIn>
    {
        private readonly ExpiringStandIn m_vc;

        public TaskHistoryTests(ExpiringStandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void AnExpiredTaskIsReadFromTheHistory()
        {
            TalneRen wrapper = m_vc.Connect();
            string task = "", last = "";
            bool complete, failed;
            int progress;
            // Relocates a VM to DC0_C0_H0 and keeps the task id; if the call fails, the wrapper's
            // last error becomes the assertion message.
            Assert.True(wrapper.RelocateVM_Task("DC0_C0_RP0_VM1", "", "DC0_C0_H0", "", "", false, null, ref task), wrapper.GetLastErrorString());
            // More than a history page (100) of later tasks, each failing: powering on a VM that is on.
            ManagedObjectReference vm = TaskTests.Find(wrapper, "DC0/vm/DC0_H0_VM0");
            // 120 failing power-ons put the relocate more than one 100-entry page back in the
            // history; last keeps the id of the final power-on.
            for (int i = 0; i < 120; i++)
                last = wrapper._connection.Service.PowerOnVM_Task(vm, null).Value;
            // Waits past the fixture's one-second expiry so the finished tasks leave the live
            // objects.
            Thread.Sleep(2500);
            // A null info property shows the relocate can no longer be read as a live object, so
            // the reads that follow must reach the history.
            Assert.Null(wrapper._GetPropFromMoref(new ManagedObjectReference { type = "Task", Value = task }, "info"));

            // The expired relocate is still reported as complete and not failed.
            Assert.True(wrapper.WaitForTask(task, 30, out complete, out failed));
            Assert.True(complete && !failed);
            // The last power-on is also read back from the history as complete and failed, with
            // the server's error left in GetLastErrorString.
            Assert.True(wrapper.CheckTaskProgress(last, out complete, out failed, out progress));
            Assert.True(complete && failed);
            Assert.NotEmpty(wrapper.GetLastErrorString());
            wrapper.Disconnect();
        }
    }

    /// <summary>
    /// Shares one SlowStandIn among its tests, so each task they start takes four seconds.
    /// </summary>
    public class TaskTests : IClassFixture<SlowStandIn>
    {
        private readonly SlowStandIn m_vc;

        public TaskTests(SlowStandIn vc)
        {
            m_vc = vc;
        }

        /// <summary>
        /// Resolves an inventory path such as DC0/vm/DC0_H0_VM0 through the server's search index;
        /// it is internal so TaskHistoryTests can use it too.
        /// </summary>
        internal static ManagedObjectReference Find(TalneRen wrapper, string path)
        {
            return wrapper._connection.Service.FindByInventoryPath(wrapper._connection.ServiceContent.searchIndex, path);
        }

        private static string HostOf(TalneRen wrapper, string vm)
        {
            // Reads the VM's runtime.host and returns the reference's Value, so it can be compared
            // with what Find returns for a host path.
            return ((ManagedObjectReference)wrapper._GetPropFromMoref(Find(wrapper, "DC0/vm/" + vm), "runtime.host")).Value;
        }

        [Fact]
        public void ARunningRelocateIsSeenOnTheVMWithProgressAndIsCancelled()
        {
            TalneRen wrapper = m_vc.Connect();
            string task = "", running, name;
            bool complete, failed;
            int progress;
            string host = HostOf(wrapper, "DC0_C0_RP0_VM0");
            // Precondition: the VM must not already be on DC0_C0_H2, or the later check that the
            // host is unchanged after the cancel would prove nothing.
            Assert.NotEqual(Find(wrapper, "DC0/host/DC0_C0/DC0_C0_H2").Value, host);
            Assert.True(wrapper.RelocateVM_Task("DC0_C0_RP0_VM0", "", "DC0_C0_H2", "", "", false, null, ref task), wrapper.GetLastErrorString());
            // While the four-second task runs, both lookups on the VM return the relocate's id,
            // and CheckForRunningTaskOnVM also names it RelocateVM_Task.
            Assert.True(wrapper.IsRelocateTaskInProgress("DC0_C0_RP0_VM0", "", out running));
            Assert.Equal(task, running);
            Assert.True(wrapper.CheckForRunningTaskOnVM("DC0_C0_RP0_VM0", "", out running, out name));
            Assert.Equal(new[] { task, "RelocateVM_Task" }, new[] { running, name });

            // A one-second wait returns true while complete stays false, so the return value alone
            // does not mean the task has ended.
            Assert.True(wrapper.WaitForTask(task, 1, out complete, out failed));
            Assert.False(complete);
            Assert.True(wrapper.CheckTaskProgress(task, out complete, out failed, out progress));
            Assert.False(complete);
            // About one second into a four-second task, progress is expected to lie between 10 and
            // 90 percent.
            Assert.InRange(progress, 10, 90);

            // Cancelling leaves the task complete and failed, with an error containing canceled,
            // and the VM back on its original host.
            Assert.True(wrapper.CancelTask(task));
            Assert.True(wrapper.CheckTaskProgress(task, out complete, out failed, out progress));
            Assert.True(complete && failed);
            Assert.Contains("canceled", wrapper.GetLastErrorString());
            Assert.Equal(host, HostOf(wrapper, "DC0_C0_RP0_VM0"));
            // With nothing running, IsRelocateTaskInProgress still returns true but with an empty
            // id, while CheckForRunningTaskOnVM returns false.
            Assert.True(wrapper.IsRelocateTaskInProgress("DC0_C0_RP0_VM0", "", out running));
            Assert.Equal("", running);
            Assert.False(wrapper.CheckForRunningTaskOnVM("DC0_C0_RP0_VM0", "", out running, out name));
            wrapper.Disconnect();
        }

        [Fact]
        public void AFinishedTaskIsWaitedForAndCannotBeCancelled()
        {
            TalneRen wrapper = m_vc.Connect();
            string task = "";
            bool complete, failed;
            Assert.True(wrapper.RelocateVM_Task("DC0_C0_RP0_VM1", "", "DC0_C0_H0", "", "", false, null, ref task), wrapper.GetLastErrorString());
            // A 30-second timeout is well beyond the four-second task time.
            Assert.True(wrapper.WaitForTask(task, 30, out complete, out failed));
            Assert.True(complete && !failed);
            Assert.Equal(Find(wrapper, "DC0/host/DC0_C0/DC0_C0_H0").Value, HostOf(wrapper, "DC0_C0_RP0_VM1"));
            // CancelTask returns false for a task that has already finished.
            Assert.False(wrapper.CancelTask(task));

            // A task the server fails: powering on a VM that is on.
            task = wrapper._connection.Service.PowerOnVM_Task(Find(wrapper, "DC0/vm/DC0_H0_VM0"), null).Value;
            // WaitForTask returns true for a task that ended in failure; the failure shows in the
            // out flags and in GetLastErrorString.
            Assert.True(wrapper.WaitForTask(task, 30, out complete, out failed));
            Assert.True(complete && failed);
            Assert.NotEmpty(wrapper.GetLastErrorString());
            wrapper.Disconnect();
        }

        [Fact]
        public void ANewVMTaskGivesTheNewVMsGuidAndOtherResultsNone()
        {
            TalneRen wrapper = m_vc.Connect();
            ManagedObjectReference vm = Find(wrapper, "DC0/vm/DC0_H0_VM1");
            VirtualMachineCloneSpec spec = new VirtualMachineCloneSpec();
            spec.location = new VirtualMachineRelocateSpec();
            spec.location.host = Find(wrapper, "DC0/host/DC0_C0/DC0_C0_H1");
            spec.location.pool = Find(wrapper, "DC0/host/DC0_C0/Resources");
            // Clones through the raw service into the source VM's parent folder, with the target
            // host and pool set in the relocate spec.
            string task = wrapper._connection.Service.CloneVM_Task(vm, (ManagedObjectReference)wrapper._GetPropFromMoref(vm, "parent"), "TaskTestsClone", spec).Value;
            bool complete, failed;
            int progress;
            string guid;
            // SetUseInstanceUuid picks the UUID that CheckNewVMTaskProgress hands back:
            // config.instanceUuid when true and config.uuid when false, as the two comparisons
            // below show.
            wrapper.SetUseInstanceUuid(true);
            Assert.True(wrapper.CheckNewVMTaskProgress(task, out complete, out failed, out progress, out guid));
            // Right after the clone starts, guid must be empty unless the task has already
            // completed; the conditional expression folds both cases into one assertion.
            Assert.Equal("", complete ? "complete" : guid);
            Assert.True(wrapper.WaitForTask(task, 30, out complete, out failed));
            Assert.True(wrapper.CheckNewVMTaskProgress(task, out complete, out failed, out progress, out guid));
            ManagedObjectReference clone = Find(wrapper, "DC0/vm/TaskTestsClone");
            Assert.Equal((string)wrapper._GetPropFromMoref(clone, "config.instanceUuid"), guid);
            Assert.Equal(spec.location.host.Value, HostOf(wrapper, "TaskTestsClone"));
            wrapper.SetUseInstanceUuid(false);
            // Reading the same finished task again after switching instance UUIDs off gives
            // config.uuid instead.
            Assert.True(wrapper.CheckNewVMTaskProgress(task, out complete, out failed, out progress, out guid));
            Assert.Equal((string)wrapper._GetPropFromMoref(clone, "config.uuid"), guid);

            // A task whose result is not an object reference.
            ManagedObjectReference browser = (ManagedObjectReference)wrapper._GetPropFromMoref(Find(wrapper, "DC0/host/DC0_H0/DC0_H0"), "datastoreBrowser");
            // A datastore search finishes with a result that is not a ManagedObjectReference, so
            // the overload with a result out parameter returns true with result null.
            task = wrapper._connection.Service.SearchDatastore_Task(browser, "[LocalDS_0]", new HostDatastoreBrowserSearchSpec()).Value;
            Assert.True(wrapper.WaitForTask(task, 30, out complete, out failed));
            ManagedObjectReference result;
            Assert.True(wrapper.CheckTaskProgress(task, out complete, out failed, out progress, out result));
            Assert.True(complete && !failed && result == null);
            wrapper.Disconnect();
        }

        [Fact]
        public void UnknownTasksAndVMsAreReported()
        {
            TalneRen wrapper = m_vc.Connect();
            bool complete, failed;
            int progress;
            string running, name;
            // An id the server does not know makes the progress and cancel calls return false, as
            // does a VM name missing from the inventory for both running-task lookups.
            Assert.False(wrapper.CheckTaskProgress("task-999999", out complete, out failed, out progress));
            Assert.False(wrapper.CancelTask("task-999999"));
            Assert.False(wrapper.CheckForRunningTaskOnVM("NoSuchVM", "", out running, out name));
            Assert.False(wrapper.IsRelocateTaskInProgress("NoSuchVM", "", out running));
            wrapper.Disconnect();
        }
    }
}
