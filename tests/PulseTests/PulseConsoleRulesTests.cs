/*
 * Tests PulseConsole across repeated passes and edge cases: later passes over a FirstPass work
 * folder, a server whose session set is removed and then restored, a machine with no SOS users,
 * and missing or unknown pulse keys. PulseConsoleCallsTests instead runs PulseDriver.exe from the
 * shared install folder in one of three modes. It points HOME and ALLUSERSPROFILE into the work
 * folder while a Server runs on that folder. Results are checked in the console output and in the
 * rows the server wrote to data.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PulseTests
{
    public class PulseConsoleRulesTests
    {
        [Fact]
        public void Second_pass_registers_nothing_new_and_sends_only_the_new_session_zipped_when_over_MaxSOSUALogFileSizeInKB()
        {
            // Each test in this class builds its own FirstPass, so the changes it makes to the
            // work folder do not reach the other tests.
            FirstPass f = new FirstPass();
            string sLog = Path.Combine(f.Sos, "logs/SOSUA_alice_202612030200.log"), sOut;
            // The new log is 3000 bytes, which is over the 1 KB limit that the config edit below
            // sets, so its session must be sent zipped.
            File.WriteAllText(sLog, new string('x', 3000));
            File.SetLastWriteTime(sLog, new DateTime(2026, 12, 3, 2, 0, 0));
            string sConfig = Path.Combine(f.Install, "PulseConsole.exe.config");
            // Every <value>512</value> in the installed config becomes 1. The message checked
            // below shows the limit then reads 1 KB.
            File.WriteAllText(sConfig, File.ReadAllText(sConfig).Replace("<value>512</value>", "<value>1</value>"));

            Assert.Equal(0, Run.Pass(f.Work, out sOut));
            Assert.Contains("This machine has already been registered with the server", sOut);
            // The first pass already registered the machine, its two users and their two
            // deployments, and these counts show that nothing is added again.
            Assert.Single(f.Rows("ClientMachines"));
            Assert.Equal(2, f.Rows("UserAccounts").Count);
            Assert.Equal(2, f.Rows("ClientBackupDeployments").Count);
            var sessions = f.Rows("UserMachineBackupSessions");
            // The three sessions from the first pass plus the one new log make 4, and each session
            // has its own event.
            Assert.Equal(4, sessions.Count);
            Assert.Equal(4, f.Rows("Events").Count);
            var zipped = sessions.Last();
            Assert.StartsWith("2026-12-03T02:00", zipped["DateStarted"]);
            Assert.StartsWith("Backup Client log file exceeded the maximum size that can be stored as text (1 KB)", zipped["SOSUALog"]);
            // The base64 field, once decoded, must begin with the zip local file header signature,
            // the bytes P, K, 3, 4.
            Assert.Equal(new byte[] { 0x50, 0x4B, 3, 4 }, Convert.FromBase64String(zipped["SOSUALogBinary"]).Take(4));

            // The zip written beside the log is not taken for a new session on a later pass.
            Assert.Equal(0, Run.Pass(f.Work, out sOut));
            // The counts stay at 4 because the .zip written beside the log on the previous pass is
            // not read as a log.
            Assert.Equal(4, f.Rows("UserMachineBackupSessions").Count);
            Assert.Equal(4, f.Rows("Events").Count);
            var logs = f.Rows("PulseConsoleEXELogs");
            // Each pass writes one run log, so the first pass and the two passes here make 3.
            Assert.Equal(3, logs.Count);
            Assert.Equal("0", logs.Last()["PulseConsoleExitCode"]);
        }

        [Fact]
        public void A_session_the_server_refused_is_sent_on_the_next_pass_without_a_second_event()
        {
            string sWork = Run.NewDir(), sData = Path.Combine(sWork, "data.xml"), sOut;
            Server.Seed(sWork);
            XDocument data = XDocument.Load(sData);
            // The UserMachineBackupSessions set is taken out of data.xml and kept, so the server
            // has nowhere to store sessions on this pass.
            XElement sessions = data.Root.Elements("set").Single(s => (string)s.Attribute("name") == "UserMachineBackupSessions");
            sessions.Remove();
            data.Save(sData);
            Assert.Equal(0, Run.Pass(sWork, out sOut));
            // The pass still exits 0 and prints Error 55, and the three events are written even
            // though no session was stored.
            Assert.Contains("Error 55", sOut);
            Assert.Equal(3, Server.Rows(sData, "Events").Count);

            data = XDocument.Load(sData);
            // Putting the kept set back lets the next pass store the sessions that were refused.
            data.Root.Add(sessions);
            data.Save(sData);
            Assert.Equal(0, Run.Pass(sWork, out sOut));
            var events = Server.Rows(sData, "Events");
            // The retry adds no events, and each stored session carries the EventID of an existing
            // event, in the same order.
            Assert.Equal(3, events.Count);
            Assert.Equal(events.Select(e => e["EventID"]), Server.Rows(sData, "UserMachineBackupSessions").Select(u => u["EventID"]));
        }

        [Fact]
        public void A_machine_whose_SOS_client_has_no_users_still_sends_its_pulse()
        {
            FirstPass f = new FirstPass();
            // An empty users.txt leaves the SOS client with no users. The pass must still exit 0
            // and add a second pulse to the one from the first pass.
            File.WriteAllText(Path.Combine(f.Sos, "users.txt"), "");
            string sOut;
            Assert.Equal(0, Run.Pass(f.Work, out sOut));
            Assert.Equal(2, f.Rows("Pulses").Count);
        }

        [Fact]
        public void Missing_or_unknown_pulse_key_ends_the_pass_with_a_logged_nonzero_exit_code()
        {
            FirstPass f = new FirstPass();
            string sKey = Path.Combine(f.Install, "pulsekey.txt"), sOut;
            File.Delete(sKey);
            // When the key file is missing, the pass exits 1 and its run log still reaches the
            // server, carrying Error 67.
            Assert.Equal(1, Run.Pass(f.Work, out sOut));
            Assert.Contains("Error 67", f.Rows("PulseConsoleEXELogs").Last()["PulseLogText"]);
            File.WriteAllText(sKey, "pulsekey: nosuchkey");
            // An unknown key also gives exit code 1, this time with Error 66.
            Assert.Equal(1, Run.Pass(f.Work, out sOut));
            var log = f.Rows("PulseConsoleEXELogs").Last();
            Assert.Equal("1", log["PulseConsoleExitCode"]);
            Assert.Contains("Error 66", log["PulseLogText"]);
            // Neither failed pass sends a pulse, so only the pulse from the first pass remains.
            Assert.Single(f.Rows("Pulses"));
        }
    }

    // PulseConsole's public calls on the objects of a pass (backup set and schedule, policy events), and what the pass
    // leaves open, through tests/PulseDriver in the install folder.
    public class PulseConsoleCallsTests : IClassFixture<FirstPass>
    {
        /// <summary>
        /// Through IClassFixture, every test in the class shares this object, so one first pass
        /// serves all three tests and their changes to the work folder add up.
        /// </summary>
        readonly FirstPass f;

        public PulseConsoleCallsTests(FirstPass fixture)
        {
            f = fixture;
            // The driver gets its own copy of PulseConsole.exe.config, overwritten each time a
            // test instance is made, so it reads the same settings as PulseConsole.
            Run.Copy(f.Install, "PulseDriver.exe");
            File.Copy(Path.Combine(Run.Bin, "PulseConsole.exe.config"), Path.Combine(f.Install, "PulseDriver.exe.config"), true);
        }

        /// <summary>
        /// A Server runs on the work folder only for the length of the driver's run, and the mode
        /// argument picks what the driver does.
        /// </summary>
        int Driver(string sMode, out string sOut)
        {
            using (new Server(f.Work))
                return Run.Mono(Path.Combine(f.Install, "PulseDriver.exe"), sMode, f.Work, out sOut,
                    "HOME", Path.Combine(f.Work, "home"), "ALLUSERSPROFILE", Path.Combine(f.Work, "ProgramData"));
        }

        [Fact]
        public void The_SOSUA_logs_and_the_zip_of_a_log_over_MaxSOSUALogFileSizeInKB_are_not_held_open_after_they_are_sent()
        {
            string sLog = Path.Combine(f.Sos, "logs/SOSUA_bob_202612050300.log"), sSmallLog = Path.Combine(f.Sos, "logs/SOSUA_bob_202612060300.log"), sOut;
            // A 600 KB log, which this test expects to be zipped beside itself, and a small log
            // with its own write time, so that both kinds are sent.
            File.WriteAllText(sLog, new string('x', 600 * 1024));
            File.WriteAllText(sSmallLog, "backup ran");
            File.SetLastWriteTime(sSmallLog, new DateTime(2026, 12, 6, 3, 0, 0));
            Assert.Equal(0, Driver("openfiles", out sOut));
            Assert.True(File.Exists(sLog + ".zip"));
            // Output lines containing ' -> ' are read as open file handles, and none of them may
            // end in .log or .log.zip once the logs are sent.
            Assert.DoesNotContain(sOut.Split('\n'), l => l.Contains(" -> ") && (l.TrimEnd().EndsWith(".log.zip") || l.TrimEnd().EndsWith(".log")));
        }

        [Fact]
        public void Backup_set_and_daily_schedule_on_the_SOS_client()
        {
            string sOut;
            Assert.Equal(0, Driver("backupset", out sOut));
            // The backup set is listed before and after one folder is removed, and the user's
            // .folders file must then hold only the remaining folder.
            Assert.Contains("Folders: c:\\inetpub;c:/Users/bob/Documents Files: c:/Users/bob/notes.txt", sOut);
            Assert.Contains("Folders after remove: c:/Users/bob/Documents", sOut);
            Assert.Equal(new[] { "c:/Users/bob/Documents" }, File.ReadAllLines(Path.Combine(f.Sos, "bob.folders")));
            Assert.Contains("Task name: SOSUA_bob", sOut);
            Assert.Contains("Task: Daily 10:30:00", sOut);
            Assert.Contains("removeAllFromBackupSetUsingDB: ", sOut);
        }

        [Fact]
        public void Policy_events_are_logged_with_their_types()
        {
            string sOut;
            Assert.Equal(0, Driver("policyevents", out sOut));
            // Type 101 events come from backup sessions. The remaining events must be, in order,
            // 102, 103 and 102, and all must belong to deployment 2.
            var events = f.Rows("Events").Where(e => e["EventTypeId"] != "101").ToList();
            Assert.Equal(new[] { "102", "103", "102" }, events.Select(e => e["EventTypeId"]));
            Assert.StartsWith("Successfully applied backup policy to BackupDeployment <2>", events[0]["Detail"]);
            Assert.EndsWith("for user <bob>.  Error details are: disk full", events[1]["Detail"]);
            Assert.Contains("Warning 1: folder missing", events[2]["Detail"]);
            Assert.All(events, e => Assert.Equal("2", e["ClientBackupDeploymentID"]));
        }
    }
}
