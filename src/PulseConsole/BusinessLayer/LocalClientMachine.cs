using System;
using System.Linq;
using PulseConsole.PulseDataServiceReference;
using System.Data.Services.Client;
using System.Management;
using System.IO;
using System.Configuration;
using System.Text.RegularExpressions;
using PulseConsole.BusinessLayer;
namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// This holds the facts about this computer that are registered on the Pulse server.
    /// initializeThisClientMachine must succeed before the public properties can be read or the
    /// machine registered.
    /// </summary>
    public class LocalClientMachine
    {
        //variables to parent classes (for easier development)
        public MainLogic po;

        //machine variables
        private string _ClientMachineName;
        private string OS;
        private int MachineBitLevel;
        private DateTime DateSOSClientInstalled;
        private string _MachineInstallationPath;
        private string MachineLogsPath;
        private string _SOSUALogsPath;
        private string _SOSClientVersionNumber;

        //server - machine clientMachineData variables
        public string ClientMachineName { get { VerifyObjectInitialized(); return _ClientMachineName; } set { _ClientMachineName = value; } }
        public string MachineInstallationPath { get { VerifyObjectInitialized(); return _MachineInstallationPath; } set { _MachineInstallationPath = value; } }
        public string SOSUALogsPath { get { VerifyObjectInitialized(); return _SOSUALogsPath; } set { _SOSUALogsPath = value; } }
        public string SOSClientVersionNumber { get { VerifyObjectInitialized(); return _SOSClientVersionNumber; } set { _SOSClientVersionNumber = value; } }
        
        //machine variables
        bool bthisMachineObjectInitialised;
        bool bCentralManagementEnabled;
        string UniqueClientIdentifier; //cpuid_volumeserial_ClientMachineName
        string TimeZoneCode;
        private int _ClientMachineID;
        public int ClientMachineID { get { VerifyObjectInitialized(); return _ClientMachineID; } set { _ClientMachineID = value; } }

        //cstor()
        public LocalClientMachine(MainLogic inParentObject)
        {
            // po must not be null, because every method logs through it.
            po = inParentObject;
        }

        /// <summary>
        /// Every public getter calls this. Until initializeThisClientMachine completes without an
        /// exception, reading any of those properties logs and throws.
        /// </summary>
        public void VerifyObjectInitialized()
        {
            if (bthisMachineObjectInitialised == false)
            {
                po.print("An illegal condition detected.  This machine is attempting to register with the server when machine initialization failed.  Exiting.", 1);
                throw new Exception("An illegal condition detected.  This machine is attempting to register with the server when machine initialization failed.  Exiting.");                
            }
        }
        
        //Function to populate all clientMachineData for 'this' client
        public bool initializeThisClientMachine()
        {
            po.print("Debug: initializeThisClientMachine(): Started.", 2);
            
            try
            {
                //set the basic machine properties
                this._ClientMachineName = Environment.MachineName;
                po.print("ClientMachineName: " + this._ClientMachineName, 1);

                int bitLevel;
                string tempOS = getOSInfo(out bitLevel);
                // bitLevel is -1 when WMI gave no architecture. MachineBitLevel then keeps -1,
                // even though the OS string may carry a fallback bit count.
                if (bitLevel == -1)
                {
                    MachineBitLevel = -1;
                    OS = tempOS;
                }
                else
                {
                    OS = tempOS;
                    MachineBitLevel = bitLevel;
                }

                //now go and load the machine ID
                try
                {
                    po.print("Debug: initializeThisClientMachine(): Querying the Machine id.", 2);
                    this.UniqueClientIdentifier = getMachineID();

                    po.print("Debug: initializeThisClientMachine(): Saving Machine id.", 2);
                    // The identifier is saved before the SOS search, so it stays in the settings
                    // even if later steps fail.
                    Properties.Settings.Default.CPUID = UniqueClientIdentifier;
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    po.print("There was an unhandled exception querying the CPU ID.", 1);
                    throw ex;
                }

                //try and find sstorage.  
                po.print("Debug: initializeThisClientMachine(): Determine if should search for SOS.", 2);
                string tempPathToSOSInstallationFolder = Properties.Settings.Default.PathToSOSInstallationFolder;
                bool bSearchForSOS = false;
                // "NOTSET" marks a setting that was never filled. A saved path is reused only if
                // it still names an existing file, because isSOSAtPath uses File.Exists, which is
                // false for a folder.
                if (tempPathToSOSInstallationFolder == "NOTSET")
                {
                    bSearchForSOS = true;
                }
                else if (!isSOSAtPath(tempPathToSOSInstallationFolder))
                {
                    bSearchForSOS = true;
                }
                else
                {
                    bSearchForSOS = false;
                    
                }

                //only conduct search if couldnot find existing settings
                po.print("Debug: initializeThisClientMachine(): Searching for SOS.", 2);
                bool bSOSFound;
                if (bSearchForSOS == true)
                {
                    //cant find SOS so have to search
                    bSOSFound = findLocalSOSInstallation(out tempPathToSOSInstallationFolder);
                    if (bSOSFound == true)
                    {
                        po.print("Debug: initializeThisClientMachine(): Found SOS installation.", 2);
                        //found sstorage, so set the setting!
                        Properties.Settings.Default.PathToSOSInstallationFolder = tempPathToSOSInstallationFolder;
                        Properties.Settings.Default.Save();
                        _MachineInstallationPath = tempPathToSOSInstallationFolder;
                    }
                    else
                    {
                        po.print("Debug: initializeThisClientMachine(): Did not find SOS installation.", 2);
                        CustomError.logError(1, "Fatal error - Pulse cannot find SOS", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                        throw new Exception("Error Code: 1 :: Fatal error - Pulse cannot find SOS");
                    }
                }
                else
                {
                    //used existing setting
                    tempPathToSOSInstallationFolder = Properties.Settings.Default.PathToSOSInstallationFolder;
                    _MachineInstallationPath = tempPathToSOSInstallationFolder;
                }
                
                po.print("Debug: initializeThisClientMachine(): Succesfully found SOS and got key machine information.",2);
                //show what we found on SOS
                po.print("OS: " + OS, 1);
                po.print("MachineBitLevel: " + MachineBitLevel, 1);

                // This reads the saved setting rather than _MachineInstallationPath, so the
                // setting must already be saved by the search branch above. The date is the
                // creation time of the folder that holds sstorage.exe.
                DateSOSClientInstalled = getDateCreatedOfInstallFolder();
                po.print("DateSOSClientInstalled: " + DateSOSClientInstalled.ToString(), 1);
                
                // This replaces the value set during the search. The setting holds the full path
                // of sstorage.exe, so its parent is the installation folder, e.g. "C:/program
                // files/X/sstorage.exe" gives "C:\program files\X". The steps below need the
                // folder, not the exe.
                _MachineInstallationPath = getClientInstallationPath();
                po.print("MachineInstallationPath: " + _MachineInstallationPath, 1);
                
                // The path is built with a forward slash, e.g. "C:\program files\X/logs".
                _SOSUALogsPath = _MachineInstallationPath + "/logs";
                po.print("SOSUALogsPath: " + _SOSUALogsPath, 1);
              
                MachineLogsPath = returnPathToProgramDataLogs(_MachineInstallationPath);
                po.print("MachineLogsPath: " + MachineLogsPath, 1);
                
                _SOSClientVersionNumber = loadSstorageVersionNumber(_MachineInstallationPath);
                po.print("SOSClientVersionNumber: " + _SOSClientVersionNumber, 1);
                
                bCentralManagementEnabled = false;
                po.print("CentralManagementEnabled: " + bCentralManagementEnabled, 1);
                po.print("UniqueClientIdentifier (CPU 0 ID): " + UniqueClientIdentifier, 1);
                
                // The standard-time name is used, so the value does not change when daylight
                // saving starts or ends.
                TimeZoneCode = System.TimeZone.CurrentTimeZone.StandardName;
                po.print("TimeZoneCode: " + TimeZoneCode, 1);

                //machine should now be setup
                //since this is called just after auth, have to set the cloud variable
                string tempPulseKey ="";                
                // Both "" and "NOTSET" mean no stored key. PulseInit.getPulseKey is then expected
                // to fill Globals.PulseKey from the server.
                if (Properties.Settings.Default.PulseKey != "" && Properties.Settings.Default.PulseKey != "NOTSET")
                {
                    tempPulseKey = Properties.Settings.Default.PulseKey;                    
                }
                else
                {
                    po.print("Pulse key not in settings file.  Re-checking PulseKey.", 1);
                    //key setting wasnt found so have to call server!!!
                    PulseInit.getPulseKey();
                    tempPulseKey = Globals.PulseKey;
                }

                Globals.PulseKey = tempPulseKey;

                //enough data success.
                bthisMachineObjectInitialised = true;
            }
            catch (Exception ex)
            {
                // Any failure above is logged on the server and rethrown wrapped. The initialized
                // flag stays false, so the property getters keep throwing.
                CustomError.logError(8, "There was an error while populating the LocalClientMachine object.  Details: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw new Exception("There was an error while populating the LocalClientMachine object.", ex);
            }

            this.bthisMachineObjectInitialised = true;

            po.print("Debug: initializeThisClientMachine(): finished.", 2);
            return true;
        }
        
        private bool isSOSAtPath(string tempPathToSOS)
        {
            if (File.Exists(tempPathToSOS))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //func to ensure that the server knows about this machine
        public bool checkAndRegisterMachineWithServer()
        {
            // This is always true when the method returns. Every failure is rethrown to the
            // caller.
            bool returnVal = true;
            int tempClientMachineID = -1; //init to -1 as return value
		    
            //do a query on the server ot see if this machine has been registered on it
            try
            {
                Uri svcUri = new Uri(Properties.Settings.Default.DataServiceURL);
                PulseDatabaseEntity3 pdox = new PulseDatabaseEntity3(svcUri);
            
                try
                {
                    po.print("Querying server for whether this machine (ID:" + UniqueClientIdentifier + ") is already registered...", 1);                    
                    int recordCount = 0;
                    // Only the first match is used, because the loop breaks after one record.
                    // Duplicate registrations for the same identifier are not detected. The ID
                    // taken is whichever one the service returns first.
                    var query = from cm in pdox.ClientMachines where cm.UniqueClientIdentifier == this.UniqueClientIdentifier select cm;
                    try
                    {
                        foreach (ClientMachine curCM in query)
                        {
                            recordCount = recordCount + 1;
                            tempClientMachineID = curCM.ClientMachineID;
                            break;
                        }

                        //if 0 records found then the 'this client'isnt registered so
                        //add the client to the database and grab the new ClientMachineID
                        if (recordCount == 0)
                        {
                            po.print("This machine has not been registered with the server previously.  Registering...", 1);
                            // Registration sends the fields filled by initializeThisClientMachine.
                            // Without a successful initialization this throws instead of writing
                            // partial data to the server.
                            if (bthisMachineObjectInitialised == true)
                            {
                                // registerMachineWithServer also sets _ClientMachineID. Only the
                                // settings file is updated here.
                                registerMachineWithServer(out tempClientMachineID);

                                //save this registration id to the file
                                Properties.Settings.Default.ClientMachineID = tempClientMachineID;
                                Properties.Settings.Default.Save();
                            }
                            else
                            {
                                po.print("An illegal condition detected.  This machine is attempting to register with the server when machine initialization failed.  Exiting.", 1);
                                throw new Exception("An illegal condition detected.  This machine is attempting to register with the server when machine initialization failed.  Exiting.");
                            }
                        }
                        else
                        {
                            //set the clientmachine id from the registration
                            po.print("This machine has already been registered with the server, retrieving ID of registration.", 1);
                            //save this registration id to the file
                            Properties.Settings.Default.ClientMachineID = tempClientMachineID;
                            Properties.Settings.Default.Save();
                            this._ClientMachineID = tempClientMachineID;                            
                        }

                    }
                    catch (DataServiceQueryException)
                    {
                        throw;
                    }
                }
                catch(Exception e)
                {
                    CustomError.logError(8, "Error after instantiating client WCF objects for ClientCommands when querying ClientCommands.  Exception: " + e.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                    throw;
                }
            }
            catch(Exception inner)
            {
                // This also catches what the inner handler rethrows, so a query failure is logged
                // under both error 8 and error 7.
                CustomError.logError(7, "Could not create the client objects to call the WCF DataService to query ClientMachines. Exception: " + inner.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                throw;
            }
            
            return returnVal;
        }

        //This function registers this machine with the central server
        private bool registerMachineWithServer(out int machineIdInserted)
        {
            bool returnVal = true;            
            try
            {
                //create the PulseConsole database connected data entity object
                Uri svcUri = new Uri(Properties.Settings.Default.DataServiceURL);
                PulseDatabaseEntity3 pdox = new PulseDatabaseEntity3(svcUri);

                //create the data object with the info about the client machine which needs to be registered
                ClientMachine newClientMachine = new ClientMachine();
                newClientMachine.ClientMachineName = this._ClientMachineName;
                newClientMachine.OS = OS;                
                newClientMachine.MachineBitLevel = MachineBitLevel;
                newClientMachine.DateSOSClientInstalled = DateSOSClientInstalled;
                newClientMachine.MachineInstallationPath = this._MachineInstallationPath;
                newClientMachine.MachineLogsPath = MachineLogsPath;
                newClientMachine.SOSUALogsPath = this._SOSUALogsPath;
                newClientMachine.SOSClientVersionNumber = this._SOSClientVersionNumber;
                newClientMachine.CentralManagementEnabled = true;                
                newClientMachine.UniqueClientIdentifier = UniqueClientIdentifier;
                newClientMachine.DebugLevelEnabled = null;
                newClientMachine.PathToCacheFolder = null;
                newClientMachine.PathToTempFolder = null;
                newClientMachine.TimeZoneCode = this.TimeZoneCode;                                                
                
                //do the update
                pdox.AddToClientMachines(newClientMachine);                
                pdox.SaveChanges();
                
                //set return values
                machineIdInserted = newClientMachine.ClientMachineID;
                this._ClientMachineID = machineIdInserted;
                po.print("Registered this machine on server.  Server returned ID: " + this._ClientMachineID, 1);
            }
            catch (Exception ex)
            {
                po.print(ex.StackTrace,1);
                CustomError.logError(11, "11: Error occurred while saving a new ClientMachine object to the cloud. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logLocally);
                returnVal = false;
                throw;              
            }          
            return returnVal;
        }

        // wmi function to get the OS information
        private string getOSInfo(out int bitLevel)
        {
            po.print("Debug: starting getOsInfo()",2);

            //get the OS information
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");

            string tempOS = "";
            int tempBitLevel = 0;
            int bitLevelReturn = -1;
            //try WMI first (introduced with XP but also has nice methods)
            try
            {
                //try and query windows management instrumentation
                po.print("Debug: getOsInfo(): querying system using ManagementObject()",2);
                // Every instance is processed, so if more than one were returned, the last one
                // with a caption would win.
                foreach (ManagementObject info in searcher.Get())
                {
                    //get the OS version
                    object o = info.GetPropertyValue("Caption");
                    if (o != null)
                    {
                        //add the caption (gets all version info bar sp)
                        string temp = Regex.Replace(o.ToString(), "[^A-Za-z0-9 ]", "");

                        //get rid of undesired prefix chunks
                        if (temp.StartsWith("Microsoft"))
                        {
                            temp = temp.Substring(9);                            
                        }

                        //the windows bit
                        if (temp.Trim().StartsWith("Windows"))
                        {
                            temp = temp.Trim().Substring(7);
                        }

                        tempOS = temp.Trim();

                        //install the service pack
                        if (!string.IsNullOrEmpty(tempOS))
                        {
                            object sp = null;
                            try
                            {
                                sp = info.GetPropertyValue("ServicePackMajorVersion");
                                // "0" means no service pack. In that case, and when WMI throws,
                                // the suffix comes from Environment.OSVersion.ServicePack instead.
                                // For example, "7 Professional" becomes "7 Professional Service
                                // Pack 1".
                                if (sp != null && sp.ToString() != "0")
                                {
                                    tempOS = tempOS + " Service Pack " + sp.ToString();
                                }
                                else
                                {
                                    //this is a workaround as the sp are normalized relative to winxp
                                    //justification is that there is already legacy code populated in the prod db
                                    //so need to keep compatible with the db
                                    tempOS += getOSServicePackLegacy();
                                }
                            }
                            catch(Exception)
                            {
                                //fall back in case the ServicePackMajorVersion doesn't exist on a weird OS
                                //this is a workaround as the sp are normalized relative to winxp
                                //justification is that there is already legacy code populated in the prod db
                                tempOS += getOSServicePackLegacy();                                
                            }

                        }

                        //(c) in WMI its possible to also get x86 and x64 info acc to msdn                        
                        object tempArch = null;
                        try
                        {
                            tempArch = info.GetPropertyValue("OSArchitecture");
                            if (tempArch != null)
                            {
                                if (tempArch.ToString().Contains("64"))
                                {
                                    tempBitLevel = 64;
                                }
                                else
                                {
                                    tempBitLevel = 32;
                                }

                                bitLevelReturn = tempBitLevel;
                            }
                        }
                        catch (Exception)
                        {
                            //leave the code as is and dont set the bitLevelReturn which is used to setup this machines info...
                            //we want to keep code for the bitlevel below for the legacy call as to not break prod servers!
                        }
                        
                    }
                }
            } catch (Exception e) {
                //if failed then it was first attempt (likely success), so retry with legacy
                po.print("Debug: getOsInfo(): exception generated querying system using ManagementObject().  Exception details: " + e.ToString(), 2);
            }

            // The legacy name lookup runs only when WMI gave no usable caption, including when the
            // WMI query threw.
            if (tempOS == "")
            {
                //try legacy OS call as wmi didnt work          
                po.print("Debug: getOsInfo(): calling getOsLegacy()",2);                                              
                try
                {
                    tempOS = getOSLegacy();
                }
                catch(Exception e)
                {
                    po.print("Debug: getOsInfo(): exception generated while querying system using legacy call.  Details: " + e.ToString(), 2);
                }
            }            
           
            //(ii) get the bit level of the operating system
            po.print("Debug: getOsInfo(): querying the architecture",2);
            // tempBitLevel is still 0 only when WMI gave no OSArchitecture. The fallback fixes
            // only the "-bit" text of the returned string. The out value stays -1.
            if (tempBitLevel == 0)
            {
                //cos can be used to get arch info but turns out it is super slow so is a nono
                try
                {
                    //couldnot get OS architecture through WMI, trying getOsarchitectureLegacy()
                    po.print("Debug: getOsInfo(): couldnot get OS architecture through WMI, calling getOsOarchitectureLegacy()", 2);
                    tempBitLevel = getOSArchitectureLegacy();
                }
                catch(Exception e)
                {
                    po.print("Debug: getOsInfo(): an unhandled exception occurred in getosArchitectureLegacy().  Details: " + e.ToString(), 2);                    
                }
            }
            
            //return the datatypes now
            bitLevel = bitLevelReturn;

            po.print("Debug: getOsInfo() finsished.",2);
            // For example, "7 Professional Service Pack 1 64-bit". If every lookup fails, only the
            // bit part remains, e.g. " 32-bit".
            return tempOS + " " + tempBitLevel.ToString() + "-bit";
        }

        //an older way to get the operating system
        //(only used if our postxp method doesnt work)
        private string getOSLegacy()
        {
            //an older way to get the operating system
            po.print("Debug: getOsLegacy(): querying system using legacy call",2);
            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;        
            string tempOS = "";
            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                        case 0:
                        tempOS = "95";
                        break;
                        case 10:
                        if (vs.Revision.ToString() == "2222A")
                            tempOS = "98SE";
                        else
                            tempOS = "98";
                        break;
                    case 90:
                        tempOS = "Me";
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // Only NT major versions 3 to 6 are mapped. Any other version leaves the name
                // empty, and no service pack is appended. Within major 6, every minor version
                // other than 0 maps to "7".
                switch (vs.Major)
                {
                    case 3:
                        tempOS = "NT 3.51";
                        break;
                    case 4:
                        tempOS = "NT 4.0";
                        break;
                    case 5:                        
                        if (vs.Minor == 0)
                            tempOS = "2000";
                        else
                            tempOS = "XP";
                        break;
                    case 6:                        
                        if (vs.Minor == 0)
                            tempOS = "Vista";
                        else
                            tempOS = "7";
                        break;
                }
            }
            
            //append the service pack
            if (tempOS != "")
            {
                tempOS += getOSServicePackLegacy();
            }
            else
            {
                //(likely cause is that service pack cannot be grabbed)
                po.print("Debug: getOsLegacy(): failed to get system information querying system using legacy call", 2);
            }

            po.print("Debug: getOsLegacy(): finished querying system using legacy call", 2);
            return tempOS;
        }

        //correctly populates the service pack after determining os
        private string getOSServicePackLegacy()
        {
            //get service pack
            string sp = Environment.OSVersion.ServicePack;
            // The service pack is returned with a leading space so it can be appended directly, or
            // "" when there is none.
            if(sp != null && sp != "" && sp != " ")
                return " " + sp;

            return "";
        }


        //architecture legacy function to attempt a call to this method if call to nt failed
        private int getOSArchitectureLegacy()
        {
            string tempPArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // Any value not starting with "x86" (case-insensitive), such as "AMD64", counts as 64.
            // A missing variable counts as 32. The value comes from the process environment.
            if (!String.IsNullOrEmpty(tempPArch) && String.Compare(tempPArch, 0, "x86", 0, 3, true) != 0)
            {
                return 64;
            }
            else
            {
                return 32;
            }
        }

        //Function to build the machine id from the CPU id, the C: volume serial number and the machine name
        private string getMachineID()
        {
            po.print("Debug: strReturnCPUId(): Started.", 2);
            string strReturn;
            string strTemp;
            try
            {
                strReturn = String.Empty;
                po.print("Debug: strReturnCPUId(): getting CPU ID.", 2);
                ManagementClass cimobject = new ManagementClass("win32_processor");
                ManagementObjectCollection moc = cimobject.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    // strReturn is empty on the first pass, so this takes the first processor and
                    // stops.
                    if (strReturn == "")
                    {
                        strReturn = mo.Properties["processorID"].Value.ToString();
                        break;
                    }
                }
                
                po.print("Debug: strReturnCPUId(): getting HDD ID for C:\\.", 2);
                {
                    string deviceName = "c";
                    {
                        // This is a WMI object path selecting drive "c:". Volume serial numbers
                        // always come from C:, whatever drive SOS was found on.
                        var disk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + deviceName + @":""");
                        disk.Get();
                        strTemp = disk["VolumeSerialNumber"].ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception("Unhandled exception in getmachineID()", exc);
            }

            po.print("Debug: strReturnCPUId(): Started.", 2);
            // The result is the lookup key the server uses to find this machine (first processor
            // ID, C: volume serial, machine name, joined by underscores, e.g.
            // "ABC123_1A2B3C4D_PC01"). Changing any part or the format makes an already registered
            // machine look new, so a second record would be created.
            return strReturn + "_" + strTemp + "_" + Environment.MachineName;
        }

        //function to Find SOS on the machine
        private bool findLocalSOSInstallation(out string pathToSOS)
        {
            //setup
            bool boolReturn = true;
            string returnValue = "NOTFOUND";
            bool bSSTORAGEFOUND = false;
            string strDriveLetters = "cdefghijklmnopqrstuvwxyz";

            //log file!
            po.print("Searching for sstorage.exe - this may take several minutes...", 1);

            //find sstorage
            try
            {
                // Drives are tried in order from c to z, each under "program files" and then
                // "program files (x86)". The first hit wins. Drives a and b are never searched.
                foreach (char letter in strDriveLetters)
                {
                    //error handle at the root..
                    try
                    {
                        if (findAndReturnFile(letter + ":/program files/", "sstorage.exe", out returnValue) == true)
                        {
                            bSSTORAGEFOUND = true;
                            boolReturn = true;
                            break;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        //wasnt able to found, so dont do anything                        
                        //continue going with search
                    }

                    try
                    {
                        if (findAndReturnFile(letter + ":/program files (x86)/", "sstorage.exe", out returnValue) == true)
                        {
                            bSSTORAGEFOUND = true;
                            boolReturn = true;
                            break;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        //wasnt able to found
                    }
                }

                if (!bSSTORAGEFOUND)
                {
                    //didn't find sstorage!
                    bSSTORAGEFOUND = false;
                    boolReturn = false;                    
                }
            }            
            catch (Exception)
            {
                throw;
            }
           
            // On failure this is "" or "NOTFOUND". The caller throws in that case and never saves
            // it.
            pathToSOS = returnValue;
            return boolReturn;
        }

        //function to locate an exact file in the system
        private bool findAndReturnFile(string startDir, string fileName, out string PathToFile)
        {
            bool bReturn = false;
            bool bFileFound = false;
            string retLocation = "";
            po.print("Searching for files in: " + startDir,1);
            //first search the root folder                
            string[] file = Directory.GetFiles(startDir, fileName, SearchOption.TopDirectoryOnly);
            // The top folder is checked first, so a copy directly under it wins over any copy
            // deeper down.
            if (file.Length > 0)
            {
                retLocation = file[0];
                bReturn = true;
                bFileFound = true;
            }
            
            //if not in the top level search all dirs under the top level                
            if (!bFileFound)
            {
                // Exceptions from listing the start folder itself are not caught here. They reach
                // findLocalSOSInstallation.
                string[] folders = Directory.GetDirectories(startDir, "*", SearchOption.TopDirectoryOnly);
                foreach (string folder in folders)
                {
                    //dont try to search for sstorage its encrypted...with access error
                    if (!folder.Contains("System Volume Information"))
                    {
                        // An access error anywhere inside a top-level folder abandons that entire
                        // folder, because an AllDirectories search stops at the first error. The
                        // search then moves to the next folder.
                        try
                        {
                            //look in all files from this location untill end of u subdirs
                            file = Directory.GetFiles(folder, fileName, SearchOption.AllDirectories);
                            if (file.Length > 0)
                            {
                                retLocation = file[0];
                                bFileFound = true;
                                bReturn = true;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                //file not found at all
                if (!bFileFound)
                {
                    PathToFile = "";
                    bReturn = false;
                }
            }
            PathToFile = retLocation;
            return bReturn;
        }

        //function to return the date on which a directory was created
        private DateTime getDateCreatedOfInstallFolder()
        {
            DateTime returnValue;
            try
            {
                DirectoryInfo f = new DirectoryInfo(Properties.Settings.Default.PathToSOSInstallationFolder).Parent;
                returnValue = f.CreationTime;
                f = null;
            }
            catch (Exception ex)
            {
                CustomError.logError(9, "9: error accessing the SOS installation directory. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw;
            }
                        
            return returnValue;
        }
        
        //function to return the parent folder path of the '\logs' directory the same as a soscli behaviour
        private string getClientInstallationPath()
        {
            string ret;
            try
            {
                DirectoryInfo f = new DirectoryInfo(Properties.Settings.Default.PathToSOSInstallationFolder).Parent;
                ret = f.FullName;
                f = null;
            }
            catch (Exception ex)
            {
                CustomError.logError(9, "9: error accessing the SOS installation directory. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                throw;
            }
            return ret;
        }
        
        //Function to read the values from sstorage.exe.config file in the machine's clientMachineData>logs
        private string returnPathToProgramDataLogs(string installationPath)
        {
            string returnName = "";
            string returnValue = "";
            string temp="";
             try
             {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = installationPath + "/sstorage.exe.config";
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                ConfigurationSection section = config.GetSection("appsettings");
                // A missing key in sstorage.exe.config throws here. It is logged as error 10 and
                // rethrown, which fails initialization.
                returnValue = returnValue + "Application name is: " + config.AppSettings.Settings["ApplicationName"].Value;
                returnValue = returnValue + "Debug value is: " + config.AppSettings.Settings["Debug"].Value;
                returnValue = returnValue + "PathToLogs value is: " + config.AppSettings.Settings["PathToLogs"].Value;
                temp = config.AppSettings.Settings["ApplicationCaption"].Value;
                // PathToLogs may contain %ApplicationCaption% and %ALLUSERSPROFILE%. For example,
                // "%ALLUSERSPROFILE%\%ApplicationCaption%\logs" with caption "App" and
                // ALLUSERSPROFILE "C:\ProgramData" gives "C:\ProgramData\App\logs".
                returnName = config.AppSettings.Settings["PathToLogs"].Value;
                //replace strings from path          
                returnName = returnName.Replace("%ApplicationCaption%", temp);
                String tempAppData = new DirectoryInfo(Environment.GetEnvironmentVariable("ALLUSERSPROFILE")).FullName;
                returnName = returnName.Replace("%ALLUSERSPROFILE%", tempAppData);
             }
             catch (Exception)
             {
                 CustomError.logError(10, "Fatal error parsing the sstorage.exe.config file on the client", ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                 throw;
             }
            return returnName;
        }

        //get the version of sstorage.exe from the version file
        private string loadSstorageVersionNumber(string pathToSOS)
        {
            string returnValue="";
            
            try
            {
                // sstorage.exe is expected inside the installation folder. A lookup failure is
                // only logged locally, and the version stays "".
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(pathToSOS + "//sstorage.exe");
                returnValue = info.FileVersion;

            }
            catch (Exception)
            {
                CustomError.logError(11, "Silent error getting the version number of the SOS client installed.  Not fatal to application operation.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logLocally);
            }


            return returnValue;
        }
    }
}
