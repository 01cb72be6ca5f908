/*
 * Tests the checkupdates operation of PulseUtilities.exe against a PulseServer.exe process on port
 * 12345. Install lays out an install folder with an old PulseConsole.exe and a pulse key, and
 * Upgrade builds one PulseConsoleUpgrades row. Each test seeds data.xml with such rows before
 * starting the server, then runs the utility under mono with the install folder as working
 * directory. The success test checks that the served file replaces PulseConsole.exe, that the old
 * bytes go to a backup named after the upgrade ID, and that one successful log row is written. The
 * theory checks exit codes, and that nothing is changed or logged unless an upgrade was tried.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PulseTests
{
    public class CheckUpdatesTests
    {
        /// <summary>
        /// The download URL in every upgrade row points at the port that Server listens on.
        /// </summary>
        const string sUrl = "http://localhost:12345/PulseConsole.exe";

        // An install folder with PulseUtilities.exe, an old PulseConsole.exe (file version 1.0.0.0) and pulsekey.txt;
        // the stand-in serves a new PulseConsole.exe from the test's folder.
        static string Install(string sDir)
        {
            string sInstall = Path.Combine(sDir, "install");
            Directory.CreateDirectory(sInstall);
            Run.Copy(sInstall, "PulseUtilities.exe", "PulseUtilities.exe.config");
            // PulseServer.exe is copied under the name PulseConsole.exe so that the install holds
            // a real assembly whose file version the utility can read. The success test expects
            // that version to be logged as 1.0.0.0.
            File.Copy(Path.Combine(Run.Bin, "PulseServer.exe"), Path.Combine(sInstall, "PulseConsole.exe"));
            File.WriteAllText(Path.Combine(sInstall, "pulsekey.txt"), "pulsekey: PulseDemoKey\r\n");
            // This file is written to the test folder, not the install folder, and its text is 24
            // characters long, which matches the ByteCount of 24 that Upgrade sets.
            File.WriteAllText(Path.Combine(sDir, "PulseConsole.exe"), "the new PulseConsole.exe");
            return sInstall;
        }

        static System.Xml.Linq.XElement Upgrade(int iID, string sVersion, string sMD5)
        {
            // LatestVersion is always true, so the number of rows seeded decides whether the
            // utility finds zero, one or two latest upgrades. The int and bool values become typed
            // properties through Run.Row.
            return Run.Row("PulseConsoleUpgradesID", iID, "PulseConsoleVersion", sVersion, "LatestVersion", true,
                "UrlToDownload", sUrl, "ByteCount", 24, "MD5", sMD5);
        }

        [Fact]
        public void Checkupdates_installs_the_upgrade_keeps_a_backup_and_logs_it()
        {
            string sDir = Run.NewDir(), sInstall = Install(sDir), sOut;
            // These bytes are read before the run so the backup can be compared with them
            // afterwards.
            byte[] old = File.ReadAllBytes(Path.Combine(sInstall, "PulseConsole.exe"));
            Server.Seed(sDir, ("PulseConsoleUpgrades", Upgrade(7, "1.0.0.1", "7eef1e16b472b0d1f8861df38c81acca")));
            using (Server server = new Server(sDir))
            {
                Assert.Equal(0, Run.Mono(Path.Combine(sInstall, "PulseUtilities.exe"), "checkupdates", sInstall, out sOut));
                Assert.Equal("the new PulseConsole.exe", File.ReadAllText(Path.Combine(sInstall, "PulseConsole.exe")));
                // The backup name carries PulseConsoleUpgradesID 7 from the seeded row, and the
                // file must hold exactly the bytes read before the run.
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(sInstall, "updates/backups/backup_for_upgrade_7")));
                var log = server.Rows("PulseConsoleUpgradesLogs").Single();
                Assert.Equal("true", log["UpgradeSuccessful"]);
                Assert.Equal("1", log["PulseServerID"]);
                Assert.Equal("7", log["PulseConsoleUpgradesID"]);
                Assert.Equal("1.0.0.0", log["PulseVersionPriorToUpgrade"]);
                // The log row keeps the utility's output text, so a line it printed during the
                // install must appear in it.
                Assert.Contains("Installing latest PulseConsole.exe...", log["PulseUpgradeLogOutput"]);
            }
        }

        /// <summary>
        /// The cases trace to these codes: 1 when no latest row exists, 13 for two latest rows, 14
        /// for an MD5 mismatch, 15 for a failed download, and 0 when the install is not older than
        /// the upgrade.
        /// </summary>
        [Theory]
        [InlineData("no latest row", 1)]
        [InlineData("two latest rows", 13)]
        [InlineData("MD5 mismatch", 14)]
        [InlineData("same version", 0)]
        [InlineData("newer install", 0)]
        [InlineData("download fails", 15)]
        public void Checkupdates_exit_codes_leave_PulseConsole_untouched(string sCase, int iExpected)
        {
            string sDir = Run.NewDir(), sInstall = Install(sDir), sOut;
            byte[] old = File.ReadAllBytes(Path.Combine(sInstall, "PulseConsole.exe"));
            var rows = sCase == "no latest row" ? new (string, System.Xml.Linq.XElement)[0]
                : sCase == "two latest rows" ? new[] { ("PulseConsoleUpgrades", Upgrade(1, "1.0.0.1", "")), ("PulseConsoleUpgrades", Upgrade(2, "1.0.0.2", "")) }
                : sCase == "MD5 mismatch" ? new[] { ("PulseConsoleUpgrades", Upgrade(1, "1.0.0.1", "00000000000000000000000000000000")) }
                : sCase == "newer install" ? new[] { ("PulseConsoleUpgrades", Upgrade(1, "0.9.0.0", "7eef1e16b472b0d1f8861df38c81acca")) }
                : sCase == "download fails" ? new[] { ("PulseConsoleUpgrades", Upgrade(1, "1.0.0.1", "")) }
                : new[] { ("PulseConsoleUpgrades", Upgrade(1, "1.0.0.0", "7eef1e16b472b0d1f8861df38c81acca")) };
            Server.Seed(sDir, rows);
            // Deleting the served file makes the download fail while the row itself stays valid.
            if (sCase == "download fails") File.Delete(Path.Combine(sDir, "PulseConsole.exe"));
            // The server is disposed at the end of this statement, so the log rows below are read
            // straight from data.xml through the static Rows.
            using (new Server(sDir))
                Assert.Equal(iExpected, Run.Mono(Path.Combine(sInstall, "PulseUtilities.exe"), "checkupdates", sInstall, out sOut));
            // Every case, including the failed ones, must leave the installed bytes unchanged.
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(sInstall, "PulseConsole.exe")));
            // When the install is not older, no file may be written to the Updates folder.
            if (sCase == "same version" || sCase == "newer install") Assert.Empty(Directory.GetFiles(Path.Combine(sInstall, "Updates")));
            // only an upgrade that was tried is logged, the failed one as unsuccessful
            Assert.Equal(sCase == "MD5 mismatch" || sCase == "download fails" ? new[] { "false" } : new string[0],
                Server.Rows(Path.Combine(sDir, "data.xml"), "PulseConsoleUpgradesLogs").Select(r => r["UpgradeSuccessful"]));
        }
    }
}
