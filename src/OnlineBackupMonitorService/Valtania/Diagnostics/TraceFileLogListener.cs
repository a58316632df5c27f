/*
 * Trace listener that appends messages to a file. When a write would push the file past
 * MaxFileSizeChars, it moves the file to a single .bak file and starts a new one. Size is tracked
 * as a character count, seeded from the file's byte length, with a line ending counted as one
 * character. Write and WriteLine never throw: their failures go to a fallback listener, at most
 * one entry per configured number of minutes. The file is opened in the constructor and reopened
 * after each rollover, and CloseLog nulls the writer so later code can tell the file is closed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Valtania.Diagnostics {
    public class TraceFileLogListener : TraceListener {
        [CoverageExclude]
        public class ErrorOpeningFile : Exception {
            public ErrorOpeningFile(String msg)
                : base(msg) {
            }
            public ErrorOpeningFile(String msg, Exception inner)
                : base(msg, inner) {
            }
        }

        protected FileStream m_logStream;
        protected StreamWriter m_logWriter;
        protected long m_logLengthChars;
        protected int m_minutesBetweenCatastrophicFailureEventLogEntries;
        protected TraceListener m_listenerInCaseOfCatastrophicFailure;

        //Time of the last catastrophic failure that was logged to the event log
        protected DateTime m_lastCatastrophicFailureTime;

        public String FilePath { get; protected set; }
        protected String BackupFilePath { get { return FilePath + ".bak"; } }
        public long MaxFileSizeChars { get; protected set; }

        

        public TraceFileLogListener(String filePath, long maxFileSizeChars, 
            int minutesBetweenCatastrophicFailureEventLogEntries, TraceListener listenerInCaseOfCatastrophicFailure) {
            // Invalid arguments throw AssertionFailedException before anything is opened. A
            // minutes value of zero is allowed and sends every failure to the fallback.
            Contract.Assert(!String.IsNullOrEmpty(filePath));
            Contract.Assert(maxFileSizeChars > 0);
            Contract.Assert(minutesBetweenCatastrophicFailureEventLogEntries >= 0);
            Contract.Assert(listenerInCaseOfCatastrophicFailure != null);

            FilePath = filePath;
            MaxFileSizeChars = maxFileSizeChars;
            m_minutesBetweenCatastrophicFailureEventLogEntries = minutesBetweenCatastrophicFailureEventLogEntries;
            m_listenerInCaseOfCatastrophicFailure = listenerInCaseOfCatastrophicFailure;
            
            // MinValue makes the first catastrophic failure always reach the fallback listener.
            m_lastCatastrophicFailureTime = DateTime.MinValue;


            OpenLog();
        }

        /// <summary>
        /// FileShare.Read lets other processes read the log while it is written. Opening the backup
        /// path in append mode checks that it can be created or written to, and a backup created
        /// only by this check is deleted again. On any failure the partly opened state is closed
        /// before throwing.
        /// </summary>
        protected void OpenLog() {
            try {
                m_logStream =
                    new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                m_logWriter = new StreamWriter(m_logStream);
                m_logLengthChars = m_logStream.Length;

                String backupFilePath = BackupFilePath;
                bool backupExists = File.Exists(backupFilePath);

                // Touch the backup file
                FileStream tmpFile = new FileStream(backupFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                tmpFile.Close();

                // If the backup wasn't there, remove it
                if (!backupExists) {
                    File.Delete(backupFilePath);
                }
            } catch (Exception e) {
                CloseLog();
                throw new ErrorOpeningFile("Failed to open log file", e);
            }
        }

        public override void Close() {
            CloseLog();
            base.Close();
        }

        protected override void Dispose(bool disposing) {
            CloseLog();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Can run any number of times; the null checks let Close, Dispose and a failed open all
        /// share it.
        /// </summary>
        protected void CloseLog() {
            if (m_logWriter != null) {
                m_logWriter.Close();
                m_logWriter = null;
            }

            if (m_logStream != null) {
                m_logStream.Close();
                m_logStream = null;
            }
        }

        public override void Flush() {
            if (m_logWriter != null) {
                m_logWriter.Flush();
            }

            if (m_logStream != null) {
                m_logStream.Flush();
            }
            
            base.Flush();
        }

        public override void Write(String message) {
            try {
                WriteWorker(message);
            } catch (Exception e) {
                LogCatastrophicError(
                    String.Format("Failed to write log message: {0}\nError Details: {1}", message, e.ToString()));
            }
        }

        /// <summary>
        /// Rollover happens before the write, so the message lands in the new file and is counted
        /// after the rollover has reset the length.
        /// </summary>
        protected virtual void WriteWorker(String message) {
            RolloverIfNecessary(message.Length);
            m_logLengthChars += message.Length;
            m_logWriter.Write(message);
        }
        
        public override void WriteLine(String message) {
            try {
                WriteLineWorker(message);
            } catch (Exception e) {
                LogCatastrophicError( 
                    String.Format("Failed to write log message: {0}\nError Details: {1}", message, e.ToString()) );
            }
        }

        protected virtual void WriteLineWorker(String message) {
            RolloverIfNecessary(message.Length + 1);
            m_logLengthChars += message.Length + 1;
            m_logWriter.WriteLine(message);
        }

        /// <summary>
        /// For example, with a limit of 100 and 95 already counted, a 6-character message gives
        /// 101, so the log rolls over first. An empty log is never rolled over, so a single message
        /// larger than the limit is still written to it. If the rollover fails and leaves the file
        /// closed, it is reopened so writing can go on.
        /// </summary>
        protected void RolloverIfNecessary(long charsAdded) {
            if (m_logLengthChars + charsAdded > MaxFileSizeChars 
                    && m_logLengthChars != 0) { // Don't do anything if log length is zero
                try {
                    Rollover();
                } catch (Exception e) {
                    LogCatastrophicError(
                        String.Format("Failed to close log and roll off backup file. Error Details: {0}", e.ToString()));
                    if (m_logWriter == null) {
                        OpenLog();
                    }
                }
            }
        }

        /// <summary>
        /// Only one backup is kept: an existing .bak is deleted before the current file takes its
        /// name, and OpenLog then creates a fresh file with length zero.
        /// </summary>
        protected virtual void Rollover() {
            CloseLog();
            String backupFilePath = BackupFilePath;

            if (File.Exists(backupFilePath)) {
                File.Delete(backupFilePath);
            }

            File.Move(FilePath, BackupFilePath);
            OpenLog();
        }

        /// <summary>
        /// With 60 minutes, an error at minute 0 is written, one at minute 30 is dropped, and one
        /// at minute 60 is written again. Dropped messages are lost.
        /// </summary>
        protected void LogCatastrophicError(String message) {
            DateTime now = DateTime.Now;
            if (m_lastCatastrophicFailureTime <= now - new TimeSpan(0, m_minutesBetweenCatastrophicFailureEventLogEntries, 0)) {
                m_listenerInCaseOfCatastrophicFailure.WriteLine(message);
                m_lastCatastrophicFailureTime = now;
            }
        }
    }
}
