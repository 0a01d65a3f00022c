using System;
using System.IO;

namespace CVVSWrapperLibManaged
{
    /// <summary>
    /// Log writer of the wrapper: formats like String.Format and appends lines to a log file, which is
    /// rotated to name.1 .. name.(maxLogFiles-1) when it grows past the size limit.
    /// A line whose level is above the configured level is not written.
    /// </summary>
    public class EvDebugWrapper
    {
        protected static bool s_logToConsole = false;
        private static readonly object s_fileLock = new object();

        protected string m_instance = "";
        protected string m_application = "";
        protected ulong m_jobId;
        protected string m_logFilePath;
        protected int m_logLevel = 1;
        protected int m_maxLogFiles = 5;
        protected long m_logFileSizeMB = 10;

        public EvDebugWrapper(string strInstanceName, string strApplicationName, ulong jobId)
        {
            m_instance = strInstanceName ?? "";
            m_application = String.IsNullOrEmpty(strApplicationName) ? "VISDKWrapper" : strApplicationName;
            m_jobId = jobId;
            m_logFilePath = Path.Combine(Path.GetTempPath(), m_application + ".log");
            new CVPIWrapper().getRegistryValue("nDebugLevel", ref m_logLevel);
        }

        public string LogFilePath
        {
            get { return m_logFilePath; }
        }

        public ulong GetJobId()
        {
            return m_jobId;
        }

        /// <summary>
        /// Sets the rotation: a value that is not positive takes its default.
        /// </summary>
        public void SetLogParameters(int maxLogFiles, int maxLogFilesDefault, int logFileSize, int logFileSizeDefault)
        {
            m_maxLogFiles = maxLogFiles > 0 ? maxLogFiles : maxLogFilesDefault;
            m_logFileSizeMB = logFileSize > 0 ? logFileSize : logFileSizeDefault;
        }

        /// <summary>
        /// Points the log at a file (a folder takes the application's file name in it) and sets its level.
        /// </summary>
        public void SetLogFile(string logFilePath, int logLevel)
        {
            if (!String.IsNullOrEmpty(logFilePath))
            {
                m_logFilePath = Directory.Exists(logFilePath) ? Path.Combine(logFilePath, m_application + ".log") : logFilePath;
            }
            m_logLevel = logLevel;
        }

        public void Debug(string header, string format, params object[] args)
        {
            Write("DEBUG", 1, header, format, args);
        }

        public void DebugLvl(string header, int level, string format, params object[] args)
        {
            Write("DEBUG", level, header, format, args);
        }

        public void Error(string header, string format, params object[] args)
        {
            Write("ERROR", 0, header, format, args);
        }

        public void debug(string format, params object[] args)
        {
            Write("DEBUG", 1, null, format, args);
        }

        public void debugLvl(int level, string format, params object[] args)
        {
            Write("DEBUG", level, null, format, args);
        }

        public void error(string format, params object[] args)
        {
            Write("ERROR", 0, null, format, args);
        }

        protected void Write(string kind, int level, string header, string format, object[] args)
        {
            if (level > m_logLevel)
                return;
            string text = (args == null || args.Length == 0) ? format : String.Format(format, args);
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3} {4}{5}", DateTime.Now, m_jobId,
                kind, m_instance, header == null ? "" : header + ": ", text);
            lock (s_fileLock)
            {
                if (s_logToConsole)
                    Console.WriteLine(line);
                Rotate();
                File.AppendAllText(m_logFilePath, line + Environment.NewLine);
            }
        }

        private void Rotate()
        {
            FileInfo file = new FileInfo(m_logFilePath);
            if (!file.Exists || file.Length < m_logFileSizeMB * 1024 * 1024)
                return;
            for (int i = m_maxLogFiles - 1; i >= 1; i--)
            {
                string older = m_logFilePath + "." + i;
                string newer = i == 1 ? m_logFilePath : m_logFilePath + "." + (i - 1);
                if (File.Exists(older))
                    File.Delete(older);
                if (File.Exists(newer))
                    File.Move(newer, older);
            }
            if (File.Exists(m_logFilePath))
                File.Delete(m_logFilePath);
        }
    }

    /// <summary>
    /// The logger that SetVMFocus creates for an instance, application and job.
    /// </summary>
    public class EvDebugWrapperNative : EvDebugWrapper
    {
        public EvDebugWrapperNative(string strInstanceName, string strApplicationName, ulong jobId)
            : base(strInstanceName, strApplicationName, jobId)
        {
        }

        /// <summary>
        /// Set-up for testers: every line is also written to the console when asked.
        /// </summary>
        public static void InitForTester(bool logToConsole)
        {
            s_logToConsole = logToConsole;
        }
    }
}
