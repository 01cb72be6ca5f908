// STAND-IN for the SOS Online Backup client's sstorage.exe, a host program that can't be had here.
// PulseConsole only finds it, reads its file version (4.8) and its sstorage.exe.config; it does no backup.
namespace SosOnlineBackup
{
    static class Program
    {
        static void Main()
        {
            System.Console.WriteLine("SOS Online Backup client stand-in: no backup is run here.");
        }
    }
}
