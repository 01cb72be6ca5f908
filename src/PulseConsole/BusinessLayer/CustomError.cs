using System;

namespace PulseConsole.BusinessLayer
{
    public enum ErrorSeverity { HighSeverity, MediumSeverity, LowSeverity }

    public enum ErrorLogLocation { logOnServer, logLocally }

    public static class CustomError
    {
        /// <summary>
        /// Writes the error into the run's log, which reaches the Pulse Management Server at the end of the pass.
        /// </summary>
        public static void logError(int iErrorCode, string sMessage, ErrorSeverity severity, ErrorLogLocation location)
        {
            Globals.p("Error " + iErrorCode + " (" + severity + ", " + location + "): " + sMessage);
        }
    }
}
