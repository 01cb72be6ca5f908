/*
 * Collects program output in three places and uploads it to a management server when the run ends.
 * Each message goes to the console, to the in-memory sFullLog, and to a text file in a Logs folder
 * next to the executable. The file path is fixed on the first write, so one run writes to one
 * file. logToPulseManagementServer sends the collected text, the exit code, the machine ID from
 * settings and a server ID to the data service. It reports failure by returning false instead of
 * throwing.
 */
using System;
using PulseConsole.PulseManagementServer;

namespace PulseConsole.BusinessLayer
{
    [Serializable()]
    public class sosUaBackupSession
    {


    }
    static class Globals
    {
        static string nl = System.Environment.NewLine;
        /// <summary>
        /// Starts as null, but C# string concatenation treats null as empty, so the first p call
        /// stores just that line and a newline.
        /// </summary>
        static public string sFullLog;
        static string _pulseKey = "NOTSET";
        static string _PulseVersion = "NOTSET";
        static public string PulseVersion { get { return _PulseVersion; } set { _PulseVersion = value; } }
        static public string PulseKey { get { return _pulseKey; } set { _pulseKey = value; } }

        //This function simply prints to the local console and logs to the exe log string
        static public void p(string s)
        {
            Console.WriteLine(s);
            Globals.sFullLog = Globals.sFullLog + s + nl;
            logToFile(s, "PulseConsole.exe");
        }

        static private bool bLogFilePathSet = false;
        static string sPathToLogFile = "";

        static private void logToFile(string s, string sExe)
        {
            //Setup the log path for this instance of PulseConsole.exe

            string sLogFilePath;
            // The entry assembly's folder is used, so logs sit beside the executable whatever the
            // current directory is.
            string WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            System.IO.DirectoryInfo pFolder = new System.IO.DirectoryInfo(@WorkingDirectory + "/Logs/");

            if (!pFolder.Exists)
            {
                pFolder.Create();
            }

            // The name includes the time of the first write, so it is cached to keep every later
            // line of the run in that same file.
            if (bLogFilePathSet == false)
            {
                sLogFilePath = getLogPath(WorkingDirectory, sExe);
                sPathToLogFile = sLogFilePath;
                bLogFilePathSet = true;
            }
            else
            {
                sLogFilePath = sPathToLogFile;
            }


            System.IO.FileInfo fi = new System.IO.FileInfo(sLogFilePath);
            System.IO.StreamWriter sw = fi.AppendText();
            sw.WriteLine(s);
            sw.Flush();
            sw.Close();

        }

        static private string getLogPath(string sCurrentPath, string sExe)
        {
            // Colons are not allowed in Windows file names, so a time of 14:05:09 becomes 14-05-09
            // in the name.
            return sCurrentPath + "/Logs/" + sExe + " " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString().Replace(":", "-") + ".txt";
        }

        static public bool logToPulseManagementServer(int iExitCode)
        {
            bool bRetVal;

            try
            {
                Uri managementServerURL = new Uri(PulseConsole.Properties.Settings.Default.PulseManagementServerUrl);
                PulseManagementServerEntities pulseManagementWebServer = new PulseManagementServerEntities(managementServerURL);

                PulseConsoleEXELog pcExeLog = new PulseConsoleEXELog();
                pcExeLog.PulseLogText = sFullLog;
                pcExeLog.MachineID = PulseConsole.Properties.Settings.Default.CPUID;
                pcExeLog.DateCreated = DateTime.UtcNow;
                // This call logs through p, which appends to sFullLog after the line above has
                // already copied it, so that message is not in the uploaded text.
                pcExeLog.PulseServerID = getPulseServerIDFromPulseKey(); 
                pcExeLog.PulseConsoleExitCode = iExitCode;

                pulseManagementWebServer.AddToPulseConsoleEXELogs(pcExeLog);
                pulseManagementWebServer.SaveChanges();
                pulseManagementWebServer = null;

                bRetVal = true;
            }
            catch (Exception ex)
            {
                bRetVal = false;
                // The warning still reaches the console, the file and sFullLog, even though the
                // upload has failed.
                p("Warning: error while logging PulseConsole.exe output.  Exception: " + ex.ToString());
            }
            return bRetVal;
            
        }

        static int getPulseServerIDFromPulseKey()
        {
            int iRetVal = -1;

            bool bRetrieveServerIDFromServerSuccess = false;

            if (bRetrieveServerIDFromServerSuccess)
            {
                p("Could not retrieve SERVERID from dictionary, retrieving from server...");
                int serverID;
                PulseInit.getPulseServer(out serverID);
                iRetVal = serverID;
            }
            else
            {
                iRetVal = PulseConsole.Properties.Settings.Default.ServerID;
            }
            p("Pulse output logged for Pulse Server " + iRetVal);
            return iRetVal;
        
        }


    }
}
