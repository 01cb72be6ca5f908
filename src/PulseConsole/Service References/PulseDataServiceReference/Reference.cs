// Client of the Pulse data service (WCF Data Services), written in the form of a generated service reference,
// with the members that PulseConsole calls.
namespace PulseConsole.PulseDataServiceReference
{
    public partial class PulseDatabaseEntity3 : global::System.Data.Services.Client.DataServiceContext
    {
        /// <summary>
        /// The caller builds serviceRoot from Settings.Default.DataServiceURL, which is empty by
        /// default. new Uri("") throws before this constructor runs, and in
        /// LocalEvent.logEventOnServer that lands in its catch, which logs error 55 and returns
        /// false.
        /// </summary>
        public PulseDatabaseEntity3(global::System.Uri serviceRoot) : base(serviceRoot)
        {
            // With IgnoreMissingProperties set, properties in a server entry that these classes
            // don't declare are skipped instead of raising an error while reading.
            this.IgnoreMissingProperties = true;
        }

        public global::System.Data.Services.Client.DataServiceQuery<ClientMachine> ClientMachines
        {
            get { return base.CreateQuery<ClientMachine>("ClientMachines"); }
        }

        public global::System.Data.Services.Client.DataServiceQuery<UserAccount> UserAccounts
        {
            get { return base.CreateQuery<UserAccount>("UserAccounts"); }
        }

        public global::System.Data.Services.Client.DataServiceQuery<ClientBackupDeployment> ClientBackupDeployments
        {
            get { return base.CreateQuery<ClientBackupDeployment>("ClientBackupDeployments"); }
        }

        /// <summary>
        /// Inside PulseConsole.BusinessLayer the name EventType means that namespace's enum, not
        /// this class, even in files that import this namespace, as LocalEvent.cs does. Naming this
        /// class there needs its full name.
        /// </summary>
        public global::System.Data.Services.Client.DataServiceQuery<EventType> EventTypes
        {
            get { return base.CreateQuery<EventType>("EventTypes"); }
        }

        public void AddToClientMachines(ClientMachine clientMachine)
        {
            base.AddObject("ClientMachines", clientMachine);
        }

        public void AddToUserAccounts(UserAccount userAccount)
        {
            base.AddObject("UserAccounts", userAccount);
        }

        public void AddToClientBackupDeployments(ClientBackupDeployment clientBackupDeployment)
        {
            base.AddObject("ClientBackupDeployments", clientBackupDeployment);
        }

        /// <summary>
        /// AddObject only marks the Event as added. logEventOnServer then calls SaveChanges, which
        /// posts it, and reads anEvent.EventID afterwards, so it relies on the save writing the
        /// server's key back into this object.
        /// </summary>
        public void AddToEvents(Event @event)
        {
            base.AddObject("Events", @event);
        }

        public void AddToUserMachineBackupSessions(UserMachineBackupSession userMachineBackupSession)
        {
            base.AddObject("UserMachineBackupSessions", userMachineBackupSession);
        }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("ClientMachineID")]
    public partial class ClientMachine
    {
        public int ClientMachineID { get; set; }
        public string ClientMachineName { get; set; }
        public string OS { get; set; }
        public global::System.Nullable<int> MachineBitLevel { get; set; }
        public global::System.Nullable<global::System.DateTime> DateSOSClientInstalled { get; set; }
        public string MachineInstallationPath { get; set; }
        public string MachineLogsPath { get; set; }
        public string SOSUALogsPath { get; set; }
        public string SOSClientVersionNumber { get; set; }
        public global::System.Nullable<bool> CentralManagementEnabled { get; set; }
        public string UniqueClientIdentifier { get; set; }
        public global::System.Nullable<int> DebugLevelEnabled { get; set; }
        public string PathToCacheFolder { get; set; }
        public string PathToTempFolder { get; set; }
        public string TimeZoneCode { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("UseraccountID")]
    public partial class UserAccount
    {
        public int UseraccountID { get; set; }
        public string vusername { get; set; }
        public string Entity { get; set; }
        public string CTC { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("ClientBackupDeploymentID")]
    public partial class ClientBackupDeployment
    {
        public int ClientBackupDeploymentID { get; set; }
        public string Name { get; set; }
        public int UserAccountID { get; set; }
        public int ClientMachineID { get; set; }
        public global::System.Nullable<global::System.DateTime> DateClientBackupSetRegistered { get; set; }
        public global::System.Nullable<int> BackupConfigurationPolicyID { get; set; }
        public string ClientFileAndFolderSelection { get; set; }
        public global::System.Nullable<global::System.DateTime> ClientBackupScheduledTime { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("EventID")]
    public partial class Event
    {
        /// <summary>
        /// EventID stays 0 until SaveChanges fills it from the server's reply. logEventOnServer
        /// treats serverSideEventID &lt;= 0 as not yet added, so a 0 left here would make it add
        /// the row again on the next try.
        /// </summary>
        public int EventID { get; set; }
        /// <summary>
        /// This and UseraccountID are nullable in the service, but logEventOnServer always sets
        /// both, from po._gbd.ClientBackupDeploymentID and po._gua.idOnServer.
        /// </summary>
        public global::System.Nullable<int> ClientBackupDeploymentID { get; set; }
        public string Detail { get; set; }
        public int EventTypeId { get; set; }
        /// <summary>
        /// Time is not nullable, so it is always sent. logEventOnServer fills it from the local
        /// event's eventTime, the moment recorded on the client, not the time of the save.
        /// </summary>
        public global::System.DateTime Time { get; set; }
        public global::System.Nullable<int> UseraccountID { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("EventTypeID")]
    public partial class EventType
    {
        public int EventTypeID { get; set; }
        public int EventTypeStaticId { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("UserMachineBackupSessionID")]
    public partial class UserMachineBackupSession
    {
        public int UserMachineBackupSessionID { get; set; }
        /// <summary>
        /// A backup session's EventID is a required int. LocalEvent.logEventOnServer passes the ID
        /// of the Events row it added, or kept from an earlier run, to logBackupSessionOnServer.
        /// </summary>
        public int EventID { get; set; }
        public int UserAccountID { get; set; }
        public int ClientMachineID { get; set; }
        public global::System.DateTime DateStarted { get; set; }
        public global::System.Nullable<global::System.DateTime> DateFinished { get; set; }
        public string SOSUALog { get; set; }
        /// <summary>
        /// Properties of type byte[] travel as base64 text in the service payload, so a log or zip
        /// grows by about a third on the wire: for example, 2048 KB becomes about 2731 KB.
        /// </summary>
        public byte[] SOSUALogBinary { get; set; }
        public global::System.Nullable<int> NumberOfErrors { get; set; }
        public global::System.Nullable<int> NumberOfFilesUnchanged { get; set; }
        public global::System.Nullable<int> NumberOfFiles { get; set; }
        public byte[] ProtectTableZippedBinary { get; set; }
    }
}
