/*
 * Command-line entry point: it reads switches from the arguments, then prints help, hashes files
 * or runs the console update, and finally sets the process exit code from the update result.
 */
using System;
using System.Linq;
using PulseClientUtilities.BusinessLayer;

namespace PulseClientUtilities
{
    class Program
    {
        static void Main(string[] args)
        {
            String sNewline = System.Environment.NewLine;
            Boolean bContinue = true;
            Int32 iResultCode = 0;
            
            Console.WriteLine("----------------------PULSE-UTILITIES-START------------------------" + sNewline);
            

            Boolean bDebugSwitch = args.Contains<String>("debug2");

            // Help also appears when no arguments are given, and it waits for Enter, so a run
            // without arguments blocks here.
            if (args.Contains<String>("help") || args.Length == 0)
            {
                Console.WriteLine("PulseUtilities.exe HELP: " + sNewline +
                                    "Operations: 'checkupdates', 'hashfiles'" + sNewline +
                                    "Other switches: 'help', 'debug2'." + sNewline + sNewline +
                                    "Only one operation can be specified." + sNewline + "Press return key to continue...");
                Console.ReadLine();
            }

            // Each operation switch is checked independently, so passing both runs hashing first
            // and then the update.
            if (args.Contains<String>("hashfiles"))
            {
                String sResult = MD5hash.hashFiles();
                Console.WriteLine(sResult);
            }

            if (args.Contains<String>("checkupdates"))
            {
                bContinue = UpdatePulse.UpdatePulseConsole(out iResultCode);
                // True from the updater maps to exit code 0; false keeps the updater's code, for
                // example 11 when the console is running.
                if (bContinue)
                {
                    iResultCode = 0;
                }
            }

            Globals.p("Return code: " + iResultCode);

            Console.WriteLine("----------------------PULSE-UTILITIES-END------------------------" + sNewline);
            // The exit code is 0 unless checkupdates failed, which lets a calling script branch on
            // the update's result code.
            Environment.ExitCode = iResultCode;
        }
    }
}
