using log4net;
using System;

namespace FPAgileTP
{
    // AgileTP's log: it goes through log4net to wherever the program configures it.
    public static class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AgileTP));

        public static void LogDebug(string message) { log.Debug(message); }

        public static void LogInfo(string message) { log.Info(message); }

        public static void LogError(string message, Exception ex) { log.Error(message, ex); }
    }
}
