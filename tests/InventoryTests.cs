/*
 * Reads the inventory through TalneRen's paired Refresh and Get calls, the inventory tree,
 * path-based browsing and per-object lookups. A Get call returns what the last matching Refresh
 * filled, so every Get follows its Refresh. Most Refresh calls return a count (4 hosts, 5 VMs),
 * while the cluster and vApp refreshes return 0 even though they fill their lists. The Names
 * helpers sort, so no assertion depends on return order. Failed lookups come back as null, an
 * empty list, an empty string or an object with a null name, depending on the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The inventory lists, the inventory tree and the per-container lookups, read from the stand-in's
    /// vCenter model: datacenter DC0 with the standalone host DC0_H0 (VMs DC0_H0_VM0/1), the cluster DC0_C0
    /// of three hosts (VMs DC0_C0_RP0_VM0/1, vApp DC0_C0_APP0 with DC0_C0_APP0_VM0), one shared datastore.
    /// </summary>
    public class InventoryTests : IClassFixture<StandIn>, IDisposable
    {
        /// <summary>
        /// Flag masks passed to the Refresh and lookup calls: Summary or Full chooses the summary
        /// or full property path, and HostVMs and HostDatacenter add each host's VMs and datacenter
        /// to the host info.
        /// </summary>
        private const ulong Summary = 0x1, Full = 0x10, HostVMs = 0x20000000, HostDatacenter = 0x10000000;
        /// <summary>
        /// Kept in the order Names produces, so the three cluster VMs sort first and AllVMs.Take(3)
        /// is exactly the cluster's VMs.
        /// </summary>
        private static readonly string[] AllVMs =
            { "DC0_C0_APP0_VM0", "DC0_C0_RP0_VM0", "DC0_C0_RP0_VM1", "DC0_H0_VM0", "DC0_H0_VM1" };
        private readonly TalneRen m_vc;

        public InventoryTests(StandIn vc)
        {
            m_vc = vc.Connect();
        }

        public void Dispose()
        {
            m_vc.Disconnect();
        }

        private static string[] Names(IEnumerable<SVMInfoLib> vms)
        {
            return vms.Select(v => v.strName).OrderBy(n => n).ToArray();
        }

        private static string[] Names(IEnumerable<SInventoryInfoLib> nodes)
        {
            // The type is appended ("DC0_C0:Cluster"), so a wrong node type fails the comparison
            // as well as a wrong name.
            return nodes.Select(n => n.strName + ":" + n.type).OrderBy(n => n).ToArray();
        }

        private ManagedObjectReference Host(string name)
        {
            // Refreshes before every lookup because GetHostInfoList only returns what the last
            // refresh filled; Single throws unless exactly one host has the name.
            Assert.Equal(4, m_vc.RefreshHostInfoList(0, 0));
            return m_vc.GetHostInfoList(0, 0).Single(h => h.strHostName == name).moRef;
        }

        private string ClusterMoref()
        {
            // The return value is ignored because this refresh returns 0 even when it succeeds.
            m_vc.RefreshClusterInfoList(0, 0);
            return m_vc.GetClusterInfoList(0, 0).Single(c => c.strClusterName == "DC0_C0").strClusterMoref;
        }

        [Fact]
        public void DatacenterHostVMAndDatastoreListsHoldTheStandInsObjects()
        {
            Assert.Equal(1, m_vc.RefreshDCInfoList(Summary, 0));
            SDataCenterInfoLib dc = m_vc.GetDCInfoList(0, 0).Single();
            Assert.Equal("DC0", dc.strName);
            Assert.Equal(AllVMs, Names(dc.vmInfoList));

            // There are four hosts: DC0_H0 and the cluster's three. The datacenter sits directly
            // under the root, so its name and path are both "DC0".
            Assert.Equal(4, m_vc.RefreshHostInfoList(Summary | HostVMs | HostDatacenter, 0));
            SHostInfoLib host = m_vc.GetHostInfoList(0, 0).Single(h => h.strHostName == "DC0_H0");
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(host.vmInfoList));
            Assert.Equal(new[] { "DC0", "DC0" }, new[] { host.strHostDatacenter, host.strHostDatacenterPath });
            Assert.True(m_vc.GetHostInfoList(0, 0).Single(h => h.strHostName == "DC0_C0_H0").bClustered);

            Assert.Equal(5, m_vc.RefreshVMInfoList(Summary, 0));
            // After RefreshVMInfoList the host list holds a single entry carrying all five VMs.
            Assert.Equal(AllVMs, Names(m_vc.GetHostInfoList(0, 0).Single().vmInfoList));

            Assert.Equal(1, m_vc.RefreshDSInfoList(Summary, 0));
            SDatastoreInfoLib ds = m_vc.GetDSInfoList(0, 0).Single();
            Assert.Equal("LocalDS_0", ds.strDataStoreName);
            Assert.True(ds.i64FreeSpace > 0 && ds.i64FreeSpace < ds.i64TotalSize);
        }

        [Fact]
        public void ResourcePoolClusterAndVAppListsNestTheVApp()
        {
            Assert.Equal(1, m_vc.RefreshResourcePoolList(Summary, 0));
            SResourcePoolInfoLib cluster = m_vc.GetRpInfoList(0, 0).Single(r => r.strResourcePoolName == "DC0_C0");
            Assert.Equal(new[] { "DC0_C0_RP0_VM0", "DC0_C0_RP0_VM1" }, Names(cluster.vmInfoList));
            // The vApp appears as the cluster pool's only child pool, with type VApp, and holds
            // its own VM.
            SResourcePoolInfoLib app = cluster.childPoolList.Single();
            Assert.Equal(new object[] { "DC0_C0_APP0", EInventoryTypeLib.VApp }, new object[] { app.strResourcePoolName, app.type });
            Assert.Equal(new[] { "DC0_C0_APP0_VM0" }, Names(app.vmInfoList));

            Assert.Equal(0, m_vc.RefreshClusterInfoList(Summary, 0));
            // The cluster list also has an entry for the standalone host DC0_H0.
            Assert.Equal(new[] { "DC0_C0", "DC0_H0" }, m_vc.GetClusterInfoList(0, 0).Select(c => c.strClusterName).OrderBy(n => n));
            Assert.Equal(AllVMs.Take(3), Names(m_vc.GetClusterInfoList(0, 0).Single(c => c.strClusterName == "DC0_C0").vmInfoList));

            Assert.Equal(0, m_vc.RefreshVAppInfoList(Summary, 0));
            // The vApp list has an entry named after the cluster, and the vApp is that entry's
            // only child.
            SVAppInfoLib vapp = m_vc.GetVAppInfoList(0, 0).Single(a => a.strVAppName == "DC0_C0").childVAppList.Single();
            Assert.Equal("DC0_C0_APP0", vapp.strVAppName);
            Assert.Equal(new[] { "DC0_C0_APP0_VM0" }, Names(vapp.vmInfoList));
        }

        [Fact]
        public void FillVMInfoListTakesTheSummaryOrTheFullPath()
        {
            ManagedObjectReference host = Host("DC0_H0");
            var summary = new List<SVMInfoLib>();
            Assert.Equal(1, m_vc.FillVMInfoList_Summary(ref summary, host, Summary, 0));
            var full = new List<SVMInfoLib>();
            // The summary path returns 1, while the full path returns VimConstants_All.SUCCESS.
            Assert.Equal(VimConstants_All.SUCCESS, m_vc.FillVMInfoList_Full(ref full, host, Full, 0));
            var either = new List<SVMInfoLib>();
            Assert.Equal(1, m_vc.FillVMInfoList(ref either, host, Full, 0));
            // FillVMInfoList appends to the list it is given, so after one Full and one Summary
            // call it holds both sets, as the next assertions show.
            Assert.Equal(1, m_vc.FillVMInfoList(ref either, host, Summary, 0));
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(summary));
            Assert.Equal(Names(summary), Names(full));
            Assert.Equal(Names(summary.Concat(full)), Names(either));
            // Only the full path is checked to fill each VM's strUuid.
            Assert.All(full, v => Assert.NotEmpty(v.strUuid));

            Assert.NotEqual(VimConstants_All.SUCCESS, m_vc.FillVMInfoList_Full(ref full, new ManagedObjectReference { type = "HostSystem", Value = "host-0" }, Full, 0));
        }

        [Fact]
        public void ARefreshGivesVMsSharingABiosUuidNewOnes()
        {
            // With instance UUIDs off, strUuid is the BIOS UUID, which Reconfig_UUID then sets to
            // the same value on both VMs.
            m_vc.SetUseInstanceUuid(false);
            string shared = Guid.NewGuid().ToString();
            Assert.Equal(1, m_vc.Reconfig_UUID("DC0_H0_VM0", "", shared, null));
            Assert.Equal(1, m_vc.Reconfig_UUID("DC0_H0_VM1", "", shared, null));

            Assert.Equal(4, m_vc.RefreshHostInfoList(Summary | HostVMs, 0));
            string[] fixedUuids = m_vc.GetHostInfoList(0, 0).Single(h => h.strHostName == "DC0_H0").vmInfoList.Select(v => v.strUuid).ToArray();
            // The refresh gives the two VMs two different UUIDs, neither of which is the shared
            // one.
            Assert.DoesNotContain(shared, fixedUuids);
            Assert.Equal(2, fixedUuids.Distinct().Count());

            m_vc.RefreshHostInfoList(Summary | HostVMs, 0);
            // A second refresh returns the same pair, so the reassignment is not repeated.
            Assert.Equal(fixedUuids.OrderBy(u => u), m_vc.GetHostInfoList(0, 0).Single(h => h.strHostName == "DC0_H0").vmInfoList.Select(v => v.strUuid).OrderBy(u => u));
        }

        [Fact]
        public void TheInventoryTreeAndBrowsingReachEveryLevel()
        {
            ManagedObjectReference maintained = Host("DC0_C0_H0");
            // DC0_C0_H0 goes into maintenance mode before the tree is read, so its
            // InMaintenanceMode flag can be checked; it is taken out before the assertions below,
            // so a failing assertion does not leave it there.
            m_vc._connection.Service.EnterMaintenanceMode_Task(maintained, 0);
            Assert.Equal(1, m_vc.RefreshInventoryInfoList(0, 0));
            SInventoryInfoLib dc = m_vc.GetInventoryInfoList(0, 0).Single();
            Assert.Equal(new object[] { "DC0", EInventoryTypeLib.Datacenter }, new object[] { dc.strName, dc.type });
            Assert.Equal(new[] { "DC0_C0:Cluster", "DC0_H0:Host" }, Names(dc.children));
            Assert.Equal(3, dc.children.Single(c => c.strName == "DC0_C0").children.Count);

            // The root path lists four folders of type Unknown, which are the entry points for
            // path browsing.
            Assert.Equal(new[] { "Datastores:Unknown", "Hosts:Unknown", "Tags:Unknown", "VMs:Unknown" }, Names(m_vc.BrowseInventory("\\", new SInventoryInfoLib(), 0, 0)));
            SInventoryInfoLib browsedDC = m_vc.BrowseInventory("\\Hosts", new SInventoryInfoLib(), 0, 0).Single();
            // Browsing below the top folder needs a node whose name is that folder and whose
            // children include the nodes already browsed on the path; here that is the datacenter
            // returned for "\Hosts".
            var browse = new SInventoryInfoLib { strName = "Hosts", children = new List<SInventoryInfoLib> { browsedDC } };
            List<SInventoryInfoLib> clusters = m_vc.BrowseInventory("\\Hosts\\DC0", browse, 0, 0);
            Assert.Equal(new[] { "DC0_C0:Cluster", "DC0_H0:Host" }, Names(clusters));
            // To go one level deeper, the datacenter's children are narrowed to DC0_C0 and the
            // node is passed along with the longer path.
            browsedDC.children = clusters.Where(c => c.strName == "DC0_C0").ToList();
            browse.children = new List<SInventoryInfoLib> { browsedDC };
            List<SInventoryInfoLib> clusterChildren = m_vc.BrowseInventory("\\Hosts\\DC0\\DC0_C0", browse, 0, 0);
            m_vc._connection.Service.ExitMaintenanceMode_Task(maintained, 0);
            Assert.Equal(new[] { "DC0_C0_APP0:VApp", "DC0_C0_H0:Host", "DC0_C0_H1:Host", "DC0_C0_H2:Host", "DC0_C0_RP0_VM0:VM", "DC0_C0_RP0_VM1:VM" },
                Names(clusterChildren));
            // Of the cluster's children, only the host put into maintenance mode carries the
            // InMaintenanceMode flag.
            Assert.Equal(new[] { "DC0_C0_H0" }, clusterChildren.Where(c => (c.flags & (int)EInventoryInfoFlags.InMaintenanceMode) != 0).Select(c => c.strName));

            browse.strName = "VMs";
            browse.children = m_vc.BrowseInventory("\\VMs", new SInventoryInfoLib(), 0, 0);
            Assert.Contains("DC0_C0_APP0:VApp", Names(m_vc.BrowseInventory("\\VMs\\DC0", browse, 0, 0)));
            browse.strName = "Datastores";
            browse.children = m_vc.BrowseInventory("\\Datastores", new SInventoryInfoLib(), 0, 0);
            Assert.Equal(new[] { "LocalDS_0:Datastore" }, Names(m_vc.BrowseInventory("\\Datastores\\DC0", browse, 0, 0)));
            // An unknown datacenter or top-level folder yields null rather than an empty list.
            Assert.Null(m_vc.BrowseInventory("\\Datastores\\DC9", browse, 0, 0));
            Assert.Null(m_vc.BrowseInventory("\\Nothing", browse, 0, 0));

            foreach (string hostOrCluster in new[] { "DC0_H0", ClusterMoref() })
            {
                // The call takes either a host name or a cluster reference and returns the
                // datacenter as the single root; the reference type is lowercased before it is
                // compared.
                SInventoryInfoLib vmRoot = m_vc.GetVMInventoryInfoListForHostOrCluster(hostOrCluster, 0, 0).Single();
                Assert.Equal(new[] { "DC0", "datacenter" }, new[] { vmRoot.strName, vmRoot.moref.type.ToLower() });
            }
            Assert.Null(m_vc.GetVMInventoryInfoListForHostOrCluster("nohost", 0, 0));
        }

        [Fact]
        public void BrowsingByMorefOrNameListsTheVMsBelow()
        {
            string cluster = ClusterMoref();
            Assert.Equal(AllVMs, Names(m_vc.BrowseInventoryByMoref("datacenter-2", EInventoryTypeLib.Datacenter, Summary, 0)));
            Assert.Equal(AllVMs.Take(3), Names(m_vc.BrowseInventoryByMoref(cluster, EInventoryTypeLib.Cluster, Full, 0)));
            Assert.Equal(AllVMs.Take(3), Names(m_vc.BrowseInventoryByName("DC0_C0", EInventoryTypeLib.Cluster, Summary, 0)));
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(m_vc.BrowseInventoryByName("DC0_H0", EInventoryTypeLib.Host, Summary, 0)));
            // Names must match exactly: an unknown datacenter and "DC0.H0" in place of "DC0_H0"
            // both give empty lists.
            Assert.Empty(m_vc.BrowseInventoryByName("DC9", EInventoryTypeLib.Datacenter, Summary, 0));
            Assert.Empty(m_vc.BrowseInventoryByName("DC0.H0", EInventoryTypeLib.Host, Summary, 0));

            SInventoryInfoLib obj = m_vc.GetInventoryObjectByMoref(cluster, EInventoryTypeLib.Cluster, 0, 0);
            Assert.Equal(new object[] { "DC0_C0", EInventoryTypeLib.Cluster }, new object[] { obj.strName, obj.type });
            Assert.Equal("DC0", m_vc.GetInventoryObjectByMoref("datacenter-2", EInventoryTypeLib.Datacenter, 0, 0).strName);
            // An unknown reference gives an object with a null name, not null.
            Assert.Null(m_vc.GetInventoryObjectByMoref("vm-0", EInventoryTypeLib.VM, 0, 0).strName);
        }

        [Fact]
        public void LookupsPerHostClusterPoolAndDatastore()
        {
            string cluster = ClusterMoref();
            SResourcePoolInfoLib root = m_vc.GetRPInfoListForHostOrCluster(cluster, Summary, 0).Single();
            Assert.Equal(new[] { "DC0_C0_RP0_VM0", "DC0_C0_RP0_VM1" }, Names(root.vmInfoList));
            // The cluster's root pool holds the RP0 VMs directly and has the vApp as its one child
            // pool.
            Assert.Equal("DC0_C0_APP0", root.childPoolList.Single().strResourcePoolName);
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(m_vc.GetRPInfoListForHostOrCluster("DC0_H0", Summary, 0).Single().vmInfoList));
            Assert.Null(m_vc.GetRPInfoListForHostOrCluster("nohost", Summary, 0));
            foreach (string hostOrCluster in new[] { "DC0_H0", cluster })
                Assert.Equal("LocalDS_0", m_vc.GetDSInfoListForHostOrCluster(hostOrCluster, Summary, 0).Single().strDataStoreName);
            Assert.Null(m_vc.GetDSInfoListForHostOrCluster("nohost", Summary, 0));

            SHostInfoLib host = m_vc.GetHostInfoForHost("DC0_H0", Summary | HostVMs, 0);
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(host.vmInfoList));
            // An unknown host or cluster gives an info object with a null name.
            Assert.Null(m_vc.GetHostInfoForHost("nohost", Summary, 0).strHostName);
            // With the extra flag bits passed here, the cluster info also carries its VMs and its
            // three hosts.
            SClusterInfoLib clusterInfo = m_vc.GetClusterInfoForCluster(cluster, Summary | 0x30000000000000UL, 0);
            Assert.Equal("DC0_C0", clusterInfo.strClusterName);
            Assert.Equal(AllVMs.Take(3), Names(clusterInfo.vmInfoList));
            Assert.Equal(3, clusterInfo.hostInfoList.Count);
            Assert.Null(m_vc.GetClusterInfoForCluster("domain-c0", Summary, 0).strClusterName);

            // A standalone host has no clusterMoref, so ?? falls back to its parent, whose
            // resourcePool is the host's root pool "Resources".
            ManagedObjectReference pool = (ManagedObjectReference)m_vc._GetPropFromMoref(host.clusterMoref ?? (ManagedObjectReference)m_vc._GetPropFromMoref(host.moRef, "parent"), "resourcePool");
            SResourcePoolInfoLib rp = m_vc.GetRPInfoForRP("", pool.Value, Summary, 0);
            Assert.Equal(new[] { "Resources" }, new[] { rp.strResourcePoolName });
            Assert.Equal(new[] { "DC0_H0_VM0", "DC0_H0_VM1" }, Names(rp.vmInfoList));
            string owner, dsName;
            // The datastore is chosen from the pool's reference value; an unknown pool returns
            // FAILURE.
            Assert.Equal(VimConstants_All.SUCCESS, m_vc.SelectDatastoreFromResourcePool(pool.Value, out owner, out dsName));
            Assert.Equal("LocalDS_0", dsName);
            Assert.Equal(VimConstants_All.FAILURE, m_vc.SelectDatastoreFromResourcePool("resgroup-0", out owner, out dsName));

            string rpPath = "", folderPath = "", dcName = "", vmFolder = "";
            Assert.Equal(VimConstants_All.SUCCESS, m_vc.GetResourcePoolPathForHost(host.moRef, ref rpPath, ref folderPath, ref dcName));
            // Here the paths have a "/Datacenters" prefix, while GetVMFolderPath below returns
            // "DC0/vm" without one.
            Assert.Equal(new[] { "/Datacenters/DC0/host/DC0_H0/Resources", "/Datacenters/DC0/vm", "DC0" }, new[] { rpPath, folderPath, dcName });
            Assert.Equal(VimConstants_All.SUCCESS, m_vc.GetVMFolderPath(new ManagedObjectReference { type = "Datacenter", Value = "datacenter-2" }, ref vmFolder));
            Assert.Equal("DC0/vm", vmFolder);
            Assert.Equal("DC0", m_vc.GetDatacenterNameFromHostName("DC0_C0_H1"));
            Assert.Equal("", m_vc.GetDatacenterNameFromHostName("nohost"));
            string vmk = "";
            Assert.True(m_vc.GetHostVMKernelIPList("DC0_H0", ref vmk));
            Assert.Equal("127.0.0.1|", vmk);
            Assert.False(m_vc.GetHostVMKernelIPList("nohost", ref vmk));

            List<string> hosts;
            Assert.True(m_vc.GetHostListForDatastore("LocalDS_0", out hosts));
            Assert.Equal(new[] { "DC0_C0_H0", "DC0_C0_H1", "DC0_C0_H2", "DC0_H0" }, hosts.OrderBy(h => h));
            Assert.False(m_vc.GetHostListForDatastore("NoDS", out hosts));
            Assert.True(m_vc.IsDatastoreConnected("LocalDS_0", "DC0_C0_H2"));
            Assert.False(m_vc.IsDatastoreConnected("NoDS", "DC0_C0_H2"));
            // With the extra flag bits, the datastore info lists every VM stored on it.
            SDatastoreInfoLib ds = m_vc.GetDSInfoForDS("LocalDS_0", "", "DC0_H0", Summary | 0x400000000UL, 0);
            Assert.True(ds.i64TotalSize > ds.i64FreeSpace);
            Assert.Equal(AllVMs, Names(ds.vmInfoList));
            Assert.Null(m_vc.GetDSInfoForDS("NoDS", "", "DC0_H0", Summary, 0).strDataStoreName);

            // The free share is rounded down by integer division, for example 40.7% becomes 40. A
            // threshold of 39 then returns 1 and 41 returns 0, which keeps both checks away from
            // the boundary.
            long free = ds.i64FreeSpace * 100 / ds.i64TotalSize;
            Assert.Equal(1, m_vc.CheckDatastoreSpace("DC0_H0_VM0", "", (int)free - 1));
            Assert.Equal(0, m_vc.CheckDatastoreSpace("DC0_H0_VM0", "", (int)free + 1));
            Assert.Equal(0, m_vc.CheckDatastoreSpace("novm", "", 1));

            foreach (string hostOrCluster in new[] { "DC0_H0", cluster })
                Assert.Contains(m_vc.GetSupportedGuestOSInfoListForHostOrCluster(hostOrCluster), g => g.guestID == "otherGuest");
            Assert.Null(m_vc.GetSupportedGuestOSInfoListForHostOrCluster("nohost"));
        }
    }
}
