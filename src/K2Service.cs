// Part of Resource Kit 2.0 configuration service: the base of the K2 services

using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Timers;
using System.Xml.Linq;

namespace K2Service
{
    /// <summary>
    /// One timer per manager, created on the first StartServiceTimer. It fires once per Start, so
    /// ticks never overlap, and each wait is counted from the end of the previous tick.
    /// </summary>
    public class K2Timer : Timer
    {
        public K2Timer()
        {
            AutoReset = false;  // each tick starts the timer again
        }
    }

    public class K2URL
    {
        public string remoteapi { get; set; }
        public string remotews { get; set; }
    }

    public class K2CheckRequest
    {
        public string Name;
        public string Value;
    }

    public abstract class K2ServiceManager
    {
        const string CheckRequestsSection = "checkRequests";   // an AppSettingsSection beside appSettings
        const string ConfigKey = "K2ServiceConfiguration";      // the key of EncryptConfigValue

        protected string m_Name;
        /// <summary>
        /// Set once in the constructor. When it is false, ReportInformation drops the messages
        /// passed with bOnlyVerbose true.
        /// </summary>
        private bool m_bVerbose;

        private K2Timer m_ServiceTimer;                         // the timer that runs ExecuteService
        private bool m_bOnServiceTick = false;
        private bool m_bServiceStopped = false;                 // the service stopped: a running tick does not start the timer again

        public abstract string WSFolder { get; }
        /// <summary>
        /// Each Setting/Default pair names an appSettings key and its fallback, both in seconds as
        /// text. StartServiceTimer uses the default when the key is blank, absent or not an
        /// integer, so each default must itself parse as an integer.
        /// </summary>
        protected abstract string FirstTimerSetting { get; }
        protected abstract string FirstTimerDefault { get; }
        protected abstract string NormalTimerSetting { get; }
        protected abstract string NormalTimerDefault { get; }
        protected abstract string RecoverTimerSetting { get; }
        protected abstract string RecoverTimerDefault { get; }
        protected abstract bool IsRecovering { get; }
        protected abstract string TimerTick { get; }
        public abstract string LogSource { get; }

        protected abstract bool ServiceIsWorking(ref StringBuilder AuxInfo);
        protected abstract bool ServiceIsWaiting();
        protected abstract void ExecuteService();
        /// <summary>
        /// Returning true skips ExecuteService for this tick and logs Warning as a warning, with
        /// LogWarning as its event id. The timer is still started again afterwards.
        /// </summary>
        protected abstract bool AutoPauseServiceOnExecute(out string Warning, out int LogWarning);
        protected abstract bool UpgradeConfigFile(string sNewConfig, string sOldConfig);

        /// <summary>
        /// UpgradeConfigFile is called from here, so it runs before the body of the derived class's
        /// constructor. It can rely only on m_Name, m_bVerbose and fields that the derived class
        /// sets in initializers.
        /// </summary>
        public K2ServiceManager(string Name, bool Verbose)
        {
            m_Name = Name;
            m_bVerbose = Verbose;

            // the release's own config file, beside the running one
            string sRunningConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // For a running config at path P, the release file is P + ".new", and the upgrade runs
            // only when that file exists. No timer has been created yet at this point.
            if (File.Exists(sRunningConfig + ".new"))
            {
                UpgradeConfigFile(sRunningConfig + ".new", sRunningConfig);
            }
        }

        public bool Verbose
        {
            get
            {
                return m_bVerbose;
            }
        }

        public bool OnServiceTick
        {
            get
            {
                return m_bOnServiceTick;
            }
        }

        public void StartServiceTimer(bool bFirst)
        {
            // Stopping with false also clears m_bServiceStopped. A start after
            // StopServiceTimer(true) therefore lets ticks restart the timer again.
            StopServiceTimer(false);

            string Setting = bFirst ? FirstTimerSetting : (IsRecovering ? RecoverTimerSetting : NormalTimerSetting);
            string Default = bFirst ? FirstTimerDefault : (IsRecovering ? RecoverTimerDefault : NormalTimerDefault);
            int tmr;
            // The setting is read from the running config on every call, so an edited value
            // applies from the next restart. A missing key gives Default through
            // GetApplicationSetting. A value such as "abc" fails TryParse, and Default is parsed
            // instead; that throws FormatException if Default is not an integer either.
            if (String.IsNullOrWhiteSpace(Setting) || !Int32.TryParse(GetApplicationSetting(Setting, false, Default, null), out tmr))
            {
                tmr = Int32.Parse(Default);
            }

            if (m_ServiceTimer == null)
            {
                m_ServiceTimer = new K2Timer();
                m_ServiceTimer.Elapsed += new ElapsedEventHandler(ServiceTimer_Tick);
            }
            // Seconds become milliseconds: "30" gives 30000. Only 1 to 2147483 seconds give a
            // valid interval. Zero or less makes Interval throw, and larger values overflow the
            // int product.
            m_ServiceTimer.Interval = tmr * 1000;
            m_ServiceTimer.Start();
        }

        /// <summary>
        /// Returns whether the timer was waiting to fire. It does not interrupt a tick already
        /// running, but with bServiceStop true that tick's finally block leaves the timer stopped.
        /// </summary>
        public bool StopServiceTimer(bool bServiceStop)
        {
            m_bServiceStopped = bServiceStop;

            bool wasStarted = false;
            if (m_ServiceTimer != null)
            {
                wasStarted = m_ServiceTimer.Enabled;
                m_ServiceTimer.Stop();
            }
            return wasStarted;
        }

        private void ServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {
            m_bOnServiceTick = true;
            try
            {
                string Warning;
                int LogWarning;
                if (AutoPauseServiceOnExecute(out Warning, out LogWarning))
                {
                    ReportWarning(Warning, LogWarning);
                }
                else
                {
                    ReportInformation(TimerTick, 9 /*EVENT*/, false);
                    ExecuteService();
                }
            }
            finally
            {
                m_bOnServiceTick = false;

                // The flag is read after the tick, so a StopServiceTimer(true) made during
                // ExecuteService takes effect here. Otherwise the next wait uses the normal or
                // recover interval, as IsRecovering stands at this moment.
                if (!m_bServiceStopped)
                {
                    StartServiceTimer(false);
                }
            }
        }

        // LOG

        private void Report(string Text, EventLogEntryType Type, int Event)
        {
            EventLog.WriteEntry(LogSource, Text, Type, Event);
        }

        public void ReportInformation(string Text, int Event, bool bOnlyVerbose)
        {
            if (!bOnlyVerbose || Verbose)
            {
                Report(Text, EventLogEntryType.Information, Event);
            }
        }

        public void ReportWarning(string Text, int Event)
        {
            Report(Text, EventLogEntryType.Warning, Event);
        }

        public void ReportError(string Text, int Event)
        {
            Report(Text, EventLogEntryType.Error, Event);
        }

        public void ReportException(Exception e, int Event)
        {
            Report(e.ToString(), EventLogEntryType.Error, Event);
        }

        /// <summary>
        /// The status code is written as a number: a 404 gives the URL followed by ": 404 Not
        /// Found".
        /// </summary>
        public void ReportAPINotCompleted(HttpResponseMessage Response, string URL, int Event)
        {
            ReportError(String.Format("{0}: {1} {2}", URL, (int)Response.StatusCode, Response.ReasonPhrase), Event);
        }

        public void ReportTaskNotCompleted(System.Threading.Tasks.Task Task, string Name, int Event)
        {
            ReportError(String.Format("{0}: {1}", Name, Task.Status), Event);
        }

        // SETTINGS, in the running config file or in sUseConfigFile (no caller asks for bEncrypted)

        private static System.Configuration.Configuration OpenConfiguration(string sUseConfigFile)
        {
            ExeConfigurationFileMap Map = new ExeConfigurationFileMap();
            Map.ExeConfigFilename = sUseConfigFile ?? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return ConfigurationManager.OpenMappedExeConfiguration(Map, ConfigurationUserLevel.None);
        }

        public string GetApplicationSetting(string Key, bool bEncrypted, string Default, string sUseConfigFile)
        {
            // A missing key gives Default. A key that is present with an empty value gives the
            // empty string, not Default.
            KeyValueConfigurationElement Setting = OpenConfiguration(sUseConfigFile).AppSettings.Settings[Key];
            return (Setting == null) ? Default : Setting.Value;
        }

        public void SetApplicationSetting(string Key, string Value, bool bEncrypted, string sUseConfigFile)
        {
            System.Configuration.Configuration Config = OpenConfiguration(sUseConfigFile);
            // Removing first means Add always meets a free key, so the entry ends up holding
            // exactly Value whether or not the key existed.
            Config.AppSettings.Settings.Remove(Key);
            Config.AppSettings.Settings.Add(Key, Value);
            Config.Save(ConfigurationSaveMode.Modified);
        }

        public void RemoveApplicationSetting(string Key, string sUseConfigFile)
        {
            System.Configuration.Configuration Config = OpenConfiguration(sUseConfigFile);
            Config.AppSettings.Settings.Remove(Key);
            Config.Save(ConfigurationSaveMode.Modified);
        }

        // CHECK REQUESTS

        public K2CheckRequest[] GetCheckRequests(string Name, string sUseConfigFile)
        {
            AppSettingsSection Section = OpenConfiguration(sUseConfigFile).GetSection(CheckRequestsSection) as AppSettingsSection;
            if (Section == null)
            {
                return null;
            }
            return Section.Settings.Cast<KeyValueConfigurationElement>()
                .Where(s => Name == null || s.Key == Name)
                .Select(s => new K2CheckRequest { Name = s.Key, Value = s.Value })
                .ToArray();
        }

        /// <summary>
        /// Replaces the whole section with Checks, declaring the section in the file when it is
        /// missing. Null Checks leaves the section present but empty.
        /// </summary>
        public void SetCheckRequests(K2CheckRequest[] Checks, string sUseConfigFile)
        {
            System.Configuration.Configuration Config = OpenConfiguration(sUseConfigFile);
            AppSettingsSection Section = Config.GetSection(CheckRequestsSection) as AppSettingsSection;
            if (Section == null)
            {
                Section = new AppSettingsSection();
                Config.Sections.Add(CheckRequestsSection, Section);
            }
            Section.Settings.Clear();
            foreach (K2CheckRequest Check in Checks ?? new K2CheckRequest[0])
            {
                Section.Settings.Add(Check.Name, Check.Value);
            }
            Config.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Entries of NewChecks replace those of Checks with the same Name; the rest of Checks keep
        /// their order, and NewChecks are appended. E.g. Checks [A=1, B=2] with NewChecks [B=3,
        /// C=4] gives [A=1, B=3, C=4]. If either is null the other is returned as it is, so both
        /// null gives null.
        /// </summary>
        public K2CheckRequest[] MergeCheckRequest(K2CheckRequest[] Checks, K2CheckRequest[] NewChecks)
        {
            if (Checks == null || NewChecks == null)
            {
                return Checks ?? NewChecks;
            }
            return Checks.Where(c => !NewChecks.Any(n => n.Name == c.Name)).Concat(NewChecks).ToArray();
        }

        public K2CheckRequest[] DeleteCheckRequest(K2CheckRequest[] Checks, string Name)
        {
            return (Checks == null) ? null : Checks.Where(c => c.Name != Name).ToArray();
        }

        // ENCRYPTION

        public string EncryptConfigValue(string Value)
        {
            return Crypt.EncryptString(Value, ConfigKey);
        }

        /// <summary>
        /// Decrypts the element's text with Key and parses the result as XML. Any failure gives
        /// null: text that is not base64, a wrong key, a result that is not XML, or a null Element.
        /// </summary>
        public XElement DecryptElement(XElement Element, string Key)
        {
            try
            {
                return XElement.Parse(Crypt.DecryptString(Element.Value, Key));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
