/*
 * Checks that local and remote settings written to a copy of the shipped config read back
 * unchanged, and that a bare <configuration /> yields the defaults.
 */
using System.IO;
using Xunit;

namespace K2Config.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripOnANamedConfigAndDefaultWhereMissing()
        {
            string Folder = K2Test.NewFolder();
            string Config = Path.Combine(Folder, "K2Config.exe.config");
            File.Copy(Path.Combine(K2Test.Bin, "K2Config.exe.config"), Config);
            string Empty = Path.Combine(Folder, "Empty.config");
            File.WriteAllText(Empty, "<configuration />");
            K2ConfigManager Manager = new K2ConfigManager("K2Config", false);

            string Host, Instance;
            int LocalTimeout, CheckOther, RemoteTimeout;
            bool LocalAsync, RemoteAsync;
            // Every value except RemoteAsync differs from its default, so the round trip can't
            // pass by falling back to defaults.
            Manager.SetLocalSettings("k2host", "k2instance", 7, false, 9, Config);
            Manager.SetRemoteSettings(8, true, Config);
            Manager.GetLocalSettings(out Host, out Instance, out LocalTimeout, out LocalAsync, out CheckOther, Config);
            Manager.GetRemoteSettings(out RemoteTimeout, out RemoteAsync, Config);
            Assert.Equal(new object[] { "k2host", "k2instance", 7, false, 9, 8, true }, new object[] { Host, Instance, LocalTimeout, LocalAsync, CheckOther, RemoteTimeout, RemoteAsync });

            Manager.GetLocalSettings(out Host, out Instance, out LocalTimeout, out LocalAsync, out CheckOther, Empty);
            Manager.GetRemoteSettings(out RemoteTimeout, out RemoteAsync, Empty);
            // With no appSettings the getters fall back to host localhost, an empty instance, 5
            // for both timeouts and CheckOther, and true for both async flags.
            Assert.Equal(new object[] { "localhost", "", 5, true, 5, 5, true }, new object[] { Host, Instance, LocalTimeout, LocalAsync, CheckOther, RemoteTimeout, RemoteAsync });
            Directory.Delete(Folder, true);
        }
    }
}
