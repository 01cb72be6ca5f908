/*
 * Tests PulseUtilities.exe run under mono: its help text, and its hashfiles operation, whose
 * output must list every file in the install folder with its size in bytes and its MD5 in
 * lower-case hex.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace PulseTests
{
    public class UtilitiesTests
    {
        static string Md5(string sFile)
        {
            // BitConverter writes bytes as dash-separated pairs such as 0A-1B, and removing the
            // dashes and lowering the case gives 0a1b, the form the output is checked against.
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(sFile))).Replace("-", "").ToLower();
        }

        static string Install(string sDir)
        {
            string sInstall = Path.Combine(sDir, "install");
            Directory.CreateDirectory(sInstall);
            Run.Copy(sInstall, "PulseUtilities.exe", "PulseUtilities.exe.config");
            return sInstall;
        }

        [Fact]
        public void Help_prints_operations_and_switches()
        {
            string sOut;
            Assert.Equal(0, Run.Mono(Path.Combine(Run.Bin, "PulseUtilities.exe"), "help", Run.Bin, out sOut));
            Assert.Contains("Operations: 'checkupdates', 'hashfiles'", sOut);
            Assert.Contains("Other switches: 'help', 'debug2'.", sOut);
        }

        [Fact]
        public void Hashfiles_prints_name_bytes_and_md5_of_each_install_file()
        {
            string sInstall = Install(Run.NewDir());
            // An extra PulseConsole.exe gives hashfiles a third file beside the utility and its
            // config.
            File.WriteAllText(Path.Combine(sInstall, "PulseConsole.exe"), "old console");
            string sOut;
            Assert.Equal(0, Run.Mono(Path.Combine(sInstall, "PulseUtilities.exe"), "hashfiles", sInstall, out sOut));
            // Every file present must appear as its name, a space, its length, a space and its
            // MD5.
            foreach (string f in Directory.GetFiles(sInstall))
                Assert.Contains(Path.GetFileName(f) + " " + new FileInfo(f).Length + " " + Md5(f), sOut);
        }
    }
}
