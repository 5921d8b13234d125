// Test helpers: Mono's local event log, the stand-in of stubs/ on a free port, a company's hashed
// Configuration.xml, and a root laid out as shared/DESIGN.md says with the built service run in it by mono-service

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using K2Config;
using Xunit;

namespace K2Config.Tests
{
    /// <summary>
    /// Shared helpers: temp folders, reading and waiting on Mono's local event log, starting the
    /// stub server, and writing hashed company configurations.
    /// </summary>
    static class K2Test
    {
        /// <summary>
        /// Folder the test assembly runs from; K2Config.exe, its config and K2ServerStub.exe are
        /// copied or started from here.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            // Each call makes a new folder under the temp path named "k2test-" plus 32 hex digits
            // of a GUID, so tests never share one; the caller deletes it.
            string Folder = Path.Combine(Path.GetTempPath(), "k2test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            return Folder;
        }

        // the entries of Mono's local event log in Folder: (event, text), in the order written
        public static List<Tuple<int, string>> Events(string Folder)
        {
            List<Tuple<int, string>> Events = new List<Tuple<int, string>>();
            // The local log keeps one file per entry in an Application subfolder; before anything
            // is logged the folder is missing and the list comes back empty.
            string Application = Path.Combine(Folder, "Application");
            if (Directory.Exists(Application))
            {
                // Files are sorted by the number in their name rather than as strings, so 10.log
                // comes after 9.log instead of before 2.log.
                foreach (string File in Directory.GetFiles(Application, "*.log").OrderBy(f => Int32.Parse(Path.GetFileNameWithoutExtension(f))))
                {
                    string[] Lines = System.IO.File.ReadAllLines(File);
                    // An entry is kept only when a ReplacementStrings: line is found past the
                    // first line (FindIndex gives -1 when it is absent); other files are skipped.
                    int Text = Array.FindIndex(Lines, l => l.StartsWith("ReplacementStrings:"));
                    if (Lines.Length > 0 && Text > 0)
                    {
                        // The event number is parsed from the first line after its InstanceID:
                        // prefix, so "InstanceID: 266" gives 266; the text is every line after
                        // ReplacementStrings:, joined with \n and stripped of trailing NUL
                        // characters.
                        Events.Add(Tuple.Create(Int32.Parse(Lines[0].Substring("InstanceID:".Length)), String.Join("\n", Lines.Skip(Text + 1)).TrimEnd('\0')));
                    }
                }
            }
            return Events;
        }

        // the text of the Count-th entry of Event, waiting for it up to Seconds
        public static string WaitForEvent(string Folder, int Event, int Count = 1, int Seconds = 5)
        {
            // Polls every 250 ms, sleeping only after a failed check; Count is 1-based, so Count 2
            // returns the second entry with that event number.
            for (DateTime Until = DateTime.Now.AddSeconds(Seconds); ; Thread.Sleep(250))
            {
                string[] Texts = Events(Folder).Where(e => e.Item1 == Event).Select(e => e.Item2).ToArray();
                if (Texts.Length >= Count)
                {
                    return Texts[Count - 1];
                }
                // Past the deadline this assertion throws and ends the loop, and its message lists
                // every entry logged so far.
                Assert.True(DateTime.Now < Until, "event " + Event + " not logged: " + String.Join(" | ", Events(Folder)));
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose an unused loopback port; the listener is stopped at once
            // so the stub can bind it.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        public static Process StartStub(int Port)
        {
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "K2ServerStub.exe") + "\" " + Port);
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            // Returns only after the stub prints its first line, so callers don't connect before
            // it is listening.
            Process Stub = Process.Start(Info);
            Stub.StandardOutput.ReadLine();     // listening
            return Stub;
        }

        // a company's Configuration.xml with the Code element given and its hash
        public static void WriteConfiguration(string File, string Code)
        {
            XmlDocument Xml = new XmlDocument();
            // Code is spliced in as raw XML ahead of fixed Host and Company elements, so it must
            // be a well-formed fragment or LoadXml throws.
            Xml.LoadXml("<Configuration>" + Code + "<Host Value=\"HOST1\" M4GOhost=\"m4host\" M4GOinstance=\"m4instance\" />" +
                        "<Company Value=\"COMPANY1\" DBServer=\"dbserver\" Company=\"acme\" DBName=\"acmedb\" CompanyName=\"Acme\" TaxIdNumber=\"IT123\" FiscalCode=\"FC456\" /></Configuration>");
            AddHash(Xml);
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            Xml.Save(File);
        }

        public static void AddHash(XmlDocument Xml)
        {
            // SHA-512 of the root's outer XML as ASCII, written as 128 uppercase hex digits; it is
            // taken before the CDATA is appended, so it covers everything except itself, and any
            // later edit to the document breaks it.
            string Hash = BitConverter.ToString(SHA512.Create().ComputeHash(Encoding.ASCII.GetBytes(Xml.DocumentElement.OuterXml))).Replace("-", "");
            // The digest is encrypted with EncryptConfigValue and stored as a CDATA section, which
            // becomes the root's last child.
            Xml.DocumentElement.AppendChild(Xml.CreateCDataSection(new K2ConfigManager("K2Config", false).EncryptConfigValue(Hash)));
        }

        public static string Future
        {
            get
            {
                // One year from now in local time, in the sortable "s" form yyyy-MM-ddTHH:mm:ss.
                return DateTime.Now.AddYears(1).ToString("s");
            }
        }
    }

    // a root laid out as DESIGN.md says, with the built service in it, run by mono-service with Mono's local event log
    sealed class K2Root : IDisposable
    {
        /// <summary>
        /// Created with the object, before the constructor runs; every path below is under it, and
        /// Dispose deletes it whole.
        /// </summary>
        public readonly string Root = K2Test.NewFolder();
        public string Events { get { return Path.Combine(Root, "events"); } }
        public string ExeFolder { get { return Path.Combine(Root, "Standard", "Applications", "ResKit2C", "K2_Server", "K2_ServerWS"); } }
        public string Config { get { return Path.Combine(ExeFolder, "K2Config.exe.config"); } }
        public string AppData { get { return Path.Combine(Root, "Standard", "Taskbuilder", "WebFramework", "LoginManager", "App_Data"); } }
        /// <summary>
        /// Start passes this file to mono-service as its lock file, and Dispose reads a process id
        /// from it.
        /// </summary>
        string Lock { get { return Path.Combine(Root, "service.lock"); } }

        public K2Root()
        {
            // Custom is created empty, so the service starts with no company configurations until
            // a test writes one.
            Directory.CreateDirectory(ExeFolder);
            Directory.CreateDirectory(AppData);
            Directory.CreateDirectory(Path.Combine(Root, "Custom"));
            File.Copy(Path.Combine(K2Test.Bin, "K2Config.exe"), Path.Combine(ExeFolder, "K2Config.exe"));
            File.Copy(Path.Combine(K2Test.Bin, "K2Config.exe.config"), Config);
        }

        public string Company(string Name)
        {
            // Only builds the path; K2Test.WriteConfiguration creates the folders when it writes
            // there.
            return Path.Combine(Root, "Custom", "Companies", Name, "Applications", "ResKit2C", "K2_Server", "Settings", "AllUsers", "Configuration.xml");
        }

        // FakeTime: the clock of the service's process, as faketime -f takes it
        public void Start(string FakeTime = null)
        {
            string Service = "--no-daemon -l:\"" + Lock + "\" -d:\"" + ExeFolder + "\" K2Config.exe";
            // With FakeTime the same command runs under faketime -f, so only the service's clock
            // is shifted.
            ProcessStartInfo Info = (FakeTime == null) ? new ProcessStartInfo("mono-service", Service) : new ProcessStartInfo("faketime", "-f \"" + FakeTime + "\" mono-service " + Service);
            Info.UseShellExecute = false;
            // Sends the service's log entries to Events; the started process is not kept, and
            // Dispose finds it through the lock file.
            Info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Events;
            Process.Start(Info);
        }

        public void Dispose()
        {
            try
            {
                // Kill does not wait for the process to exit; a missing lock file, non-numeric
                // content or a process already gone is swallowed so that the folder is still
                // deleted.
                Process.GetProcessById(Int32.Parse(File.ReadAllText(Lock).Trim())).Kill();
            }
            catch (Exception)
            {
                // not started
            }
            Directory.Delete(Root, true);
        }
    }
}
