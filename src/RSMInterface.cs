using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication;
using dradaria.agent.framework.util;
using Ionic.Zip;
using log4net;

namespace RemoteControl
{
    /// <summary>
    /// Installs, configures and checks RSM. The older RSM comes as RSM.msi, installed through
    /// msiexec.exe and configured with its DARMConfig tool; ELDETIA comes as RSM.ZIP, whose setup
    /// is run once extracted.
    /// </summary>
    public class RSMInterface
    {
        /// <summary>
        /// The display name of RSM's uninstall entry, as its package names it.
        /// </summary>
        private const string DISPLAY_NAME = "Remote Support Manager";

        public enum RSMService
        {
            Main,
            Maintenance
        }

        /// <summary>
        /// The services' names, in the order of RSMService.
        /// </summary>
        private static readonly string[] SERVICE_NAMES = { "RemoteSupportManager", "RemoteSupportManagerMaintenance" };

        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RSMInterface)));
        private readonly string rsmPath;
        private readonly string darmConfigPath;

        public RSMInterface(string rsmPath, string darmConfigPath)
        {
            this.rsmPath = rsmPath;
            this.darmConfigPath = darmConfigPath;
        }

        /// <summary>
        /// RSM.msi and DARMConfig.exe where a pass downloads them, in the cache folder.
        /// </summary>
        public static RSMInterface InstanceUsingCacheDirectory
        {
            get
            {
                return new RSMInterface(new FileDescription("RemoteControl/RSM.msi").LocalPath, new FileDescription("RemoteControl/DARMConfig.exe").LocalPath);
            }
        }

        /// <summary>
        /// The version in RSM's uninstall entry, else in ELDETIA's; null when neither is installed.
        /// </summary>
        public Version GetVersion()
        {
            return RCUtil.GetInstalledVersion(DISPLAY_NAME) ?? RCUtil.GetELDETIAVersion();
        }

        /// <summary>
        /// Installs silently: RSM.msi through msiexec.exe /i, RSM.ZIP by extracting it into the temp
        /// folder and running its setup.exe /quiet. True when the setup succeeded and the given
        /// version is installed afterwards.
        /// </summary>
        public bool Install(Version version, out string errorMessage)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Install - begin: {0}", rsmPath);
            }
            try
            {
                string file = RemoteControlMainentance.MSIEXEC;
                string arguments = string.Format("/i \"{0}\" /qn", rsmPath);
                if (!rsmPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                {
                    string folder = Path.Combine(Utility.GetTempFolder(), "RSM");
                    using (ZipFile zip = ZipFile.Read(rsmPath))
                    {
                        zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
                    }
                    file = Path.Combine(folder, "setup.exe");
                    arguments = "/quiet";
                }
                errorMessage = null;
                if (!RemoteControlMainentance.Instance.ExecuteProcess(file, arguments))
                {
                    errorMessage = string.Format("{0} {1} failed.", file, arguments);
                }
                else if (!version.Equals(GetVersion()))
                {
                    errorMessage = string.Format("Version {0} is not installed after the setup ran.", version);
                }
                return errorMessage == null;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Install - end");
                }
            }
        }

        /// <summary>
        /// Removes the installed RSM, else ELDETIA, through msiexec.exe /x with the product code
        /// that names its uninstall entry.
        /// </summary>
        public bool UnInstall(Version version, out string errorMessage)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("UnInstall - begin: {0}", version);
            }
            try
            {
                string entry = RCUtil.FindUninstallEntry(DISPLAY_NAME) ?? RCUtil.FindUninstallEntry(ELDETIAInterface.DISPLAY_NAME);
                string arguments = string.Format("/x {0} /qn", entry.Substring(entry.LastIndexOf('\\') + 1));
                bool removed = RemoteControlMainentance.Instance.ExecuteProcess(RemoteControlMainentance.MSIEXEC, arguments);
                errorMessage = removed ? null : string.Format("{0} {1} failed.", RemoteControlMainentance.MSIEXEC, arguments);
                return removed;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("UnInstall - end");
                }
            }
        }

        /// <summary>
        /// Turns off the lights before a pass works on an installed RSM: stops its maintenance
        /// service, so that it does not repair or restart RSM while the pass upgrades or configures
        /// it. The pass starts it again when it is done (IsServiceRunning, StartService).
        /// </summary>
        public void TurnOffTheLights(Version version)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("TurnOffTheLights: stopping the maintenance service of RSM {0}", version);
            }
            RCUtil.ServiceCommand("stop", SERVICE_NAMES[(int)RSMService.Maintenance]);
        }

        public bool IsDarmConfigAvailable()
        {
            return File.Exists(darmConfigPath);
        }

        /// <summary>
        /// Runs DARMConfig with each option as /NAME VALUE; true when it succeeds.
        /// </summary>
        public bool SetConfiguration(Dictionary<RSMConfigOptions, string> options)
        {
            StringBuilder arguments = new StringBuilder();
            foreach (KeyValuePair<RSMConfigOptions, string> option in options)
            {
                arguments.AppendFormat("/{0} {1} ", option.Key, option.Value);
            }
            return SetSpecialConfiguration(arguments.ToString().TrimEnd());
        }

        /// <summary>
        /// Runs DARMConfig with the arguments as they are; true when it succeeds.
        /// </summary>
        public bool SetSpecialConfiguration(string arguments)
        {
            return RemoteControlMainentance.Instance.ExecuteProcess(darmConfigPath, arguments);
        }

        public void ReStartService(RSMService service)
        {
            RCUtil.ServiceCommand("stop", SERVICE_NAMES[(int)service]);
            RCUtil.ServiceCommand("start", SERVICE_NAMES[(int)service]);
        }

        public bool IsServiceRunning(RSMService service)
        {
            return RCUtil.ServiceCommand("query", SERVICE_NAMES[(int)service]);
        }

        public void StartService(RSMService service)
        {
            RCUtil.ServiceCommand("start", SERVICE_NAMES[(int)service]);
        }

        /// <summary>
        /// A TCP connect to the port on this machine, as VNCInterface.CheckConnectivity.
        /// </summary>
        public bool CheckConnectivity(int port)
        {
            return VNCInterface.CheckConnectivity(port);
        }
    }
}
