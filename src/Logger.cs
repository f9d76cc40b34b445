/*
 * Process-wide log writer, a singleton whose file sits in InstallDir. InstallDir must be set
 * before Init opens or creates the file. After that, each public Write takes the lock, formats the
 * message and appends a timestamped line, rotating the file into one archive when it grows past
 * MaxLogFileSize. Errors go to one-off error files. After a write error, or too many failed
 * rotations, writeToFileFailed turns every later write into a no-op.
 */
using System;
using System.IO;

namespace WelmeTec
{
    public sealed class Logger
    {
        public enum MessageType
        {
            DEBUG,
            WARNING
        };

        private static readonly Logger logger;
        private static readonly string logFileName;
        private static readonly string logArchiveFileName;

        private string logFilePath;
        private string archiveFilePath;

        private string installDir;

        /// <summary>
        /// Limit in bytes, compared with the file length before each line.
        /// </summary>
        private int maxLogFileSize = 10240;
        private MessageType messageLevel;
        public int indent;
        private int emergencyLogFilesCount = 5;
        private StreamWriter logStream;
        private FileInfo logFileInfo;

        private bool writeToFileFailed;
        private object locker = new object();

        static Logger()
        {
            logger = new Logger();
            logFileName = "ncServerAgent.log";
            logArchiveFileName = "ncServerAgent.dat";
        }

        private Logger()
        {
        }

        public static Logger Instance
        {
            get { return logger; }
        }

        public string InstallDir
        {
            get { return installDir; }
            set { installDir = value; }
        }

        public int MaxLogFileSize
        {
            get { return maxLogFileSize; }
            set { maxLogFileSize = value; }
        }

        public int MaxLogFileSizeMB
        {
            // Shifts by 20 bits to convert between bytes and megabytes. Setting 20 stores 20 << 20
            // = 20971520 bytes, and the getter truncates, so the default of 10240 bytes reads back
            // as 0.
            get { return maxLogFileSize >> 20; }
            set { maxLogFileSize = value << 20; }
        }

        public MessageType MessageLevel
        {
            get { return messageLevel; }
            set { messageLevel = value; }
        }

        public int TabIndent
        {
            get { return indent; }
            set { indent = value; }
        }

        public void Init()
        {
            // Path.Combine throws on a null installDir, so InstallDir must be set first.
            logFilePath = Path.Combine(installDir, logFileName);
            archiveFilePath = Path.Combine(installDir, logArchiveFileName);
            OpenCreateLogFile();
        }

        private void OpenCreateLogFile()
        {
            try
            {
                logFileInfo = new FileInfo(logFilePath);
                logFileInfo.Refresh();
                if (logFileInfo.Exists)
                {
                    logStream = logFileInfo.AppendText();
                }
                else
                {
                    logStream = logFileInfo.CreateText();
                }
            }
            catch (Exception exc)
            {
                WriteEmergencyFile("Can't open or create log file!" + "\n" + exc.Message + "\n" + exc.StackTrace);
            }
            // These go through the public overload with one empty argument, so they respect the
            // lock and writeToFileFailed. If the file could not be opened, the first of them fails
            // and stops all further writes.
            Write("", "");
            Write("-----===== New log session started ======------", "");
            Write("", "");
        }

        private void Close()
        {
            try
            {
                if (logStream != null)
                {
                    logStream.Flush();
                    logStream.Close();
                }
            }
            catch (Exception e)
            {
                WriteEmergencyFile("Can't close write stream! " + "\n" + e.Message + "\n" + e.StackTrace);
            }
        }

        private void RotateLogs()
        {
            Close();
            try
            {
                var oldLogFile = new FileInfo(archiveFilePath);
                if (oldLogFile.Exists)
                {
                    oldLogFile.Delete();
                }
                // Keeps exactly one archive: the old one is deleted, the current file is moved
                // onto its name, and a fresh empty log is created.
                logFileInfo.MoveTo(archiveFilePath);
                logFileInfo = new FileInfo(logFilePath);
                logStream = logFileInfo.CreateText();
            }
            catch (Exception e)
            {
                // On failure, logging moves to a new GUID-named file in InstallDir. After
                // emergencyLogFilesCount such failures (5 by default), file writing is switched
                // off.
                var newLogName = Path.Combine(installDir, "AgentLog-" + Guid.NewGuid().ToString() + ".log");
                WriteEmergencyFile("Can't rotate log! Creating new log file " + newLogName + " \n" + e.Message + "\n" +
                                   e.StackTrace);
                try
                {
                    logFileInfo = new FileInfo(newLogName);
                    logStream = logFileInfo.CreateText();
                }
                catch
                {
                }
                emergencyLogFilesCount--;
                if (emergencyLogFilesCount == 0)
                {
                    WriteEmergencyFile("Log file' maximum count exceeded! Write to log blocked!");
                    writeToFileFailed = true;
                }
            }
            // This runs inside the caller's lock. The C# lock is reentrant on the same thread, so
            // this nested Write doesn't block, and a freshly created file is empty, so it doesn't
            // rotate again.
            Write("-----===== Log rotation ======------", "");
            Write("", "");
        }

        private void Write(string message)
        {
            try
            {
                logFileInfo.Refresh();
                // Size is checked before writing, so a file can exceed the limit by one line
                // before it rotates.
                if (logFileInfo.Length > maxLogFileSize)
                {
                    RotateLogs();
                }
                var sDate = string.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);
                var tab = new string('\t', indent);
                var msgType = "";
                switch (messageLevel)
                {
                    case MessageType.DEBUG:
                        // messageLevel starts as DEBUG, the first enum value, so lines carry "
                        // DEBUG:" after the timestamp unless the level is changed.
                        msgType = " DEBUG:";
                        break;
                    case MessageType.WARNING:
                        msgType = " WARNING:";
                        break;
                }
                logStream.WriteLine(sDate + msgType + tab + message);
                logStream.Flush();
            }
            catch (Exception e)
            {
                WriteEmergencyFile("Can't write to log! Writing to log file stopped! " + "\n" + e.Message + "\n" +
                                   e.StackTrace);
                writeToFileFailed = true;
            }
        }

        public void Write(string format, params object[] args)
        {
            lock (locker)
            {
                if (writeToFileFailed)
                {
                    return;
                }
                // Braces in format are read as placeholders, so a literal message passed as the
                // format must have none or have them escaped.
                var message = string.Format(format, args);
                Write(message);
            }
        }

        private void WriteEmergencyFile(string msg)
        {
            try
            {
                var fileName = "AgentError-" + Guid.NewGuid() + ".error";
                var fullName = Path.Combine(installDir, fileName);
                // If InstallDir doesn't exist, the error file goes to the root of drive C. Any
                // failure here is swallowed, since there is nowhere left to report it.
                if (!Directory.Exists(installDir))
                {
                    fullName = Path.Combine(@"C:\", fileName);
                }
                var fi = new FileInfo(fullName);
                using (var writer = fi.CreateText())
                {
                    var sDate = string.Format("{0:dd/MM/yyyy HH:mm:ss}", DateTime.Now);
                    writer.WriteLine(sDate + " ERROR: " + msg);
                    writer.Flush();
                }
            }
            catch
            {
            }
        }
    }
}
