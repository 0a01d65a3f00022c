/*
 * Exercises the wrapper's VM storage policy calls against one vcsim process that the whole class
 * shares through IClassFixture. Each test gets its own TalneRen from StandIn.Connect, and the
 * fixture disconnects it when the class is done. The first test takes a policy through create,
 * attach to a whole VM, attach to chosen disks, read-back by disk key and by VM, detach and
 * delete, and checks that delete is refused while VMs still use it. The second test checks
 * datastore compatibility for a rule no datastore meets, that a policy of another capability does
 * not replace a disk's policy, and that a VM without disks takes none.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class StoragePolicyTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// Capability given when creating and attaching the first test's policy; the second test
        /// uses stripeWidth instead, which the compatibility check shows no datastore meets.
        /// </summary>
        private const string Capability = "hostFailuresToTolerate";
        private readonly TalneRen m_wrapper;

        public StoragePolicyTests(StandIn vc)
        {
            // xUnit builds a new instance for every test, so each test opens a fresh connection,
            // and every connection stays open until the shared fixture is disposed.
            m_wrapper = vc.Connect();
        }

        /// <summary>
        /// Refreshes the host list with the full basic VM list plus disks, then picks the one VM of
        /// that name across all hosts; Single throws, and so fails the test, when the name is
        /// missing or appears twice.
        /// </summary>
        private SVMInfoLib Vm(string name)
        {
            ulong flags = (ulong)(VimConstants_All.DataFlags.VM_INFO_BASIC_FULL_LIST | (VimConstants_All.DataFlags)EVMInfoBasicPropFlagsLib.eVMInfoBasic_Disks);
            m_wrapper.RefreshHostInfoList(flags, 0);
            return m_wrapper.GetHostInfoList(flags, 0).SelectMany(host => host.vmInfoList).Single(vm => vm.strName == name);
        }

        /// <summary>
        /// Moref of the first datastore the refresh gives back, used only as a candidate for the
        /// compatibility lookup.
        /// </summary>
        private string DatastoreMoref()
        {
            m_wrapper.RefreshDSInfoList(0, 0);
            return m_wrapper.GetDSInfoList(0, 0)[0].strMoref;
        }

        [Fact]
        public void APolicyIsCreatedAttachedReadBackDetachedAndDeleted()
        {
            string policyId = m_wrapper.CreateVMStoragePolicy("Backup policy", Capability);
            Assert.NotEmpty(policyId);

            SVMInfoLib vm = Vm("DC0_H0_VM0");
            // Attaches by VM and policy name; the read-back uses the moref and first disk's device
            // key taken before the attach, which stay valid afterwards.
            Assert.True(m_wrapper.AttachVMStoragePolicyToVM("DC0_H0_VM0", "", "Backup policy", Capability));
            string id, name;
            Assert.True(m_wrapper.GetVMStoragePolicyForVMDisk(vm.moRef, vm.diskList[0].nDeviceKey, out id, out name));
            Assert.Equal(new[] { policyId, "Backup policy" }, new[] { id, name });

            List<SDiskLib> disks = Vm("DC0_H0_VM1").diskList;
            SDiskLib disk = disks[0];
            disk.vmStoragePolicyName = "Backup policy";
            // Attaches by policy id with the name set on the single disk passed;
            // GetVMStoragePolicies then gives the VM's name and id and updates disks through ref.
            Assert.True(m_wrapper.AttachVMStoragePolicyToVMAndDisks("DC0_H0_VM1", "", "", policyId, new List<SDiskLib> { disk }));
            Assert.True(m_wrapper.GetVMStoragePolicies("DC0_H0_VM1", "", out name, out id, ref disks));
            Assert.Equal(new[] { policyId, "Backup policy" }, new[] { id, name });
            Assert.Equal(policyId, disks[0].vmStoragePolicyId);

            // Delete fails while both VMs carry the policy; after both detaches, the first without
            // naming the policy, it succeeds and the disk reports none.
            Assert.False(m_wrapper.DeleteVMStoragePolicy("Backup policy"));
            Assert.True(m_wrapper.DetachVMStoragePolicyFromVM("DC0_H0_VM0", ""));
            Assert.True(m_wrapper.DetachVMStoragePolicyFromVM("DC0_H0_VM1", "", "Backup policy", Capability));
            Assert.False(m_wrapper.GetVMStoragePolicyForVMDisk(vm.moRef, vm.diskList[0].nDeviceKey, out id, out name));
            Assert.True(m_wrapper.DeleteVMStoragePolicy("Backup policy"));
            // For a deleted policy id the lookup gives null, not the empty list a known but
            // unmatched policy gives.
            Assert.Null(m_wrapper.GetCompatibleDatastoresForStoragePolicy(policyId, new List<string> { DatastoreMoref() }));
        }

        [Fact]
        public void AVsanRulePolicyFitsNoDatastoreAndADiskKeepsAPolicyOfAnotherCapability()
        {
            string policyId = m_wrapper.CreateVMStoragePolicy("Stripe policy", "stripeWidth");
            // Neither the first datastore nor an unknown moref fits, so the result is an empty
            // list rather than null.
            Assert.Empty(m_wrapper.GetCompatibleDatastoresForStoragePolicy(policyId, new List<string> { DatastoreMoref(), "datastore-none" }));

            Assert.True(m_wrapper.AttachVMStoragePolicyToVM("DC0_C0_RP0_VM0", "", "Stripe policy", "stripeWidth"));
            // The VM already holds Stripe policy, so attaching one of the other capability fails,
            // and the disk still reports Stripe policy.
            Assert.False(m_wrapper.AttachVMStoragePolicyToVM("DC0_C0_RP0_VM0", "", "vSAN Default Storage Policy", Capability));
            string id, name;
            SVMInfoLib vm = Vm("DC0_C0_RP0_VM0");
            Assert.True(m_wrapper.GetVMStoragePolicyForVMDisk(vm.moRef, vm.diskList[0].nDeviceKey, out id, out name));
            Assert.Equal("Stripe policy", name);

            string guid = "";
            // CreateVM fills guid, which names the new VM; it has no disks, so attaching a policy
            // to it fails.
            Assert.Equal(1, m_wrapper.CreateVM("NoDisks", "DC0_H0", "LocalDS_0", "", "", ref guid));
            Assert.False(m_wrapper.AttachVMStoragePolicyToVM("NoDisks", guid, "Stripe policy", "stripeWidth"));
        }
    }
}
