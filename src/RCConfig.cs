using System;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// The module's settings, kept in RCConfig.xml in the cache folder and loaded on first use.
    /// </summary>
    public class RCConfig
    {
        private const string FILE_NAME = "RCConfig.xml";

        private static readonly object fileLock = new object();
        private static RCConfig instance;

        /// <summary>
        /// Public for the XML serializer; the module uses Instance.
        /// </summary>
        public RCConfig()
        {
            AllowRCMaintenance = true;
            MaintenaceTimerIntervalSeconds = 3600;
            RSMInitialInstall = true;
            RSM_WarningText = string.Empty;
            RSMVersion = string.Empty;
            VNC_HostPort = 5900;
            VNC_ConnectPriority = string.Empty;
            VNC_LockSetting = string.Empty;
            VNCPassword = string.Empty;
        }

        public static RCConfig Instance
        {
            get
            {
                lock (fileLock)
                {
                    if (instance == null)
                    {
                        instance = Load();
                    }
                    return instance;
                }
            }
        }

        public bool AllowRCMaintenance { get; set; }
        public long MaintenaceTimerIntervalSeconds { get; set; }
        public bool RSMEnabled { get; set; }
        public bool RSMInitialInstall { get; set; }
        public bool RSMAllowUpgrade { get; set; }
        public string RSMVersion { get; set; }
        public int LastRSMConfigApplied { get; set; }
        public bool RSM_DisplayTrayIcon { get; set; }
        public bool RSM_DisableWallpaper { get; set; }
        public bool RSM_AskPermissionFromUser { get; set; }
        public bool RSM_AllowRCAfterWarningTimeout { get; set; }
        public bool RSM_DisplayNotification { get; set; }
        public bool RSM_DoNotAskPermission { get; set; }
        public string RSM_WarningText { get; set; }
        public int RSM_WarningDuration { get; set; }
        public int RSM_TargetPort { get; set; }
        public bool VNCEnabled { get; set; }
        public int LastVNCConfigApplied { get; set; }
        public bool VNC_DisplayTrayIcon { get; set; }
        public string VNC_ConnectPriority { get; set; }
        public bool VNC_RemoveWallpaper { get; set; }
        public bool VNC_EnableBlankMonitor { get; set; }
        public string VNC_LockSetting { get; set; }
        public int VNC_HostPort { get; set; }
        public string VNCPassword { get; set; }

        private static string FilePath
        {
            get { return Path.Combine(Utility.GetCacheFolder(), FILE_NAME); }
        }

        private static RCConfig Load()
        {
            if (!File.Exists(FilePath))
            {
                return new RCConfig();
            }
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return (RCConfig)new XmlSerializer(typeof(RCConfig)).Deserialize(stream);
            }
        }

        public void Save()
        {
            lock (fileLock)
            {
                using (FileStream stream = File.Create(FilePath))
                {
                    new XmlSerializer(typeof(RCConfig)).Serialize(stream, this);
                }
            }
        }

        /// <summary>
        /// Gives the checksum of the current RSM settings; true when it differs from LastRSMConfigApplied.
        /// </summary>
        public bool CheckNewRSMConfigAvailable(out int checksum)
        {
            checksum = Checksum(RSM_DisplayTrayIcon, RSM_DisableWallpaper, RSM_AskPermissionFromUser, RSM_AllowRCAfterWarningTimeout,
                RSM_DisplayNotification, RSM_DoNotAskPermission, RSM_WarningText, RSM_WarningDuration, RSM_TargetPort);
            return checksum != LastRSMConfigApplied;
        }

        /// <summary>
        /// Gives the checksum of the current VNC settings; true when it differs from LastVNCConfigApplied.
        /// </summary>
        public bool CheckNewVNCConfigAvailable(out int checksum)
        {
            checksum = Checksum(VNC_DisplayTrayIcon, VNC_ConnectPriority, VNC_RemoveWallpaper, VNC_EnableBlankMonitor,
                VNC_LockSetting, VNC_HostPort, VNCPassword);
            return checksum != LastVNCConfigApplied;
        }

        /// <summary>
        /// A checksum of the settings' text that stays the same from one run to the next.
        /// </summary>
        private static int Checksum(params object[] settings)
        {
            int checksum = 17;
            foreach (char c in string.Join("\u0001", settings))
            {
                checksum = unchecked(checksum * 31 + c);
            }
            return checksum;
        }
    }
}
