/*
 * Runs the built service end to end. Each test lays out a fresh K2Root, may edit its config,
 * starts mono-service on it, and waits for event numbers in the root's local event log with long
 * timeouts for the start. Leaving the using block disposes the root, which kills the service and
 * deletes the folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace K2Config.Tests
{
    // the built service, started by mono-service in a laid-out root
    public class ServiceTests
    {
        [Fact]
        public void FirstTickLogsTheTickAndRunsExecuteService()
        {
            using (K2Root Root = new K2Root())
            {
                // Written to the config copied next to the service's exe before Start, not to the
                // test host's config.
                new K2ConfigManager("K2Config", false).SetApplicationSetting("Verbose", "True", false, Root.Config);
                Root.Start();

                // Waits up to 45 seconds for event 9, since mono-service must start the service
                // first.
                Assert.Equal("Checking the configurations.", K2Test.WaitForEvent(Root.Events, 9, 1, 45));
                // ExecuteService found no configuration in the root's Custom folder
                Assert.Contains(Path.Combine(Root.Root, "Custom"), K2Test.WaitForEvent(Root.Events, 517));
            }
        }

        [Fact]
        public void StartUpgradesTheConfigOfAnEarlierRelease()
        {
            using (K2Root Root = new K2Root())
            {
                // Keeps the shipped config as K2Config.exe.config.new and puts an older-style
                // config with just three keys in its place.
                File.Move(Root.Config, Root.Config + ".new");
                File.WriteAllText(Root.Config, "<configuration><appSettings><add key=\"M4GOHost\" value=\"k2host\" /><add key=\"AppDataPath\" value=\"data\" />" +
                                               "<add key=\"ConfigTimerSeconds\" value=\"60\" /></appSettings></configuration>");
                Root.Start();
                K2Test.WaitForEvent(Root.Events, 513, 1, 20);   // the local config timer: the start is past the upgrade

                K2ConfigManager Manager = new K2ConfigManager("K2Config", false);
                // After the start, the old M4GOHost value is kept, AppDataPath and
                // ConfigTimerSeconds are gone (null), M4GOInstance is empty, and rel and
                // SingleJobLogin are set; the check requests must come in the order listed.
                Assert.Equal(new[] { "13", "k2host", "", null, null, "True" },
                             new[] { "rel", "M4GOHost", "M4GOInstance", "AppDataPath", "ConfigTimerSeconds", "SingleJobLogin" }.Select(k => Manager.GetApplicationSetting(k, false, null, Root.Config)));
                Assert.Equal(new[] { "k2_server.remoteconfig.getconfiguration", "k2_server.remoteconfig.updateconfiguration", "k2_server.remoteconfig.gettoken", "k2_server.remoteconfig.verifyconfiguration" },
                             Manager.GetCheckRequests(null, Root.Config).Select(c => c.Name));
            }
        }
    }
}
