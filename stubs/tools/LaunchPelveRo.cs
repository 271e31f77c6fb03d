// Stand-in for LaunchPelveRo.exe, the separate tunnel process that SSHTunnelManager starts: it
// reads TunnelArgs.txt (its argument) in the order SSHTunnelManager writes it, opens the tunnel by
// key with the module's own SharpSSHTunnel, prints "Tunnel Connected" and stays up until it is
// killed or the tunnel drops. The file does not name the tool, so the tunnel is taken as VNCPort.
using System;
using System.IO;
using System.Threading;
using dradaria.agent.module.tunnel_common;
using log4net;
using log4net.Core;
using RemoteControl;

namespace StandIn
{
    public static class LaunchPelveRo
    {
        /// <summary>
        /// Exits 1 when the tunnel can't be made, 0 when it drops.
        /// </summary>
        public static int Run(string[] args)
        {
            string[] lines = File.ReadAllLines(args[0]);
            SSHTunnelInfo info = new SSHTunnelInfo();
            info.TargetHost = lines[0];
            info.TargetPort = int.Parse(lines[1]);
            info.PrivateKeyDirectory = lines[2];
            info.ServerPort = int.Parse(lines[3]);
            info.ServerHost = lines[4];
            info.SSHUsername = lines[5];
            SharpSSHTunnel tunnel = new SharpSSHTunnel(int.Parse(lines[6]), RemoteControlType.VNCPort, info);
            ManualResetEvent dropped = new ManualResetEvent(false);
            tunnel.TunnelDisconnected += delegate { dropped.Set(); };
            TunnelConnectionResult result = tunnel.Connect(AuthenticationMode.Key);
            if (result != TunnelConnectionResult.Success)
            {
                Console.WriteLine("Tunnel failed: " + result);
                return 1;
            }
            // The caller stops reading stdout after the marker, and nobody reads stderr: the log
            // is turned off so a full pipe never blocks this process.
            LogManager.GetRepository().Threshold = Level.Off;
            Console.WriteLine("Tunnel Connected");
            dropped.WaitOne();
            return 0;
        }
    }
}
