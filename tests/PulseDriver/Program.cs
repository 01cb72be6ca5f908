// Test driver: runs PulseConsole's pass through MainLogic as PulseConsole.exe does, then, by its argument, the public calls
// on that pass's objects for the backup set and schedule on the SOS client (backupset) or the policy events (policyevents),
// printing what they give, or lists the files that the pass still holds open (openfiles: ls -l of /proc/self/fd).
// It lies in PulseConsole's install folder, where the pass looks for pulsekey.txt beside the entry assembly.
using System;
using System.Collections.Specialized;
using System.Linq;
using PulseConsole.BusinessLayer;

static class Program
{
    /// <summary>
    /// A null list prints as an empty string, the same as an empty list.
    /// </summary>
    static string list(StringCollection sc)
    {
        return sc == null ? "" : string.Join(";", sc.Cast<string>());
    }

    static int Main(string[] args)
    {
        MainLogic po = new MainLogic(false);
        // The pass runs before the argument is read. Main always returns this exit code, whatever
        // the branch below prints.
        int iExitCode = po.runPass();
        string sUser = po._gua.vusername;
        // Exactly one argument is expected. With none, args[0] throws after the pass has already
        // run.
        if (args[0] == "openfiles")
        {
            // /proc/<pid>/fd lists this process's open descriptors, so this branch works only on
            // Linux. WaitForExit makes the listing print before Main returns.
            System.Diagnostics.Process.Start("ls", "-l /proc/" + System.Diagnostics.Process.GetCurrentProcess().Id + "/fd").WaitForExit();
        }
        else if (args[0] == "backupset")
        {
            SOSLibaryFascade sos = po._gsosapi;
            // This adds one file and two folders, with the folders written in both separator
            // styles. The next line prints what the set then holds.
            sos.addToBackupSet(new StringCollection { "c:/Users/" + sUser + "/notes.txt" }, new StringCollection { "c:\\inetpub", "c:/Users/" + sUser + "/Documents" }, sUser);
            Console.WriteLine("Folders: " + list(sos.getFoldersFromBackup(sUser)) + " Files: " + list(sos.getFilesFromBackup(sUser)));
            sos.removeAllFromBackupSetUsingLateBoundAPI_DOESNTWORK(sUser);
            Console.WriteLine("Folders after remove: " + list(sos.getFoldersFromBackup(sUser)));
            // A fixed date keeps the printed trigger and start time the same from run to run.
            sos.createDailyScheduledTask(sUser, new DateTime(2026, 12, 10, 10, 30, 0));
            Console.WriteLine("Task name: " + sos.getScheduledTaskNameFromSOSAPI(sUser));
            Console.WriteLine("Task: " + po._gua.getScheduledTask().hcTaskText["Trigger"] + " " + po._gua.getScheduledTask().hcTaskText["StartTime"]);
            // The exception is caught and printed so the driver still returns the pass's exit
            // code.
            try { sos.removeAllFromBackupSetUsingDB(sUser); }
            catch (Exception e) { Console.WriteLine("removeAllFromBackupSetUsingDB: " + e.Message); }
        }
        else if (args[0] == "policyevents")
        {
            PulseEvents pe = new PulseEvents(po);
            pe.logEvent_succesfullyAppliedBackupPolicy();
            pe.logEvent_errorApplyingBackupPolicy("disk full");
            pe.logEvent_warningApplyingBackupPolicy(new StringCollection { "folder missing" });
        }
        return iExitCode;
    }
}
