using System;
using System.Linq;

namespace PulseConsole.BusinessLayer
{
    /// <summary>
    /// PulseConsole.exe's start: one pass that reports this machine, its SOS users, their backup deployments and
    /// backup sessions to the Pulse servers and sends a pulse.  Every business class holds it as po.
    /// </summary>
    public class MainLogic
    {
        public LocalClientMachine _glcm;
        public SOSLibaryFascade _gsosapi;
        public Useraccounts _gua;
        public BackupDeployment _gbd;
        private bool bDebugSwitch;

        public MainLogic(bool bInDebugSwitch)
        {
            bDebugSwitch = bInDebugSwitch;
        }

        static void Main(string[] args)
        {
            // The switch is matched as a whole argument with ordinal, case-sensitive string
            // equality: only "debug2" turns on level 2 lines.
            MainLogic po = new MainLogic(args.Contains<String>("debug2"));
            Environment.ExitCode = po.runPass();
        }

        //level 1 lines always show, level 2 ("Debug: ...") lines only with the debug2 switch
        public void print(string s, int level)
        {
            if (level < 2 || bDebugSwitch)
            {
                Globals.p(s);
            }
        }

        //Runs one pass and logs it on the Pulse Management Server.  Returns the exit code: 0 when the pass ran through.
        public int runPass()
        {
            int iExitCode = 0;
            Globals.p("----------------------PULSE-CONSOLE-START------------------------");
            try
            {
                // The result is not used. The call is made for its side effect of setting
                // PulseEverRunOnMachine.
                PulseInit.isFirstRun();
                if (!PulseInit.getPulseKey())
                {
                    throw new Exception("67: No Pulse key.");
                }
                int iPulseServerID;
                // This also writes DataServiceURL into the settings, and every data service call
                // later in the pass reads it from there. It must run before any of them.
                PulseInit.getPulseServer(out iPulseServerID);
                if (iPulseServerID == -1)
                {
                    throw new Exception("66: No Pulse server for this Pulse key.");
                }
                print("PulseConsole.exe version: " + PulseInit.getPulseVersion(), 1);

                _glcm = new LocalClientMachine(this);
                _glcm.initializeThisClientMachine();
                _glcm.checkAndRegisterMachineWithServer();

                _gsosapi = new SOSLibaryFascade(this, _glcm.MachineInstallationPath);
                _gsosapi.initializeSOSAPIConnection(_glcm);

                // _gua and _gbd are replaced for each user. PulseEvents and LocalEvent read them
                // through po, so they must be set before PulseEvents is created for that user.
                foreach (string sUsername in _gsosapi.getUsersStringCollection())
                {
                    _gua = new Useraccounts(this, sUsername);
                    int iUserID;
                    Boolean bAccountOnServer;
                    _gua.isAccountOnServer(sUsername, out iUserID, out bAccountOnServer);
                    if (!bAccountOnServer)
                    {
                        _gua.registerAccountWithServer(sUsername, out iUserID);
                    }

                    _gbd = new BackupDeployment(this, _gua, _glcm);
                    int iCBDID;
                    _gbd.findAndOrRegisterBackupDeployment(out iCBDID);

                    new PulseEvents(this).checkForLocalEvents();
                }

                Boolean bCommandsPending;
                new Pulse(this).sendPulse(out bCommandsPending);
            }
            catch (Exception ex)
            {
                // An exception from any step ends the whole pass. Remaining users are skipped and
                // no pulse is sent.
                Globals.p("Fatal error, the pass stopped.  Exception: " + ex.ToString());
                iExitCode = 1;
            }
            Globals.p("Exit code: " + iExitCode);
            // Reached on both paths, so the management server gets the exit code of failed passes
            // too.
            Globals.logToPulseManagementServer(iExitCode);
            Globals.p("----------------------PULSE-CONSOLE-END------------------------");
            return iExitCode;
        }
    }
}
