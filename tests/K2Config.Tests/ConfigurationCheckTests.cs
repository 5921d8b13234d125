/*
 * Drives the built service end to end. Each test lays out a root whose settings point at a local
 * port, starts the service there, and judges it only by the event log entries it writes and the
 * configuration files it leaves. Two tests start the stub server on a free port and kill it in
 * finally, so a failing assertion does not leave it running. The other test uses a free port with
 * nothing listening. Event 9 is the information entry the service writes before each tick's work,
 * so counting it counts ticks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace K2Config.Tests
{
    // the built service, started by mono-service in a laid-out root, against the stand-in
    public class ConfigurationCheckTests
    {
        const string Monday = "@2026-12-07 10:00:00";
        const string Saturday = "@2026-12-12 10:00:00";

        /// <summary>
        /// Settings go into Root.Config, the root's own config file, not the running config of the
        /// test process. The user and licence files supply the user and module parts of the
        /// document that gets checked.
        /// </summary>
        static K2Root NewRoot(int Port)
        {
            K2Root Root = new K2Root();
            K2ConfigManager Manager = new K2ConfigManager("K2Config", false);
            Manager.SetApplicationSetting("M4GOHost", "127.0.0.1:" + Port, false, Root.Config);
            Manager.SetApplicationSetting("Verbose", "True", false, Root.Config);
            File.WriteAllText(Path.Combine(Root.AppData, "UserInfo.config"), "<UserInfo><Name>Mario Rossi</Name></UserInfo>");
            File.WriteAllText(Path.Combine(Root.AppData, "ResKit2C.Licensed.config"), "<Configuration><Product><SalesModule name=\"BASE\"><Serial>S-1</Serial></SalesModule></Product></Configuration>");
            return Root;
        }

        [Fact]
        public void FirstTickSendsUnverifiedAndExpiredConfigurationsAndDeletesThemWhenRefused()
        {
            int Port = K2Test.FreePort();
            Process Stub = K2Test.StartStub(Port);
            try
            {
                using (K2Root Root = NewRoot(Port))
                {
                    K2Test.WriteConfiguration(Root.Company("Unverified"), "<Code Value=\"CODE1\" Verified=\"False\" />");
                    K2Test.WriteConfiguration(Root.Company("Expired"), "<Code Value=\"CODE2\" Verified=\"True\" Expiry=\"2020-01-01T00:00:00\" />");
                    Root.Start();

                    // The two texts are sorted before comparing, because the test does not fix
                    // which company is checked first.
                    string[] Refused = { K2Test.WaitForEvent(Root.Events, 266, 1, 60), K2Test.WaitForEvent(Root.Events, 266, 2) };
                    Assert.Equal(new[] { "Expired", "Unverified" }.Select(c => "The configuration " + Root.Company(c) + " is not verified."), Refused.OrderBy(r => r));
                    Assert.False(File.Exists(Root.Company("Unverified")) || File.Exists(Root.Company("Expired")));
                }
            }
            finally
            {
                Stub.Kill();
            }
        }

        [Fact]
        public void ServerUnreachableKeepsTheFileOffLineAndTheNextTickComesOnTheRecoverTimer()
        {
            // No stub is started, so nothing listens on this port and the server cannot be
            // reached.
            using (K2Root Root = NewRoot(K2Test.FreePort()))
            {
                K2Test.WriteConfiguration(Root.Company("Acme"), "<Code Value=\"CODE1\" />");
                Root.Start(Saturday);   // no local configuration check on Saturday: only the offline check recovers

                K2Test.WaitForEvent(Root.Events, 266, 1, 60);
                XmlDocument Xml = new XmlDocument();
                Xml.Load(Root.Company("Acme"));
                XmlElement Code = (XmlElement)Xml.SelectSingleNode("Configuration/Code");
                Assert.Equal("True False", Code.GetAttribute("OffLine") + " " + Code.GetAttribute("Verified"));
                // The last child of the root holds the hash. Removing it and hashing again with
                // K2Test.AddHash must give the same value, which shows the service rewrote the
                // file with a hash matching its new content.
                string Hash = Xml.DocumentElement.LastChild.Value;
                Xml.DocumentElement.RemoveChild(Xml.DocumentElement.LastChild);
                K2Test.AddHash(Xml);
                Assert.Equal(Xml.DocumentElement.LastChild.Value, Hash);

                // A second event 9 shows that a second tick came within the wait.
                K2Test.WaitForEvent(Root.Events, 9, 2, 40);
            }
        }

        [Fact]
        public void LocalConfigurationCheckOnAWeekdayMorningResendsVerifiedConfigurationsButNotOnSaturday()
        {
            int Port = K2Test.FreePort();
            Process Stub = K2Test.StartStub(Port);
            try
            {
                using (K2Root Weekday = NewRoot(Port))
                using (K2Root Weekend = NewRoot(Port))
                {
                    Weekday.Start(Monday);
                    Weekend.Start(Saturday);
                    // the local timer ticks with the first service tick: that one has nothing to check, so that it ends first
                    K2Test.WaitForEvent(Weekday.Events, 10, 1, 60);
                    K2Test.WaitForEvent(Weekend.Events, 10, 1, 10);
                    K2Test.WriteConfiguration(Weekday.Company("Acme"), "<Code Value=\"CODE1\" Verified=\"True\" Expiry=\"2030-01-01T00:00:00\" />");
                    K2Test.WriteConfiguration(Weekend.Company("Acme"), "<Code Value=\"CODE1\" Verified=\"True\" Expiry=\"2030-01-01T00:00:00\" />");

                    K2Test.WaitForEvent(Weekday.Events, 266, 1, 45);    // the recover tick sends it
                    Assert.False(File.Exists(Weekday.Company("Acme")));

                    // The weekend root gets five more seconds, then must still show only its first
                    // tick and still hold its file.
                    Thread.Sleep(5000);
                    Assert.Equal(1, K2Test.Events(Weekend.Events).Count(e => e.Item1 == 9));
                    Assert.True(File.Exists(Weekend.Company("Acme")));
                }
            }
            finally
            {
                Stub.Kill();
            }
        }
    }
}
