// Client of the Pulse Management Server's WCF Data Service, written in the form of a generated service reference,
// with the members that PulseUtilities calls.
namespace PulseClientUtilities.PulseManagementServer
{
    public partial class PulseManagementServerEntities : global::System.Data.Services.Client.DataServiceContext
    {
        /// <summary>
        /// IgnoreMissingProperties lets server entries hold properties not declared below; they are
        /// skipped instead of failing the read.
        /// </summary>
        public PulseManagementServerEntities(global::System.Uri serviceRoot) : base(serviceRoot)
        {
            this.IgnoreMissingProperties = true;
        }

        public global::System.Data.Services.Client.DataServiceQuery<PulseConsoleUpgrade> PulseConsoleUpgrades
        {
            get { return base.CreateQuery<PulseConsoleUpgrade>("PulseConsoleUpgrades"); }
        }

        public global::System.Data.Services.Client.DataServiceQuery<PulseServer> PulseServers
        {
            get { return base.CreateQuery<PulseServer>("PulseServers"); }
        }

        /// <summary>
        /// AddObject only queues the row; it reaches the server when SaveChanges runs on this same
        /// context.
        /// </summary>
        public void AddToPulseConsoleUpgradesLogs(PulseConsoleUpgradesLog pulseConsoleUpgradesLog)
        {
            base.AddObject("PulseConsoleUpgradesLogs", pulseConsoleUpgradesLog);
        }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("PulseConsoleUpgradesID")]
    public partial class PulseConsoleUpgrade
    {
        public int PulseConsoleUpgradesID { get; set; }
        public string PulseConsoleVersion { get; set; }
        public bool LatestVersion { get; set; }
        public string UrlToDownload { get; set; }
        /// <summary>
        /// ByteCount is an int, while FileInfo.Length, which MD5hash.hashFiles prints for each
        /// file, is a long, so only sizes up to 2,147,483,647 bytes fit here.
        /// </summary>
        public int ByteCount { get; set; }
        /// <summary>
        /// MD5hash.hashFile gives 32 lower case hex characters, or "" for a file it can't read, so
        /// a text comparison with this value matches only if the value is stored the same way.
        /// </summary>
        public string MD5 { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("PulseConsoleUpgradesLogID")]
    public partial class PulseConsoleUpgradesLog
    {
        public int PulseConsoleUpgradesLogID { get; set; }
        /// <summary>
        /// This is text here, unlike the int ClientMachineID in PulseConsole's settings, so that
        /// number must be turned into a string before it is stored.
        /// </summary>
        public string ClientMachineID { get; set; }
        public int PulseConsoleUpgradesID { get; set; }
        public int PulseServerID { get; set; }
        public string PulseVersionPriorToUpgrade { get; set; }
        public string PulseUpgradeLogOutput { get; set; }
        public bool UpgradeSuccessful { get; set; }
        public global::System.DateTime UpgradeDate { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("PulseServerID")]
    public partial class PulseServer
    {
        public int PulseServerID { get; set; }
        public string PulseServerKey { get; set; }
    }
}
