using System;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;

namespace RemoteControl
{
    /// <summary>
    /// The start: runs the maintenance and hands it, one typed line each, what the server would send.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            RemoteControlMainentance.Instance.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Execute(line);
            }
            RemoteControlMainentance.Instance.Stop();
        }

        /// <summary>
        /// Carries out one line: config KEY=VALUE, set KEY=VALUE, rsm KEY=VALUE, vnc KEY=VALUE or now.
        /// </summary>
        public static void Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            int equals = rest.IndexOf('=');
            string key = equals < 0 ? rest : rest.Substring(0, equals).Trim();
            string value = equals < 0 ? string.Empty : rest.Substring(equals + 1).Trim();
            switch (command)
            {
                case "config":
                    AgentConfigManager.SetConfigItem(key, value);
                    break;
                case "set":
                    RemoteControlMainentance.Instance.SetConfigValue(key, value);
                    break;
                case "rsm":
                    RemoteControlMainentance.Instance.DealWithRSMConfigType(ConfigType(key, value));
                    break;
                case "vnc":
                    RemoteControlMainentance.Instance.DealWithVNCConfigType(ConfigType(key, value));
                    break;
                case "now":
                    RemoteControlMainentance.Instance.ExecuteNow();
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
        }

        /// <summary>
        /// A config type as the server sends it, holding the one item.
        /// </summary>
        private static T_Config[] ConfigType(string key, string value)
        {
            T_Config item = new T_Config();
            item.key1 = key;
            item.values = new string[] { value };
            T_Config configType = new T_Config();
            configType.complexValues = new T_Config[] { item };
            return new T_Config[] { configType };
        }
    }
}
