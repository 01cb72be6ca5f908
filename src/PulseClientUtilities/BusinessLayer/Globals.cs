using System;
using System.IO;
using System.Reflection;

namespace PulseClientUtilities.BusinessLayer
{
    static class Globals
    {
        static string nl = System.Environment.NewLine;
        static public string sFullLog;

        //This function simply prints to the local console and logs to the exe log string
        static public void p(string s)
        {
            Console.WriteLine(s);
            // Every message is appended to sFullLog, which logPulseUpdateToServer sends as the
            // upgrade log output. It starts as null, which string concatenation treats as empty.
            Globals.sFullLog = Globals.sFullLog + s + nl;
        }

        /// <summary>
        /// Returns the install path, the directory of the entry assembly.
        /// </summary>
        static public string getPulseInstallPath()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        static public string getPulseConsoleEXEPath()
        {
            // Windows file APIs accept the forward slash as a separator, the same as a backslash.
            return getPulseInstallPath() + "/PulseConsole.exe";
        }
    }
}
