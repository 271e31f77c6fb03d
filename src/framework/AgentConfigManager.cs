using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Delivers the config items that the server pushes to the modules that registered for them.
    /// </summary>
    public static class AgentConfigManager
    {
        public delegate void ConfigItemChangedHandler(string key, string value);

        private static readonly Dictionary<string, List<ConfigItemChangedHandler>> handlers = new Dictionary<string, List<ConfigItemChangedHandler>>();

        public static void RegisterConfigItem(string key, ConfigItemChangedHandler handler)
        {
            lock (handlers)
            {
                if (!handlers.ContainsKey(key))
                {
                    handlers[key] = new List<ConfigItemChangedHandler>();
                }
                handlers[key].Add(handler);
            }
        }

        /// <summary>
        /// A pushed item: stored in ApplianceConfig, then handed to each handler registered for its key.
        /// </summary>
        public static void SetConfigItem(string key, string value)
        {
            ApplianceConfig.Instance.SetItem(key, value);
            List<ConfigItemChangedHandler> registered;
            lock (handlers)
            {
                if (!handlers.TryGetValue(key, out registered))
                {
                    return;
                }
                registered = new List<ConfigItemChangedHandler>(registered);
            }
            foreach (ConfigItemChangedHandler handler in registered)
            {
                handler(key, value);
            }
        }
    }
}
