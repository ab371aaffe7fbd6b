/*
 * Collects log entries in memory, in a timestamped file, or both, and keeps a display queue
 * filtered by level, module and text that consumers drain. InsertLogEntry is the single entry
 * point: under one lock it calls the optional callback, appends to the bounded list, enqueues
 * entries that pass the display filter, and appends to the file when the level reaches the file
 * threshold. Changing a display filter rebuilds the queue from the list. A background thread can
 * drain the queue to the console. Static helpers trim the log directory and reload a saved log
 * file into a list-only logger.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Threading;

using Zenlefen.Utilities;
using System.IO;

namespace Zenlefen.Logger {
    public class QLogger {       
        public const int    DEFAULT_MAX_QUEUE_LENGTH = 100000;
        const string EXCEPTION_FILENAME = "Exceptions.log";       

        string                  LogFilename;
        string                  ExceptionFilename;
        
        /// <summary>
        /// LogListAll holds every stored entry, oldest first. LogQueueFiltered holds entries that
        /// passed the display filter and wait to be read by NextMessage. Both stay null when the
        /// logger is built without a list.
        /// </summary>
        List<QLogEntry>         LogListAll;
        Queue<QLogEntry>        LogQueueFiltered;        
        public string           VersionString = "";

        /// <summary>
        /// Guards the list, the queue and file writes. Monitor locks are re-entrant, so locked
        /// members can call each other.
        /// </summary>
        object                  ThreadSafeObject;

        private int MaxQueueLength = DEFAULT_MAX_QUEUE_LENGTH;
        private int MaxFileSize = 10 * 1024 * 1024;
        bool                    UseFile;
        bool                    UseList;
        
        
        /// <summary>
        /// Entries below this level reach the callback and the list, but not the file.
        /// </summary>
        public LOG_LEVEL       _FilterLevelFile = LOG_LEVEL.L2_INFO;
        public LOG_LEVEL       _FilterLevelDisplay = LOG_LEVEL.L0_DEBUG;
        public LOG_LEVEL        _FilterLevelStorage = LOG_LEVEL.L0_DEBUG;
        public string          _FilterModule = null;       // null means dont filter
        public string          _FilterText = null;         // null means dont filter
        
        [Serializable]
        public delegate void NewMessageCallback(QLogEntry entry);
        NewMessageCallback MessageCallback;
        /// <summary>
        /// Counts file writes so the file size is checked once every 1024 writes, not on every
        /// entry.
        /// </summary>
        int CounterForCheckFileSize = 0;

        public void SetMaxFileSize(int maxSize) {
            this.MaxFileSize = maxSize;
        }
        #region Filtering
        public LOG_LEVEL FilterLevelStorage {
            get { return _FilterLevelStorage; }
            set { _FilterLevelStorage = value; }
        }
        public LOG_LEVEL FilterLevelFile {
            get { return _FilterLevelFile; }
            set {
                _FilterLevelFile = value;
            }
        }
        public LOG_LEVEL FilterLevelDisplay {
            get { return _FilterLevelDisplay; }
            set {
                // Only a real change triggers a reload, because ReloadFilteredQueue rescans the
                // whole list under the lock.
                if (_FilterLevelDisplay != value) {
                    _FilterLevelDisplay = value;                    
                    ReloadFilteredQueue();
                }
            }
        }
        public string FilterModule {
            get { return _FilterModule; }
            set {
                if (_FilterModule != value) {
                    _FilterModule = value;
                    // An empty string is stored as null so that EntryPassesFilter skips the module
                    // check entirely.
                    if (value == "")
                        _FilterModule = null;
                    ReloadFilteredQueue();
                }
            }
        }
        public string FilterText {
            get { return _FilterText; }
            set {
                if (_FilterText != value) {
                    _FilterText = value;
                    if (value == "")
                        _FilterText = null;
                    ReloadFilteredQueue();
                }
            }
        }
        /// <summary>
        /// Checks the level threshold first, then plain case-sensitive substring matches. For
        /// example, module filter "Net" accepts module "Network" but rejects "network".
        /// </summary>
        private bool EntryPassesFilter( QLogEntry qe ) {
            if( qe.Level < _FilterLevelDisplay )
                return false;

            if( _FilterModule != null ) {
                if( qe.Module.Contains(_FilterModule) == false )
                    return false;
            }
            if( _FilterText != null ) {
                if( qe.Message.Contains(_FilterText) == false )
                    return false;
            }

            return true;
        }
        /// <summary>
        /// The queue is rebuilt from the full list, so entries a consumer has already dequeued come
        /// back if they are still in the list and pass the new filter.
        /// </summary>
        void ReloadFilteredQueue() {
            lock (ThreadSafeObject) {
                LogQueueFiltered.Clear();
                foreach (QLogEntry entry in LogListAll) {
                    if( this.EntryPassesFilter( entry ) )
                        LogQueueFiltered.Enqueue(entry);
                }
            }
        }
        #endregion

        /// <summary>
        /// Sums sizes from the last file back to the first. The first index where the running total
        /// exceeds maxSize is deleted, along with every file before it. Example: sizes [4,3,5] with
        /// maxSize 7 give totals 5, then 8 at index 1, so files 0 and 1 are deleted and file 2 is
        /// kept.
        /// </summary>
        public static void TrimLogDirectoryToMaxSize(string filePath,long maxSize ) {
            var logInfo = ZenlefenUtils.GetDirectoryInWriteDateOrder(filePath,"2*.*");
            long files_size = 0;
            int index_start_deleting = -1;
            for( int lp = logInfo.Count-1; lp >= 0; lp-- ) {
                files_size += logInfo[lp].Length;
                if (files_size > maxSize) {
                    index_start_deleting = lp;
                    break;
                }
            }
            for (int lp = 0; lp <= index_start_deleting; lp++) {
                logInfo[lp].Delete();
            }
            //Exception.log is limited to 1mb of data
            logInfo = ZenlefenUtils.GetDirectoryInWriteDateOrder(filePath, EXCEPTION_FILENAME);
            if (logInfo.Count == 1) {
                // Once the exception file passes 1,000,000 bytes, it is rewritten with only its
                // final DEFAULT_MAX_QUEUE_LENGTH (100000) bytes.
                if (logInfo[0].Length > 1000000) {
                    byte[] file = ZenlefenUtils.ReadFileBytes(Path.Combine(filePath, EXCEPTION_FILENAME));
                    byte[] last_one_meg = new byte[QLogger.DEFAULT_MAX_QUEUE_LENGTH];
                    Array.Copy(file, file.Length - (QLogger.DEFAULT_MAX_QUEUE_LENGTH), last_one_meg, 0, QLogger.DEFAULT_MAX_QUEUE_LENGTH);
                    ZenlefenUtils.WriteBytesToFile(Path.Combine(filePath, EXCEPTION_FILENAME), last_one_meg);
                }
            }
        }
        public static string GetNewestLogFile( string filePath) {
            var logInfo = ZenlefenUtils.GetNewestFile(filePath, "2*.*");
            return logInfo;
        }
        private void SetLoggerFilename(string filePath) {
            // The "u" format gives "yyyy-MM-dd HH:mm:ssZ". Replacing the separators with
            // underscores makes the name safe for a file, and the name starts with the year digits
            // that the "2*.*" pattern above selects.
            string fn = DateTime.Now.ToString("u").Replace('-', '_').Replace('/', '_').Replace(':', '_').Replace(' ', '_');
            this.LogFilename = filePath + "/" + fn + ".log";
                
        }

        // Create a list-only Logger (file output disabled) from provided file (assuming previous created logger)
        public static QLogger NewReadOnlyListLoggerFromFile(string filePath) {
            // Passing a null path and a null callback gives a logger that keeps only its list and
            // never writes a file.
            QLogger logger = new QLogger(true, null, null);
            string[] lines = System.IO.File.ReadAllLines(filePath);
            // Starts as a blank entry. It only gains continuation text once a parsed entry has
            // replaced it.
            QLogEntry qePrev = new QLogEntry();
            string extraLinesString = "";
            foreach (string line in lines) {
                QLogEntry qe;
                try {
                    qe = new QLogEntry(line);
                    // A line that parses closes the previous entry, so any continuation lines
                    // collected since are appended to that entry's message before it is replaced
                    // at the end of the list; lines before the first entry are dropped.
                    if (extraLinesString != "" && logger.LogListAll.Count>0 ) {                       
                        qePrev.Message = qePrev.Message + extraLinesString;
                        logger.LogListAll.RemoveAt(logger.LogListAll.Count- 1);
                        logger.LogListAll.Add(qePrev);
                    }
                    extraLinesString = "";
                    qePrev = qe;
                    logger.LogListAll.Add(qe);
                } catch {
                    // A line that does not parse as an entry counts as a continuation of a
                    // multi-line message.
                    extraLinesString += System.Environment.NewLine + line;
                }
            }
            // Continuation lines after the last parsed entry are attached here, because no later
            // parsed line triggers the merge inside the loop.
            if (extraLinesString != "" && logger.LogListAll.Count > 0) {
                qePrev.Message = qePrev.Message + extraLinesString;
                logger.LogListAll[logger.LogListAll.Count - 1] = qePrev;
            }
            return logger;
        }

        #region Query Logger
        /// <summary>
        /// With useList false, the list and queue stay null, so the list members throw if called. A
        /// null filePath disables file output.
        /// </summary>
        public QLogger(bool useList, string filePath, NewMessageCallback callback ) {
            ThreadSafeObject = new object();
            if (useList) {
                LogListAll = new List<QLogEntry>(DEFAULT_MAX_QUEUE_LENGTH);
                LogQueueFiltered = new Queue<QLogEntry>(DEFAULT_MAX_QUEUE_LENGTH);
            }
            UseFile = (filePath != null);
            UseList = useList;
            MessageCallback = callback;

            if (UseFile) {
                SetLoggerFilename(filePath);
                
                this.ExceptionFilename = filePath + "/" + EXCEPTION_FILENAME;                
                ZenlefenUtils.CreateDirectoryIfDoesntExist(filePath);
            }
            

        }

        /// <summary>
        /// Swaps in fresh, empty collections, so every stored and queued entry is dropped, not just
        /// the excess. It does nothing in file-only mode.
        /// </summary>
        public void ResetToSmallerLogs(int maxLogs) {
            if( UseList ) {
                lock( ThreadSafeObject ) {
                    MaxQueueLength = maxLogs;
                    LogListAll = new List<QLogEntry>(MaxQueueLength);
                    LogQueueFiltered = new Queue<QLogEntry>(MaxQueueLength);
                }
            }
        }
        public void Clear() {
            lock (ThreadSafeObject) {
                LogListAll.Clear();
                LogQueueFiltered.Clear();
            }
        }
        public int MessageCount {
            get {
                // Counts only entries still waiting in the filtered queue, not the whole list.
                return LogQueueFiltered.Count;
            }
        }
        public QLogEntry NextMessage {
            get {
                lock (ThreadSafeObject) {
                    // Queue.Dequeue throws InvalidOperationException when the queue is empty, so
                    // check MessageCount first.
                    return LogQueueFiltered.Dequeue();
                }
            }
        }
        /// <summary>
        /// Walks the list from newest to oldest and returns at most maxEntries matches, newest
        /// first. The count is checked only after an add, so a maxEntries of 0 or less returns
        /// every match.
        /// </summary>
        public List<QLogEntry> GetLogEntriesFiltered(int maxEntries, LOG_LEVEL minimumLevel, string filterModule) {
            List<QLogEntry> logs = new List<QLogEntry>();
                       
            lock (ThreadSafeObject) {
                int index = LogListAll.Count;
                for (int lp = index-1; lp >= 0; lp--) {
                    QLogEntry qe = LogListAll[lp];
                    if (qe.Level >= minimumLevel) {
                        if( filterModule!=null )
                            if( qe.Module.Contains(filterModule) == false )
                                continue;
                        logs.Add(qe);
                        if (logs.Count == maxEntries) {
                            break;
                        }
                    }
                }
            }
            return logs;
        }
        public List<string> GetLogEntriesAsStrings() {
            // Reads only as many entries as were counted here; entries that arrive meanwhile are
            // left for the next call. The lock keeps a Clear, reset or filter change from emptying
            // the queue between the count and the reads.
            lock (ThreadSafeObject) {
                int msg_cnt = MessageCount;
                List<string> ls = new List<string>(msg_cnt + 200);
                while (msg_cnt-- > 0) {
                    string line = NextMessage.ToString();
                    if (line.Contains("\n") == true) {// message contained linefeed !                   
                        // Splitting on '\n' alone leaves any '\r' from a "\r\n" pair at the end of
                        // each piece.
                        string[] lines = line.Split('\n');
                        ls.AddRange(lines);
                    } else {
                        ls.Add(line);
                    }
                }
                return ls;
            }
        }
        #endregion

        
        public void Log(string module, string message, LOG_LEVEL level) {
            QLogEntry qe = new QLogEntry(message, level, module );
            InsertLogEntry(qe);
        }
        /// <summary>
        /// Only IOException is retried, up to 20 times. The sleeps grow as 100, 300, 500 … 3900 ms,
        /// about 40 s in total before the final throw. Callers hold the lock meanwhile, so other
        /// threads block on logging.
        /// </summary>
        void AppendToLogFile(string msg) {
            
            IOException ex = null;
            for (int tries = 0; tries < 20; tries++) {
                try {
                    System.IO.File.AppendAllText(this.LogFilename, msg);
                    
                    return;
                } catch (IOException e) {
                    ex = e;
                    Thread.Sleep( 100 + tries*200 );
                    
                }
            }
            throw new IOException("Exceeded retry count of 20 in writing to log file",ex);
            
        }
        
        public void InsertLogEntry(QLogEntry qe) {
            // Entries whose message is null are dropped before the callback or any storage sees
            // them.
            if ( qe.Message == null) {
                return; // filtered Message;
            }

            lock (ThreadSafeObject) {
                if (MessageCallback != null) {
                    // The callback runs inside the lock, before storing, so it sees entries one at
                    // a time in insertion order.
                    MessageCallback(qe);
                }
                if (UseList) {
                    LogListAll.Add(qe);
                    // Trimming runs after the add, so the list settles at MaxQueueLength - 1
                    // entries. With the default of 100000, adding the 100000th entry drops the
                    // oldest, leaving 99999.
                    if (LogListAll.Count >= MaxQueueLength) {
                        LogListAll.RemoveAt(0);
                    }
                    if (EntryPassesFilter(qe)) {
                        LogQueueFiltered.Enqueue(qe);
                    }
                }
                if (UseFile) {
                    if (qe.Level >= _FilterLevelFile) {

                        AppendToLogFile(qe.ToString() + System.Environment.NewLine);
                        if (++CounterForCheckFileSize == 1024) {
                            CounterForCheckFileSize = 0;//cheap and dirty
                                                       
                            var fileInfo = new System.IO.FileInfo(this.LogFilename);
                            // A new timestamped name is made in the same directory. Later entries
                            // go to that file and the old one is left as is.
                            if (fileInfo.Length > this.MaxFileSize) {//Need to restart log file
                                
                                SetLoggerFilename(Path.GetDirectoryName(this.LogFilename));

                                AppendToLogFile("Restart log file due to size constraints"+Environment.NewLine);

                            }
                        }
                    }
                    
                }
            }
        }
        public void LogDebug0(string module, string message) {
            this.Log(module, message, LOG_LEVEL.L0_DEBUG);
        }
        public void LogDebug1(string module, string message) {
            this.Log(module, message, LOG_LEVEL.L1_DEBUG);
        }
        public void LogInfo(string module, string message) {
            this.Log(module, message, LOG_LEVEL.L2_INFO);
        }
        public void LogWarning(string module, string message) {
            this.Log(module, message, LOG_LEVEL.L3_WARN);
        }
        public void LogError(string module, string message) {
            this.Log(module, message, LOG_LEVEL.L4_ERROR);
        }
        /// <summary>
        /// The exception goes through the normal error path and is also appended as a separated
        /// block, with version and timestamp, to the exception file. Any failure of that extra
        /// write is swallowed, so it cannot throw out of this method.
        /// </summary>
        public void LogException(string module, string prefix, Exception ex) {
            string str = "Exception @ " + prefix + System.Environment.NewLine + ex.ToString();
            this.LogError(module, str);
            if (ExceptionFilename != null ) {
                try {
                    str = "*******************" + System.Environment.NewLine + "Version: " + this.VersionString + System.Environment.NewLine + DateTime.Now.ToString() + System.Environment.NewLine + str + System.Environment.NewLine;
                    System.IO.File.AppendAllText(this.ExceptionFilename, str);
                } catch {
                }
            }
        }
 
        /// <summary>
        /// Method to log/print console.writeline at own thread. U will want to call this from the main in a gui environment
        /// as it will prevent console trace from locking up the entire program
        /// </summary>
        public void LaunchConsoleConsumerThread() {
            ThreadStart ts = new ThreadStart(ConsoleConsumerThread);
            var thread = new Thread(ts);
            // As a background thread, it does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>
        /// Polls every 50 ms and drains whatever is queued. It relies on list mode, because the
        /// queue is null otherwise.
        /// </summary>
        private void ConsoleConsumerThread() {
            while(true) {
                var lines = this.GetLogEntriesAsStrings();
                foreach (var line in lines) {
                    Console.WriteLine(line);
                }
                Thread.Sleep(50);
            }
        }        
    }
}
