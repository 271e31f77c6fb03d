using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using dradaria.agent.framework;
using log4net;
using Microsoft.Win32;
using RemoteControl.Properties;

namespace RemoteControl
{
    /// <summary>
    /// Installs, configures and checks the VNC server (UltraVNC). Its uninstall entry gives the
    /// version, the install folder and the uninstaller, and records whether this agent installed
    /// it; the server reads its settings from HKLM\SOFTWARE\ORL\WinVNC3\Default.
    /// </summary>
    public class VNCInterface
    {
        private const string DISPLAY_NAME = "UltraVNC";
        private const string SETTINGS = @"SOFTWARE\ORL\WinVNC3\Default";
        private const string SERVICE = "uvnc_service";
        private const string SETUP_SWITCHES = "/VERYSILENT /NORESTART";
        /// <summary>
        /// The value in VNC's uninstall entry that names who installed it; it goes with the entry.
        /// </summary>
        private const string INSTALLED_BY = "InstalledBy";
        private const string WE = "RemoteControl";

        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(VNCInterface)));
        private readonly string installerPath;

        public VNCInterface(string installerPath)
        {
            this.installerPath = installerPath;
        }

        /// <summary>
        /// The version in VNC's uninstall entry, null when it is not installed.
        /// </summary>
        public Version GetVersion()
        {
            return RCUtil.GetInstalledVersion(DISPLAY_NAME);
        }

        /// <summary>
        /// True when the install folder that the uninstall entry names is there.
        /// </summary>
        public bool IsReallyInstalled()
        {
            return Directory.Exists(RCUtil.ReadUninstallValue(DISPLAY_NAME, "InstallLocation"));
        }

        /// <summary>
        /// Runs the setup silently; when it succeeds, records that this agent installed VNC.
        /// </summary>
        public bool Install()
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Install - begin: {0}", installerPath);
            }
            bool installed = RemoteControlMainentance.Instance.ExecuteProcess(installerPath, SETUP_SWITCHES);
            if (installed)
            {
                SetRegistryWhoInstalled();
            }
            if (logger.IsInfoEnabled)
            {
                logger.Info("Install - end");
            }
            return installed;
        }

        /// <summary>
        /// Runs, silently, the uninstaller that VNC's uninstall entry names.
        /// </summary>
        public bool UnInstall(Version version)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("UnInstall - begin: {0}", version);
            }
            string uninstaller = RCUtil.ReadUninstallValue(DISPLAY_NAME, "UninstallString").Trim('"');
            bool removed = RemoteControlMainentance.Instance.ExecuteProcess(uninstaller, SETUP_SWITCHES);
            if (logger.IsInfoEnabled)
            {
                logger.Info("UnInstall - end");
            }
            return removed;
        }

        /// <summary>
        /// Writes RCConfig's VNC settings where the server reads them, the password in the VNC
        /// format: its first 8 bytes, zero-padded, DES-encrypted with the VNC key.
        /// </summary>
        public void ConfigureVNC()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("ConfigureVNC - begin");
            }
            RCConfig config = RCConfig.Instance;
            byte[] password = new byte[8];
            byte[] given = Encoding.UTF8.GetBytes(config.VNCPassword);
            Array.Copy(given, password, Math.Min(given.Length, password.Length));
            using (DES des = DES.Create())
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SETTINGS))
            {
                des.Key = Resources.VNCDES;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                settings.SetValue("Password", des.CreateEncryptor().TransformFinalBlock(password, 0, password.Length));
                settings.SetValue("PortNumber", config.VNC_HostPort);
                settings.SetValue("DisableTrayIcon", config.VNC_DisplayTrayIcon ? 0 : 1);
                settings.SetValue("RemoveWallpaper", config.VNC_RemoveWallpaper ? 1 : 0);
                settings.SetValue("BlankMonitorEnabled", config.VNC_EnableBlankMonitor ? 1 : 0);
                settings.SetValue("ConnectPriority", config.VNC_ConnectPriority);
                settings.SetValue("LockSetting", config.VNC_LockSetting);
            }
            if (logger.IsInfoEnabled)
            {
                logger.Info("ConfigureVNC - end");
            }
        }

        /// <summary>
        /// Ends any running VNC setup, so that its file can be replaced.
        /// </summary>
        public static void KillSetupProcesses()
        {
            foreach (Process setup in Process.GetProcessesByName("VNCSetup"))
            {
                setup.Kill();
            }
        }

        public static void StopService()
        {
            RCUtil.ServiceCommand("stop", SERVICE);
        }

        public static void StartService()
        {
            RCUtil.ServiceCommand("start", SERVICE);
        }

        /// <summary>
        /// Whether the server logs off the RDP user when a VNC session starts.
        /// </summary>
        public static void SetKickRDP(bool kick)
        {
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SETTINGS))
            {
                settings.SetValue("kickrdp", kick ? 1 : 0);
            }
        }

        /// <summary>
        /// Records in VNC's uninstall entry that this agent installed it.
        /// </summary>
        public static void SetRegistryWhoInstalled()
        {
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(RCUtil.FindUninstallEntry(DISPLAY_NAME), true))
            {
                entry.SetValue(INSTALLED_BY, WE);
            }
        }

        public static bool CheckIfWeInstalledUltraVNC()
        {
            return WE == RCUtil.ReadUninstallValue(DISPLAY_NAME, INSTALLED_BY);
        }

        /// <summary>
        /// True when a TCP connection to the port on this machine opens within two seconds.
        /// </summary>
        public static bool CheckConnectivity(int port)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(IPAddress.Loopback, port).Wait(2000);
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
