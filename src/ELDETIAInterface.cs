using System;
using System.Collections.Generic;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using Microsoft.Win32;

namespace RemoteControl
{
    /// <summary>
    /// Configures and checks ELDETIA, the RSM that comes as RSM.ZIP: its settings are kept under
    /// HKLM\SOFTWARE\ELDETIA, its services are controlled through sc.exe.
    /// </summary>
    public static class ELDETIAInterface
    {
        /// <summary>
        /// The display name of ELDETIA's uninstall entry.
        /// </summary>
        internal const string DISPLAY_NAME = "ELDETIA";
        private const string SETTINGS = @"SOFTWARE\ELDETIA";
        private static readonly string[] SERVICES = { "ELDETIAHost", "ELDETIAGateway" };
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(ELDETIAInterface)));

        /// <summary>
        /// Sets ELDETIA's RDP mode: based on Windows RDP (older revisions) or on its own.
        /// </summary>
        public static void SetWinRDPBased(bool winRDPBased)
        {
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SETTINGS))
            {
                settings.SetValue("WinRDPBased", winRDPBased ? 1 : 0);
            }
        }

        /// <summary>
        /// Writes each RSM_ setting of RCConfig, under its own name, where ELDETIA reads it, then
        /// starts any ELDETIA service that is not running; true when they all run.
        /// </summary>
        public static bool ApplyConfigAndServiceCheck()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("ApplyConfigAndServiceCheck - begin");
            }
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SETTINGS))
            {
                foreach (PropertyInfo property in typeof(RCConfig).GetProperties())
                {
                    if (property.Name.StartsWith("RSM_"))
                    {
                        settings.SetValue(property.Name, Convert.ToString(property.GetValue(RCConfig.Instance, null)));
                    }
                }
            }
            if (!CheckAllELDETIAServicesRunning())
            {
                StartAllELDETIAServices();
            }
            bool running = CheckAllELDETIAServicesRunning();
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("ApplyConfigAndServiceCheck - end: services running: {0}", running);
            }
            return running;
        }

        public static bool CheckAllELDETIAServicesRunning()
        {
            foreach (string service in SERVICES)
            {
                if (!RCUtil.ServiceCommand("query", service))
                {
                    return false;
                }
            }
            return true;
        }

        public static void StartAllELDETIAServices()
        {
            foreach (string service in SERVICES)
            {
                RCUtil.ServiceCommand("start", service);
            }
        }
    }

    /// <summary>
    /// ELDETIA's installed version, and what the tools' interfaces share: the uninstall entries
    /// of the registry and sc.exe.
    /// </summary>
    public static class RCUtil
    {
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const int SC_TIMEOUT_MS = 60000;

        /// <summary>
        /// ELDETIA's version from its uninstall entry, null when it is not installed.
        /// </summary>
        public static Version GetELDETIAVersion()
        {
            return GetInstalledVersion(ELDETIAInterface.DISPLAY_NAME);
        }

        public static string GetELDETIAVersionAsString()
        {
            Version version = GetELDETIAVersion();
            return version == null ? null : version.ToString();
        }

        /// <summary>
        /// The uninstall entry of the product with this display name, as a key path under HKLM;
        /// null when it is not installed.
        /// </summary>
        internal static string FindUninstallEntry(string displayName)
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UNINSTALL))
            {
                List<RegPath> paths = RegistryUtil.GetValueValuePaths(uninstall, displayName);
                if (paths.Count == 0)
                {
                    return null;
                }
                string path = paths[0].Path;
                RegistryUtil.GetHive(ref path);
                return path;
            }
        }

        /// <summary>
        /// A value of the product's uninstall entry, null when it is not installed.
        /// </summary>
        internal static string ReadUninstallValue(string displayName, string name)
        {
            string entry = FindUninstallEntry(displayName);
            return entry == null ? null : RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, entry, name);
        }

        /// <summary>
        /// The product's DisplayVersion, null when it is not installed.
        /// </summary>
        internal static Version GetInstalledVersion(string displayName)
        {
            string version = ReadUninstallValue(displayName, "DisplayVersion");
            return version == null ? null : new Version(version);
        }

        /// <summary>
        /// Runs sc.exe COMMAND SERVICE (query, start or stop); true when sc.exe then shows the
        /// service running.
        /// </summary>
        internal static bool ServiceCommand(string command, string service)
        {
            return ProcessUtil.ExecuteProcess("sc.exe", command + " " + service, SC_TIMEOUT_MS).StandartOutput.Contains("RUNNING");
        }
    }
}
