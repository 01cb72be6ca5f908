using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// A backup run found through a backup client log file. Start and finish times come from that
    /// file's creation and last-write times. The session is matched to tbl_historymaster in the
    /// client's dbconfig.mdb by those times.
    /// </summary>
    [Serializable()]
    public class LocalEvent_Backup : LocalEvent
    {
        
        public String pathToLogsFile;

        #region Private Fields
        //used to store the last modified time and the newly figured out creationtime so they don't need to be retrieved multiple times, which creates risk for error as subsequent calls may return different dates
        private DateTime timeStarted;
        private DateTime timeFinished;
        /// <summary>
        /// True only when both the start and finish dates were read in logBackupSessionOnServer.
        /// The two database methods refuse to run without it.
        /// </summary>
        private Boolean datesInitalized;
        /// <summary>
        /// Set only after exactly one tbl_historymaster row matched. It decides whether the file
        /// counts are uploaded.
        /// </summary>
        private bool tbl_historyDataAvailable;
        private long totalFiles;
        private long filesTransferredToServer;
        private double backupSizeInKB;
        private long numFilesNotChanged;
        private long numFilesWithErrors;
        private bool isMostRecentBackupForThisUser;
        private bool tblProtectZippedSuccesfully;
        private long tblProtectZipFileSizeKB;
        private string pathToTblProtectZipFile;
        #endregion
        

        #region Constructors
        public LocalEvent_Backup(string argpathToLogsFile) {
            pathToLogsFile = argpathToLogsFile;
        }
        #endregion

        /// <summary>
        /// Builds one UserMachineBackupSession row and saves it through the data service. Dates
        /// come first because getDataFromTbl_HistoryMaster and createSerializedProtectTable throw
        /// unless both dates were read. It only ever returns true; every failure not handled inside
        /// leaves as an exception. setMostRecentBackupEvent must have been called on lemo first, or
        /// the check below throws and nothing is saved.
        /// </summary>
        public Boolean logBackupSessionOnServer(MainLogic po, int IDofParentEvent, LocalEventManager lemo) {
            Boolean functionReturnValue = true;

            try
            {
                Uri oDataServiceLocationUri = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
                PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3 ctx = new PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3(oDataServiceLocationUri);

                PulseConsole.PulseDataServiceReference.UserMachineBackupSession ums = new PulseConsole.PulseDataServiceReference.UserMachineBackupSession();

                ums.EventID = IDofParentEvent;
                ums.UserAccountID = po._gua.idOnServer;
                ums.ClientMachineID = po._glcm.ClientMachineID;

                DateTime? tempDatetime;
                bool storedStartDate = false;
                // A failed read throws here, so no row is written without a start date.
                if (getDateStart(po, out tempDatetime))
                {
                    if (tempDatetime.HasValue)
                    {
                        ums.DateStarted = tempDatetime.Value;
                        this.timeStarted = ums.DateStarted;
                        storedStartDate = true;
                    }
                }
                else
                {
                    throw new Exception("Error getting the Start Date of the backup session.");
                }

                if (getDateFinished(po, out tempDatetime))
                {
                    if (tempDatetime.HasValue)
                    {
                        ums.DateFinished = tempDatetime.Value;
                        timeFinished = ums.DateFinished.Value;
                        // Both dates must have values before the history and protect queries are
                        // allowed.
                        if (storedStartDate)
                        {
                            datesInitalized = true;
                        }
                    }
                }
                else
                {
                    throw new Exception("Error getting the Finish Date of the backup session.");
                }

                string tempString;
                // A false result covers both an oversized log and a read error. In either case the
                // text field gets the message below and the zipped file is tried instead.
                if (getSOSUALog(po, out tempString))
                {
                    //If data is available, continue down the "happy path" 
                    ums.SOSUALog = tempString;
                }
                else
                {
                    //Se the string to indicate why the log was available
                    ums.SOSUALog = "Backup Client log file exceeded the maximum size that can be stored as text (" + PulseConsole.Properties.Settings.Default.MaxSOSUALogFileSizeInKB + " KB).  Log is stored as compressed binary data.";

                    //Try and zip and upload the data as binary

                    try
                    {
                        // On failure the binary field stays unset and the error text is appended
                        // to the log text instead.
                        ums.SOSUALogBinary = getSOSUALogZippedBinary();
                    }
                    catch (Exception e)
                    {
                        ums.SOSUALog = ums.SOSUALog + "There was an error storing the compressed binary log.  Exception details: " + e.ToString(); ;
                    }
                }

                // A failure here is logged and swallowed so the summary row is still saved without
                // the file counts.
                try  //to get the data from tblHistoryMaster
                {
                    getDataFromTbl_HistoryMaster(po);
                }
                catch (Exception)  //If gathering the data fails, don't upload the backup data beyond the meta data
                {
                    CustomError.logError(62, "62: There was a fatal error getting the meta data from tbl_historymaster, so advanced session information isn't available.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                } 


                //Add the meta data to the upload package

                if (tbl_historyDataAvailable)  
                {
                    ums.NumberOfErrors = (int)this.numFilesWithErrors;
                    ums.NumberOfFilesUnchanged = (int)this.numFilesNotChanged;
                    ums.NumberOfFiles = (int)this.totalFiles;
                }

                //Try and zip the tbl_protect table for dissemination if appropriate indicated by tblProtectZipSize (i.e. this is the most recent backup event for this user)

                if (lemo.getMostRecentBackupEventForThisUser().Equals(this)) 
                {
                    try
                    {
                        // Size is compared in whole kilobytes, strictly below the limit. Example:
                        // limit 500 and a zip of 511,999 bytes gives 499 KB and passes; 512,000
                        // bytes gives 500 and is skipped. So the byte check in
                        // getTblProtectZippedBinaryOfSerializedDataset never trips on this path.
                        int maxTblProtectZipFileSize_inKB = PulseConsole.Properties.Settings.Default.MaxTblProtectZipFileSizeKB;
                        po.print("Backup: " + eventName + " is the most recent backup for user: " + po._gua.vusername + " on this machine.  Analyzing backup.", 1);
                        //Create the dataset of protected files
                        createSerializedProtectTable(po);
                        //Check the compressed filesize
                        if ((this.tblProtectZippedSuccesfully == true) && (this.tblProtectZipFileSizeKB < maxTblProtectZipFileSize_inKB))
                        {
                            //If it is small enough, convert it to binary and push it to the server
                            ums.ProtectTableZippedBinary = getTblProtectZippedBinaryOfSerializedDataset();
                        }
                    }
                    catch (Exception e)
                    {
                        CustomError.logError(65, "65: There was an error getting the contents of tbl_protect, serializing it and zipping it and sending to the cloud.  Exception: " + e.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                        // Appended rather than replaced so any earlier log text or error note is
                        // kept.
                        ums.SOSUALog = ums.SOSUALog + "There was an error on the client while attempting to get detailed backup information on the most recent backup.";   //Also note this problem within the SOSUALog stored in the userMachineBackupSession table
                    }
                }
                else 
                {
                    po.print("Backup: " + eventName + " is not the most recent backup for user: " + po._gua.vusername + " on this machine.  Providing summary backup information only.", 1);
                }
                
                //Save the data on the server
                ctx.AddToUserMachineBackupSessions(ums);

                // Nothing reaches the server until this call; any exception before it means no row
                // is added.
                ctx.SaveChanges();
            }
            catch (Exception e)
            {
                functionReturnValue = false;
                throw e;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Zips the log beside itself and returns the zip's bytes. Throws when zipping fails or the
        /// zip exceeds MaxSOSUABinarySizeKB.
        /// </summary>
        private byte[] getSOSUALogZippedBinary()
        {
            byte[] compressedLog = null;
            try
            {
                
                FileInfo fiLogFile = new FileInfo(this.pathToLogsFile);

                // Example: log "C:\logs\run.log" gives "C:\logs/run.log.zip"; an older zip at that
                // path is deleted and rebuilt.
                String pathToZipFile = fiLogFile.DirectoryName + "/" + fiLogFile.Name + ".zip";

                if (!(CreateZipFile64(pathToZipFile, this.pathToLogsFile, 1000)))
                {
                    throw new Exception("Zipped log could not be created");
                }

                FileInfo fiZippedLog = new FileInfo(pathToZipFile);
                // Example: a setting of 500 gives a limit of 512,000 bytes; a zip of exactly that
                // size still passes.
                int maxSOSUASizeInBytes = PulseConsole.Properties.Settings.Default.MaxSOSUABinarySizeKB * 1024;
                if (fiZippedLog.Length > maxSOSUASizeInBytes)
                {
                    throw new Exception("Zipped file is greater than the MaxSOSUABinarySize threshold: " + PulseConsole.Properties.Settings.Default.MaxSOSUABinarySizeKB);
                }
                
                FileStream fs = new FileStream(pathToZipFile, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                long numBytes = new FileInfo(pathToZipFile).Length;
                
                compressedLog = br.ReadBytes((Int32)numBytes);
                br.Close();

            }
            catch (Exception)
            {
                throw;
            }

            return compressedLog;
        }

        /// <summary>
        /// Reads the zip made by createSerializedProtectTable, so that must have run and set
        /// pathToTblProtectZipFile first.
        /// </summary>
        private byte[] getTblProtectZippedBinaryOfSerializedDataset()
        {
            byte[] compressedTable = null;
            try
            {

                FileInfo fiZippedLog = new FileInfo(pathToTblProtectZipFile);
                long maxTblProtectZipSize = PulseConsole.Properties.Settings.Default.MaxTblProtectZipFileSizeKB * 1024;
                if (fiZippedLog.Length > maxTblProtectZipSize)
                {
                    throw new Exception("Zipped file is greater than the MaxTblProtectZipFileSizeKB threshold: " + PulseConsole.Properties.Settings.Default.MaxTblProtectZipFileSizeKB);
                }

                FileStream fs = new FileStream(pathToTblProtectZipFile, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                long numBytes = new FileInfo(pathToTblProtectZipFile).Length;

                compressedTable = br.ReadBytes((Int32)numBytes);
                br.Close();

            }
            catch (Exception)
            {
                throw;
            }

            return compressedTable;
        }

        /// <summary>
        /// Writes SrcFile as a single zip entry named after its file name. Returns false instead of
        /// throwing on any error, so callers must check the result or the file.
        /// </summary>
        private bool CreateZipFile64(string DstFile, string SrcFile, int BufferSize)
        {
            try
            {
                // The old zip is removed before the source is opened, so a run that fails part way
                // leaves no stale zip to be read.
                if (File.Exists(DstFile)) File.Delete(DstFile);

                using FileStream objFileStreamIn = new FileStream(SrcFile, System.IO.FileMode.Open, FileAccess.Read);
                using FileStream objFileStreamOut = new FileStream(DstFile, System.IO.FileMode.Create, FileAccess.Write);

                ICSharpCode.SharpZipLib.Zip.ZipOutputStream objZipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(objFileStreamOut);

                byte[] buffer = new byte[BufferSize];

                ICSharpCode.SharpZipLib.Zip.ZipEntry objZipEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(SrcFile));
                objZipStream.PutNextEntry(objZipEntry);

                int byteCount;

                do
                {
                    // The last pass writes zero bytes when Read reaches the end, which ends the
                    // loop.
                    byteCount = objFileStreamIn.Read(buffer, 0, buffer.Length);
                    objZipStream.Write(buffer, 0, byteCount);
                } while (byteCount > 0);

                // The zip stream must close before the output stream so the zip directory is
                // written into the file.
                objZipStream.Close();
                objFileStreamOut.Close();
                objFileStreamIn.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The log's creation time is used as the start time. Returns false and null only when
        /// reading the file info throws.
        /// </summary>
        public Boolean getDateStart(MainLogic po, out DateTime? TimeBackupStarted)
        {
            Boolean functionReturnValue = false;

            try
            {
                //Get the time the file was first created - this isn't necessarily the moment the backup began, but it was probably within a couple minutes
                FileInfo fiLogFile = new FileInfo(pathToLogsFile);
                //Return that creation time
                TimeBackupStarted = fiLogFile.CreationTime;
                //Return true to indicate success
                functionReturnValue = true;
            }
            catch (Exception)
            {
                //Record issue
                CustomError.logError(58, "58: Could not determine when the log file from the SOSUA was created.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                //Return error
                functionReturnValue = false;
                TimeBackupStarted = null;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Fills the file counts for this session from dbconfig.mdb in the backup client folder.
        /// Requires both dates. Throws on no match, on more than one match, or on any database
        /// error, after logging error 62.
        /// </summary>
        public Boolean getDataFromTbl_HistoryMaster(MainLogic po)
        {
            if (!(this.datesInitalized))
            {
                throw new Exception("Cannot use getDataFromTbl_HistoryMaster () unless timeStarted and timeFinished is populated.");
            }
            
            Boolean functionReturnValue = false;
            string historyMasterConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + po._gsosapi.getPathToSOS() + "\\dbconfig.mdb;Persist Security Info=False";

            System.Data.OleDb.OleDbConnection curItemConnction = new System.Data.OleDb.OleDbConnection(historyMasterConnectionString);
            try
            {
                System.Data.OleDb.OleDbCommand commandForHistRetrieval = new System.Data.OleDb.OleDbCommand();
                System.Data.OleDb.OleDbCommand commandForProtectedFileCount = new System.Data.OleDb.OleDbCommand();
                		
                commandForProtectedFileCount.Connection = curItemConnction;
                commandForHistRetrieval.Connection = curItemConnction;

                commandForHistRetrieval.CommandText = "SELECT * FROM tbl_historymaster WHERE tUsername = ?";
                // OleDb binds the ? placeholders by position, so the parameter name is not used. A
                // null username is sent as DBNull, and tUsername = NULL matches no row.
                commandForHistRetrieval.Parameters.AddWithValue("@tUsername", (object)po._gua.vusername ?? DBNull.Value);
                // COUNT(*) without grouping returns one row even when no file matches, giving a
                // count of 0.
                commandForProtectedFileCount.CommandText = "SELECT COUNT(*) as totalFileCount FROM tbl_protect WHERE tUsername = ?";
                commandForProtectedFileCount.Parameters.AddWithValue("@tUsername", (object)po._gua.vusername ?? DBNull.Value);

                System.Data.DataSet histDataSet = new System.Data.DataSet();
                System.Data.DataSet protectDataSet = new System.Data.DataSet();

                System.Data.OleDb.OleDbDataAdapter daHistData = new System.Data.OleDb.OleDbDataAdapter(commandForHistRetrieval);
                System.Data.OleDb.OleDbDataAdapter daProtectData = new System.Data.OleDb.OleDbDataAdapter(commandForProtectedFileCount);
              
                curItemConnction.Open();

                daHistData.Fill(histDataSet, "tbl_Historymaster");
                daProtectData.Fill(protectDataSet, "tbl_protect");

                System.Data.DataRowCollection histDataRecords = histDataSet.Tables["tbl_Historymaster"].Rows;
                System.Data.DataRowCollection protectDataRecords = protectDataSet.Tables["tbl_Protect"].Rows;

                //Get the totalFiles for the node.  A complication is there might be that multiple nodes with the same prefix (i.e. there could be multiple rows for user1_machine5, user1_machine6, user1_machine7)
                //Therefore getting the total files from the protect table is necessitated
                Int64 tempTotalFiles;
                int numProtectNodesChecked = 0;
                foreach (System.Data.DataRow curRow2 in protectDataRecords)
                {
                    // This count is kept as totalFiles unless a history row matches, which then
                    // replaces it with iTotalFiles.
                    tempTotalFiles = (Int32)(curRow2["totalFileCount"]);
                    totalFiles = tempTotalFiles;
                    numProtectNodesChecked++;
                }
                if (numProtectNodesChecked == 0)
                {
                    throw new Exception("When querying tbl_protect for protected files, no records were returned.");
                }


                //Iterate through all the possible records returned that have a matching username
                DateTime tempHistoryDateStarted;
                TimeSpan timeDifferenceStart;
                int numTbl_Hist_RecordsMatch = 0;
                System.Data.DataRow curMatchedHistRecord;
                foreach (System.Data.DataRow curRow in histDataRecords)
                {
                    //Iterate this record - Make sure that is is the right record.  Parse out the dStarted dateTime
                    tempHistoryDateStarted = (DateTime)(curRow["dStarted"]);
                    // Only rows on the same calendar day count. Example: dStarted 23:59:30 and a
                    // log created at 00:00:20 the next day do not match.
                    if (tempHistoryDateStarted.Date == this.timeStarted.Date)
                    {
                        //Calculate the time difference between the log file and the history record
                        timeDifferenceStart = this.timeStarted - tempHistoryDateStarted;
                        // The log must be created strictly between 0 and 2 minutes after dStarted.
                        // Example: dStarted 10:00:00 matches a log from 10:01:30 but not one from
                        // 10:02:00 or 10:00:00.
                        if ((timeDifferenceStart.TotalMinutes < 2) && (timeDifferenceStart.TotalMinutes > 0))
                        {
                            //Save the record
                            Globals.p("Tbl_history master record found for this backup: " + curRow["tUsername"]);
                            curMatchedHistRecord = curRow;
                            //Keep track of the number matched, shouldn't be greater than 1
                            numTbl_Hist_RecordsMatch++;

                            // Fields are overwritten on every match. With two matches they hold
                            // the last one, but tbl_historyDataAvailable stays false so they are
                            // not uploaded.
                            this.totalFiles = (Int32)curMatchedHistRecord["iTotalFiles"];
                            this.filesTransferredToServer = (Int32)curMatchedHistRecord["iFilesTransferred"];
                            this.backupSizeInKB = (Double)curMatchedHistRecord["nBkpSize"];
                            this.numFilesNotChanged = (Int32)curMatchedHistRecord["numFilesNotChanged"];
                            this.numFilesWithErrors = (Int32)curMatchedHistRecord["numFilesWithErrors"];
                            
                        }
                    }
                }

                if (numTbl_Hist_RecordsMatch == 0)
                {
                    Exception e = new Exception("Could not find any records in tbl_historymaster that have a backup start date within 2 minutes of the log being created.  No advanced data available for this backup session.");
                    throw e;
                }
                if (numTbl_Hist_RecordsMatch > 1)
                {
                    Exception e = new Exception("Ambiguous data.  There was more than one record in tbl_historymaster that has a backup start date within 2 minutes of the log being created.  No advanced data available for this backup session.");
                    throw e;
                }

                this.tbl_historyDataAvailable = true;
                functionReturnValue = true;
            }
            catch (Exception ex)
            {
                CustomError.logError(62, "62: There was a fatal error getting the meta data from tbl_historymaster, so advanced session information isn't available.. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("62: There was a fatal error getting the meta data from tbl_historymaster, so advanced session information isn't available..", ex);
            }
            finally
            {
                // In finally so the connection is closed on every throw above as well.
                curItemConnction.Close();
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Writes this user's tbl_protect rows to a file next to the program with BinaryFormatter,
        /// zips it, and records the zip path and size for logBackupSessionOnServer. Requires both
        /// dates; errors are logged as 63 and rethrown.
        /// </summary>
        public void createSerializedProtectTable(MainLogic po)
        {
            if (!(this.datesInitalized))
            {
                throw new Exception("Cannot use getDataFromTbl_HistoryMaster () unless timeStarted and timeFinished is populated.");
            }


            //Connect to the database
            string historyMasterConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + po._gsosapi.getPathToSOS() + "\\dbconfig.mdb;Persist Security Info=False";
            System.Data.OleDb.OleDbConnection curItemConnction = new System.Data.OleDb.OleDbConnection(historyMasterConnectionString);
            try
            {
                System.Data.OleDb.OleDbCommand commandForHistRetrieval = new System.Data.OleDb.OleDbCommand();
                commandForHistRetrieval.Connection = curItemConnction;
                commandForHistRetrieval.CommandText = "SELECT tUsername As Username, tFname As File, dLastProtecdate As LastBackupDate, dModDate As LastModified, filesize As FileSizeKB, explicitlyProtected As ExplicitlyProtected FROM tbl_protect WHERE tUsername = ?";
                commandForHistRetrieval.Parameters.AddWithValue("@tUsername", (object)po._gua.vusername ?? DBNull.Value);

                System.Data.DataSet protectTableDS = new System.Data.DataSet();
                System.Data.OleDb.OleDbDataAdapter daProtectTableData = new System.Data.OleDb.OleDbDataAdapter(commandForHistRetrieval);

                curItemConnction.Open();
                daProtectTableData.Fill(protectTableDS, "tbl_protect");

            
                //The dataset is serialized so that the table structure and metadata are kept along with the data
            
                //The downside is the serialization isn't typed.  All fields would have to be parsed as text once deserialized
                //But in that downside is quite a upside - the data doesn't get a chance to confuse or overload datatypes anywhere (i.e. we don't have to worry about dates being read processed as date objects)

                //Create the file
                string location = System.Reflection.Assembly.GetEntryAssembly().Location;
                // One file per username, so each run overwrites the previous run for the same
                // user.
                string XMLinPath = Directory.GetParent(location).ToString() + "/tbl_protect_" + po._gua.vusername + ".bin";
                
                protectTableDS.WriteXml(XMLinPath);
                //The only reason we go to a file is so it can be deserialized at the server

                if (File.Exists(XMLinPath)) File.Delete(XMLinPath);

                //Create the serialized object
                Stream TestFileStream = File.Create(XMLinPath);
                try
                {
                    BinaryFormatter serializer = new BinaryFormatter();
                    serializer.Serialize(TestFileStream, protectTableDS);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    TestFileStream.Close();
                }

                //Zip the object
                try
                {
                    FileInfo fiXMLtoZip = new FileInfo(XMLinPath);
                    String pathToZipFile = fiXMLtoZip.DirectoryName + "/" + fiXMLtoZip.Name + ".zip";
                    // Its false result is not checked; success is judged by the zip file existing
                    // afterwards.
                    CreateZipFile64(pathToZipFile, XMLinPath, 1000);
                    if (File.Exists(pathToZipFile))
                    {
                        // Integer division: 1,535 bytes records as 1 KB, and anything under 1,024
                        // bytes as 0.
                        this.tblProtectZipFileSizeKB = new FileInfo(pathToZipFile).Length / 1024;
                        this.tblProtectZippedSuccesfully = true;
                        this.pathToTblProtectZipFile = pathToZipFile;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception zipping tbl_protect binary object.", ex);
                }

                
            }
            catch (Exception e)
            {
                CustomError.logError(63, "63: There was a fatal error getting the meta data from tbl_protect, so advanced session information isn't available.. Exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("63: There was a fatal error getting the meta data from tbl_protect, so advanced session information isn't available", e);
            }
            finally
            {
                curItemConnction.Close();
            }
        }


        /// <summary>
        /// The log's last write time is used as the finish time; same return rules as getDateStart.
        /// </summary>
        public Boolean getDateFinished(MainLogic po, out DateTime? TimeBackupFinished)
        {
            Boolean functionReturnValue = false;

            try
            {
                //Get the time the file was last modified - this is approximately the moment the backup finished
                FileInfo fiLogFile = new FileInfo(pathToLogsFile);
                //Return that last modified time
                TimeBackupFinished = fiLogFile.LastWriteTime;
                //Return true to indicate success
                functionReturnValue = true;
            }
            catch (Exception)
            {
                //Record issue
                CustomError.logError(59, "59: Could not determine when the log file from the SOSUA was last modified.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                //Return error
                functionReturnValue = false;
                TimeBackupFinished = null;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Returns true with the whole text only when the log is within MaxSOSUALogFileSizeInKB.
        /// Otherwise it returns false with a message in place of the text.
        /// </summary>
        public Boolean getSOSUALog(MainLogic po, out string sosualogstring)
        {
            po.print("Retrieving SOSUA log: " + pathToLogsFile, 1);
            Boolean functionReturnValue = false;
            try
            {
                //Get the log size
                //We don't want to send too large of a file because the server will have to process it - implemented to protective against a malformed log or backup avalanche
                FileInfo fiLogFile = new FileInfo(pathToLogsFile);
                long maxSOSUALogFileSizeThreshold = PulseConsole.Properties.Settings.Default.MaxSOSUALogFileSizeInKB;
                // Size is compared in whole kilobytes. Example: with a limit of 100, a file of
                // 103,423 bytes gives 100 and is read; 103,424 bytes gives 101 and is refused.
                if ((fiLogFile.Length / 1024) > maxSOSUALogFileSizeThreshold)
                {
                    sosualogstring = "The log file exceeds " + maxSOSUALogFileSizeThreshold + " KB and cannot be processed by the pulse server.  Text log will be truncated and binary log stored.";
                    functionReturnValue = false;
                }
                else
                {
                    TextReader tr = new StreamReader(pathToLogsFile);
                    sosualogstring = tr.ReadToEnd();
                    tr.Close();
                    functionReturnValue = true;
                }
            }
            catch (Exception)
            {
                CustomError.logError(60, "60: Error reading the contents of the SOSUA log file: " + pathToLogsFile, ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                functionReturnValue = false;
                sosualogstring = "60: Error reading the contents of the SOSUA log file.";
            }
            po.print("Succesfully retrieved the contents of the SOSUA log: " + pathToLogsFile, 1);
            return functionReturnValue;
        }

}

    /// <summary>
    /// Holds local events keyed by name in insertion order and persists itself to
    /// pathToObjectOnDisk with BinaryFormatter. Every object stored in eventsCol must be
    /// serializable for saves to work.
    /// </summary>
    [Serializable()]
    public class LocalEventManager
    {
        public String test;
        public String pathToObjectOnDisk;
        public Boolean haveEverScannedForEvents;
        public DateTime lastCheckForLocalEvents;
        public System.Collections.Specialized.OrderedDictionary eventsCol;
        /// <summary>
        /// Must be set through setMostRecentBackupEvent before backups are logged; the getter
        /// throws while it is null.
        /// </summary>
        private LocalEvent_Backup mostRecentBackupForThisUser;

        public LocalEventManager() {
            this.haveEverScannedForEvents = false;
            this.lastCheckForLocalEvents = new DateTime();
            this.eventsCol = new System.Collections.Specialized.OrderedDictionary();
        }

        /// <summary>
        /// OrderedDictionary returns null for a missing key, so a true result can carry a null leo.
        /// Only a thrown lookup, such as a null key, gives false.
        /// </summary>
        public bool getEventWithKey(String eventKey, MainLogic po, out LocalEvent leo) {
            bool functionReturnValue = false;
            LocalEvent tempLE = null;

            try
            {
                tempLE = (LocalEvent)(eventsCol[eventKey]);
                leo = tempLE;
                functionReturnValue = true;
            }
            catch (Exception)
            {

                CustomError.logError(64, "64: There was an error retrieving an object from the local events collection in LocalEventManager", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                functionReturnValue = false;
                leo = null;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Replaces the whole file with the current state, including every event and its
        /// savedOnServer flag.
        /// </summary>
        public void saveLocalEventManager() {
            if ( (pathToObjectOnDisk == null) || (pathToObjectOnDisk == "") ) {
                throw new Exception("Illegal condition, you cannot save a localEvent to disk before pathToObjectOnDisk is initialized.");
            }

            //Create the serialized object on the disk

            Stream TestFileStream = File.Create(this.pathToObjectOnDisk);
            try {
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(TestFileStream, this);
            } finally {
                TestFileStream.Close();
            }
        }

        public bool addEventAndSaveLocally(String eventKey, LocalEvent eventDetail) {
            // Only the empty string is checked here; a null key reaches Add and fails there. A
            // duplicate key also fails in Add and comes back wrapped as error 52.
            if (eventKey == "") {
                throw new Exception("Illegal condition, cannot call addEventAndSave with an empty eventKey value.");
            }
            if (eventDetail == null) {
                throw new Exception("Illegal condition, cannot call addEventAndSave with an empty eventDetail value.");
            }
            if (this.eventsCol == null) {
                throw new Exception("Illegal condition, cannot call addEventAndSave with an empty eventsCol object.");
            }
           
            try {
				this.eventsCol.Add(eventKey, eventDetail);
                //Save the file immediately
                saveLocalEventManager();
            } catch(Exception e) {
                throw new Exception("52: Error adding event to the local event queue.", e);
            }

            return true;	
        }

        /// <summary>
        /// Records one backup client log as an unsent backup event and saves the collection. The
        /// key is the user name plus the log's creation date and time to the minute.
        /// </summary>
        public bool addSOSUASessionToLocalEventsCollection(System.IO.FileInfo fioForLogFile, Useraccounts ua, MainLogic po, out String keyInsertedIntoCollection)
        {
            LocalEvent_Backup newBackupInfo = new LocalEvent_Backup(fioForLogFile.FullName);
            try
            {
                //Path to the logs file - Note: local_backups is built on the SOSUA presently
                newBackupInfo.pathToLogsFile = fioForLogFile.FullName;
                //A description
                newBackupInfo.eventDescription = "An Online Backup Ran.";
                //Define it as a backup
                newBackupInfo.type = EventType.BackupRanThatPulseCannotAnalyze;
                //Set the logic that has to be applied on the server during log HTTP POST
                newBackupInfo.savedOnServer = false;
                newBackupInfo.serverSideEventID = -1;

                //The event
                DateTime tempDate;
                // When the file is missing, eventTime and eventName keep whatever LocalEvent
                // starts them with.
                if (fioForLogFile.Exists)
                {
                    tempDate = File.GetCreationTime(fioForLogFile.FullName);
                    newBackupInfo.eventTime = tempDate;
                    newBackupInfo.eventName = "Online_Backup_" + ua.vusername + "_" + tempDate.ToShortDateString() + "_" + tempDate.ToShortTimeString();
                }

                // Example: two logs for "bob" created in the same minute get the same key, and the
                // second Add throws ArgumentException.
                eventsCol.Add(newBackupInfo.eventName, newBackupInfo);
                this.saveLocalEventManager();
                //Return key
                keyInsertedIntoCollection = newBackupInfo.eventName;

                return true;
            }
            catch (ArgumentException)
            {
                // A duplicate key is treated as the log already being recorded, and the existing
                // key is returned as success. ArgumentNullException also derives from
                // ArgumentException, so a null eventName lands here as well.
                keyInsertedIntoCollection = newBackupInfo.eventName;
                return true;
            }
            catch (Exception exAddwEorSaveSOSUALog)
            {
                keyInsertedIntoCollection = "Error";
                CustomError.logError(53, "53: Fatal error adding a backup session to the local events collection. Exception: " + exAddwEorSaveSOSUALog.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);

                return false;
            }

        }

        /// <summary>
        /// Sends every event whose savedOnServer is false and saves the collection after each
        /// success, so a later failure does not resend the ones already sent. Always returns true;
        /// an exception stops the pass and is logged as 56.
        /// </summary>
        public bool saveUnProcessedEventsToServer(MainLogic po) {
            try
            {
                if (po == null)
                {
                    throw new Exception("Cannot call method with uninstantiated po object.");
                }

               
                foreach (Object o in this.eventsCol.Values) {
                    LocalEvent currentLocalEvent = (LocalEvent)o;
                    //Going to be evaluating every event - thus passing po around everwhere even though the function is very simple
                    if (!(currentLocalEvent.savedOnServer)) {
                        if (currentLocalEvent.logEventOnServer(po, this)) {
                            //An event is saved on the server, so save the collection back to disk
                            //It is very important to indicate events that are success with "savedOnServer", because it is VERY INEFFICIENT to log messages more than once.  
                            //For instance - big pOST packets with log entires in the HTTPRequest that are 50KB / per log are sent
                            saveLocalEventManager();
                        }
                        else {
                            // A failed event keeps savedOnServer false and is retried on the next
                            // call.
                            po.print("There was an error while logging the local event <" + currentLocalEvent.eventName + "> to the server.  Will be processed next time.", 1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                CustomError.logError(56, "56: Could not iterate through local events collection to find events not registered with the server.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
            }

            return true;
        }

        internal void setMostRecentBackupEvent(LocalEvent_Backup localEvent_Backup)
        {
            mostRecentBackupForThisUser = localEvent_Backup;
        }

        internal LocalEvent_Backup getMostRecentBackupEventForThisUser()
        {
            if (mostRecentBackupForThisUser != null)
            {
                return mostRecentBackupForThisUser;
            }
            else
            {
                throw new Exception("Illegal condition, mostRecentBAckupForThisUser is not initialized.");
            }
        }
    }

    /*      * KNOWN BUGS *
     *      User accounts do not support rename operation.  An example of this, if a user is added to the SOS, and the username entered in the SOS username field has a typo in it, this typo cannot be corrected later even if it is changed in the SOS
     *      */
    public class Useraccounts {
        /// <summary>
        /// The MainLogic this account reports through and fetches its scheduled task from.
        /// </summary>
        MainLogic po;

        public String vusername;
        public String entity;
        public String CTC;
        /// <summary>
        /// Stays -1 until isAccountOnServer finds the account or registerAccountWithServer creates
        /// it.
        /// </summary>
        public int idOnServer;
        //A user account object can have a current SCHEDULED TASK.  This is stored in memory and serialized in local_software_registry_hash.bin
        //It is important that the settings in the object are actually what is in the windows registry, and this the local_software_registy_hash isn't corrupted by other.  A corrupted has would lead to this inconsistency
        private ScheduledTask task;    

        public Useraccounts(MainLogic parentObject, string inUsername) {
            po = parentObject;
            // These are the values registerAccountWithServer sends unless isAccountOnServer has
            // replaced them from the server.
            entity = "testentity";
            CTC = "testctc";
            idOnServer = -1;
            vusername = inUsername;
        }

        /// <summary>
        /// Looks the name up on the data service. Returns accountOnServer false and userID -1 when
        /// no row matches. Errors are logged as 12 and rethrown, so false is never returned.
        /// </summary>
        public Boolean isAccountOnServer(string username, out int userID, out Boolean accountOnServer) {
            Boolean functionReturnValue = true;
            Boolean isAccountOnServerInternal = false;
            int userIDLocal = -1;
            try {
                //Note: For simplicity it is enforced that the server cannot contain two records with the same useraccount name

                Uri oDataServiceLocationUri = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
                PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3 ctx = new PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3(oDataServiceLocationUri);
                
                var checkua = from useraccounts in ctx.UserAccounts where useraccounts.vusername == username select useraccounts;
                int rowCount = 0;
                foreach (PulseConsole.PulseDataServiceReference.UserAccount recentua in checkua)
                {
                    rowCount++;

                    // Only the first matching row is used, and it overwrites this object's name,
                    // entity and CTC.
                    userIDLocal = recentua.UseraccountID;
                    vusername = recentua.vusername;
                    entity = recentua.Entity;
                    CTC = recentua.CTC;
                    break;
                }

                if (rowCount == 0)
                {
                    po.print("This useraccount " + username + " has not been registered with the pulse server previously.", 1);
                }
                else
                {
                    po.print("Useraccount found on the Pulse server.  Getting data...", 1);
                    isAccountOnServerInternal = true;

                    idOnServer = userIDLocal;

                }

            } catch(Exception ex) {
                CustomError.logError(12, "12: Error occurred while attempting to determine if the useraccount is already registered with the Pulse server. Exception thrown: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                functionReturnValue = false;
                throw;
            }
            
            accountOnServer = isAccountOnServerInternal;
            userID = userIDLocal;
            
            return functionReturnValue;
        }

        /// <summary>
        /// Inserts the account with the current entity and CTC. Errors are logged as 13 and
        /// rethrown, so false is never returned.
        /// </summary>
        public Boolean registerAccountWithServer(string username, out int userId) {
            Boolean functionReturnValue = true;

            int newUserID;
            
            try {
                Uri oDataServiceLocationUri = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
                PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3 ctx = new PulseConsole.PulseDataServiceReference.PulseDatabaseEntity3(oDataServiceLocationUri);

                PulseConsole.PulseDataServiceReference.UserAccount ua = new PulseConsole.PulseDataServiceReference.UserAccount();
                ua.vusername = username;
                ua.Entity = entity;
                ua.CTC = CTC;
                ctx.AddToUserAccounts(ua);
                ctx.SaveChanges();
                
                // Read after SaveChanges, which is when the server's generated id is put on the
                // entity.
                newUserID = ua.UseraccountID;

                idOnServer = newUserID;
                vusername = username;
               
            } catch(Exception ex) {
                CustomError.logError(13, "13: Error occurred while attempting to register this useraccount with the Pulse server. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                functionReturnValue = false;
                throw;
            }
			
			userId = newUserID;           
            
			return functionReturnValue;
        }

        //An intermediary function to not keep too much detail stored in memory; but do keep enough detail in memory to warrant early retrieval to only have to do so once
        /// <summary>
        /// Returns a ScheduledTask object.  Must be set with the setScheduledTask() method to retrieve default values.  These values are important for a usable ScheduledTask is when the Class is serialized.
        /// Serialization occurs all over the place, so serializations of ScheduledTask must be consistent throughout the system.
        /// </summary>
        /// <returns></returns>
        public ScheduledTask getScheduledTask() {
            // Fetched from the backup client once and cached. Later changes there are not seen
            // until setScheduledTask replaces it.
            if (task == null)
            {
                ScheduledTask functionReturnValue = new ScheduledTask();
                functionReturnValue.setScheduledTaskText(po._gsosapi.getScheduledTaskFromSOSAPI(this.vusername));
                task = functionReturnValue;
                return task;
            }
            return task;
        }

        /// <summary>
        /// Sets the object of type ScheduledTask with the given information.  Be sure the ScheduledTask contains default values (retrieved from the SOSAPI or the Registry).
        /// </summary>
        /// <param name="t"></param>
        public void setScheduledTask(ScheduledTask t) {
            task = t;
        }

    }

    

}
