using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VISDKWrapper.Tests
{
    /// <summary>
    /// Starts a fresh stand-in vCenter (stubs/vcsim, built by tests/run) for the tests of a class and stops
    /// it after them. It listens on VCSIM_LISTEN, else on 127.0.0.1:443. Its first output line is its URL
    /// with the login in it.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process m_process;
        private readonly System.Collections.Generic.List<TalneRen> m_wrappers = new System.Collections.Generic.List<TalneRen>();

        public string Url { get; }
        public string User { get; }
        public string Password { get; }

        public StandIn() : this(new string[0])
        {
        }

        protected StandIn(params string[] flags)
        {
            string binary = Environment.GetEnvironmentVariable("VCSIM") ??
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/vcsim/vcsim");
            string listen = Environment.GetEnvironmentVariable("VCSIM_LISTEN") ?? "127.0.0.1:443";
            m_process = Process.Start(new ProcessStartInfo(binary, "-l " + listen + " " + String.Join(" ", flags))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            Uri uri = new Uri(m_process.StandardOutput.ReadLine());
            string[] login = Uri.UnescapeDataString(uri.UserInfo).Split(':');
            User = login[0];
            Password = login[1];
            Url = uri.GetLeftPart(UriPartial.Path).Replace(uri.UserInfo + "@", "");
        }

        public TalneRen Connect()
        {
            TalneRen wrapper = new TalneRen();
            wrapper.SetVMFocus_tester("tests", "VISDKWrapperTests", 1, false);
            Assert.Equal(1, wrapper.Connect(Url, User, Password));
            m_wrappers.Add(wrapper);
            return wrapper;
        }

        public void Dispose()
        {
            m_wrappers.ForEach(w => w.Disconnect());
            m_process.Kill();
            m_process.WaitForExit();
        }
    }
}
