using System;
using System.Linq;
using PulseConsole.PulseDataServiceReference;

namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// Links this user account and machine to one ClientBackupDeployment record on the server,
    /// registering it when none exists.
    /// </summary>
    public class BackupDeployment
    {
        
        MainLogic po;
        public int ClientBackupDeploymentID;
        public string Name;
        public Useraccounts myuseraccount;
        public LocalClientMachine mymachine;
        public int BackupPolicyID;

        public BackupDeployment(MainLogic parentObject, Useraccounts myu, LocalClientMachine mylcm)
        {
            this.po = parentObject;
            myuseraccount = myu;
            mymachine = mylcm;
            // -1 means no backup policy. It stays -1 when the record's policy is null or the
            // record is newly registered.
            BackupPolicyID = -1;       
        }

        //this function takes var from the existing cbd on the server
        public bool findAndOrRegisterBackupDeployment(out int CBDID)
        {
            int recordCount = 0;
            int localCBDID = -1;
            bool boolReturn = true;
            // Nullable because the server field BackupConfigurationPolicyID may be null.
            int? localBPID = -1;
            
            //do a query on the server ot see if this deployment has been registered on it
            try
            {
                Uri svcUri = new Uri(Properties.Settings.Default.DataServiceURL);
                PulseDatabaseEntity3 pdox = new PulseDatabaseEntity3(svcUri);

                // Create the query for ClientBackupDeployments.
                var query = from cbd
                            in pdox.ClientBackupDeployments
                            where cbd.UserAccountID == myuseraccount.idOnServer && cbd.ClientMachineID == mymachine.ClientMachineID
                            select cbd;

                //determine if any CBD found on server
                foreach (ClientBackupDeployment queryRecord in query)
                {
                    recordCount = recordCount +1;
                    localCBDID = queryRecord.ClientBackupDeploymentID;
                    localBPID = queryRecord.BackupConfigurationPolicyID;
                    // When several deployments match, the first one the server returns is used.
                    break; //important - only looking for 1 record, so exit on 1st                                                
                }
                
                //if 0 records found then this CBD isnt registered so
                //add it to the database and grab the new ClientBackupDeploymentID
                if (recordCount == 0)
                {                    
                    po.print("This ClientBackupDeployment has not been registered with the pulse server previously.",1);
                    // Its result is ignored because it throws on failure. That error is logged as
                    // 14 there and again as 15 here.
                    registerClientBackupDeployment(out CBDID);                                        
                }
                else
                {
                    //set the CBD id from the registration
                    po.print("ClientBackupDeployment found on the Pulse server.  Getting data...", 1);                   
                    this.ClientBackupDeploymentID = localCBDID;
                    CBDID = this.ClientBackupDeploymentID;
                
                    if (localBPID != null)
                    {
                        this.BackupPolicyID = localBPID.Value;
                    }
                    
                }
            }
            catch (Exception err)
            {
                CustomError.logError(15, "15: Error occurred while attempting to check if this ClientBackupDeployment (CBD) is already registered with the Pulse server. Exception: " + err.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                boolReturn = false;
                throw;
            }

            return boolReturn;
        }

        private bool registerClientBackupDeployment(out int CBDIDInserted)
        {
            bool boolReturn = true;
            int tempCBDID;
            try
            {
                //create the PulseConsole database connected data entity object
                Uri svcUri = new Uri(Properties.Settings.Default.DataServiceURL);
                PulseDatabaseEntity3 pdox = new PulseDatabaseEntity3(svcUri);

                //create the data object with the info about the backup deployment which needs to be registered
                ClientBackupDeployment newCBD = new ClientBackupDeployment();                
                // For example, "[user1].[machine1]".
                newCBD.Name = "[" + myuseraccount.vusername + "].[" + mymachine.ClientMachineName + "]";
                newCBD.UserAccountID = myuseraccount.idOnServer;
                newCBD.ClientMachineID = mymachine.ClientMachineID;
                newCBD.DateClientBackupSetRegistered = DateTime.UtcNow;
                // Registered without a policy, so BackupPolicyID stays -1.
                newCBD.BackupConfigurationPolicyID = null;
                // Empty selection markers until files or folders are chosen.
                newCBD.ClientFileAndFolderSelection = "[FOLDERS][FILES]";
                newCBD.ClientBackupScheduledTime = DateTime.UtcNow; 

                //do the update
                pdox.AddToClientBackupDeployments(newCBD);
                pdox.SaveChanges();

                //set return values
                tempCBDID = newCBD.ClientBackupDeploymentID;
                this.ClientBackupDeploymentID = tempCBDID;
            }
            catch (Exception ex)
            {
                CustomError.logError(14, "14: Error occurred while attempting to register this ClientBackupDeployment (CBD) with the Pulse server. Exception: " + ex.ToString(), ErrorSeverity.HighSeverity, ErrorLogLocation.logOnServer);
                boolReturn = false;
                throw;
            }            
            
            // Reached only on success, because the catch rethrows; tempCBDID is always assigned by
            // then.
            CBDIDInserted = tempCBDID;
            return boolReturn;
        }
    }
}
