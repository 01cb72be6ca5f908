/*
 * Helpers that run the built programs under mono or bash and that build and read the data of the
 * PulseServer.exe process. Run finds the build folder and repository root, makes temp work
 * folders, copies binaries, and builds OData property rows. It also runs a process with stdin
 * closed and returns its exit code and stdout. Server writes data.xml from seed.xml plus the rows
 * a test gives, starts PulseServer.exe on port 12345 over that file, and waits until it answers.
 * It also reads sets back as name to value maps. Test parallelization is off for the assembly, so
 * no two Servers run at once on the fixed port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PulseTests
{
    // Runs the built programs under mono, as their users start them.
    static class Run
    {
        /// <summary>
        /// These are the OData data and metadata namespaces that Row writes and Server.Rows reads.
        /// </summary>
        public static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        /// <summary>
        /// Bin is the folder of the test assembly, where the built programs and seed.xml are read
        /// from.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Run).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Root lies five levels above Bin, and the stubs folder is resolved from it.
        /// </summary>
        public static readonly string Root = Directory.GetParent(Bin).Parent.Parent.Parent.Parent.FullName;

        // One pass of PulseConsole.exe by the README's start script, in the work folder sWork (laid out on its first run).
        public static int Pass(string sWork, out string sOutput)
        {
            // The script path and the work folder are quoted so that paths with spaces stay one
            // argument each, and the script runs with Root as its working directory.
            return Exec("bash", "\"" + Path.Combine(Root, "stubs/run-pulseconsole.sh") + "\" \"" + sWork + "\"", Root, out sOutput);
        }

        public static string NewDir()
        {
            // Each call gives a new folder under pulsetests in the temp folder, named by a GUID
            // written as 32 hex digits.
            string sDir = Path.Combine(Path.GetTempPath(), "pulsetests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        public static void Copy(string sToDir, params string[] files)
        {
            // Files already in the target folder are overwritten.
            foreach (string f in files) File.Copy(Path.Combine(Bin, f), Path.Combine(sToDir, f), true);
        }

        public static int Mono(string sExe, string sArgs, string sCwd, out string sOutput, params string[] env)
        {
            return Exec("mono", "\"" + sExe + "\" " + sArgs, sCwd, out sOutput, env);
        }

        public static int Exec(string sFile, string sArgs, string sCwd, out string sOutput, params string[] env)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sFile, sArgs)
            { WorkingDirectory = sCwd, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            // env holds name and value pairs, so ("HOME", "/x") sets HOME, and an odd count makes
            // env[i + 1] throw.
            for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            using (Process p = Process.Start(psi))
            {
                // Closing stdin means a program that reads input gets end of stream instead of
                // waiting. Stdout is read to the end before WaitForExit so that a full pipe cannot
                // stall the child.
                p.StandardInput.Close();
                sOutput = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static XElement Row(params object[] props)
        {
            XElement row = new XElement(M + "properties");
            for (int i = 0; i < props.Length; i += 2)
            {
                object v = props[i + 1];
                // Ints are typed Edm.Int32, and bools are typed Edm.Boolean and written as
                // lower-case true or false, while strings get no type attribute. For example,
                // Row("ID", 7) gives a d:ID element with m:type Edm.Int32 and text 7. The props
                // array must alternate name strings and values.
                string sType = v is int ? "Edm.Int32" : v is bool ? "Edm.Boolean" : null;
                row.Add(new XElement(D + (string)props[i], sType == null ? null : new XAttribute(M + "type", sType), v is bool ? v.ToString().ToLower() : v));
            }
            return row;
        }
    }

    // The Pulse server stand-in on port 12345, over a copy of the seed data with the rows a test adds.
    sealed class Server : IDisposable
    {
        public readonly string DataFile;
        readonly Process process;

        // Writes the stand-in's data file in sDir: the seed with the rows given.
        public static void Seed(string sDir, params (string set, XElement row)[] rows)
        {
            XDocument seed = XDocument.Load(Path.Combine(Run.Bin, "seed.xml"));
            // Single throws if seed.xml has no set of that name, so a test can only add rows to
            // sets the seed defines.
            foreach (var r in rows) seed.Root.Elements("set").Single(s => (string)s.Attribute("name") == r.set).Add(r.row);
            seed.Save(Path.Combine(sDir, "data.xml"));
        }

        public Server(string sDir)
        {
            DataFile = Path.Combine(sDir, "data.xml");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Run.Bin, "PulseServer.exe") + "\" \"" + DataFile + "\" 12345 \"" + sDir + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // The loop polls the PulseServers() set up to 100 times, 100 ms apart, about 10
            // seconds in all, and returns as soon as one request succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { new WebClient().DownloadString("http://localhost:12345/PulseServers()"); return; }
                catch (WebException) { Thread.Sleep(100); }
            }
            // The started process is not killed on this path.
            throw new Exception("The Pulse server stand-in did not start.");
        }

        // The rows of a set as the stand-in holds them, each a name → value map.
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Rows(string sSet)
        {
            return Rows(DataFile, sSet);
        }

        public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Rows(string sDataFile, string sSet)
        {
            XDocument data = XDocument.Load(sDataFile);
            // Each row's child elements become a map from local name to text, so typed values also
            // come back as strings, such as "true" or "7".
            return data.Root.Elements("set").Single(s => (string)s.Attribute("name") == sSet).Elements(Run.M + "properties")
                .Select(r => r.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)).ToList();
        }

        public void Dispose()
        {
            // The process is killed only if it is still running, and then waited on, so it has
            // ended before the next test starts a Server.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
