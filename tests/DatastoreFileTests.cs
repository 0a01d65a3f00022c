/*
 * Runs datastore file work against a StandIn whose standalone host is named after the server's
 * address. It covers folders, uploads, downloads, copies, listings, file details, deletes, direct
 * host transfers with a ticket, NFS datastores and log bundles. Each test gets a fresh TalneRen
 * connection and a fresh temporary directory from the constructor, and Dispose disconnects and
 * deletes that directory afterwards. Wrapper calls that return 1 are expected to succeed, and
 * calls that return 0, false or null are expected to fail. These tests use missing files,
 * datastores, datacenters and hosts to make calls fail.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The stand-in with its standalone host named after the stand-in's address, so that it reaches it; an empty
    /// storage array (a new empty file) lets the hosts mount NFS exports.
    /// </summary>
    public class HostByAddressStandIn : StandIn
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path, and that file is passed
        /// after "-storage".
        /// </summary>
        public HostByAddressStandIn() : base("-hostip", "-storage", Path.GetTempFileName()) { }

        public string HostName { get { return new Uri(Url).Host; } }
    }

    public class DatastoreFileTests : IClassFixture<HostByAddressStandIn>, IDisposable
    {
        /// <summary>
        /// These are the datacenter, datastore and host names that the tests expect to find in the
        /// server's inventory.
        /// </summary>
        private const string DC = "DC0", DS = "LocalDS_0", Host = "DC0_C0_H0";
        private readonly HostByAddressStandIn m_vc;
        private readonly TalneRen m_wrapper;
        private readonly string m_dir;

        public DatastoreFileTests(HostByAddressStandIn vc)
        {
            m_vc = vc;
            m_wrapper = vc.Connect();
            // The "N" format gives 32 hex digits without hyphens, so each test gets its own
            // directory. Directory.GetFiles(...).Single() below relies on this, because it needs
            // exactly one bundle in the directory.
            m_dir = Path.Combine(Path.GetTempPath(), "h10-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            m_wrapper.Disconnect();
            Directory.Delete(m_dir, true);
        }

        private string LocalFile(string name, string text)
        {
            string path = Path.Combine(m_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void FolderUploadDownloadThroughVCenter()
        {
            // CreateDataStoreFolder takes one "[datastore] folder" path, while the other calls
            // take the folder and datastore as separate arguments.
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] up/sub", DC));
            // With an empty file name, CheckDatastoreFile checks the folder itself.
            Assert.Equal(1, m_wrapper.CheckDatastoreFile("", "up/sub", DS, DC, false));
            string local = LocalFile("up.txt", "uploaded through vCenter " + Guid.NewGuid());
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("a b.txt", "up/sub", DS, DC, local));
            string back = Path.Combine(m_dir, "back.txt");
            Assert.Equal(1, m_wrapper.DownloadDatastoreFile("a b.txt", "up/sub", DS, DC, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            // The folder path is escaped as one segment and the file name is added after it. So
            // "up/sub" and "a b.txt" become up%2Fsub/a%20b.txt, with the datacenter and datastore
            // in dcPath and dsName.
            Assert.Equal("/folder/up%2Fsub/a%20b.txt?dcPath=DC0&dsName=LocalDS_0",
                new Uri(m_wrapper.GetDownloadDatastoreFileUrl("a b.txt", "up/sub", DS, DC)).PathAndQuery);

            Assert.Equal(0, m_wrapper.DownloadDatastoreFile("none.txt", "up/sub", DS, DC, back));
            Assert.Equal(0, m_wrapper.CreateDataStoreFolder("[" + DS + "] up/other", "NoSuchDC"));
        }

        [Fact]
        public void CopyCheckListDetailsAndDeleteFiles()
        {
            string local = LocalFile("src.txt", "to be copied " + Guid.NewGuid());
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] cp", DC));
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("src.txt", "cp", DS, DC, local));
            // This overload copies within one folder and names a host. The seven-argument overload
            // below copies between folders and datastores within a datacenter.
            Assert.Equal(1, m_wrapper.CopyDatastoreFile("src.txt", "one.txt", "cp", DS, DC, Host));
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] cp2", DC));
            Assert.Equal(1, m_wrapper.CopyDatastoreFile("one.txt", "cp", DS, "two.txt", "cp2", DS, DC));
            string back = Path.Combine(m_dir, "two.txt");
            Assert.Equal(1, m_wrapper.DownloadDatastoreFile("two.txt", "cp2", DS, DC, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));

            Assert.Equal(1, m_wrapper.CheckDatastoreFile("one.txt", "cp", DS, DC, false));
            // The listing returns paths, so the test keeps only the file names and sorts them. It
            // does not assume any order.
            Assert.Equal(new[] { "one.txt", "src.txt" }, m_wrapper.GetFilesOnDSForHost(Host, DS, "cp", "*.txt", false).Select(Path.GetFileName).OrderBy(n => n));
            SVMFileLib file = new SVMFileLib();
            Assert.True(m_wrapper.GetDetailsForFileOnHost(Host, DS, "cp2", "two.txt", true, true, ref file));
            Assert.Equal(new FileInfo(local).Length, file.lSize);

            Assert.Equal(1, m_wrapper.DeleteDatastoreFile("one.txt", "cp", DS, DC));
            Assert.Equal(0, m_wrapper.CheckDatastoreFile("one.txt", "cp", DS, DC, false));
            // An empty pattern also lists every file, and only src.txt is left after the delete.
            Assert.Equal(new[] { "src.txt" }, m_wrapper.GetFilesOnDSForHost(Host, DS, "cp", "", false).Select(Path.GetFileName));

            // Missing files, datastores, datacenters and hosts.
            Assert.Equal(0, m_wrapper.DeleteDatastoreFile("one.txt", "cp", DS, DC));
            Assert.Equal(0, m_wrapper.CopyDatastoreFile("none.txt", "x.txt", "cp", DS, DC, Host));
            Assert.Equal(0, m_wrapper.CopyDatastoreFile("src.txt", "x.txt", "cp", DS, DC, "NoSuchHost"));
            Assert.Equal(0, m_wrapper.CopyDatastoreFile("src.txt", "cp", DS, "x.txt", "cp", "NoSuchDS", DC));
            Assert.Equal(0, m_wrapper.CheckDatastoreFile("src.txt", "cp", "NoSuchDS", DC, false));
            Assert.Equal(0, m_wrapper.CheckDatastoreFile("src.txt", "nofolder", DS, DC, false));
            // For an unknown datastore the listing returns null, not an empty sequence.
            Assert.Null(m_wrapper.GetFilesOnDSForHost(Host, "NoSuchDS", "cp", "", false));
            Assert.False(m_wrapper.GetDetailsForFileOnHost(Host, DS, "cp", "none.txt", true, true, ref file));
            Assert.False(m_wrapper.GetDetailsForFileOnHost("NoSuchHost", DS, "cp", "src.txt", true, true, ref file));
        }

        [Fact]
        public void AFolderIsSearchedBeforeItsSubfolders()
        {
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] sf/sub", DC));
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("f.txt", "sf", DS, DC, LocalFile("top.txt", "top")));
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("g.txt", "sf", DS, DC, LocalFile("g.txt", "g")));
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("f.txt", "sf/sub", DS, DC, LocalFile("sub.txt", "in the subfolder")));
            Assert.Equal(1, m_wrapper.CheckDatastoreFile("g.txt", "sf", DS, DC, false));
            SVMFileLib file = new SVMFileLib();
            Assert.True(m_wrapper.GetDetailsForFileOnHost(Host, DS, "sf", "f.txt", true, true, ref file));
            // The top-level f.txt holds "top" (3 bytes) and the subfolder's f.txt holds "in the
            // subfolder" (16 bytes), so a size of 3 shows that the top folder's file was found
            // first.
            Assert.Equal(3, file.lSize);
        }

        [Fact]
        public void UploadAndDownloadStraightToAHostWithATicket()
        {
            // Since the host is named after the server's address, the calls below that name a host
            // can reach it directly.
            string host = m_vc.HostName;
            Assert.True(m_wrapper.CheckDownloadFromHostPrivilege(host));
            string local = LocalFile("host.txt", "uploaded to the host " + Guid.NewGuid());
            Assert.Equal(1, m_wrapper.CreateDataStoreFolder("[" + DS + "] hostdir", DC));
            // The host transfers take no datacenter: they name the host instead.
            Assert.Equal(1, m_wrapper.UploadDatastoreFileToHost(host, "h.txt", "hostdir", DS, local));
            string back = Path.Combine(m_dir, "host-back.txt");
            Assert.Equal(1, m_wrapper.DownloadDatastoreFileFromHost(host, "h.txt", "hostdir", DS, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            // What went to the host is on vCenter's datastore.
            Assert.Equal(1, m_wrapper.DownloadDatastoreFile("h.txt", "hostdir", DS, DC, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));

            Assert.Equal(0, m_wrapper.DownloadDatastoreFileFromHost(host, "none.txt", "hostdir", DS, back));
            Assert.Equal(0, m_wrapper.DownloadDatastoreFileFromHost(host, "h.txt", "hostdir", "NoSuchDS", back));
            Assert.Equal(0, m_wrapper.DownloadDatastoreFileFromHost("NoSuchHost", "h.txt", "hostdir", DS, back));
            Assert.False(m_wrapper.CheckDownloadFromHostPrivilege("NoSuchHost"));
        }

        [Fact]
        public void AFileGoesToAndFromADatastoreWhoseNameNeedsEncoding()
        {
            // The spaces and "#" must be percent-encoded in the transfer URLs, because an
            // unencoded "#" would start a URL fragment and cut off the path.
            string host = m_vc.HostName, ds = "enc ds #1";
            // The export is an ordinary local directory that CreateNASDatastore turns into a
            // datastore named ds. The test then uses that datastore like LocalDS_0, both through
            // vCenter and straight through the host.
            string export = Directory.CreateDirectory(Path.Combine(m_dir, "export")).FullName;
            Assert.True(m_wrapper.CreateNASDatastore(host, ds, host, export, false));
            string local = LocalFile("enc.txt", "on a datastore whose name needs encoding " + Guid.NewGuid());
            string back = Path.Combine(m_dir, "enc-back.txt");
            Assert.Equal(1, m_wrapper.UploadDatastoreFile("v.txt", "enc", ds, DC, local));
            Assert.Equal(1, m_wrapper.DownloadDatastoreFile("v.txt", "enc", ds, DC, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            Assert.Equal(1, m_wrapper.UploadDatastoreFileToHost(host, "h.txt", "enc", ds, local));
            Assert.Equal(1, m_wrapper.DownloadDatastoreFileFromHost(host, "h.txt", "enc", ds, back));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
        }

        /// <summary>
        /// The bundles are gzipped tar archives, and tar keeps its member names as plain text in
        /// its headers. Reading the unzipped stream as ASCII therefore lets Contains find a path
        /// without unpacking the archive.
        /// </summary>
        private static string BundleText(string file)
        {
            using (var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
            using (var text = new StreamReader(gz, Encoding.ASCII))
                return text.ReadToEnd();
        }

        [Fact]
        public void DownloadServerAndHostLogBundles()
        {
            Assert.True(m_wrapper.DownloadServerLogBundle(m_dir));
            // Single() fails if there is no bundle or if there is more than one, so the download
            // must have written exactly one file matching the pattern.
            string server = Directory.GetFiles(m_dir, "vcsupport-*.tgz").Single();
            Assert.Contains("var/log/vpxd.log", BundleText(server));

            Assert.True(m_wrapper.DownloadHostLogBundle(Host, m_dir));
            string host = Directory.GetFiles(m_dir, "esx-" + Host + "-*.tgz").Single();
            Assert.Contains("var/log/hostd.log", BundleText(host));
            // The host's name is expected inside the bundle's contents, not only in the file name.
            Assert.Contains(Host, BundleText(host));

            // An unknown host makes the host bundle download return false instead of throwing.
            Assert.False(m_wrapper.DownloadHostLogBundle("NoSuchHost", m_dir));
        }
    }
}
