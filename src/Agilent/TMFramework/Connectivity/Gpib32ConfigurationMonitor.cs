using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>The nature of a change to gpib-32.dll.</summary>
    internal enum Gpib32Configuration
    {
        AgilentRouterSet,
        AgilentRouterUnset,
        ThirdPartyGpib32Renamed
    }

    internal delegate void Gpib32ConfigurationDelegate(Gpib32Configuration config, string message);

    ///<summary>
    /// Gpib32ConfigurationMonitor:
    ///     Sets the Agilent router as gpib-32.dll and keeps it there, the third party's file aside.
    ///</summary>
    internal class Gpib32ConfigurationMonitor : IDisposable
    {
        public const string GPIB32_FILE = "gpib-32.dll";
        public const string AGILENT_ROUTER_FILE = "gpib-32.agilent.dll";
        public const string THIRD_PARTY_FILE = "gpib-32.thirdparty.dll";

        // A write raises a burst of watcher events; it is handled once, this long after the last.
        private const int SETTLE_MILLISECONDS = 500;

        private readonly object m_lock = new object();
        private readonly string m_gpib32Path, m_routerPath, m_thirdPartyPath;
        private FileSystemWatcher m_watcher;
        private Timer m_settleTimer;
        private volatile bool m_routerSet, m_paused;

        public event Gpib32ConfigurationDelegate ConfigurationMessage;

        private Gpib32ConfigurationMonitor(string directory)
        {
            m_gpib32Path = Path.Combine(directory, GPIB32_FILE);
            m_routerPath = Path.Combine(directory, AGILENT_ROUTER_FILE);
            m_thirdPartyPath = Path.Combine(directory, THIRD_PARTY_FILE);

            m_settleTimer = new Timer(new TimerCallback(OnSettled));
            m_watcher = new FileSystemWatcher(directory, GPIB32_FILE);
            m_watcher.Created += new FileSystemEventHandler(OnGpib32Changed);
            m_watcher.Changed += new FileSystemEventHandler(OnGpib32Changed);
            m_watcher.Renamed += new RenamedEventHandler(OnGpib32Changed);
            m_watcher.EnableRaisingEvents = true;
        } // Gpib32ConfigurationMonitor

        /// <summary>Monitors the folder in appSettings key Gpib32Directory, else the system one.</summary>
        public static Gpib32ConfigurationMonitor CreateConfigurationMonitor()
        {
            string directory = ConfigurationManager.AppSettings["Gpib32Directory"];
            return new Gpib32ConfigurationMonitor(string.IsNullOrEmpty(directory) ? Environment.SystemDirectory : directory);
        } // CreateConfigurationMonitor

        public void StartAgilentRouter()
        {
            lock (m_lock)
            {
                PutRouterInPlace();
                m_routerSet = true;
                RaiseMessage(Gpib32Configuration.AgilentRouterSet, "gpib-32.dll is now the Agilent router; the third party's is kept as gpib-32.thirdparty.dll.");
            }
        } // StartAgilentRouter

        public void StopAgilentRouter()
        {
            lock (m_lock)
            {
                if (!m_routerSet)
                {
                    return;
                }
                if (File.Exists(m_thirdPartyPath))
                {
                    File.Delete(m_gpib32Path);
                    File.Move(m_thirdPartyPath, m_gpib32Path);
                }
                m_routerSet = false;
                RaiseMessage(Gpib32Configuration.AgilentRouterUnset, "gpib-32.dll is the third party's again; the Agilent router is unset.");
            }
        } // StopAgilentRouter

        public void PauseMonitor()
        {
            m_paused = true;
        } // PauseMonitor

        /// <summary>Reacts again, handling at once a change made while paused.</summary>
        public void ResumeMonitor()
        {
            m_paused = false;
            m_settleTimer.Change(0, Timeout.Infinite);
        } // ResumeMonitor

        public void Dispose()
        {
            m_watcher.Dispose();
            m_settleTimer.Dispose();
        } // Dispose

        private void OnGpib32Changed(object sender, FileSystemEventArgs e)
        {
            m_settleTimer.Change(SETTLE_MILLISECONDS, Timeout.Infinite);
        } // OnGpib32Changed

        private void OnSettled(object state)
        {
            try
            {
                lock (m_lock)
                {
                    CheckGpib32();
                }
            }
            catch (IOException)
            {
                // Left for the next change or ResumeMonitor.
            }
        } // OnSettled

        private void CheckGpib32()
        {
            if (m_routerSet && !m_paused && File.Exists(m_gpib32Path) && PutRouterInPlace())
            {
                RaiseMessage(Gpib32Configuration.ThirdPartyGpib32Renamed, "A new gpib-32.dll was renamed gpib-32.thirdparty.dll and the Agilent router put back.");
            }
        } // CheckGpib32

        /// <summary>Moves another gpib-32.dll aside for a copy of the router; false when it is one.</summary>
        private bool PutRouterInPlace()
        {
            byte[] router = File.ReadAllBytes(m_routerPath);
            if (File.Exists(m_gpib32Path))
            {
                // Content tells the router apart, so the monitor's own copy starts no second round.
                if (Convert.ToBase64String(router) == Convert.ToBase64String(File.ReadAllBytes(m_gpib32Path)))
                {
                    return false;
                }
                File.Delete(m_thirdPartyPath);
                File.Move(m_gpib32Path, m_thirdPartyPath);
            }
            File.Copy(m_routerPath, m_gpib32Path);
            return true;
        } // PutRouterInPlace

        private void RaiseMessage(Gpib32Configuration config, string message)
        {
            if (ConfigurationMessage != null)
            {
                ConfigurationMessage(config, message);
            }
        } // RaiseMessage
    } // class Gpib32ConfigurationMonitor

} // namespace Agilent.TMFramework.Connectivity
