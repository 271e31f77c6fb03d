/*
 * Holds the remote-control settings in a dictionary keyed by name behind typed properties, and
 * keeps them on disk as XML. Instance loads the file once, or starts from the constructor's
 * defaults when there is none, and caches the result. Every later property set on that cached
 * object rewrites the whole file. One static lock guards the dictionary, the cached instance and
 * the file writes. The two CheckNew methods turn the RSM and VNC settings into checksums, so a
 * caller can compare them with the Last...Applied values stored alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// The module's settings, kept in RCConfig.xml in the cache folder: loaded on first use, and
    /// written again whenever one of them is set.
    /// </summary>
    public class RCConfig
    {
        private const string FILE_NAME = "RCConfig.xml";

        /// <summary>
        /// Monitor locks are re-entrant, so Set may call Save, and Instance may run Load (whose
        /// deserialization calls Set), while the lock is already held.
        /// </summary>
        private static readonly object fileLock = new object();
        private static RCConfig instance;
        /// <summary>
        /// Keyed by property name through CallerMemberName. The field is private, so the
        /// XmlSerializer sees only the public properties and not this dictionary.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Public for the XML serializer; the module uses Instance.
        /// </summary>
        public RCConfig()
        {
            // These sets run while instance is not this object, so the defaults are stored without
            // writing the file. Bools and ints not set here read as false and 0.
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
                    // If Load throws, for example on a malformed file that XmlSerializer rejects,
                    // instance stays null and the next read of Instance tries again.
                    if (instance == null)
                    {
                        instance = Load();
                    }
                    return instance;
                }
            }
        }

        public bool AllowRCMaintenance { get { return Get<bool>(); } set { Set(value); } }
        public long MaintenaceTimerIntervalSeconds { get { return Get<long>(); } set { Set(value); } }
        public bool RSMEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool RSMInitialInstall { get { return Get<bool>(); } set { Set(value); } }
        public bool RSMAllowUpgrade { get { return Get<bool>(); } set { Set(value); } }
        public string RSMVersion { get { return Get<string>(); } set { Set(value); } }
        public int LastRSMConfigApplied { get { return Get<int>(); } set { Set(value); } }
        public bool RSM_DisplayTrayIcon { get { return Get<bool>(); } set { Set(value); } }
        public bool RSM_DisableWallpaper { get { return Get<bool>(); } set { Set(value); } }
        public bool RSM_AskPermissionFromUser { get { return Get<bool>(); } set { Set(value); } }
        public bool RSM_AllowRCAfterWarningTimeout { get { return Get<bool>(); } set { Set(value); } }
        public bool RSM_DisplayNotification { get { return Get<bool>(); } set { Set(value); } }
        public bool RSM_DoNotAskPermission { get { return Get<bool>(); } set { Set(value); } }
        public string RSM_WarningText { get { return Get<string>(); } set { Set(value); } }
        public int RSM_WarningDuration { get { return Get<int>(); } set { Set(value); } }
        public int RSM_TargetPort { get { return Get<int>(); } set { Set(value); } }
        public bool VNCEnabled { get { return Get<bool>(); } set { Set(value); } }
        public int LastVNCConfigApplied { get { return Get<int>(); } set { Set(value); } }
        public bool VNC_DisplayTrayIcon { get { return Get<bool>(); } set { Set(value); } }
        public string VNC_ConnectPriority { get { return Get<string>(); } set { Set(value); } }
        public bool VNC_RemoveWallpaper { get { return Get<bool>(); } set { Set(value); } }
        public bool VNC_EnableBlankMonitor { get { return Get<bool>(); } set { Set(value); } }
        public string VNC_LockSetting { get { return Get<string>(); } set { Set(value); } }
        public int VNC_HostPort { get { return Get<int>(); } set { Set(value); } }
        public string VNCPassword { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// A value as last set, or its type's default.
        /// </summary>
        private T Get<T>([CallerMemberName] string name = null)
        {
            lock (fileLock)
            {
                object value;
                // A missing key gives default(T), so RSMEnabled reads false and
                // LastRSMConfigApplied reads 0 until they are set.
                return values.TryGetValue(name, out value) ? (T)value : default(T);
            }
        }

        /// <summary>
        /// Sets a value and, once this is the loaded Instance, writes the file, so that a restart keeps it.
        /// </summary>
        private void Set(object value, [CallerMemberName] string name = null)
        {
            lock (fileLock)
            {
                values[name] = value;
                // Only the cached singleton saves. During Load the serializer fills a fresh object
                // before it is stored in instance, so loading never rewrites the file. An RCConfig
                // built separately changes only in memory until Save is called.
                if (instance == this)
                {
                    Save();
                }
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Utility.GetCacheFolder(), FILE_NAME); }
        }

        private static RCConfig Load()
        {
            // With no file, the defaults are returned but not written; the file first appears on
            // the first property set.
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
                // File.Create truncates an existing file, so each save replaces the whole document
                // with every public property.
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
            // LastRSMConfigApplied is not part of the checksum, so storing the checksum there
            // makes the next call return false until an RSM setting changes. A fresh config starts
            // at 0 and so normally reports new settings.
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
                // Each char is folded in as checksum*31 + char, wrapping on overflow. For example,
                // the single setting 1 gives 17*31 + '1' (49) = 576.
                checksum = unchecked(checksum * 31 + c);
            }
            return checksum;
        }
    }
}
