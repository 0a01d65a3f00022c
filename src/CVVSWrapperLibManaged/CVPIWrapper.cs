using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace CVVSWrapperLibManaged
{
    /// <summary>
    /// Reads the wrapper's settings: named values under HKEY_LOCAL_MACHINE\SOFTWARE\VISDKWrapper.
    /// A value that is missing or does not parse leaves the caller's default.
    /// </summary>
    public class CVPIWrapper
    {
        public const string RegistryPath = @"SOFTWARE\VISDKWrapper";

        private static object ReadValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public void getRegistryValue(string name, ref bool value)
        {
            object raw = ReadValue(name);
            if (raw == null)
                return;
            string text = raw.ToString().Trim();
            int number;
            bool flag;
            if (Int32.TryParse(text, out number))
                value = number != 0;
            else if (Boolean.TryParse(text, out flag))
                value = flag;
        }

        public void getRegistryValue(string name, ref int value)
        {
            int number;
            object raw = ReadValue(name);
            if (raw != null && Int32.TryParse(raw.ToString().Trim(), out number))
                value = number;
        }

        public void getRegistryValue(string name, ref int value, int min, int max)
        {
            int number = value;
            getRegistryValue(name, ref number);
            if (number >= min && number <= max)
                value = number;
        }

        public string getRegistryValue(string name, string defaultValue)
        {
            object raw = ReadValue(name);
            return raw == null ? defaultValue : raw.ToString();
        }

        /// <summary>
        /// The folder for a job's result files: sJobResultsDir, else a folder under the temp path.
        /// </summary>
        public string getJobResultsDirectory()
        {
            string dir = getRegistryValue("sJobResultsDir", Path.Combine(Path.GetTempPath(), "VISDKWrapperJobResults"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static class CVVSWrapperUtils
    {
        /// <summary>
        /// Sets the TLS protocols from the named setting (a SecurityProtocolType name or number, e.g. "Tls12").
        /// </summary>
        public static void SetSecurityProtocol(string settingName)
        {
            string value = new CVPIWrapper().getRegistryValue(settingName, "Tls12");
            SecurityProtocolType protocol;
            if (Enum.TryParse(value, true, out protocol))
                ServicePointManager.SecurityProtocol = protocol;
        }
    }

    /// <summary>
    /// A stopwatch that also counts the bytes moved while it ran, for throughput logging.
    /// </summary>
    public class ThroughputStopwatch
    {
        private readonly System.Diagnostics.Stopwatch m_watch = new System.Diagnostics.Stopwatch();
        private long m_bytes;

        public TimeSpan Elapsed
        {
            get { return m_watch.Elapsed; }
        }

        public void Start()
        {
            m_watch.Start();
        }

        public void Stop(long bytes)
        {
            m_watch.Stop();
            m_bytes += bytes;
        }

        /// <summary>
        /// Megabytes a second over the time measured so far.
        /// </summary>
        public double Speed()
        {
            double seconds = m_watch.Elapsed.TotalSeconds;
            return seconds <= 0 ? 0 : m_bytes / (1024.0 * 1024.0) / seconds;
        }
    }
}
