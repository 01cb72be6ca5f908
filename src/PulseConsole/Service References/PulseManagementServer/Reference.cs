// Client of the Pulse Management Server's WCF Data Service, written in the form of a generated service reference,
// with the members that PulseConsole calls.
namespace PulseConsole.PulseManagementServer
{
    public partial class PulseManagementServerEntities : global::System.Data.Services.Client.DataServiceContext
    {
        /// <summary>
        /// IgnoreMissingProperties lets entries from the server carry properties not declared below
        /// without failing the read.
        /// </summary>
        public PulseManagementServerEntities(global::System.Uri serviceRoot) : base(serviceRoot)
        {
            this.IgnoreMissingProperties = true;
        }

        public global::System.Data.Services.Client.DataServiceQuery<PulseServer> PulseServers
        {
            get { return base.CreateQuery<PulseServer>("PulseServers"); }
        }

        /// <summary>
        /// The row is only queued here. It is sent by SaveChanges on this same context, not by any
        /// other context.
        /// </summary>
        public void AddToPulseConsoleEXELogs(PulseConsoleEXELog pulseConsoleEXELog)
        {
            base.AddObject("PulseConsoleEXELogs", pulseConsoleEXELog);
        }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("PulseServerID")]
    public partial class PulseServer
    {
        public int PulseServerID { get; set; }
        public string PulseServerKey { get; set; }
        /// <summary>
        /// These URLs are read from the server row. The client keeps MainPulseWebservicesURL and
        /// DataServiceURL in its user settings, and both are empty until set.
        /// </summary>
        public string MainPulseWebservicesURL { get; set; }
        public string MainPulseWCFServicesURL { get; set; }
    }

    [global::System.Data.Services.Common.DataServiceKeyAttribute("PulseConsoleEXELogID")]
    public partial class PulseConsoleEXELog
    {
        public int PulseConsoleEXELogID { get; set; }
        public string PulseLogText { get; set; }
        public string MachineID { get; set; }
        public global::System.DateTime DateCreated { get; set; }
        public int PulseServerID { get; set; }
        /// <summary>
        /// PulseConsoleExitCode is nullable. runPass produces 0 when the pass ran through and 1
        /// after a fatal error.
        /// </summary>
        public global::System.Nullable<int> PulseConsoleExitCode { get; set; }
    }
}
