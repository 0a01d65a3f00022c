using System;
using CVVSWrapperLibManaged;
using Xunit;

namespace VISDKWrapper.Tests
{
    [Collection("vCenter")]
    public class ConnectionTests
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
            Assert.True(connection.Connect(m_vc.Url, m_vc.User, m_vc.Password));
            Assert.True(connection.CheckConnection());

            SvcConnection second = new SvcConnection("ServiceInstance", logger);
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
            Assert.NotEmpty(connection.LastErrorString);
        }
    }
}
