// STAND-IN for the SOS Online Backup client's common.dll: the database path that SetDb sets (client versions before 4.8).
namespace SosOnlineBackup.Common
{
    public static class DBManager
    {
        public static string DbPath { get; private set; }

        public static void SetDb(string sPathToDb)
        {
            DbPath = sPathToDb;
        }
    }
}
