// Stand-in for sc.exe, the Windows service manager's command line: query, start and stop, with
// each service's state kept in the registry under HKLM\SYSTEM\CurrentControlSet\Services\NAME
// (value State: RUNNING or STOPPED). A service that is not registered there does not exist.
using System;
using Microsoft.Win32;

namespace StandIn
{
    public static class ServiceControl
    {
        private const string SERVICES = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// sc.exe query|start|stop NAME: prints the state as sc.exe does; fails with 1060 for a service
        /// that does not exist.
        /// </summary>
        public static int Run(string[] args)
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(SERVICES + args[1], true))
            {
                if (service == null)
                {
                    Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
                    return 1060;
                }
                if (args[0] == "start" || args[0] == "stop")
                {
                    service.SetValue("State", args[0] == "start" ? "RUNNING" : "STOPPED");
                }
                Console.WriteLine("SERVICE_NAME: {0}\n        STATE              : {1}", args[1], service.GetValue("State", "STOPPED"));
                return 0;
            }
        }

        /// <summary>
        /// Registers a service, stopped, as an installer does.
        /// </summary>
        public static void Register(string name)
        {
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(SERVICES + name))
            {
                service.SetValue("State", "STOPPED");
            }
        }

        public static void Unregister(string name)
        {
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES + name, false);
        }
    }
}
