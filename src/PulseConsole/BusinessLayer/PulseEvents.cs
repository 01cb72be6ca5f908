using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using PulseConsole.PulseDataServiceReference;
using System.Collections.Specialized;


namespace PulseConsole.BusinessLayer
{
    
    /// <summary>
    /// Keeps one user's local event queue in localEvent_&lt;vusername&gt;.bin next to the entry
    /// assembly. It fills the queue from that user's SOS log files and submits the entries not yet
    /// saved on the server.
    /// </summary>
    public class PulseEvents
    {
        public MainLogic po;
        string pathtoserializedfile;
        LocalEvent_Backup mostRecentBackup;

        LocalEventManager localEventManager;

        public PulseEvents(MainLogic inParentObject)
        {
            po = inParentObject;
            string path = Assembly.GetEntryAssembly().Location;
            // The file name comes from po._gua, so the user must be set before construction.
            pathtoserializedfile = Directory.GetParent(path) + "/localEvent_" + po._gua.vusername + ".bin";
            // A file that exists but cannot be deserialized makes this throw, so construction
            // fails instead of starting a new queue.
            localEventManager = getLocalEventManagerForThisUser();
            
        }

        public LocalEvent_Backup getMostRecentBackupObject()
        {
            return mostRecentBackup;
        }
        public bool logEvent_registeredUserWithPulseServer()
        {
            bool bRetVal = true;


            return bRetVal;
        }
        public bool logEvent_registeredClientMachineWithPulseServer()
        {
            bool bRetVal = true;


            return bRetVal;
        }
        public bool logEvent_registerClientBackupDeploymentWithPulseServer()
        {
            bool bRetVal = true;
            return bRetVal;
        }
        public bool logEvent_succesfullyAppliedBackupPolicy()
        {
            bool bRetVal = true;
            string sTemp = "Successfully applied backup policy to BackupDeployment <" + po._gbd.ClientBackupDeploymentID + "> on Machine <" + po._glcm.ClientMachineName + "> for user <" + po._gua.vusername + ">";
            
            logEventOnServer(sTemp, EventType.ServerPolicyAppliedToClient);
            return bRetVal;
        }
        /// <summary>
        /// Not queued locally: the event is sent at once and stamped with UtcNow. On failure it
        /// logs error 50 and rethrows, so callers get an exception rather than false.
        /// </summary>
        private bool logEventOnServer(string Detail, EventType EventTypeID)
        {
            bool bRetVal = true;
            
            try
            {
            Uri myDataServiceURL = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
            PulseDatabaseEntity3 myEntities = new PulseDatabaseEntity3(myDataServiceURL);

            Event anEvent = new Event();
            anEvent.ClientBackupDeploymentID = po._gbd.ClientBackupDeploymentID;

            anEvent.Detail = Detail;
            anEvent.EventTypeId = lookupEventTypeID(EventTypeID, po);
            anEvent.Time = DateTime.UtcNow;
            anEvent.UseraccountID = po._gua.idOnServer;
            

            myEntities.AddToEvents(anEvent);

           
            myEntities.SaveChanges();

            }
            catch (Exception ex)
            {
                CustomError.logError(50, "50: There was an error logging an event with the Pulse server.. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                bRetVal = false;
                throw;
            }

        
            return bRetVal;
        }
        public bool logEvent_errorApplyingBackupPolicy(string sErrorDetail)
        {
            bool bRetVal = true;
            string sTemp = "Error: failed when trying to apply backup policy to BackupDeployment <" + po._gbd.ClientBackupDeploymentID + "> on Machine <" + po._glcm.ClientMachineName + "> for user <" + po._gua.vusername + ">.  Error details are: " + sErrorDetail;
            logEventOnServer(sTemp, EventType.ErrorApplyingServerPolicyToClient);
            return bRetVal;
        }
        public bool logEvent_warningApplyingBackupPolicy(StringCollection warnings)
        {
            bool bRetVal = true;
            
            
            // Example: warnings "a" and "b" give "Warning 1: a\nWarning 2: b\n".
            string sWarnings = "";
            int iCounter = 1;
            foreach (var s in warnings)
            {
                sWarnings = sWarnings + "Warning " + iCounter + ": " + s + "\n";
                iCounter++;
            
            }
            string sTemp = "Warning: partially applied backup policy to BackupDeployment <" + po._gbd.ClientBackupDeploymentID + "> on Machine <" + po._glcm.ClientMachineName + "> for user <" + po._gua.vusername + ">.  Warning details are: " + sWarnings;
            // Logged with the same type as a full success. Only the "Warning:" prefix of Detail
            // tells them apart.
            logEventOnServer(sTemp, EventType.ServerPolicyAppliedToClient);
            return bRetVal;
        }
        public bool logEvent_backupFailedToRun()
        {
            bool bRetVal = false;
            return bRetVal;
        }
        public bool logEvent_backupRanWithErrors()
        {
            bool bRetVal = false;
            return bRetVal;
            
            
        }
        public bool logEvent_backupRan()
        {
            bool bRetVal = false;
            return bRetVal;
        }
        /// <summary>
        /// Always returns false, so the result cannot serve as a success flag.
        /// </summary>
        public bool checkForLocalEvents()
        {

            try
            {
                if (localEventManager == null)
                {
                    throw new Exception("Failed to create a local event object for this user.");
                }
            }
            catch (Exception)
            {
                // Deleting the file sends getLocalEventManagerForThisUser down its new-file
                // branch, so the queue restarts empty.
                File.Delete(pathtoserializedfile);
                localEventManager = getLocalEventManagerForThisUser();
            }




            //This function will call its local subroutines in order to figure out all the backup events that need to be logged down to the server


            //For each backup, for which you can find a log, log the events on that log to the server UNLESS the events have already been logged to the server

            int iCounter = 0;

            // new DateTime() is DateTime.MinValue, so the first added file always beats it.
            DateTime MostRecentRegisteredBackupEventTime = new DateTime();
            
            po.print("Scanning machine to update the local events queue...", 1);

            string sTempEventKey = "";
            string sKeyOfMostRecentBackupProcessed = "";

            //This next loop adds backup log events to the local queue
            try
            {
                foreach (FileInfo FI in getLogsCollectionForThisUser())
                {
                    if (localEventManager.addSOSUASessionToLocalEventsCollection(FI, po._gua, po, out sTempEventKey))
                    {//If you successfully addded an entry to the local event cache
                        if (FI.CreationTime > MostRecentRegisteredBackupEventTime) //...and the file was created after the most recent backup we saw
                        {
                            // The time advances even when the key is "Error". An older file seen
                            // later cannot then replace the key kept from a newer one.
                            MostRecentRegisteredBackupEventTime = FI.CreationTime;
                            if (sTempEventKey != "Error") //this entry could not be added to the event log, so we don't want to use it as our most recent backup
                            {
                                sKeyOfMostRecentBackupProcessed = sTempEventKey;//And its key
                            }
                         }
                        
                    }

                    iCounter++;
                }

                LocalEvent leRetVal;
                // A true result with a null event is logged as error 64. The cast assumes the
                // keyed entry is a LocalEvent_Backup.
                if (localEventManager.getEventWithKey(sKeyOfMostRecentBackupProcessed, po, out leRetVal))
                {
                    if (leRetVal == null)
                    {
                        CustomError.logError(64, "64: There was an error retrieving an object from the local events collection in LocalEventManager", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    }
                    else
                    {
                        localEventManager.setMostRecentBackupEvent((LocalEvent_Backup)leRetVal);
                    }

                }
                
                // iCounter counts every matched log file, whether or not it was added to the
                // queue.
                if (iCounter == 0)
                {
                    po.print("No backup sessions were found on this machine for this user.", 1);
                }
                // Only reached when the scan did not throw. After error 52 the queue is still
                // submitted below, as it stands.
                localEventManager.haveEverScannedForEvents = true;
                localEventManager.saveLocalEventManager();

            }
            catch (Exception ex)
            {
                CustomError.logError(52, "52: Error adding event to the local event queue. Exception: " + ex.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
            }


            //At this point we've added to the local cache.  This code takes the local cache and submits it to the server
            po.print("Registering newly detected events with the server...", 1);
            // Events that fail stay unsaved in the queue and are retried on the next run.
            if (!localEventManager.saveUnProcessedEventsToServer(po))
            {
                Globals.p("There was an error saving unprocessed events to the server.  Those events will be processed next time.");
            }
            
            return false;
           

        }

        private ArrayList getLogsCollectionForThisUser()
        {
           ArrayList  ALsRetVal = new ArrayList();
           
            try
            {
                //Get the contents of the directory with the backup logs
                DirectoryInfo pFolder = new DirectoryInfo(po._glcm.SOSUALogsPath);

                foreach (FileInfo FI in pFolder.GetFiles())
                {
                    // Substring match ignoring case, so user "user1" also picks up files of
                    // "user10". Zip archives are skipped.
                    if (FI.Name.ToLower().Contains(po._gua.vusername.ToLower()) && FI.Extension.ToLower() != ".zip")
                    {
                        Console.WriteLine("Backup Session File found: " + FI.Name);
                        ALsRetVal.Add(FI);
                    }
                }


            }
            catch (Exception)
            {
                throw;
            }
            return ALsRetVal;
        }

        //If this operation fails, the function will not be able to locate/create a local event object to track the local events for this user
        private LocalEventManager getLocalEventManagerForThisUser()
        {
            LocalEventManager thisClientsEvents = new LocalEventManager();
            //Let's see if there is an object in the location we had hoped
            
            if (File.Exists(pathtoserializedfile))
            {
                // Deserialization errors are rethrown from loadLocalEvent. Null comes back only if
                // the file is gone between the two existence checks.
                thisClientsEvents = this.loadLocalEvent(pathtoserializedfile);
                
                if (thisClientsEvents == null)
                {
                    CustomError.logError(51, "51: Illegal condition, the local event exists on disk but cannot be loaded.", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    throw new Exception("Illegal condition, the local event exists on disk but cannot be loaded.");
                }
                // Saves go to the path computed on this run, even if the file was written from a
                // different location.
                if (thisClientsEvents.pathToObjectOnDisk != pathtoserializedfile)
                {
                    thisClientsEvents.pathToObjectOnDisk = pathtoserializedfile;
                }
            }
            else
            {
                thisClientsEvents.test = thisClientsEvents.test + "test data from running";
                thisClientsEvents.pathToObjectOnDisk = pathtoserializedfile;
                // Saved at once so the file exists for the next run.
                thisClientsEvents.saveLocalEventManager();
               
            }
            return thisClientsEvents;


        }

        private LocalEventManager loadLocalEvent(string inPathToFile)
        {
            LocalEventManager leRetVal = null;


            if (File.Exists(inPathToFile))
            {

                Stream stream = File.OpenRead(inPathToFile);

                try
                {
                    var formatter = new BinaryFormatter();
                    // A file holding another type throws InvalidCastException, which is rethrown
                    // after printing.
                    leRetVal = (LocalEventManager)formatter.Deserialize(stream);

                    po.print("Loaded local event from disk", 1);
                }
                catch (Exception)
                {
                    po.print("Error loading: " + inPathToFile, 1);
                    throw;
                }
                finally
                {
                    // Runs on both paths, so the file is not left open when loading throws.
                    stream.Close();
                }
            }



            return leRetVal;
        }
        /// <summary>
        /// Costs one server query per call. The enum value must equal the EventTypeStaticId of a
        /// row on the server. The first matching row wins. No match, or any other failure, is
        /// logged as error 57 and rethrown, so -1 is never returned.
        /// </summary>
        public static int lookupEventTypeID(EventType eventTypeStaticID, MainLogic po)
            //This routine will connect to the server and get the EventTypeID for any Event 
            //It is very rare for this to fail - if and the only way it should happen is if there is a mismatch betwene these EventTypes
            //or if they occur in causes where a novel EventType is introduced on a client or server and the server or client later checks for those consistencies.
        {
            int iRetVal = -1;
            
            try
            {
                int iCounter = 0;
               Uri myDataServiceURL = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
               PulseDatabaseEntity3 myEntities = new PulseDatabaseEntity3(myDataServiceURL);

               po.print("Looking up EventTypeID...", 1);
               var query = from et in myEntities.EventTypes
                           where et.EventTypeStaticId == (int)eventTypeStaticID
                           select et;
               foreach (var et in query)
               {
                   iCounter++;
                   iRetVal = et.EventTypeID;
                   
                   break;
               }

               if (iCounter == 0)
               {
                   throw new Exception("Could not find EventType with static ID: " + eventTypeStaticID + " on the server.");
               }


            }
            catch (Exception ex)
            {
               
                CustomError.logError(57, "Fatal error occurred looking up the EventTypeID for EventType with staticID of : " + eventTypeStaticID + ".  Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("Fatal error occurred looking up the EventTypeID for EventType with staticID of : " + eventTypeStaticID + ".", ex);
               
            }
            return iRetVal;
        }

    }
}
