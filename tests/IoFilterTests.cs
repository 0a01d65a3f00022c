/*
 * Runs IO filter install, upgrade and uninstall against the DC0_C0 cluster of the StandIn fixture.
 * VIB bundles come from a local HTTP server. VibServer takes a free loopback port and answers
 * every request on a background thread. Each answer is a small zip whose one entry is named after
 * the version segment of the path, and version 9.9.9 gets status 404. Each IoFilterTests instance
 * starts its own VibServer, passes its Url plus a version to the wrapper's install calls, and
 * stops the server in Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// Serves VIB offline bundles over HTTP: Url + VERSION/offline-bundle.zip holds the cbfilter VIB of that
    /// version (9.9.9 is not found).
    /// </summary>
    public class VibServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();

        public string Url { get; }

        public VibServer()
        {
            // Binding to port 0 lets the OS assign a free port. The listener is stopped as soon as
            // the port is read, so HttpListener can claim that port; its prefix must end in a
            // slash.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/vibs/cbfilter/";
            free.Stop();
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes the blocked GetContext throw HttpListenerException,
                // which ends the serving thread.
                try { context = m_listener.GetContext(); } catch (HttpListenerException) { return; }
                // For a request to /vibs/cbfilter/1.0.0/offline-bundle.zip the parts are empty,
                // vibs, cbfilter, 1.0.0 and offline-bundle.zip, so parts[Length - 2] is the
                // version 1.0.0.
                string[] parts = context.Request.Url.AbsolutePath.Split('/');
                MemoryStream bundle = new MemoryStream();
                // leaveOpen true keeps bundle readable after the archive is disposed, which is
                // when the zip's central directory is written. The entry itself stays empty; only
                // its name carries the version.
                using (ZipArchive zip = new ZipArchive(bundle, ZipArchiveMode.Create, true))
                    zip.CreateEntry("vib20/cbfilter/VMW_bootbank_cbfilter_" + parts[parts.Length - 2] + "-1.vib");
                context.Response.StatusCode = parts[parts.Length - 2] == "9.9.9" ? 404 : 200;
                context.Response.OutputStream.Write(bundle.ToArray(), 0, (int)bundle.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }

    /// <summary>
    /// IO filters installed on the stand-in's cluster from VIB offline bundles that this test serves over HTTP.
    /// </summary>
    public class IoFilterTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly TalneRen m_wrapper;
        private readonly VibServer m_server = new VibServer();
        private readonly string m_vibs;
        private readonly string m_cluster;

        public IoFilterTests(StandIn vc)
        {
            m_wrapper = vc.Connect();
            m_vibs = m_server.Url;
            m_wrapper.RefreshClusterInfoList(0, 0);
            // Single throws unless exactly one cluster is named DC0_C0. The moref it returns is
            // what every filter call here takes.
            m_cluster = m_wrapper.GetClusterInfoList(0, 0).Single(cluster => cluster.strClusterName == "DC0_C0").strClusterMoref;
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        /// <summary>
        /// Asserts that the status query succeeds and returns the result. An unknown capability
        /// such as nocapability still succeeds but reports
        /// IO_FILTER_ERR_CAPABILITY_IDS_UNAVAILABLE.
        /// </summary>
        private SIOFilterResultLib Status(string capability = "cbfilter")
        {
            SIOFilterResultLib status;
            Assert.True(m_wrapper.GetIOFilterStatus(m_cluster, "cbfilter", capability, out status));
            return status;
        }

        [Fact]
        public void AFilterIsInstalledUsedUpgradedAndUninstalled()
        {
            Assert.True(m_wrapper.InstallIOFilter(m_cluster, "cbfilter", "CB policy", "cbfilter", m_vibs + "1.0.0"));
            SIOFilterResultLib status = Status();
            Assert.Equal(EIOFilterState.Install, status.eFilterState);
            Assert.Equal("1.0.0", status.strVersion);
            Assert.Equal(EIOFilterInstallStatus.IO_FILTER_ERR_SUCCESS, status.eFilterInstallStatus);
            Assert.Equal(EIOFilterInstallStatus.IO_FILTER_ERR_CAPABILITY_IDS_UNAVAILABLE, Status("nocapability").eFilterInstallStatus);

            Assert.True(m_wrapper.AttachVMStoragePolicyToVM("DC0_C0_RP0_VM0", "", "CB policy", "cbfilter"));
            Assert.Equal(new[] { "DC0_C0_RP0_VM0" }, m_wrapper.GetIOFilterAttachedVMList(m_cluster, "cbfilter").Select(vm => vm.strName));

            Assert.True(m_wrapper.InstallIOFilterVIB(m_cluster, "cbfilter", m_vibs + "1.1.0"));
            Assert.Equal("1.1.0", Status().strVersion);
            // The cluster reference is built by hand with type ClusterComputeResource, and the
            // filter id comes from a fresh status query.
            Assert.True(m_wrapper.ResolveIOFilterInstallIssues(new Vim25Api.ManagedObjectReference { type = "ClusterComputeResource", Value = m_cluster }, Status().strId));

            // While the policy is still attached to a VM, the VIB uninstall is expected to return
            // false. Detaching first lets UninstallIOFilter succeed and leaves the state Unknown.
            Assert.False(m_wrapper.UninstallIOFilterVIB(m_cluster, "cbfilter"));
            Assert.True(m_wrapper.DetachVMStoragePolicyFromVM("DC0_C0_RP0_VM0", ""));
            Assert.True(m_wrapper.UninstallIOFilter(m_cluster, "cbfilter", "CB policy"));
            Assert.Equal(EIOFilterState.Unknown, Status().eFilterState);
        }

        [Fact]
        public void ABundleThatCannotBeFetchedIsNotInstalled()
        {
            // The server answers 9.9.9 with 404, so the install fails and no filter state is left.
            // An unknown cluster moref fails even with a bundle that exists.
            Assert.False(m_wrapper.InstallIOFilterVIB(m_cluster, "cbfilter", m_vibs + "9.9.9"));
            Assert.Equal(EIOFilterState.Unknown, Status().eFilterState);
            Assert.False(m_wrapper.InstallIOFilterVIB("domain-none", "cbfilter", m_vibs + "1.0.0"));
        }
    }
}
