using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's config items as the server pushed them, by key.
    /// </summary>
    public class ApplianceConfig
    {
        public const string KEY_SIS_SERVER_URL = "SIS URL";
        public const string KEY_GENERIC_FILES_TIMESTAMP = "GenericFilesTimestamp";

        public delegate void GenericFilesTimestampChangedHandler();

        /// <summary>
        /// Raised when the item "GenericFilesTimestamp" gets a new value.
        /// </summary>
        public event GenericFilesTimestampChangedHandler GenericFilesTimestampChanged;

        private static readonly ApplianceConfig instance = new ApplianceConfig();
        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        private ApplianceConfig()
        {
        }

        public static ApplianceConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The item "SIS URL": where the generic files catalog and its files are fetched from.
        /// </summary>
        public string SISServerURL
        {
            get { return GetItem(KEY_SIS_SERVER_URL); }
        }

        /// <summary>
        /// Returns the item's value, or null when the item was never set.
        /// </summary>
        public string GetItem(string key)
        {
            lock (items)
            {
                string value;
                items.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Stores the item; a new GenericFilesTimestamp raises GenericFilesTimestampChanged.
        /// </summary>
        public void SetItem(string key, string value)
        {
            string previous;
            lock (items)
            {
                items.TryGetValue(key, out previous);
                items[key] = value;
            }
            GenericFilesTimestampChangedHandler handler = GenericFilesTimestampChanged;
            if (key == KEY_GENERIC_FILES_TIMESTAMP && previous != value && handler != null)
            {
                handler();
            }
        }
    }
}
