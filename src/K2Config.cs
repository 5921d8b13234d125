// Part of Resource Kit 2.0 configuration service

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Timers;
using System.Collections.Specialized;
using System.Configuration;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.ServiceProcess;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;

namespace K2Config
{
    using K2Service;

    public class K2ConfigManager : K2ServiceManager
    {
        /// <summary>
        /// Public and static, so LogSource returns this same name for every instance. Code outside
        /// the class can also change it before events are written.
        /// </summary>
        public static string m_LogSource = "Resource Kit config service";


        /// <summary>
        /// Set by RunLocalConfigCheck, and by DoCheckConfiguration when a check ran offline or came
        /// back disabled. ExecuteService passes it to GetConfigurations as bAlsoNotExpired and
        /// clears it right after, so one recovery pass rechecks every file whose hash is valid.
        /// </summary>
        private bool                    m_bRecovering = false;  // to know when it is necessary to bypass normal CSV timer if configuration key is not valid or has expired

        /// <summary>
        /// Created once by StartLocalConfigTimer and reused after that. It is null until the first
        /// start, and StopLocalConfigTimer treats null as not running.
        /// </summary>
        private K2Timer m_LocalConfigTimer;                     // the timer used to check local configuration
        /// <summary>
        /// Compared with the last write time of UserInfo.config in RunLocalConfigCheck. Null means
        /// no check has run yet, so the first check inside the allowed hours always triggers
        /// recovery.
        /// </summary>
        private DateTime? m_LocalConfigTime;                    // to know the last time configuration file was updated




        /// <summary>
        /// Always empty: this manager supplies no web-service folder.
        /// </summary>
        public override string WSFolder
        {
            get
            {
                return "";
            }
        }
        protected override string FirstTimerSetting
        {
            get
            {
                return "";
            }
        }
        protected override string FirstTimerDefault
        {
            get
            {
                return "30";    // 30 seconds when first start
            }
        }
        protected override string NormalTimerSetting
        {
            get
            {
                return "";
            }
        }
        protected override string NormalTimerDefault
        {
            get
            {
                // Random.Next excludes its upper bound, hence 90 + 1, so the minute count runs
                // from 30 to 90 inclusive and is then turned into seconds. Example: a draw of 45
                // returns "2700". A new Random is made on every read, so two reads can return
                // different intervals.
                return ((new Random()).Next(30, 90 + 1) * 60).ToString();   // random from 30 up to 90 minutes
            }
        }
        protected override string RecoverTimerSetting
        {
            get
            {
                return "";
            }
        }
        protected override string RecoverTimerDefault
        {
            get
            {
                return "30";    // 30 seconds if need to recover
            }
        }
        /// <summary>
        /// Exposes m_bRecovering to the base class. It stays true from the moment a local check or
        /// an offline or disabled verification sets it until ExecuteService clears it after
        /// collecting files; checks in that same pass may set it again.
        /// </summary>
        protected override bool IsRecovering
        {
            get
            {
                return m_bRecovering;
            }
        }
        /// <summary>
        /// The tick text comes from the resource string configTick.
        /// </summary>
        protected override string TimerTick
        {
            get
            {
                return Properties.Resources.configTick;
            }
        }
        public override string LogSource
        {
            get
            {
                return m_LogSource;
            }
        }

        /// <summary>
        /// Upper-case element names from UserInfo.config that GetConfig leaves out of the User
        /// section. GetConfig compares them with the upper-cased element name using
        /// StringCollection.Contains, so these entries must stay upper case to match.
        /// </summary>
        StringCollection m_UserInfoIgnored = new StringCollection() { "ACTIVITYCODE", "USERIDINFOS", "INTERNALAGREEMENT", "EXTENSIVEAGREEMENT", "USERSLISTAGREEMENT", "PRODUCTHASHCODE", "ISPUBLICCOMPANY" };

        /// <summary>
        /// Worked out from the program folder on the first GetConfigurations call and kept; empty
        /// means not computed yet.
        /// </summary>
        string m_CustomCompaniesFolder = String.Empty;
        /// <summary>
        /// Filled once by SetAppDataFolder and used by GetConfig and RunLocalConfigCheck to locate
        /// UserInfo.config and the licensed config files.
        /// </summary>
        string m_AppDataFolder = String.Empty;
        /// <summary>
        /// SOAP endpoint address, fetched through API_GetURL by SOAP_GetK2ServerRemoteConfig. It
        /// stays empty if the lookup gives nothing, and is then fetched again on the next call.
        /// </summary>
        string m_RemoteWS = String.Empty;

        public K2ConfigManager(string Name, bool Verbose)
            : base(Name, Verbose)
        {
        }

        /// <summary>
        /// Always reports the service as working and leaves AuxInfo untouched.
        /// </summary>
        protected override bool ServiceIsWorking(ref StringBuilder AuxInfo)
        {
            return true;
        }
        protected override bool ServiceIsWaiting()
        {
            return true;
        }

        /// <summary>
        /// One service pass. It collects the candidate configuration files, builds a request
        /// document for each, encrypts it with a freshly fetched token, and has
        /// DoCheckConfiguration verify it online and rewrite the file. Any exception, including one
        /// from the folder scan, XML loading or a duplicate module serial, ends the whole pass and
        /// is reported once. Files after the failing one wait for the next pass.
        /// </summary>
        protected override void ExecuteService()
        {
            try
            {
                string ConfigurationKey;

                // The recovery flag is passed as bAlsoNotExpired. After a local change, or an
                // offline or disabled result, every file with a valid hash is rechecked, not only
                // expired or unverified ones.
                string[] Files = GetConfigurations(m_bRecovering, out ConfigurationKey);

                // Cleared before the checks run, so DoCheckConfiguration can set it again for the
                // next pass if this pass finds an offline or disabled result.
                m_bRecovering = false;

                if (Files != null)
                {
                    foreach (string File in Files)
                    {
                        XmlDocument xml = GetConfigurationToBeChecked(File, ConfigurationKey);
                        if (xml != null)
                        {
                            StringBuilder sb = new StringBuilder (200);
                            sb.AppendFormat(Properties.Resources.cfgToBeChecked, File);
                            ReportInformation(sb.ToString(), 265 /*EVENT*/, true);

                            // A new token is requested for each file, and the code blocks on the
                            // task. API_GetToken reports its own failures and returns an empty
                            // string instead of throwing.
                            System.Threading.Tasks.Task<string> TokenTask = API_GetToken();
                            TokenTask.ConfigureAwait(false);
                            TokenTask.Wait();
                            string Token = TokenTask.Result;
                            string Request = String.Empty;
                            // With no token, Request stays empty and DoCheckConfiguration skips
                            // the remote call. It then handles the file as offline: it marks
                            // OffLine, writes Verified as False and sets the recovery flag.
                            if (!String.IsNullOrWhiteSpace(Token))
                            {
#pragma warning disable CA1307 // Specify StringComparison
                                // The dashes are stripped from the token before it is used as the
                                // key. DoCheckConfiguration strips them the same way before
                                // DecryptElement, so the two must match.
                                Request = Crypt.EncryptString(xml.DocumentElement.OuterXml, Token.Replace("-", ""));
#pragma warning restore CA1307 // Specify StringComparison
                            }
                            // bSetRecovery true lets an offline or disabled result schedule a
                            // recovery pass. bSOAP false selects the REST verification call.
                            DoCheckConfiguration(Request, Token, File, true, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ReportException(e, 793 /*EVENT*/);
            }

        }

        /// <summary>
        /// Maps each serial to the name of its sales module, reading
        /// Configuration/Product/SalesModule below the document element. Modules without a
        /// non-blank name attribute, and blank Serial elements, are skipped. OrderedDictionary.Add
        /// throws ArgumentException when a serial is already present. That exception reaches
        /// ExecuteService's handler and ends that pass.
        /// </summary>
        void AddModules (ref OrderedDictionary Modules, XmlDocument XmlProd)
        {
            foreach (XmlNode xmlSalesModule in XmlProd.DocumentElement.SelectNodes("Configuration/Product/SalesModule"))
            {
                if (xmlSalesModule.Attributes != null && xmlSalesModule.Attributes["name"] != null && !String.IsNullOrWhiteSpace(xmlSalesModule.Attributes["name"].Value))
                {
                    foreach (XmlNode xmlSerial in xmlSalesModule.SelectNodes("Serial"))
                    {
                        if (!String.IsNullOrWhiteSpace(xmlSerial.InnerText))
                        {
                            // Key is the serial and value is the module name, so one name can
                            // appear under several serials but each serial only once.
                            Modules.Add(xmlSerial.InnerText, xmlSalesModule.Attributes["name"].Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the custom folder tree for Configuration.xml files and sorts them by path into key
        /// files and candidate files. ConfigurationKey comes from a key file whose hash checks out
        /// and whose Key element has a non-blank Value; if there are several, the last valid one
        /// found wins. A candidate is returned when its hash checks out and it is due. Returns
        /// null, not an empty array, when no file qualifies. Directory.GetFiles throws if the
        /// folder does not exist.
        /// </summary>
        public string[] GetConfigurations (bool bAlsoNotExpired, out string ConfigurationKey)
        {
            ConfigurationKey = string.Empty;

            string[] Configurations = null;

            if (String.IsNullOrWhiteSpace(m_CustomCompaniesFolder))
            {
                // Maps the program folder to the Custom folder by replacing either known Standard
                // subpath. The work is done in backslash form and then converted back to the
                // platform separator. Example: a base directory of
                // X\Standard\Applications\ResKit2C\K2_Server\K2_ServerWS gives X\Custom\. If
                // neither subpath matches, the base directory itself, with a trailing separator,
                // is scanned.
                m_CustomCompaniesFolder = (AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "\\").Replace(Path.DirectorySeparatorChar, '\\').Replace("\\Standard\\Applications\\ResKit2C\\K2_Server\\K2_ServerWS\\", "\\Custom\\").Replace("\\Standard\\Applications\\ResKit2C\\K2_Server\\Files\\Others\\", "\\Custom\\").Replace('\\', Path.DirectorySeparatorChar);
            }


            string[] XmlDBFiles = Directory.GetFiles(m_CustomCompaniesFolder, "Configuration.xml", SearchOption.AllDirectories);
            if (Verbose)
            {
                if (XmlDBFiles == null || XmlDBFiles.Length < 1)
                {
                    StringBuilder sb = new StringBuilder(200);
                    sb.AppendFormat(Properties.Resources.noCfgFileFound, m_CustomCompaniesFolder);
                    ReportInformation(sb.ToString(), 517 /*EVENT*/, true);
                }
            }
            foreach (string file in XmlDBFiles)
            {
                // This test must come before the next one, because the AllCompanies path ends with
                // the same Applications\...\Settings\AllUsers\Configuration.xml suffix that the
                // next test looks for. Swapping the two tests would treat the key file as a
                // candidate. Requiring an index above zero means the match cannot begin at the
                // very start of the path.
                if (file.Replace(Path.DirectorySeparatorChar, '\\').IndexOf("\\Custom\\Companies\\AllCompanies\\Applications\\ResKit2C\\K2_Server\\Settings\\AllUsers\\Configuration.xml") > 0)
                {
                    XmlDocument xmlDBResKit2C = new XmlDocument();
                    xmlDBResKit2C.Load(file);

                    // Only the presence of the Key element decides whether the file is usable. Its
                    // Value is read later, and only after the hash matches.
                    XmlNode xmlConfigurationKey = xmlDBResKit2C.SelectSingleNode("Configuration/Key");

                    if (xmlConfigurationKey != null)
                    {
                        //check hash
                        string sHash = string.Empty;
                        // Walks the root's children backwards so that RemoveChild does not shift
                        // the nodes still to visit. The first CDATA met is the last one in the
                        // file, and it is taken as the stored hash. All text and CDATA children
                        // are removed, so the remaining OuterXml is exactly what the hash covers.
                        for (int i = (xmlDBResKit2C.DocumentElement.ChildNodes.Count - 1); i >= 0; i--)
                        {
                            XmlNode xn = xmlDBResKit2C.DocumentElement.ChildNodes[i];
                            if (xn.NodeType == XmlNodeType.CDATA && String.IsNullOrWhiteSpace (sHash))
                            {
                                sHash = xn.Value;
                            }

                            if (xn.NodeType == XmlNodeType.Text || xn.NodeType == XmlNodeType.CDATA)
                            {
                                xmlDBResKit2C.DocumentElement.RemoveChild(xn);
                            }
                        }
                        if (!String.IsNullOrWhiteSpace (sHash))
                        {
                            SHA512Managed sha = new SHA512Managed();
                            // Hashes the ASCII bytes of the stripped root with SHA-512 and writes
                            // the 64 bytes as 128 upper-case hex digits; for example, byte 0x0A
                            // becomes "0A". EncryptConfigValue of that string must equal the
                            // stored CDATA exactly.
                            Byte[] sbytes = sha.ComputeHash(Encoding.ASCII.GetBytes(xmlDBResKit2C.DocumentElement.OuterXml));
                            string shashString = string.Empty;
                            for (int i = 0; i < sbytes.Length; i++)
                            {
#pragma warning disable CA1305 // Specify IFormatProvider
                                shashString += string.Format("{0:X2}", sbytes[i]);
#pragma warning restore CA1305 // Specify IFormatProvider
                            }

                            if (sHash == EncryptConfigValue(shashString))
                            {
                                // A matching hash with a missing or blank Value leaves
                                // ConfigurationKey unchanged: empty, unless an earlier key file
                                // already set it.
                                if (xmlConfigurationKey.Attributes["Value"] != null && !String.IsNullOrWhiteSpace(xmlConfigurationKey.Attributes["Value"].Value))
                                {
                                    ConfigurationKey = xmlConfigurationKey.Attributes["Value"].Value;
                                }
                            }
                            else
                            {
                                if (Verbose)
                                {
                                    StringBuilder sb = new StringBuilder(200);
                                    sb.AppendFormat(Properties.Resources.invalidHashCfgFile, file);
                                    ReportInformation(sb.ToString(), 522 /*EVENT*/, true);
                                }
                            }
                        }
                        else
                        {
                            if (Verbose)
                            {
                                StringBuilder sb = new StringBuilder(200);
                                sb.AppendFormat(Properties.Resources.noHashCfgFile, file);
                                ReportInformation(sb.ToString(), 521 /*EVENT*/, true);
                            }
                        }
                    }
                    else
                    {
                        if (Verbose)
                        {
                            StringBuilder sb = new StringBuilder(200);
                            sb.AppendFormat(Properties.Resources.invalidCfgFile, file);
                            ReportInformation(sb.ToString(), 519 /*EVENT*/, true);
                        }
                    }
                }
                else if (file.Replace(Path.DirectorySeparatorChar, '\\').IndexOf("\\Applications\\ResKit2C\\K2_Server\\Settings\\AllUsers\\Configuration.xml") > 0)
                {
                    XmlDocument xmlConfiguration = new XmlDocument();
                    xmlConfiguration.Load(file);

                    DateTime expiry = DateTime.MinValue;

                    XmlNode xmlCode = xmlConfiguration.SelectSingleNode("Configuration/Code");
                    XmlNode xmlHost = xmlConfiguration.SelectSingleNode("Configuration/Host");
                    XmlNode xmlCompany = xmlConfiguration.SelectSingleNode("Configuration/Company");

                    if (xmlCode != null && xmlHost != null && xmlCompany != null)
                    {
                        // A file is due when Expiry is missing or parses to a moment before now;
                        // an Expiry that fails to parse counts as not expired. Verified counts as
                        // unset when it is missing or exactly "False", so any other text, even
                        // "false", reads as verified.
                        bool bWasExpired = ((xmlCode.Attributes["Expiry"] == null) ||
                                            (DateTime.TryParse(xmlCode.Attributes["Expiry"].Value, out expiry) &&
                                             expiry < DateTime.Now));
                        bool bNotVerified =  (xmlCode.Attributes["Verified"] == null ||
                                xmlCode.Attributes["Verified"].Value == Boolean.FalseString);

                        // Files that are not due are only logged, when verbose, and are not
                        // returned. The hash is checked only for due files.
                        if (bWasExpired || bAlsoNotExpired || bNotVerified)
                        {
                            //check hash
                            string sHash = string.Empty;
                            // Same stripping and hash test as for the key file; a candidate with a
                            // missing or wrong hash is left out.
                            for (int i = (xmlConfiguration.DocumentElement.ChildNodes.Count - 1); i >= 0; i--)
                            {
                                XmlNode xn = xmlConfiguration.DocumentElement.ChildNodes[i];
                                if (xn.NodeType == XmlNodeType.CDATA && String.IsNullOrWhiteSpace(sHash))
                                {
                                    sHash = xn.Value;
                                }

                                if (xn.NodeType == XmlNodeType.Text || xn.NodeType == XmlNodeType.CDATA)
                                {
                                    xmlConfiguration.DocumentElement.RemoveChild(xn);
                                }
                            }
                            if (!String.IsNullOrWhiteSpace(sHash))
                            {
                                SHA512Managed sha = new SHA512Managed();
                                Byte[] sbytes = sha.ComputeHash(Encoding.ASCII.GetBytes(xmlConfiguration.DocumentElement.OuterXml));
                                string shashString = string.Empty;
                                for (int i = 0; i < sbytes.Length; i++)
                                {
#pragma warning disable CA1305 // Specify IFormatProvider
                                    shashString += string.Format("{0:X2}", sbytes[i]);
#pragma warning restore CA1305 // Specify IFormatProvider
                                }

                                if (sHash == EncryptConfigValue(shashString))
                                {
                                    // The array grows by one for each accepted file, so it stays
                                    // null until the first match and the caller can test for null.
                                    if (Configurations == null)
                                    {
                                        Configurations = new string[1] { file };
                                    }
                                    else
                                    {
                                        Array.Resize(ref Configurations, Configurations.Length + 1);
                                        Configurations[Configurations.Length - 1] = file;
                                    }
                                }
                                else
                                {
                                    if (Verbose)
                                    {
                                        StringBuilder sb = new StringBuilder(200);
                                        sb.AppendFormat(Properties.Resources.invalidHashCfgFile, file);
                                        ReportInformation(sb.ToString(), 522 /*EVENT*/, true);
                                    }
                                }
                            }
                            else
                            {
                                if (Verbose)
                                {
                                    StringBuilder sb = new StringBuilder(200);
                                    sb.AppendFormat(Properties.Resources.noHashCfgFile, file);
                                    ReportInformation(sb.ToString(), 521 /*EVENT*/, true);
                                }
                            }
                        }
                        else
                        {
                            if (Verbose)
                            {
                                StringBuilder sb = new StringBuilder(200);
                                sb.AppendFormat(Properties.Resources.notToBeCheckedCfgFile, file);
                                ReportInformation(sb.ToString(), 520 /*EVENT*/, true);
                            }
                        }

                    }
                    else
                    {
                        if (Verbose)
                        {
                            StringBuilder sb = new StringBuilder(200);
                            sb.AppendFormat(Properties.Resources.invalidCfgFile, file);
                            ReportInformation(sb.ToString(), 519 /*EVENT*/, true);
                        }
                    }
                }
                else
                {
                    // Any other Configuration.xml in the tree is ignored and only logged when
                    // verbose.
                    if (Verbose)
                    {
                        StringBuilder sb = new StringBuilder(200);
                        sb.AppendFormat(Properties.Resources.badCfgFilePath, file);
                        ReportInformation(sb.ToString(), 518 /*EVENT*/, true);
                    }
                }
            }
            return Configurations;
        }
        /// <summary>
        /// Loads a candidate file and rebuilds that same XmlDocument into the request sent for
        /// verification. The result has root attributes ID and expiry, followed by User, Modules,
        /// Hosts and Companies sections. Returns null, after an optional log, when Code, Host or
        /// Company is missing or one of their Value attributes is blank. The file on disk is not
        /// written. ConfigurationKey decides both whether a CONFIGURATIONKEY entry is added and how
        /// modules are gathered.
        /// </summary>
        public XmlDocument GetConfigurationToBeChecked(string ConfigurationFile, string ConfigurationKey)
        {
            XmlDocument xmlConfiguration = new XmlDocument();
            xmlConfiguration.Load(ConfigurationFile);

            DateTime expiry = DateTime.MinValue;

            XmlNode xmlCode = xmlConfiguration.SelectSingleNode("Configuration/Code");
            XmlNode xmlHost = xmlConfiguration.SelectSingleNode("Configuration/Host");
            XmlNode xmlCompany = xmlConfiguration.SelectSingleNode("Configuration/Company");

            if (xmlCode != null && xmlHost != null && xmlCompany != null)
            {
                //remove children
                for (int i = (xmlConfiguration.DocumentElement.ChildNodes.Count - 1); i >= 0; i--)
                {
                    XmlNode xn = xmlConfiguration.DocumentElement.ChildNodes[i];
                    if (xn.NodeType == XmlNodeType.Text || xn.NodeType == XmlNodeType.CDATA)
                    {
                        xmlConfiguration.DocumentElement.RemoveChild(xn);
                    }
                }


                // All three Value attributes are required. The other Host and Company attributes
                // are optional and become empty strings when missing.
                if (xmlCode.Attributes["Value"] != null && !String.IsNullOrWhiteSpace(xmlCode.Attributes["Value"].Value) &&
                    xmlHost.Attributes["Value"] != null && !String.IsNullOrWhiteSpace(xmlHost.Attributes["Value"].Value) &&
                    xmlCompany.Attributes["Value"] != null && !String.IsNullOrWhiteSpace(xmlCompany.Attributes["Value"].Value))
                {
                    string ActivityCode = xmlCode.Attributes["Value"].Value;
                    string HostID = xmlHost.Attributes["Value"].Value;
                    string M4GOhost = string.Empty;
                    string M4GOinstance = string.Empty;
                    if (xmlHost.Attributes["M4GOhost"] != null)
                    {
                        M4GOhost = xmlHost.Attributes["M4GOhost"].Value;
                    }
                    if (xmlHost.Attributes["M4GOinstance"] != null)
                    {
                        M4GOinstance = xmlHost.Attributes["M4GOinstance"].Value;
                    }
                    string CompanyID = xmlCompany.Attributes["Value"].Value;
                    string DBServer = string.Empty;
                    string Company = string.Empty;
                    string DBName = string.Empty;
                    string companyname = string.Empty;
                    string taxidnumber = string.Empty;
                    string fiscalcode = string.Empty;
                    if (xmlCompany.Attributes["DBServer"] != null)
                    {
                        DBServer = xmlCompany.Attributes["DBServer"].Value;
                    }
                    if (xmlCompany.Attributes["Company"] != null)
                    {
                        Company = xmlCompany.Attributes["Company"].Value;
                    }
                    if (xmlCompany.Attributes["DBName"] != null)
                    {
                        DBName = xmlCompany.Attributes["DBName"].Value;
                    }
                    if (xmlCompany.Attributes["CompanyName"] != null)
                    {
                        companyname = xmlCompany.Attributes["CompanyName"].Value;
                    }
                    if (xmlCompany.Attributes["TaxIdNumber"] != null)
                    {
                        taxidnumber = xmlCompany.Attributes["TaxIdNumber"].Value;
                    }
                    if (xmlCompany.Attributes["FiscalCode"] != null)
                    {
                        fiscalcode = xmlCompany.Attributes["FiscalCode"].Value;
                    }

                    // Every value is captured first because RemoveAll drops every child and every
                    // attribute of the root, including the Code, Host and Company nodes read
                    // above. Only the root element itself, with its name, is kept.
                    xmlConfiguration.DocumentElement.RemoveAll();

                    XmlAttribute xmlAttrId = xmlConfiguration.CreateAttribute("ID");
                    xmlConfiguration.DocumentElement.Attributes.Append(xmlAttrId);
                    xmlAttrId.Value = ActivityCode;

                    XmlAttribute xmlAttrExpiry = xmlConfiguration.CreateAttribute("expiry");
                    xmlConfiguration.DocumentElement.Attributes.Append(xmlAttrExpiry);
                    // Written in the sortable "s" pattern with invariant culture, so the text is
                    // yyyy-MM-ddTHH:mm:ss whatever the machine's locale.
                    xmlAttrExpiry.Value = expiry.ToString("s", DateTimeFormatInfo.InvariantInfo);

                    // ADD USER

                    XmlElement xmlUser = xmlConfiguration.CreateElement("User");
                    xmlConfiguration.DocumentElement.AppendChild(xmlUser);

                    // When present, the key entry is the first Info child of User, ahead of the
                    // entries from UserInfo.config.
                    if (!string.IsNullOrWhiteSpace(ConfigurationKey))
                    {
                        XmlElement xmlInfo = xmlConfiguration.CreateElement("Info");
                        xmlUser.AppendChild(xmlInfo);

                        XmlAttribute xmlAttrName = xmlConfiguration.CreateAttribute("name");
                        xmlInfo.Attributes.Append(xmlAttrName);
                        xmlAttrName.Value = "CONFIGURATIONKEY";

                        XmlAttribute xmlAttrValue = xmlConfiguration.CreateAttribute("value");
                        xmlInfo.Attributes.Append(xmlAttrValue);
                        xmlAttrValue.Value = ConfigurationKey;
                    }

                    // A scratch document with a User root collects the Info elements from
                    // UserInfo.config. They are then imported, because a node cannot be appended
                    // to a different XmlDocument without ImportNode.
                    XmlDocument xmlDBUsers = new XmlDocument();
                    xmlDBUsers.AppendChild(xmlDBUsers.CreateElement("User"));
                    GetConfig(ref xmlDBUsers, null, false);

                    foreach (XmlElement xmlInfo in xmlDBUsers.DocumentElement.ChildNodes)
                    {
                        xmlUser.AppendChild(xmlConfiguration.ImportNode(xmlInfo, true));
                    }


                    // ADD SALES MODULES

                    XmlElement xmlSalesModules = xmlConfiguration.CreateElement("Modules");
                    xmlConfiguration.DocumentElement.AppendChild(xmlSalesModules);

                    // Without a key, modules come from the licensed config of each of four
                    // applications, keyed by serial, so each Module carries both a name and a
                    // serial. ResKit2C must exist, and a missing file is reported as an error; the
                    // other three are read with IgnoreIfMissing.
                    if (string.IsNullOrWhiteSpace(ConfigurationKey))
                    {
                        OrderedDictionary SalesModules = new OrderedDictionary();

                        XmlDocument XmlProd = new XmlDocument();
                        XmlProd.AppendChild(XmlProd.CreateElement("Application"));

                        GetConfig(ref XmlProd, "ResKit2C", false);
                        AddModules(ref SalesModules, XmlProd);
                        // Clearing the Application root between calls stops AddModules from
                        // reading the previous application's modules again. Reading them twice
                        // would add their serials twice and throw.
                        XmlProd.DocumentElement.RemoveAll();

                        GetConfig(ref XmlProd, "UPie", true);
                        AddModules(ref SalesModules, XmlProd);
                        XmlProd.DocumentElement.RemoveAll();

                        GetConfig(ref XmlProd, "Express", true);
                        AddModules(ref SalesModules, XmlProd);
                        XmlProd.DocumentElement.RemoveAll();

                        GetConfig(ref XmlProd, "QnR", true);
                        AddModules(ref SalesModules, XmlProd);

                        // Keys come out in insertion order, so modules appear application by
                        // application, in the order they were read.
                        foreach (string sales in SalesModules.Keys)
                        {
                            XmlElement xmlModule = xmlConfiguration.CreateElement("Module");
                            xmlSalesModules.AppendChild(xmlModule);

                            XmlAttribute xmlAttrName = xmlConfiguration.CreateAttribute("name");
                            xmlModule.Attributes.Append(xmlAttrName);
                            xmlAttrName.Value = SalesModules[sales].ToString();

                            XmlAttribute xmlAttrSerial = xmlConfiguration.CreateAttribute("serial");
                            xmlModule.Attributes.Append(xmlAttrSerial);
                            xmlAttrSerial.Value = sales;
                        }
                    }
                    else
                    {
                        // With a key, module names come from file names instead. The path up to
                        // \Custom\ is replaced by \Standard\Applications\, and each application's
                        // Solutions\Modules folder is listed. Example: X\Custom\Companies\... with
                        // file X\Standard\Applications\UPie\Solutions\Modules\sales.xml gives a
                        // Module named SALES with no serial. Missing folders are skipped.
                        string sResKitFolder = ConfigurationFile.Substring(0, ConfigurationFile.Replace(Path.DirectorySeparatorChar, '\\').IndexOf("\\Custom\\")) + "\\Standard\\Applications\\";
                        foreach (string app in new string[] { "ResKit2C", "UPie", "Express", "QnR" })
                        {
                            string sModulesFolder = (sResKitFolder + app + "\\Solutions\\Modules").Replace('\\', Path.DirectorySeparatorChar);
                            if (Directory.Exists(sModulesFolder))
                            {
                                foreach (string s in Directory.EnumerateFiles(sModulesFolder, "*.xml"))
                                {
                                    XmlNode xmlModule  = xmlConfiguration.CreateElement("Module");
                                    xmlSalesModules.AppendChild(xmlModule);

                                    XmlAttribute xmlAttrName = xmlConfiguration.CreateAttribute("name");
#pragma warning disable CA1307 // Specify StringComparison
                                    xmlAttrName.Value = Path.GetFileNameWithoutExtension(s).ToUpper();
#pragma warning restore CA1307 // Specify StringComparison
                                    if (xmlModule.Attributes != null)
                                    {
                                        xmlModule.Attributes.Append(xmlAttrName);
                                    }
                                }
                            }
                        }
                    }

                    // ADD HOSTS

                    XmlElement xmlHosts = xmlConfiguration.CreateElement("Hosts");
                    xmlConfiguration.DocumentElement.AppendChild(xmlHosts);

                    // Adds one Address element for each IPv4 unicast address on every interface
                    // that is up and not loopback. An adapter with two such addresses gives two
                    // entries that share the same MAC and DNS suffix. IPv6 addresses are skipped,
                    // and with no matching address Hosts stays empty.
                    foreach (NetworkInterface N in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (N.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            N.OperationalStatus == OperationalStatus.Up)
                        {
                            IPInterfaceProperties IP = N.GetIPProperties();
                            foreach (var address in IP.UnicastAddresses)
                            {
                                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    XmlElement xmlAddress = xmlConfiguration.CreateElement("Address");
                                    xmlHosts.AppendChild(xmlAddress);

                                    XmlAttribute xmlAttrID = xmlConfiguration.CreateAttribute("ID");
                                    xmlAddress.Attributes.Append(xmlAttrID);
                                    // Every entry carries the same HostID and machine name. Only
                                    // MAC, IP and DNS suffix change from one interface to the
                                    // next.
                                    xmlAttrID.Value = HostID;

                                    XmlAttribute xmlAttrName = xmlConfiguration.CreateAttribute("name");
                                    xmlAddress.Attributes.Append(xmlAttrName);
                                    xmlAttrName.Value = Dns.GetHostName().ToUpper();

                                    XmlAttribute xmlAttrMAC = xmlConfiguration.CreateAttribute("MAC");
                                    xmlAddress.Attributes.Append(xmlAttrMAC);
                                    xmlAttrMAC.Value = N.GetPhysicalAddress().ToString().ToUpper();

                                    XmlAttribute xmlAttrCurrent = xmlConfiguration.CreateAttribute("current");
                                    xmlAddress.Attributes.Append(xmlAttrCurrent);
                                    xmlAttrCurrent.Value = Boolean.TrueString;

                                    // The values read from the file's M4GOhost and M4GOinstance
                                    // attributes are sent under the names M4host and M4instance.
                                    XmlAttribute xmlAttrM4GOhost = xmlConfiguration.CreateAttribute("M4host");
                                    xmlAddress.Attributes.Append(xmlAttrM4GOhost);
                                    xmlAttrM4GOhost.Value = M4GOhost;

                                    XmlAttribute xmlAttrM4GOinstance = xmlConfiguration.CreateAttribute("M4instance");
                                    xmlAddress.Attributes.Append(xmlAttrM4GOinstance);
                                    xmlAttrM4GOinstance.Value = M4GOinstance;

                                    XmlAttribute xmlAttrIP = xmlConfiguration.CreateAttribute("IP");
                                    xmlAddress.Attributes.Append(xmlAttrIP);
#pragma warning disable CA1305 // Specify IFormatProvider
                                    xmlAttrIP.Value = address.Address.ToString().ToUpper();
#pragma warning restore CA1305 // Specify IFormatProvider

                                    XmlAttribute xmlAttrDNSsuffix = xmlConfiguration.CreateAttribute("DNSsuffix");
                                    xmlAddress.Attributes.Append(xmlAttrDNSsuffix);
#pragma warning disable CA1305 // Specify IFormatProvider
                                    xmlAttrDNSsuffix.Value = IP.DnsSuffix.ToUpper();
#pragma warning restore CA1305 // Specify IFormatProvider
                                }
                            }
                        }
                    }


                    // ADD COMPANIES

                    XmlElement xmlCompanies = xmlConfiguration.CreateElement("Companies");
                    xmlConfiguration.DocumentElement.AppendChild(xmlCompanies);

                    // Exactly one Database entry is written, for the company named in the file,
                    // and it is flagged current.
                    XmlElement xmlDB = xmlConfiguration.CreateElement("Database");
                    xmlCompanies.AppendChild(xmlDB);

                    XmlAttribute xmlAttrCompanyID = xmlConfiguration.CreateAttribute("ID");
                    xmlDB.Attributes.Append(xmlAttrCompanyID);
                    xmlAttrCompanyID.Value = CompanyID;

                    XmlAttribute xmlAttrDBServer = xmlConfiguration.CreateAttribute("server");
                    xmlDB.Attributes.Append(xmlAttrDBServer);
                    xmlAttrDBServer.Value = DBServer;

                    XmlAttribute xmlAttrCompany = xmlConfiguration.CreateAttribute("company");
                    xmlDB.Attributes.Append(xmlAttrCompany);
                    xmlAttrCompany.Value = Company;

                    XmlAttribute xmlAttrCurrentCompany = xmlConfiguration.CreateAttribute("current");
                    xmlDB.Attributes.Append(xmlAttrCurrentCompany);
                    xmlAttrCurrentCompany.Value = Boolean.TrueString;

                    XmlAttribute xmlAttrDBName = xmlConfiguration.CreateAttribute("name");
                    xmlDB.Attributes.Append(xmlAttrDBName);
                    xmlAttrDBName.Value = DBName;

                    XmlAttribute xmlAttrCompanyName = xmlConfiguration.CreateAttribute("companyname");
                    xmlDB.Attributes.Append(xmlAttrCompanyName);
                    xmlAttrCompanyName.Value = companyname;

                    XmlAttribute xmlAttrTaxIdNumber = xmlConfiguration.CreateAttribute("taxidnumber");
                    xmlDB.Attributes.Append(xmlAttrTaxIdNumber);
                    xmlAttrTaxIdNumber.Value = taxidnumber;

                    XmlAttribute xmlAttrFiscalCode = xmlConfiguration.CreateAttribute("fiscalcode");
                    xmlDB.Attributes.Append(xmlAttrFiscalCode);
                    xmlAttrFiscalCode.Value = fiscalcode;

                    return xmlConfiguration;
                }
                else
                {
                    if (Verbose)
                    {
                        StringBuilder sb = new StringBuilder(200);
                        sb.AppendFormat(Properties.Resources.noIDsCfgFile, ConfigurationFile);
                        ReportInformation(sb.ToString(), 523 /*EVENT*/, true);
                    }
                }
            }
            else
            {
                if (Verbose)
                {
                    StringBuilder sb = new StringBuilder(200);
                    sb.AppendFormat(Properties.Resources.invalidCfgFile, ConfigurationFile);
                    ReportInformation(sb.ToString(), 519 /*EVENT*/, true);
                }
            }
            return null;
        }

        /// <summary>
        /// Verifies one configuration remotely and records the outcome in the file. If the answer
        /// cannot be decrypted, or is neither verified nor disabled, the file is deleted. A
        /// verified or disabled answer, or no answer at all (offline), reloads the file; if its
        /// stored hash still matches, the Code attributes and a fresh hash are rewritten. The
        /// result is logged as verified or not in every case, including when the file was deleted
        /// or left unchanged.
        /// </summary>
        public void DoCheckConfiguration(string Request, string Token, string ConfigurationFile, bool bSetRecovery, bool bSOAP)
        {
            bool verified = false;
            bool offline = false;
            DateTime expiry = DateTime.MinValue;
            string disabled = String.Empty;

            XmlDocument xmlCfg = null;
            XElement xmlCheck = null;



            // A blank Request or Token skips the call entirely, so xmlCheck stays null and the
            // file is handled as offline. bSOAP selects the SOAP service; otherwise the REST
            // endpoint is called and waited on synchronously.
            if (!String.IsNullOrWhiteSpace(Request) && !String.IsNullOrWhiteSpace(Token))
            {
                if (bSOAP)
                {
                    xmlCheck = SOAP_VerifyConfiguration(Request, Token);
                }
                else
                {
                    System.Threading.Tasks.Task<XElement> CheckTask = (API_VerifyConfiguration(Request, Token, "API winsvc", false));
                    CheckTask.ConfigureAwait(false);
                    CheckTask.Wait();
                    xmlCheck = CheckTask.Result;
                }
            }

            // A failed call also returns null and falls into the offline branch. Only a reply that
            // actually arrives can lead to deletion.
            if (xmlCheck != null)
            {
                // When DecryptElement yields null, the file is deleted and nothing more is written
                // to it.
                XElement xmlMSG = DecryptElement (xmlCheck, Token.Replace("-", ""));
                if (xmlMSG == null)
                {
                    File.Delete(ConfigurationFile);
                }
                else
                {
                    if (xmlMSG.Attribute("Verified") != null)
                    {
                        // Missing or unparsable values keep the defaults set at the top: verified
                        // false, expiry DateTime.MinValue and disabled empty.
                        Boolean.TryParse(xmlMSG.Attribute("Verified").Value, out verified);
                    }

                    if (xmlMSG.Attribute("Expiry") != null)
                    {
                        DateTime.TryParse(xmlMSG.Attribute("Expiry").Value, out expiry);
                    }

                    if (xmlMSG.Attribute("Disabled") != null)
                    {
                        disabled = xmlMSG.Attribute("Disabled").Value;
                    }

                    // A reply that is not verified still keeps the file if it carries any Disabled
                    // text. Otherwise the file is deleted and the method only logs.
                    if (!verified && String.IsNullOrWhiteSpace (disabled))
                    {
                        File.Delete(ConfigurationFile);
                    }
                    else
                    {
                        xmlCfg = new XmlDocument();
                        xmlCfg.Load(ConfigurationFile);
                    }
                }
            }
            else
            {
                // Offline: the file is kept, only its status attributes change below, and verified
                // stays false.
                xmlCfg = new XmlDocument();
                xmlCfg.Load(ConfigurationFile);
                offline = true;
            }

            if (xmlCfg != null)
            {
                if (bSetRecovery)
                {
                    // Offline or disabled results set the recovery flag so the next pass rechecks
                    // all valid files. A verified result never clears the flag here.
                    if (offline || !String.IsNullOrWhiteSpace(disabled))
                        m_bRecovering = true;
                }
                //update status
                XmlNode xmlCode = xmlCfg.SelectSingleNode("Configuration/Code");


                if (xmlCode != null)
                {
                    //check hash
                    string sCdataText = string.Empty;
                    // Same strip-and-hash test as in GetConfigurations, run on the freshly loaded
                    // file. If the stored hash no longer matches, nothing is written and the file
                    // stays as it was.
                    for (int i = (xmlCfg.DocumentElement.ChildNodes.Count - 1); i >= 0; i--)
                    {
                        XmlNode xn = xmlCfg.DocumentElement.ChildNodes[i];
                        if (xn.NodeType == XmlNodeType.CDATA && String.IsNullOrWhiteSpace (sCdataText))
                        {
                            sCdataText = xn.Value;
                        }
                        if (xn.NodeType == XmlNodeType.Text || xn.NodeType == XmlNodeType.CDATA)
                        {
                            xmlCfg.DocumentElement.RemoveChild(xn);
                        }
                    }

                    if (!String.IsNullOrWhiteSpace (sCdataText))
                    {
                        SHA512 sha = new SHA512Managed();
                        Byte[] sbytes = sha.ComputeHash(Encoding.ASCII.GetBytes(xmlCfg.DocumentElement.OuterXml));
                        string shashString = string.Empty;
                        for (int i = 0; i < sbytes.Length; i++)
                        {
#pragma warning disable CA1305 // Specify IFormatProvider
                            shashString += string.Format("{0:X2}", sbytes[i]);
#pragma warning restore CA1305 // Specify IFormatProvider
                        }

                        if (sCdataText == EncryptConfigValue(shashString))
                        {

                            // Verified is always rewritten, so an offline pass stores "False" even
                            // if the file was verified before.
                            if (xmlCode.Attributes["Verified"] == null)
                            {
                                xmlCode.Attributes.Append(xmlCfg.CreateAttribute("Verified"));
                            }
                            if (xmlCode.Attributes["Verified"] != null)
                            {
                                xmlCode.Attributes["Verified"].Value = verified.ToString();
                            }
                            // Disabled follows the reply: it is set to the reply's text when
                            // present and removed otherwise, which also removes it after an
                            // offline pass.
                            if (!String.IsNullOrWhiteSpace(disabled))
                            {
                                if (xmlCode.Attributes["Disabled"] == null)
                                {
                                    xmlCode.Attributes.Append(xmlCfg.CreateAttribute("Disabled"));
                                }
                                if (xmlCode.Attributes["Disabled"] != null)
                                {
                                    xmlCode.Attributes["Disabled"].Value = disabled;
                                }
                            }
                            else
                            {
                                if (xmlCode.Attributes["Disabled"] != null)
                                {
                                    xmlCode.Attributes.Remove(xmlCode.Attributes["Disabled"]);
                                }
                            }

                            // A year of 1900 or later counts as a real expiry. The MinValue
                            // default (year 1) from a missing or unparsable Expiry removes the
                            // attribute. Example: when offline, expiry stays at MinValue, so any
                            // stored Expiry is dropped and GetConfigurations will then see the
                            // file as due.
                            if (expiry.Year >= 1900)
                            {
                                if (xmlCode.Attributes["Expiry"] == null)
                                {
                                    xmlCode.Attributes.Append(xmlCfg.CreateAttribute("Expiry"));
                                }
                                if (xmlCode.Attributes["Expiry"] != null)
                                {
                                    xmlCode.Attributes["Expiry"].Value = expiry.ToString("s", DateTimeFormatInfo.InvariantInfo);
                                }
                            }
                            else
                            {
                                if (xmlCode.Attributes["Expiry"] != null)
                                {
                                    xmlCode.Attributes.Remove(xmlCode.Attributes["Expiry"]);
                                }
                            }


                            // OffLine is written as "True" only in the offline case, and removed
                            // after any answered check.
                            if (offline)
                            {
                                if (xmlCode.Attributes["OffLine"] == null)
                                {
                                    xmlCode.Attributes.Append(xmlCfg.CreateAttribute("OffLine"));
                                }
                                if (xmlCode.Attributes["OffLine"] != null)
                                {
#pragma warning disable CA1305 // Specify IFormatProvider
                                    xmlCode.Attributes["OffLine"].Value = offline.ToString();
#pragma warning restore CA1305 // Specify IFormatProvider
                                }
                            }
                            else
                            {
                                //remove offline indicator
                                if (xmlCode.Attributes["OffLine"] != null)
                                {
                                    xmlCode.Attributes.Remove(xmlCode.Attributes["OffLine"]);
                                }

                                // Only an answered and verified check removes ClientToken,
                                // EscapeTo and ServerToken; a disabled or offline result keeps
                                // them.
                                if (verified)
                                {
                                    if (xmlCode.Attributes["ClientToken"] != null)
                                    {
                                        xmlCode.Attributes.Remove(xmlCode.Attributes["ClientToken"]);
                                    }

                                    if (xmlCode.Attributes["EscapeTo"] != null)
                                    {
                                        xmlCode.Attributes.Remove(xmlCode.Attributes["EscapeTo"]);
                                    }

                                    if (xmlCode.Attributes["ServerToken"] != null)
                                    {
                                        xmlCode.Attributes.Remove(xmlCode.Attributes["ServerToken"]);
                                    }
                                }
                            }

                            //update hash
                            sbytes = sha.ComputeHash(Encoding.ASCII.GetBytes(xmlCfg.DocumentElement.OuterXml));
                            shashString = string.Empty;
                            for (int i = 0; i < sbytes.Length; i++)
                            {
#pragma warning disable CA1305 // Specify IFormatProvider
                                shashString += string.Format("{0:X2}", sbytes[i]);
#pragma warning restore CA1305 // Specify IFormatProvider
                            }

                            // The new hash is computed over the root after the attribute changes,
                            // with text and CDATA already stripped. It is appended as the last
                            // child, so the backward scan in later checks meets it first. The file
                            // is then overwritten.
                            XmlCDataSection xmlCdataHash = xmlCfg.CreateCDataSection(EncryptConfigValue(shashString));
                            xmlCfg.DocumentElement.AppendChild(xmlCdataHash);

                            xmlCfg.Save(ConfigurationFile);
                        }
                    }
                }
            }

            // Only the verified flag picks the message, so deleted, offline and disabled outcomes
            // all log the not-verified text.
            StringBuilder sb = new StringBuilder(200);
            if (verified)
            {
                sb.AppendFormat(Properties.Resources.cfgVerified, ConfigurationFile);
            }
            else
            {
                sb.AppendFormat(Properties.Resources.cfgNotVerified, ConfigurationFile);
            }

            ReportInformation(sb.ToString(), 266 /*EVENT*/, false);
        }

        /// <summary>
        /// Never asks for an automatic pause; Warning comes back empty and LogWarning zero.
        /// </summary>
        protected override bool AutoPauseServiceOnExecute(out string Warning, out int LogWarning)
        {
            Warning = "";
            LogWarning = 0;
            return false;
        }

        /// <summary>
        /// Works out the App_Data folder once from the program folder, replacing either known
        /// ResKit2C\K2_Server subpath with Taskbuilder\WebFramework\LoginManager\App_Data. Example:
        /// X\Standard\Applications\ResKit2C\K2_Server\Files\Others\ gives
        /// X\Standard\Taskbuilder\WebFramework\LoginManager\App_Data\. The Standard segment is kept
        /// because, unlike the Custom mapping, the pattern does not include it.
        /// </summary>
        private void SetAppDataFolder()
        {
            if (String.IsNullOrWhiteSpace(m_AppDataFolder))
            {
                m_AppDataFolder = (AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "\\").Replace(Path.DirectorySeparatorChar, '\\').Replace("\\Applications\\ResKit2C\\K2_Server\\K2_ServerWS\\", "\\Taskbuilder\\WebFramework\\LoginManager\\App_Data\\").Replace("\\Applications\\ResKit2C\\K2_Server\\Files\\Others\\", "\\Taskbuilder\\WebFramework\\LoginManager\\App_Data\\").Replace('\\', Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Reads a file from App_Data into xmlResponse, which the caller creates with a root
        /// element and may reuse. With Application null, it reads UserInfo.config and adds one
        /// upper-cased Info name and value per child element, skipping ignored names and blank
        /// text. Otherwise it copies the root of the application's .Licensed.config beneath
        /// xmlResponse's root. Load errors are reported, and xmlResponse keeps whatever was added
        /// so far. A missing file is reported as an error unless IgnoreIfMissing is set.
        /// </summary>
        public void GetConfig(ref XmlDocument xmlResponse, string Application, bool IgnoreIfMissing)
        {
            SetAppDataFolder();

            string sLicFileName;
            if (Application == null)
            {
                sLicFileName = Path.Combine(m_AppDataFolder, "UserInfo.config");
            }
            else
            {
                // Example: Application "UPie" reads UPie.Licensed.config from the App_Data folder.
                sLicFileName = Path.Combine(m_AppDataFolder, Application + ".Licensed.config");
            }

            if (File.Exists(sLicFileName))
            {
                XmlDocument xmlLicConfig = new XmlDocument();
                try
                {
                    xmlLicConfig.Load(sLicFileName);
                    if (Application == null)  // Going through UserInfo.config
                    {
                        foreach (XmlElement xmlElem in xmlLicConfig.DocumentElement.ChildNodes)
                        {
                            if (!String.IsNullOrWhiteSpace(xmlElem.Name) && !m_UserInfoIgnored.Contains(xmlElem.Name.ToUpper()) && !String.IsNullOrWhiteSpace(xmlElem.InnerText))
                            {
#pragma warning disable CA1307 // Specify StringComparison
                                XmlElement xmlInfo = xmlResponse.CreateElement("Info");
                                xmlResponse.DocumentElement.AppendChild(xmlInfo);

                                XmlAttribute xmlAttrName = xmlResponse.CreateAttribute("name");
                                xmlInfo.Attributes.Append(xmlAttrName);
                                xmlAttrName.Value = xmlElem.Name.ToUpper();

                                XmlAttribute xmlAttrValue = xmlResponse.CreateAttribute("value");
                                xmlInfo.Attributes.Append(xmlAttrValue);
                                xmlAttrValue.Value = xmlElem.InnerText.ToUpper();
#pragma warning restore CA1307 // Specify StringComparison
                            }
                        }

                    }
                    else
                    {
                        // A fragment parsed from OuterXml brings the licensed root into
                        // xmlResponse's own document. AddModules then finds it at
                        // Configuration/... under the Application root.
                        XmlDocumentFragment xmlFrag = xmlResponse.CreateDocumentFragment();
                        xmlFrag.InnerXml = xmlLicConfig.DocumentElement.OuterXml;
                        xmlResponse.DocumentElement.AppendChild(xmlFrag);
                    }

                    StringBuilder sb = new StringBuilder(50);
                    sb.AppendFormat(Properties.Resources.licFile, sLicFileName);
                    ReportInformation(sb.ToString(), 267 /*EVENT*/, true);
                }
                catch (Exception e)
                {
                    ReportException(e, 779 /*EVENT*/);
                }
            }
            else
            {
                if (!IgnoreIfMissing)
                {
                    StringBuilder sb = new StringBuilder(50);
                    sb.AppendFormat(Properties.Resources.licMissing, sLicFileName);
                    ReportError(sb.ToString(), 780 /*EVENT*/);
                }
            }
        }

        /// <summary>
        /// Restarts the local check timer at a fixed 30 seconds. The timer and its Elapsed handler
        /// are created only once, so repeated starts never attach the handler twice. The interval
        /// warning is likewise written only when the timer is created.
        /// </summary>
        public void StartLocalConfigTimer()
        {
            //stop previous timer
            StopLocalConfigTimer();

            //get time between checks - default to 30 seconds
            int tmr = 30;

            if (m_LocalConfigTimer == null)
            {
                m_LocalConfigTimer = new K2Timer();
                m_LocalConfigTimer.Elapsed += new ElapsedEventHandler(LocalConfigTimer_Tick);
                StringBuilder sb = new StringBuilder(50);
                sb.AppendFormat(Properties.Resources.LocalConfigTimerSeconds, tmr);
                ReportWarning(sb.ToString(), 513 /*EVENT*/);
            }

            if (m_LocalConfigTimer != null)
            {
                // Interval is in milliseconds, so 30 * 1000 gives 30000.
                m_LocalConfigTimer.Interval = tmr * 1000;
                m_LocalConfigTimer.Start();
            }
        }

        /// <summary>
        /// Returns whether the timer was running before the call; returns false when it was never
        /// created.
        /// </summary>
        public bool StopLocalConfigTimer()
        {
            bool wasStarted = false;
            if (m_LocalConfigTimer != null)
            {
                wasStarted = m_LocalConfigTimer.Enabled;
                m_LocalConfigTimer.Stop();
            }
            return wasStarted;
        }

        /// <summary>
        /// Checks whether UserInfo.config changed and, if so, sets the recovery flag for the next
        /// service pass. It acts only when the service tick is not running, on weekdays, between
        /// 09:00 and 12:00 or between 14:00 and 17:00, both ends included. It returns true when it
        /// acted, whether or not a change was found, and false otherwise. Example: a Wednesday at
        /// 13:30 returns false and touches nothing.
        /// </summary>
        public bool RunLocalConfigCheck()
        {
            DateTime dt = DateTime.Now;

            if (!OnServiceTick &&
                dt.DayOfWeek != DayOfWeek.Sunday &&
                dt.DayOfWeek != DayOfWeek.Saturday)
            {
                //during this hours
                if ((dt.TimeOfDay >= new TimeSpan(9, 0, 0) && dt.TimeOfDay <= new TimeSpan(12, 0, 0)) ||
                    (dt.TimeOfDay >= new TimeSpan(14, 0, 0) && dt.TimeOfDay <= new TimeSpan(17, 0, 0)))
                {
                    // The service timer is paused around the check and restarted afterwards only
                    // if it had been running.
                    bool WasStarted = StopServiceTimer(false);

                    SetAppDataFolder();

                    bool bRetry = false;
                    try
                    {
                        DateTime dtUserInfo = File.GetLastWriteTime(Path.Combine(m_AppDataFolder, "UserInfo.config"));
                        // A change is a write time later than the one seen last; the very first
                        // check in the window always counts as a change. The stored time is
                        // updated either way.
                        if (m_LocalConfigTime == null || dtUserInfo > m_LocalConfigTime)
                        {
                            bRetry = true;
                        }
                        m_LocalConfigTime = dtUserInfo;
                    }
                    catch (Exception ex)
                    {
                        // A failure reading the time is reported and counts as no change.
                        ReportException(ex, 792);
                    }
                    if (bRetry)
                    {
                        m_bRecovering = true;
                    }

                    if (WasStarted)
                        StartServiceTimer(false);

                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Stops the timer while the check runs so ticks cannot pile up. It restarts the timer only
        /// if the Windows service named m_Name is still running; otherwise the timer stays stopped.
        /// </summary>
        private void LocalConfigTimer_Tick(object sender, EventArgs e)
        {
            StopLocalConfigTimer();
            ReportInformation(Properties.Resources.localconfigTick, 10 /*EVENT*/, true);

            RunLocalConfigCheck();

            ServiceController sc = new ServiceController(m_Name);
            if (sc != null && sc.Status == ServiceControllerStatus.Running)
            {
                StartLocalConfigTimer();
            }

        }

        /// <summary>
        /// Migrates sOldConfig step by step from its rel value to the rel value of sNewConfig,
        /// applying each numbered step in between once. It then stores the new rel in sOldConfig
        /// and returns true. A missing or non-numeric rel counts as 0. Example: old rel 4 and new
        /// rel 9 run i = 5 to 9, which applies steps 5, 6 and 9; steps 7 and 8 have no action. If
        /// the new rel is not above the old one, only rel is rewritten.
        /// </summary>
        protected override bool UpgradeConfigFile(string sNewConfig, string sOldConfig)
        {
            int thisRelK2Server;
            if (!Int32.TryParse(GetApplicationSetting("rel", false, "", sOldConfig), out thisRelK2Server))
            {
                thisRelK2Server = 0;
            }
            int newRelK2Server;
            if (!Int32.TryParse(GetApplicationSetting("rel", false, "", sNewConfig), out newRelK2Server))
            {
                newRelK2Server = 0;
            }

            for (int i = thisRelK2Server + 1; i <= newRelK2Server; i++)
            {
                if (i == 1)
                {
                    // Step 1 starts from an empty list, so only the five remoteconfig requests
                    // merged from sNewConfig are passed to SetCheckRequests. Later steps start
                    // from the requests already in sOldConfig.
                    K2CheckRequest[] Checks = null;
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.getconfiguration", sNewConfig));
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.updateconfiguration", sNewConfig));
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.checkcompany", sNewConfig));
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.checkhost", sNewConfig));
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.checkconfiguration", sNewConfig));
                    SetCheckRequests(Checks, sOldConfig);
                }
                else if (i == 3)
                {
                    // Step 3 writes M4GOInstance as an empty value into the old file.
                    SetApplicationSetting("M4GOInstance", "", false, sOldConfig);
                }
                else if (i == 4)
                {
                    RemoveApplicationSetting("AppDataPath", sOldConfig);
                }
                else if (i == 5)
                {
                    // Keeps the old requests and merges in the gettoken request from the new file.
                    K2CheckRequest[] Checks = GetCheckRequests(null, sOldConfig);
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.gettoken", sNewConfig));
                    SetCheckRequests(Checks, sOldConfig);
                }
                else if (i == 6)
                {
                    // Step 6 drops ConfigTimerSeconds; the normal interval now comes from
                    // NormalTimerDefault.
                    RemoveApplicationSetting("ConfigTimerSeconds", sOldConfig);
                }
                else if (i == 9)
                {
                    K2CheckRequest[] Checks = GetCheckRequests(null, sOldConfig);
                    Checks = MergeCheckRequest(Checks, GetCheckRequests("k2_server.remoteconfig.verifyconfiguration", sNewConfig));
                    SetCheckRequests(Checks, sOldConfig);
                }
                else if (i == 10)
                {
                    SetApplicationSetting("SingleJobLogin", "True", false, sOldConfig);
                }
                else if (i == 13)
                {
                    // Removes the listed localconfig requests, plus three remoteconfig requests
                    // that step 1 merged in. The other requests from step 1 stay.
                    K2CheckRequest[] Checks = GetCheckRequests(null, sOldConfig);
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.gethost");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.getuserinfo");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.getmodules");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.enumusers");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.getwsconfiguration");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.get2cconfig");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.usercheck_purge");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.usercheck_add");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.usercheck_find");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.usercheck_enum");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.enumcompanies");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_purge");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_add");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_find");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_enum");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_expired");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_renew");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_expiredhost");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_renewhosts");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_expiredcompany");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.configurationcheck_renewcompanies");
                    Checks = DeleteCheckRequest(Checks, "k2_server.localconfig.isvalidescapetoken");
                    Checks = DeleteCheckRequest(Checks, "k2_server.remoteconfig.checkcompany");
                    Checks = DeleteCheckRequest(Checks, "k2_server.remoteconfig.checkhost");
                    Checks = DeleteCheckRequest(Checks, "k2_server.remoteconfig.checkconfiguration");
                    SetCheckRequests(Checks, sOldConfig);
                }

            }

            // Invariant culture writes rel as plain digits, which the Int32.TryParse above reads
            // back on the next upgrade.
            SetApplicationSetting("rel", newRelK2Server.ToString(NumberFormatInfo.InvariantInfo), false, sOldConfig);

            return true;
        }

        /// <summary>
        /// Reads the local settings with defaults of localhost, an empty instance, 5 minutes, async
        /// True and 5 minutes. A stored value that does not parse leaves the out value at 0 or
        /// false, not at the default.
        /// </summary>
        public void GetLocalSettings(out string M4GOHost, out string M4GOInstance, out int K2ServerLocalConfigTimeoutMinutes, out bool K2ServerLocalConfigAsync, out int CheckOtherServicesTimerMinutes, string sUseConfigFile = null)
        {
            M4GOHost = GetApplicationSetting("M4GOHost", false, "localhost", sUseConfigFile);
            M4GOInstance = GetApplicationSetting("M4GOInstance", false, "", sUseConfigFile);
            Int32.TryParse(GetApplicationSetting("K2ServerLocalConfigTimeoutMinutes", false, "5", sUseConfigFile), out K2ServerLocalConfigTimeoutMinutes);
            Boolean.TryParse(GetApplicationSetting("K2ServerLocalConfigAsync", false, "True", sUseConfigFile), out K2ServerLocalConfigAsync);
            Int32.TryParse(GetApplicationSetting("CheckOtherServicesTimerMinutes", false, "5", sUseConfigFile), out CheckOtherServicesTimerMinutes);
        }

        /// <summary>
        /// Writes the values back as text: numbers through ToString with no provider, and booleans
        /// as "True" or "False", which GetLocalSettings parses back.
        /// </summary>
        public void SetLocalSettings(string M4GOHost, string M4GOInstance, int K2ServerLocalConfigTimeoutMinutes, bool K2ServerLocalConfigAsync, int CheckOtherServicesTimerMinutes, string sUseConfigFile = null)
        {
#pragma warning disable CA1305 // Specify IFormatProvider
            SetApplicationSetting("M4GOHost", M4GOHost, false, sUseConfigFile);
            SetApplicationSetting("M4GOInstance", M4GOInstance, false, sUseConfigFile);
            SetApplicationSetting("K2ServerLocalConfigTimeoutMinutes", K2ServerLocalConfigTimeoutMinutes.ToString(), false, sUseConfigFile);
            SetApplicationSetting("K2ServerLocalConfigAsync", K2ServerLocalConfigAsync.ToString(), false, sUseConfigFile);
            SetApplicationSetting("CheckOtherServicesTimerMinutes", CheckOtherServicesTimerMinutes.ToString(), false, sUseConfigFile);
#pragma warning restore CA1305 // Specify IFormatProvider
        }

        /// <summary>
        /// Defaults are 5 minutes and True. A stored value that does not parse gives 0 or false.
        /// </summary>
        public void GetRemoteSettings(out int K2ServerRemoteConfigTimeoutMinutes, out bool K2ServerRemoteConfigAsync, string sUseConfigFile = null)
        {
            Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", sUseConfigFile), out K2ServerRemoteConfigTimeoutMinutes);
            Boolean.TryParse(GetApplicationSetting("K2ServerRemoteConfigAsync", false, "True", sUseConfigFile), out K2ServerRemoteConfigAsync);
        }
        public void SetRemoteSettings(int K2ServerRemoteConfigTimeoutMinutes, bool K2ServerRemoteConfigAsync, string sUseConfigFile = null)
        {
#pragma warning disable CA1305 // Specify IFormatProvider
            SetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", K2ServerRemoteConfigTimeoutMinutes.ToString(), false, sUseConfigFile);
            SetApplicationSetting("K2ServerRemoteConfigAsync", K2ServerRemoteConfigAsync.ToString(), false, sUseConfigFile);
#pragma warning restore CA1305 // Specify IFormatProvider
        }

        /// <summary>
        /// Both addresses are resolved on first use and cached for the life of the object. Nothing
        /// in this class resets them, so later setting changes take effect only in a new instance.
        /// </summary>
        Uri m_LocalAPI = null;
        Uri m_RemoteAPI = null;

        public Uri localAPI
        {
            get
            {
                if (m_LocalAPI == null)
                {
                    StringBuilder sb = new StringBuilder(100);
                    string M4GOHost = GetApplicationSetting("M4GOHost", false, "localhost", null);
                    string M4GOInstance = GetApplicationSetting("M4GOInstance", false, "", null);

                    sb.AppendFormat("http://{0}/{1}/K2_ServerAPI/", M4GOHost, M4GOInstance);
                    m_LocalAPI = new Uri(sb.ToString());

                }
                return m_LocalAPI;
            }
        }

        /// <summary>
        /// Asks the local API for the remote API address, blocking on the task. Failures are
        /// reported and leave the property null, and a null value is looked up again on the next
        /// access.
        /// </summary>
        public Uri remoteAPI
        {
            get
            {
                if (m_RemoteAPI == null)
                {

                    try
                    {
                        System.Threading.Tasks.Task<K2URL> urlTask = API_GetURL();
                        urlTask.ConfigureAwait(false);
                        urlTask.Wait();

                        K2URL K2URL = urlTask.Result;
                        if (K2URL != null && !String.IsNullOrWhiteSpace (K2URL.remoteapi))
                        {
                            m_RemoteAPI = new Uri(K2URL.remoteapi);
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportException(ex, 795);
                    }
                }
                return m_RemoteAPI;
            }
        }


        /// <summary>
        /// GETs api/LocalConfig/configuration from the local API, asking for JSON, and deserializes
        /// the body into a K2URL. Its remoteapi and remotews fields give the REST and SOAP
        /// addresses used by remoteAPI and SOAP_GetK2ServerRemoteConfig. Returns null after
        /// reporting on a non-success status or any exception.
        /// </summary>
        private async System.Threading.Tasks.Task<K2URL> API_GetURL()
        {
            HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
            client.BaseAddress = localAPI;

            int iHours = 0;
            int iMinutes;
            // The timeout comes from K2ServerRemoteConfigTimeoutMinutes, default 5; a value that
            // does not parse or is below 1 gives 10. Values above 60 are split into hours and
            // minutes, so 150 becomes 2 hours 30 minutes; 60 itself stays 60 minutes, which
            // TimeSpan also accepts.
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
                iMinutes = 10; // Default to 10 minutes
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                iMinutes = (iMinutes % 60);
            }
            client.Timeout = new TimeSpan(iHours, iMinutes, 0);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            try
            {
                HttpResponseMessage response = await client.GetAsync("api/LocalConfig/configuration").ConfigureAwait(false);
                // A non-success status is reported with the full URL and falls through to return
                // null.
                if (response.IsSuccessStatusCode)
                {
                    var K2URLstring = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    return serializer.Deserialize<K2URL>(K2URLstring);
                }
                else
                {
                    ReportAPINotCompleted(response, localAPI.ToString() + "api/LocalConfig/configuration", 794);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, 794);
            }
            return null;
        }



        /// <summary>
        /// GETs a token as plain text from the remote API, or from the local API when local is
        /// true, and returns the body unchanged. Returns an empty string after reporting on a
        /// non-success status or an exception; ExecuteService treats that empty string as offline.
        /// A new HttpClient is built on every call.
        /// </summary>
        public async System.Threading.Tasks.Task<string> API_GetToken(bool local = false)
        {
            HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
            client.BaseAddress = (local) ? localAPI : remoteAPI;

            int iHours = 0;
            int iMinutes;
            // Same timeout rule as API_GetURL: default 5, invalid or below 1 gives 10, and values
            // over 60 are split into hours and minutes.
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
                iMinutes = 10; // Default to 10 minutes
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                iMinutes = (iMinutes % 60);
            }
            client.Timeout = new TimeSpan(iHours, iMinutes, 0);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

            try
            {
                HttpResponseMessage response = await client.GetAsync("api/RemoteConfig/token").ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var Token = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Token;
                }
                else
                {
                    ReportAPINotCompleted(response, ((local) ? localAPI.ToString() : remoteAPI.ToString()) + "api/RemoteConfig/token", 795);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, 795);
            }
            return String.Empty;
        }

        /// <summary>
        /// Posts the request to getconfiguration with the token in the query string. The request is
        /// URL-encoded and wrapped in double quotes, so the JSON body is a single string value. The
        /// reply is URL-decoded and parsed as XML. Returns null on a non-success status, an empty
        /// body, unparsable XML or any other exception; all of these except the empty body are
        /// reported.
        /// </summary>
        public async System.Threading.Tasks.Task<XElement> API_GetConfiguration(string Request, string Token, bool local = false)
        {

            string Cfg = String.Empty;

            HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
            client.BaseAddress = (local) ? localAPI : remoteAPI;

            int iHours = 0;
            int iMinutes;
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
                iMinutes = 10; // Default to 10 minutes
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                iMinutes = (iMinutes % 60);
            }
            client.Timeout = new TimeSpan(iHours, iMinutes, 0);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

            try
            {
#pragma warning disable CA2234 // Pass system uri objects instead of strings
                // Example: a request a+b/c is sent as the body "a%2bb%2fc", since
                // HttpUtility.UrlEncode escapes both characters; the token is escaped the same way
                // in the query.
                HttpResponseMessage response = await client.PostAsync("api/RemoteConfig/getconfiguration?Token=" + System.Web.HttpUtility.UrlEncode(Token), new StringContent(@"""" + System.Web.HttpUtility.UrlEncode(Request) + @"""", Encoding.UTF8, "application/json")).ConfigureAwait(false);
#pragma warning restore CA2234 // Pass system uri objects instead of strings
                if (response.IsSuccessStatusCode)
                {
                    var CfgResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Cfg = System.Web.HttpUtility.UrlDecode(CfgResult);
                }
                else
                {
                    ReportAPINotCompleted(response, ((local) ? localAPI.ToString() : remoteAPI.ToString()) + "api/RemoteConfig/getconfiguration", 795);
                }
                if (!String.IsNullOrWhiteSpace(Cfg))
                {
                    return XElement.Parse(Cfg);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, 795);
            }
            return null;
        }

        /// <summary>
        /// Same exchange as API_GetConfiguration against updateconfiguration, with the caller's
        /// Service name added to the query string.
        /// </summary>
        public async System.Threading.Tasks.Task<XElement> API_UpdateConfiguration(string Request, string Token, string Service, bool local = false)
        {

            string Cfg = String.Empty;
            HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
            client.BaseAddress = (local) ? localAPI : remoteAPI;

            int iHours = 0;
            int iMinutes;
            // Same timeout rule as the other REST calls, including the fallback to 10 minutes.
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
                iMinutes = 10; // Default to 10 minutes
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                iMinutes = (iMinutes % 60);
            }
            client.Timeout = new TimeSpan(iHours, iMinutes, 0);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

            try
            {
#pragma warning disable CA2234 // Pass system uri objects instead of strings
                HttpResponseMessage response = await client.PostAsync("api/RemoteConfig/updateconfiguration?Token=" + System.Web.HttpUtility.UrlEncode(Token) + "&Service=" + System.Web.HttpUtility.UrlEncode(Service), new StringContent(@"""" + System.Web.HttpUtility.UrlEncode(Request) + @"""", Encoding.UTF8, "application/json")).ConfigureAwait(false);
#pragma warning restore CA2234 // Pass system uri objects instead of strings
                if (response.IsSuccessStatusCode)
                {
                    var CfgResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Cfg = System.Web.HttpUtility.UrlDecode(CfgResult);
                }
                else
                {
                    ReportAPINotCompleted(response, ((local) ? localAPI.ToString() : remoteAPI.ToString()) + "api/RemoteConfig/updateconfiguration", 795);
                }
                if (!String.IsNullOrWhiteSpace(Cfg))
                {
                    return XElement.Parse(Cfg);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, 795);
            }
            return null;
        }

        /// <summary>
        /// The verification call used by DoCheckConfiguration, which passes "API winsvc" as
        /// Service. Encoding, timeout and null-on-failure behaviour are the same as in
        /// API_GetConfiguration.
        /// </summary>
        public async System.Threading.Tasks.Task<XElement> API_VerifyConfiguration(string Request, string Token, string Service, bool local = false)
        {

            string Cfg = String.Empty;

            HttpClient client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });
            client.BaseAddress = (local) ? localAPI : remoteAPI;

            int iHours = 0;
            int iMinutes;
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
                iMinutes = 10; // Default to 10 minutes
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                iMinutes = (iMinutes % 60);
            }
            client.Timeout = new TimeSpan(iHours, iMinutes, 0);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

            try
            {
#pragma warning disable CA2234 // Pass system uri objects instead of strings
                HttpResponseMessage response = await client.PostAsync("api/RemoteConfig/verifyconfiguration?Token=" + System.Web.HttpUtility.UrlEncode(Token) + "&Service=" + System.Web.HttpUtility.UrlEncode(Service), new StringContent(@"""" + System.Web.HttpUtility.UrlEncode(Request) + @"""", Encoding.UTF8, "application/json")).ConfigureAwait(false);
#pragma warning restore CA2234 // Pass system uri objects instead of strings
                if (response.IsSuccessStatusCode)
                {
                    var CfgResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Cfg = System.Web.HttpUtility.UrlDecode(CfgResult);
                }
                else
                {
                    ReportAPINotCompleted(response, ((local) ? localAPI.ToString() : remoteAPI.ToString()) + "api/RemoteConfig/verifyconfiguration", 795);
                }
                // An empty decoded reply returns null without a report, and DoCheckConfiguration
                // then handles the file as offline.
                if (!String.IsNullOrWhiteSpace(Cfg))
                {
                    return XElement.Parse(Cfg);
                }
            }
            catch (Exception ex)
            {
                ReportException(ex, 795);
            }
            return null;
        }
        /// <summary>
        /// Builds a SOAP client for the RemoteConfig service on a BasicHttpBinding with security
        /// mode None. It uses the REST timeout rule as SendTimeout and allows replies up to
        /// Int32.MaxValue bytes. The endpoint comes from m_RemoteWS, fetched through API_GetURL on
        /// first use. Returns null after reporting if the lookup or client creation throws. A new
        /// client is created on every call.
        /// </summary>
        protected K2Config.RemoteConfig.RemoteConfigSoapClient SOAP_GetK2ServerRemoteConfig()
        {
            System.ServiceModel.BasicHttpBinding basicHttpBinding = new System.ServiceModel.BasicHttpBinding();
            basicHttpBinding.Name = "RemoteConfigSoap";
            basicHttpBinding.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
            basicHttpBinding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.None;

            int iHours = 0;
            int iMinutes;
            if (!Int32.TryParse(GetApplicationSetting("K2ServerRemoteConfigTimeoutMinutes", false, "5", null), out iMinutes) || iMinutes < 1) //Not set or set to a wrong value
            {
                iMinutes = 10; // Default to 10 minutes
            }
            if (iMinutes > 60)
            {
                iHours = (iMinutes / 60);
                // Subtracting the whole hours leaves the same remainder as iMinutes % 60; for
                // example, 150 - 2 * 60 = 30.
                iMinutes -= (iHours * 60);
            }

            basicHttpBinding.SendTimeout = new TimeSpan(iHours, iMinutes, 00);
            basicHttpBinding.MaxReceivedMessageSize = Int32.MaxValue;
            basicHttpBinding.BypassProxyOnLocal = true;

            try
            {
                if (String.IsNullOrWhiteSpace(m_RemoteWS))
                {
                    System.Threading.Tasks.Task<K2URL> urlTask = API_GetURL();
                    urlTask.ConfigureAwait(false);
                    urlTask.Wait();

                    K2URL K2URL = urlTask.Result;
                    if (K2URL != null && !String.IsNullOrWhiteSpace(K2URL.remotews))
                    {
                        m_RemoteWS = K2URL.remotews;
                    }
                }

                System.ServiceModel.EndpointAddress endpointAddress = new System.ServiceModel.EndpointAddress(m_RemoteWS);

                return new K2Config.RemoteConfig.RemoteConfigSoapClient(basicHttpBinding, endpointAddress);
            }
            catch (System.ServiceModel.FaultException Fault)
            {
                ReportException(Fault, 795);
            }
            catch (AggregateException ex)
            {
                ReportException(ex, 795);
            }
            catch (Exception ex)
            {
                ReportException(ex, 795);
            }
            return null;
        }

        /// <summary>
        /// Fetches a token over SOAP, choosing the async or sync variant from
        /// K2ServerRemoteConfigAsync; the default is True, and a value that does not parse means
        /// sync. Returns the token attribute of the reply, or an empty string when there is no
        /// reply or no token attribute.
        /// </summary>
        public string SOAP_GetToken(string Request)
        {
            bool bAsync = false;
            Boolean.TryParse(GetApplicationSetting("K2ServerRemoteConfigAsync", false, "True", null), out bAsync);

            XElement xmlToken;

            if (bAsync)
            {
                xmlToken = SOAPAsync_GetToken(Request);
            }
            else
            {
                xmlToken = SOAPSync_GetToken(Request);
            }

            if (xmlToken != null && xmlToken.Attribute("token") != null)
            {
                return xmlToken.Attribute("token").Value;
            }

            return "";
        }

        /// <summary>
        /// Calls GetToken directly. A missing client or any failure gives null, with failures
        /// reported.
        /// </summary>
        private XElement SOAPSync_GetToken(string Request)
        {
            K2Config.RemoteConfig.RemoteConfigSoapClient client = SOAP_GetK2ServerRemoteConfig();

            if (client != null)
            {
                try
                {
                    return client.GetToken(Request);
                }
                catch (System.ServiceModel.FaultException Fault)
                {
                    ReportException(Fault, 795);
                }
                catch (AggregateException ex)
                {
                    ReportException(ex, 795);
                }
                catch (Exception ex)
                {
                    ReportException(ex, 795);
                }
            }
            return null;
        }
        /// <summary>
        /// Starts GetTokenAsync and blocks until it ends. A faulted task makes Wait throw
        /// AggregateException, which is reported, and null is returned.
        /// </summary>
        private XElement SOAPAsync_GetToken(string Request)
        {
            K2Config.RemoteConfig.RemoteConfigSoapClient client = SOAP_GetK2ServerRemoteConfig();

            if (client != null)
            {
                try
                {
                    System.Threading.Tasks.Task<K2Config.RemoteConfig.GetTokenResponse> tokenTask = client.GetTokenAsync(Request);
                    tokenTask.ConfigureAwait(false);
                    tokenTask.Wait();
                    if (tokenTask.IsCompleted)
                    {
                        return tokenTask.Result.Body.GetTokenResult;
                    }
                    else
                    {
                        ReportTaskNotCompleted(tokenTask, "SOAPAsync_GetToken", 795);
                    }
                }
                catch (System.ServiceModel.FaultException Fault)
                {
                    ReportException(Fault, 795);
                }
                catch (AggregateException ex)
                {
                    ReportException(ex, 795);
                }
                catch (Exception ex)
                {
                    ReportException(ex, 795);
                }
            }
            return null;
        }

        /// <summary>
        /// Same async or sync choice as SOAP_GetToken. Returns the raw reply element, or null on
        /// failure, which DoCheckConfiguration handles as offline.
        /// </summary>
        public XElement SOAP_VerifyConfiguration(string Request, string Token)
        {
            bool bAsync = false;
            Boolean.TryParse(GetApplicationSetting("K2ServerRemoteConfigAsync", false, "True", null), out bAsync);

            if (bAsync)
            {
                return SOAPAsync_VerifyConfiguration(Request, Token);
            }
            else
            {
                return SOAPSync_VerifyConfiguration(Request, Token);
            }

        }

        /// <summary>
        /// Calls VerifyConfiguration directly; a missing client or any reported failure gives null.
        /// </summary>
        private XElement SOAPSync_VerifyConfiguration(string Request, string Token)
        {
            K2Config.RemoteConfig.RemoteConfigSoapClient client = SOAP_GetK2ServerRemoteConfig();
            if (client != null)
            {
                try
                {
                    return client.VerifyConfiguration(Request, Token);
                }
                catch (System.ServiceModel.FaultException Fault)
                {
                    ReportException(Fault, 795);
                }
                catch (AggregateException ex)
                {
                    ReportException(ex, 795);
                }
                catch (Exception ex)
                {
                    ReportException(ex, 795);
                }
            }
            return null;
        }

        /// <summary>
        /// Starts VerifyConfigurationAsync and blocks on it. Faults arrive as AggregateException
        /// from Wait, are reported, and give null.
        /// </summary>
        private XElement SOAPAsync_VerifyConfiguration(string Request, string Token)
        {
            K2Config.RemoteConfig.RemoteConfigSoapClient client = SOAP_GetK2ServerRemoteConfig();

            if (client != null)
            {
                try
                {
                    System.Threading.Tasks.Task<K2Config.RemoteConfig.VerifyConfigurationResponse> verifyTask = client.VerifyConfigurationAsync(Request, Token);
                    verifyTask.ConfigureAwait(false);
                    verifyTask.Wait();
                    if (verifyTask.IsCompleted)
                    {
                        return verifyTask.Result.Body.VerifyConfigurationResult;
                    }
                    else
                    {
                        ReportTaskNotCompleted(verifyTask, "SOAPAsync_VerifyConfiguration", 795);
                    }
                }
                catch (System.ServiceModel.FaultException Fault)
                {
                    ReportException(Fault, 795);
                }
                catch (AggregateException ex)
                {
                    ReportException(ex, 795);
                }
                catch (Exception ex)
                {
                    ReportException(ex, 795);
                }
            }
            return null;
        }
    }
}
