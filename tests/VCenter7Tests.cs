/*
 * Runs TalneRen jobs against a fixture started as version 7.0.3: storage-policy attach, lookup and
 * detach, an IO filter install with a policy check, relocation, and datastore file transfers.
 * xUnit builds a new test-class instance for each test, so each test gets its own connected
 * TalneRen and a unique temporary directory, which Dispose deletes with its contents. Vm refreshes
 * the host list and finds a VM by name. NasDatastore creates a fresh export directory inside that
 * temporary directory and mounts it as an NFS datastore through the host named by the fixture URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The stand-in reporting vCenter 7.0.3, with hosts of that version, the standalone one named after the
    /// stand-in's address; an empty storage array (a new empty file) lets them mount NFS exports.
    /// </summary>
    public class VCenter7StandIn : StandIn
    {
        /// <summary>
        /// Path.GetTempFileName creates the file on disk, so it exists and is empty when it is
        /// passed after -storage.
        /// </summary>
        public VCenter7StandIn() : base("-version", "7.0.3", "-hostip", "-storage", Path.GetTempFileName()) { }
    }

    /// <summary>The jobs whose code branches on a server of 7.0 or later.</summary>
    public class VCenter7Tests : IClassFixture<VCenter7StandIn>, IDisposable
    {
        private readonly VCenter7StandIn m_vc;
        private readonly string m_host;
        private readonly TalneRen m_wrapper;
        /// <summary>
        /// A GUID in the name keeps the directories of separate test instances apart.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "v7-" + Guid.NewGuid().ToString("N"));

        public VCenter7Tests(VCenter7StandIn vc)
        {
            m_vc = vc;
            // The fixture URL's host part names the standalone host and fills two arguments of
            // CreateNASDatastore as well as the host argument of the datastore lookups.
            m_host = new Uri(vc.Url).Host;
            m_wrapper = vc.Connect();
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private SVMInfoLib Vm(string name)
        {
            // Combines the basic full-list flag with the disk flag so diskList is filled; the same
            // flags are given to both the refresh and the read.
            ulong flags = (ulong)(VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST | (VimConstants_All.DataFlags)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Disks);
            m_wrapper.RefreshHostInfoList(flags, 0);
            // Single throws if the name is missing or appears on more than one host.
            return m_wrapper.GetHostInfoList(flags, 0).SelectMany(host => host.vmInfoList).Single(vm => vm.strName == name);
        }

        /// <summary>An NFS datastore of that name that only the standalone host mounts.</summary>
        private string NasDatastore(string name)
        {
            // Each call gets a new GUID-named export directory, so two datastores made here do not
            // share an export.
            string export = Directory.CreateDirectory(Path.Combine(m_dir, Guid.NewGuid().ToString("N"))).FullName;
            Assert.True(m_wrapper.CreateNASDatastore(m_host, name, m_host, export, false));
            // Returns the datastore's moref string, looked up through the standalone host.
            return m_wrapper.GetDSInfoForDS(name, "", m_host, 0, 0).strMoref;
        }

        [Fact]
        public void StoragePolicyLookupsGoThroughRest()
        {
            // Creates a policy from the rule hostFailuresToTolerate and keeps its id for the
            // comparisons below.
            string policyId = m_wrapper.CreateVMStoragePolicy("Backup policy", "hostFailuresToTolerate");
            SVMInfoLib vm = Vm("DC0_H0_VM0");
            List<SDiskLib> disks = vm.diskList;
            SDiskLib disk = disks[0];
            // Only the first disk, with its policy name set, is passed, so the policy goes on the
            // VM and on that one disk.
            disk.vmStoragePolicyName = "Backup policy";
            Assert.True(m_wrapper.AttachVMStoragePolicyToVMAndDisks("DC0_H0_VM0", "", "Backup policy", "", new List<SDiskLib> { disk }));
            string id, name;
            // disks is passed by ref and comes back with the policy id filled in on the first
            // disk.
            Assert.True(m_wrapper.GetVMStoragePolicies("DC0_H0_VM0", "", out name, out id, ref disks));
            Assert.Equal(new[] { policyId, "Backup policy", policyId }, new[] { id, name, disks[0].vmStoragePolicyId });
            // An unknown VM reference gives false.
            Assert.False(m_wrapper.GetVMStoragePolicyForVM(new Vim25Api.ManagedObjectReference { type = "VirtualMachine", Value = "vm-999" }, out id, out name));
            Assert.True(m_wrapper.GetVMStoragePolicyForVM(vm.moRef, out id, out name));
            Assert.Equal(policyId, id);
            Assert.True(m_wrapper.AttachVMStoragePolicyToVM("DC0_H0_VM0", "", "Backup policy", "hostFailuresToTolerate"));

            // After detaching, both the per-disk and the per-VM lookups return false.
            Assert.True(m_wrapper.DetachVMStoragePolicyFromVM("DC0_H0_VM0", ""));
            Assert.False(m_wrapper.GetVMStoragePolicyForVMDisk(vm.moRef, disk.nDeviceKey, out id, out name));
            Assert.False(m_wrapper.GetVMStoragePolicyForVM(vm.moRef, out id, out name));
            // No datastore here is vSAN.
            Assert.Null(m_wrapper.GetCompatibleDatastoresForStoragePolicy(policyId, new List<string> { m_wrapper.GetDSInfoForDS("LocalDS_0", "", m_host, 0, 0).strMoref }));
        }

        [Fact]
        public void AnInstalledFiltersPolicyFitsTheDatastoresOfTheClustersHosts()
        {
            // The cluster list is refreshed before it is read, as the host list is in Vm.
            m_wrapper.RefreshClusterInfoList(0, 0);
            string cluster = m_wrapper.GetClusterInfoList(0, 0).Single(c => c.strClusterName == "DC0_C0").strClusterMoref;
            // The VIB server is disposed right after the install call; the URL passed is its base
            // URL with 1.0.0 appended.
            using (VibServer vibs = new VibServer())
                Assert.True(m_wrapper.InstallIOFilterVIB(cluster, "cbfilter", vibs.Url + "1.0.0"));
            string policyId = m_wrapper.CreateVMStoragePolicy("CB policy", "cbfilter");
            List<string> datastores = new List<string> { m_wrapper.GetDSInfoForDS("LocalDS_0", "", m_host, 0, 0).strMoref, NasDatastore("standalone") };
            // Of the local datastore and an NFS datastore mounted only on the standalone host,
            // only LocalDS_0 is returned as fitting the filter's policy.
            Assert.Equal(new[] { "LocalDS_0" }, m_wrapper.GetCompatibleDatastoresForStoragePolicy(policyId, datastores).Select(ds => ds.strDataStoreName));
        }

        [Fact]
        public void RelocateLeavesThePoolToTheServer()
        {
            // Passes an empty pool argument and an empty disk list; only the VM's new host is
            // checked afterwards.
            Assert.True(m_wrapper.RelocateVM("DC0_C0_RP0_VM0", "", "DC0_C0_H1", "", "", false, new List<SDiskLib>()), m_wrapper.GetLastErrorString());
            Assert.Equal("DC0_C0_H1", Vm("DC0_C0_RP0_VM0").hostName);
        }

        [Fact]
        public void AFileGoesToAndFromADatastoreWhoseNameNeedsEncoding()
        {
            // The spaces in the datastore name and in the file name exercise encoding in the
            // transfer URLs.
            NasDatastore("nfs ds");
            string local = Path.Combine(m_dir, "up.txt");
            File.WriteAllText(local, "uploaded " + Guid.NewGuid());
            // Upload and download return 1 on success, and each download is compared byte for byte
            // with the uploaded file.
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("a b.txt", "up", "nfs ds", "DC0", local));
            string back = Path.Combine(m_dir, "back.txt");
            Assert.Equal(1, m_wrapper.DownloadDatastoreFile("a b.txt", "up", "nfs ds", "DC0", back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            // back is removed so that the host download has to write the file anew.
            File.Delete(back);
            Assert.Equal(1, m_wrapper.DownloadDatastoreFileFromHost(m_host, "a b.txt", "up", "nfs ds", back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            // Expected URL: each space becomes %20 in both path and query, with the datacenter and
            // datastore carried as the dcPath and dsName query parameters.
            Assert.Equal("/folder/up/a%20b.txt?dcPath=DC0&dsName=nfs%20ds",
                new Uri(m_wrapper.GetDownloadDatastoreFileUrl("a b.txt", "up", "nfs ds", "DC0")).PathAndQuery);
        }
    }
}
