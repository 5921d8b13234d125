/*
 * Calls K2ConfigManager directly in the test process, against a root five folders above the test
 * binaries. The tests check which configuration files it selects and the document it builds for
 * one. Setting MONO_EVENTLOG_TYPE to local: plus a folder makes Mono's EventLog write its entries
 * as files in a fresh folder per test, where K2Test.WaitForEvent reads them. The collection keeps
 * these tests from running in parallel with each other, since they share the running config and
 * the folders under the root. Dispose removes the written folders so each test starts empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace K2Config.Tests
{
    // in this process, whose base is the K2_ServerWS folder of the root laid out in the tests' output
    [Collection("running config")]
    public class ConfigurationRulesTests : IDisposable
    {
        static readonly string m_Root = Path.GetFullPath(Path.Combine(K2Test.Bin, "..", "..", "..", "..", ".."));
        readonly string m_Events = K2Test.NewFolder();
        readonly string m_AppData = Path.Combine(m_Root, "Standard", "Taskbuilder", "WebFramework", "LoginManager", "App_Data");
        readonly K2ConfigManager m_Manager;

        public ConfigurationRulesTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_Events);
            Directory.CreateDirectory(m_AppData);
            m_Manager = new K2ConfigManager("K2Config", true);
        }

        public void Dispose()
        {
            Directory.Delete(m_Events, true);
            Directory.Delete(Path.Combine(m_Root, "Custom"), true);
            Directory.Delete(Path.Combine(m_Root, "Standard", "Taskbuilder"), true);
            if (Directory.Exists(Path.Combine(m_Root, "Standard", "Applications", "UPie")))
            {
                Directory.Delete(Path.Combine(m_Root, "Standard", "Applications", "UPie"), true);
            }
        }

        /// <summary>
        /// Path of one company's configuration file in the layout the tests write and the manager
        /// returns.
        /// </summary>
        static string Company(string Name)
        {
            return Path.Combine(m_Root, "Custom", "Companies", Name, "Applications", "ResKit2C", "K2_Server", "Settings", "AllUsers", "Configuration.xml");
        }

        [Fact]
        public void OnlyUnverifiedOrExpiredConfigurationsWithAValidHashAreChecked()
        {
            K2Test.WriteConfiguration(Company("Unverified"), "<Code Value=\"CODE1\" Verified=\"False\" />");
            K2Test.WriteConfiguration(Company("Expired"), "<Code Value=\"CODE2\" Verified=\"True\" Expiry=\"2020-01-01T00:00:00\" />");
            K2Test.WriteConfiguration(Company("Verified"), "<Code Value=\"CODE3\" Verified=\"True\" Expiry=\"" + K2Test.Future + "\" />");
            K2Test.WriteConfiguration(Company("Broken"), "<Code Value=\"CODE4\" />");
            // Editing the file after WriteConfiguration leaves a hash computed for the old text.
            // Broken therefore fails the hash check: it is logged as 522 and not returned.
            File.WriteAllText(Company("Broken"), File.ReadAllText(Company("Broken")).Replace("CODE4", "CODE5"));

            string Key;
            string[] Files = m_Manager.GetConfigurations(false, out Key);

            // Sorted before comparing, since the order of the returned files is not fixed.
            // Verified is left out because of its future expiry and is logged as 520.
            Assert.Equal(new[] { Company("Expired"), Company("Unverified") }, Files.OrderBy(f => f));
            Assert.Equal("The configuration file " + Company("Verified") + " is verified and not expired: it is not checked.", K2Test.WaitForEvent(m_Events, 520));
            Assert.Equal("The hash of the configuration file " + Company("Broken") + " is not valid.", K2Test.WaitForEvent(m_Events, 522));
        }

        [Fact]
        public void DocumentHoldsUserInfoModulesHostsAndCompany()
        {
            File.WriteAllText(Path.Combine(m_AppData, "UserInfo.config"), "<UserInfo><Name>Mario Rossi</Name><ActivityCode>AC1</ActivityCode><Email>mario@acme.it</Email></UserInfo>");
            File.WriteAllText(Path.Combine(m_AppData, "ResKit2C.Licensed.config"), "<Configuration><Product><SalesModule name=\"BASE\"><Serial>S-1</Serial></SalesModule></Product></Configuration>");
            K2Test.WriteConfiguration(Company("Acme"), "<Code Value=\"CODE1\" />");

            XmlElement Document = m_Manager.GetConfigurationToBeChecked(Company("Acme"), "").DocumentElement;

            Assert.Equal("CODE1", Document.GetAttribute("ID"));
            // The expected user entries are upper-cased name/value pairs in this order, and the
            // activity code written in the file is not among them.
            Assert.Equal(new[] { "NAME=MARIO ROSSI", "EMAIL=MARIO@ACME.IT" }, Document.SelectNodes("User/Info").Cast<XmlElement>().Select(i => i.GetAttribute("name") + "=" + i.GetAttribute("value")));
            Assert.Equal(new[] { "BASE S-1" }, Document.SelectNodes("Modules/Module").Cast<XmlElement>().Select(m => m.GetAttribute("name") + " " + m.GetAttribute("serial")));
            // This test does not write the host and company database values; they come from the
            // root laid out in the test output.
            Assert.NotEmpty(Document.SelectNodes("Hosts/Address").Cast<XmlElement>());
            Assert.All(Document.SelectNodes("Hosts/Address").Cast<XmlElement>(), a => Assert.Equal("HOST1 m4host m4instance", a.GetAttribute("ID") + " " + a.GetAttribute("M4host") + " " + a.GetAttribute("M4instance")));
            Assert.Equal("COMPANY1 dbserver acme acmedb Acme IT123 FC456", String.Join(" ", new[] { "ID", "server", "company", "name", "companyname", "taxidnumber", "fiscalcode" }.Select(a => ((XmlElement)Document.SelectSingleNode("Companies/Database")).GetAttribute(a))));
        }

        [Fact]
        public void WithAConfigurationKeyTheDocumentHoldsItAndTheInstalledModules()
        {
            XmlDocument AllCompanies = new XmlDocument();
            AllCompanies.LoadXml("<Configuration><Key Value=\"KEY1\" /></Configuration>");
            // The AllCompanies file gets a valid hash, so its key is read rather than the file
            // being rejected the way Broken is.
            K2Test.AddHash(AllCompanies);
            Directory.CreateDirectory(Path.GetDirectoryName(Company("AllCompanies")));
            AllCompanies.Save(Company("AllCompanies"));
            Directory.CreateDirectory(Path.Combine(m_Root, "Standard", "Applications", "UPie", "Solutions", "Modules"));
            File.WriteAllText(Path.Combine(m_Root, "Standard", "Applications", "UPie", "Solutions", "Modules", "Sales.xml"), "<Module />");
            K2Test.WriteConfiguration(Company("Acme"), "<Code Value=\"CODE1\" />");

            string Key;
            // GetConfigurations hands back the key through its out parameter, and that key is
            // passed on to GetConfigurationToBeChecked.
            m_Manager.GetConfigurations(false, out Key);
            XmlElement Document = m_Manager.GetConfigurationToBeChecked(Company("Acme"), Key).DocumentElement;

            Assert.Equal("KEY1", Key);
            Assert.Equal("KEY1", ((XmlElement)Document.SelectSingleNode("User/Info[@name='CONFIGURATIONKEY']")).GetAttribute("value"));
            // This test writes no licence file. The one module expected is named from Sales.xml
            // under UPie, upper-cased and without its extension.
            Assert.Equal(new[] { "SALES" }, Document.SelectNodes("Modules/Module").Cast<XmlElement>().Select(m => m.GetAttribute("name")));
        }
    }
}
