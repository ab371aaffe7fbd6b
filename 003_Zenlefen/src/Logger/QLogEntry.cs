using System;
using System.Globalization;

namespace Zenlefen.Logger {
    public enum LOG_LEVEL { L0_DEBUG, L1_DEBUG, L2_INFO, L3_WARN, L4_ERROR }

    /// <summary>
    /// One log line: time, level, module and message, tab separated. A message may hold line
    /// breaks; in a file those continue on the lines after the entry.
    /// </summary>
    [Serializable]
    public struct QLogEntry {
        const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        public DateTime Time;
        public LOG_LEVEL Level;
        public string Module;
        public string Message;

        public QLogEntry(string message, LOG_LEVEL level, string module) {
            Time = DateTime.Now;
            Level = level;
            Module = module;
            Message = message;
        }

        /// <summary>
        /// Reads back a line written by ToString; any other line throws FormatException.
        /// </summary>
        public QLogEntry(string line) {
            string[] parts = line.Split(new char[] { '\t' }, 4);
            if (parts.Length != 4 || !Enum.IsDefined(typeof(LOG_LEVEL), parts[1]))
                throw new FormatException("Not a log entry: " + line);
            Time = DateTime.ParseExact(parts[0], TIME_FORMAT, CultureInfo.InvariantCulture);
            Level = (LOG_LEVEL)Enum.Parse(typeof(LOG_LEVEL), parts[1]);
            Module = parts[2];
            Message = parts[3];
        }

        public override string ToString() {
            return Time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture) + "\t" + Level + "\t" + Module + "\t" + Message;
        }
    }
}
