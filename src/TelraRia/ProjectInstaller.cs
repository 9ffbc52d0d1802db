/*
 * Registers the renamer service with Windows. InitializeComponent builds a process installer that
 * runs the service as LocalSystem and a service installer whose ServiceName must match the name
 * the service sets for itself. Install lets the base installers create the service, then writes
 * its Description under HKLM\System\CurrentControlSet\Services\<name> and grants permissions
 * through GrantServicePermissions. Uninstall removes those permissions before the base installers
 * delete the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

using Microsoft.Win32;
using Agilent.TMFramework.Connectivity;

namespace TelraRia
{
    /// <summary>
    /// With RunInstaller(true), installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        ///<summary>
        /// Clean up any resources being used.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Exceptions are written to the console and rethrown, so the installation fails.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // Runs first because the service's registry key is only created by the base
                // installers, and the key is opened just below.
                base.Install(stateSaver);

                // Open the HKEY_LOCAL_MACHINE\SYSTEM key 
                RegistryKey hklm, cset, rk;

                hklm = Registry.LocalMachine.OpenSubKey("System");
                cset = hklm.OpenSubKey("CurrentControlSet");
                rk = cset.OpenSubKey("Services");
                // Only this key is opened writable (true), since SetValue needs write access.
                // OpenSubKey returns null for a missing key, so the next call throws and
                // installation fails.
                rk = rk.OpenSubKey(serviceInstaller1.ServiceName, true);
                rk.SetValue("Description", "This service monitors the gpib-32.dll file containing the I/O API known as \"NI-488\" and keeps both Agilent and one third-party GPIB vendor's implementation of that I/O API simultaneously available for use.");

                GrantServicePermissions perms = new GrantServicePermissions();
                perms.SetPermissions(serviceInstaller1.ServiceName);

            }
            catch(Exception excep)
            {
                Console.WriteLine("An exception was thrown during service installation:\n" + excep.ToString());
                // Rethrowing makes the install fail, so the installer framework rolls back.
                throw;
            }
        }

        /// <summary>
        /// Removes the permissions granted to the service and uninstalls it.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                // Open the HKEY_LOCAL_MACHINE\SYSTEM key 
                RegistryKey hklm, cset, rk;

                hklm = Registry.LocalMachine.OpenSubKey("System");
                cset = hklm.OpenSubKey("CurrentControlSet");
                rk = cset.OpenSubKey("Services");
                rk = rk.OpenSubKey(serviceInstaller1.ServiceName, true);

                GrantServicePermissions perms = new GrantServicePermissions();
                
                // Permissions are removed while the service still exists, before base.Uninstall
                // deletes it.
                perms.UnsetPermissions(serviceInstaller1.ServiceName);

            }
            catch(Exception excep)
            {
                // The error is only logged, so uninstall is not blocked by a failed permission
                // removal.
                Console.WriteLine("Exception encountered while uninstalling service:\n" + excep.ToString());
            }
            finally
            {
                // In finally, so the service is removed even when the steps above throw.
                base.Uninstall(savedState);
            }
        }
        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DisplayName = "Agilent Technologies gpib-32.dll File Monitor/Renamer";
            this.serviceInstaller1.ServiceName = "AgilentGpib32RenamerService";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion

        /// <summary>
        /// Never assigned in InitializeComponent, so Dispose skips it while it stays null.
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
    }
}
