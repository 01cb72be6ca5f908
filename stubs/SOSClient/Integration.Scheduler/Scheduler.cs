// STAND-IN for the SOS Online Backup client's Integration.Scheduler.dll: loads a task that soslibrary.dll's
// TaskService saved in tasks/<task name>.task of the SOS folder.
using System.IO;

namespace SosOnlineBackup.Integration.Scheduler
{
    public class Scheduler
    {
        public Task LoadTask(string sTaskName)
        {
            string sPath = Path.Combine(Path.GetDirectoryName(typeof(Scheduler).Assembly.Location), "tasks/" + sTaskName + ".task");
            if (sTaskName == "" || !File.Exists(sPath)) return null;
            string[] lines = File.ReadAllLines(sPath);
            return new Task { Name = sTaskName, UserName = lines[0], Trigger = lines[1], StartTime = lines[2] };
        }
    }

    public class Task
    {
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Trigger { get; set; }
        public string StartTime { get; set; }

        public override string ToString() { return Name + ": " + Trigger + " at " + StartTime + " for " + UserName; }
    }
}
