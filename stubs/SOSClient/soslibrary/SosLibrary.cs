// STAND-IN for the SOS Online Backup client's soslibrary.dll, with the calls PulseConsole makes.
// Its users, protect lists and saved tasks are plain text files in its own folder (users.txt, <user>.folders,
// <user>.files, tasks/<task name>.task), so that what one call writes the next reads back.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace SOSLibrary
{
    static class Store
    {
        public static string Path(string sName)
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Store).Assembly.Location), sName);
        }

        public static StringCollection Read(string sName)
        {
            StringCollection sc = new StringCollection();
            if (File.Exists(Path(sName))) sc.AddRange(File.ReadAllLines(Path(sName)).Where(l => l.Trim() != "").ToArray());
            return sc;
        }

        public static void Write(string sName, StringCollection sc)
        {
            File.WriteAllLines(Path(sName), sc.Cast<string>());
        }
    }

    public static class Account
    {
        public static StringCollection GetUserNames()
        {
            return Store.Read("users.txt");
        }
    }
}

namespace SOSLibrary.SosClasses
{
    public static class ProtectListsService
    {
        public static StringCollection GetProtectFolders(string sUsername) { return Store.Read(sUsername + ".folders"); }

        public static StringCollection GetProtectFiles(string sUsername) { return Store.Read(sUsername + ".files"); }

        public static void AddToProtectLists(string sUsername, StringCollection files, StringCollection folders)
        {
            change(sUsername + ".files", files, true);
            change(sUsername + ".folders", folders, true);
        }

        public static void RemoveFromProtectLists(string sUsername, StringCollection files, StringCollection folders)
        {
            change(sUsername + ".files", files, false);
            change(sUsername + ".folders", folders, false);
        }

        static void change(string sList, StringCollection paths, bool bAdd)
        {
            StringCollection sc = Store.Read(sList);
            foreach (string s in paths)
            {
                if (bAdd && !sc.Contains(s)) sc.Add(s);
                if (!bAdd) sc.Remove(s);
            }
            Store.Write(sList, sc);
        }
    }
}

namespace SOSLibrary.TaskSheduler
{
    public class TaskTimeDaily
    {
        public DateTime Time { get; private set; }
        public string Format { get; private set; }

        public TaskTimeDaily(DateTime time, string sFormat)
        {
            Time = time;
            Format = sFormat;
        }
    }

    public static class TaskService
    {
        // The SOSUA's scheduled task of a user: its name, null when none is saved.
        public static string GetSOSUATaskName(string sUsername)
        {
            string sName = "SOSUA_" + sUsername;
            return File.Exists(Store.Path("tasks/" + sName + ".task")) ? sName : null;
        }

        public static bool SaveTaskSOSUA(string sUsername, TaskTimeDaily task, object settings)
        {
            Directory.CreateDirectory(Store.Path("tasks"));
            File.WriteAllLines(Store.Path("tasks/SOSUA_" + sUsername + ".task"), new[] { sUsername, "Daily", task.Time.ToString(task.Format) });
            return true;
        }
    }
}
