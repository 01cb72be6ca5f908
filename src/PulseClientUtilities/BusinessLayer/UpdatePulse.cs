/*
 * Checks the management server for a newer PulseConsole.exe, downloads and verifies it, swaps it
 * into the install folder and reports the outcome as a numeric code. UpdatePulseConsole drives the
 * run: it refuses while the console process is running, asks the server for rows flagged as the
 * latest version and acts only when exactly one comes back. It then compares that row with the
 * installed file version and calls download-and-verify, install and log in that order, skipping
 * later stages once one fails. Static fields carry state between these stages: the upgrade ID and
 * prior version go into the log, and the verified file path goes into the install step. Because of
 * that, installUpdate depends on a successful download earlier in the same run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Diagnostics;

namespace PulseClientUtilities.BusinessLayer
{
    static class UpdatePulse
    {
        private static bool bHaveDownloadedValidUpdate;
        /// <summary>
        /// Path of the verified update, renamed to PulseConsole.exe inside the Updates folder;
        /// installUpdate moves it from here, so it only holds a usable value after
        /// downloadAndVerifyUpdate succeeds.
        /// </summary>
        private static string sPathToValidUpdate;
        /// <summary>
        /// Upgrade row ID, stored before downloading so logPulseUpdateToServer can report which
        /// upgrade was attempted; it stays 0 when no upgrade was needed.
        /// </summary>
        private static int iPulseConsoleUpgradesID;
        /// <summary>
        /// Installed version read by checkIfLatestVersion and sent to the server as the version
        /// prior to upgrade; it stays null when the executable was not found.
        /// </summary>
        private static string sVersion;

        /// <summary>
        /// Returns true when the run succeeded or there was nothing to do, false otherwise;
        /// iResultCode is 0 for success, 1 for no latest row, 11 when the console is running, 12
        /// for an unexpected exception, 13 for several latest rows, 14 for a failed download or
        /// verification, and 15 for a network exception or failed install.
        /// </summary>
        public static bool UpdatePulseConsole(out int iResultCode)
        {
            // Continue gates every later stage; once false, the remaining stages are skipped and
            // it becomes the return value.
            bool Continue = true;
            // -1 means no code has been assigned yet; the outer catch relies on it to tell an
            // uncoded failure (12) from one already coded, such as 13 set before the throw.
            int iLocalResultCode = -1;
            bool bUpgradeIsNeeded = false;
            try
            {
                // The executable is replaced later in the run, so a running console stops
                // everything with code 11 before the server is contacted.
                if (processIsRunning("PulseConsole"))
                {
                    Console.WriteLine("PulseConsole.exe process running.  Exiting...");
                    iLocalResultCode = 11;
                    Continue = false;
                }
                if (Continue)
                {
                    Globals.p("Machine: " + Environment.MachineName);
                    Globals.p("Checking for updates...");
                    string sEntryLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    // Ensures an Updates folder exists beside the running utility before anything
                    // is downloaded.
                    string sPath = sEntryLocation + "/Updates/";

                    if (!Directory.Exists(sPath))
                    {
                        Directory.CreateDirectory(sPath);
                    }
                    Uri uriForService = new Uri(Properties.Settings.Default.PulseManagementServerSVC);
                    PulseManagementServer.PulseManagementServerEntities service = new PulseManagementServer.PulseManagementServerEntities(uriForService);
                    // Only rows flagged as the latest version are requested; the query runs when
                    // it is enumerated below.
                    var q2 = from pcs in service.PulseConsoleUpgrades
                             where pcs.LatestVersion == true
                             select pcs;

                    PulseManagementServer.PulseConsoleUpgrade resultFromServer = null;
                    int iRecordCount = 0;
                    // Counts the rows and keeps the last one; only a count of exactly one leads to
                    // an update.
                    foreach (var record in q2)
                    {
                        resultFromServer = record;
                        ++iRecordCount;
                    }

                    // No latest row means there is nothing to install, so code 1 is returned with
                    // false and no local files are touched.
                    if (iRecordCount == 0)
                    {
                        iLocalResultCode = 1;
                        Continue = false;
                    }
                    else if (iRecordCount == 1)
                    {
                        if (Continue)
                        {
                            Globals.p("Checking for updates...");
                            try
                            {
                                // True when the server version is numerically higher, and also
                                // when no local executable is found at all.
                                bUpgradeIsNeeded = checkIfLatestVersion(resultFromServer.PulseConsoleVersion, resultFromServer.LatestVersion);

                                if (bUpgradeIsNeeded)
                                {
                                    Globals.p("Server PulseConsole.exe version higher than local.  Pulse server update ID " + resultFromServer.PulseConsoleUpgradesID + " Upgrading...");
                                    // The download is saved as "<ID>.temp" (for example, ID 42
                                    // gives "42.temp") and renamed only after verification.
                                    string UpdateFilename = resultFromServer.PulseConsoleUpgradesID.ToString() + ".temp";
                                    iPulseConsoleUpgradesID = resultFromServer.PulseConsoleUpgradesID;
                                    int iDownloadResultCode;
                                    // Each download failure carries its own code (16 to 19) but
                                    // leaves iLocalResultCode at -1, so the block below reports it
                                    // as 14; for example, a hash mismatch returns false with 18
                                    // and the run ends with 14.
                                    Continue = downloadAndVerifyUpdate(resultFromServer.UrlToDownload, UpdateFilename, resultFromServer.ByteCount, resultFromServer.MD5, out iDownloadResultCode);
                                    if (iDownloadResultCode == -1)
                                    {
                                        Continue = false;
                                        iLocalResultCode = 14;
                                    }
                                    else if (iDownloadResultCode == 0)
                                    {
                                        Continue = true;
                                    }
                                }

                            }
                            catch (WebException ex)
                            {
                                Globals.p("Exception caught " + ex.ToString());
                                Continue = false;
                                iLocalResultCode = 15;
                            }
                            if (!Continue)
                            {
                                Globals.p("Error code: " + iLocalResultCode);
                                // Any failure in this stage other than a network error is
                                // normalised to 14.
                                if (iLocalResultCode != 15)
                                {
                                    iLocalResultCode = 14;
                                }
                            }
                        }

                        if (Continue)
                        {
                            // Installation runs only after a verified download, because
                            // installUpdate moves the file path stored by downloadAndVerifyUpdate.
                            if (bUpgradeIsNeeded)
                            {
                                Globals.p("Update downloaded.  Installing update PulseConsole.exe version " + resultFromServer.PulseConsoleVersion + "...");
                                Continue = installUpdate(resultFromServer.PulseConsoleUpgradesID.ToString());
                                if (!Continue)
                                {
                                    iLocalResultCode = 15;
                                }
                            }

                        }

                        // Reaching here with Continue true means either there was nothing to do or
                        // the install completed; both return code 0.
                        if (Continue)
                        {
                            iLocalResultCode = 0;
                            if (bUpgradeIsNeeded)
                            {
                                Globals.p("Logging Pulse upgrade to server...");
                                // Logging problems never fail the run: the logger swallows its own
                                // exceptions, and a false result is reset to true here.
                                Continue = logPulseUpdateToServer(Continue);
                                if (!Continue)
                                {
                                    Globals.p("Error logging to server.  Resuming...");
                                    Continue = true;
                                }
                            }
                            iLocalResultCode = 0;
                        }
                        else
                        {
                            // Failures in this branch are still reported to the server, marked
                            // unsuccessful, with whatever upgrade ID and prior version were
                            // recorded so far.
                            logPulseUpdateToServer(false);
                        }
                    }
                    else
                    {
                        // Several rows claiming to be the latest version is an error; code 13 is
                        // set before throwing so the outer catch keeps it instead of writing 12.
                        iLocalResultCode = 13;
                        throw new Exception("Custom exception: more than one record was returned from the Pulse Management Server as being the LatestVersion.  Illegal condition.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception ends here; a code that is already set is kept, and only an unset
                // -1 becomes 12.
                Globals.p("Exception caught: " + ex.ToString());
                Continue = false;
                if (iLocalResultCode == -1)
                {
                    iLocalResultCode = 12;
                }
            }

            iResultCode = iLocalResultCode;
            return Continue;
        }

        /// <summary>
        /// Checks if this updated version number is higher.
        /// </summary>
        private static bool checkIfLatestVersion(string sVersionFromServer, bool bIsLatestVersion)
        {
            // Starts true, so when the executable is missing the method reports that an upgrade is
            // needed and no prior version is recorded.
            bool bContinue = true;
            string sFileLocation = Globals.getPulseConsoleEXEPath();
            try
            {
                if (File.Exists(sFileLocation))
                {
                    Globals.p("Getting current PulseConsole.exe version...");
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Globals.getPulseInstallPath() + "/PulseConsole.exe");

                    string sCurrentFileVersion = myFileVersionInfo.FileVersion.ToString();
                    Globals.p("Current version: " + sCurrentFileVersion);
                    sVersion = sCurrentFileVersion;
                    if (new Version(sVersionFromServer) > new Version(sCurrentFileVersion) && bIsLatestVersion != false)
                    {
                        bContinue = true;
                        Globals.p("Server version higher than installed version...");
                    }
                    else
                    {
                        Globals.p("Server version not higher than installed version...");
                        bContinue = false;
                    }
                }
            }
            catch (Exception)
            {
                // A malformed version string or a missing FileVersion throws and lands here, which
                // is treated as no upgrade needed.
                Globals.p("Error while getting PulseConsole.exe file version.  Exiting...");
                bContinue = false;
            }
            return bContinue;
        }

        /// <summary>
        /// Returns whether or not the given string is a process currently 
        /// running on the local machine
        /// </summary>
        public static bool processIsRunning(string process)
        {
            bool DoesExist = false;
            // GetProcessesByName takes a name without its extension, so ".exe" or ".EXE" is
            // stripped after trimming (for example, " PulseConsole.exe " becomes "PulseConsole");
            // other casings such as ".Exe" are left as given.
            process= process.Trim();
            
            if (process.Contains(".exe"))
            {
                process = process.Replace(".exe", "");
            }
            else if (process.Contains(".EXE"))
            {
                process = process.Replace(".EXE", "");
            }

            // Any process with that name on this machine counts, however many there are.
            int iFoundProcesses = Process.GetProcessesByName(process).Length;

            if (iFoundProcesses == 0)
            {
                DoesExist = false;
            }
            else
            {
                DoesExist = true;
            }

            return DoesExist;
        }

        /// <summary>
        /// Downloads update.  Checks for file length and MD5 two levels of security.  
        /// 
        /// Renames the downloaded temp file in the update directory.
        /// </summary>
        private static bool downloadAndVerifyUpdate(string sFileUrl, string sUpdateFileName, int iLengthInBytes, string sMD5hash, out int iResultCode)
        {
            Globals.p("Downloading update...");
            bool bContinue = true;
            string sNewFilePath = "";
            int iResult = -1;

            // download the file and save it
            using WebClient Client = new WebClient();
            string sPath = Globals.getPulseInstallPath() + "/Updates/" + sUpdateFileName;
            Globals.p("Download path: " + sPath);
            Client.DownloadFile(sFileUrl, sPath);

            Globals.p("Verifying downloaded update...");
            // check if file exists
            if (!File.Exists(sPath))
            {
                bContinue = false;
                iResult = 19;
                Globals.p("File was not found after download.");
            }

            if (bContinue)
            {
                // verify byte count
                Globals.p("Checking byte count...");
                FileInfo fInfo = new FileInfo(sPath);
                // Compares the file size with the server's ByteCount before the slower hash is
                // computed; for example, 1,048,576 expected but 1,000,000 on disk gives code 16.
                if (fInfo.Length != iLengthInBytes)
                {
                    bContinue = false;
                    Globals.p("File size did not match expected size.");
                    iResult = 16;
                }

                if (bContinue)
                {
                    // verify md5
                    Globals.p("Checking MD5 hash...");

                    // An empty string from MD5hash.hashFile counts as a failure to hash (code 17);
                    // otherwise the result must equal the server's string exactly, including
                    // letter case (code 18).
                    string sHash = MD5hash.hashFile(fInfo.FullName);
                    if (sHash == "")
                    {
                        bContinue = false;
                        Globals.p("Could not get hash of file " + fInfo.FullName);
                        iResult = 17;
                    }
                    else if (sHash != sMD5hash)
                    {
                        bContinue = false;
                        Globals.p("Hash of downloaded file did not match expected hash.");
                        iResult = 18;
                    }
                    else
                    {
                        Globals.p("Renaming temp files...");
                        // create the fixed file name, it will be installed once the client knows.
                        sNewFilePath = fInfo.DirectoryName + "/PulseConsole.exe";

                        if (File.Exists(sNewFilePath))
                        {
                            File.Delete(sNewFilePath);
                        }

                        fInfo.MoveTo(sNewFilePath);                        
                    }
                }
            }

            // Success publishes the path and flag for installUpdate; on failure the stored path
            // keeps its previous value.
            if (bContinue)
            {
                Globals.p("Patch verified...");
                iResultCode = 0;
                bHaveDownloadedValidUpdate = true;
                sPathToValidUpdate = sNewFilePath;
            }
            else
            {
                iResultCode = iResult;
            }
            return bContinue;
        }

        /// <summary>
        /// Intaller method for Pulse Console update.  
        /// </summary>
        private static bool installUpdate(string sUpgradeId)
        {
            // Order matters: back up, remove, then move the verified file in; bBackedUp records
            // whether a rollback has anything to restore.
            bool bContinue = true;
            bool bBackedUp = false;
            string sFullyQualifiedPath = Globals.getPulseInstallPath() + "/PulseConsole.exe";
            string sPathToBackups = Globals.getPulseInstallPath() + "/updates/backups/";
            // The backup is named per upgrade ID, for example "backup_for_upgrade_42", inside
            // updates/backups.
            string sPathToBackupFile = sPathToBackups + "backup_for_upgrade_" + sUpgradeId;

            try
            {
                
                Globals.p("Getting installation path..." );

                Globals.p("Checking backups folder...");
                // check for backups folder and create one if it doesn't exist.
                if (!Directory.Exists(sPathToBackups))
                {
                    Globals.p("Creating backups folder...");
                    Directory.CreateDirectory(sPathToBackups);
                }
                // backup the PulseConsole.exe.

                Globals.p("Checking if backup file exists...");
                // An old backup for the same ID is deleted first because File.Move throws when the
                // destination already exists.
                if (File.Exists(sPathToBackupFile))
                {
                    Globals.p("Deleting existing backup file " + sPathToBackupFile);
                    File.Delete(sPathToBackupFile);
                }

                Globals.p("Locating PulseConsole.exe...");
                if (File.Exists(sFullyQualifiedPath))
                {
                    Globals.p("Backing up PulseConsole.exe...");
                    // Moving the current executable makes it the backup, so the existence check
                    // below normally finds nothing left to delete.
                    File.Move(sFullyQualifiedPath, sPathToBackupFile);
                    bBackedUp = true;
                }

                Globals.p("Removing original PulseConsole.exe...");
                // since we now have a backup of PulseConsole.exe, remove
                // PulseConsole.exe from the file system.
                if (File.Exists(sFullyQualifiedPath))
                {
                    Globals.p("Deleting previous version of PulseConsole.exe...");
                    File.Delete(sFullyQualifiedPath);
                }

                Globals.p("Installing latest PulseConsole.exe...");
                // sPathToValidUpdate must have been set by a successful download in this run;
                // otherwise this move throws and the backup is restored.
                File.Move(sPathToValidUpdate, sFullyQualifiedPath);

            }
            catch (Exception ex)
            {
                bContinue = false;
                Globals.p("Exception while attempting to run installUpdate().  Exception details: " + ex.ToString());
                // The rollback moves the backup back only when one was taken; if that move also
                // fails, the install path can be left without PulseConsole.exe.
                if (bBackedUp)
                {
                    try
                    {
                        Globals.p("Recovering backup...");
                        File.Move(sPathToBackupFile, sFullyQualifiedPath);
                        Globals.p("Backup recovered...");
                    }
                    catch (Exception)
                    {
                        Globals.p("Fatal error, could not recover backup...");
                    }
                }
            }
            return bContinue;
        }

        /// <summary>
        /// Writes one upgrade log row to the management server with the upgrade ID, server ID,
        /// prior version, the text in Globals.sFullLog and the outcome; every exception is
        /// swallowed and the method returns true.
        /// </summary>
        private static bool logPulseUpdateToServer(bool bUpgradeSuccesful)
        {
            bool bContinue = true;

            try
            {
                Uri uriForService = new Uri(Properties.Settings.Default.PulseManagementServerSVC);
                PulseManagementServer.PulseManagementServerEntities service = new PulseManagementServer.PulseManagementServerEntities(uriForService);
                PulseManagementServer.PulseConsoleUpgradesLog newUpgradeLog = new PulseManagementServer.PulseConsoleUpgradesLog();

                int iPulseServerID = getPulseServerID();

                // -1 is sent as the client machine ID; the server ID comes from the local key
                // file, or is -1 when it cannot be resolved.
                newUpgradeLog.ClientMachineID = "-1";
                newUpgradeLog.PulseConsoleUpgradesID = iPulseConsoleUpgradesID;
                newUpgradeLog.PulseServerID = iPulseServerID;
                newUpgradeLog.PulseVersionPriorToUpgrade = sVersion;
                newUpgradeLog.PulseUpgradeLogOutput = Globals.sFullLog;
                newUpgradeLog.UpgradeSuccessful = bUpgradeSuccesful;
                // DateTime.Now records local machine time, not UTC.
                newUpgradeLog.UpgradeDate = DateTime.Now;

                service.AddToPulseConsoleUpgradesLogs(newUpgradeLog);
                service.SaveChanges();
            }
            catch (Exception)
            {
                // suppress error here.
            }

            return bContinue;
        }

        /// <summary>
        /// Resolves this install's server ID by reading pulsekey.txt, extracting the key and
        /// looking it up on the management server; any failure, no match or more than one match
        /// gives -1.
        /// </summary>
        private static int getPulseServerID()
        {
            int iResult = -1;
            try
            {
                string sInstallPath = Globals.getPulseInstallPath();
                FileInfo fiPulsekeyFile = new FileInfo(sInstallPath + "/pulsekey.txt");
                StreamReader reader = fiPulsekeyFile.OpenText();
                string sFileContents = reader.ReadToEnd();
                reader.Close();
                                                
                Globals.p(sInstallPath);
                // The contents are lowercased before parsing, so the prefix match ignores case and
                // the key sent to the server is lowercase; for example, "PulseKey: AB 12\r\n"
                // becomes "ab12".
                sFileContents = sFileContents.ToLower();
                sFileContents = sFileContents.Trim();

                if(!sFileContents.ToLower().Contains("pulsekey:"))
                {
                    throw new Exception("pulsekey.txt does not contain string 'pulsekey'");
                }

                string sKey = sFileContents.Replace("pulsekey:", "");
                sKey = sKey.Replace(" ", "");
                sKey = sKey.Replace("\r", "");
                sKey = sKey.Replace("\n", "");

                // The key itself is masked in the output.
                Globals.p("Pulse Server Key: ********");
                
                Uri uriForService = new Uri(Properties.Settings.Default.PulseManagementServerSVC);
                PulseManagementServer.PulseManagementServerEntities service = new PulseManagementServer.PulseManagementServerEntities(uriForService);
                var q2 = from ss in service.PulseServers
                         where ss.PulseServerKey == sKey
                         select ss;

                int iRecordCount =0;
                int iPulseServerID =-1;
                foreach(var record in q2)
                {
                    iPulseServerID = record.PulseServerID;
                    ++iRecordCount;
                }

                // Only a unique match is accepted; duplicate keys on the server give -1, just like
                // no match.
                if (iRecordCount == 1)
                {
                    iResult = iPulseServerID;
                }
                else
                {
                    iResult = -1;
                }
            }
            catch (Exception)
            {
                iResult = -1;
            }
            
            return iResult;
        }
    }
}
