/*
 * Writes an informational message through a log4net logger named after this class.
 */
using log4net;

namespace ShredderComInterop.Misc {
    public static class Log {
        static readonly ILog _log = LogManager.GetLogger(typeof(Log));

        public static void Info(string message) {
            _log.Info(message);
        }
    }
}
