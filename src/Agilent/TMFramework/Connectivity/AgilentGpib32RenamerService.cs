using System;
using System.Diagnostics;
using System.ServiceProcess;
using TelraRia;
using Agilent.TMFramework.Connectivity;

namespace Agilent.TMFramework.Connectivity
{
    ///<summary>
    /// AgilentGpib32RenamerService:
    ///     Suspends the Gpib32 Configuration Monitor when it is requested to pause.
    ///     Resumes the Gpib32 Configuration Monitor when requested to continue.
    ///     Forwards configuration change messages of the monitor to clients.
    ///</summary>    
    internal class AgilentGpib32RenamerService : ServiceBase
    {
        /// <summary>
        /// Custom command codes must lie in 128 to 255, the range the Service Control Manager
        /// passes through to OnCustomCommand; both values sit inside it.
        /// </summary>
        private const int COMMAND_SET_AGILENT_ROUTER = 214;
        private const int COMMAND_UNSET_AGILENT_ROUTER = 159;

        private Gpib32ConfigurationMonitor  m_configurationMonitor = null;
        private CommunicationControl        m_clientPipe = null;

        /// <summary>Names the service and lets the SCM deliver pause and continue.</summary>
        public AgilentGpib32RenamerService()
        {
            InitializeComponent();
            CanPauseAndContinue = true;
        } // AgilentGpib32RenamerService

        /// <summary>
		/// Initialization.
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new AgilentGpib32RenamerService()};

            Run(ServicesToRun);
        } // Main


        EventLog m_eventLog = null;

        ///<summary>
        /// Called by the Service Control Manager.
        ///</summary>
        ///<param name="args">Any commands passed to the command line by the SCM.</param>
        protected override void OnStart(string[] args)
        {
            m_eventLog = new EventLog(string.Empty, ".", "AgilentGpib32RenamerService");

            try
            {
                m_configurationMonitor = Gpib32ConfigurationMonitor.CreateConfigurationMonitor();
                m_clientPipe = new CommunicationControl(CommunicationControl.ConnectType.Send);
                // The handler is attached only after the client pipe exists, so MessageReceiver
                // never writes through a null pipe.
                m_configurationMonitor.ConfigurationMessage += new Gpib32ConfigurationDelegate(MessageReceiver);
                base.OnStart(args);
            }
            catch (Exception excep)
            {
                // The error is logged before rethrowing because the Service Control Manager
                // reports only a failed start, not the exception text.
                m_eventLog.WriteEntry("An unexpected error occurred in OnStart: " + excep.ToString(), EventLogEntryType.Error, 23);
                throw;
            }
        } // OnStart

        ///<summary>
        /// Called by the Service Control Manager.
        ///</summary>
        protected override void OnStop()
        {
            try
            {
                // The router is stopped before the monitor is disposed, since it cannot be reached
                // through the monitor afterwards.
                try
                {
                    m_configurationMonitor.StopAgilentRouter();
                }
                finally
                {
                    m_configurationMonitor.Dispose();
                    m_configurationMonitor = null;

                    // The pipe is disposed after the monitor, so a late configuration message still
                    // finds an open pipe.
                    m_clientPipe.Dispose();
                    m_clientPipe = null;
                }

                base.OnStop();
            }
            catch (Exception excep)
            {
                m_eventLog.WriteEntry("An unexpected error occurred in OnStop: " + excep.ToString());
            }

			// The event log is released outside the try, so it is disposed even when shutting down
			// the monitor or pipe throws.
			m_eventLog.Dispose();
			m_eventLog = null;
        } // OnStop


        /// <summary>
        /// Callback function receives notification of a configuration change.
        /// </summary>
        /// <param name="config">The Gpib32Configuration enum value indicating the nature of the change.</param>
        /// <param name="message">A description of the change that occurred.</param>
        protected void MessageReceiver(Gpib32Configuration config, string message)
        {
            // Clients receive the enum name and the text joined by a pipe character, so they split
            // on the first one.
            m_clientPipe.WriteToClients(config + "|" + message);
        } // MessageReceiver

        ///<summary>
        /// Called by the Service Control Manager.
        ///</summary>
        protected override void OnPause()
        {
            try
            {
                // A failure here is logged, not rethrown, so the service still reports a paused
                // state.
                m_configurationMonitor.PauseMonitor(); 

                base.OnPause();
            }
            catch (Exception excep)
            {
                m_eventLog.WriteEntry("An unexpected error occurred in OnPause: " + excep.ToString());
            }
        } // OnPause

        /// <summary>
        /// Sets the name of the service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "AgilentGpib32RenamerService";
        }

        ///<summary>
        /// Called by the Service Control Manager.
        ///</summary>
        protected override void OnContinue()
        {
            try
            {
                m_configurationMonitor.ResumeMonitor(); 

                base.OnContinue();
            }
            catch (Exception excep)
            {
                m_eventLog.WriteEntry("An unexpected error occurred in OnContinue: " + excep.ToString());
            }
        } // OnContinue

        ///<summary>
        /// Handles custom commands received from the client by OnCommand.
        ///</summary>
        ///<param name="command">[Integer] A valid command as defined by the SDK is received and passed as a parameter.</param>
        protected override void OnCustomCommand(int command)
        {
            // Codes other than the two router commands fall through to the base handler and change
            // nothing.
            try
            {
                // handle commands that determine whether or not to use the Agilent Router
                if (command == COMMAND_SET_AGILENT_ROUTER)
                {
                    m_configurationMonitor.StartAgilentRouter();
                }
                else if (command == COMMAND_UNSET_AGILENT_ROUTER)
                {
                    m_configurationMonitor.StopAgilentRouter();
                }
                
                base.OnCustomCommand(command);
            }
            catch (Exception excep)
            {
                m_eventLog.WriteEntry("An unexpected error occurred in OnCustomCommand: " + excep.ToString());
            }
        } // OnCustomCommand
    } // class AgilentGpib32RenamerService

} // namespace Agilent.TMFramework.Connectivity
