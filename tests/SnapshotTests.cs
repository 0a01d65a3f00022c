/*
 * Drives snapshot creation, lookup, revert and removal through TalneRen on VMs of the StandIn
 * fixture. Most calls return 1 or true on success, and 0, false or an empty string for unknown VMs
 * and snapshots. Creation returns the new snapshot's moref through its ref argument. The exact
 * counts asserted here assume a VM has no snapshots of that kind when a test starts, so the tests
 * that snapshot VM remove what they create. The revert test uses a VM of its own.
 */
using System;
using System.IO;
using System.Linq;
using Vim25Api;
using VMInfoPropFlags;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class SnapshotTests : IClassFixture<StandIn>, IDisposable
    {
        private const string VM = "DC0_H0_VM0";
        private const string OTHER = "DC0_C0_RP0_VM0";
        private readonly TalneRen m_ti;

        public SnapshotTests(StandIn vc)
        {
            m_ti = vc.Connect();
        }

        public void Dispose()
        {
            m_ti.Disconnect();
        }

        [Fact]
        public void BackupSnapshotIsCreatedCountedDescribedAndRemoved()
        {
            string snap = "";
            // snap receives the new snapshot's moref, which the later info, file name, size and
            // remove calls take.
            Assert.Equal(1, m_ti.CreateBackupSnapshot(VM, "", false, false, ref snap));
            int count;
            Assert.Equal(1, m_ti.CountBackupSnapshots(VM, "", out count));
            Assert.Equal(1, count);

            string name, manifest;
            DateTime created;
            bool quiesced;
            Assert.True(m_ti.GetSnapshotInfo(VM, "", snap, out name, out created, out manifest, out quiesced));
            // Backup snapshots carry the fixed name __GX_BACKUP__, and their file name ends in
            // .vmsn.
            Assert.Equal("__GX_BACKUP__", name);
            Assert.EndsWith(".vmsn", m_ti.GetSnapshotFileNameUsingSnapMoref(VM, "", snap));
            UInt64 size;
            Assert.True(m_ti.GetSnapshotSize(VM, "", snap, out size));

            Assert.Equal(1, m_ti.RemoveSnapshot(VM, "", snap));
            Assert.Equal(1, m_ti.CountBackupSnapshots(VM, "", out count));
            Assert.Equal(0, count);
        }

        [Fact]
        public void NamedSnapshotsAreRevertedToAndFoundByName()
        {
            string first = "", second = "";
            Assert.Equal(1, m_ti.CreateSnapshotWithName(VM, "", "first", "", false, false, ref first));
            Assert.Equal(1, m_ti.CreateSnapshotWithName(VM, "", "second", "with a description", false, false, ref second));
            // Called with no property flags, only to get the VM's moRef, which the
            // underscore-prefixed lookups below take.
            ManagedObjectReference vmMoref = m_ti.GetVMInfoForVM(VM, "", "", 0, 0).moRef;
            Assert.Equal(second, m_ti._GetSnapshotMorefFromVMMorefBySnapName(vmMoref, "second").Value);

            Assert.True(m_ti.RevertToSnapshot(VM, "", first));
            // Reverting to first makes it the VM's current snapshot, read straight from the
            // snapshot property.
            Assert.Equal(first, ((VirtualMachineSnapshotInfo)m_ti._GetPropFromMoref(vmMoref, "snapshot")).currentSnapshot.Value);
            Assert.Equal(1, m_ti.RevertToCurrentSnapshot(VM, ""));

            string task = "";
            // The task variant hands back the task moref, which starts with task-. Once first is
            // removed too, the snapshot property is null.
            Assert.Equal(1, m_ti.RemoveSnapshot_Task(VM, "", second, ref task));
            Assert.StartsWith("task-", task);
            Assert.Equal(1, m_ti.RemoveSnapshot(VM, "", first));
            Assert.Null(m_ti._GetPropFromMoref(vmMoref, "snapshot"));
        }

        [Fact]
        public void RemovingSnapshotsDeletesOnlyTheirOwnFiles()
        {
            string first = "", second = "";
            Assert.Equal(1, m_ti.CreateBackupSnapshot(VM, "", false, false, ref first));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(VM, "", false, false, ref second));
            Assert.Equal(1, m_ti.RemoveSnapshot(VM, "", first));
            Assert.Equal(1, m_ti.RemoveSnapshots(VM, ""));
            // Sorted ordinally, the upper-case VM name comes before disk1, and disk1-flat precedes
            // disk1. because a hyphen sorts below a dot. No snapshot files may remain.
            Assert.Equal(new[] { VM + ".nvram", VM + ".vmx", "disk1-flat.vmdk", "disk1.vmdk", "vmware.log" },
                m_ti.GetFilesOnDSForHost("DC0_H0", "LocalDS_0", VM, "", false).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void RevertsBringBackTheHardwareAndPowerStateTheSnapshotRecorded()
        {
            const string vm = "DC0_C0_RP0_VM1";
            // Reads the VM with its disk and network lists. A positive count reconfigures it first
            // and is returned with the power state, while 0 only reads.
            Func<long, long[]> cpusAndPower = cpus =>
            {
                SVMInfoLib info = m_ti.GetVMInfoForVM(vm, "", "", S_VM_PROP.VM_PROP_VM_DISK_LIST | S_VM_PROP.VM_PROP_VM_NW_LIST, 0);
                if (cpus > 0)
                {
                    info.numOfCPU = cpus;
                    Assert.True(m_ti.ReconfigVM(ref info));
                }
                return new[] { info.numOfCPU, info.poweredState };
            };
            string off = "", on = "";
            // off records 1 CPU and power state 0; on is taken after setting 2 CPUs, with the
            // first flag true. After setting 4 CPUs and powering off, reverting to on gives 2 CPUs
            // and state 1, and reverting to off gives 1 CPU and state 0.
            Assert.Equal(1, m_ti.CreateSnapshotWithName(vm, "", "off", "", false, false, ref off));
            cpusAndPower(2);
            Assert.Equal(1, m_ti.CreateSnapshotWithName(vm, "", "on", "", true, false, ref on));
            cpusAndPower(4);
            Assert.Equal(1, m_ti.PowerOffVM(vm, ""));

            Assert.Equal(1, m_ti.RevertToCurrentSnapshot(vm, ""));
            Assert.Equal(new long[] { 2, 1 }, cpusAndPower(0));
            Assert.True(m_ti.RevertToSnapshot(vm, "", off));
            Assert.Equal(new long[] { 1, 0 }, cpusAndPower(0));
        }

        [Fact]
        public void ReplicationAndOldBackupSnapshotsAreCountedAndRemoved()
        {
            string snap = "";
            // snap keeps only the last moref; the VM ends up with one replication snapshot and two
            // backup snapshots.
            Assert.Equal(1, m_ti.CreateReplicationSnapshot(OTHER, "", false, false, ref snap));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(OTHER, "", false, false, ref snap));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(OTHER, "", false, false, ref snap));
            int count;
            Assert.Equal(1, m_ti.CountReplicationSnapshots(OTHER, "", out count));
            Assert.Equal(1, count);

            // With 1 both backups stay (count 2), and with -1 both go (count 0). Neither call, nor
            // RemoveSnapshots, touches the replication snapshot, which is still counted as 1 at
            // the end.
            Assert.Equal(1, m_ti.RemoveOldSnapshots(OTHER, "", 1));
            Assert.Equal(1, m_ti.CountBackupSnapshots(OTHER, "", out count));
            Assert.Equal(2, count);
            Assert.Equal(1, m_ti.RemoveOldSnapshots(OTHER, "", -1));
            Assert.Equal(1, m_ti.CountBackupSnapshots(OTHER, "", out count));
            Assert.Equal(0, count);
            Assert.Equal(1, m_ti.CreateBackupSnapshot(OTHER, "", false, false, ref snap));
            Assert.Equal(1, m_ti.RemoveSnapshots(OTHER, ""));
            Assert.Equal(1, m_ti.CountBackupSnapshots(OTHER, "", out count));
            Assert.Equal(0, count);
            Assert.Equal(1, m_ti.CountReplicationSnapshots(OTHER, "", out count));
            Assert.Equal(1, count);
        }

        [Fact]
        public void UnknownSnapshotsVMsAndAVMWithoutSnapshotsFail()
        {
            string name, manifest;
            DateTime created;
            bool quiesced;
            // DC0_H0_VM1 exists but has no snapshots, so lookups of an unknown snapshot fail while
            // counting succeeds with 0. For a VM that does not exist, counting itself returns 0.
            Assert.False(m_ti.GetSnapshotInfo("DC0_H0_VM1", "", "snapshot-999", out name, out created, out manifest, out quiesced));
            Assert.False(m_ti.RevertToSnapshot("DC0_H0_VM1", "", "snapshot-999"));
            Assert.Equal(0, m_ti.RevertToCurrentSnapshot("DC0_H0_VM1", ""));
            Assert.Equal("", m_ti.GetSnapshotFileNameUsingSnapMoref("DC0_H0_VM1", "", "snapshot-999"));
            int count;
            Assert.Equal(1, m_ti.CountBackupSnapshots("DC0_H0_VM1", "", out count));
            Assert.Equal(0, count);
            string snap = "";
            Assert.Equal(0, m_ti.CreateBackupSnapshot("NoSuchVM", "", false, false, ref snap));
            Assert.Equal(0, m_ti.CountBackupSnapshots("NoSuchVM", "", out count));
            UInt64 size;
            Assert.False(m_ti.GetSnapshotSize("NoSuchVM", "", "snapshot-1", out size));
        }
    }
}
