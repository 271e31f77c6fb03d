using System;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.module.tunnel_common;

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
                try
                {
                    Execute(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Line \"{0}\" failed: {1}", line.Trim(), e.Message);
                }
            }
            RemoteControlMainentance.Instance.Stop();
        }

        /// <summary>
        /// Carries out one line: config KEY=VALUE, set KEY=VALUE, rsm KEY=VALUE, vnc KEY=VALUE, now,
        /// tunnel ID TYPE TARGETHOST TARGETPORT KEYDIR SERVERHOST SERVERPORT USER [PASSWORD] (TYPE is
        /// VNCPort or RDP), tunnel-process with the same words but no password (the tunnel in a
        /// separate process), or disconnect ID.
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
                case "tunnel":
                case "tunnel-process":
                    Tunnel(command == "tunnel-process", rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "disconnect":
                    SSHTunnelManager.Instance.Disconnect(int.Parse(rest));
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
        }

        /// <summary>
        /// Opens a tunnel as the server asks for one, and prints the result.
        /// </summary>
        private static void Tunnel(bool useNewProcess, string[] words)
        {
            int id = int.Parse(words[0]);
            RemoteControlType type = (RemoteControlType)Enum.Parse(typeof(RemoteControlType), words[1]);
            SSHTunnelInfo info = new SSHTunnelInfo();
            info.TargetHost = words[2];
            info.TargetPort = int.Parse(words[3]);
            info.PrivateKeyDirectory = words[4];
            info.ServerHost = words[5];
            info.ServerPort = int.Parse(words[6]);
            info.SSHUsername = words[7];
            TunnelConnectionResult result;
            if (useNewProcess)
            {
                result = SSHTunnelManager.Instance.Connect(id, type, info, true);
            }
            else
            {
                info.SSHPassword = words.Length > 8 ? words[8] : null;
                result = SSHTunnelManager.Instance.Connect(id, type, info);
            }
            Console.WriteLine("Tunnel {0}: {1}", id, result);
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
