using System;
using PulseConsole.PulseDataServiceReference;

namespace PulseConsole.BusinessLayer
{
    //The number of each event type is the EventTypeStaticId of its EventTypes row on the Pulse server.
    public enum EventType
    {
        BackupRanThatPulseCannotAnalyze = 1,
        ServerPolicyAppliedToClient = 2,
        ErrorApplyingServerPolicyToClient = 3
    }

    /// <summary>
    /// Serializable because these events live in the LocalEventManager that PulseEvents writes and
    /// reads back with BinaryFormatter. Renaming or retyping these public fields can stop queue
    /// files already on disk from loading.
    /// </summary>
    [Serializable()]
    public class LocalEvent
    {
        public String eventName;
        public String eventDescription;
        public EventType type;
        public Boolean savedOnServer;
        public int serverSideEventID;
        public DateTime eventTime;

        /// <summary>
        /// Adds the Events row of this event on the server (and its backup session for a backup event) and marks it saved.
        /// Returns false when that fails, so that the event is tried again on the next run; an Events row already added
        /// (its ID is kept in the local event queue) is not added again.
        /// </summary>
        public bool logEventOnServer(MainLogic po, LocalEventManager lemo)
        {
            try
            {
                // A positive ID means the Events row was already added on an earlier try, so a
                // retry goes straight to the backup session step.
                if (serverSideEventID <= 0)
                {
                    Uri oDataServiceLocationUri = new Uri(PulseConsole.Properties.Settings.Default.DataServiceURL);
                    PulseDatabaseEntity3 ctx = new PulseDatabaseEntity3(oDataServiceLocationUri);

                    Event anEvent = new Event();
                    anEvent.ClientBackupDeploymentID = po._gbd.ClientBackupDeploymentID;
                    anEvent.UseraccountID = po._gua.idOnServer;
                    anEvent.EventTypeId = PulseEvents.lookupEventTypeID(type, po);
                    anEvent.Time = eventTime;
                    anEvent.Detail = eventDescription;
                    ctx.AddToEvents(anEvent);
                    ctx.SaveChanges();
                    serverSideEventID = anEvent.EventID;
                    // The queue is saved as soon as the ID is known. If the backup session step
                    // below throws, the next run then sees the ID and does not add a second Events
                    // row.
                    lemo.saveLocalEventManager();
                }

                if (this is LocalEvent_Backup)
                {
                    ((LocalEvent_Backup)this).logBackupSessionOnServer(po, serverSideEventID, lemo);
                }
                // Set only after both steps succeed; any exception leaves it false.
                savedOnServer = true;
                po.print("Logged event <" + eventName + "> on the server as event " + serverSideEventID, 1);
            }
            catch (Exception ex)
            {
                CustomError.logError(55, "55: Error logging the local event <" + eventName + "> on the server.  Exception: " + ex.ToString(), ErrorSeverity.MediumSeverity, ErrorLogLocation.logOnServer);
                return false;
            }
            return true;
        }
    }
}
