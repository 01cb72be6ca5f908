using System;
using System.Collections;

namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// A user's scheduled backup task, as the properties of the SOS client's saved task.
    /// </summary>
    [Serializable()]
    public class ScheduledTask
    {
        public Hashtable hcTaskText;

        /// <summary>
        /// Keeps the caller's Hashtable itself, not a copy, so later changes to it show here.
        /// </summary>
        public void setScheduledTaskText(Hashtable hcInTaskText)
        {
            hcTaskText = hcInTaskText;
        }
    }
}
