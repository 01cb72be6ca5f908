/*
 * Checks what the first pass of PulseConsole.exe does in a fresh work folder. FirstPass seeds the
 * server data with one pending applyPolicy command, runs the pass once through Run.Pass, and keeps
 * the exit code and output. Through IClassFixture, one FirstPass is shared by all tests of
 * PulseConsoleTests, and the tests only read from it: its output, the user.config saved under the
 * work folder's home, and the rows in data.xml. The checks cover saved settings, registration of
 * the machine, users and deployments, SOSUA logs turned into events and sessions, the pulse and
 * the run log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PulseTests
{
    // A first pass of PulseConsole.exe in a fresh work folder, with one command pending for machine 1 on the server.
    public class FirstPass
    {
        /// <summary>
        /// Work is a new temp folder, and Install and Sos are paths inside it that the start script
        /// lays out on its first run.
        /// </summary>
        public readonly string Work, Output, Install, Sos;
        public readonly int ExitCode;

        public FirstPass()
        {
            Work = Run.NewDir();
            Install = Path.Combine(Work, "install");
            // The Windows-style name is not a rooted path on Linux, so Path.Combine keeps it as a
            // folder path under Work.
            Sos = Path.Combine(Work, "c:/program files/SOS Online Backup");
            // The server data is seeded before the pass so that the pulse finds one command
            // pending for machine 1.
            Server.Seed(Work, ("ClientCommands", Run.Row("ClientCommandID", 1, "ClientMachineID", 1, "Command", "applyPolicy")));
            // The pass runs once in the constructor, and its exit code and output are kept for the
            // tests to read later.
            ExitCode = Run.Pass(Work, out Output);
        }

        public List<Dictionary<string, string>> Rows(string sSet)
        {
            return Server.Rows(Path.Combine(Work, "data.xml"), sSet);
        }

        // A user setting that PulseConsole saved in its HOME.
        public string Setting(string sName)
        {
            // Exactly one user.config must exist anywhere under the work folder's home, or Single
            // throws.
            string sFile = Directory.GetFiles(Path.Combine(Work, "home"), "user.config", SearchOption.AllDirectories).Single();
            return XDocument.Load(sFile).Descendants("setting").Single(s => (string)s.Attribute("name") == sName).Element("value").Value;
        }

        public static string MachineID()
        {
            // The ID is /etc/machine-id, uppercased, split as its first 16 characters, an
            // underscore, the next 8 and another underscore, followed by the machine name. For
            // example, an ID starting 0123456789abcdef01234567 gives 0123456789ABCDEF_01234567_
            // and then the host name. The code throws if the file holds fewer than 24 characters.
            string sId = File.ReadAllText("/etc/machine-id").Trim().ToUpper();
            return sId.Substring(0, 16) + "_" + sId.Substring(16, 8) + "_" + Environment.MachineName;
        }
    }

    public class PulseConsoleTests : IClassFixture<FirstPass>
    {
        readonly FirstPass f;

        public PulseConsoleTests(FirstPass fixture) { f = fixture; }

        [Fact]
        public void Pulse_server_of_the_key_is_saved_to_settings()
        {
            Assert.Equal(0, f.ExitCode);
            Assert.Contains("This is the first time this verion of PulseConsole.exe has run on this machine...", f.Output);
            Assert.Contains("PulseConsole.exe version: " + FileVersionInfo.GetVersionInfo(Path.Combine(f.Install, "PulseConsole.exe")).FileVersion, f.Output);
            // These settings come from the server row that the pulse key belongs to: server 1 and
            // its URLs on port 12345.
            Assert.Equal("pulsedemokey", f.Setting("PulseKey"));
            Assert.Equal("1", f.Setting("ServerID"));
            Assert.Equal("http://localhost:12345/", f.Setting("DataServiceURL"));
            Assert.Equal("http://localhost:12345/MainServices.asmx", f.Setting("MainPulseWebservicesURL"));
            Assert.Equal("True", f.Setting("PulseEverRunOnMachine"));
        }

        [Fact]
        public void Machine_is_registered_with_its_id_and_SOS_paths()
        {
            var machine = f.Rows("ClientMachines").Single();
            Assert.Equal(FirstPass.MachineID(), machine["UniqueClientIdentifier"]);
            Assert.Equal(Environment.MachineName, machine["ClientMachineName"]);
            Assert.Equal(f.Sos, machine["MachineInstallationPath"]);
            Assert.Equal(f.Sos + "/logs", machine["SOSUALogsPath"]);
            // MachineLogsPath follows the ProgramData folder under Work, not the system one.
            Assert.Equal(Path.Combine(f.Work, "ProgramData") + "/SOS Online Backup/Logs", machine["MachineLogsPath"]);
            Assert.Equal("4.8.0.0", machine["SOSClientVersionNumber"]);
            Assert.Matches("-bit$", machine["OS"]);
            Assert.Equal("1", f.Setting("ClientMachineID"));
            Assert.Equal("c:/program files/SOS Online Backup/sstorage.exe", f.Setting("PathToSOSInstallationFolder"));
        }

        [Fact]
        public void SOS_users_with_their_protected_folders_and_files_are_listed()
        {
            // The first user is listed with one folder and one file, on lines joined by
            // Environment.NewLine.
            Assert.Contains("Username returned: alice" + Environment.NewLine + "Number of folders returned: 1" + Environment.NewLine + "Number of file returns: 1", f.Output);
            Assert.Contains("Username returned: bob", f.Output);
        }

        [Fact]
        public void Each_SOS_user_is_registered()
        {
            Assert.Equal(new[] { "alice", "bob" }, f.Rows("UserAccounts").Select(u => u["vusername"]));
        }

        [Fact]
        public void Each_user_gets_a_backup_deployment_on_this_machine()
        {
            var users = f.Rows("UserAccounts");
            var deployments = f.Rows("ClientBackupDeployments");
            Assert.Equal(2, deployments.Count);
            foreach (var u in users)
            {
                // Each user has exactly one deployment, matched by user ID, named [user].[machine
                // name] and placed on machine 1.
                var d = deployments.Single(x => x["UserAccountID"] == u["UseraccountID"]);
                Assert.Equal("[" + u["vusername"] + "].[" + Environment.MachineName + "]", d["Name"]);
                Assert.Equal("1", d["ClientMachineID"]);
            }
        }

        [Fact]
        public void Each_SOSUA_log_becomes_an_event_and_a_backup_session()
        {
            var events = f.Rows("Events").Where(e => e["EventTypeId"] == "101").ToList();
            var sessions = f.Rows("UserMachineBackupSessions");
            // Three SOSUA logs give three type 101 events and three sessions.
            Assert.Equal(3, events.Count);
            Assert.Equal(3, sessions.Count);
            var first = sessions.Single(s => s["DateStarted"].StartsWith("2026-12-01T02:00"));
            // The session stores the log file's full text, and its event carries the same user ID.
            Assert.Equal(File.ReadAllText(Path.Combine(f.Sos, "logs/SOSUA_alice_202612010200.log")), first["SOSUALog"]);
            var ev = events.Single(e => e["EventID"] == first["EventID"]);
            Assert.Equal(first["UserAccountID"], ev["UseraccountID"]);
            Assert.Equal("An Online Backup Ran.", ev["Detail"]);
            Assert.True(File.Exists(Path.Combine(f.Install, "localEvent_alice.bin")));
            // The pass reports errors 62 and 65 in its output even though the fixture's exit code
            // is 0.
            Assert.Contains("Error 62", f.Output);
            Assert.Contains("Error 65", f.Output);
        }

        [Fact]
        public void Pulse_is_accepted_and_commands_pending_printed()
        {
            Assert.Equal("1", f.Rows("Pulses").First()["ClientMachineID"]);
            // The one pending command is the command that FirstPass seeded.
            Assert.Contains("Succesfully sent pulse to server and number of commands pending is: 1", f.Output);
        }

        [Fact]
        public void Run_log_reaches_the_management_server()
        {
            // The first run log is the one this fixture's pass wrote, with exit code 0, server 1
            // and the same machine ID as the registration.
            var log = f.Rows("PulseConsoleEXELogs").First();
            Assert.Equal("0", log["PulseConsoleExitCode"]);
            Assert.Equal("1", log["PulseServerID"]);
            Assert.Equal(FirstPass.MachineID(), log["MachineID"]);
            Assert.Contains("Registered this machine on server.  Server returned ID: 1", log["PulseLogText"]);
        }
    }
}
