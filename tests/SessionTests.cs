/*
 * Checks session behaviour of TalneRen against the StandIn fixture. This covers logging and
 * rotation on a wrapper that never connects, and recovery after a second wrapper sharing the
 * cookie logs the session out. It also checks the certificate thumbprint, version and clocks that
 * a connected wrapper reports.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace VISDKWrapper.Tests
{
    public class SessionTests : IClassFixture<StandIn>
    {
        private readonly StandIn m_vc;

        public SessionTests(StandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void LoggingGoesToTheConfiguredFileAtItsLevelAndRotates()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SessionTests." + Guid.NewGuid());
            string log = Path.Combine(folder, "wrapper.log");
            Directory.CreateDirectory(folder);
            try
            {
                TalneRen wrapper = new TalneRen();
                // Logging is set up in a temporary folder that the finally block deletes with its
                // contents.
                Assert.Equal(1, wrapper.SetVMFocus_tester("tests", "SessionTests", 5, false));
                // With the fifth argument 0, Test writes no log file; with 1, below, it does.
                wrapper.ConfigLogging(log, "SessionTests", "cs", "11", 0, 2, 1, false);
                wrapper.Test();
                Assert.False(File.Exists(log));

                wrapper.ConfigLogging(log, "SessionTests", "cs", "11", 1, 2, 1, false);
                // Pre-filling the log with 1048576 bytes makes the next write rotate it to .1 and
                // start a fresh log holding the Testing Log line.
                File.WriteAllBytes(log, new byte[1024 * 1024]);
                wrapper.Test();
                Assert.Equal(1024 * 1024, new FileInfo(log + ".1").Length);
                Assert.Contains("Testing Log", File.ReadAllText(log));

                Assert.Equal(1, wrapper.SetLogParameters(3, 5, 0, 1));
                File.WriteAllBytes(log, new byte[1024 * 1024]);
                wrapper.Test();
                // After the second fill, .2 holds the file rotated at the first fill and .1 the
                // one just rotated; both are 1048576 bytes.
                Assert.Equal(new[] { 1024 * 1024L, 1024 * 1024L }, new[] { new FileInfo(log + ".1").Length, new FileInfo(log + ".2").Length });
                Assert.Contains("Testing Log", File.ReadAllText(log));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CheckConnectionLogsInAgainAfterTheSessionIsDroppedAndReleaseEndsIt()
        {
            TalneRen wrapper = m_vc.Connect();
            string key = wrapper.GetSessionKey();
            TalneRen other = new TalneRen();
            other.SetVMFocus_tester("tests", "VISDKWrapperTests", 5, false);
            // other joins the session through wrapper's cookie and logs it out, so wrapper's
            // session is gone without wrapper being told.
            Assert.Equal(1, other.LoadSession(m_vc.Url, wrapper.GetSessionCookie()));
            other._connection.Service.Logout(other._connection.ServiceContent.sessionManager);

            // CheckConnection returns 1 after logging in again, as the changed session key shows.
            Assert.Equal(1, wrapper.CheckConnection());
            Assert.NotEqual(key, wrapper.GetSessionKey());

            string cookie = wrapper.GetSessionCookie();
            Uri url = new Uri(m_vc.Url);
            // The new cookie lets other share wrapper's new session until ReleaseConnection ends
            // it; after that, other's check returns 0.
            Assert.Equal(1, other.LoadSession("https://" + url.Host + ":" + url.Port + url.AbsolutePath, cookie));
            Assert.Equal(1, other.CheckConnection());
            wrapper.ReleaseConnection();
            Assert.Equal(0, other.CheckConnection());
            wrapper.Disconnect();
        }

        [Fact]
        public void CertificateThumbprintAndVersionAreTheServers()
        {
            TalneRen wrapper = m_vc.Connect();
            Uri url = new Uri(m_vc.Url);
            using (TcpClient tcp = new TcpClient(url.Host, url.Port))
            using (SslStream ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                // The callback accepts any certificate so the handshake completes and the server's
                // certificate can be read. Its hex thumbprint must equal the wrapper's once colons
                // are removed.
                ssl.AuthenticateAsClient(url.Host);
                Assert.Equal(new X509Certificate2(ssl.RemoteCertificate).Thumbprint, wrapper.GetCertificateThumbprint().Replace(":", ""));
            }

            SMgmtVersionLib version;
            Assert.True(wrapper.GetMgmtVersion(out version));
            Assert.Matches(@"^\d+\.\d+\.\d+$", version.strVersion);
            Assert.Contains(version.strVersion + " build-" + version.strBuild, version.strFullVersion);
            wrapper.Disconnect();
        }

        [Fact]
        public void ServerAndHostTimesAreNow()
        {
            TalneRen wrapper = m_vc.Connect();
            // Both clocks must fall within a minute either side of now: the first is parsed from a
            // date string, the second is Unix seconds.
            Assert.InRange(DateTime.Parse(wrapper.GetCurrentTimeOnServer()), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(wrapper.GetCurrentServerTime(), now - 60, now + 60);
            Assert.InRange(DateTime.Parse(wrapper.GetCurrentTimeOnHost("DC0_C0_H1")), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            // An unknown or empty host name yields an empty string instead of a time.
            Assert.Equal("", wrapper.GetCurrentTimeOnHost("NoSuchHost"));
            Assert.Equal("", wrapper.GetCurrentTimeOnHost(""));
            wrapper.Disconnect();
        }
    }
}
