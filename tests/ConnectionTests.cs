/*
 * Checks logging in to the server at the fixture's address in two ways: through SvcConnection with
 * a logger, and through TalneRen. Each path logs in, then opens a second object on the same
 * session from the first one's cookie alone, and is also tried with a wrong password.
 */
using System;
using CVVSWrapperLibManaged;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// xUnit makes one StandIn for the whole class and passes it to each test's constructor, so
    /// every test here talks to the same server.
    /// </summary>
    public class ConnectionTests : IClassFixture<StandIn>
    {
        private readonly StandIn m_vc;

        public ConnectionTests(StandIn vc)
        {
            m_vc = vc;
        }

        [Fact]
        public void SvcConnectionLogsInChecksReusesTheSessionAndLogsOut()
        {
            EvDebugWrapper logger = new EvDebugWrapperNative("tests", "VISDKWrapperTests", 1);
            SvcConnection connection = new SvcConnection("ServiceInstance", logger);
            // Connect reports success as a bool, and CheckConnection then confirms that the login
            // is live.
            Assert.True(connection.Connect(m_vc.Url, m_vc.User, m_vc.Password));
            Assert.True(connection.CheckConnection());

            SvcConnection second = new SvcConnection("ServiceInstance", logger);
            // The second connection gets no credentials, only the first one's session cookie, so
            // it only succeeds if that session is reused.
            Assert.True(second.LoadSession(m_vc.Url, connection.GetSessionCookie()));
            Assert.True(second.CheckConnection());

            connection.Disconnect();
            Assert.False(connection.isConnected());
        }

        [Fact]
        public void SvcConnectionReportsAWrongPassword()
        {
            SvcConnection connection = new SvcConnection("ServiceInstance", new EvDebugWrapperNative("tests", "VISDKWrapperTests", 1));
            Assert.False(connection.Connect(m_vc.Url, m_vc.User, "wrong"));
            // A failed login returns false and leaves a message in LastErrorString.
            Assert.NotEmpty(connection.LastErrorString);
        }
    
        [Fact]
        public void TalneRenConnectsAndASecondOneLoadsItsSession()
        {
            TalneRen wrapper = m_vc.Connect();
            // TalneRen reports success as the int 1, not as a bool.
            Assert.Equal(1, wrapper.CheckConnection());
            Assert.True(wrapper.IsVCenterConnection());
            Assert.NotEmpty(wrapper.GetSessionKey());
            Assert.True(wrapper.GetConnectionVersion() > 0);
            Assert.True(wrapper.GetConnectionApiVersion() > 0);
            string server, user, password;
            wrapper.GetCredentials(out server, out user, out password);
            // GetCredentials gives back only the host part of the URL as the server, next to the
            // user and password as given.
            Assert.Equal(new[] { new Uri(m_vc.Url).Host, m_vc.User, m_vc.Password }, new[] { server, user, password });

            TalneRen second = new TalneRen();
            second.SetVMFocus_tester("tests", "VISDKWrapperTests", 1, false);
            Assert.Equal(1, second.LoadSession(m_vc.Url, wrapper.GetSessionCookie()));
            // Equal session keys show that the second wrapper joined the first one's session
            // rather than opening a new one.
            Assert.Equal(wrapper.GetSessionKey(), second.GetSessionKey());

            Assert.Equal(1, wrapper.Disconnect());
        }

        [Fact]
        public void TalneRenRefusesAWrongPassword()
        {
            TalneRen wrapper = new TalneRen();
            wrapper.SetVMFocus_tester("tests", "VISDKWrapperTests", 1, false);
            Assert.Equal(0, wrapper.Connect(m_vc.Url, m_vc.User, "wrong"));
            Assert.NotEmpty(wrapper.GetLastErrorString());
        }
    }
}
