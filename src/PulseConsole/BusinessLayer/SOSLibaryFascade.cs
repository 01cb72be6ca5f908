/*
 * Drives a locally installed SOS backup client through reflection, loading its Common.dll,
 * Integration.Scheduler.dll and soslibrary.dll from the install directory at runtime and calling
 * their types and methods by name. initializeSOSAPIConnection must succeed first: it stores the
 * loaded assemblies in fields, points an older client at its dbconfig.mdb, fetches the usernames
 * and, for each one, reads that user's protected folders, protected files and scheduled task. Most
 * other methods read or change a user's protect lists or scheduled task through those cached
 * assemblies. removeAllFromBackupSetUsingDB deletes rows in dbconfig.mdb directly over OLE DB and
 * then re-reads the lists through the API to check the result. Most failures are logged through
 * CustomError.logError with a numeric code and then rethrown as a new Exception, often carrying
 * the original as its inner exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Specialized;
using System.Collections;
using System.Data.OleDb;


namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// One instance holds the loaded assemblies and the last-read lists for a single SOS install
    /// path, so later calls on the same instance rely on state left by initializeSOSAPIConnection.
    /// </summary>
    public class SOSLibaryFascade
    {
        /// <summary>
        /// Used only for the progress messages printed while initializeSOSAPIConnection runs.
        /// </summary>
        private MainLogic po; //po = Parent Object, instance of MainLogic class.
        /// <summary>
        /// File names are appended to this prefix with "/" for the DLLs and "\\" for dbconfig.mdb
        /// in the OLE DB connection string.
        /// </summary>
        private string pathToSOS; //This is the path the SOS install.
        /// <summary>
        /// Set only once soslibrary.dll has loaded in initializeSOSAPIConnection; the folder, file,
        /// task and add/remove methods throw at entry while it is null.
        /// </summary>
        private Assembly sosLibraryAssembly = null; //The loaded assembly for the SOS library.  Must be checked prior to use!
        private Assembly sosCommonAssembly = null;  //This represents the loaded SOS Common.dll library that SOS ships includes.
        /// <summary>
        /// Read only by getScheduledTaskFromSOSAPI, which does not test it for null, so that method
        /// depends on initializeSOSAPIConnection having run on this instance.
        /// </summary>
        private Assembly sosIntegrationSchedulerAssembly = null;  //This is the assemlby representing the loaded Integration.Scheduler.dll library that
                                                         //is provided with SOS.  This is truly loaded to call the load method inside of it in
                                                         //order to retrieve the scheduler object and the information we want for setting PulseSOS
                                                         //backup schedule.

        private StringCollection strcolUsernames = null; //The value we return in method getUsernames.  This is the list of usernames defined for the local client.
        /// <summary>
        /// Hold the latest results of getFoldersFromBackup and getFilesFromBackup; an empty or null
        /// API result is stored as null, and each call overwrites the previous one, so after
        /// initialization they reflect the last username in the loop.
        /// </summary>
        private StringCollection scfolders = null;
        private StringCollection scfiles = null;

        /// <summary>
        /// Becomes true only when GetUserNames returns a non-null collection, at the same moment
        /// strcolUsernames is filled.
        /// </summary>
        private Boolean bUsernamesRetrieved = false; //The value we see to true the first time we call getUserNames() on the SOCAPI.  Used to ensure method isn't called more than once.

        /// <summary>
        /// Only stores its arguments; no assembly is loaded until initializeSOSAPIConnection is
        /// called.
        /// </summary>
        public SOSLibaryFascade(MainLogic parentObject, string pathToSOS)
        {
            po = parentObject;
            this.pathToSOS = pathToSOS;
        }

        public String getPathToSOS()
        {
            return this.pathToSOS;
        }

        /// <summary>
        /// Throws instead of returning null while the username list has never been fetched, so a
        /// caller that gets a value always gets a non-null collection.
        /// </summary>
        public StringCollection getUsersStringCollection()
        {
            if ( bUsernamesRetrieved == false ) { throw new Exception("Illegal condition, cannot retrieve usernames before they are retrieved.  Must first callinitializeSOSAPIConnection()."); }
            return strcolUsernames;
        }

        /// <summary>
        /// This method initializes SOS API object SOSLibrary.Account and calls GetUserNames().  This must be done before
        /// attempting to retrieve SOSBackupModes (Which are usernames).
        /// </summary>
        /// <returns></returns>
        public Boolean initializeSOSAPIConnection( LocalClientMachine lcmo )
        {
            // Step order matters: Common.dll is loaded before the version check because the
            // old-client branch calls SetDb on one of its types, and soslibrary.dll plus
            // Integration.Scheduler.dll are both stored before the username loop because the
            // per-user calls inside it read those two fields.
            Assembly requiredAssemblyReference;
            try
            {
                requiredAssemblyReference = Assembly.LoadFrom(pathToSOS + "/common.dll");
                this.sosCommonAssembly = requiredAssemblyReference;
                if (requiredAssemblyReference == null) { throw new Exception("Returned assembly variable was null for common.dll."); }
                this.po.print("Loaded Common.dll.", 1);
            }
            catch (Exception e)
            {
                CustomError.logError(19, "19: Error occurred while loading the assembly from file Common.dll", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                // The rethrown exception does not carry e as its inner exception, so the caller
                // sees only the code 19 message.
                throw new Exception("19: Error occurred while loading the assembly from file Common.dll");
            }

            Assembly requiredAssemblyReference2;
            String sAgentVersion = lcmo.SOSClientVersionNumber;
            // System.Version needs two to four numeric components, so a value such as "4", an
            // empty string or null throws here, outside any try, and initialization stops without
            // a logError entry.
            System.Version sv = new System.Version(sAgentVersion);
            bool bIsOldVersion = false;
            // Only 4.x below 4.8 counts as old: "4.7.3" gives Major 4 and Minor 7 and takes the
            // SetDb branch, while "4.8" or "5.0" skip it.
            if (sv.Major == 4 && sv.Minor <8) { bIsOldVersion = true; }

            if (bIsOldVersion == true)
            {
                //Get the type to use by creating the instance.
                Type objectType = sosCommonAssembly.GetType("SosOnlineBackup.Common.DBManager");
                if (objectType == null)
                {
                    CustomError.logError(17, "17: Error occurred loading the Common.dll library", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    throw new Exception("17: Error occurred loading the Common.dll library");
                }

                MethodInfo methodInfoSetDb = objectType.GetMethod("SetDb");
                if (methodInfoSetDb == null)
                {
                    CustomError.logError(18, "18: Error occurred while loading the SetDb() method in the SOS Common.dll library", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    throw new Exception("18: Error occurred while loading the SetDb() method in the SOS Common.dll library");
                }

                try
                {
                    object[] objargsSetDb = new object[] { pathToSOS + "/dbconfig.mdb" }; //generic object array for args...
                    // SetDb is invoked as a static method with a null target; its one argument is
                    // the full path of dbconfig.mdb inside the install directory, and any failure
                    // inside it is reported as error 16.
                    methodInfoSetDb.Invoke(null, objargsSetDb);

                    this.po.print("Succesfully set the local database connection.", 1);
                }
                catch (Exception e)
                {
                    CustomError.logError(16, "16: Error occurred while calling SetDb() in the SOS Common.dll library.  Exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    throw new Exception("16: Error occurred while calling SetDb() in the SOS Common.dll library", e);
                }
            }

            try
            {
                //try to load up the SOS Integration Scheduler Assembly
                requiredAssemblyReference2 = Assembly.LoadFrom(pathToSOS + "/Integration.Scheduler.dll");
                // Loaded here even though nothing in this method calls into it directly, because
                // getScheduledTaskFromSOSAPI inside the username loop below needs the field set.
                if (requiredAssemblyReference2 == null) { throw new Exception("Object returned from loading Integration.Scheduler.dll was null."); }
                this.sosIntegrationSchedulerAssembly = requiredAssemblyReference2;
            }
            catch (Exception e)
            {
                CustomError.logError(45, "45: Error loading the assembly for SOSOnlineBackup.Integration.Scheduler.Scheduler", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("45: Error loading the assembly for SOSOnlineBackup.Integration.Scheduler.Scheduler", e);
            }
                    
            try
            {
                //Attempt to load the assembly.  Will be null if none is found.
                requiredAssemblyReference = Assembly.LoadFrom(pathToSOS + "/soslibrary.dll");
                // requiredAssemblyReference is reused, so from here on it refers to soslibrary.dll
                // rather than Common.dll, which is what the GetType call below depends on.
                if (requiredAssemblyReference == null) { throw new Exception("Object returned from loading soslibrary.dll was null."); }
                this.sosLibraryAssembly = requiredAssemblyReference;
            }
            catch (Exception e)
            {
                CustomError.logError(20, "20: Error occurred while loading the assembly from file SOSLibrary.dll", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("20: Error occurred while loading the assembly from file SOSLibrary.dll");
            }

            // With throwOnError set to true, a missing type raises TypeLoadException here, outside
            // any try, so it reaches the caller without a logError entry.
            Type objectType2 = requiredAssemblyReference.GetType("SOSLibrary.Account", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType2 == null)
            {
                CustomError.logError(21, "21: Error loading type SOSLibrary.Account", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("21: Error loading type SOSLibrary.Account");
            }

            MethodInfo methodInfoGetUserNames = objectType2.GetMethod("GetUserNames");
            if (methodInfoGetUserNames == null)
            {
                CustomError.logError(22, "22: Error loading method GetUserNames from SOSLibrary.Account", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("22: Error loading method GetUserNames from SOSLibrary.Account.");
            }
            try
            {
                //Test the API retrieving users....
                object objReturned = methodInfoGetUserNames.Invoke(null, null);  //Object returned will be well known but do not assume it is.
                // A returned object of any other type makes this cast throw InvalidCastException,
                // which the catch below reports as error 23.
                StringCollection sc = (StringCollection)objReturned;  //cast it
                // The usernames are cached and the flag set together, so getUsersStringCollection
                // keeps working even if a per-user call later in the loop fails.
                if (sc != null) { this.strcolUsernames = sc; this.bUsernamesRetrieved = true;}
                foreach (string s in sc)
                {
                    Globals.p("Username returned: " + s);
                    
                    // Each username triggers three more reflection calls, and any exception they
                    // raise lands in the catch below and is logged again as error 23 around the
                    // original; an empty username, for instance, fails the guard in
                    // getFoldersFromBackup and ends initialization here.
                    getFoldersFromBackup(s);
                    getFilesFromBackup(s);
                    getScheduledTaskFromSOSAPI(s);
                }
            }
            catch (Exception e)
            {
                CustomError.logError(23, "23: Error while calling method GetUserNames from SOSLibrary.Account. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("23: Error while calling method GetUserNames from SOSLibrary.Account.", e);
            }

            Globals.p("Succesfully established SOS API communication and retrieved useraccounts list.");
            // Every path that completes returns true; failure is signalled only by exceptions,
            // never by false.
            return true;
        }


        public StringCollection getFoldersFromBackup(String sInUsername)
        {
            // Needs soslibrary.dll loaded by initializeSOSAPIConnection; a null or empty username
            // is rejected before any reflection work.
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, getFoldersFromBackup() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition, sInUsername cannot be empty or null"); }

            Type objectType = sosLibraryAssembly.GetType("SOSLibrary.SosClasses.ProtectListsService", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(21, "23: Error loading type SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("23: Error loading type SOSLibrary.SosClasses.ProtectListsService");
            }

            MethodInfo methodInfoGetProtectFolders = objectType.GetMethod("GetProtectFolders");
            if (methodInfoGetProtectFolders == null)
            {
                CustomError.logError(25, "25: Error loading method GetProtectFolders from SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("25: Error loading method GetProtectFolders from SOSLibrary.SosClasses.ProtectListsService.");
            }
            try
            {
                // GetProtectFolders is called as a static method with the username as its only
                // argument; a result that is not a StringCollection fails the cast below and is
                // reported as error 26.
                object objReturned = methodInfoGetProtectFolders.Invoke(null, new object[1] { sInUsername });  //Object returned will be well known but do not assume it is.
                StringCollection sc = (StringCollection)objReturned;  //cast it
                // Null and empty results both end up as null in scfolders, so callers only test
                // for null: a user with three protected folders gets a collection of Count 3, a
                // user with none gets null.
                if (sc != null)
                {
                    if (sc.Count != 0)
                    {
                        this.scfolders = sc;
                        Globals.p("Number of folders returned: " + sc.Count);
                    }
                    else
                    {
                        this.scfolders = null;
                    }
                }
                else
                {
                    this.scfolders = null;
                }
                
            }
            catch (Exception e)
            {
                CustomError.logError(26, "26: Error while calling method GetProtectFolders from SOSLibrary.SosClasses.ProtectListsService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("26: Error while calling method GetProtectFolders from SOSLibrary.SosClasses.ProtectListsService.", e);
            }

            return this.scfolders;
        }



        public Boolean createDailyScheduledTask(String sInUsername, DateTime? time)
        {
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, createDailyScheduledTask() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition in createDailyScheduledTask, sInUsername cannot be empty or null"); }
            // The time parameter is nullable only so that a missing value can be rejected here.
            if (time.HasValue == false) { throw new Exception("Illegal condition in createDailyScheduledTask, time cannot be null."); }

            Object objCreated;
            try
            {
                Type objType = sosLibraryAssembly.GetType("SOSLibrary.TaskSheduler.TaskTimeDaily");
                if (objType == null) { throw new Exception("The TaskTimeDailyObjectType object instantiated was null."); }
                // A nullable holding a value boxes as a plain DateTime, so CreateInstance looks
                // for a TaskTimeDaily constructor taking a DateTime and a string; if none matches
                // it throws, and that is reported as error 48.
                object[] objCreateInstanceparams = { time, "hh:mm:ss" };
                objCreated = Activator.CreateInstance(objType, objCreateInstanceparams);
            }
            catch (Exception e)
            {
                CustomError.logError(48, "48: There was an error creating a task object.", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("48: There was an error creating a TaskTimeDaily object.", e ); 
            }

            try
            {
                Type objectType = sosLibraryAssembly.GetType("SOSLibrary.TaskSheduler.TaskService", true);  //We're sure this type exists so throw an error if it doesn't.
                if (objectType == null)
                {
                    CustomError.logError(33, "33: Error loading type SOSLibrary.TaskSheduler.TaskService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                    throw new Exception("33: Error loading type SOSLibrary.TaskSheduler.TaskService");
                }

                //lets save a test task
                object[] args = { sInUsername, objCreated, null };
                // SaveTaskSOSUA is bound by name at call time with the default binder and receives
                // the username, the TaskTimeDaily object and null; its return value is only used
                // for the log message, so the method returns true whenever neither step threw.
                object returnObj = objectType.InvokeMember("SaveTaskSOSUA", BindingFlags.InvokeMethod, Type.DefaultBinder, this.sosLibraryAssembly, args);
                if (returnObj != null)
                {
                    Globals.p("Created test task: " + sInUsername);
                }


            }
            catch (Exception e)
            {
                CustomError.logError(48, "48: There was an error creating a task object.", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("48: There was an error creating a task object.", e); 
            }


            return true;
        }

        public String getScheduledTaskNameFromSOSAPI(String sInUsername)
        { 
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, getScheduledTaskFromSOSAPI() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition, sInUsername cannot be empty or null"); }



            Type objectType = sosLibraryAssembly.GetType("SOSLibrary.TaskSheduler.TaskService", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(33, "33: Error loading type SOSLibrary.TaskSheduler.TaskService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("33: Error loading type SOSLibrary.TaskSheduler.TaskService");
            }

            MethodInfo methodInfoGetSOSUATaskName = objectType.GetMethod("GetSOSUATaskName");
            if (methodInfoGetSOSUATaskName == null)
            {
                CustomError.logError(34, "34: Error loading method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("34: Error loading method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService.");
            }

            // Stays empty when GetSOSUATaskName returns null, and getScheduledTaskFromSOSAPI then
            // passes that empty name on to LoadTask unchanged.
            String sReturnedStr = "";
            try
            {
                //lets call the method, GetSOSUATaskName
                object[] args = { sInUsername };
                // Called as a static method; a non-string result fails the cast two lines down and
                // surfaces as error 35.
                object returnObject = methodInfoGetSOSUATaskName.Invoke(null, args);
                if (returnObject != null)
                {
                    Globals.p( returnObject.ToString() );
                    sReturnedStr = (String)returnObject;
                }

            }
            catch (Exception e)
            {
                CustomError.logError(35, "35: Error while calling method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("35: Error while calling method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService.", e);
            }


            return sReturnedStr;
        }

        public Hashtable getScheduledTaskFromSOSAPI(String sInUsername)
        {
            // The name lookup runs first, so its guards on the loaded library and the username
            // apply here too, and its exceptions pass straight through to the caller.
            String sTaskName = getScheduledTaskNameFromSOSAPI(sInUsername);
            Hashtable hcProperties = null;
             
            //repack in the scheduler object...  Interesting Note: This object does not appear in the soslibrary.dll or anywhere else in SOS.
            //It only appears-to our knowledge in the Integration.Scheduler.dll.


            Type objectType = sosIntegrationSchedulerAssembly.GetType("SosOnlineBackup.Integration.Scheduler.Scheduler", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(46, "46: Error loading the type and calling for SOSOnlineBackup.Integration.Scheduler.Scheduler", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("46: Error loading the type and calling for SOSOnlineBackup.Integration.Scheduler.Scheduler");
            }

            MethodInfo methodInfoLoadScheduledTask = objectType.GetMethod("LoadTask");
            if (methodInfoLoadScheduledTask == null)
            {
                CustomError.logError(46, "46: Error loading the type and calling for SOSOnlineBackup.Integration.Scheduler.Scheduler", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("46: Error loading the type and calling for SOSOnlineBackup.Integration.Scheduler.Scheduler");
            }

            //Create a reference to the object we're calling...
            Object instTaskScheduler;
            try
            { 
                // Assembly.CreateInstance uses the public parameterless constructor and returns
                // null when the type name is not found, which the next check turns into error 47.
                instTaskScheduler = sosIntegrationSchedulerAssembly.CreateInstance("SosOnlineBackup.Integration.Scheduler.Scheduler");
                if (instTaskScheduler == null)
                {
                    throw new Exception("The scheduler object instantiated was null.");
                }

            }
            catch (Exception e)
            {
                CustomError.logError(47, "47: There was an error creating a scheduler object.", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("47: There was an error creating a scheduler object.", e); 
            }


            try
            {
                //Invoke the call to the method...
                object[] args = { sTaskName }; //generic object array for args...
                // LoadTask is an instance method, so it runs on the scheduler object created
                // above; its result is flattened into a name-to-value table, and a null result
                // leaves hcProperties null for the caller.
                Object returnObject = methodInfoLoadScheduledTask.Invoke(instTaskScheduler, args);
                if (returnObject != null)
                {
                    Globals.p(returnObject.ToString());
                    hcProperties = enumerateAndReturnAllProperties(returnObject);

                }
            }
            catch (Exception e)
            {
                CustomError.logError(35, "35: Error while calling method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("35: Error while calling method GetTaskOnlineBackup from SOSLibrary.TaskSheduler.TaskService.", e);
            }

            return hcProperties;
        }

        //This is my lazy little method for listing all of the properties of a dynamic runtime type with all properties exposed
        //so we can check if any of them are useful.
        public Hashtable enumerateAndReturnAllProperties(Object o)
        {
            // Collects every public property of the object's runtime type as name to value; o must
            // be non-null because GetType is called on it directly.
            Hashtable hcOut = new Hashtable();

            Type objType = o.GetType();
            PropertyInfo[] arrProperties = objType.GetProperties();

            for (int i = 0; i < arrProperties.Length; i++)
            {
                // Each property is read in its own try, so a getter that throws, or an indexed
                // property read without index arguments, is logged at low severity and skipped
                // while the rest are still collected; a property whose value is null is stored
                // with a null value.
                try
                {
                    PropertyInfo info = (PropertyInfo)(arrProperties.GetValue(i));
                    hcOut.Add(info.Name, info.GetValue(o, null));
                }
                catch (Exception e)
                {
                    CustomError.logError(47, "47: Error reading some of the properties of the scheduler object", ErrorSeverity.LowSeverity, ErrorLogLocation.logOnServer);
                }
            }

            return hcOut;
        }

        public StringCollection getFilesFromBackup(String sInUsername)
        {
            // Same guards and the same null-for-empty rule as getFoldersFromBackup, but the result
            // goes to scfiles and errors use codes 27 to 29.
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, getscfilesFromBackup() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition, sInUsername cannot be empty or null"); }

            Type objectType = sosLibraryAssembly.GetType("SOSLibrary.SosClasses.ProtectListsService", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(27, "27: Error loading type SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("27: Error loading type SOSLibrary.SosClasses.ProtectListsService");
            }

            MethodInfo methodInfoGetProtectFiles = objectType.GetMethod("GetProtectFiles");
            if (methodInfoGetProtectFiles == null)
            {
                CustomError.logError(28, "28: Error loading method GetProtectFiles from SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("28: Error loading method GetProtectFiles from SOSLibrary.SosClasses.ProtectListsService.");
            }
            try
            {
                object objReturned = methodInfoGetProtectFiles.Invoke(null, new object[1] { sInUsername });  //Object returned will be well known but do not assume it is.
                StringCollection sc = (StringCollection)objReturned;  //cast it
                if (sc != null)
                {
                    if (sc.Count != 0)
                    {
                        this.scfiles = sc;
                        Globals.p("Number of file returns: " + sc.Count);
                    }
                    else
                    {
                        this.scfiles = null;
                    }
                }
                else
                {
                    this.scfiles = null;
                }

            }
            catch (Exception e)
            {
                CustomError.logError(29, "29: Error while calling method GetProtectFiles from SOSLibrary.SosClasses.ProtectListsService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("29: Error while calling method GetProtectFiles from SOSLibrary.SosClasses.ProtectListsService.", e);
            }

            return this.scfiles;
        }


        public Boolean removeAllFromBackupSetUsingLateBoundAPI_DOESNTWORK(String sInUsername)
        {
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, getscfilesFromBackup() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition, sInUsername cannot be empty or null"); }

            Type objectType = sosLibraryAssembly.GetType("SOSLibrary.SosClasses.ProtectListsService", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(30, "30: Error loading type SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("30: Error loading type SOSLibrary.SosClasses.ProtectListsService");
            }

            MethodInfo methodInfoRemoveFromProtectList = objectType.GetMethod("RemoveFromProtectLists");
            if (methodInfoRemoveFromProtectList == null)
            {
                CustomError.logError(31, "31: Error loading method RemoveFromProtectLists from SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("31: Error loading method RemoveFromProtectLists from SOSLibrary.SosClasses.ProtectListsService.");
            }
            try
            {//sINusername, InProtFileArray, InProtFolArray

                StringCollection scFilesToRemove = new StringCollection(); //This is a list of all files.
                StringCollection scFoldersToRemove = new StringCollection(); //This is a list of all directories.

                scFoldersToRemove.Add("c:\\inetpub");
                scFoldersToRemove.Add("c:\\intel\\");

                scFilesToRemove.Add("c:\\Users\\SampleUser\\Desktop");


                // RemoveFromProtectLists is called statically with the username, the file list and
                // the folder list in that order; its return value is ignored, so true means only
                // that no exception occurred.
                methodInfoRemoveFromProtectList.Invoke(null, new object[3] { sInUsername, scFilesToRemove, scFoldersToRemove });  //Object returned will be well known but do not assume it is.
               

            }
            catch (Exception e)
            {
                CustomError.logError(32, "32: Error while calling method RemoveFromProtectLists from SOSLibrary.SosClasses.ProtectListsService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("32: Error while calling method RemoveFromProtectLists from SOSLibrary.SosClasses.ProtectListsService.", e);
            }

            return true; 

        }

        public Boolean removeAllFromBackupSetUsingDB(String sInUsername)
        {
            // Opens the client's dbconfig.mdb directly through the Jet 4.0 OLE DB provider instead
            // of going through soslibrary.dll, so this method does not need sosLibraryAssembly for
            // the deletes themselves.
            String sConn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + this.pathToSOS + "\\dbconfig.mdb;Persist Security Info=False";
            OleDbConnection conn = new OleDbConnection(sConn);

            try
            {
                conn.Open();

                OleDbCommand uxRemoveFolderCommand = new OleDbCommand();
                OleDbCommand uxRemoveFileCommand = new OleDbCommand();

                uxRemoveFolderCommand.Connection = conn;
                uxRemoveFileCommand.Connection = conn;

                uxRemoveFolderCommand.CommandText = "DELETE FROM tbl_dirlist WHERE tuname = ?";
                // OLE DB binds the ? placeholders by position, not by the parameter names, so each
                // command gets exactly one parameter in placeholder order; a null username is sent
                // as an empty string.
                uxRemoveFolderCommand.Parameters.AddWithValue("@tuname", sInUsername ?? "");
                // Every folder row for the user is deleted, but only file rows marked explicitly
                // protected are removed from tbl_protect.
                uxRemoveFileCommand.CommandText = "DELETE FROM tbl_protect WHERE explicitlyProtected=true AND tUsername = ?";
                uxRemoveFileCommand.Parameters.AddWithValue("@tUsername", sInUsername ?? "");

                uxRemoveFolderCommand.ExecuteNonQuery();
                uxRemoveFileCommand.ExecuteNonQuery();

                // Re-reads both lists through the API as a check; this needs soslibrary.dll loaded
                // and a non-empty username, otherwise the guard throws after the deletes have
                // already run and the failure is reported as error 37.
                StringCollection scFolders = this.getFoldersFromBackup(sInUsername);
                StringCollection scFiles = this.getFilesFromBackup(sInUsername);

                // A non-null list means at least one entry is still protected, since empty results
                // come back as null; this only logs error 38, once per remaining list, and the
                // method still returns true.
                if (scFolders != null)
                {
                    CustomError.logError(38, "38: Delete all files and folders did not cause an exception, but not all files & folders were deleted successfully.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                }

                if (scFiles != null)
                {
                    CustomError.logError(38, "38: Delete all files and folders did not cause an exception, but not all files & folders were deleted successfully.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                }
            }
            catch (Exception e)
            {
                CustomError.logError(37, "37: Error while removing the current backup configuration.", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("37: Error while removing the current backup configuration.", e);
            }
            finally
            {
                // Runs on both success and failure, so the connection is closed even when a delete
                // or the verification read throws.
                conn.Close();
            }

            return true;

        }


        public Boolean addToBackupSet(StringCollection sInFiles, StringCollection sInFolder, String sInUsername)
        {
            if (this.sosLibraryAssembly == null) { throw new Exception("Illegal condition, getscfilesFromBackup() invoked without sosLibraryAssembly stored in object."); }
            if ((sInUsername == "") || (sInUsername == null)) { throw new Exception("Illegal condition, sInUsername cannot be empty or null"); }
            // Only null collections are rejected; empty ones are passed through to the API
            // unchanged.
            if (sInFiles == null) { throw new Exception("Illegal condition, sInFiles cannot be null."); }
            if (sInFolder == null) { throw new Exception("Illegal condition, sInFolder cannot be null"); }
    
            Type objectType = sosLibraryAssembly.GetType("SOSLibrary.SosClasses.ProtectListsService", true);  //We're sure this type exists so throw an error if it doesn't.
            if (objectType == null)
            {
                CustomError.logError(33, "33: Error loading type SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("30: Error loading type SOSLibrary.SosClasses.ProtectListsService");
            }

            MethodInfo methodInfoAddToProtectLists = objectType.GetMethod("AddToProtectLists");
            if (methodInfoAddToProtectLists == null)
            {
                CustomError.logError(34, "34: Error loading method AddToProtectLists from SOSLibrary.SosClasses.ProtectListsService", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("31: Error loading method AddToProtectLists from SOSLibrary.SosClasses.ProtectListsService.");
            }
            try
            {   //sInUsername, InFileArray, InFolderArray
                // Arguments go to the static AddToProtectLists as username, files, then folders;
                // its return value is ignored, so true here only means the call did not throw.
                methodInfoAddToProtectLists.Invoke(null, new object[3] { sInUsername, sInFiles, sInFolder });
              

            }
            catch (Exception e)
            {
                CustomError.logError(35, "35: Error while calling method AddToProtectLists from SOSLibrary.SosClasses.ProtectListsService. exception: " + e.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("35: Error while calling method AddToProtectLists from SOSLibrary.SosClasses.ProtectListsService.", e);
            }

            return true;

        }




    }
}
