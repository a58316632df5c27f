using System;
using System.Diagnostics;
using System.IO;

namespace Valtania.Diagnostics
{
    /// <summary>
    /// Writes trace text to FilePath and, when the next message would pass MaxFileSizeChars, moves
    /// the file to FilePath + ".bak". Only one backup is kept. Write failures go to the fallback
    /// listener, rate-limited.
    /// </summary>
    public class TraceFileLogListener : TraceListener
    {
        [CoverageExclude]
        public class ErrorOpeningFile: Exception
        {
            public ErrorOpeningFile( string msg ) : base( msg ) { }
            public ErrorOpeningFile( string msg, Exception inner ) : base( msg, inner ) { }
        }


        // Properties
        public string FilePath { get; protected set; }
        protected string BackupFilePath { get { return FilePath + ".bak"; } }
        /// <summary>
        /// The running count starts from the file's length in bytes when opened. After that it adds
        /// message lengths in characters.
        /// </summary>
        public long MaxFileSizeChars { get; protected set; }

        // Members
        protected FileStream m_logStream;
        protected StreamWriter m_logWriter;
        protected long m_logLengthChars;
        protected int m_minutesBetweenCatastrophicFailureEventLogEntries;
        protected System.Diagnostics.TraceListener m_listenerInCaseOfCatastrophicFailure;
        protected DateTime m_lastCatastrophicFailureTime;
        
        // Constructor
        public TraceFileLogListener( string filePath, long maxFileSizeChars, int minutesBetweenCatastrophicFailureEventLogEntries, TraceListener listenerInCaseOfCatastrophicFailure )
        {
            Contract.Assert( ! string.IsNullOrEmpty( filePath ) );
            Contract.Assert( maxFileSizeChars > 0 );
            Contract.Assert( minutesBetweenCatastrophicFailureEventLogEntries >= 0 );
            Contract.Assert( listenerInCaseOfCatastrophicFailure != null );

            FilePath = filePath;
            MaxFileSizeChars = maxFileSizeChars;
            m_minutesBetweenCatastrophicFailureEventLogEntries = minutesBetweenCatastrophicFailureEventLogEntries;
            m_listenerInCaseOfCatastrophicFailure = listenerInCaseOfCatastrophicFailure;
            m_lastCatastrophicFailureTime = DateTime.MinValue;
            // Opening in the constructor means a file that cannot be opened fails construction
            // with ErrorOpeningFile, not the first write.
            OpenLog();
        }


        // Methods
        protected void OpenLog()
        {
            try
            {
                // Append creates the file if it is missing. FileShare.Read lets others read the
                // log while it is open.
                m_logStream = new FileStream( FilePath, FileMode.Append, FileAccess.Write, FileShare.Read );
                m_logWriter = new StreamWriter( m_logStream );
                m_logLengthChars = m_logStream.Length;

                // Make sure we also have a backup file, in case we have to rollover
                string backupFilePath = BackupFilePath;
                bool backupLogExists = File.Exists( backupFilePath );
                FileStream backupLogStream = new FileStream( backupFilePath, FileMode.Append, FileAccess.Write, FileShare.Read );
                backupLogStream.Close( );
                if ( !backupLogExists )
                {
                    // record an empty file to the file system, try to
                    //  make sure we have write access, so we don't find out when
                    //  we need to rollover, which could be at a critical time!
                    // If the file came into existance when we just imperitively
                    //  created it, then we need to delete it, because it will only
                    //  have size zero.  However, if we saw the backup file exist here,
                    //  then we know that it had a size greater than zero when we opened
                    //  it, and we will want to overwrite it when we rollover, leaving
                    //  this code path essentially a no-op.
                    File.Delete( backupFilePath );
                }
            }
            catch ( Exception e )
            {
                // CloseLog leaves both fields null, so a later OpenLog can start clean.
                CloseLog(); // in case part of it succeeded, but this part failed
                throw new ErrorOpeningFile( "Failed to open log file", e );
            }
        }

        public override void Close()
        {
            CloseLog();
            base.Close();
        }

        protected override void Dispose( bool disposing )
        {
            CloseLog();
            base.Dispose( disposing );
        }

        /// <summary>
        /// The writer is closed before the stream so its buffered text reaches the file. Nulling
        /// both fields makes a second call, e.g. Close then Dispose, do nothing.
        /// </summary>
        protected void CloseLog()
        {
            if ( m_logWriter != null )
            {
                m_logWriter.Close();
                m_logWriter = null;
            }
            if ( m_logStream != null )
            {
                m_logStream.Close();
                m_logStream = null;
            }
        }

        public override void Flush()
        {
            if ( m_logWriter != null )
            {
                m_logWriter.Flush();
            }
            if ( m_logStream != null )
            {
                m_logStream.Flush();
            }
            base.Flush();
        }

        public override void Write( string message )
        {
            try
            {
                // Write never throws for a failed write; the failure goes to LogCatastrophicError
                // instead.
                WriteWorker( message );
            }
            catch ( Exception e )
            {
                LogCatastrophicError( String.Format( "Failed to write log message: {0}\nError Details: {1}", message, e.ToString() ) );
            }
        }

        protected virtual void WriteWorker( string message )
        {
            // The rollover check runs before the message is counted, so the message lands in the
            // new file. Example: limit 1000, count 990, message 20 gives 1010 > 1000, so the file
            // rolls over and the count becomes 20.
            RolloverIfNecessary( message.Length );
            m_logLengthChars += message.Length;
            m_logWriter.Write( message );
        }

        public override void WriteLine( string message )
        {
            try
            {
                WriteLineWorker( message );
            }
            catch ( Exception e )
            {
                LogCatastrophicError( String.Format( "Failed to write log message: {0}\nError Details: {1}", message, e.ToString() ) );
            }
        }

        protected virtual void WriteLineWorker( string message )
        {
            // The line end is counted as one character.
            RolloverIfNecessary( message.Length + 1 );
            m_logLengthChars += ( message.Length + 1 );
            m_logWriter.WriteLine( message );
        }

        protected void RolloverIfNecessary( long charsAdded )
        {
            // An empty file never rolls over, so a single message longer than the limit is still
            // written, not rolled over again and again.
            if ( m_logLengthChars + charsAdded > MaxFileSizeChars && m_logLengthChars != 0 )       // we need to have logged at least one event to rollover
            {
                try
                {
                    Rollover();
                }
                catch ( Exception e )
                {
                    LogCatastrophicError( String.Format( "Failed to close log and roll off backup file. Error Details: {0}", e.ToString() ) );
                    // If Rollover failed after CloseLog, the writer is null; reopening the current
                    // file keeps later writes working. An ErrorOpeningFile from here reaches the
                    // caller's catch in Write or WriteLine.
                    if ( m_logWriter == null )
                    {
                        OpenLog();
                    }
                }
            }
        }

        /// <summary>
        /// The log is closed first because this listener's own handle blocks the move. The old
        /// backup is deleted first because File.Move fails when the target exists.
        /// </summary>
        protected virtual void Rollover()
        {
            // Close log file
            CloseLog();
            // Delete previous backup
            string backupFilePath = BackupFilePath;
            if ( File.Exists( backupFilePath ) )
            {
                File.Delete( backupFilePath );
            }
            // Rename current to backup
            File.Move( FilePath, BackupFilePath );
            // Open new file
            OpenLog();
        }

        protected void LogCatastrophicError( string message )
        {
            // We failed to write, so send a message to the event log
            // limit the rate at which we write to the event log
            //  if we are going to log to the event log with every log entry, we
            //  may overfill the event log.  In particular, if the file that we 
            //  are logging to does not exist, then we ALWAYS get an exception.
            DateTime now = DateTime.Now;
            // At most one message per interval reaches the fallback listener; the others are
            // dropped. The first failure always passes because the last time starts at MinValue.
            // With 0 minutes, every failure passes.
            if ( m_lastCatastrophicFailureTime <= now - new TimeSpan( 0, m_minutesBetweenCatastrophicFailureEventLogEntries, 0 ) )
            {
                m_listenerInCaseOfCatastrophicFailure.WriteLine( message );
                m_lastCatastrophicFailureTime = now;
            }
        }
    }
}
