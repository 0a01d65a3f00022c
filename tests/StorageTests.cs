/*
 * Tests the wrapper's SAN and NAS storage calls against a vcsim process started with -storage and
 * a JSON file that declares iSCSI targets and LUNs. ArrayStandIn builds that file: Lun renders one
 * LUN object as text, and Declare derives one target per LUN from the iqn inside each object,
 * writes the file and returns its path as the -storage argument. StorageTests shares one
 * ArrayStandIn per class, and each test connects its own TalneRen. The tests cover device listing,
 * RDM lookup, inquiry pages, adapter rescans, snapshot mounts with and without resignaturing, RDM
 * disks and NFS datastores. Added LUNs, mounts and datastores stay in the shared process, so one
 * test's state is visible to the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// A stand-in with a storage array the hosts see over iSCSI: one target per LUN; "san1" is a VMFS
    /// datastore on an EqualLogic LUN, the next LUN is the array's snapshot copy of it, "lone" is a copy
    /// whose original is not presented, "gx_GX_BACKUP" another such copy for VMs to be registered on, and the NetApp
    /// LUN is raw (for RDM).
    /// </summary>
    public class ArrayStandIn : StandIn
    {
        /// <summary>
        /// Static, so it is set before Declare runs inside the base-constructor call; the Guid
        /// gives each run its own file.
        /// </summary>
        public static readonly string File = Path.Combine(Path.GetTempPath(), "vcsim-array-" + Guid.NewGuid() + ".json");
        /// <summary>
        /// Devices are found by the name minus its first four characters, and Lun takes each serial
        /// from character 24 on.
        /// </summary>
        public const string San1 = "naa.6090a038f0cd4e5bdaa8248e6856d4fe", Copy = "naa.6090a038f0cd4e5bdaa8248e6856d4ff";
        public const string Lone = "naa.600a098038303053453f463045727a40", Raw = "naa.600a098038303053453f463045727a41";
        public const string Gx = "naa.600a098038303053453f463045727a42";

        /// <summary>
        /// Declare runs as an argument to the base constructor, so the file is written before the
        /// process starts; Raw has no VMFS name, so no datastore sits on it.
        /// </summary>
        public ArrayStandIn() : base("-storage", Declare(Lun(San1, "EQLOGIC", "san1", false), Lun(Copy, "EQLOGIC", "san1", true),
            Lun(Lone, "NETAPP", "lone", true), Lun(Raw, "NETAPP", "", false), Lun(Gx, "NETAPP", "gx_GX_BACKUP", true)))
        {
        }

        /// <summary>
        /// Builds one LUN object by plain concatenation with no escaping, so values must not hold
        /// quotes. Model is the vendor's first three letters plus " Disk" (EQLOGIC gives "EQL
        /// Disk"). Serial is the name from index 24 on. The target iqn ends with target when given,
        /// else with the LUN's own name, which lets an added LUN share Raw's target.
        /// </summary>
        public static string Lun(string name, string vendor, string vmfs, bool copy, string target = null)
        {
            return "{\"Name\":\"" + name + "\",\"Vendor\":\"" + vendor + "\",\"Model\":\"" + vendor.Substring(0, 3) + " Disk\",\"Serial\":\"" +
                name.Substring(24) + "\",\"Target\":\"iqn.2001-05.com.array:" + (target ?? name) + "\",\"Vmfs\":\"" + vmfs + "\",\"Copy\":" + (copy ? "true" : "false") + "}";
        }

        /// <summary>
        /// Collects one target per LUN, all at the same address and port 3260, then writes targets
        /// and LUNs as one document and returns its path.
        /// </summary>
        public static string Declare(params string[] luns)
        {
            string targets = "";
            foreach (string lun in luns)
            {
                // Cuts the iqn out of the LUN text: it starts at "iqn." and ends just before the
                // Vmfs key that Lun writes right after Target, so this works only on strings in
                // Lun's layout.
                string iqn = lun.Substring(lun.IndexOf("iqn."), lun.IndexOf("\",\"Vmfs") - lun.IndexOf("iqn."));
                targets += (targets.Length > 0 ? "," : "") + "{\"Iqn\":\"" + iqn + "\",\"Address\":\"127.0.0.18\",\"Port\":3260}";
            }
            System.IO.File.WriteAllText(File, "{\"Targets\":[" + targets + "],\"Luns\":[" + String.Join(",", luns) + "]}");
            return File;
        }
    }

    public class StorageTests : IClassFixture<ArrayStandIn>
    {
        /// <summary>
        /// ClusterHost and OtherClusterHost are checked together to show that a rescan of one
        /// reaches the other host of the same cluster.
        /// </summary>
        private const string Host = "DC0_H0", ClusterHost = "DC0_C0_H0", OtherClusterHost = "DC0_C0_H1";
        /// <summary>
        /// Same flag combination StoragePolicyTests uses, so VM info comes back with its disk list.
        /// </summary>
        private const ulong Disks = (ulong)(VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST | (VimConstants_All.DataFlags)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Disks);
        private readonly ArrayStandIn m_vc;

        public StorageTests(ArrayStandIn vc)
        {
            m_vc = vc;
        }

        /// <summary>
        /// Matches a device whose UUID contains the naa name without its "naa." prefix. When
        /// nothing matches, Find gives the default value, and the tests expect that result's
        /// strUUID to be null.
        /// </summary>
        private static SSCSILUNInfoLib Device(TalneRen wrapper, string host, string vendor, string naa)
        {
            return wrapper.GetDeviceList(host, vendor).Find(d => d.strUUID.Contains(naa.Substring(4)));
        }

        /// <summary>
        /// Describes a snapshot datastore for MountSnap: the name to mount under, the original
        /// datastore's name in strDatastorePath, the original's UUID (empty when none is known) and
        /// one extent holding the copy's LUN UUID.
        /// </summary>
        private static SDatastoreInfoLib Snapshot(string name, string original, string uuid, string lunUuid)
        {
            SSCSILUNInfoLib lun = new SSCSILUNInfoLib { strUUID = lunUuid };
            return new SDatastoreInfoLib { strDataStoreName = name, strDataStoreType = "VMFS", strDataStoreUUID = uuid, strDatastorePath = original,
                extentsInfoList = new List<SSCSILUNInfoLib> { lun } };
        }

        [Fact]
        public void GetDeviceListListsTheLunsOfAVendorWithTheirTargetAndInquiry()
        {
            TalneRen wrapper = m_vc.Connect();
            // Vendor matching ignores case and accepts a prefix, since "eqlogic" and "EQ" both
            // find EQLOGIC LUNs; the vendor comes back padded to eight characters.
            List<SSCSILUNInfoLib> devices = wrapper.GetDeviceList(Host, "eqlogic");
            Assert.Contains(devices, d => d.strUUID.Contains(ArrayStandIn.Copy.Substring(4)));
            Assert.All(devices, d => Assert.Equal("EQLOGIC ", d.strVendor));
            SSCSILUNInfoLib san1 = Device(wrapper, Host, "EQ", ArrayStandIn.San1);
            Assert.Equal("iscsi", san1.TargetAdapter.strAdapterType);
            Assert.Equal("iqn.2001-05.com.array:" + ArrayStandIn.San1, san1.TargetAdapter.strIscsiName);
            Assert.Equal("127.0.0.18:3260", san1.TargetAdapter.strRemoteHost);
            // The inquiry is hex text: a fixed 16-digit prefix, then the ASCII vendor in hex
            // ("EQLOGIC " gives 45514C4F47494320).
            Assert.StartsWith("000006021F000000" + BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes("EQLOGIC ")).Replace("-", ""), san1.strStandardInquiry);

            // An unknown host gives an empty list, not null.
            Assert.Empty(wrapper.GetDeviceList("nohost", "EQ"));
        }

        [Fact]
        public void LunInformationForRdmAndPageInfoOfAnExtent()
        {
            TalneRen wrapper = m_vc.Connect();
            string uuid = Device(wrapper, Host, "NETAPP", ArrayStandIn.Raw).strUUID;
            SDatastoreInfoLib info = new SDatastoreInfoLib();
            // Fills info through ref; the extent line is comma-separated key:value text, and the
            // check matches its uuid, transport and remote-host part.
            Assert.True(wrapper.GetLUNInformationForRDM(Host, uuid, ref info));
            Assert.Equal(ArrayStandIn.Raw, info.extentsInfoList[0].strCanonicalName);
            Assert.Contains(",uuid:" + uuid + ",type:iscsi,remotehost:127.0.0.18:3260", info.extentsList[0]);
            // An unknown host gives false.
            Assert.False(wrapper.GetLUNInformationForRDM("nohost", uuid, ref info));

            // Expected SERIALNUM page: the declared serial (Raw from index 24) as ASCII hex, so a
            // serial "ab1" would give "616231".
            string serial = BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(ArrayStandIn.Raw.Substring(24))).Replace("-", "");
            Assert.Equal(new List<string> { serial }, wrapper.GetPageInfoForExtent(Host, uuid, "SERIALNUM", 1));
            // A uuid prefixed by a datastore name and a colon resolves to the same device and
            // page.
            Assert.Equal(new List<string> { serial }, wrapper.GetPageInfoForExtent(Host, "san1:" + uuid, "SERIALNUM", 1));
            // An unknown LUN or an unknown host gives an empty list.
            Assert.Empty(wrapper.GetPageInfoForExtent(Host, "0200nosuchlun", "SERIALNUM", 1));
            Assert.Empty(wrapper.GetPageInfoForExtent("nohost", uuid, "SERIALNUM", 1));
        }

        [Fact]
        public void RefreshDSInfoListWithTheScsiLunFlagListsTheExtents()
        {
            TalneRen wrapper = m_vc.Connect();
            // With this flag bit set, the refresh also fills extentsInfoList and extentsList,
            // which the checks below read; the call gives a value above zero.
            Assert.True(wrapper.RefreshDSInfoList(0x100000000UL, 0) > 0);
            SDatastoreInfoLib san1 = wrapper.GetDSInfoList(0, 0).Find(d => d.strDataStoreName == "san1");
            Assert.Equal(ArrayStandIn.San1, san1.extentsInfoList[0].strCanonicalName);
            // An extent line carries the vendor padded to eight characters, then hba: with the
            // canonical name, and later targetiscsiname: with the target iqn.
            Assert.Contains("vendor:EQLOGIC ,hba:" + ArrayStandIn.San1, san1.extentsList[0]);
            Assert.Contains(",targetiscsiname:iqn.2001-05.com.array:" + ArrayStandIn.San1, san1.extentsList[0]);
        }

        [Fact]
        public void RefreshHostAdapterShowsANewLunOnTheHostAndTheClusterHostsOfTheDatastore()
        {
            TalneRen wrapper = m_vc.Connect();
            const string added = "naa.6090a038f0cd4e5bdaa8248e6856d500";
            string declared = System.IO.File.ReadAllText(ArrayStandIn.File);
            // Adds a LUN by replacing the closing "}]}" of the Luns array, which occurs only
            // there. It reuses Raw's target, so no target entry is added. The file stays changed
            // for the rest of the class.
            System.IO.File.WriteAllText(ArrayStandIn.File, declared.Replace("}]}", "}," + ArrayStandIn.Lun(added, "NETAPP", "", false, ArrayStandIn.Raw) + "]}"));
            // Before a rescan neither cluster host lists the LUN, so device lists follow the last
            // scan, not the file.
            Assert.Null(Device(wrapper, ClusterHost, "NE", added).strUUID);
            Assert.Null(Device(wrapper, OtherClusterHost, "NE", added).strUUID);

            // Only the host's software iSCSI name is given, with an empty WWN.
            SHostStorageAdapterInfoLib adapter = new SHostStorageAdapterInfoLib { strIscsiName = "iqn.1998-01.com.vmware:" + ClusterHost, strportWorldWideName = "" };
            SDatastoreInfoLib san1 = new SDatastoreInfoLib { strDataStoreName = "san1" };
            // Rescanning one cluster host with san1 as the datastore list gives 1 and shows the
            // LUN on both cluster hosts; an unknown host gives 0, even with a null list.
            Assert.Equal(1, wrapper.RefreshHostAdapter(ClusterHost, adapter, new List<SDatastoreInfoLib> { san1 }));
            Assert.NotNull(Device(wrapper, ClusterHost, "NE", added).strUUID);
            Assert.NotNull(Device(wrapper, OtherClusterHost, "NE", added).strUUID);

            Assert.Equal(0, wrapper.RefreshHostAdapter("nohost", adapter, null));
        }

        [Fact]
        public void MountSnapResignaturesACopyAndUnMountSnapUnmountsDetachesAndRemovesItsTarget()
        {
            TalneRen wrapper = m_vc.Connect();
            string original = wrapper.GetDSInfoForDS("san1", "", Host, 0, 0).strDataStoreUUID;
            SDatastoreInfoLib restore = Snapshot("restore_GX_BACKUP", "san1", original, Device(wrapper, Host, "EQ", ArrayStandIn.Copy).strUUID);
            SnapRestoreCtxLib ctx = new SnapRestoreCtxLib { strEsxServerName = Host, datastores = new List<SDatastoreInfoLib> { restore } };
            // With bResignatureVol unset, mounting the copy fails with 0 while its original san1
            // is still mounted on Host.
            Assert.Equal(0, wrapper.MountSnap(ctx));

            ctx.bResignatureVol = true;
            // For NFS the extent's strUUID is the export directory and TargetAdapter.strRemoteHost
            // the server; the directory has to exist, since a NAS mount of a missing path fails.
            SSCSILUNInfoLib share = new SSCSILUNInfoLib { strUUID = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid())).FullName };
            share.TargetAdapter.strRemoteHost = "127.0.0.18";
            ctx.datastores.Insert(0, new SDatastoreInfoLib { strDataStoreName = "restoreNfs", strDataStoreType = "NFS", extentsInfoList = new List<SSCSILUNInfoLib> { share } });
            // With resignaturing both entries mount: the copy comes up under its new name with a
            // UUID different from san1's, and san1 stays connected.
            Assert.Equal(1, wrapper.MountSnap(ctx));
            Assert.True(wrapper.IsDatastoreConnected("restoreNfs", Host));
            SDatastoreInfoLib mounted = wrapper.GetDSInfoForDS("restore_GX_BACKUP", "", Host, 0, 0);
            Assert.True(mounted.accessible);
            Assert.NotEqual(original, mounted.strDataStoreUUID);
            Assert.True(wrapper.IsDatastoreConnected("san1", Host));

            // Unmounting leaves the copy known but inaccessible; after a rescan of Host the copy's
            // LUN no longer lists, while san1's still does.
            Assert.Equal(1, wrapper.UnMountSnap(ctx, ""));
            Assert.False(wrapper.GetDSInfoForDS("restore_GX_BACKUP", "", Host, 0, 0).accessible);
            SHostStorageAdapterInfoLib adapter = new SHostStorageAdapterInfoLib { strIscsiName = "iqn.1998-01.com.vmware:" + Host, strportWorldWideName = "" };
            Assert.Equal(1, wrapper.RefreshHostAdapter(Host, adapter, null));
            Assert.Null(Device(wrapper, Host, "EQ", ArrayStandIn.Copy).strUUID);
            Assert.NotNull(Device(wrapper, Host, "EQ", ArrayStandIn.San1).strUUID);

            // With an unknown host both MountSnap and UnMountSnap give 0.
            ctx.strEsxServerName = "nohost";
            Assert.Equal(0, wrapper.MountSnap(ctx));
            Assert.Equal(0, wrapper.UnMountSnap(ctx, ""));
        }

        [Fact]
        public void MountSnapForceMountsACopyWithoutItsOriginalAndMountsItAgainAfterUnMountSnap()
        {
            TalneRen wrapper = m_vc.Connect();
            string lun = Device(wrapper, ClusterHost, "NETAPP", ArrayStandIn.Lone).strUUID;
            SnapRestoreCtxLib ctx = new SnapRestoreCtxLib { strEsxServerName = ClusterHost,
                datastores = new List<SDatastoreInfoLib> { Snapshot("lone", "lone", "", lun) } };
            // Lone's original is not presented, so the copy mounts under its own name with no
            // original UUID, here on a cluster host.
            Assert.Equal(1, wrapper.MountSnap(ctx));
            Assert.True(wrapper.IsDatastoreConnected("lone", ClusterHost));

            // After unmount it is inaccessible; mounting the same context again makes it
            // accessible.
            Assert.Equal(1, wrapper.UnMountSnap(ctx, ""));
            Assert.False(wrapper.GetDSInfoForDS("lone", "", ClusterHost, 0, 0).accessible);
            Assert.Equal(1, wrapper.MountSnap(ctx));
            Assert.True(wrapper.GetDSInfoForDS("lone", "", ClusterHost, 0, 0).accessible);

            // A LUN no host has makes MountSnap give 0.
            ctx.datastores = new List<SDatastoreInfoLib> { Snapshot("missing", "missing", "", "0200nosuchlun") };
            Assert.Equal(0, wrapper.MountSnap(ctx));
        }

        [Fact]
        public void AddRDMToVMMapsAHostLunOnAnRdmCapableDatastore()
        {
            TalneRen wrapper = m_vc.Connect();
            string guid = "", uuid = Device(wrapper, Host, "NETAPP", ArrayStandIn.Raw).strUUID;
            // The VM is created on san1, the datastore the RDM mapping file lands on, so the
            // returned path starts with "[san1] rdmvm/scsi-".
            Assert.Equal(1, wrapper.CreateVM("rdmvm", Host, "san1", "", "", ref guid));
            string path = wrapper.AddRDMToVM("rdmvm", guid, "rdmvm", "san1", 1, 0, 1, uuid);
            Assert.StartsWith("[san1] rdmvm/scsi-", path);
            // The disk is found by that path; it reports a raw mapping of the LUN uuid, compat
            // mode 1 and a maximum of 10L << 30 = 10737418240 bytes.
            SDiskLib rdm = wrapper.GetVMInfoForVM("rdmvm", guid, "", Disks, 0).diskList.Find(d => d.strFileName == path);
            Assert.Equal(new object[] { 1, uuid, 1, 10L << 30 }, new object[] { rdm.nRawDeviceMap, rdm.strLUNUUID, rdm.nRDMCompatMode, rdm.llMaxSizeInBytes });

            // An empty string marks failure: for LocalDS_0, for an unknown LUN and for an unknown
            // VM.
            Assert.Equal("", wrapper.AddRDMToVM("rdmvm", guid, "rdmvm", "LocalDS_0", 0, 0, 1, uuid));
            Assert.Equal("", wrapper.AddRDMToVM("rdmvm", guid, "rdmvm", "san1", 0, 0, 1, "0200nosuchlun"));
            Assert.Equal("", wrapper.AddRDMToVM("NoSuchVM", "", "rdmvm", "san1", 0, 0, 1, uuid));
        }

        [Fact]
        public void UnMountSnapRemovesBackupDisksOfVMsOrUnregistersThemOnAPrimaryDeviceMount()
        {
            TalneRen wrapper = m_vc.Connect();
            // Mounts the Gx copy, then builds a VM on it with one disk on the copy and one on
            // LocalDS_0, and adds an NFS datastore to the context.
            SnapRestoreCtxLib ctx = new SnapRestoreCtxLib { strEsxServerName = Host, datastores = new List<SDatastoreInfoLib> {
                Snapshot("gx_GX_BACKUP", "gx_GX_BACKUP", "", Device(wrapper, Host, "NETAPP", ArrayStandIn.Gx).strUUID) } };
            Assert.Equal(1, wrapper.MountSnap(ctx));
            string guid = "";
            Assert.Equal(1, wrapper.CreateVM("gxvm", Host, "gx_GX_BACKUP", "", "", ref guid));
            Assert.Equal(1, wrapper.AddDiskToVM("gxvm", guid, "[gx_GX_BACKUP] gxvm/gx.vmdk", 1024, true, false, false, false, false));
            Assert.Equal(1, wrapper.AddDiskToVM("gxvm", guid, "[LocalDS_0] gxvm.vmdk", 1024, true, false, false, false, false));
            string export = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid())).FullName;
            Assert.True(wrapper.CreateNASDatastore(Host, "gxNfs", "127.0.0.18", export, false));
            ctx.datastores.Add(new SDatastoreInfoLib { strDataStoreName = "gxNfs", strDataStoreType = "NFS" });

            // Without bPrimaryDeviceMount the unmount gives 0 and sets an error string, yet the
            // NFS datastore is unmounted and the VM's disk on the copy removed, while the copy
            // stays accessible.
            Assert.Equal(0, wrapper.UnMountSnap(ctx, ""));
            Assert.NotEmpty(wrapper.GetLastErrorString());
            Assert.False(wrapper.IsDatastoreConnected("gxNfs", Host));
            SVMInfoLib vm = wrapper.GetVMInfoForVM("gxvm", guid, "", Disks, 0);
            // CD-ROM entries (nCDRomDevice not 0) are dropped before comparing, leaving only the
            // LocalDS_0 disk.
            Assert.Equal(new[] { "[LocalDS_0] gxvm.vmdk" }, vm.diskList.FindAll(d => d.nCDRomDevice == 0).ConvertAll(d => d.strFileName));
            Assert.True(wrapper.GetDSInfoForDS("gx_GX_BACKUP", "", Host, 0, 0).accessible);

            // With bPrimaryDeviceMount set the VM is unregistered instead, so its lookup gives a
            // null moRef, and the copy becomes inaccessible.
            ctx.bPrimaryDeviceMount = true;
            Assert.Equal(1, wrapper.UnMountSnap(ctx, ""));
            Assert.Null(wrapper.GetVMInfoForVM("gxvm", guid, "", 0, 0).moRef);
            Assert.False(wrapper.GetDSInfoForDS("gx_GX_BACKUP", "", Host, 0, 0).accessible);
        }

        [Fact]
        public void NasDatastoresAreCreatedMountedBySnapAndRemoved()
        {
            TalneRen wrapper = m_vc.Connect();
            string export = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid())).FullName;
            Assert.True(wrapper.CreateNASDatastore(Host, "nfs1", "127.0.0.18", export, false));
            Assert.Equal("NFS", wrapper.GetDSInfoForDS("nfs1", "", Host, 0, 0).strDataStoreType);
            // Creating a NAS datastore fails for a missing export directory and for an unknown
            // host.
            Assert.False(wrapper.CreateNASDatastore(Host, "nfs2", "127.0.0.18", export + "/none", false));
            Assert.False(wrapper.CreateNASDatastore("nohost", "nfs2", "127.0.0.18", export, false));

            // A second remove of nfs1 fails, and removing LocalDS_0 from one of its hosts fails
            // and leaves it connected.
            Assert.True(wrapper.RemoveDatastore(Host, "nfs1"));
            Assert.False(wrapper.IsDatastoreConnected("nfs1", Host));
            Assert.False(wrapper.RemoveDatastore(Host, "nfs1"));
            List<string> hosts;
            Assert.True(wrapper.GetHostListForDatastore("LocalDS_0", out hosts));
            Assert.False(wrapper.RemoveDatastore(hosts[0], "LocalDS_0"));
            Assert.True(wrapper.IsDatastoreConnected("LocalDS_0", hosts[0]));

            // An NFS entry in a snapshot context mounts the export under a new name on a cluster
            // host, and UnMountSnap takes it off.
            SSCSILUNInfoLib share = new SSCSILUNInfoLib { strUUID = export };
            share.TargetAdapter.strRemoteHost = "127.0.0.18";
            SnapRestoreCtxLib ctx = new SnapRestoreCtxLib { strEsxServerName = ClusterHost, datastores = new List<SDatastoreInfoLib> {
                new SDatastoreInfoLib { strDataStoreName = "nfsSnap", strDataStoreType = "NFS", extentsInfoList = new List<SSCSILUNInfoLib> { share } } } };
            Assert.Equal(1, wrapper.MountSnap(ctx));
            Assert.True(wrapper.IsDatastoreConnected("nfsSnap", ClusterHost));
            Assert.Equal(1, wrapper.UnMountSnap(ctx, ""));
            Assert.False(wrapper.IsDatastoreConnected("nfsSnap", ClusterHost));
        }
    }
}
