using System;
using RemoteControl;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>
    /// An SSH tunnel over SSH.NET: a session to the server with a remote forward from the
    /// server's loopback port TargetPort to TargetHost:TargetPort.
    /// </summary>
    public class SharpSSHTunnel : ISSHTunnel
    {
        public event TunnelDisconnectedEventHandler TunnelDisconnected;

        private readonly SSHTunnelInfo info;

        public SharpSSHTunnel(int remoteControlTaskID, RemoteControlType remoteControlType, SSHTunnelInfo info)
        {
            TunnelID = new TunnelID(remoteControlTaskID, remoteControlType);
            this.info = info;
        }

        public TunnelID TunnelID { get; private set; }

        public TunnelConnectionResult Connect(AuthenticationMode mode)
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }
    }
}
