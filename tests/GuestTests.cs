/*
 * Checks the guest-operation calls of TalneRen against VMs whose guest file systems are host
 * folders under GuestStandIn.Root. Each test prepares or inspects files straight on the host
 * through Guest, then calls the wrapper with the root:guestpw login. xUnit builds one GuestStandIn
 * for the whole class, while each test instance opens its own connection in the constructor and
 * closes it in Dispose. A failing call is detected by its false return, and its reason is matched
 * against GetLastErrorString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// The stand-in with a guest file system per VM in a fresh folder (one folder per VM name), the guest login
    /// root:guestpw, and guest tools that start a minute after a VM powers on.
    /// </summary>
    public class GuestStandIn : StandIn, IDisposable
    {
        /// <summary>
        /// The GUID makes the folder unique per run, and being static it is the same path that the
        /// base constructor, Guest and Dispose all use.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vcsim-guest-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Hands option/value pairs to the StandIn constructor: the guest root, the login, and a
        /// 60s tools delay that the powered-on-again case in the failure test depends on.
        /// </summary>
        public GuestStandIn() : base("-guest", Root, "-guestlogin", "root:guestpw", "-toolsdelay", "60s")
        {
        }

        /// <summary>
        /// Runs the inherited Dispose first, then removes the whole guest tree recursively; xUnit
        /// calls this once, after the last test of the class.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Plain concatenation, so path must begin with '/'; e.g. Guest("DC0_H0_VM0", "/attr/file")
        /// gives Root/DC0_H0_VM0/attr/file, and the empty default gives the VM's guest root.
        /// </summary>
        public string Guest(string vm, string path = "")
        {
            return Path.Combine(Root, vm) + path;
        }
    }

    /// <summary>
    /// The fixture is shared, so files written by one test stay for the others; each test therefore
    /// works in its own subfolder such as /browse or /copy.
    /// </summary>
    public class GuestTests : IClassFixture<GuestStandIn>, IDisposable
    {
        /// <summary>
        /// Every case targets this VM except the powered-off one in the failure test; Password must
        /// match the login passed to GuestStandIn.
        /// </summary>
        private const string VM = "DC0_H0_VM0";
        private const string User = "root";
        private const string Password = "guestpw";
        private readonly GuestStandIn m_vc;
        private readonly TalneRen m_wrapper;

        public GuestTests(GuestStandIn vc)
        {
            m_vc = vc;
            m_wrapper = vc.Connect();
            // Created before any wrapper call because tests write into the guest root directly
            // from the host.
            Directory.CreateDirectory(vc.Guest(VM));
        }

        public void Dispose()
        {
            m_wrapper.Disconnect();
        }

        /// <summary>
        /// Fails the test with the wrapper's error text when the listing call returns false, and
        /// sorts the names so that assertions do not depend on the order the wrapper returns.
        /// </summary>
        private string[] Browse(string path, bool foldersOnly = false)
        {
            List<SGuestFileLib> files;
            Assert.True(foldersOnly ? m_wrapper.BrowseGuestFolders(VM, "", path, User, Password, out files)
                : m_wrapper.BrowseGuest(VM, "", path, User, Password, out files), m_wrapper.GetLastErrorString());
            return files.Select(f => f.name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ComputeGuestSizeSumsWhatTheGuestFilesTake()
        {
            File.WriteAllBytes(m_vc.Guest(VM, "/size.bin"), new byte[12345]);
            // Measured from the host after the write, because files left by other tests in the
            // same shared tree also count toward the guest size.
            long used = Directory.GetFiles(m_vc.Guest(VM), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            ulong size;
            Assert.True(m_wrapper.ComputeGuestSize(VM, "", out size), m_wrapper.GetLastErrorString());
            Assert.Equal((ulong)used, size);
        }

        [Fact]
        public void CreateGuestFolderAndBrowseTheGuestPageByPage()
        {
            // The deeper folder comes first, so missing parents must be made; creating the already
            // existing /browse/sub afterwards must still succeed.
            Assert.True(m_wrapper.CreateGuestFolder(VM, "", "/browse/sub/deeper", User, Password), m_wrapper.GetLastErrorString());
            Assert.True(m_wrapper.CreateGuestFolder(VM, "", "/browse/sub", User, Password));
            // 60 files plus the sub folder make 61 entries, and the count checks that no entry is
            // lost between pages of the listing.
            for (int i = 0; i < 60; i++)
                File.WriteAllText(m_vc.Guest(VM, "/browse/f" + i.ToString("D2")), "x");

            string[] names = Browse("/browse");
            Assert.Equal(61, names.Length);
            // D2 padding makes f00 and f01 sort first; "sub" sorts after every "f.." name, so it
            // is last.
            Assert.Equal(new[] { "f00", "f01" }, names.Take(2));
            Assert.Equal("sub", names.Last());
            Assert.Equal(new[] { "sub" }, Browse("/browse", true));
            Assert.Equal(new[] { "deeper" }, Browse("/browse/sub"));
            // At the guest root the entry is matched with its leading slash, unlike the bare names
            // returned one level down.
            Assert.Contains("/browse", Browse("/"));
        }

        [Fact]
        public void CopyFileToAndFromTheGuest()
        {
            string local = Path.GetTempFileName(), back = Path.GetTempFileName();
            // Bytes are i*7 truncated, e.g. i=37 gives 259, stored as 3, so a shifted or truncated
            // copy fails the equality check.
            byte[] bytes = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(local, bytes);

            // The /copy/in folders do not exist yet; with the last argument false, the same copy
            // repeated below must fail because the file is now there.
            Assert.True(m_wrapper.CopyFileToGuest(VM, "", local, "/copy/in/data.bin", User, Password, false), m_wrapper.GetLastErrorString());
            Assert.Equal(bytes, File.ReadAllBytes(m_vc.Guest(VM, "/copy/in/data.bin")));
            Assert.False(m_wrapper.CopyFileToGuest(VM, "", local, "/copy/in/data.bin", User, Password, false));
            // Below a file: InvalidArgument although that "folder" exists; one retry, then the fault, no hang.
            var below = System.Threading.Tasks.Task.Run(() => m_wrapper.CopyFileToGuest(VM, "", local, "/copy/in/data.bin/x", User, Password, false));
            // Result is read only when Wait returned true, because && stops early; otherwise
            // reading it would block until the call ends.
            Assert.True(below.Wait(20000) && !below.Result);
            Assert.Contains("not valid", m_wrapper.GetLastErrorString());

            // back already exists, since GetTempFileName creates it, so the copy from the guest
            // must write over an existing local file.
            Assert.True(m_wrapper.CopyFileFromGuest(VM, "", back, "/copy/in/data.bin", User, Password), m_wrapper.GetLastErrorString());
            Assert.Equal(bytes, File.ReadAllBytes(back));
            Assert.False(m_wrapper.CopyFileFromGuest(VM, "", back, "/copy/in/none.bin", User, Password));
        }

        [Fact]
        public void ChangeGuestFileAttributesSetsTimesAndMode()
        {
            Directory.CreateDirectory(m_vc.Guest(VM, "/attr"));
            File.WriteAllText(m_vc.Guest(VM, "/attr/file"), "x");
            // Owner and group are not given, so they stay.
            System.Diagnostics.Process.Start("chown", "1234:1234 " + m_vc.Guest(VM, "/attr/file")).WaitForExit();
            DateTime modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // stat -c %a prints the mode in octal, so this value is checked as 600 below.
            SGuestFileLib attributes = new SGuestFileLib { modifiedTime = modified, unixMode = 384 }; // 0600
            Assert.True(m_wrapper.ChangeGuestFileAttributes(VM, "", "/attr/file", User, Password, attributes), m_wrapper.GetLastErrorString());

            List<SGuestFileLib> files;
            Assert.True(m_wrapper.BrowseGuest(VM, "", "/attr", User, Password, out files));
            // Both sides are compared in UTC, whatever kind of DateTime the listing returns.
            Assert.Equal(modified, files.Single().modifiedTime.ToUniversalTime());
            int exitCode;
            // Runs test(1) in the guest with /attr as working directory; exit code 0 means mode,
            // uid and gid all read 600:1234:1234.
            Assert.True(m_wrapper.ExecuteProcessInGuest(VM, "", User, Password, "test", "\"$(stat -c %a:%u:%g file)\" = 600:1234:1234", "/attr", 30, out exitCode));
            Assert.Equal(0, exitCode);
            Assert.False(m_wrapper.ChangeGuestFileAttributes(VM, "", "/attr/none", User, Password, attributes));
        }

        [Fact]
        public void ExecuteProcessInGuestRunsThereAndReportsTheExitCode()
        {
            Directory.CreateDirectory(m_vc.Guest(VM, "/work"));
            int exitCode;
            // The shell writes its working directory to made.txt and exits with 7, so both the
            // working directory and the exit code reach the caller.
            Assert.True(m_wrapper.ExecuteProcessInGuest(VM, "", User, Password, "/bin/sh", "-c 'pwd > made.txt; exit 7'", "/work", 30, out exitCode), m_wrapper.GetLastErrorString());
            Assert.Equal(7, exitCode);
            Assert.Equal("/work\n", File.ReadAllText(m_vc.Guest(VM, "/work/made.txt")));
        }

        [Fact]
        public void ExecuteScriptInGuestCopiesRunsCollectsTheLogAndCleansUp()
        {
            string script = Path.Combine(Path.GetTempPath(), "guest" + Guid.NewGuid().ToString("N") + ".sh");
            string log = script + ".log";
            // The script echoes its two arguments and its working directory and exits with the
            // argument count, so "a b" gives 2 and "a b c" gives 3.
            File.WriteAllText(script, "#!/bin/sh\necho args $1 $2 in $(pwd)\nexit $#\n");
            string temp = "";
            Assert.True(m_wrapper.GetGuestTempFolder(VM, "", User, Password, ref temp));
            Assert.Equal("/tmp", temp);

            int exitCode;
            // The empty working directory makes the script run in the guest temp folder, as the
            // log line "in /tmp" shows; its output is copied into the local log file.
            Assert.True(m_wrapper.ExecuteScriptInGuest(VM, "", User, Password, script, "a b", "", 30, log, out exitCode), m_wrapper.GetLastErrorString());
            Assert.Equal(2, exitCode);
            Assert.Equal("args a b in /tmp\n", File.ReadAllText(log));
            Assert.True(m_wrapper.ExecuteScriptInGuest(VM, "", User, Password, script, "a b c", "", 30, "", out exitCode), m_wrapper.GetLastErrorString());
            Assert.Equal(3, exitCode);
            // Nothing is left in the guest /tmp after both runs, with and without a log path, so
            // the copied script and its output are removed each time.
            Assert.Empty(Directory.GetFiles(m_vc.Guest(VM, "/tmp")));
        }

        [Fact]
        public void IsProcessRunningInGuestSeesAProgramUntilItEnds()
        {
            int exitCode;
            // With a limit of 0 the call returns while sleep is still running, which the running
            // check right after relies on.
            Assert.True(m_wrapper.ExecuteProcessInGuest(VM, "", User, Password, "/bin/sleep", "2", "", 0, out exitCode), m_wrapper.GetLastErrorString());
            bool running;
            Assert.True(m_wrapper.IsProcessRunningInGuest(VM, "", User, Password, "sleep", 0, out running));
            Assert.True(running);
            // Three seconds outlast the two-second sleep, so the process has ended before the
            // second check.
            Thread.Sleep(3000);
            Assert.True(m_wrapper.IsProcessRunningInGuest(VM, "", User, Password, "sleep", 0, out running));
            Assert.False(running);
        }

        [Fact]
        public void DeleteDirectoryInGuestRemovesItWithItsFiles()
        {
            Directory.CreateDirectory(m_vc.Guest(VM, "/gone/sub"));
            File.WriteAllText(m_vc.Guest(VM, "/gone/sub/file"), "x");
            Assert.True(m_wrapper.DeleteDirectoryInGuest(VM, "", User, Password, "/gone"), m_wrapper.GetLastErrorString());
            Assert.False(Directory.Exists(m_vc.Guest(VM, "/gone")));
            // The folder was removed with its contents, so deleting it again fails.
            Assert.False(m_wrapper.DeleteDirectoryInGuest(VM, "", User, Password, "/gone"));
        }

        [Fact]
        public void GuestJobsFailOnAWrongLoginAMissingPathAnUnknownVMAndToolsNotRunning()
        {
            List<SGuestFileLib> files;
            Assert.False(m_wrapper.BrowseGuest(VM, "", "/", User, "wrong", out files));
            Assert.Contains("authenticate", m_wrapper.GetLastErrorString());

            Assert.False(m_wrapper.BrowseGuest(VM, "", "/missing", User, Password, out files));
            // A missing path gives this exact message, quoted path included.
            Assert.Equal("'/missing' Not Found", m_wrapper.GetLastErrorString());

            ulong size;
            Assert.False(m_wrapper.ComputeGuestSize("NoSuchVM", "", out size));
            Assert.Equal("Virtual Machine was not found", m_wrapper.GetLastErrorString());

            // Powered off, then on again: the guest's tools have not started yet.
            const string rebooted = "DC0_H0_VM1";
            // PowerOffVM returns an int, and 1 means success.
            Assert.Equal(1, m_wrapper.PowerOffVM(rebooted, ""));
            Assert.False(m_wrapper.BrowseGuest(rebooted, "", "/", User, Password, out files));
            Assert.Equal("Virtual Machine is not powered on", m_wrapper.GetLastErrorString());
            Assert.Equal(1, m_wrapper.PowerOnVM(rebooted, ""));
            int exitCode;
            // Right after power on, the tools delay set in GuestStandIn is still running, so both
            // a process start and a folder creation are refused.
            Assert.False(m_wrapper.ExecuteProcessInGuest(rebooted, "", User, Password, "/bin/true", "", "", 30, out exitCode));
            Assert.False(m_wrapper.CreateGuestFolder(rebooted, "", "/x", User, Password));
            Assert.Contains("guest operations agent", m_wrapper.GetLastErrorString());
        }
    }
}
