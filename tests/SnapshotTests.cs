using System;
using Vim25Api;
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
            Assert.Equal(1, m_ti.CreateBackupSnapshot(VM, "", false, false, ref snap));
            int count;
            Assert.Equal(1, m_ti.CountBackupSnapshots(VM, "", out count));
            Assert.Equal(1, count);

            string name, manifest;
            DateTime created;
            bool quiesced;
            Assert.True(m_ti.GetSnapshotInfo(VM, "", snap, out name, out created, out manifest, out quiesced));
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
            ManagedObjectReference vmMoref = m_ti.GetVMInfoForVM(VM, "", "", 0, 0).moRef;
            Assert.Equal(second, m_ti._GetSnapshotMorefFromVMMorefBySnapName(vmMoref, "second").Value);

            Assert.True(m_ti.RevertToSnapshot(VM, "", first));
            Assert.Equal(first, ((VirtualMachineSnapshotInfo)m_ti._GetPropFromMoref(vmMoref, "snapshot")).currentSnapshot.Value);
            Assert.Equal(1, m_ti.RevertToCurrentSnapshot(VM, ""));

            string task = "";
            Assert.Equal(1, m_ti.RemoveSnapshot_Task(VM, "", second, ref task));
            Assert.StartsWith("task-", task);
            Assert.Equal(1, m_ti.RemoveSnapshot(VM, "", first));
            Assert.Null(m_ti._GetPropFromMoref(vmMoref, "snapshot"));
        }

        [Fact]
        public void ReplicationAndOldBackupSnapshotsAreCountedAndRemoved()
        {
            string snap = "";
            Assert.Equal(1, m_ti.CreateReplicationSnapshot(OTHER, "", false, false, ref snap));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(OTHER, "", false, false, ref snap));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(OTHER, "", false, false, ref snap));
            int count;
            Assert.Equal(1, m_ti.CountReplicationSnapshots(OTHER, "", out count));
            Assert.Equal(1, count);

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
