/*
 * Drives TalneRen's disk operations against the StandIn fixture's inventory and checks each result
 * in two places: the VM's "config" and "layoutEx" properties, and the files of datastore
 * LocalDS_0. Moref, Devices and Disk re-read the VM on every call, so each check sees the state
 * left by the step before it. Local turns a datastore path into a local file path, and Write
 * changes bytes in a disk's flat extent to act as guest writes. The tests cover adding, attaching,
 * removing and re-identifying disks, ISO removal, consolidation, change tracking, block mapping,
 * deleting disk files and stubbing a VM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CVVSWrapperLibManaged;
using Vim25Api;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// xUnit builds one DiskTests per test but shares one StandIn across the class, so each test
    /// opens and closes its own TalneRen connection while the disks, snapshots and files it changes
    /// stay visible to later tests.
    /// </summary>
    public class DiskTests : IClassFixture<StandIn>, IDisposable
    {
        private const string VM = "DC0_H0_VM1";
        /// <summary>
        /// Kept for its URL and credentials, which IsoIsRemovedFromTheCdrom needs to open a
        /// separate SvcConnection.
        /// </summary>
        private readonly StandIn m_vc;
        private readonly TalneRen m_ti;

        public DiskTests(StandIn vc)
        {
            m_vc = vc;
            m_ti = vc.Connect();
        }

        public void Dispose()
        {
            m_ti.Disconnect();
        }

        private ManagedObjectReference Moref(string vm)
        {
            // Looks the VM up by name with the other filters empty or zero and keeps only its
            // reference; every call repeats the lookup.
            return m_ti.GetVMInfoForVM(vm, "", "", 0, 0).moRef;
        }

        private VirtualDevice[] Devices(string vm)
        {
            // Reads the "config" property afresh, so a device list taken after a reconfiguration
            // shows its result.
            return ((VirtualMachineConfigInfo)m_ti._GetPropFromMoref(Moref(vm), "config")).hardware.device;
        }

        private VirtualDisk Disk(string vm, string file)
        {
            // Matches on the backing's full datastore path and yields null when no disk has it,
            // which the tests use to prove a removal; the cast expects every disk to have a file
            // backing.
            return Devices(vm).OfType<VirtualDisk>().FirstOrDefault(d => ((VirtualDeviceFileBackingInfo)d.backing).fileName == file);
        }

        // The stand-in's datastore LocalDS_0 is a folder on this machine.
        private string Local(string file)
        {
            string url = m_ti.GetDSInfoForDS("LocalDS_0", "", "", 0, 0).strDatastorePath;
            // Drops the datastore name and the space after it: in "[LocalDS_0]
            // DC0_H0_VM1/extra.vmdk" the ']' is at index 10, so the substring starts at 12 and
            // "DC0_H0_VM1/extra.vmdk" is joined to the datastore's folder.
            return Path.Combine(url, file.Substring(file.IndexOf(']') + 2));
        }

        // The guest writes to its disk: bytes at an offset of the disk's extent on the datastore.
        private void Write(string disk, long offset, int length)
        {
            // The bytes go to the flat extent ("disk1.vmdk" becomes "disk1-flat.vmdk") and the
            // descriptor is left alone; File.OpenWrite does not truncate, so bytes outside the
            // written range are kept.
            using (FileStream extent = File.OpenWrite(Local(disk).Replace(".vmdk", "-flat.vmdk")))
            {
                extent.Seek(offset, SeekOrigin.Begin);
                extent.Write(Enumerable.Repeat((byte)0xAB, length).ToArray(), 0, length);
            }
        }

        [Fact]
        public void DiskIsAddedGivenANewUuidSizedAndRemoved()
        {
            const string file = "[LocalDS_0] DC0_H0_VM1/extra.vmdk";
            // The size is given in bytes: 2 * 1024 * 1024 = 2097152 comes back as capacityInKB
            // 2048. A return of 1 means success and 0 means failure.
            Assert.Equal(1, m_ti.AddDiskToVM(VM, "", file, 2 * 1024 * 1024, true, false, false, false, false));
            VirtualDisk disk = Disk(VM, file);
            Assert.Equal(2048, disk.capacityInKB);
            Assert.True(File.Exists(Local(file)));

            string uuid = ((VirtualDiskFlatVer2BackingInfo)disk.backing).uuid;
            Assert.Equal(1, m_ti.ChangeDiskUUID(VM, "", file));
            // The disk is looked up again here, because `disk` holds the config as it was read
            // before ChangeDiskUUID.
            Assert.NotEqual(uuid, ((VirtualDiskFlatVer2BackingInfo)Disk(VM, file).backing).uuid);

            // Passing true removes the disk's files as well, as the File.Exists check shows;
            // ExistingDiskIsAttachedAndSized passes false and its file stays.
            Assert.Equal(1, m_ti.RemoveDiskFromVM(VM, "", file, true));
            Assert.Null(Disk(VM, file));
            Assert.False(File.Exists(Local(file)));
        }

        [Fact]
        public void ExistingDiskIsAttachedAndSized()
        {
            const string file = "[LocalDS_0] DC0_H0_VM1/data.vmdk";
            // An empty descriptor and a 12345-byte flat extent are written first. The attach then
            // finds existing files, and the reported size can be told apart from the 1 MiB passed
            // to AddDiskToVM.
            File.WriteAllBytes(Local(file), new byte[0]);
            File.WriteAllBytes(Local(file).Replace(".vmdk", "-flat.vmdk"), new byte[12345]);
            Assert.Equal(1, m_ti.AddDiskToVM(VM, "", file, 1024 * 1024, true, false, true, false, false));
            VirtualMachineFileLayoutEx layout = (VirtualMachineFileLayoutEx)m_ti._GetPropFromMoref(Moref(VM), "layoutEx");
            // The device key links the file name to its entry in layoutEx.disk, whose file keys
            // are resolved through the dictionary built from layoutEx.file. The result is the
            // extent's 12345 bytes, not the requested capacity.
            SDiskLib disk = new SDiskLib { strFileName = file, nDeviceKey = Disk(VM, file).key };
            Assert.Equal(12345, m_ti.GetVMDiskCurrSize(disk, layout.disk, layout.file.ToDictionary(f => f.key)));
            Assert.Equal(1, m_ti.RemoveDiskFromVM(VM, "", file, false));
            Assert.True(File.Exists(Local(file)));
        }

        [Fact]
        public void MissingDisksAndVMsAreRefused()
        {
            // An unknown disk, ISO or VM is reported by returning 0 or false rather than by
            // throwing; GetDiskSizeFromList accepts null lists and returns 0.
            Assert.Equal(0, m_ti.RemoveDiskFromVM(VM, "", "[LocalDS_0] DC0_H0_VM1/none.vmdk", false));
            Assert.Equal(0, m_ti.ChangeDiskUUID(VM, "", "[LocalDS_0] DC0_H0_VM1/none.vmdk"));
            Assert.Equal(0, m_ti.AddDiskToVM("NoSuchVM", "", "[LocalDS_0] x/x.vmdk", 1024, true, false, false, false, false));
            Assert.Equal(0, m_ti.DeleteVMDiskFiles("NoSuchVM", ""));
            Assert.False(m_ti.RemoveISOFromVM(VM, "", "[LocalDS_0] none.iso", true));
            Assert.Equal(0, m_ti.GetDiskSizeFromList("x", null, null));
        }

        [Fact]
        public void IsoIsRemovedFromTheCdrom()
        {
            const string iso = "[LocalDS_0] DC0_H0_VM1/boot.iso";
            // The ISO is mounted through a separate SvcConnection calling ReconfigVM_Task
            // directly, so RemoveISOFromVM is the only TalneRen call under test.
            SvcConnection connection = new SvcConnection("ServiceInstance", new EvDebugWrapperNative("tests", "VISDKWrapperTests", 1));
            Assert.True(connection.Connect(m_vc.Url, m_vc.User, m_vc.Password));
            VirtualCdrom cdrom = Devices(VM).OfType<VirtualCdrom>().First();
            cdrom.backing = new VirtualCdromIsoBackingInfo { fileName = iso };
            // The CD-ROM read from config is edited in place and sent back as an edit;
            // operationSpecified must be true, or the serializer omits operation from the request.
            connection.Service.ReconfigVM_Task(Moref(VM), new VirtualMachineConfigSpec { deviceChange = new[] { new VirtualDeviceConfigSpec
                { operation = VirtualDeviceConfigSpecOperation.edit, operationSpecified = true, device = cdrom } } });
            connection.Disconnect();
            Assert.IsType<VirtualCdromIsoBackingInfo>(Devices(VM).OfType<VirtualCdrom>().First().backing);

            Assert.True(m_ti.RemoveISOFromVM(VM, "", iso, false));
            // Removing the ISO leaves the CD-ROM with a remote ATAPI backing rather than no
            // backing.
            Assert.IsType<VirtualCdromRemoteAtapiBackingInfo>(Devices(VM).OfType<VirtualCdrom>().First().backing);
        }

        [Fact]
        public void DisksLockedByAnotherVMNeedConsolidationUntilDetached()
        {
            const string vm = "DC0_C0_RP0_VM1", disk = "[LocalDS_0] DC0_C0_RP0_VM1/disk1.vmdk";
            string snap = "";
            bool retry;
            Assert.True(m_ti.ConsolidateVMDisks(vm, "", out retry));
            // DC0_H0_VM1 attaches the other VM's existing disk, and a snapshot created and removed
            // on that other VM leaves it needing consolidation.
            Assert.Equal(1, m_ti.AddDiskToVM(VM, "", disk, 1024 * 1024, true, false, true, false, false));
            Assert.Equal(1, m_ti.CreateBackupSnapshot(vm, "", false, false, ref snap));
            Assert.Equal(1, m_ti.RemoveSnapshot(vm, "", snap));
            Assert.True(m_ti.CheckVMConsolidateStatus(vm, ""));

            // While another VM holds the disk, consolidation fails, the last error names both the
            // disk and that VM, and retry comes back true. After the disk is detached with false
            // (keeping the file the owner still uses), consolidation succeeds.
            Assert.False(m_ti.ConsolidateVMDisks(vm, "", out retry));
            Assert.Contains("[" + disk + "] is attached to virtual machine [" + VM + "]", m_ti.GetLastErrorString());
            Assert.True(retry);
            Assert.Equal(1, m_ti.RemoveDiskFromVM(VM, "", disk, false));
            Assert.True(m_ti.ConsolidateVMDisks(vm, "", out retry));
            Assert.False(m_ti.CheckVMConsolidateStatus(vm, ""));
        }

        [Fact]
        public void ChangedAreasBetweenSnapshotsAreThoseWritten()
        {
            const string vm = "DC0_C0_RP0_VM1", disk = "[LocalDS_0] DC0_C0_RP0_VM1/disk1.vmdk";
            // Tracking is enabled before the write so the write falls into the first snapshot's
            // changes; a second SetChangeTrackingEnabled while tracking is on returns 0.
            Assert.Equal(1, m_ti.ConfigureChangeTracking(vm, "", false));
            Assert.Equal(1, m_ti.SetChangeTrackingEnabled(vm, ""));
            Write(disk, 128 * 1024, 100);
            string first = "", second = "";
            Assert.Equal(1, m_ti.CreateBackupSnapshot(vm, "", false, false, ref first));
            Assert.Equal(0, m_ti.SetChangeTrackingEnabled(vm, ""));
            string changeId = m_ti.GetChangeIdForDisk(vm, "", disk, first);
            Assert.NotEmpty(changeId);
            SDiskChangeInfoLib areas = m_ti.QueryChangedDiskAreas(vm, "", disk, "", 0, first);
            // Changes come back in 64 KiB blocks: 100 bytes written at 131072 fall inside [131072,
            // 196608), which gives one area starting at 128 KiB and 64 KiB long. With an empty
            // change ID, only this write is listed.
            Assert.Equal(new[] { new SDiskChangeExtentLib { llStart = 128 * 1024, llLength = 64 * 1024 } }, areas.changedAreaList);

            Write(disk, 512 * 1024, 10);
            Write(disk, 600 * 1024, 10);
            Assert.Equal(1, m_ti.CreateBackupSnapshot(vm, "", false, false, ref second));
            Assert.NotEqual(changeId, m_ti.GetChangeIdForDisk(vm, "", disk, second));
            areas = m_ti.QueryChangedDiskAreas(vm, "", disk, changeId, 0, second);
            // 600 KiB = 614400 lies in the block starting at 589824 (576 KiB), next to the 512 KiB
            // block. The two adjacent blocks merge into one 128 KiB area from 512 KiB, and
            // llLength is the whole 1 MiB disk.
            Assert.Equal(new[] { new SDiskChangeExtentLib { llStart = 512 * 1024, llLength = 128 * 1024 } }, areas.changedAreaList);
            Assert.Equal(1024 * 1024, areas.llLength);
            // A disk the VM lacks yields an empty area list and an empty change ID rather than an
            // error.
            Assert.Empty(m_ti.QueryChangedDiskAreas(vm, "", "[LocalDS_0] none.vmdk", changeId, 0, second).changedAreaList);
            Assert.Equal("", m_ti.GetChangeIdForDisk(vm, "", "[LocalDS_0] none.vmdk", second));

            Assert.Equal(1, m_ti.RemoveSnapshots(vm, ""));
            Assert.Equal(1, m_ti.SetChangeTrackingDisabled(vm, ""));
            Assert.False(((VirtualMachineConfigInfo)m_ti._GetPropFromMoref(Moref(vm), "config")).changeTrackingEnabled);
        }

        [Fact]
        public void SnapshotDiskBlocksAreMappedThroughTheDiskManagerLease()
        {
            const string disk = "[LocalDS_0] DC0_H0_VM1/disk1.vmdk", extent = "[LocalDS_0] DC0_H0_VM1/disk1-flat.vmdk";
            Write(disk, 64 * 1024, 100);
            Write(disk, 320 * 1024, 100);
            string snap = "";
            Assert.Equal(1, m_ti.CreateBackupSnapshot(VM, "", false, false, ref snap));
            SDiskTotalBlockInfoLib blocks = new SDiskTotalBlockInfoLib();
            List<SVMOptionValueLib> attributes = null;
            Assert.Equal(1, m_ti.GetDiskBlockInfoList(VM, "", snap, disk, false, ref blocks, ref attributes));
            Assert.Equal(1024 * 1024, blocks.totalsize);
            // The two 100-byte writes appear as map areas of the flat extent with physical starts
            // 64 KiB and 320 KiB. The lengths of all areas across all elements add up to the 1 MiB
            // disk.
            Assert.Equal(new[] { 64 * 1024L, 320 * 1024L }, blocks.TotalMapAreaList.Single(m => m.element == extent).MapAreaList.Select(e => e.physicalStart));
            Assert.Equal(1024 * 1024, blocks.TotalMapAreaList.SelectMany(m => m.MapAreaList).Sum(e => e.length));
            Assert.Contains(attributes, a => a.key == "ddb.thinProvisioned" && a.value == "1");

            // The name returned by CreateBackupSnapshot serves as the Value of a
            // VirtualMachineSnapshot reference for the disk manager lease.
            ManagedObjectReference snapMoref = new ManagedObjectReference { type = "VirtualMachineSnapshot", Value = snap };
            HostDiskManagerLeaseInfo lease = m_ti.GetHostDiskManagerLeaseInfo(true, m_ti._connection.InternalContent.diskManager, snapMoref, disk);
            ManagedObjectReference leaseMoref = lease.lease;
            HostDiskBlockInfo region = lease.blockInfo;
            // The window [256 KiB, 1024 KiB) starts after the 64 KiB write, so the extent's single
            // mapped piece is the one at 320 KiB, and mapStart echoes the requested 256 KiB.
            Assert.True(m_ti.LeaseMapDiskRegion(256 * 1024, 768 * 1024, ref leaseMoref, ref region));
            Assert.Equal(256 * 1024, region.mapStart);
            Assert.Equal(320 * 1024, region.map.Single(m => m.element == extent).extent.Single().logicalStart);

            Assert.Null(m_ti.GetHostDiskManagerLeaseInfo(true, m_ti._connection.InternalContent.diskManager, snapMoref, "[LocalDS_0] none.vmdk"));
            // An unknown snapshot returns 0 and still resets the block info passed by ref, leaving
            // its map list empty.
            Assert.Equal(0, m_ti.GetDiskBlockInfoList(VM, "", "snapshot-999", disk, false, ref blocks, ref attributes));
            Assert.Empty(blocks.TotalMapAreaList);
            Assert.Equal(1, m_ti.RemoveSnapshot(VM, "", snap));
        }

        [Fact]
        public void DiskFilesAreDeletedAndAVMIsStubbed()
        {
            const string vm = "DC0_C0_RP0_VM0";
            string file = "[LocalDS_0] " + vm + "/disk1.vmdk";
            string guid = m_ti.GetVMInfoForVM(vm, "", "", 0, 0).strBiosUuid;
            Assert.True(File.Exists(Local(file)));
            // Disk files are deleted only when the GUID given is the VM's BIOS UUID; a wrong one
            // returns 0 and the file stays.
            Assert.Equal(0, m_ti.DeleteVMDiskFiles(vm, "not-its-guid"));
            Assert.True(File.Exists(Local(file)));
            Assert.Equal(1, m_ti.DeleteVMDiskFiles(vm, guid));
            Assert.False(File.Exists(Local(file)));

            // StubVM takes the VM's name, host, datacenter and BIOS UUID in the context and
            // reports the disks it found and deleted; a full stub leaves no disk devices and no
            // disk file.
            StubVMCtxLib ctx = new StubVMCtxLib { strVMName = "DC0_H0_VM0", strHostName = "DC0_H0", strDatacenterName = "DC0" };
            ctx.strVMGuid = m_ti.GetVMInfoForVM(ctx.strVMName, "", "", 0, 0).strBiosUuid;
            Assert.True(m_ti.StubVM(ref ctx));
            Assert.Equal(ctx.nTotalDisks, ctx.nDisksDeleted);
            Assert.False(ctx.bPartialSuccess);
            Assert.Empty(Devices(ctx.strVMName).OfType<VirtualDisk>());
            Assert.False(File.Exists(Local("[LocalDS_0] DC0_H0_VM0/disk1.vmdk")));
        }
    }
}
