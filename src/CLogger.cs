/*
 * Appends timestamped, severity-tagged entries to a daily log file, and moves on to a numbered
 * successor file once the current one reaches a size limit. Initialize opens the first file and
 * must run before any Log call, since every write goes through the writer it creates. Each public
 * Log method takes a lock on the shared message buffer and hands off to LogMessage, which formats
 * the entry, checks the size through WrapLogFileOnMaxSize and writes. When writing or rolling over
 * fails, RepairFile moves the file aside and reopens it, once per path, and a second failure is
 * rethrown. Terminate disposes the writer.
 */
using System.IO;
using System;

namespace Logger
{
    public class CLogger
    {
        /// <summary>
        /// Size limit in megabytes used by the two-argument Initialize; 20 gives a threshold of 20
        /// * 1024 * 1024 = 20,971,520 bytes.
        /// </summary>
        private const int DEFAULT_MAX_LOG_SIZE_MB = 20;
        private StreamWriter m_swLogFile;
        private string m_sLogFileName;
        private string m_sPath;
        /// <summary>
        /// Full path of the file currently open; WrapLogFileOnMaxSize rewrites it with the next
        /// number, and RepairFile reopens whatever path it holds.
        /// </summary>
        private string m_sAbsolutePath;
        private int m_iMaxFileSizeMB;
        /// <summary>
        /// Serves both as the lock object for every public Log method and as the scratch buffer for
        /// building messages, so it is only touched under that lock.
        /// </summary>
        private System.Text.StringBuilder m_sbMsg = new System.Text.StringBuilder();
        /// <summary>
        /// Each flag allows one RepairFile attempt for its path and is never reset, so the second
        /// failure of that kind is rethrown.
        /// </summary>
        private bool m_bWrapErrorRecoveryAttemptedOnce = false;
        private bool m_bLogErrorRecoveryAttemptedOnce = false;

        /// <summary>
        /// LogMessage maps each value to the word written in the entry header.
        /// </summary>
        public enum LogSeverity
        {
            ERROR,
            WARNING,
            INFORMATION
        }

        public void Initialize(string sPath, string sLogFileName)
        {
            Initialize(sPath, sLogFileName, DEFAULT_MAX_LOG_SIZE_MB);
        }

        public void Initialize(string sPath, string sLogFileName, int iMaxFileSizeMB)
        {
            m_sPath = sPath;
            m_sLogFileName = sLogFileName;
            m_iMaxFileSizeMB = iMaxFileSizeMB;
            // The first file of a run is always number 001, named as Path/Name_dd-MM-yy_001.log.
            // The separator is the system's own, a backslash on Windows.
            // Only the date part changes from day to day.
            m_sAbsolutePath = m_sPath + Path.DirectorySeparatorChar + m_sLogFileName + "_" + System.DateTime.Now.ToString("dd-MM-yy") + "_001.log";
            // The true argument appends, so a restart on the same day adds to the existing 001
            // file instead of truncating it.
            m_swLogFile = new StreamWriter(m_sAbsolutePath, true);
        }

        public void Terminate()
        {
            // Null only when Initialize has not run.
            if (m_swLogFile != null)
            {
                m_swLogFile.Dispose();
            }
        }

        private void WrapLogFileOnMaxSize()
        {
            // The long literal keeps the multiplication in 64 bits, so a large megabyte limit does
            // not overflow int.
            if (m_swLogFile.BaseStream.Length >= m_iMaxFileSizeMB * 1024L * 1024)
            {
                try
                {
                    m_swLogFile.Dispose();
                    // Reads the number between the last "_" and ".log", so "..._001.log" gives 1 and
                    // the next file is 2, and "..._1000.log" gives 1000.
                    string sFileName = Path.GetFileNameWithoutExtension(m_sAbsolutePath);
                    // The number comes from the old file's name while the date below is today's,
                    // so a roll-over after midnight continues the count under the new date.
                    int iFileNumber = Convert.ToInt32(sFileName.Substring(sFileName.LastIndexOf('_') + 1)) + 1;
                    string sFileNumber = iFileNumber.ToString();
                    m_sAbsolutePath = m_sPath + Path.DirectorySeparatorChar + m_sLogFileName;
                    // Left-pads to three digits: "2" becomes "02" and then "002"; a number of
                    // three or more digits is left as it is, so 1000 stays "1000".
                    for (int iCounter = 0; iCounter < 3; iCounter++)
                    {
                        if (sFileNumber.Length < 3)
                        {
                            sFileNumber = sFileNumber.Insert(0, "0");
                        }
                    }
                    sFileNumber = "_" + sFileNumber;
                    m_sAbsolutePath = m_sPath + Path.DirectorySeparatorChar + m_sLogFileName + "_" + System.DateTime.Now.ToString("dd-MM-yy") + sFileNumber + ".log";
                    // FileMode.OpenOrCreate keeps a file of that name that an earlier run of the
                    // same day wrote, and the writer appends to it.
                    FileStream fsLog = new FileStream(m_sAbsolutePath, FileMode.OpenOrCreate, FileAccess.Write);
                    if (fsLog != null)
                    {
                        fsLog.Dispose();
                        m_swLogFile = new StreamWriter(m_sAbsolutePath, true);
                    }
                }
                catch
                {
                    if (m_bWrapErrorRecoveryAttemptedOnce == false)
                    {
                        m_bWrapErrorRecoveryAttemptedOnce = true;
                        RepairFile();
                    }
                    else
                    {
                        // The rethrown exception reaches the catch in LogMessage, which may make
                        // its own single RepairFile attempt.
                        throw;
                    }
                }
            }            
        }

        /// <summary>
        /// Moves the current file aside in the same folder under a timestamp-prefixed name, where it
        /// exists: a failed roll-over may not have created it. It then reopens a new, empty file
        /// under the same path.
        /// </summary>
        private void RepairFile()
        {
            // The aside name has no extension: the folder, the separator, a yyyyMMddHHmmss
            // timestamp, an underscore and the base name.
            System.Text.StringBuilder sbAsidePath = new System.Text.StringBuilder();
            sbAsidePath.AppendFormat("{0}{1}{2}_{3}", m_sPath, Path.DirectorySeparatorChar, System.DateTime.Now.ToString("yyyyMMddHHmmss"), m_sLogFileName);
            // With no writer there is nothing to repair, so the call does nothing.
            if (m_swLogFile != null)
            {
                m_swLogFile.Dispose();
                if (File.Exists(m_sAbsolutePath))
                {
                    File.Move(m_sAbsolutePath, sbAsidePath.ToString());
                }
                m_swLogFile = new StreamWriter(m_sAbsolutePath, true);
            }   
        }

        public void LogInformation(string sMessage)
        {
            lock (m_sbMsg)
            {
                LogMessage(LogSeverity.INFORMATION, sMessage);
            }
        }

        public void LogError(string sMessage)
        {
            lock (m_sbMsg)
            {
                LogMessage(LogSeverity.ERROR, sMessage);
            }
        }

        public void LogWarning(string sMessage)
        {
            lock (m_sbMsg)
            {
                LogMessage(LogSeverity.WARNING, sMessage);
            }
        }

        public void LogInformation(string sClass, string sMethod, string sMessage)
        {
            lock (m_sbMsg)
            {
                // Clearing first drops text from an earlier call; ToString copies the built text
                // before LogMessage clears the buffer again for its own entry.
                m_sbMsg.Remove(0, m_sbMsg.Length);
                m_sbMsg.AppendFormat("{0} -- {1}\r\n", sClass, sMethod);
                m_sbMsg.AppendFormat("{0}", sMessage);
                LogMessage(LogSeverity.INFORMATION, m_sbMsg.ToString());
            }
        }

        public void LogError(string sClass, string sMethod, string sMessage)
        {
            lock (m_sbMsg)
            {
                m_sbMsg.Remove(0, m_sbMsg.Length);
                m_sbMsg.AppendFormat("{0} -- {1}\r\n", sClass, sMethod);
                m_sbMsg.AppendFormat("{0}", sMessage);
                LogMessage(LogSeverity.ERROR, m_sbMsg.ToString());
            }
        }

        public void LogWarning(string sClass, string sMethod, string sMessage)
        {
            lock (m_sbMsg)
            {
                m_sbMsg.Remove(0, m_sbMsg.Length);
                m_sbMsg.AppendFormat("{0} -- {1}\r\n", sClass, sMethod);
                m_sbMsg.AppendFormat("{0}", sMessage);
                LogMessage(LogSeverity.WARNING, m_sbMsg.ToString());
            }
        }

        private void LogMessage(LogSeverity logSeverity, string sMessage)
        {
            string sSeverity = "";
            string sTimestamp;
            switch (logSeverity)
            { 
                case LogSeverity.ERROR:
                {
                    sSeverity = "Error";
                    break;
                }
                case LogSeverity.INFORMATION:
                {
                    sSeverity = "Information";
                    break;
                }
                case LogSeverity.WARNING:
                {
                    sSeverity = "Warning";
                    break;
                }

            }
            m_sbMsg.Remove(0, m_sbMsg.Length);
            // hh with tt gives a 12-hour clock with an AM/PM designator, and the / and : are
            // replaced by the current culture's separators.
            sTimestamp = System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt");
            m_sbMsg.AppendFormat("[{0}] == [{1}]\r\n", sSeverity, sTimestamp);
            m_sbMsg.AppendFormat("{0}\r\n", sMessage);
            try
            {
                // The size is checked before each write, so an entry is never split across files
                // and a file can exceed the limit by up to one entry.
                WrapLogFileOnMaxSize();
                // Each entry is preceded by an empty line, then the header and the message, which
                // ends with its own line break.
                m_swLogFile.WriteLine("");
                m_swLogFile.WriteLine(m_sbMsg);
            }
            catch
            {
                if (m_bLogErrorRecoveryAttemptedOnce == false)
                {
                    m_bLogErrorRecoveryAttemptedOnce = true;
                    RepairFile();
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
