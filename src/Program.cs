// Part of Resource Kit 2.0 configuration service: the service's start

using System;
using System.Configuration;
using System.ServiceProcess;

namespace K2Config
{
    /// <summary>
    /// Runs as a Windows service: on start it reads a Verbose flag, builds a K2ConfigManager and
    /// starts its service and local-config timers; on stop it stops both, relying on OnStart having
    /// set m_Manager.
    /// </summary>
    public class K2ConfigService : ServiceBase
    {
        private K2ConfigManager m_Manager;

        public K2ConfigService()
        {
            ServiceName = "K2Config";
        }

        protected override void OnStart(string[] args)
        {
            bool Verbose;
            // A missing or unparsable setting leaves Verbose false.
            Boolean.TryParse(ConfigurationManager.AppSettings["Verbose"], out Verbose);

            m_Manager = new K2ConfigManager(ServiceName, Verbose);
            m_Manager.StartServiceTimer(true);
            m_Manager.StartLocalConfigTimer();
        }

        protected override void OnStop()
        {
            m_Manager.StopServiceTimer(true);
            m_Manager.StopLocalConfigTimer();
        }

        static void Main()
        {
            ServiceBase.Run(new K2ConfigService());
        }
    }
}
