using System;
using System.Collections.Generic;
using System.Linq;

using PulseConsole.PulseManagementServer;
using System.IO;
using System.Diagnostics;

using System.Reflection;




namespace PulseConsole.BusinessLayer
{
    //static class, no state/constructor.
   internal static class PulseInit
    {
        /// <summary>
        /// Checks the settings dictionary to determine if this is the first run of the current version of the executible
        /// on the current machine, returns false if it has run before.
        /// </summary>
        /// <returns></returns>
        public static bool isFirstRun()
        {
            // Setting and saving the property means it is a user-scoped setting. Such settings are
            // stored per Windows user and per application version, so a new version starts from
            // the default false.
            if (Properties.Settings.Default.PulseEverRunOnMachine == false)
            {
                Globals.p("This is the first time this verion of PulseConsole.exe has run on this machine...");
                Properties.Settings.Default.PulseEverRunOnMachine = true;
                Properties.Settings.Default.Save();
                return true;
            }

            //else...Pulse has ran on this client machine before
            return false;
        }

        /// <summary>
        /// Reads the PulseKey out of the PulseKey.txt file, parses it and returns it.
        /// </summary>
        /// <returns></returns>
        public static bool getPulseKey()
        {
            //in .net its not safe to call System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly.Location) from within a utility library,
            //so i'm calling it here at the level of execution to be able to tell if we're being invoked directly by PulseConsole.EXE.

            Boolean bStatus = true;
            try
            {

                string sExeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                String sPulseKeyFromSettings;
                FileInfo infoPulseKeyFile = new FileInfo(sExeDir + "/pulsekey.txt");
                StreamReader sr = infoPulseKeyFile.OpenText();
                sPulseKeyFromSettings = sr.ReadToEnd();
                sr.Close();

                // The key is lowercased before parsing. Example: "PulseKey: AB12 CD\r\n" becomes
                // "ab12cd". Spaces, CR and LF are removed anywhere, and so is every occurrence of
                // "pulsekey:".
                sPulseKeyFromSettings = sPulseKeyFromSettings.ToLower();
                sPulseKeyFromSettings = sPulseKeyFromSettings.Trim();
                if (sPulseKeyFromSettings.ToLower().Contains("pulsekey:") == false) { throw new Exception( "pulsekey.txt does not contain string 'pulsekey'"); }
                String sParsed = sPulseKeyFromSettings.Replace("pulsekey:", "");
                sParsed = sParsed.Replace(" ","");
                sParsed = sParsed.Replace("\r","");
                sParsed = sParsed.Replace("\n","");

                // Stored in the settings because getPulseServer reads the key from there, not from
                // Globals. This must run first.
                Properties.Settings.Default.PulseKey = sParsed;
                Properties.Settings.Default.Save();
                Globals.PulseKey = sParsed; //sets the global variable.

                Globals.p("Successfully retrieved PulseKey: " + sParsed);
            }
            catch (Exception e)
            {
                // Any failure, including a missing file, returns false. runPass turns false into
                // fatal error 67.
                CustomError.logError(67, "Could not extract properly formated Pulse key from pulsekey.txt.  Exception details: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                bStatus = false;
            }
                return bStatus;
        }


        /// <summary>
        /// This method connects to the Pulse Management Server, using the saved URL for the website/service in the settings dictionary.
        /// It then looks up the Pulse server record matching the PulseKey saved locally in the settings dictionary and saves
        /// its service URLs and server ID to the settings dictionary.
        /// </summary>
        /// <returns></returns>
        /// 

        public static bool getPulseServer(out int iPulseServerID)
        {
            Boolean bStatus = true;
            // -1 is the value runPass checks for. It stays -1 on every failure, including several
            // matching servers.
            int iPSID = -1;

            try
            {
                Globals.p("Getting Pulse Server information...");
                string sUrl = PulseConsole.Properties.Settings.Default.PulseManagementServerUrl;

                String sKeyInner = Properties.Settings.Default.PulseKey;

                Uri manager = new Uri(sUrl);

                PulseServer retrievedPulseServer = null; //Values will be assigned retrievedPulseServer in the loop below.  This is the only assignment allowed (or in this code there's only 1 valid, 0 possible).
                PulseManagementServerEntities container;

                //Create the manager object we'll use to connect to the service...  
                container = new PulseManagementServerEntities(manager);


                
                //Use a DataServiceQuery object, LINQ...
                var pulseServerQuery =
                        from PulseServer ps in container.PulseServers
                        where ps.PulseServerKey == sKeyInner
                        select ps;

                int iReturnCount = 0;
                // Every row is enumerated so that duplicates are counted. Exactly one match is
                // required.
                foreach (PulseServer ps in pulseServerQuery)
                //The query shouldn't ever return more than one of these...  So, this loop is just a for statement.
                {
                    retrievedPulseServer = ps;
                    iReturnCount++;
                }


                if (iReturnCount == 1)
                {
                    // Overwritten from the server row on every run. All later PulseDatabaseEntity3
                    // connections use DataServiceURL.
                    Properties.Settings.Default.MainPulseWebservicesURL = retrievedPulseServer.MainPulseWebservicesURL;
                    Properties.Settings.Default.DataServiceURL = retrievedPulseServer.MainPulseWCFServicesURL;
                    Properties.Settings.Default.Save();
                    
                    Globals.p("Pulse server data retrieved and saved...");

                    // If saving the ID throws, the catch below returns -1, although the URLs are
                    // already saved.
                    saveServerIDToSettingsDictionary(retrievedPulseServer.PulseServerID);
                    iPSID = retrievedPulseServer.PulseServerID; //set pulse server id return value.

                }
                else if (iReturnCount > 1)
                {
                    throw new Exception("Custom exception: more than 1 pulse server was returned for Pulse key " + sKeyInner);
                }
                else if (iReturnCount == 0)
                {
                    throw new Exception("Custom exception: no pulse servers were returned for Pulse key " + sKeyInner);
                }
                else
                {
                    throw new Exception("Custom exception: unknown exception occurred while retrieving Pulse servers for Pulse key " + sKeyInner);
                }

                container = null;
            }
            catch (Exception e)
            {
                CustomError.logError(66, "Error connecting to the Pulse Management Server.  Exception details: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                bStatus = false;
            }


            iPulseServerID = iPSID;

            return bStatus;
        }

        public static String getPulseVersion()
        {
            try
            {


                String sVersionInFile;
                // Reads the file version of PulseConsole.exe in the entry assembly's directory. A
                // missing file or a missing version resource both end in "NOTFOUND", and
                // Globals.PulseVersion is then left unset.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(getPulseInstallPath() + "/PulseConsole.exe");
                sVersionInFile = fvi.FileVersion.ToString();

                Globals.PulseVersion = sVersionInFile;

                return sVersionInFile;
            }
            catch (Exception e)
            {
                return "NOTFOUND";
            }
        }



        /// <summary>
        /// Returns the install path, the directory of the entry assembly.
        /// </summary>
        /// <returns></returns>
        public static String getPulseInstallPath()
        {
            //.NET specific code do not port
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Saves the server ID to the settings dictionary.
        /// </summary>
        /// <param name="iServerID"></param>
        private static void saveServerIDToSettingsDictionary(int iServerID)
        {
            try
            {
                Properties.Settings.Default.ServerID = iServerID;
                Properties.Settings.Default.Save();
                Globals.p("Saved Server ID to Variables Dictionary...");
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
