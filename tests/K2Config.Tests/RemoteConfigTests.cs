using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using K2Service;
using Xunit;

namespace K2Config.Tests
{
    // in this process, whose running config (the test host's) points M4GOHost at the stand-in
    [Collection("running config")]
    public class RemoteConfigTests : IDisposable
    {
        readonly string m_Events = K2Test.NewFolder();
        readonly Process m_Stub;
        readonly K2ConfigManager m_Manager;

        public RemoteConfigTests()
        {
            // Set before anything logs, so entries from this process land in m_Events, where
            // WaitForEvent reads them; the Collection attribute keeps these tests from running
            // alongside others in the "running config" collection, which share this process's
            // environment and running config.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + m_Events);
            int Port = K2Test.FreePort();
            m_Stub = K2Test.StartStub(Port);
            m_Manager = new K2ConfigManager("K2Config", false);
            // Arguments in order: host, instance "K2", local timeout 5, async on, CheckOther 5,
            // and a null path, so the running config is written; the remote settings then get
            // timeout 5 with async off.
            m_Manager.SetLocalSettings("127.0.0.1:" + Port, "K2", 5, true, 5, null);
            m_Manager.SetRemoteSettings(5, false, null);
        }

        public void Dispose()
        {
            m_Stub.Kill();
            Directory.Delete(m_Events, true);
        }

        [Fact]
        public void SoapCheckOfARefusedConfigurationDeletesIt()
        {
            string File = Path.Combine(K2Test.NewFolder(), "Configuration.xml");
            K2Test.WriteConfiguration(File, "<Code Value=\"CODE1\" />");

            string Token = m_Manager.SOAP_GetToken("K2Config");
            // The request is the document GetConfigurationToBeChecked builds from the file,
            // encrypted with the dash-free token as key.
            string Request = Crypt.EncryptString(m_Manager.GetConfigurationToBeChecked(File, "").DocumentElement.OuterXml, Token.Replace("-", ""));
            m_Manager.DoCheckConfiguration(Request, Token, File, false, true);

            // The check is expected to delete the file and log event 266 naming its full path.
            Assert.False(System.IO.File.Exists(File));
            Assert.Equal("The configuration " + File + " is not verified.", K2Test.WaitForEvent(m_Events, 266));
        }

        [Fact]
        public async Task ApiGetAndUpdateConfigurationAnswerNotVerified()
        {
            string Token = await m_Manager.API_GetToken();
            string Key = Token.Replace("-", "");
            string Request = Crypt.EncryptString("<Configuration ID=\"CODE1\" />", Key);

            Assert.Equal("False", m_Manager.DecryptElement(await m_Manager.API_GetConfiguration(Request, Token), Key).Attribute("Verified").Value);
            Assert.Equal("False", m_Manager.DecryptElement(await m_Manager.API_UpdateConfiguration(Request, Token, "K2Config"), Key).Attribute("Verified").Value);
        }

        [Fact]
        public async Task TokenNeverIssuedGivesNullAndEvent795()
        {
            // A random GUID that the stub never issued; the call returns null, and the failure
            // shows only as event 795 naming the endpoint and status 400.
            string Token = Guid.NewGuid().ToString();

            Assert.Null(await m_Manager.API_GetConfiguration(Crypt.EncryptString("<Configuration />", Token.Replace("-", "")), Token));
            Assert.Contains("api/RemoteConfig/getconfiguration: 400", K2Test.WaitForEvent(m_Events, 795));
        }
    }
}
