// A stand-in for the Windows Service Control Manager, which Mono lacks: `run` starts a service exe
// as mono-service does and passes it the controls read from standard input, custom codes too;
// `create` makes the service's registry key, as CreateService does.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Agilent.TMFramework.Connectivity
{
    internal static class ServiceControlManager
    {
        private static ServiceBase m_service;

        static void Main(string[] args)
        {
            string exe = Path.GetFullPath(args[1]);
            if (args[0] == "create")
            {
                Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\" + args[1]).Close();
            }
            else if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                // A domain of its own gives the service its exe's config.
                AppDomainSetup setup = new AppDomainSetup();
                setup.ConfigurationFile = exe + ".config";
                AppDomain.CreateDomain(args[1], null, setup).ExecuteAssembly(typeof(ServiceControlManager).Assembly.Location, args);
            }
            else
            {
                // ServiceBase.Run hands the service to this hook, as to mono-service's.
                FieldInfo hook = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
                hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(ServiceControlManager).GetMethod("Register", BindingFlags.Static | BindingFlags.NonPublic)));
                Assembly.LoadFrom(exe).EntryPoint.Invoke(null, new object[] { args });
                Call("OnStart", (object)args);

                // End of input stops the service as "stop" does.
                string line;
                int code;
                while ((line = Console.ReadLine()) != null && line != "stop")
                {
                    if ((line == "pause" || line == "continue") && m_service.CanPauseAndContinue)
                    {
                        Call(line == "pause" ? "OnPause" : "OnContinue");
                    }
                    else if (int.TryParse(line, out code))
                    {
                        Call("OnCustomCommand", code);
                    }
                }
                Call("OnStop");
            }
        } // Main

        private static void Register(ServiceBase[] services)
        {
            m_service = services[0];
        } // Register

        private static void Call(string handler, params object[] args)
        {
            typeof(ServiceBase).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_service, args);
        } // Call
    } // class ServiceControlManager

} // namespace Agilent.TMFramework.Connectivity
