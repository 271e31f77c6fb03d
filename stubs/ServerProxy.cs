// Stand-in for the central server's proxy: the central server can't be had here, so each
// status update that the module sends is printed to the console instead.
using System;
using System.Text;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// Stand-in for the proxy to the central server: prints each status update it receives.
    /// </summary>
    public class ServerProxy
    {
        private static readonly ServerProxy instance = new ServerProxy();

        private ServerProxy()
        {
        }

        public static ServerProxy Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Prints one line for each component: its name, then each key=value it holds.
        /// </summary>
        public void ComponentStatusUpdate(T_Config[] componentStatus)
        {
            foreach (T_Config component in componentStatus)
            {
                StringBuilder line = new StringBuilder("ServerProxy.ComponentStatusUpdate: " + component.key1);
                foreach (T_Config item in component.complexValues)
                {
                    line.AppendFormat(" | {0}={1}", item.key1, string.Join(",", item.values));
                }
                Console.WriteLine(line);
            }
        }
    }
}
