using System;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// A log message of SAVAPI, passed to the Savapi.OnLoggerMessage subscribers.
    /// </summary>
    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(LoggingLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public LoggingLevel Level { get; private set; }

        public string Message { get; private set; }
    }
}
